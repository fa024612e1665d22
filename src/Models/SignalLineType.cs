namespace MelroFen.Models;

/// <summary>
/// Kind of a waveform line: Signal and Bit are single-bit levels, Bool and Line carry values
/// (vectors, numbers, text).
/// </summary>
public enum SignalLineType
{
    Signal,
    Bool,
    Bit,
    Line
}

/// <summary>
/// How the values of a multi-bit line are shown.
/// </summary>
public enum SignalDataType
{
    Decimal,
    Binary,
    Hex
}
