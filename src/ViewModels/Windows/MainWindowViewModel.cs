/*
 * Acts as the main window's view model for an FPGA/VHDP IDE: it exposes bindable state (caret
 * position, title, status, compile and Git indicators) and the commands behind the toolbar and
 * menus. Command availability comes from reactive streams over the options, the active project,
 * the compile flag and the debugger, so buttons enable and disable on their own as those change.
 * Most actions read the shared `Global.Options` and `MainDock.ProjectFiles.ActiveProject`, then
 * open dialogs, add terminals or start external Quartus tools whose output is sent to the Output
 * panel. Hardware and serial-port menus are rebuilt from the helpers' last device lists whenever
 * the selection changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.XPath;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using AvalonStudio.Terminals;
using Dock.Model.Controls;
using LibGit2Sharp;
using ReactiveUI;
using MelroFen.Analyze;
using MelroFen.Arduino;
using MelroFen.Create;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Events;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.Controls;
using MelroFen.ViewModels.DockViews;
using MelroFen.Views.Windows;
using VtNetCore.VirtualTerminal;

namespace MelroFen.ViewModels.Windows;

public class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Shown in the status bar until other code replaces it.
    /// </summary>
    private string _statusText = "Ready";
    /// <summary>
    /// Base window title; the `CurrentEditor` setter appends the open file's header to this same
    /// text.
    /// </summary>
    private string _title = "MelroFen IDE";
    
    private string _currentView;
    private global::Dock.Model.Core.IFactory _factory;
    private IRootDock _layout;
    private bool _canTerminate;
    private EditViewModelBase _currentEditor;
    private int _editorColumn;
    private int _editorLine;
    private bool _isCompiling;
    private bool _isStatusLoading;
    private Branch _headBranch;
    private int _pullCommits;
    private int _pushCommits;
    private bool _gitIconAnimation;
    public ObservableCollection<MenuItemViewModel> HardwareQuickOptions { get; } = new();
    public ObservableCollection<MenuItemViewModel> ArduinoQuickOptions { get; } = new();
    public ObservableCollection<MenuItemViewModel> TypeAssistanceQuickOptions { get; } = new();
    public ObservableCollection<MenuItemViewModel> AvailableBranchesMenu { get; } = new();
    
    public string CurrentView
    {
        get => _currentView;
        set => this.RaiseAndSetIfChanged(ref _currentView, value);
    }
    public global::Dock.Model.Core.IFactory Factory
    {
        get => _factory;
        set => this.RaiseAndSetIfChanged(ref _factory, value);
    }
    public IRootDock Layout
    {
        get => _layout;
        set => this.RaiseAndSetIfChanged(ref _layout, value);
    }
    public bool CanTerminate
    {
        get => _canTerminate;
        set => this.RaiseAndSetIfChanged(ref _canTerminate, value);
    }
    /// <summary>
    /// Setting the editor also copies its caret position and file header into the status bar and
    /// title.
    /// </summary>
    public EditViewModelBase CurrentEditor
    {
        get => _currentEditor;
        set
        {
            this.RaiseAndSetIfChanged(ref _currentEditor, value);
                
            // A null editor, or one without a loaded editor control, leaves the previous column,
            // line and title in place.
            if (CurrentEditor?.Editor != null)
            {
                EditorColumn = CurrentEditor.Editor.CodeBox.TextArea.Caret.Column;
                EditorLine = CurrentEditor.Editor.CodeBox.TextArea.Caret.Line;
                Title = "MelroFen IDE - " + value.CurrentFile.Header;
                    
                // Filter mode 2 re-filters the error list on every editor switch, so the filter's
                // result depends on which file is open.
                if (Global.Options.ErrorListFilterMode == 2)
                    MainDock.ErrorList.Filter();
            }
        }
    }
    public int EditorColumn
    {
        get => _editorColumn;
        set => this.RaiseAndSetIfChanged(ref _editorColumn, value);
    }
        
    public int EditorLine
    {
        get => _editorLine;
        set => this.RaiseAndSetIfChanged(ref _editorLine, value);
    }
    public bool IsCompiling
    {
        get => _isCompiling;
        set => this.RaiseAndSetIfChanged(ref _isCompiling, value);
    }
        
    public bool IsStatusLoading
    {
        get => _isStatusLoading;
        set => this.RaiseAndSetIfChanged(ref _isStatusLoading, value);
    }
    public string StatusText
    {
        get => _statusText;
        set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }
    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }
        
    public Branch HeadBranch
    {
        get => _headBranch;
        set => this.RaiseAndSetIfChanged(ref _headBranch, value);
    }
    public int PullCommits
    {
        get => _pullCommits;
        set => this.RaiseAndSetIfChanged(ref _pullCommits, value);
    }

    public int PushCommits
    {
        get => _pushCommits;
        set => this.RaiseAndSetIfChanged(ref _pushCommits, value);
    }
        
    public bool GitIconAnimation
    {
        get => _gitIconAnimation;
        set => this.RaiseAndSetIfChanged(ref _gitIconAnimation, value);
    }
    
    //Commands
    public ReactiveCommand<Unit, Unit> TerminateCommand { get; }
    public ReactiveCommand<Unit, Unit> CreateSimulationCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenProjectInQuartusCommand { get; }
    public ReactiveCommand<Unit, Unit> DownloadDesignCommand { get; }
    public ReactiveCommand<Unit, Unit> CompileDesignCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenLogicAnalyzerCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenTimingAnalyzerCommand { get; }
    public ReactiveCommand<Unit, Unit> NewTerminalCommand { get; }
    public ReactiveCommand<Unit, Unit> NewNiosTerminalCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenInNiosCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenIsspCommand { get; }
    /// <summary>
    /// True only while neither a compile nor a debugging session is running; compile and download
    /// commands combine it with their other conditions.
    /// </summary>
    public IObservable<bool> NotCompilingOrDebugging { get; }
    
    public MainWindowViewModel()
    {
        // Quartus counts as usable when the configured path yields a `quartus_sh` tool; this
        // re-evaluates each time `QuartusPath` changes.
        IObservable<bool> quartusOk = Global.Options.WhenAnyValue(x => x.QuartusPath).Select(x => Tools.GetQuartusTool(x, "quartus_sh") != null);
        // Only projects of type `Vhdpproj` enable the project-dependent commands; a null active
        // project gives false.
        IObservable<bool> projectOk = MainDock.ProjectFiles.WhenAnyValue(x => x.ActiveProject).Select(x => x?.Type == FileType.Vhdpproj);

        IObservable<bool> compilingNotTrigger = this.WhenAnyValue(x => x.IsCompiling).Select(x => !x);
        IObservable<bool> analyzerNotRunning = MainDock.Debugger.WhenAnyValue(x => x.IsDebugging).Select(x => !x);
        // `CombineLatest` emits once both sources have a value; `WhenAnyValue` supplies the
        // current value at once, so this stream has a value from the start.
        NotCompilingOrDebugging = compilingNotTrigger.CombineLatest(analyzerNotRunning, (b, b1) => b && b1);
        
        TerminateCommand = ReactiveCommand.CreateFromTask(Active.TerminateActiveAsync, this.WhenAnyValue(x => x.CanTerminate));
        // Enabled only while the open file implements `IAnalyzable`; the handler later passes that
        // same file to the simulation setup.
        CreateSimulationCommand = ReactiveCommand.CreateFromTask(CreateSimulationFromAnalyzableAsync, this.WhenAnyValue(x => x.CurrentEditor, editor => editor?.CurrentFile is IAnalyzable));
        // Download needs all three: a VHDP project, a usable Quartus install, and no compile or
        // debug in progress.
        DownloadDesignCommand = ReactiveCommand.CreateFromTask(ProgrammerHelper.DownloadDesignAsync, projectOk.CombineLatest(quartusOk, (b, b1) => b && b1).CombineLatest(NotCompilingOrDebugging, (b, b1) => b && b1));
        // Compile needs no Quartus check, only a VHDP project and an idle compiler and debugger.
        CompileDesignCommand = ReactiveCommand.CreateFromTask(CompileDesignAsync, projectOk.CombineLatest(NotCompilingOrDebugging, (b, b1) => b && b1));
        OpenProjectInQuartusCommand = ReactiveCommand.Create(OpenInQuartus, quartusOk.CombineLatest(projectOk, (b, b1) => b1 && b));
        OpenLogicAnalyzerCommand = ReactiveCommand.Create(OpenLogicAnalyzer, quartusOk.CombineLatest(projectOk, (b, b1) => b1 && b));
        OpenTimingAnalyzerCommand = ReactiveCommand.Create(OpenTimingAnalyzer, quartusOk.CombineLatest(projectOk, (b, b1) => b1 && b));
        NewTerminalCommand = ReactiveCommand.Create(NewTerminal);
        // The NIOS terminal, NIOS tool and ISSP commands depend only on Quartus and stay usable
        // without an active project.
        NewNiosTerminalCommand = ReactiveCommand.Create(NewNiosTerminal, quartusOk);
            
        OpenInNiosCommand = ReactiveCommand.Create(OpenInNios, quartusOk);
        OpenIsspCommand = ReactiveCommand.Create(OpenIssp, quartusOk);
            
        // The hardware and Arduino menus are rebuilt whenever the selected hardware or serial port
        // changes, so the check marks stay in step with the options. This runs once right away on
        // subscription.
        Global.Options.WhenAnyValue(x => x.SelectedHardware, x => x.SelectedSerialPort).Subscribe(ab =>
        {
            RefreshHardwareQuickMenu();
            RefreshArduinoQuickMenu();
        });
    }
    
    public void SetLongTermProgramming(bool value) => Global.Options.LongTermProgramming = value;
        
    public async Task LoginAsync()
    {
        await new LoginWindow().ShowDialog(App.MainWindow);
    }

    public async Task ActivateAsync()
    {
        await new ActivateWindow().ShowDialog(App.MainWindow);
    }

    public void OpenLink(string link) => Tools.OpenHyperLink(link);
        
    public void Exit() => App.Exit();
        
    //Programmer
    public async Task RefreshHardwareAsync()
    {
        var devices = await ProgrammerHelper.GetAvailableDevicesAsync();
        if (!devices.Contains(Global.Options.SelectedHardware))
            Global.Options.SelectedHardware = "Auto";

        // The menu is built from `ProgrammerHelper.LastDevices`, not from the `devices` list
        // returned above.
        RefreshHardwareQuickMenu();
    }

    /// <summary>
    /// Rebuilds the list from scratch: one entry per device, with a check icon on the one matching
    /// the selection, followed by a fixed "Refresh" entry that rescans devices.
    /// </summary>
    private void RefreshHardwareQuickMenu()
    {
        HardwareQuickOptions.Clear();
        foreach (string device in ProgrammerHelper.LastDevices)
        {
            HardwareQuickOptions.Add(new MenuItemViewModel
            {
                Header = device,
                Icon = device == Global.Options.SelectedHardware ? App.Current?.FindResource("PicolIcons.Accept") as IImage : null,
                Command = ReactiveCommand.Create<string>(SelectHardware),
                CommandParameter = device
            });
        }
            
        HardwareQuickOptions.Add(new MenuItemViewModel
        {
            Header = "Refresh",
            Icon = App.Current?.FindResource("VsImageLib.RefreshGrey16X") as IImage,
            Command = ReactiveCommand.CreateFromTask(RefreshHardwareAsync)
        });
    }
        
    //Arduino
    public async Task RefreshSerialPortsAsync()
    {
        var ports = await ArduinoHelper.GetAvailableSerialPortsAsync();
        // Ports are compared by their text before the first space. An empty port list makes `All`
        // true, so the selection is reset to the placeholder.
        if (ports.All(x => x.Split(' ')[0] != Global.Options.SelectedSerialPort))
            Global.Options.SelectedSerialPort = "< SELECT PORT >";

        RefreshArduinoQuickMenu();
    }

    /// <summary>
    /// Builds the same layout as the hardware menu, but only the first space-separated word of each
    /// entry is compared with the saved port.
    /// </summary>
    public void RefreshArduinoQuickMenu()
    {
        ArduinoQuickOptions.Clear();
        foreach (string device in ArduinoHelper.LastDevices)
        {
            ArduinoQuickOptions.Add(new MenuItemViewModel
            {
                Header = device,
                Icon = device.Split(' ')[0] == Global.Options.SelectedSerialPort ? App.Current?.FindResource("PicolIcons.Accept") as IImage : null,
                Command = ReactiveCommand.Create<string>(SelectSerialPort),
                CommandParameter = device
            });
        }
            
        ArduinoQuickOptions.Add(new MenuItemViewModel
        {
            Header = "Refresh",
            Icon = App.Current?.FindResource("VsImageLib.RefreshGrey16X") as IImage,
            Command = ReactiveCommand.CreateFromTask(RefreshSerialPortsAsync)
        });
    }
        
    //Programmer
    public void RestartJtagServer() => ProgrammerHelper.RestartJtagServerAsync(false);
        
    public void SelectHardware(string selectedHardware)
    {
        Global.Options.SelectedHardware = selectedHardware;
        // Persists the choice at once; this change also triggers the subscription in the
        // constructor, which rebuilds both quick menus.
        Global.SaveSettings();
    }
        
    public void SelectSerialPort(string selectedPort)
    {
        // Only the text before the first space is stored; for example "COM3 Arduino" is saved as
        // "COM3", which is the form the menu and refresh checks compare against.
        Global.Options.SelectedSerialPort = selectedPort.Split(' ')[0];
        Global.SaveSettings();
    }
        
    //Editor
    public void Save(bool all)
    {
        // With `all` set, every document in `MainDock.OpenDocuments` is saved; otherwise only the
        // current editor, and nothing happens when no editor is open.
        if (all)
        {
            foreach (var pair in MainDock.OpenDocuments)
            {
                pair.Value.SaveAsync();
            }
        }
        else
        {
            CurrentEditor?.SaveAsync();
        }
    }

    //Project Setup
    public async Task CreateVhdpAsync() => await CompileHelper.CompileVhdlAsync(MainDock.ProjectFiles.ActiveProject, createVhdpOnly: true);

    public async Task CreateNiosProjectAsync()
    {
        ProjectRoot project = MainDock.ProjectFiles.ActiveProject;
        // The NIOS software setup dialog is shown only when a project is active; otherwise an
        // error is reported and nothing opens.
        if (project != null)
        {
            SoftwareProjectSetupWindow frm = new SoftwareProjectSetupWindow();
            await frm.ShowDialog(App.MainWindow);
        }
        else
        {
            Tools.ThrowError("No active project!");
        }
    }
        
    //Shows Summary Report
    public void Summary()
    {
        // The summary is found by the project file's name without extension: a project file
        // "Blink.vhdpproj" is read from "<ProjectPath>/output_files/Blink.fit.summary".
        if (File.Exists(Path.Combine(MainDock.ProjectFiles.ActiveProject.ProjectPath, "output_files",
                Path.GetFileNameWithoutExtension(MainDock.ProjectFiles.ActiveProject.ProjectFilePath)) + ".fit.summary"))
        {
            //Show Output Panel
            Global.Factory.ShowDockable(MainDock.Output);
            string fullText = File.ReadAllText(Path.Combine(MainDock.ProjectFiles.ActiveProject.ProjectPath, "output_files",
                Path.GetFileNameWithoutExtension(MainDock.ProjectFiles.ActiveProject.ProjectFilePath)) + ".fit.summary");

            // Walks the text line by line with two indexes: `start` marks where the current line
            // begins and `end` is the next "\n".
            int start = 0;
            int end = fullText.IndexOf("\n");
            while (end > -1)
            {
                // Each line runs up to its "\n"; a trailing "\r" from a CRLF file is cut off. Text
                // after the final "\n" is never printed.
                MainDock.Output.WriteLine(AllignValues(fullText[start..end].TrimEnd('\r')), Brushes.LimeGreen);
                start = end + 1;
                end = fullText.IndexOf("\n", end + 1); 
            }
        }
        else
        {
            // Only the file name is reported, not the folder that was searched.
            Tools.WriteLine("Couldn't find " + Path.GetFileNameWithoutExtension(MainDock.ProjectFiles.ActiveProject.ProjectFilePath) + ".fit.summary");
        }
    }

    /// <summary>
    /// Pads text after the first colon so values line up near column 50. One space is inserted per
    /// position from just after the colon up to index 49, which adds 49 minus the colon's index
    /// spaces. For example, a colon at index 7 gets 42 spaces, moving the value from index 8 to
    /// index 50. A colon at index 49 or later adds nothing, and a line without a colon is returned
    /// unchanged.
    /// </summary>
    private string AllignValues(string line)
    {
        int index = line.IndexOf(":");

        if(index == -1)
            return line;

        for(int i = index + 1;i < 50;i++)
        {
            line = line.Insert(i, " ");
        }

        return line;
    }
        
    //Windows
    public void ShowWindow(Type windowType)
    {
        if (Activator.CreateInstance(windowType) is not Window window)
            throw new Exception("undefined window");

        window.Show();
    }
        
    /// <summary>
    /// Same creation rule as `ShowWindow`, but the window opens modal over the main window and the
    /// task finishes when it closes.
    /// </summary>
    public async Task ShowWindowDialogAsync(Type windowType)
    {
        if (Activator.CreateInstance(windowType) is not Window window)
            throw new Exception("undefined window");
        
        await window.ShowDialog(App.MainWindow);
    }
        
    /// <summary>
    /// Opens the settings window, then selects the page whose `Header` equals `parameter`.
    /// </summary>
    public void OpenSettings(string parameter)
    {
        new SettingsWindow().Show();
            
        if(!string.IsNullOrEmpty(parameter))
            Global.SettingsViewModel.SelectedPage = Global.SettingsViewModel.SettingPages.FirstOrDefault(x => x.Header == parameter) as SettingsPageModel;
    }

    /// <summary>
    /// Reads the text of the first `//Files/CDF` node from the bundled default Quartus XML, or
    /// returns an empty string when there is no such node.
    /// </summary>
    private string GetCdfString()
    {
        XPathDocument docNav = new XPathDocument(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "xml", "DefaultQuartusFile.xml"));
        XPathNavigator navigator = docNav.CreateNavigator();

        navigator.MoveToRoot();

        XPathNodeIterator iterator = navigator.Select("//Files/CDF");
        iterator.MoveNext();

        if (iterator.Count > 0)
            return ((XPathNavigator)iterator.Current).Value;
            
        return "";
    }

    public void DecreaseFont()
    {
        // Each step changes the size by one, clamped to `Settings.MinFontSize`; `IncreaseFont`
        // clamps to `Settings.MaxFontSize` the same way.
        Global.Options.EditorFontSize = Math.Max(Settings.MinFontSize, Global.Options.EditorFontSize - 1);
    }
        
    public void IncreaseFont()
    {
        Global.Options.EditorFontSize = Math.Min(Settings.MaxFontSize, Global.Options.EditorFontSize + 1);
    }
    
    //Properties for Binding
    public ProjectFilesViewModel ProjectFiles => MainDock.ProjectFiles;
        
    private void NewTerminal()
    {
        string pwsh = null;
        // Starts in the active project's folder, or in the projects directory when no project is
        // open.
        string startPath = MainDock.ProjectFiles.ActiveProject?.FolderPath ?? Global.ProjectsDirectory;
        
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            pwsh = "powershell.exe -NoExit Set-Location '" + startPath?.Replace("'", "''") + "'";
        
        // On Windows, `Set-Location` inside the command moves to the folder and the working
        // directory is passed empty. Elsewhere the command stays null and `startPath` is passed as
        // the directory.
        Global.Factory.AddTerminal("Terminal", pwsh, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "" : startPath);
    }

    private void NewNiosTerminal()
    {
        string cmd;
        string startPath;
        if (MainDock.ProjectFiles.ActiveProject is {} project)
        {
            // Prefers the project's `Software/NIOSDuino` folder when it exists, so the shell opens
            // where the NIOS sources are; otherwise it uses the project folder.
            if (project.Search(Path.Combine("Software", "NIOSDuino")) is ProjectFolder folder)
                startPath = folder.FolderPath;
            else
                startPath = project.FolderPath;
        }
        else
        {
            startPath = Global.ProjectsDirectory;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The shell script is found under `nios2eds` next to the directory part of
            // `QuartusPath`. A null directory becomes an empty string, which leaves a relative
            // path.
            string nios = Path.Combine(Path.GetDirectoryName(Global.Options.QuartusPath) ?? "", "nios2eds", "NIOS II Command Shell.bat");
            // On Windows, cmd changes to the start folder and then runs the NIOS batch shell, so
            // the working directory argument stays empty.
            cmd = $"cmd.exe /c cd '{startPath}';&'{nios}'";
        }
        else
        {
            cmd = Path.Combine(Path.GetDirectoryName(Global.Options.QuartusPath) ?? "", "nios2eds", "nios2_command_shell.sh");
        }
        
        Global.Factory.AddTerminal("NIOS II Terminal", cmd, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "" : startPath);
    }

    //Sim assistant
    private async Task CreateSimulationFromAnalyzableAsync()
    {
        // The project that owns the open file takes priority; the active project is used only when
        // the file has no root or no editor is open.
        ProjectRoot activeProject = (CurrentEditor?.CurrentFile?.HasRoot == true
                  ? CurrentEditor.CurrentFile.Root
                  : null) ?? MainDock.ProjectFiles.ActiveProject;

        if (activeProject is null)
            Tools.ThrowError("No active project!");
        else
        {
            // VHDP is converted first so the simulator setup sees generated VHDL that matches the
            // current sources.
            await CompileHelper.CompileVhdlAsync(activeProject, createVhdpOnly: true);
            var window = new SimulatorSetupWindowGhdp();
            window.DataContext = new SimulatorSetupGhdpViewModel(activeProject)
            {
                SimulatingFile = CurrentEditor?.CurrentFile as IAnalyzable
            };
            window.Title = "Simulation Assistant";
            await window.ShowDialog(App.MainWindow);
        }
    }
        
    //Compiler
    private async Task CompileDesignAsync()
    {
        // The active project is captured once; every later step works on this instance.
        if (MainDock.ProjectFiles.ActiveProject is not { } activeProject) return;

        // A warning appears only when the open file belongs to a different project; files without
        // a root compile without asking.
        if (CurrentEditor?.CurrentFile?.HasRoot == true && MainDock.ProjectFiles.ActiveProject != CurrentEditor.CurrentFile.Root)
        {
            MessageBoxWindow msg = new MessageBoxWindow("Warning", "The file currently open is not part of the active project. Continue anyways?", MessageBoxMode.NoCancel,
                MessageBoxIcon.Warning);
            await msg.ShowDialog(App.MainWindow);
            // Any answer other than Yes, including closing the box, cancels the compile.
            if (msg.BoxStatus != MessageBoxStatus.Yes) return;
        }

        try
        {
            //Show Output Panel
            Global.Factory.ShowDockable(MainDock.Output);

            MainDock.Output.WriteLine("Converting VHDP to VHDL...");

            CompileWindow popup = new CompileWindow();
            // The compilation view model is loaded before the conversion starts and before the
            // compile window opens modally.
            await Global.CompilationViewModel.LoadAsync();
            CompileHelper.CompileVhdlAsync(activeProject, createVhdpOnly: true);
            await popup.ShowDialog(App.MainWindow);
        }
        catch (Exception exception)
        {
            // Failures in any of these steps are caught and reported through `Tools.ThrowError`
            // with the original exception.
            Tools.ThrowError(exception.Message, exception);
        }
    }

    /// <summary>
    /// Starts the Quartus `quartus_staw` tool in the project folder. Its standard output goes to
    /// the Output panel and its error output to `Tools.ThrowError`, and a 100 ms interval is passed
    /// to the collector.
    /// </summary>
    private static void OpenTimingAnalyzer()
    {
        try
        {
            Process proc = new Process();
            ProcessStartInfo info = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            string tool = Tools.GetQuartusTool(Global.Options.QuartusPath, "quartus_staw");
            if (tool == null)
                throw new Exception("Quartus_staw not found");
            
            info.FileName = tool;
            info.WorkingDirectory = Path.Combine(MainDock.ProjectFiles.ActiveProject.ProjectPath);
            proc.StartInfo = info;

            ProcessOutputCollector collect = new ProcessOutputCollector(proc, new TimeSpan(0,0,0,0,100), "Timing Analyzer");

            collect.ErrorReceived += (o, args) => Tools.ThrowError(args.Text, null,true,true);

            collect.OutputReceived += (o, args) =>
            {
                MainDock.Output.WriteLine(args.Text);
            };
            collect.Start();
        }
        catch (Exception e)
        {
            Tools.ThrowError("Could not find Quartus " + e.Message, e, true, true);
        }
    }

    /// <summary>
    /// Works the same way as the timing analyzer, but starts `quartus_stpw` in the project's
    /// `output_files` folder and reports a missing tool directly, then returns.
    /// </summary>
    private static void OpenLogicAnalyzer()
    {
        Process proc = new Process();
        ProcessStartInfo info = new ProcessStartInfo
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        string tool = Tools.GetQuartusTool(Global.Options.QuartusPath, "quartus_stpw");
        if (tool == null)
        {
            Tools.ThrowError("Quartus_stpw not found");
            return;
        }

        info.FileName = tool;
        info.WorkingDirectory = Path.Combine(MainDock.ProjectFiles.ActiveProject.ProjectPath, "output_files");
        proc.StartInfo = info;

        ProcessOutputCollector collect = new ProcessOutputCollector(proc, new TimeSpan(0, 0, 0, 0, 100), "Logic Analyzer");

        collect.ErrorReceived += (o, args) => Tools.ThrowError(args.Text,null,true,true);

        collect.OutputReceived += (o, args) =>
        {
            MainDock.Output.WriteLine(args.Text);
        };
        collect.Start();
    }

    /// <summary>
    /// Opens the NIOS II Eclipse tool from `nios2eds/bin` next to the directory part of
    /// `QuartusPath`, working in the project folder.
    /// </summary>
    private static void OpenInNios()
    {
        try
        {
            Process proc = new Process();
            ProcessStartInfo info = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,

            };
            // Only the file name differs between platforms: Windows uses the `.exe` suffix, other
            // systems use the bare name.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                info.FileName = Path.Combine(Path.GetDirectoryName(Global.Options.QuartusPath) ?? "", "nios2eds", "bin", "eclipse-nios2.exe");
            }
            else
            {
                info.FileName = Path.Combine(Path.GetDirectoryName(Global.Options.QuartusPath) ?? "", "nios2eds", "bin", "eclipse-nios2");
            }
            
            info.WorkingDirectory = MainDock.ProjectFiles.ActiveProject.ProjectPath;
            proc.StartInfo = info;

            ProcessOutputCollector collect = new ProcessOutputCollector(proc, new TimeSpan(0, 0, 0, 0, 100), "NIOS Tool");

            collect.ErrorReceived += (o, args) => Tools.ThrowError(args.Text,null,true,true);

            collect.OutputReceived += (o, args) =>
            {
                MainDock.Output.WriteLine(args.Text);
            };
            // Output and errors go to the same places as the other tool launchers; any start
            // failure is reported as "Can't start NIOS".
            collect.Start();
        }
        catch (Exception e)
        {
            Tools.ThrowError("Can't start NIOS: " + e.Message, e, true, true);
        }
    }

    /// <summary>
    /// Starts the `qbnl` tool from the Quartus install in the project's `output_files` folder; a
    /// missing tool is reported and the method returns.
    /// </summary>
    private static void OpenIssp()
    {
        try
        {
            Process proc = new Process();
            ProcessStartInfo info = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            string tool = Tools.GetQuartusTool(Global.Options.QuartusPath, "qbnl");
            if (tool == null)
            {
                Tools.ThrowError("qbnl not found");
                return;
            }

            info.FileName = tool;
            info.WorkingDirectory = Path.Combine(MainDock.ProjectFiles.ActiveProject.ProjectPath,"output_files");
            proc.StartInfo = info;

            ProcessOutputCollector collect = new ProcessOutputCollector(proc, new TimeSpan(0, 0, 0, 0, 100), "ISSP");

            collect.ErrorReceived += (o, args) => Tools.ThrowError(args.Text,null,true,true);

            collect.OutputReceived += (o, args) =>
            {
                MainDock.Output.WriteLine(args.Text);
            };
            collect.Start();
        }
        catch(Exception e)
        {
            Tools.ThrowError("Could not find Quartus " + e.Message, e, true, true);
        }
    }
        
    //Quartus
    private static void OpenInQuartus()
    {
        try
        {
            string tool = Tools.GetQuartusTool(Global.Options.QuartusPath, "quartus");
            if (tool == null)
                throw new Exception("Quartus not found");
            
            Process proc = new Process();
            ProcessStartInfo info = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                FileName = tool
            };
            // The `.qpf` file is expected in the project path and named after the project's
            // `Header`.
            string path = Path.Combine(MainDock.ProjectFiles.ActiveProject.ProjectPath, MainDock.ProjectFiles.ActiveProject.Header + ".qpf");
            info.WorkingDirectory = MainDock.ProjectFiles.ActiveProject.ProjectPath;

            if (File.Exists(path))
            {
                // Only the file name is passed because the working directory is already the
                // project path.
                info.Arguments = Path.GetFileName(path);
            }
            else
            {
                // Without the `.qpf` file the method returns before the process is configured or
                // started, and reports that the project must be compiled first.
                Tools.ThrowError("QPF not found. Compile project first", null, false, true, App.MainWindow);
                return;
            }

            proc.StartInfo = info;
            
            // `TimeSpan.FromMilliseconds(100)` is the same 100 ms interval the other launchers
            // build with `new TimeSpan`.
            ProcessOutputCollector collect = new ProcessOutputCollector(proc, TimeSpan.FromMilliseconds(100), "Quartus");

            collect.ErrorReceived += (o, args) => Tools.ThrowError(args.Text,null,true,true);
            collect.OutputReceived += (o, args) =>
            {
                MainDock.Output.WriteLine(args.Text);
            };

            collect.Start();
        }
        catch (Exception e)
        {
            Tools.ThrowError(e.Message, e);
        }
    }
}
