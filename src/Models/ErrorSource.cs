namespace MelroFen.Models;

/// <summary>
/// Who reported an entry of the Error List.
/// </summary>
public enum ErrorSource
{
    Vhdpls,
    Simulator,
    LanguageServer
}

public enum ErrorType
{
    Error,
    Warning
}
