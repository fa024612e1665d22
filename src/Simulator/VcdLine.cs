namespace MelroFen.Simulator;

/// <summary>
/// A finished signal of a VCD file: a frozen copy of a <see cref="VcdDynamicLine"/>.
/// </summary>
public class VcdLine
{
    public VcdLine(VcdDynamicLine line)
    {
        Name = line.Name;
        Path = line.Path;
        Type = line.Type;
        Ident = line.Ident;
        Times = line.Times.ToArray();
        Values = line.Values.ToArray();
        Clock = line.Clock;
    }

    public string Name { get; }
    public string Path { get; }
    public string Type { get; }
    public char Ident { get; }
    public long[] Times { get; }
    public string[] Values { get; }

    /// <summary>
    /// The line repeats the pattern of its samples.
    /// </summary>
    public bool Clock { get; }
}
