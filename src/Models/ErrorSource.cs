namespace MelroFen.Models;

/// <summary>
/// Who reported an entry of the Error List; All shows every source.
/// </summary>
public enum ErrorSource
{
    All,
    Vhdpls,
    Simulator,
    LanguageServer
}

public enum ErrorType
{
    Error,
    Warning
}
