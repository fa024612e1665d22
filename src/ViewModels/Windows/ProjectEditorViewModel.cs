/*
 * Backs the new-project window. It holds the chosen name, location, template type and board
 * extensions, checks them in SaveAsync, creates the project file and folder, and writes starter
 * source for the chosen template through CreateDefaultCode. The static constructor reads the
 * extension list once from ExtensionHardwareDefinition.xml. During generation the same XML is read
 * again for each selected extension's libraries, pins, signals, code and connections, and
 * ImportLibrary pulls each listed library into the project's Libraries folder. The project is then
 * compiled, registered with the language service and the dock, analysed, saved and opened in an
 * editor tab before the window closes.
 */
using ReactiveUI;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelroFen.Arduino;
using MelroFen.Create;
using MelroFen.Data;
using MelroFen.LanguageService;
using MelroFen.Views.Windows;
using MelroFen.Models;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MelroFen.Models.ProjectFiles;
using System.Text.RegularExpressions;
using Avalonia.Controls;

namespace MelroFen.ViewModels.Windows;

public class ProjectEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Filled once by the static constructor in numbering order, so the entry at index n came from
    /// the XML node Extension(n+1).
    /// </summary>
    public static List<BoardExtensionModel> AvailableExtensions;

    private bool _isLoading;
    private bool _createNewFolder = true;
    /// <summary>
    /// Starts at the global projects directory; SelectPathAsync replaces it only when a folder is
    /// actually chosen.
    /// </summary>
    private string _projectLocation = Global.ProjectsDirectory;
    private string _projectName = "";
    private ObservableCollection<BoardExtensionModel> _selectedExtensions = new ObservableCollection<BoardExtensionModel>();

    /// <summary>
    /// Probes Extension1, Extension2, ... in turn and stops at the first missing number, so a gap
    /// in the XML numbering hides every later entry. Each probe parses the XML file again.
    /// </summary>
    static ProjectEditorViewModel()
    {
        AvailableExtensions = new List<BoardExtensionModel>();
        int i = 1;
        while (true)
        {
            BoardExtensionModel extension = LoadExtension(i);
            if (extension == null) break;
            AvailableExtensions.Add(extension);
            i++;
        }
    }

    public ObservableCollection<BoardExtensionModel> SelectedExtensions
    {
        get => _selectedExtensions;
        set => this.RaiseAndSetIfChanged(ref _selectedExtensions, value);
    }

    /// <summary>
    /// These exact strings are compared literally in CreateDefaultCode and matched by substring in
    /// SaveAsync, so renaming one changes which file type and template it gets.
    /// </summary>
    public List<string> AvailableProjectTypes { get; } = new List<string>
    {
        "Empty",
        "VHDP Project",
        "VHDL Project",
        "VHDL Project with Simulation",
        "Verilog Project",
        "Verilog Project with Simulation",
        "Python Project (MyHDL)"
    };
    
    /// <summary>
    /// Assigned by SaveAsync to the project being created; the testbench writers in
    /// CreateDefaultCode use this property rather than their project parameter.
    /// </summary>
    public ProjectRoot Project { get; private set; }
    
    /// <summary>
    /// The main source file added for the chosen type; SaveAsync assigns nothing for "Empty", and
    /// CreateDefaultCode does nothing while it is null.
    /// </summary>
    public ProjectFile CreatedFile { get; private set; }
    /// <summary>
    /// Reads and writes Global.Options directly instead of a backing field, so it raises no change
    /// notification and every instance sees the same choice.
    /// </summary>
    public string SelectedProjectType
    {
        get => Global.Options.ProjectCreatorSelectedProjectTemplate;
        set => Global.Options.ProjectCreatorSelectedProjectTemplate = value;
    }
    
    public string ProjectName
    {
        get => _projectName;
        set => this.RaiseAndSetIfChanged(ref _projectName, value);
    }
    
    public string ProjectLocation
    {
        get => _projectLocation;
        set => this.RaiseAndSetIfChanged(ref _projectLocation, value);
    }
    
    public bool CreateNewFolder
    {
        get => _createNewFolder;
        set => this.RaiseAndSetIfChanged(ref _createNewFolder, value);
    }
    
    /// <summary>
    /// True while SaveAsync does its creation work; its finally block resets it on success and on
    /// failure.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    /// <summary>
    /// Returns null when the XML has no //Files/Extension{num} node; otherwise builds a model from
    /// num and that node's text. For example, num 3 selects //Files/Extension3.
    /// </summary>
    private static BoardExtensionModel LoadExtension(int num)
    {
        int hasNum = num;
        BoardExtensionModel extension = new BoardExtensionModel(0, "unnamed");
        XPathDocument doc;
        XPathNavigator nav;
        XPathNodeIterator itera;
        // The path is relative to the application base directory; constructing the document throws
        // if the file is absent or malformed.
        doc = new XPathDocument(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "xml", "ExtensionHardwareDefinition.xml"));
        nav = doc.CreateNavigator();
        nav.MoveToRoot();
        itera = nav.Select("//Files/Extension" + hasNum.ToString());
        if (itera.MoveNext())
            extension = new BoardExtensionModel(num, itera.Current.Value);
        else
            return null;

        return extension;
    }

    /// <summary>
    /// The picker starts at the global projects directory, not at the current ProjectLocation. A
    /// null result means no folder was chosen, and ProjectLocation stays unchanged.
    /// </summary>
    public async Task SelectPathAsync()
    {
        string filename = await Tools.SelectFolderAsync(ProjectEditorWindow.LastInstance, "Select the location for the new project", Global.ProjectsDirectory);

        if (filename != null)
        {
            ProjectLocation = filename;
        }
    }

    /// <summary>
    /// Handles one entry from an extension's Libraries list, choosing a target folder under the
    /// project's Libraries folder. For example, "A/B.vhdp" splits into file "B.vhdp" and folder
    /// "A". It then asks the dock's library manager to add that library there.
    /// </summary>
    private void ImportLibrary(ProjectRoot project, String name)
    {
        string file = Path.GetFileName(name);
        string folder = Path.GetDirectoryName(name);
        // The Libraries folder is requested before any check, even for an empty name.
        ProjectFolder vhdlFolder = project.AddFolder("Libraries");
        if (!string.IsNullOrEmpty(folder))
        {
            // A folder of that name found anywhere in the project is reused; otherwise a subfolder
            // is created under Libraries.
            ProjectEntry existingFolder = project.Search(folder, true);
            if (existingFolder == null)
            {
                vhdlFolder = vhdlFolder.AddFolder(folder);
            }
            else
            {
                vhdlFolder = existingFolder as ProjectFolder;
            }
        }
        // Imports only when the entry is non-empty, the file is not already in the project and the
        // library catalogue knows it. The empty check skips blanks such as the one a trailing ';'
        // produces in the split list.
        if (name != "" && project.Search(file, true) == null && Dock.MainDock.Libraries.Search(file, true) != null)
        {
            Dock.MainDock.Libraries.AddLibraryAsync(project,
                Dock.MainDock.Libraries.Search(file, true), false, vhdlFolder);
        }
    }

    
    /// <summary>
    /// Writes starter source into CreatedFile according to SelectedProjectType. With extensions
    /// selected, the VHDP and VHDL templates are assembled from per-extension XML snippets, after
    /// the libraries those extensions name have been imported. Every other case writes a fixed
    /// example.
    /// </summary>
    private void CreateDefaultCode(ProjectRoot project, ObservableCollection<BoardExtensionModel> selectedExtensions)
    {
        if(CreatedFile == null)
            return;

        // Extensions only affect the VHDP and VHDL types; Verilog and Python projects with
        // extensions still fall through to their fixed templates.
        if (selectedExtensions.Count > 0 && SelectedProjectType == "VHDP Project")
        {
            XPathDocument doc;
            XPathNavigator nav;
            XPathNodeIterator itera;
            doc = new XPathDocument(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "xml", "ExtensionHardwareDefinition.xml"));
            nav = doc.CreateNavigator();
            nav.MoveToRoot();
            // Each extension's Libraries{BoardNum} node holds a ';'-separated list of library
            // paths, imported one by one.
            foreach (BoardExtensionModel model in selectedExtensions)
            {
                //libraries
                itera = nav.Select("//Files/Libraries" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    string[] Split = itera.Current.Value.Split(';');
                    for (int i = 0; i < Split.Length; i++)
                    {
                        ImportLibrary(project, Split[i]);
                    }
                }
            }


            // Skeleton with an empty port list between the parentheses and an empty body between
            // the braces; the two Insert calls below fill them.
            string str = "Main\n(\n\n)\n{\n\n}\n";
            String GeneratedPins = "";
            String GeneratedSignals = "";
            String GeneratedCode = "";
            String GeneratedComponents = "";

            foreach (BoardExtensionModel model in selectedExtensions)
            {
                // Pin declarations are joined in selection order, one per line.
                itera = nav.Select("//Files/PinDeclaration" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    GeneratedPins = GeneratedPins + itera.Current.Value + "\n";
                }
            }

            // LastIndexOf finds the "\n)" that closes the port list at index 7 of the skeleton, so
            // the pins land right after "(\n". For example, pins "p;\n" give
            // "Main\n(\np;\n\n)\n{\n\n}\n".
            str = str.Insert(str.LastIndexOf("\n)\n{\n\n}\n"), GeneratedPins);

            // Each section opens with one banner line. Then, per extension, it adds a sub-banner
            // with the extension's name followed by its snippet; the sub-banner is written even
            // when that extension has no snippet for the section.
            GeneratedSignals = GeneratedSignals + "\n\n--GENERATED SIGNALS---------------------------------------------------------------------------------------------";
            foreach (BoardExtensionModel model in selectedExtensions)
            {

                GeneratedSignals = GeneratedSignals + "\n\n    --" + model.Name + "----------------------------------------------------------------------------------------\n";
                itera = nav.Select("//Files/Signals" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    GeneratedSignals = GeneratedSignals + itera.Current.Value;
                }
            }

            GeneratedCode = GeneratedCode + "\n\n--GENERATED CODE------------------------------------------------------------------------------------------------";
            foreach (BoardExtensionModel model in selectedExtensions)
            {

                GeneratedCode = GeneratedCode + "\n\n    --" + model.Name + "----------------------------------------------------------------------------------------\n";
                itera = nav.Select("//Files/Code" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    GeneratedCode = GeneratedCode + "\n" + itera.Current.Value;
                }
            }

            GeneratedComponents = GeneratedComponents + "\n\n--GENERATED COMPONENTS------------------------------------------------------------------------------------------";
            foreach (BoardExtensionModel model in selectedExtensions)
            {

                GeneratedComponents = GeneratedComponents + "\n\n    --" + model.Name + "----------------------------------------------------------------------------------------\n";
                itera = nav.Select("//Files/Connection" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    GeneratedComponents = GeneratedComponents + "\n" + itera.Current.Value;
                }
            }

            // The last "\n}\n" is the closing brace of the body, so all three sections go inside
            // the body: signals first, then code, then connections.
            str = str.Insert(str.LastIndexOf("\n}\n"), GeneratedSignals + GeneratedCode + GeneratedComponents);
            if (CreatedFile != null)
                File.WriteAllText(CreatedFile.FullPath, str);

        }
        else if (selectedExtensions.Count > 0 && (SelectedProjectType == "VHDL Project" || SelectedProjectType == "VHDL Project with Simulation"))
        {
            XPathDocument doc;
            XPathNavigator nav;
            XPathNodeIterator itera;
            doc = new XPathDocument(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "xml", "ExtensionHardwareDefinition.xml"));
            nav = doc.CreateNavigator();
            nav.MoveToRoot();
            // Same library import as the VHDP branch, done before the text is built.
            foreach (BoardExtensionModel model in selectedExtensions)
            {
                //libraries
                itera = nav.Select("//Files/Libraries" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    string[] Split = itera.Current.Value.Split(';');
                    for (int i = 0; i < Split.Length; i++)
                    {
                        ImportLibrary(project, Split[i]);
                    }
                }
            }
            
            // Template with four placeholders, filled by string.Replace below; the entity and
            // architecture are named after project.Header. The fixed CLK port is last in the port
            // list, so generated pins are placed before it.
            string str = "library IEEE;\n"
                         + "use IEEE.std_logic_1164.all;\n"
                         + "use IEEE.numeric_std.all;\n"
                         + "<$libraries$> \n\n"
                         + "entity " + project.Header + " is\n"
                         + "    port(\n"
                         + "<$pins$>\n"
                         + "        CLK : in     std_logic\n"
                         + "    );\n"
                         + "end entity " + project.Header + ";\n\n"
                         + "architecture rtl of " + project.Header + " is\n"
                         + "<$signals$>\n"
                         + "begin\n\n"
                         + "<$combined$>\n\n"
                         + "end architecture rtl; ";
            String GeneratedPins = "";
            String GeneratedSignals = "";
            String GeneratedCode = "";
            String GeneratedComponents = "";
            String GeneratedLibraries = "";

            foreach (BoardExtensionModel model in selectedExtensions)
            {
                // VHDL library clauses come from LibVHDL{BoardNum} nodes and replace
                // <$libraries$>; when no extension has one, the placeholder becomes an empty
                // string.
                itera = nav.Select("//Files/LibVHDL" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    GeneratedLibraries = GeneratedLibraries + itera.Current.Value + "\n";
                }
            }

            str = str.Replace("<$libraries$>", GeneratedLibraries);

            foreach (BoardExtensionModel model in selectedExtensions)
            {
                itera = nav.Select("//Files/PinDeclaration" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    GeneratedPins = GeneratedPins + itera.Current.Value + "\n";
                }
            }

            // When any LibVHDL text contains the marker "--VS", this prepends the VS and VS_EN
            // ports, and the later check adds their constant assignments to the code. Both checks
            // read the same GeneratedLibraries string.
            if (GeneratedLibraries.Contains("--VS"))
                GeneratedPins = "VS : OUT STD_LOGIC_VECTOR(2 downto 0); VS_EN : OUT STD_LOGIC;\n" + GeneratedPins;

            str = str.Replace("<$pins$>", GeneratedPins);

            GeneratedSignals = GeneratedSignals + "\n\n--GENERATED SIGNALS---------------------------------------------------------------------------------------------";
            foreach (BoardExtensionModel model in selectedExtensions)
            {

                GeneratedSignals = GeneratedSignals + "\n\n    --" + model.Name + "----------------------------------------------------------------------------------------\n";
                itera = nav.Select("//Files/Signals" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    GeneratedSignals = GeneratedSignals + itera.Current.Value;
                }
            }

            // Component declarations from ComponentVHDL nodes are appended to the signal text, so
            // they land in the architecture's declarative part before begin.
            GeneratedSignals = GeneratedSignals + "\n\n--GENERATED COMPONENTS------------------------------------------------------------------------------------------";
            foreach (BoardExtensionModel model in selectedExtensions)
            {

                GeneratedSignals = GeneratedSignals + "\n\n    --" + model.Name + "----------------------------------------------------------------------------------------\n";
                itera = nav.Select("//Files/ComponentVHDL" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    GeneratedSignals = GeneratedSignals + itera.Current.Value;
                }
            }

            str = str.Replace("<$signals$>", GeneratedSignals);

            // Added before the generated-code banner, so these assignments become the first
            // statements after begin.
            if (GeneratedLibraries.Contains("--VS"))
                GeneratedCode += "VS <= \"000\"; VS_EN <= '1';";

            GeneratedCode = GeneratedCode + "\n\n--GENERATED CODE------------------------------------------------------------------------------------------------";
            foreach (BoardExtensionModel model in selectedExtensions)
            {

                GeneratedCode = GeneratedCode + "\n\n    --" + model.Name + "----------------------------------------------------------------------------------------\n";
                itera = nav.Select("//Files/CodeVHDL" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    GeneratedCode = GeneratedCode + "\n" + itera.Current.Value;
                }
            }

            GeneratedComponents = GeneratedComponents + "\n\n--GENERATED COMPONENTS------------------------------------------------------------------------------------------";
            foreach (BoardExtensionModel model in selectedExtensions)
            {

                GeneratedComponents = GeneratedComponents + "\n\n    --" + model.Name + "----------------------------------------------------------------------------------------\n";
                // ConnectionVHDL snippets follow the generated code inside <$combined$>, in the
                // architecture body.
                itera = nav.Select("//Files/ConnectionVHDL" + model.BoardNum.ToString());
                if (itera.MoveNext())
                {
                    GeneratedComponents = GeneratedComponents + "\n" + itera.Current.Value;
                }
            }

            str = str.Replace("<$combined$>", GeneratedCode + GeneratedComponents);

            // The early return skips the testbench writer at the end of the method.
            if (CreatedFile != null)
            {
                File.WriteAllText(CreatedFile.FullPath, str);
                return;
            }
        }
        else if (SelectedProjectType.StartsWith("Verilog Project"))
        {
            // Create default .v
            File.WriteAllText(CreatedFile.FullPath,
                              "module " + project.Header + " (\n" +
                              "    input clk, \n" +
                              "    output led\n" +
                              ");\n\n" +

                              "reg [23:0] counter = 0;\n\n" +
                              "always @ (posedge clk) \n" +
                              "begin\n" +
                              "    counter <= counter + 1'b1;\n" +
                              "end\n\n" +
                              "assign led = counter[20];\n\n" +
                              "endmodule"
                              );

            // Points the start path at the new .v file, as SaveAsync already did for Verilog
            // types. In the module just written, led follows bit 20 of the counter, so it changes
            // every 2^20 = 1,048,576 rising clock edges. The optional testbench toggles clk every
            // 41.666 time units under a 1 ns timescale, a period of about 83.33 ns.
            project.Properties.HardwareStartPath = CreatedFile.RelativePath;


            // Create simulation testbench
            if (SelectedProjectType == "Verilog Project with Simulation")
                File.WriteAllText(Project.AddFile(Project.Header + "_tb.v", true).FullPath,
                                "`timescale 1 ns/1 ps\n\n" +
                                "module " + project.Header + "_tb;\n\n" +

                                "    reg clk = 0;\n" +
                                "    wire led;\n" +
                                "    \n" +
                                "    " + project.Header + " UUT (.clk(clk), .led(led));\n" +
                                "    \n" +
                                "    initial\n" +
                                "        begin\n" +
                                "            forever\n" +
                                "                #41.666 clk = !clk;\n" +
                                "        end\n" +

                                "endmodule");
        }
        else if (SelectedProjectType == "Python Project (MyHDL)")
            File.WriteAllText(CreatedFile.FullPath, 
                              "#https://git.example/hdl-dev/MyHDL\n" +
                              "from myhdl import *\n\n" +

                              "@block\n" +
                              "def Python_Example(clk_i, led_o):\n\n" +

                              "    cnt = Signal(intbv(0, 0, 6000000))\n" +
                              "    tgl = Signal(bool(0))\n\n" +

                              "    @always_seq(clk_i.posedge, reset=None)\n" +
                              "    def counter():\n" +
                              "        if cnt == cnt.max-1:\n" +
                              "            tgl.next = ~tgl\n" +
                              "            led_o.next = tgl\n" +
                              "            cnt.next = 0\n" +
                              "        else:\n" +
                              "            cnt.next = cnt + 1\n\n" +

                              "    return counter\n\n" +

                              "clk_i = Signal(bool(0))\n" +
                              "led_o = Signal(bool(0))\n" +

                              "top = Python_Example(clk_i, led_o)\n" +
                              "top.convert(hdl='VHDL')");
        else if (SelectedProjectType == "VHDP Project")
        {
            // Create default .vhdp
            string str = "Main\n" +
                         "(\n" +
                         "led: OUT STD_LOGIC := '0';\n" +
                         ")\n" +
                         "{\n" +
                         "Process()\n" +
                         "{\n" +
                         "Thread\n" +
                         "{\n" +
                         "led <= '0';\n" +
                         "Wait(250ms);\n" +
                         "led <= '1';\n" +
                         "Wait(250ms);\n" +
                         "}\n" +
                         "}\n" +
                         "}";
            // Fixed VHDP example: a single led port driven by a thread that sets it low and high
            // with a 250 ms wait after each.
            File.WriteAllText(CreatedFile.FullPath, str);
        }
        else
        {
            // Create default .vhd
            File.WriteAllText(CreatedFile.FullPath,
                "library IEEE;\n"
                + "use IEEE.std_logic_1164.all;\n"
                + "use IEEE.numeric_std.all; \n\n"
                + "entity " + project.Header + " is\n"
                + "    port(\n"
                + "        CLK : in     std_logic;\n"
                + "        LED : buffer std_logic := '0'\n"
                + "    );\n"
                + "end entity " + project.Header + ";\n\n"
                + "architecture rtl of " + project.Header + " is\n"
                + "    signal counter : integer range 0 to 1000000 := 0;\n"
                + "begin\n\n"
                + "    blink: process(clk)\n"
                + "    begin\n"
                + "        if rising_edge(clk) then\n"
                + "            if counter < 1000000 then\n"
                + "                counter <= counter + 1;\n"
                + "            else\n"
                + "                counter <= 0;\n"
                + "                LED     <= NOT LED;\n"
                + "            end if;\n"
                + "        end if;\n"
                + "    end process blink; \n\n"
                + "end architecture rtl; ");

            // For the listed types, this branch is reached only by a VHDL type with no extensions
            // selected. The fixed example flips LED each time counter wraps from 1000000 to 0,
            // once every 1,000,001 rising clock edges.
            project.Properties.HardwareStartPath = CreatedFile.RelativePath;
        }


        // Runs for "VHDL Project with Simulation" whenever the extension branch did not return
        // early. The testbench drives CLK with an 83333 ps period, about 12 MHz, until the
        // finished flag rises after 200 ms of simulated time. It maps CLK and LED onto the fixed
        // example's ports.
        if (SelectedProjectType == "VHDL Project with Simulation")
            // Create default testbench
            File.WriteAllText(Project.AddFile(Project.Header + "_tb.vhd", true).FullPath,
                "library IEEE;\n"
                + "use IEEE.std_logic_1164.all;\n"
                + "use IEEE.numeric_std.all; \n\n"
                + "entity " + project.Header + "_tb is\n"
                + "end entity " + project.Header + "_tb;\n\n"
                + "architecture rtl of " + project.Header + "_tb is\n"
                + "    \n"
                + "    constant period_time : time      := 83333 ps;\n"
                + "    signal   finished    : std_logic := '0';\n"
                + "    \n"
                + "    signal CLK : std_logic;\n"
                + "    signal LED : std_logic;\n"
                + "    \n"
                + "    component " + project.Header + " is\n"
                + "        port(\n"
                + "            CLK : in     std_logic;\n"
                + "            LED : buffer std_logic := '0'\n"
                + "        );\n"
                + "    end component " + project.Header + ";\n"
                + "    \n"
                + "begin\n\n"
                + "    sim_time_proc: process\n"
                + "    begin\n"
                + "        wait for 200 ms;\n"
                + "        finished <= '1';\n"
                + "        wait;\n"
                + "    end process sim_time_proc;\n\n"
                + "    clk_proc: process\n"
                + "    begin\n"
                + "        while finished /= '1' loop\n"
                + "            CLK <= '0';\n"
                + "            wait for period_time/2;\n"
                + "            CLK <= '1';\n"
                + "            wait for period_time/2;\n"
                + "        end loop;\n"
                + "        wait;\n"
                + "    end process clk_proc;\n"
                + "    \n"
                + "    u1: " + project.Header + "\n"
                + "    port map\n"
                + "    (\n"
                + "        CLK => CLK,\n"
                + "        LED => LED\n"
                + "    );\n\n"
                + "end architecture rtl; ");

    }



    /// <summary>
    /// Checks the inputs, creates the project on disk and in the IDE, and closes window only after
    /// every step has succeeded; any failed check or exception leaves the window open.
    /// </summary>
    public async Task SaveAsync(Avalonia.Controls.Window window)
    {
        // The pattern allows only ASCII letters, digits and underscore, so a name with spaces
        // never gets past this check.
        if (!Tools.IsValidFileName(ProjectName) || !System.Text.RegularExpressions.Regex.IsMatch(ProjectName, "^[a-zA-Z0-9_]+$"))
        {
            Tools.ThrowError("Invalid project name!", null, true, true, ProjectEditorWindow.LastInstance);
            return;
        }

        if (!Tools.IsValidDirectory(ProjectLocation))
        {
            Tools.ThrowError("Invalid project location!", null, true, true, ProjectEditorWindow.LastInstance);
            return;
        }

        // Given the pattern above, only the location can trigger this warning, and creation
        // continues only if the user answers Yes.
        if (ProjectLocation.Contains(' ') || ProjectName.Contains(' '))
        {
            MessageBoxWindow msg = new MessageBoxWindow("Warning", "Because of issues with Quartus and NIOS, we highly discourage using empty spaces in the project path/name. Do you want to continue?", MessageBoxMode.NoCancel, MessageBoxIcon.Warning);
            await msg.ShowDialog(ProjectEditorWindow.LastInstance);
            if (msg.BoxStatus != MessageBoxStatus.Yes)
                return;
        }

        // For example, location "Projects" and name "Blink" give "Projects/Blink/Blink.vhdpproj"
        // with CreateNewFolder, and "Projects/Blink.vhdpproj" without it.
        string path = ProjectLocation;
        if (CreateNewFolder)
            path = Path.Combine(path, ProjectName);

        path = Path.Combine(path, ProjectName + ".vhdpproj");

        // Only the project file itself is checked, so a target folder that already holds other
        // files is accepted.
        if (File.Exists(path))
        {
            Tools.ThrowError("Project already exists!", null, true, true, ProjectEditorWindow.LastInstance);
            return;
        }

        try
        {
            IsLoading = true;

            // Later steps take FolderPath, ProjectFilePath and Header from this object rather than
            // from the local path.
            Project = new ProjectRoot(path, false);

            Directory.CreateDirectory(Project.FolderPath);
            Tools.CreateFile(Project.ProjectFilePath);

            // The checks run on substrings in this order: "VHDP", "VHDL", "Verilog", "Python".
            // "Empty" matches none and leaves CreatedFile unassigned. Only the VHDL and Verilog
            // types set HardwareStartPath here.
            if (SelectedProjectType.Contains("VHDP"))
            {
                CreatedFile = Project.AddFile(Project.Header + ".vhdp", true);
            }
            else if (SelectedProjectType.Contains("VHDL"))
            {
                CreatedFile = Project.AddFile(Project.Header + ".vhd", true);
                Project.Properties.HardwareStartPath = CreatedFile.RelativePath;
            }
            else if(SelectedProjectType.Contains("Verilog"))
            {
                CreatedFile = Project.AddFile(Project.Header + ".v", true);
                Project.Properties.HardwareStartPath = CreatedFile.RelativePath;
            }
            else if (SelectedProjectType.Contains("Python"))
            {
                CreatedFile = Project.AddFile(Project.Header + ".py", true);
            }

            //Add default .gitignore file
            var gitIgnore = System.IO.Path.Combine(Project.FolderPath , ".gitignore");
            // An existing .gitignore in the target folder is kept.
            if (!System.IO.File.Exists(gitIgnore))
            {
                Tools.CopyFile(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Default" , ".gitignore.txt"), gitIgnore);
            }
            
            if (SelectedProjectType != "Empty")
            {
                CreateDefaultCode(Project, SelectedExtensions);
            }

            // When the extension at index 8 of AvailableExtensions is selected, a ProjectName +
            // "Sketch" folder is created inside the project folder and a sketch is set up there.
            if (SelectedExtensions.Contains(AvailableExtensions[8]))
            {
                string counter = Path.Combine(Project.FolderPath, ProjectName + "Sketch");
                Directory.CreateDirectory(counter);
                await ArduinoHelper.CreateSketchAsync(counter);
            }


            // The project is compiled and registered with the language service before it is
            // inserted into the dock, made active, watched and analysed, and its data is saved
            // before the main file is opened.
            await CompileHelper.CompileVhdlAsync(Project, true);
            LanguageService.VHDL.TomlCreator.RefreshToml(Project);
            LanguageServiceManager.AddProject(Project);

            Project.IsExpanded = true;
            Dock.MainDock.ProjectFiles.Insert(Project);
            Dock.MainDock.ProjectFiles.ActiveProject = Project;

            Project.SetupFileWatcher();
            await Project.AnalyzeAllAsync();

            Project.SaveProjectAsync();
            Dock.MainDock.ProjectFiles.SaveLastProjectData();
            
            if (SelectedProjectType != "Empty")
            {
                // Opens the generated main file and clears its undo history. Formatting and fold
                // updates run only if the editor reports ready, but the file is saved either way.
                var evm = await Dock.MainDock.AddTabAsync(CreatedFile);
                evm.CurrentDocument.UndoStack.ClearAll();
                if (await evm.WaitForEditorReadyAsync())
                {
                    evm.AutoFormat();
                    evm.Editor?.UpdateFoldings();
                }
                evm.SaveAsync();
            }
        }
        catch (Exception e)
        {
            // Any failure after the input checks is reported with its message. The return skips
            // window.Close while finally still clears IsLoading, and files already written stay on
            // disk.
            Tools.ThrowError("Something went wrong: " + e.Message, e);
            return;
        }
        finally
        {
            IsLoading = false;
        }

        // Reached only when every step above has succeeded.
        window.Close();
    }
}
