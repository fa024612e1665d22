using System.Collections.Generic;
using MelroFen.Analyze;

namespace MelroFen.Analyzer.Elements;

/// <summary>
/// What a segment stands for. ENTITY and GENERIC are the VHDL spellings of Component and Object.
/// </summary>
public enum SegmentType
{
    Code,
    Variable,
    Io,
    FullType,
    Component,
    Object,
    VariableType,
    DataType,
    ENTITY = Component,
    GENERIC = Object
}

public enum DataType
{
    Unknown,
    StdLogic,
    StdLogicVector,
    Bit,
    BitVector,
    Boolean,
    Integer,
    Natural,
    Positive,
    Real,
    Unsigned,
    Signed,
    String,
    Character,
    Custom
}

/// <summary>
/// The kind of a declared name. SIGNAL and PORT are the VHDL spellings of Signal and Port.
/// </summary>
public enum VariableType
{
    Signal,
    Port,
    Wire,
    Variable,
    Constant,
    SIGNAL = Signal,
    PORT = Port
}

/// <summary>
/// One piece of code: a statement (up to ';'), a block (its statements in Children) or a bracket
/// (in Parameter). Offset and EndOffset are positions in the context's code; ConcatOperator is
/// the text that joins the segment to the one before it (e.g. ":", ":=", "in").
/// </summary>
public class Segment
{
    public Segment(AnalyzerContext context, Segment? parent, string name, SegmentType segmentType, DataType dataType,
        int offset, string concatOperator = "", int endOffset = -1)
    {
        Context = context;
        Parent = parent;
        Name = name;
        SegmentType = segmentType;
        DataType = dataType;
        Offset = offset;
        ConcatOperator = concatOperator;
        EndOffset = endOffset < 0 ? offset + name.Length : endOffset;
    }

    public AnalyzerContext Context { get; }
    public Segment? Parent { get; }
    public string Name { get; set; }
    public SegmentType SegmentType { get; set; }
    public DataType DataType { get; set; }
    public int Offset { get; set; }
    public int EndOffset { get; set; }
    public string ConcatOperator { get; set; }

    /// <summary>
    /// True when nothing follows this segment in its chain (e.g. a port without default).
    /// </summary>
    public bool SymSegment { get; set; }

    public List<Segment> Children { get; } = new();
    public List<Segment> Parameter { get; } = new();

    /// <summary>
    /// Names declared in this segment (ports, signals), by name as the language compares them.
    /// </summary>
    public Dictionary<string, DefinedIo> Variables { get; } = new();

    /// <summary>
    /// The first word of the segment's name.
    /// </summary>
    public string Keyword => Name.Split(' ', 2)[0];

    public override string ToString() => Name;
}

/// <summary>
/// A declared port, signal or wire of a component.
/// </summary>
public class DefinedIo(Segment segment, string name, DataType dataType, VariableType variableType, AttributeType ioType, int index)
{
    public Segment Segment { get; } = segment;
    public string Name { get; } = name;
    public DataType DataType { get; } = dataType;
    public VariableType VariableType { get; } = variableType;
    public AttributeType IoType { get; } = ioType;
    public int Index { get; } = index;
}

/// <summary>
/// An instance of a component in the code (NewComponent), with the component it resolved to.
/// </summary>
public class Object(Segment segment, string componentName)
{
    public Segment Segment { get; } = segment;
    public string ComponentName { get; } = componentName;
    public Segment? Component { get; set; }
}
