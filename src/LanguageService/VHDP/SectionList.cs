/*
 * Supplies help text for language keywords and gathers section data from an analysed project for
 * editor features. SectionInfo is static lookup data: an enum of section identifiers and a
 * dictionary that maps keyword spellings to their description text. SectionListFilter wraps one
 * ProjectFile and scans the attribute lists of the project's files by SectionId to build lists of
 * components, SeqFunctions and type declarations. The only state is the file given to the
 * constructor. GetTypeList appends in a fixed order: the process's own variables first, then types
 * from permitted packages, then types declared in the current file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelroFen.Analyze;
using MelroFen.Create.Sections;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.LanguageService.VHDP;

/// <summary>
///     Sections
/// </summary>
internal class SectionInfo
{
    /// <summary>
    /// Members run from 0 to 77 with no gaps. Nothing here converts between this enum and the Info
    /// keys. The keys also differ from the member names in spelling and case, as with Vhdl against
    /// "VHDL" or TypeArray against " TYPE ARRAY".
    /// </summary>
    public enum SelectInfoId
    {
        Main = 0,
        Class = 1,
        Component = 2,
        AttributeDeclaration = 3,
        NewComponent = 4,
        Process = 5,
        Vhdl = 6,
        Generic = 7,
        If = 8,
        Else = 9,
        Elsif = 10,
        Case = 11,
        SeqWhile = 12,
        Thread = 13,
        Step = 14,
        Wait = 15,
        Function = 16,
        NewFunction = 17,
        Others = 18,
        Range = 19,
        Downto = 20,
        To = 21,
        In = 22,
        Out = 23,
        Inout = 24,
        Buffer = 25,
        Variable = 26,
        Type = 27,
        Array = 28,
        Package = 29,
        Signal = 30,
        StdLogic = 31,
        StdLogicVector = 32,
        Bit = 33,
        BitVector = 34,
        Boolean = 35,
        Integer = 36,
        Natural = 37,
        Positive = 38,
        Unsigned = 39,
        Signed = 40,
        SeqFunction = 41,
        When = 42,
        And = 43,
        Or = 44,
        Xor = 45,
        Nand = 46,
        Nor = 47,
        Xnor = 48,
        Not = 49,
        ParFor = 50,
        TypeArray = 51,
        TypeDynamicArray = 52,
        Constant = 53,
        Abs = 54,
        Resize = 55,
        ResizeVector = 56,
        Length = 57,
        FunctionContent = 58,
        ComponentInstance = 59,
        FunctionInstance = 60,
        Return = 61,
        Exit = 62,
        TypeRecord = 63,
        SeqFor = 64,
        Include = 65,
        Generate = 66,
        GenerateFor = 67,
        GenerateIf = 68,
        Open = 69,
        RisingEdge = 70,
        FallingEdge = 71,
        WhenElse = 72,
        Null = 73,
        Mod = 74,
        ShiftRight = 75,
        ShiftLeft = 76,
        ParWhile = 77
    }

    /// <summary>
    /// Uses the default string comparer, so lookups are ordinal and case-sensitive and must match
    /// exactly, including the leading space in keys such as " resize vector". The initializer calls
    /// Add for each entry, so a repeated key would throw during type initialization. Values use \n
    /// to split the help text into lines.
    /// </summary>
    public static readonly Dictionary<string, string> Info = new()
    {
        { "Main", "Area in that the main code is written and components are connected" },
        { "Class", "Area in that Functions are declared" },
        { "Component", "Component with in- and outputs that can be added to main and other components\n" +
                       "(in- and outputs) e.g. (EN : IN STD_LOGIC; LED : OUT STD_LOGIC)\n" +
                       "Component [Name] (" },
        { "AttributeDeclaration", "Area in that signals can be declared" },
        { "NewComponent", "Instance of a component " +
                          "\nI/Os and parameters are connected like this: (EN => EN, LED => LED)" },
        { "Process", "Process in that the operations happen\n" +
                     "In brackets are variables for that Process e.g. VARIABLE LED : STD_LOGIC := '0';" },
        { "VHDL", "Area in that normal VHDL code can be written" },
        { "Generic", "Area for parameters for the Component (e.g. CLK_Frequency : NATURAL;)" },
        { "If", "Runs operation if condition met" },
        { "Else", "Runs operation if condition of If not met" },
        { "Elsif", "Runs operation if condition of If not met but the own condition" },
        { "Case", "Runs operation depending on the parameter" },
        { "SeqWhile", "Runs operation while condition met" },
        { "Thread", "Replaces If and Case with StepIf and StepCase if needed and adds Step to enable programming like in C" },
        { "Step", "Runs operation in separate CLK cycle" },
        { "Wait", "Delays two operations by a given number of CLK cycles (use the wait calculator to calculate the cycles)" },
        { "Function", "Can be used like a normal function with return values\n" +
                      "e.g. Function Add (return NATURAL; x : NATURAL; y : NATURAL) { ... }\n" +
                      "... <= Add(x, y);" },
        { "NewFunction", "Adds operations and variables from SeqFunction" },
        { "others", "Sets remaining parts of a vector (e.g. data <= (0 => '1', others => '0'))" },
        { "range", "Needed to set size of numbers (e.g. data : INTEGER range 0 to 255)" },
        { "downto", "Needed to set size of vectors that start with MSB (e.g. data : STD_LOGIC_VECTOR(8 downto 0))" },
        { "to", "Needed to set size of vectors that start with LSB (z.B. data : STD_LOGIC_VECTOR(8 to 0))" },
        { "IN", "Input" },
        { "OUT", "Output" },
        { "INOUT", "In- and Output" },
        { "BUFFER", "Output that can be read" },
        { "VARIABLE", "Signal that can be accessed in the process it is declared in\nSet instantly" },
        { "Type", "Own datatype\ne.g. TYPE [name] IS (reset, idle, ..., ...);" },
        { "Array", "Array of any datatype\nSize e.g. (7 downto 0)\nType e.g. NATURAL RANGE 0 TO 255" },
        { "Package", "Needed to use datatypes in other components" },
        { "SIGNAL", "Signal that can be accessed in every process, but only one process can set the value\nSet in next cycle" },
        { "STD_LOGIC", "Type with states '0', '1', 'U', 'X', 'Z', 'W', 'L', 'H' and '-'" },
        { "STD_LOGIC_VECTOR", "Array of STD_LOGIC\nSize e.g. (7 downto 0)" },
        { "BIT", "Type with states '0' and '1'" },
        { "BIT_VECTOR", "Array of BIT\nSize e.g. (7 downto 0)" },
        { "BOOLEAN", "Type with states false and true" },
        { "INTEGER", "Number with a maximum range of -2147483648 to 2147483647\nSize e.g. range 0 to 255" },
        { "NATURAL", "Number with a maximum range of 0 to 2147483647\nSize e.g. range 0 to 255" },
        { "POSITIVE", "Number with a maximum range of 1 to 2147483647\nSize e.g. range 1 to 256" },
        { "UNSIGNED", "Array of STD_LOGIC with support of computational operations\nSize e.g. (7 downto 0) with range of 0 to 255" },
        { "SIGNED", "Array of STD_LOGIC with support of computational operations\nSize e.g. (7 downto 0) with range of -128 to 127" },
        { "SeqFunction", "Area in that operations and variables are written for insertion in a process\n" +
                         "In brackets are connections to variables of the process e.g. (EN, LED)\n" +
                         "SeqFunction [Name] (" },
        { "When", "Runs operation if value in brackets equals the parameter of case" },
        { "AND", "0 AND 0 = 0\n0 AND 1 = 0\n1 AND 0 = 0\n1 AND 1 = 1" },
        { "OR", "0 OR 0 = 0\n0 OR 1 = 1\n1 OR 0 = 1\n1 OR 1 = 1" },
        { "XOR", "0 XOR 0 = 0\n0 XOR 1 = 1\n1 XOR 0 = 1\n1 XOR 1 = 0" },
        { "NAND", "0 NAND 0 = 1\n0 NAND 1 = 1\n1 NAND 0 = 1\n1 NAND 1 = 0" },
        { "NOR", "0 NOR 0 = 1\n0 NOR 1 = 0\n1 NOR 0 = 0\n1 NOR 1 = 0" },
        { "XNOR", "0 XNOR 0 = 1\n0 XNOR 1 = 0\n1 XNOR 0 = 0\n1 XNOR 1 = 1" },
        { "NOT", "NOT 0 = 1\nNOT 1 = 0" },
        { "ParFor", "Runs operation \"revisons\" times (i can be used as number that is increased every cycle)\n" +
                    "i IN 0 to [revisions]" },
        { " TYPE ARRAY", "Array of any datatype\nSize e.g. (7 downto 0)\nType e.g. NATURAL RANGE 0 TO 255" },
        { " TYPE dynamic ARRAY", "Dynamic array of any datatype\ne.g. array (natural range <>) of std_logic_vector\n" +
                                 "Used like that: [signal name] : [array name] (7 downto 0)(7 downto 0)" },
        { "CONSTANT", "Constant that is read only" },
        { "abs", "Returns always positive value" },
        { "resize", "Returns UNSIGNED/SIGNED with new size\ne.g. resize([unsigned (7 downto 0)], 16)" },
        { " resize vector", "Returns STD_LOGIC_VECTOR with new size\ne.g. std_logic_vector(resize(unsigned([std_logic_vector(7 downto 0)]), 16))" },
        { "LENGTH", "Return length of the vector" },
        { "FunctionContent", "Area in that operations are written that are inserted into the process" },
        { " Component Instance", "Instance of the Component " },
        { " SeqFunction Instance", "Adds operations and variables of the SeqFunction " },
        { "return", "In Function parameter: \"(return NATURAL; ...\" = Function return NATURAL\n" +
                    "In code: stops function and return value e.g. return 1;" },
        { "exit", "\"exit;\" Can be used to exit a For or While loop before finished with all revisions (not for While or SeqFor in Thread)" },
        { "Record", "A record is a set of variables that are combined into one\nRead values: ... <= pixel.R" },
        { "SeqFor", "First declare a variable, set a condition to stay in the loop\nand set the operation to be " +
                    "executed at the end of every loop (usualy an increment of the variable)" +
                    "\nExample: For (VARIABLE i : INTEGER := 0; i < 8; i := i + 1)" },
        { "Include", "Allows to select which packages you want to use for this file" },
        { "Generate", "Allows to generate a component or other operations multiple times or if a condition is met" },
        { " Generate For", "Allows to generate a component or other operations multiple times" },
        { " Generate If", "Allows to generate a component or other operations if a condition is met" },
        { "open", "Lets component output open: oSig => open," },
        { "rising_edge", "Executes code in 'if' after clk signal in brackets changes from '0' to '1'" },
        { "falling_edge", "Executes code in 'if' after clk signal in brackets changes from '1' to '0'" },
        { " when else", "Checks if condition is true and sets signal to value in front of when or after else if false:\n" +
                        " mySignal <= '1' when i > 0 else '0';" },
        { "null", "Performs no action: ... when(others) { null; }" },
        { "mod", "Calculates remainder of division: 8 mod 3 = 2 (3*2+2 = 8)" },
        { "shift_right", "Shifts bits right: unsigned = \"001001\" and shifts = 2 -> \"000010\"" },
        { "shift_left", "Shifts bits left: unsigned = \"001001\" and shifts = 2 -> \"100100\"" },
        { "ParWhile", "Runs operation while condition met. Has to run in a finite amount of cycles" },
    };
}

/// <summary>
///     Sections
/// </summary>
internal class SectionListFilter
{
    /// <summary>
    /// Lists only the SectionId values this filter compares against, cast to int, and must match
    /// the values the analyzer stores on SignalCollection.SectionId.
    /// </summary>
    private enum SectionKind
    {
        Main = 3,
        Package = 4,
        AttributeDeclaration = 5,
        SeqFunction = 7,
        Component = 8,
        Include = 30
    }

    /// <summary>
    /// A signal whose Prefix equals this value is treated as a type declaration. All three type
    /// filters in GetTypeList compare against it.
    /// </summary>
    private const int TypePrefix = 4;

    /// <summary>
    /// Callers must pass a non-null file, because every method reads CurrentFile's members without
    /// a null check.
    /// </summary>
    public SectionListFilter(ProjectFile currentFile)
    {
        CurrentFile = currentFile;
    }

    /// <summary>
    /// Get-only, so each filter works on the same file for its whole lifetime.
    /// </summary>
    public ProjectFile CurrentFile { get; }

    /// <summary>
    /// For each analysable file in the project root, adds that file's Component sections and, when
    /// the current file is of type Ghdp, its Main sections too. The combined list is then reversed.
    /// For example, with file A holding C1 and M1 and file B holding C2, the list builds as [C1,
    /// M1, C2] and is returned as [C2, M1, C1]. The result is an empty list when the file has no
    /// root or is not valid.
    /// </summary>
    public List<SignalCollection> GetComponentList()
    {
        var fittingSectionList = new List<SignalCollection>();

        // HasRoot is tested first, and && stops evaluation when it is false. IsValid and Root are
        // therefore only reached for a file that has a root.
        if (CurrentFile.HasRoot && CurrentFile.IsValid())
        {
            foreach (var item in CurrentFile.Root.AnalyzableFiles)
            {
                //Components
                fittingSectionList.AddRange(item.Attributes.Where(x => x.SectionId == (int)SectionKind.Component));

                //Components in VHDP
                if (CurrentFile.Type == FileType.Ghdp)
                    fittingSectionList.AddRange(item.Attributes.Where(x => x.SectionId == (int)SectionKind.Main));
            }
        }

        // Reverses in place, so later files and later sections come first in the result.
        fittingSectionList.Reverse();
        return fittingSectionList;
    }

    /// <summary>
    /// Collects SeqFunction sections from every analysable file in file order. Unlike
    /// GetComponentList, the result is not reversed. It is empty when there is no root or the file
    /// is not valid.
    /// </summary>
    public List<SignalCollection> GetFunctionList()
    {
        var fittingSectionList = new List<SignalCollection>();

        if (CurrentFile.HasRoot && CurrentFile.IsValid())
        {
            foreach (var item in CurrentFile.Root.AnalyzableFiles)
            {
                //Functions (VHDL Plus)
                fittingSectionList.AddRange(item.Attributes.Where(x => x.SectionId == (int)SectionKind.SeqFunction));
            }
        }

        return fittingSectionList;
    }

    public SignalCollection GetTypeList(int processId)
    {
        // Starts from an empty collection, so callers always get an object back, even when
        // CurrentFile is not a ProjectFileVhdp or has no root.
        var filteredList = new SignalCollection(0, 0, "", new List<string>(), new List<Analyze.Attribute>(), 0, 0, 0);
        // The pattern match both tests the runtime type and binds vhdpFile. vhdpFile is then set
        // as the File of the types taken from the process and the current file.
        if (CurrentFile is ProjectFileVhdp vhdpFile && vhdpFile.HasRoot)
        {
            //Function Variables
            if (processId > -1)
            {
                // A processId of -1 or lower skips this block, so no process variables are added.
                var list = vhdpFile.AddFunctionVariables(processId, true);

                // The loop walks backward, and the list is reversed afterwards, so the net order
                // follows SignalList. For example, [T1, v, T2] is added as T2, T1 and then becomes
                // [T1, T2].
                if (list != null && list.SignalList != null)
                    for (var i = list.SignalList.Count - 1; i >= 0; i--)
                    {
                        //Only Types
                        if (list.SignalList.ElementAt(i).Prefix == TypePrefix)
                        {
                            // Adds a new Attribute built from the found signal. The File
                            // assignment on the next line then updates only the new entry.
                            filteredList.SignalList.Add(new Analyze.Attribute(list.SignalList.ElementAt(i)));
                            filteredList.SignalList.Last().File = vhdpFile;
                        }
                    }

                // At this point filteredList holds only the process types, so the reverse touches
                // nothing else.
                filteredList.SignalList.Reverse();
            }

            //In VHDL and HDP
            if (filteredList.SignalList != null)
            {
                //Connected Signals
                var connectionList = new List<string>();
                // When the current file has no Include section, every package in the project is
                // accepted. Once any Include section exists, only packages named in the Include
                // parameters are accepted.
                var hasConnectionList = false;
                // The cast requires CurrentFile to also be a ProjectFileHdp. Otherwise an
                // InvalidCastException is thrown.
                foreach (var item in ((ProjectFileHdp)CurrentFile).SectionList)
                    if (item.SectionId == (int)SectionKind.Include)
                    {
                        hasConnectionList = true;
                        // Several Include sections add to the same list, so their package names
                        // are combined.
                        connectionList.AddRange(AnalyzerTools.CreateWordList(item.Parameter, false));
                    }

                // Scans every VHDP file of the root, which can include the current file itself.
                foreach (var item in CurrentFile.Root.VhdpFiles)
                {
                    for (var i = 0; i < item.Attributes.Count; i++)
                        if (item.Attributes[i].SectionId == (int)SectionKind.Package)
                        {
                            // List.Contains compares strings exactly, so a package name must match
                            // the Include word in case as well as spelling.
                            if (!hasConnectionList || connectionList.Contains(item.Attributes[i].InstanceName))
                            {
                                // A package file whose first section is a package and whose
                                // package attribute is directly followed by an AttributeDeclaration keeps
                                // its types in that following attribute, so the index moves one
                                // step forward and the types are read from there instead. Because
                                // the loop also increments i, that attribute is not visited
                                // again as a separate entry.
                                if (item.SectionList.Count > 0
                                    && item.SectionList[0].SectionId == (int)SectionKind.Package
                                    && item.Attributes.Count > i + 1
                                    && item.Attributes[i + 1].SectionId == (int)SectionKind.AttributeDeclaration)
                                {
                                    i++;
                                }

                                // Reads the package attribute or, after the skip above, the
                                // AttributeDeclaration that follows it. Only entries with the type
                                // prefix are kept.
                                foreach (var sig in item.Attributes[i].SignalList)
                                {
                                    if (sig.Prefix == TypePrefix)
                                    {
                                        filteredList.SignalList.Add(new Analyze.Attribute(sig));
                                        // Package types record the file they were found in, unlike
                                        // the process and current-file types, which record
                                        // vhdpFile.
                                        filteredList.SignalList.Last().File = item;
                                    }
                                }
                            }
                        }
                }

                // Types declared in the current file come from AttributeDeclaration and SeqFunction
                // attributes and from the attribute whose Id equals processId. With processId of -1,
                // no attribute is matched by Id, so only the AttributeDeclaration and SeqFunction
                // ones contribute.
                foreach (var item in ((ProjectFileHdp)CurrentFile).Attributes)
                    if (item.SectionId == (int)SectionKind.AttributeDeclaration ||
                        item.SectionId == (int)SectionKind.SeqFunction ||
                        item.Id == processId)
                        foreach (var sig in item.SignalList)
                        {
                            // Applies the same type-prefix filter as the package scan.
                            if (sig.Prefix == TypePrefix)
                            {
                                filteredList.SignalList.Add(new Analyze.Attribute(sig));
                                // Sets File to the current file because these declarations come
                                // from CurrentFile's own attributes.
                                filteredList.SignalList.Last().File = vhdpFile;
                            }
                        }
            }
        }

        // Entries are not deduplicated. If the current file also declares a permitted package, its
        // types can appear twice: once with the package source and once from the current-file
        // scan.
        return filteredList;
    }
}
