using System.Collections.Generic;

namespace MelroFen.Create.Create_2._0;

/// <summary>
/// One SeqFunction call that was inlined: Ds holds the section ids of the call and of the copied
/// body, ParameterString the function's parameter names and ConnectionString the call's arguments
/// (both start with the function name), VhdlFileName the generated file of the function's source.
/// </summary>
public class UsedFunction
{
    public UsedFunction(string name, List<int> ds, int funcSectionId, int funcFileIndex, int callerFileIndex,
        List<string> parameterString, List<string> connectionString, string vhdlFileName)
    {
        Name = name;
        Ds = ds;
        FuncSectionId = funcSectionId;
        FuncFileIndex = funcFileIndex;
        CallerFileIndex = callerFileIndex;
        ParameterString = parameterString;
        ConnectionString = connectionString;
        VhdlFileName = vhdlFileName;
    }

    public string Name { get; set; }
    public List<int> Ds { get; set; }
    public int FuncSectionId { get; set; }
    public int FuncFileIndex { get; set; }
    public int CallerFileIndex { get; set; }
    public List<string> ParameterString { get; set; }
    public List<string> ConnectionString { get; set; }
    public string VhdlFileName { get; set; }
}
