namespace MelroFen.Create.Sections;

/// <summary>
/// Sections whose round brackets hold an instance or argument list and that have no curly body.
/// The values are the section ids of Sections.VhdpSections, so they compare with the section
/// numbers QuickCheck.Prev_section returns.
/// </summary>
public enum SectionDeclaration
{
    ProcedureArgument = 0,      // Wait(...)
    FunctionArgument = 1,       // NewFunction name(arguments)
    GenericMapFunction = 1,
    PortInstance = 2,           // NewComponent name(port map)
    PortMapInstance = 2,
    GenericMapInstance = 2,
    GenericMapComponentArg = 2,
    VariableInstance = 4,       // Package name(declarations)
    GenericInstance = 25        // Generic(...)
}
