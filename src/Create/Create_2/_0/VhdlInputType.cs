namespace MelroFen.Create.Create_2._0;

/// <summary>
/// The placeholders of the section templates: a value X stands for the marker "[%$X$%]" (numbered
/// forms such as "[%$InnerNext7$%]" carry the section number behind the name).
/// </summary>
public enum VhdlInputType
{
    Dokument, Pins, Package, Include, Signals, Process, Variables, Previous, Next, Generic, InnerNext,
    OuterNext, Counter, Content, Parameter, Name, Rev, Connection, Ports, NextIf, NextCase, Start, End,
    InnerProcess, StartContent, SectionStart, Skip, TrySkip, Step, ElsCount, NextStepIf, NextStep
}
