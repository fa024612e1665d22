using System.Collections.Generic;

namespace MelroFen.Simulator;

/// <summary>
/// One signal of a VCD file while it is read: its declaration and the growing lists of change
/// times and values. The clock check fields follow the alternation of the first changes.
/// </summary>
public class VcdDynamicLine
{
    public string Path { get; set; } = "";
    public char Ident { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public List<long> Times { get; set; } = new();
    public List<string> Values { get; set; } = new();

    /// <summary>
    /// Stays true while the changes keep alternating between two values with two fixed gaps.
    /// </summary>
    public bool Clock { get; set; } = true;

    public bool Ready { get; set; }

    /// <summary>
    /// Flipped on every change; it starts true so that the fourth change is compared with the
    /// first gap and the second value.
    /// </summary>
    public bool First { get; set; } = true;

    public long FirstTime { get; set; }
    public long SecondTime { get; set; }
    public string FirstValue { get; set; } = "";
    public string SecondValue { get; set; } = "";

    /// <summary>
    /// Time of the latest stored change (0 before the first).
    /// </summary>
    public long LastTime => Times.Count > 0 ? Times[^1] : 0;
}
