/*
 * Turns a chosen VHDL or Verilog file, and optionally a QSYS or QIP file, into ".vhdp" files in
 * the active project, and fills the dialog's clock-signal list. The path setters check that the
 * file exists and has the right extension, colour the input borders, and enable the two convert
 * actions. The VHDL setter also calls Update to list the entity's ports. Convert and Convert2 read
 * the source text and find entities, packages, generics and ports with a small set of text-search
 * helpers (NextWord, FindStringSequence, GetContent, FindEndBracket) rather than a parser. They
 * then write the results through Tools and register them with MainDock.ProjectFiles.ActiveProject.
 * AnalyzeVerilog and AnalyzeBlock build Attribute lists from Verilog modules and block files with
 * the same helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ReactiveUI;
using MelroFen.Analyze;
using MelroFen.Create.Sections;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;
using Attribute = MelroFen.Analyze.Attribute;


namespace MelroFen.ViewModels.Windows;

public class VhdlConverterViewModel : ViewModelBase
{
    /// <summary>
    /// Shown to the user. The convert methods set it on failure, and the VhdlPath setter clears it
    /// only when a valid HDL file is entered.
    /// </summary>
    private string _errorString = "";
    private IBrush _qsysBorderColor = Brushes.Gray;
    private string _qsysPath = "";
    private ObservableCollection<string> _signals = new();
    private IBrush _vhdlBorderColor = Brushes.Gray;
    private string _vhdlPath = "";
    private bool _canConvert;
    private bool _canConvertQsys;
    /// <summary>
    /// Holds the port that Convert treats as the clock. The "EMPTY" placeholder, null or "" all
    /// mean that no clock is chosen.
    /// </summary>
    private string? _selectedSignal;

    public IBrush VhdlBorderColor
    {
        get => _vhdlBorderColor;
        set => this.RaiseAndSetIfChanged(ref _vhdlBorderColor, value);
    }

    public IBrush QsysBorderColor
    {
        get => _qsysBorderColor;
        set => this.RaiseAndSetIfChanged(ref _qsysBorderColor, value);
    }

    /// <summary>
    /// The raw value is stored first, so the view keeps showing it even when it is rejected. Only
    /// an existing .vhd or .v file turns the border green, enables CanConvert and refreshes
    /// Signals. Anything else turns the border red and disables conversion, and ErrorString keeps
    /// its old text.
    /// </summary>
    public string VhdlPath
    {
        get => _vhdlPath;
        set
        {
            this.RaiseAndSetIfChanged(ref _vhdlPath, value);
            if (File.Exists(value))
                if (IsVhd(value) || IsV(value))
                {
                    VhdlBorderColor = Brushes.Green;
                    ErrorString = "";
                    CanConvert = true;
                    // Update reads the file straight away, which is why it runs only after the
                    // path has been stored and checked.
                    Update();
                    return;
                }


            VhdlBorderColor = Brushes.Red;
            CanConvert = false;
        }
    }

    /// <summary>
    /// Follows the same check pattern as VhdlPath, for existing .qsys or .qip files, and toggles
    /// CanConvertQsys. It leaves ErrorString and Signals alone.
    /// </summary>
    public string QsysPath
    {
        get => _qsysPath;
        set
        {
            this.RaiseAndSetIfChanged(ref _qsysPath, value);
            if (File.Exists(value))
                if (IsQsys(value) || IsQip(value))
                {
                    QsysBorderColor = Brushes.Green;
                    CanConvertQsys = true;
                    return;
                }

            QsysBorderColor = Brushes.Red;
            CanConvertQsys = false;
        }
    }

    /// <summary>
    /// After Update, the first entry is the "EMPTY" placeholder, followed by the port names of the
    /// selected file.
    /// </summary>
    public ObservableCollection<string> Signals
    {
        get => _signals;
        set => this.RaiseAndSetIfChanged(ref _signals, value);
    }

    public string? SelectedSignal
    {
        get => _selectedSignal;
        set => this.RaiseAndSetIfChanged(ref _selectedSignal, value);
    }

    public bool CanConvert
    {
        get => _canConvert;
        set => this.RaiseAndSetIfChanged(ref _canConvert, value);
    }

    public bool CanConvertQsys
    {
        get => _canConvertQsys;
        set => this.RaiseAndSetIfChanged(ref _canConvertQsys, value);
    }

    public string ErrorString
    {
        get => _errorString;
        set => this.RaiseAndSetIfChanged(ref _errorString, value);
    }

    /// <summary>
    /// A cancelled dialog (null result) leaves the path unchanged. A chosen file goes through the
    /// VhdlPath setter, so it is checked and Update runs exactly as if the path had been typed.
    /// </summary>
    public async Task SelectVhdlPathAsync(Window window)
    {
        var result = await Tools.SelectFileAsync(window, "Select VHDL File", Global.DocumentsDirectory,
            Global.VhdlFile, Global.VerilogFile);
        if (result != null) VhdlPath = result;
    }

    public async Task SelectQsysPathAsync(Window window)
    {
        var result = await Tools.SelectFileAsync(window, "Select QSYS File", Global.DocumentsDirectory,
            Global.QsysFile, Global.QipFile);
        if (result != null) QsysPath = result;
    }

    /// <summary>
    /// Resets the list to the placeholder alone and selects it. It then takes the first "port ( ...
    /// )" block of the raw file text, strips comments from it, and adds each signal name that the
    /// SignalAnalyzer returns.
    /// </summary>
    public void Update()
    {
        Signals.Clear();
        Signals.Add("EMPTY");
        SelectedSignal = Signals[0];
        var text = File.ReadAllText(VhdlPath);
        var analyze = new MelroFen.Analyze.Analyze();
        analyze.ReadFile(text);
        var startIndex = 0;
        // startIndex goes in as 0 and comes back as the index of the port list's closing bracket;
        // nothing uses it afterwards.
        var ports = GetContent(text, out startIndex, startIndex, "port");
        foreach (var signal in analyze.SignalAnalyzer.GetSignalList(analyze.RemoveComment(ports, false), true, 0, 0, true))
            Signals.Add(signal.Name);
    }

    /// <summary>
    /// Builds a wrapper for an IP core. For a .qip file it copies the HDL source itself. For a
    /// .qsys file it writes "&lt;name&gt;.qsys.vhdp", which holds a Component with the source's
    /// generic and port text and an empty body. In both cases it copies the QSYS/QIP file alongside
    /// and registers every file. It returns true and closes the window on success. It returns false
    /// with ErrorString set when no "component" or "entity" keyword exists or when any step throws.
    /// </summary>
    public bool Convert2(Window window)
    {
        try
        {
            ProjectFolder active = MainDock.ProjectFiles.ActiveProject;

            // When ContainsSubPath reports that the QSYS/QIP file sits inside the project, the
            // target becomes the folder matching its relative directory. For example,
            // "ip/core.qsys" puts the new files into the project folder "ip" returned by
            // AddFolder.
            if (QsysPath.ContainsSubPath(active.FolderPath))
            {
                var relativeFolderDir =
                    Path.GetDirectoryName(Path.GetRelativePath(active.FolderPath, QsysPath));
                active = active.AddFolder(relativeFolderDir, false);
            }

            // The placeholder is turned into null here. That only changes SelectedSignal, because
            // this method never uses the clock.
            if (SelectedSignal == "EMPTY") SelectedSignal = null;

            var fileContent = File.ReadAllText(VhdlPath);

            // The search uses plain IndexOf, so a keyword inside a longer word also counts.
            var start = fileContent.IndexOf("component", StringComparison.OrdinalIgnoreCase);
            var entity = fileContent.IndexOf("entity", StringComparison.OrdinalIgnoreCase);
            // The earlier of the two keywords wins, and a missing one (-1) never replaces a found
            // one. For example, "component" at 40 and "entity" at 10 give start = 10.
            if (entity > -1 && (start == -1 || entity < start)) start = entity;

            if (start > -1)
            {
                // For a .qip the HDL file is copied into the target folder only if no file of that
                // name is already there, and it is registered either way. No wrapper is written.
                if (Path.GetExtension(QsysPath) == ".qip")
                {
                    var fileName = Path.GetFileName(VhdlPath);
                    if (!File.Exists(Path.Combine(active.FolderPath, fileName)))
                        Tools.CopyFile(VhdlPath, Path.Combine(active.FolderPath, fileName), false);
                    active.AddFile(fileName, false);
                }
                else
                {
                    while (start < fileContent.Length && fileContent.ElementAt(start) > ' ') start++;
                    while (start < fileContent.Length && fileContent.ElementAt(start) < '!') start++;
                    // The two loops above have stepped over the keyword and the whitespace after
                    // it. The name then runs up to the next whitespace, so "entity foo is" gives
                    // "foo". If the scan reaches the end of the text, the name stays empty.
                    var startNameEnd = start;
                    while (startNameEnd < fileContent.Length && fileContent.ElementAt(startNameEnd) > ' ')
                        startNameEnd++;
                    var name = "";
                    if (startNameEnd < fileContent.Length && start < fileContent.Length)
                        name = fileContent.Substring(start, startNameEnd - start);

                    var streamGeneric = "";
                    // The generic block is read only when "generic (" comes before "port (".
                    // Without a generic, its -1 is smaller, so GetContent returns "" and leaves
                    // start unchanged. Without a port list, the port search gives -1 and the
                    // generic is skipped.
                    if (FindStringSequence(fileContent, start, "generic", "(") <
                        FindStringSequence(fileContent, start, "port", "("))
                        streamGeneric = GetContent(fileContent, out start, start, "generic");
                    // After a generic, start points at the generic's closing bracket, so the port
                    // search begins after it.
                    var streamPort = GetContent(fileContent, out start, start, "port");

                    var outputVhdp = "Component " + name + "\n(\n";
                    // The Generic section is added only when the generic text has at least one
                    // letter or digit, so an empty "generic ( )" disappears.
                    if (HasContent(streamGeneric)) outputVhdp += "\tGeneric\n\t(\n" + streamGeneric + "\n\t);\n";
                    outputVhdp += streamPort + "\n)\n" + "{\n}";

                    var filename = name + ".qsys.vhdp";
                    Tools.WriteTextFile(Path.Combine(active.FolderPath, filename),
                        outputVhdp);
                    active.AddFile(filename, false);
                }

                // The QSYS/QIP file is copied unless a file with the same name already exists in
                // the target folder, and it is registered in both branches.
                var qsysFileName = Path.GetFileName(QsysPath);
                if (!File.Exists(Path.Combine(active.FolderPath, qsysFileName)))
                    Tools.CopyFile(QsysPath, Path.Combine(active.FolderPath, qsysFileName),
                        false);
                active.AddFile(qsysFileName, false);
                // The save is started without being awaited, and the window closes immediately.
                MainDock.ProjectFiles.ActiveProject.SaveProjectAsync();
                Close(window);
                return true;
            }

            ErrorString = "Couldn't find Component/Entity";
            return false;
        }
        catch (Exception e)
        {
            Tools.WriteLine("Converting failed " + e);
            ErrorString = "Converting failed";
            return false;
        }
    }

    /// <summary>
    /// For a .vhd file with an entity, writes "&lt;entity&gt;.vhdp" as a Component. It holds the
    /// generics, the ports without the chosen clock, the architecture's declarative region under
    /// AttributeDeclaration, and its statements under VHDL. Before that, it writes one
    /// Package_*.vhdp per package found ahead of the port list. A .vhd file without an entity still
    /// succeeds if it holds packages. A file that is neither .vhd nor .v returns false. Exceptions
    /// are logged and reported as "Converting failed".
    /// </summary>
    public bool Convert(Window window)
    {
        try
        {
            if (SelectedSignal == "EMPTY") SelectedSignal = null;

            var text = File.ReadAllText(VhdlPath);
            if (IsVhd(VhdlPath))
            {
                // Works on the raw text, comments included, and matches the first "entity" even
                // inside a longer word. GetComponent, by contrast, uses whole-word search on the
                // analysed text.
                var bIndex = text.IndexOf("entity", StringComparison.OrdinalIgnoreCase);
                if (bIndex > -1)
                {
                    var startIndex = bIndex + "entity".Length;
                    while (startIndex < text.Length && text.ElementAt(startIndex) < '!') startIndex++;
                    var endIndex = startIndex;
                    while (endIndex < text.Length && text.ElementAt(endIndex) > ' ') endIndex++;
                    var name = "";
                    if (endIndex < text.Length && startIndex < text.Length)
                        name = text.Substring(startIndex, endIndex - startIndex);

                    // The package files are written before the component. GetPackages keeps only
                    // the packages whose "package" keyword comes before the first "port (" after
                    // the entity name.
                    CreatePackageFile(GetPackages(startIndex, text));
                    var generic = "";
                    if (FindStringSequence(text, startIndex, "generic", "(") <
                        FindStringSequence(text, startIndex, "port", "("))
                        generic = GetContent(text, out startIndex, startIndex, "generic");
                    // startIndex ends up on the port list's closing bracket, so the architecture
                    // search below starts after the entity's ports.
                    var ports = GetContent(text, out startIndex, startIndex, "port");
                    // The chosen clock signal is removed from the port list, from its name up to
                    // and including the next ";", or as the last port with the ";" before it. Its
                    // uses in the body are renamed to CLK further down.
                    if (SelectedSignal != null && SelectedSignal != "")
                    {
                        // Example: for "clk : in std_logic; a : out bit" the index is 0 and the
                        // ";" is at 18, which leaves " a : out bit". For "a : out bit; clk : in
                        // std_logic" the index is 13 and no ";" follows, so the text is cut at the
                        // ";" at 11, giving "a : out bit".
                        var index = NextWord(ports, SelectedSignal);
                        var end = ports.IndexOf(";", index);
                        ports = end > -1 ? ports.Substring(0, index) + ports.Substring(end + 1)
                            : ports.Substring(0, Math.Max(0, ports.LastIndexOf(';', index)));
                    }


                    // NextWord finds "is" as a whole word after "architecture", and adding 2 moves
                    // past it. The text from there to the architecture's own "begin" becomes the
                    // attribute block.
                    var start = NextWord(text, "architecture", startIndex);
                    start = NextWord(text, "is", start) + 2;
                    // FindEndBegin skips the "begin" of each function that is declared ahead of it
                    // in the declarative region.
                    var startT = FindEndBegin(text, start);
                    var attributes = text.Substring(start, startT - start);
                    // The statements run from just after that "begin" to the last "end" anywhere
                    // in the file. That leaves out the closing end of the architecture when it is
                    // the final one in the file.
                    var declarations =
                        text.Substring(startT + "begin".Length,
                            text.LastIndexOf("end", StringComparison.CurrentCultureIgnoreCase) - (startT + "begin".Length));

                    if (SelectedSignal != null && SelectedSignal != "")
                        declarations = ReplaceAllWord(declarations, SelectedSignal, "CLK");

                    var outputVhdp = "Component " + name + "\n(\n";
                    if (HasContent(generic)) outputVhdp += "\tGeneric\n\t(\n" + generic + "\n\t);\n";
                    outputVhdp += ports + "\n)\n" + "{\n" +
                                  "\tAttributeDeclaration\n" +
                                  "\t{\n" +
                                  "\t\tVHDL\n" +
                                  "\t\t{\n " + attributes +
                                  "\n\t\t}\n" +
                                  "\t}\n" +
                                  "\tVHDL\n" +
                                  "\t{\n" +
                                  declarations +
                                  "\n\t}\n}";

                    var filename = name + ".vhdp";
                    // The file is registered in the active project first, and the text is written
                    // to the FullPath of the entry that AddFile returns.
                    Tools.WriteTextFile(
                        MainDock.ProjectFiles.ActiveProject.AddFile(filename, true).FullPath,
                        outputVhdp);
                    MainDock.ProjectFiles.ActiveProject.SaveProjectAsync();
                    Close(window);
                    return true;
                }

                // When no entity exists, the packages are searched from the start of the text.
                // Success on this path returns true without closing the window.
                var p = GetPackages(0, text);
                Tools.WriteLine("found " + p.Count);
                if (p.Count > 0)
                {
                    CreatePackageFile(p);
                    return true;
                }

                ErrorString = "Couldn't find Entity";
                return false;
            }

            if (IsV(VhdlPath))
            {
                var name = "";
                var generic = new List<Attribute>();
                var port = new List<Attribute>();
                var end = 0;
                AnalyzeVerilog(text, out name, out generic, out port, 0, out end);

                return true;
            }
        }
        catch (Exception e)
        {
            Tools.WriteLine("Converting failed " + e);
            ErrorString = "Converting failed";
            return false;
        }

        return false;
    }

    /// <summary>
    /// Returns {entity name, generic text, port text} for the first whole-word "entity" in the text
    /// after Analyze.ReadFile has processed it (taken from WholeText), together with the packages
    /// found in that text. Without an entity it returns three empty strings, the packages of the
    /// whole text, and endIndex -1.
    /// </summary>
    public string[] GetComponent(string vhdlText, out List<string[]> packages, out int endIndex, int startIndex = 0)
    {
        var fileContent = vhdlText;
        var analyze = new MelroFen.Analyze.Analyze();
        analyze.ReadFile(fileContent);
        fileContent = analyze.WholeText;
        var start1 = NextWord(fileContent, "entity", startIndex);
        if (start1 > -1)
        {
            startIndex = start1 + "entity".Length;
            while (startIndex < fileContent.Length && fileContent.ElementAt(startIndex) < '!') startIndex++;
            endIndex = startIndex;
            while (endIndex < fileContent.Length && fileContent.ElementAt(endIndex) > ' ') endIndex++;
            var name = "";
            if (endIndex < fileContent.Length && startIndex < fileContent.Length)
                name = fileContent.Substring(startIndex, endIndex - startIndex);
            packages = GetPackages(startIndex, fileContent);
            // A separate cursor is used, so startIndex stays just after the entity name for the
            // end-of-entity search below.
            var start = startIndex;
            var generic = "";
            if (FindStringSequence(fileContent, startIndex, "generic", "(") <
                FindStringSequence(fileContent, startIndex, "port", "("))
                generic = GetContent(fileContent, out start, start, "generic");
            var port = GetContent(fileContent, out start, start, "port");
            // If the name scan ran to the end of the text, there is no body to find, so endIndex
            // is -1.
            if (endIndex == fileContent.Length)
            {
                endIndex = -1;
            }
            else
            {
                // endOfEnt is the index of "entity" in "end entity", and begin is the next
                // "entity" after the name. endIndex moves just past "end entity" only when the two
                // match, meaning no other "entity" lies between. Otherwise it stays at the end of
                // the name.
                var endOfEnt = FindStringSequence(fileContent, startIndex, "end", "entity");
                var begin = fileContent.IndexOf("entity", startIndex, StringComparison.OrdinalIgnoreCase);
                if (endOfEnt <= begin || begin == -1)
                    if (endOfEnt > -1)
                        endIndex = endOfEnt + "entity".Length;
            }

            return new[] { name, generic, port };
        }

        packages = GetPackages(0, fileContent);
        endIndex = -1;
        return new[] { "", "", "" };
    }

    /// <summary>
    /// Walks every whole-word "package" from the start of the text and collects [name, content]
    /// pairs, with bodies named "Body_&lt;name&gt;". It stops at the first package that lies beyond
    /// the first "port (" after startIndex, or when no more are found. startIndex only sets that
    /// port limit.
    /// </summary>
    private List<string[]> GetPackages(int startIndex, string fileContent)
    {
        var packages = new List<string[]>();
        var go = true;
        var search = 0;
        while (go)
        {
            var content = "";
            var name = "";
            var startPackage = NextWord(fileContent, "package", search);
            if (startPackage > -1)
            {
                var startPort = FindStringSequence(fileContent, startIndex, "port", "(");
                if (startPackage < startPort || startPort == -1)
                {
                    // search moves one past the keyword just found, so each loop pass finds a
                    // later package and the loop ends.
                    search = startPackage + 1;
                    // GetPackageName also moves startPackage onto the following "is", or sets it
                    // to -1. With -1, GetPackageContent returns "".
                    name = GetPackageName(fileContent, startPackage + "package".Length, out startPackage);
                    content = GetPackageContent(fileContent, startPackage, name);
                    packages.Add(new[] { name, content });
                    continue;
                }
            }

            go = false;
        }

        return packages;
    }

    /// <summary>
    /// Writes "Package_&lt;name&gt;.vhdp" for each package whose content has a letter or digit, and
    /// saves the project after each file. A body is merged into a second VHDL block marked "#Body"
    /// only when it is the next list entry after its declaration. A body that stands alone gets its
    /// own file, "Package_Body_&lt;name&gt;.vhdp".
    /// </summary>
    private void CreatePackageFile(List<string[]> packages)
    {
        for (var i = 0; i < packages.Count; i++)
        {
            var pack = packages[i];
            Tools.WriteLine("Name " + pack[0]);
            if (HasContent(pack[1]))
            {
                var filecontent = "Package " + pack[0] + "\n{\n" +
                                  "\tVHDL\n" +
                                  "\t{" +
                                  pack[1] +
                                  "\n\t}\n";
                if (packages.Count > i + 1 && packages[i + 1][0] == "Body_" + pack[0])
                {
                    filecontent += "\tVHDL\n" +
                                   "\t{#Body" +
                                   packages[i + 1][1] +
                                   "\n\t}\n";
                    // The merged body is consumed here, so the loop does not write it again.
                    i++;
                }

                filecontent += "}";
                var filename = "Package_" + pack[0] + ".vhdp";
                Tools.WriteTextFile(MainDock.ProjectFiles.ActiveProject.AddFile(filename, true).FullPath,
                    filecontent);
                MainDock.ProjectFiles.ActiveProject.SaveProjectAsync();
            }
        }
    }

    /// <summary>
    /// Example: "", "\n\t" and ");" all give false, which is how empty generic lists and packages
    /// are dropped.
    /// </summary>
    private bool HasContent(string s)
    {
        foreach (var c in s)
            if (char.IsLetterOrDigit(c))
                return true;
        return false;
    }

    /// <summary>
    /// Returns the text strictly inside the bracket pair that follows the keyword, or the first "("
    /// when the keyword is "". startIndexOut is set to the closing bracket. Example: "port (a : in
    /// bit);" gives begin 5 and end 16, so the result is "a : in bit". On failure it returns "" and
    /// startIndexOut equals startIndex.
    /// </summary>
    private string GetContent(string file, out int startIndexOut, int startIndex, string start)
    {
        var content = "";
        var begin = -1;
        if (start == "")
        {
            begin = file.IndexOf("(", startIndex);
        }
        else
        {
            begin = FindStringSequence(file, startIndex, start, "(");
        }

        var end = -1;
        if (begin > -1)
            end = FindEndBracket(file, begin);
        if (begin < 0 || end < 0)
        {
            startIndexOut = startIndex;
            content = "";
        }
        else
        {
            startIndexOut = end;
            content = file.Substring(begin + 1, end - begin - 1);
        }

        return content;
    }

    /// <summary>
    /// Skips to the first identifier character and reads letters, digits and "_". The name is
    /// accepted only if the scan stops before the end of the text. For "body", the following
    /// identifier is read and prefixed with "Body_". Example: "package body util is" gives
    /// "Body_util", with startIndexOut on "is". "package util;" gives startIndexOut -1.
    /// </summary>
    private string GetPackageName(string file, int startIndex, out int startIndexOut)
    {
        var name = "";
        while (startIndex > -1 && startIndex < file.Length && !char.IsLetterOrDigit(file[startIndex]) &&
               file[startIndex] != '_')
            startIndex++;
        var nameStart = startIndex;
        while (startIndex > -1 && startIndex < file.Length &&
               (char.IsLetterOrDigit(file[startIndex]) || file[startIndex] == '_'))
            startIndex++;
        if (nameStart > -1 && nameStart < file.Length && startIndex > -1 && startIndex < file.Length &&
            startIndex > nameStart)
            name = file.Substring(nameStart, startIndex - nameStart);
        if (name.ToLower() == "body")
        {
            while (startIndex > -1 && startIndex < file.Length && !char.IsLetterOrDigit(file[startIndex]) &&
                   file[startIndex] != '_')
                startIndex++;
            nameStart = startIndex;
            while (startIndex > -1 && startIndex < file.Length &&
                   (char.IsLetterOrDigit(file[startIndex]) || file[startIndex] == '_'))
                startIndex++;
            if (nameStart > -1 && nameStart < file.Length && startIndex > -1 && startIndex < file.Length &&
                startIndex > nameStart)
                name = "Body_" + file.Substring(nameStart, startIndex - nameStart);
        }

        while (startIndex > -1 && startIndex < file.Length && !char.IsLetterOrDigit(file[startIndex]) &&
               file[startIndex] != '_') startIndex++;

        // Only an "is" that is the very next word counts. Anything else makes startIndexOut -1.
        if (NextWord(file, "is", startIndex) == startIndex)
            startIndexOut = startIndex;
        else
            startIndexOut = -1;
        return name;
    }

    /// <summary>
    /// Takes the text between "is" and the package's closing "end". A "Body_" prefix is removed
    /// first so that "end util" can match a body too.
    /// </summary>
    private string GetPackageContent(string file, int startIndex, string name)
    {
        var content = "";
        if (name.Length > "Body_".Length && name.Substring(0, "Body_".Length) == "Body_")
            name = name.Substring("Body_".Length);
        if (startIndex > -1)
        {
            startIndex += "is".Length;
            var end = FindStringSequence(file, startIndex, "end", "package");
            // "end <name>" replaces "end package" when it exists and comes first, or when "end
            // package" is absent; && binds before ||. When neither is found, end stays -1 and the
            // content is "".
            if (end == -1 || end > FindStringSequence(file, startIndex, "end", name) &&
                FindStringSequence(file, startIndex, "end", name) > -1)
                end = FindStringSequence(file, startIndex, "end", name);
            if (startIndex < file.Length && end > -1 && end < file.Length && end > startIndex)
            {
                // FindStringSequence returns the index of the second word, so LastIndexOf steps
                // back to the "end" that starts the sequence. The content stops before that "end".
                end = file.LastIndexOf("end", end, StringComparison.OrdinalIgnoreCase);
                content = file.Substring(startIndex, end - startIndex);
            }
        }

        return content;
    }

    //searches for string1 + maybe whitespaces + string2 
    private int FindStringSequence(string code, int start, string find1, string find2)
    {
        var startS = start;
        while (startS < code.Length && startS > -1)
        {
            var start1 = code.IndexOf(find1, startS, StringComparison.CurrentCultureIgnoreCase);
            var start2 = -1;
            if (start1 > -1)
                start2 = code.IndexOf(find2, start1, StringComparison.CurrentCultureIgnoreCase);
            // Handles the adjacent case, such as "port(", and returns the index of "(" directly.
            if (start1 + find1.Length == start2 && code.ElementAt(start1 - 1) < '!')
                return start2;
            if (start1 > -1 && start2 > -1)
            {
                var startM = start1 + find1.Length;
                while (code[startM] < '!') startM++;
                if (startM == start2 && code.ElementAt(start1 - 1) < '!')
                    return start2;
                // When the gap holds other characters, as in "ports (", the search resumes just
                // after this find1.
                startS = start1 + find1.Length;
            }
            else
            {
                return -1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the ")" that matches the first "(" at or after the index. It does this by stepping
    /// through the next "(" and ")" positions in order and counting depth. Example: for "(a(1),b)"
    /// from 0 it goes depth 2, then 1 at index 4, then 0 at index 7, and returns 7. If the brackets
    /// never balance, it returns the last ")" it consumed.
    /// </summary>
    private int FindEndBracket(string code, int parameterStartIndex)
    {
        parameterStartIndex = code.IndexOf('(', parameterStartIndex);
        var output = code.IndexOf(')', parameterStartIndex);
        if (parameterStartIndex > -1 && output > -1)
        {
            var start1 = code.IndexOf('(', parameterStartIndex + 1);
            var end = code.IndexOf(')', parameterStartIndex + 1);
            var brackets = 1;
            while (end > -1 && brackets > 0)
            {
                if (start1 > -1 && start1 < end)
                {
                    start1 = code.IndexOf('(', start1 + 1);
                    brackets++;
                }
                else
                {
                    output = end;
                    end = code.IndexOf(')', end + 1);
                    brackets--;
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Each "function" that comes before the current "begin" moves both searches to their next
    /// whole-word match. Example: "function f ... begin ... end; begin" returns the second "begin".
    /// </summary>
    private int FindEndBegin(string code, int startIndex)
    {
        var bStart = NextWord(code, "begin", startIndex);
        var fStart = NextWord(code, "function", startIndex);
        while (fStart > -1 && bStart > -1 && fStart < bStart)
        {
            bStart = NextWord(code, "begin", bStart + 1);
            fStart = NextWord(code, "function", fStart + 1);
        }

        return bStart;
    }

    /// <summary>
    /// Replaces whole-word matches case-insensitively. Each new search starts one past the previous
    /// match, so a replacement equal to the word cannot loop.
    /// </summary>
    private string ReplaceAllWord(string content, string word, string newWord)
    {
        for (var i = NextWord(content, word); i > -1; i = NextWord(content, word, i + 1))
        {
            content = content.Remove(i, word.Length);
            content = content.Insert(i, newWord);
        }

        return content;
    }

    /// <summary>
    /// Matches ignore case and are skipped when a letter, digit or "_" touches either side.
    /// Example: in "abc_port port" the search for "port" returns 9. A start index outside the text
    /// gives -1.
    /// </summary>
    private int NextWord(string content, string word, int startIndex = 0) //ignores abc_abc
    {
        if (startIndex < 0 || startIndex >= content.Length) return -1;
        var sIndex = content.IndexOf(word, startIndex, StringComparison.OrdinalIgnoreCase);
        if (sIndex == -1) return -1;

        while (sIndex > 0 &&
               (char.IsLetterOrDigit(content.ElementAt(sIndex - 1)) || content.ElementAt(sIndex - 1) == '_') ||
               (sIndex + word.Length < content.Length &&
                (char.IsLetterOrDigit(content.ElementAt(sIndex + word.Length)) ||
                 content.ElementAt(sIndex + word.Length) == '_')))
        {
            sIndex = content.IndexOf(word, sIndex + 1, StringComparison.OrdinalIgnoreCase);
            if (sIndex == -1)
                return -1;
        }

        return sIndex;
    }


    /// <summary>
    /// Decides only by file extension, ignoring case; the file content is not checked.
    /// </summary>
    public static bool IsVhd(string header)
    {
        return string.Equals(Path.GetExtension(header), ".vhd", StringComparison.CurrentCultureIgnoreCase);
    }

    public static bool IsV(string header)
    {
        return string.Equals(Path.GetExtension(header), ".v", StringComparison.CurrentCultureIgnoreCase);
    }

    private bool IsQsys(string header)
    {
        return string.Equals(Path.GetExtension(header), ".qsys", StringComparison.CurrentCultureIgnoreCase);
    }

    private bool IsQip(string header)
    {
        return string.Equals(Path.GetExtension(header), ".qip", StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Finds the first whole-word "module" after startIndex in the text, with comments and defines
    /// removed. It reads the module's name, then its "#( ... )" parameter list, its ANSI-style port
    /// list, and the declarations in the body up to "endmodule". It returns false if no module, no
    /// port list or no "endmodule" after the list is found. On success, endIndex is the end of the
    /// module name.
    /// </summary>
    public bool AnalyzeVerilog(string fileContent, out string name, out List<Attribute> generic,
        out List<Attribute> ports, int startIndex, out int endIndex, bool systemVerilog = false)
    {
        name = "";
        generic = new List<Attribute>();
        ports = new List<Attribute>();
        fileContent = new MelroFen.Analyze.Analyze().RemoveComment(fileContent, true);
        fileContent = new MelroFen.Analyze.Analyze().RemoveDefines(fileContent);

        // wholeText is kept before the lists are cut out of fileContent, and it is the text
        // searched later for "`define" values.
        var wholeText = new string(fileContent);

        var start1 = NextWord(fileContent, "module", startIndex);
        if (start1 > -1)
        {
            startIndex = start1 + "module".Length;
            while (startIndex < fileContent.Length && fileContent[startIndex] < '!') startIndex++;
            endIndex = startIndex;
            while (endIndex < fileContent.Length && (char.IsLetterOrDigit(fileContent[endIndex]) ||
                                                     fileContent[endIndex] == '_')) endIndex++;
            name = "";
            if (endIndex < fileContent.Length && startIndex < fileContent.Length)
                name = fileContent.Substring(startIndex, endIndex - startIndex);

            startIndex = endIndex;
            start1 = endIndex;
            while (startIndex < fileContent.Length && fileContent[startIndex] < '!') startIndex++;
            // A "#" after the name introduces the parameter list. GetContent with "" takes the
            // next bracket pair, and the increment moves past its ")".
            if (startIndex < fileContent.Length && fileContent[startIndex] == '#')
            {
                GetContent(fileContent, out startIndex, startIndex, "");
                startIndex++;
                if (endIndex < startIndex && startIndex <= fileContent.Length)
                {
                    generic =
                        ConvertVerilog2VhdlPorts(fileContent.Substring(endIndex, startIndex - endIndex), true, true,
                            wholeText, systemVerilog);
                    // Removing the parameter list makes the port list follow the name directly, so
                    // the next GetContent finds it starting from endIndex.
                    fileContent = fileContent.Remove(endIndex, startIndex - endIndex);
                    startIndex = endIndex;
                }
            }

            GetContent(fileContent, out startIndex, startIndex, "");
            startIndex++;
            if (endIndex < startIndex && startIndex <= fileContent.Length)
            {
                // The same port-list text is scanned twice: once for input/output/inout and once
                // for "parameter" entries.
                ports.AddRange(ConvertVerilog2VhdlPorts(fileContent.Substring(endIndex, startIndex - endIndex),
                    true, false, wholeText, systemVerilog));
                generic.AddRange(ConvertVerilog2VhdlPorts(fileContent.Substring(endIndex, startIndex - endIndex),
                    true, true, wholeText, systemVerilog));

                fileContent = fileContent.Remove(endIndex, startIndex - endIndex);
                startIndex = endIndex;
                endIndex = NextWord(fileContent, "endmodule", startIndex);
                // Without an "endmodule" after the port list the method returns false, and any
                // attributes already gathered stay in the output lists.
                if (startIndex == -1 || endIndex <= startIndex) return false;

                // The body from the start of the text up to "endmodule" is scanned in statement
                // mode, where declarations end with ";".
                ports.AddRange(ConvertVerilog2VhdlPorts(fileContent.Substring(0, endIndex), false, false, wholeText,
                    systemVerilog));
                generic.AddRange(ConvertVerilog2VhdlPorts(fileContent.Substring(0, endIndex), false, true, wholeText,
                    systemVerilog));

                // endIndex is reset to the end of the module name, not to the "endmodule"
                // position.
                endIndex = start1;
                return true;
            }
        }

        endIndex = -1;
        return false;
    }

    /// <summary>
    /// Removes "(* ... *)" attributes with a regex. Because "." does not cross newlines, each match
    /// runs from the first "(*" to the last "*)" on a single line. It then collects either the
    /// parameters or, in order, the inputs, outputs and inouts.
    /// </summary>
    private List<Attribute> ConvertVerilog2VhdlPorts(string verilogPorts, bool module, bool parameter,
        string wholeText, bool systemVerilog = false)
    {
        var all = new List<Attribute>();
        verilogPorts = Regex.Replace(verilogPorts, @"\(\*.*\*\)", "");
        if (parameter)
        {
            all.AddRange(ConvertAllPortsVerilog2Vhdl(verilogPorts, "parameter", "", module, wholeText, true,
                systemVerilog));
        }
        else
        {
            all.AddRange(ConvertAllPortsVerilog2Vhdl(verilogPorts, "input", "IN", module, wholeText, false,
                systemVerilog));
            all.AddRange(ConvertAllPortsVerilog2Vhdl(verilogPorts, "output", "OUT", module, wholeText, false,
                systemVerilog));
            all.AddRange(ConvertAllPortsVerilog2Vhdl(verilogPorts, "inout", "INOUT", module, wholeText, false,
                systemVerilog));
        }

        return all;
    }

    /// <summary>
    /// For each whole-word keyword, reads an optional "reg", "wire" and "signed" (in that order),
    /// then an optional "[msb:lsb]" range, then the comma-separated names up to the end of the
    /// declaration.
    /// </summary>
    private List<Attribute> ConvertAllPortsVerilog2Vhdl(string fileContent, string keyword,
        string vhdlKeyword, bool module, string wholeText, bool parameter = false,
        bool systemVerilog = false)
    {
        var all = new List<Attribute>();

        // Each loop pass continues the search from where the previous declaration ended.
        for (var i = NextWord(fileContent, keyword); i > -1 && i < fileContent.Length; i = NextWord(fileContent, keyword, i))
        {
            var portsNames = new List<string>();

            var type = "";
            var range = "";
            var end = i;
            i += keyword.Length;
            while (i < fileContent.Length && fileContent.ElementAt(i) < '!') i++;
            // A modifier is skipped only when it starts exactly at i.
            if (i == fileContent.IndexOf("reg", i, StringComparison.OrdinalIgnoreCase))
            {
                i += 3;
                while (i < fileContent.Length && fileContent.ElementAt(i) < '!') i++;
            }

            if (i == fileContent.IndexOf("wire", i, StringComparison.OrdinalIgnoreCase))
            {
                i += 4;
                while (i < fileContent.Length && fileContent.ElementAt(i) < '!') i++;
            }


            if (i == fileContent.IndexOf("signed", i, StringComparison.OrdinalIgnoreCase))
            {
                i += 6;
                while (i < fileContent.Length && fileContent.ElementAt(i) < '!') i++;
            }

            // Example: "[7:0]" gives STD_LOGIC_VECTOR with range "(7 downto 0)". A missing ":" or
            // "]" stops the whole keyword scan.
            if (fileContent[i] == '[')
            {
                type = "STD_LOGIC_VECTOR";
                i++;
                end = fileContent.IndexOf(':', i);
                if (end == -1)
                    break;
                if (end > i)
                    range = "(" + fileContent.Substring(i, end - i) + " downto ";
                i = end + 1;
                end = fileContent.IndexOf(']', i);
                if (end == -1)
                    break;
                if (end > i)
                    range += fileContent.Substring(i, end - i) + ")";
                i = end + 1;
                while (i < fileContent.Length && fileContent.ElementAt(i) < '!') i++;
            }
            else
            {
                if (parameter)
                    type = "INTEGER";
                else
                    type = "STD_LOGIC";
            }

            var done = false;
            do
            {
                done = false;
                // In a body declaration each name ends at "," or at ";", and the ";" finishes the
                // declaration. Example: "input a, b;" gives a and b.
                if (!module)
                {
                    end = fileContent.IndexOf(';', i);
                    var endOfPort = fileContent.IndexOf(',', i);
                    if (endOfPort != -1 && endOfPort < end)
                        end = endOfPort;
                    else
                        done = true;
                }
                else
                {
                    // In a module header a name ends at "," or ")". A ")" ends the list, and so
                    // does a "," followed by input, output or inout. So "input a, b, output c"
                    // gives a and b for input.
                    end = fileContent.IndexOf(',', i);
                    var eof = fileContent.IndexOf(")", i, StringComparison.OrdinalIgnoreCase);
                    if (eof != -1 && eof < end || end == -1 && eof > -1)
                    {
                        end = eof;
                        done = true;
                    }
                    else
                    {
                        var index = end + 1;
                        while (index < fileContent.Length && fileContent[index] < '!') index++;
                        if (index == fileContent.IndexOf("input", index, StringComparison.OrdinalIgnoreCase) ||
                            index == fileContent.IndexOf("output", index, StringComparison.OrdinalIgnoreCase) ||
                            index == fileContent.IndexOf("inout", index, StringComparison.OrdinalIgnoreCase))
                            done = true;
                    }
                }

                if (end > -1 && end > i)
                {
                    var c = end;
                    c--;
                    while (c > 0 && fileContent[c] < '!') c--;
                    // The name runs from i to the last non-blank character before the separator. A
                    // repeated "parameter " inside the list is removed.
                    var ports = fileContent.Substring(i, c + 1 - i);
                    ports = ports.Replace("parameter ", "", StringComparison.OrdinalIgnoreCase).Trim();
                    portsNames.Add(ports);
                }

                // If no separator was found, end is -1 and the do-while stops. Otherwise the next
                // name starts after the separator and its whitespace.
                i = end;
                if (i > -1)
                {
                    i++;
                    while (i < fileContent.Length && fileContent.ElementAt(i) < '!') i++;
                }
            } while (end > -1 && end < fileContent.Length && !done);

            foreach (var portsName1 in portsNames)
            {
                // Example: "WIDTH = 8" gives name "WIDTH" and value "8". With systemVerilog, "int
                // WIDTH = 8" keeps only the last word, "WIDTH".
                var index = portsName1.IndexOf("=");
                if (parameter && index > -1)
                {
                    index--;
                    while (index > 0 && portsName1[index] < '!')
                        index--;

                    var name = portsName1.Substring(0, index + 1).Trim();
                    if (systemVerilog)
                    {
                        var next = name.LastIndexOf(' ');
                        if (next > -1)
                            name = name.Substring(next + 1, name.Length - (next + 1));
                    }

                    var value = portsName1.Substring(portsName1.IndexOf('=') + 1,
                        portsName1.Length - (portsName1.IndexOf('=') + 1)).Trim();

                    // A value that starts with a backtick is replaced by text from a "`define"
                    // line in wholeText. The scan steps past "`define" and the macro name when it
                    // matches, then takes the rest of that line.
                    if (value.IndexOf("`") == 0)
                    {
                        var found = false;
                        var wIndex = 0;
                        while (!found && wIndex > -1 && wIndex < wholeText.Length)
                        {
                            wIndex = wholeText.IndexOf("`define", wIndex);
                            if (wIndex > -1)
                            {
                                wIndex += "`define".Length;
                                while (wIndex < wholeText.Length && wholeText[wIndex] < '!') wIndex++;
                                if (wIndex < wholeText.Length && wholeText.IndexOf(value.Substring(1), wIndex) == wIndex)
                                    wIndex += value.Length - 1;

                                while (wIndex < wholeText.Length && wholeText[wIndex] < '!') wIndex++;
                                var end1 = -1;
                                if (wIndex < wholeText.Length)
                                {
                                    end1 = wholeText.IndexOf('\n', wIndex);
                                    if (end1 > -1)
                                    {
                                        value = wholeText.Substring(wIndex, end1 - wIndex);
                                        found = true;
                                    }
                                }
                            }
                        }
                    }

                    all.Add(new Attribute(name, type, vhdlKeyword, range, value, 3, 0, ""));
                }
                else
                {
                    // Ports, and parameters without "=", get an empty value.
                    all.Add(new Attribute(portsName1, type, vhdlKeyword, range, "", 0, 0, ""));
                }
            }
        }

        return all;
    }

    /// <summary>
    /// Builds ports and components from a block file loaded by BlockFileAnalyze. Each Pin element
    /// gives one Attribute. Its direction comes from Input, Output or Bidir children, and its name
    /// from the second Text child. Each Text child of a Block element becomes a Section carrying
    /// that text. Once all pins are read, bus ranges are turned into VHDL types.
    /// </summary>
    public static void AnalyzeBlock(string fileContent, out List<Attribute> ports, out List<Section> components)
    {
        ports = new List<Attribute>();
        components = new List<Section>();
        var blockFile = BlockFileAnalyze.LoadBlock(fileContent);
        foreach (var element in blockFile)
        {
            if (element.Type == BlockFileElement.Types.Pin)
            {
                var port = new Attribute();
                var step = 0;
                foreach (var pin in element.Elements)
                {
                    if (pin.Type == BlockFileElement.Types.Input)
                        port.Io = "IN";
                    else if (pin.Type == BlockFileElement.Types.Output)
                        port.Io = "OUT";
                    else if (pin.Type == BlockFileElement.Types.Bidir)
                        port.Io = "INOUT";
                    else if (pin.Type == BlockFileElement.Types.Text)
                    {
                        step++;
                        // Only the second Text child is the pin name. ConvertPortBlock returns
                        // false when the name merges into a port that was already collected.
                        if (step == 2 && ConvertPortBlock(pin, port, ports))
                            ports.Add(port);
                    }
                }
            }
            else if (element.Type == BlockFileElement.Types.Block)
            {
                foreach (var e in element.Elements)
                    if (e.Type == BlockFileElement.Types.Text)
                        components.Add(new Section(-1, 2, "NewComponent", -1, -1, -1, 1, "", "", e.Value));
            }
        }

        foreach (var p in ports)
            ConvertVectorBlock(p);
    }

    /// <summary>
    /// Example: "data[7..0]" sets Name "data" and Type "7,0", and "d[3]" sets Type "3". When a port
    /// with the same name exists, the new numbers are appended to its Type and the method returns
    /// false. A name without "[", or with "[" but no "]", becomes STD_LOGIC.
    /// </summary>
    private static bool ConvertPortBlock(BlockFileElement b, Attribute a, List<Attribute> ports)
    {
        var into = b.Value.IndexOf('[');
        if (into > -1)
        {
            a.Name = b.Value.Substring(0, into).Trim();
            var outOf = b.Value.IndexOf(']', into);
            if (outOf > -1)
            {
                var numbers = b.Value.Substring(into + 1, outOf - into - 1).Split("..");
                var newPort = true;
                if (numbers.Length > 0)
                {
                    a.Type = numbers[0];
                    if (numbers.Length == 2) a.Type += "," + numbers[1];
                }

                foreach (var p in ports)
                    if (p.Name == a.Name)
                    {
                        newPort = false;
                        p.Type += "," + a.Type;
                        break;
                    }

                return newPort;
            }
        }
        else
        {
            a.Name = b.Value;
            a.Type = "STD_LOGIC";
            return true;
        }

        a.Type = "STD_LOGIC";
        return true;
    }

    /// <summary>
    /// Turns a comma list of bit indices into a vector range from the largest to the smallest.
    /// Example: "7,4,3,0" sorts to 0, 3, 4, 7 and gives STD_LOGIC_VECTOR "(7 downto 0)", while "3"
    /// gives "(3 downto 3)". Types already containing STD_LOGIC are left unchanged.
    /// </summary>
    private static void ConvertVectorBlock(Attribute p)
    {
        if (!p.Type.Contains("STD_LOGIC"))
        {
            var numbers = p.Type.Split(",");
            var integers = new List<int>();
            foreach (var t1 in numbers)
            {
                int n;
                // A piece that does not parse becomes 0.
                int.TryParse(t1, out n);
                integers.Add(n);
            }

            integers = integers.OrderBy(i => i).ToList();
            {
                if (integers.Count > 0)
                {
                    p.Type = "STD_LOGIC_VECTOR";
                    if (integers.Count == 1)
                    {
                        p.Range = "(" + integers[0] + " downto " + integers[0] + ")";
                    }
                    else
                    {
                        p.Range = "(" + integers.Last() + " downto " + integers.First() + ")";
                    }
                }
                else
                {
                    p.Type = "STD_LOGIC";
                }
            }
        }
    }
}
