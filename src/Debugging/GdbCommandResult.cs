namespace MelroFen.Debugging;

/// <summary>
/// The result record that answers one command: ^done, ^running, ^connected, ^error or ^exit.
/// </summary>
public class GdbCommandResult
{
    public GdbCommandResult(CommandStatus status, ResultData data)
    {
        Status = status;
        Data = data;
        if (status == CommandStatus.Error) ErrorMessage = data.GetValue("msg");
    }

    public CommandStatus Status { get; }

    public ResultData Data { get; }

    public string? ErrorMessage { get; init; }

    public ResultData? GetObject(string name) => Data.GetObject(name);

    public string? GetValue(string name) => Data.GetValue(name);

    /// <summary>
    /// Parses "[token]^class,results".
    /// </summary>
    public static GdbCommandResult Parse(string line)
    {
        int pos = line.IndexOf('^') + 1;
        int start = pos;
        while (pos < line.Length && line[pos] != ',') pos++;
        var status = line.Substring(start, pos - start) switch
        {
            "done" => CommandStatus.Done,
            "running" => CommandStatus.Running,
            "connected" => CommandStatus.Connected,
            "exit" => CommandStatus.Exit,
            _ => CommandStatus.Error
        };
        return new GdbCommandResult(status, ResultData.Parse(line, ref pos));
    }
}

/// <summary>
/// An async record: *stopped, *running (exec) or =breakpoint-modified, =thread-group-exited ...
/// (notify), with its results.
/// </summary>
public class GdbEvent
{
    public GdbEvent(string name, ResultData data)
    {
        Name = name;
        Data = data;
    }

    public string Name { get; }

    public ResultData Data { get; }

    public string? Reason => Data.GetValue("reason");

    public static GdbEvent Parse(string line)
    {
        int pos = 0;
        while (pos < line.Length && char.IsDigit(line[pos])) pos++;
        int start = ++pos;
        while (pos < line.Length && line[pos] != ',') pos++;
        var name = line.Substring(start, pos - start);
        return new GdbEvent(name, ResultData.Parse(line, ref pos));
    }
}

/// <summary>
/// A breakpoint at a line of a source file.
/// </summary>
public class BreakPoint
{
    public BreakPoint(string file, int line)
    {
        File = file;
        Line = line;
    }

    public string File { get; }

    public int Line { get; }

    public string Location => "\"" + File.Replace("\\", "/") + ":" + Line + "\"";
}
