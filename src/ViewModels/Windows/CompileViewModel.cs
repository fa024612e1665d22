/*
 * Builds the pin assignment state and writes it to disk. LoadAsync fills Fpgas from the board XML
 * files, restores the board and the .qsf settings, then fills each board's signals from the top
 * entity's ports, which it finds by scanning VHDL text; VhdlCreatedAsync repeats that fill after
 * VHDL creation. While LoadAsync runs, the _loading flag stops the setters from marking IsDirty,
 * and its finally clears IsDirty. Save stores the links as "signal=pin" strings, then rewrites
 * only the managed lines of the .qsf. CompileAsync compiles only when Save has cleared IsDirty,
 * and Close asks first when there are unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia.Controls;
using ReactiveUI;
using MelroFen.Create;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.Views.Controls.FPGAs;
using MelroFen.Views.Windows;

namespace MelroFen.ViewModels.Windows;

/// <summary>
/// The pin assignment of the active project (Global.CompilationViewModel): the boards to choose
/// from, the top entity's ports as signals, their links to board pins, IO voltage and the
/// advanced Quartus settings. Save keeps the links in the project (Pins, "signal=pin") and writes
/// the Quartus project files; Compile then runs quartus_sh on them.
/// </summary>
public class CompileViewModel : ViewModelBase
{
    /// <summary>
    /// Maps each shown voltage to the IO standard name in the .qsf. LoadAsync uses it to turn a
    /// standard back into a voltage. WriteQuartusFilesAsync uses First on it, so SelectedIoVoltage
    /// must be one of these voltages when the board can set IO voltage.
    /// </summary>
    private static readonly (string Voltage, string Standard)[] IoStandards =
    [
        ("3.3V", "3.3-V LVTTL"), ("3.0V", "3.0-V LVTTL"), ("2.5V", "2.5 V"), ("1.8V", "1.8 V"), ("1.5V", "1.5 V"), ("1.2V", "1.2 V")
    ];

    private FpgaModel? _selectedFpga;
    /// <summary>
    /// _loading is true only while LoadAsync runs and keeps the setters from marking IsDirty.
    /// _isLoading is the bound busy flag: LoadAsync sets it and only VhdlCreatedAsync clears it.
    /// </summary>
    private bool _isLoading, _creationFailed, _hideExtensions, _isDirty, _loading;
    private string _selectedIoVoltage = "3.3V";
    private int _optimizationModeIndex, _configurationModeIndex;
    private string _title = "Compile";

    public CompileViewModel()
    {
        // The command takes the window as its parameter, so CompileAsync can close it and show
        // errors over it.
        CompileCommand = ReactiveCommand.CreateFromTask<Window>(CompileAsync);
    }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public ObservableCollection<FpgaModel> Fpgas { get; } = [];

    public FpgaModel? SelectedFpga
    {
        get => _selectedFpga;
        set
        {
            // An unchanged value returns early, so it is not announced again and does not mark
            // IsDirty. The ??= below builds each board's view once and keeps it on the model, so
            // choosing a board again reuses its control.
            if (value == _selectedFpga) return;
            // The control is made before the change is announced, so the window shows it.
            if (value != null)
                value.GraphicalView ??= CreateGraphicalView(value);
            _selectedFpga = value;
            this.RaisePropertyChanged();
            // Choices made by LoadAsync itself run with _loading set, so they do not count as
            // unsaved changes.
            if (!_loading) IsDirty = true;
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    public bool CreationFailed
    {
        get => _creationFailed;
        set => this.RaiseAndSetIfChanged(ref _creationFailed, value);
    }

    public bool HideExtensions
    {
        get => _hideExtensions;
        set => this.RaiseAndSetIfChanged(ref _hideExtensions, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        set => this.RaiseAndSetIfChanged(ref _isDirty, value);
    }

    public IEnumerable<string> IoVoltages => IoStandards.Select(x => x.Voltage);

    public string SelectedIoVoltage
    {
        get => _selectedIoVoltage;
        set
        {
            if (value == _selectedIoVoltage) return;
            this.RaiseAndSetIfChanged(ref _selectedIoVoltage, value);
            if (!_loading) IsDirty = true;
        }
    }

    /// <summary>
    /// Key: value of OPTIMIZATION_MODE in the .qsf; Value: the text shown.
    /// </summary>
    public List<KeyValuePair<string, string>> OptimizationModes { get; } =
    [
        new("BALANCED", "Balanced"), new("HIGH PERFORMANCE EFFORT", "Performance"),
        new("AGGRESSIVE PERFORMANCE", "Performance (aggressive)"), new("HIGH POWER EFFORT", "Power"),
        new("AGGRESSIVE POWER", "Power (aggressive)"), new("AGGRESSIVE AREA", "Area")
    ];

    public int OptimizationModeIndex
    {
        get => _optimizationModeIndex;
        set
        {
            if (value == _optimizationModeIndex) return;
            this.RaiseAndSetIfChanged(ref _optimizationModeIndex, value);
            if (!_loading) IsDirty = true;
        }
    }

    /// <summary>
    /// Key: value of CONFIGURATION_MODE (MAX 10 internal flash); Value: the text shown.
    /// </summary>
    public List<KeyValuePair<string, string>> ConfigurationModes { get; } =
    [
        new("SINGLE IMAGE WITH ERAM", "Single Uncompressed Image with Memory Initialization"),
        new("SINGLE COMP IMAGE", "Single Compressed Image"),
        new("SINGLE UNCOMP IMAGE", "Single Uncompressed Image"),
        new("DUAL IMAGES", "Dual Compressed Images")
    ];

    public int ConfigurationModeIndex
    {
        get => _configurationModeIndex;
        set
        {
            if (value == _configurationModeIndex) return;
            this.RaiseAndSetIfChanged(ref _configurationModeIndex, value);
            if (!_loading) IsDirty = true;
        }
    }

    public ReactiveCommand<Window, Unit> CompileCommand { get; }

    /// <summary>
    /// Links the selected signal to the selected pin of the selected board.
    /// </summary>
    public void Connect() => SelectedFpga?.Connect();

    /// <summary>
    /// The active project of the Project Files pane. It is null when the pane or an active project
    /// is missing, and each entry point that needs it checks for that.
    /// </summary>
    private static ProjectRoot? Project => MainDock.ProjectFiles?.ActiveProject;

    /// <summary>
    /// Dialogs open over the compile window while it is visible, otherwise over the main window.
    /// </summary>
    private static Window? Owner => CompileWindow.LastInstance is { IsVisible: true } w ? w : App.MainWindow;

    public static string BoardDirectory => Path.Combine(AppContext.BaseDirectory, "Assets", "FPGA");

    /// <summary>
    /// Loads the built-in and the custom boards, picks the project's board and reads the
    /// settings of its .qsf. The signals follow from the top entity's VHDL: they are taken from
    /// the files there now, and again once VHDL creation has written it anew (it reports through
    /// VhdlCreatedAsync).
    /// </summary>
    public async Task LoadAsync()
    {
        // The flag is set before the try, so the finally resets it even when loading a board file
        // throws. The exception still propagates after that.
        _loading = true;
        try
        {
            IsLoading = true;
            CreationFailed = false;
            var project = Project;
            Title = "Compile " + project?.Header;
            Fpgas.Clear();
            // The field is cleared without an announcement, so the SelectedFpga assignment below
            // counts as a change and builds the board's view.
            _selectedFpga = null;
            // Built-in boards come first, then custom ones, each folder sorted by name ignoring
            // case; missing folders are skipped. If two boards share a Header, the lookup below
            // picks the earlier one.
            foreach (var dir in new[] { BoardDirectory, Global.CustomFpgaDirectory }.Where(Directory.Exists))
                foreach (var file in Directory.GetFiles(dir, "*.xml").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    Fpgas.Add(await FpgaModelSerializer.LoadFpgaAsync(file));

            // For example, a saved board "MAX1000" is selected if it was loaded. With no match or
            // no project, the first board is selected, and with no boards the selection is null.
            SelectedFpga = Fpgas.FirstOrDefault(x => x.Header == project?.Properties.SelectedFpga) ?? Fpgas.FirstOrDefault();
            // Defaults are set first, so a project without a .qsf, or one missing a key, gets the
            // first entry of each list.
            SelectedIoVoltage = IoStandards[0].Voltage;
            OptimizationModeIndex = 0;
            ConfigurationModeIndex = 0;
            if (project != null && File.Exists(QsfPath(project)))
            {
                var qsf = await File.ReadAllTextAsync(QsfPath(project));
                var standard = Tools.GetQsfProperty(qsf, "STRATIX_DEVICE_IO_STANDARD");
                // An unknown or absent standard yields the default tuple, whose Voltage is null,
                // so the ?? keeps the 3.3V default.
                SelectedIoVoltage = IoStandards.FirstOrDefault(x => x.Standard == standard).Voltage ?? SelectedIoVoltage;
                // FindIndex returns -1 for a value not in the list, and Math.Max turns that into
                // 0.
                OptimizationModeIndex = Math.Max(0, OptimizationModes.FindIndex(x => x.Key == Tools.GetQsfProperty(qsf, "OPTIMIZATION_MODE")));
                ConfigurationModeIndex = Math.Max(0, ConfigurationModes.FindIndex(x => x.Key == Tools.GetQsfProperty(qsf, "CONFIGURATION_MODE")));
            }

            // When no VHDL file declares the top entity, the freshly loaded boards keep no signals
            // until VhdlCreatedAsync reports.
            if (project != null && FindTopEntity(project) is { } top)
                FillSignals(project, top.Ports);
        }
        finally
        {
            _loading = false;
            // Clearing IsDirty here means that whatever the setters did during the load leaves no
            // unsaved state.
            IsDirty = false;
        }
    }

    /// <summary>
    /// Called when VHDL creation for a project has ended: refills the signals from the new VHDL
    /// or marks the creation as failed.
    /// </summary>
    public Task VhdlCreatedAsync(ProjectRoot? project, bool success)
    {
        // Reports for another project, or for none, are ignored; the comparison is by reference.
        if (project == null || project != Project)
            return Task.CompletedTask;
        CreationFailed = !success;
        if (success && FindTopEntity(project) is { } top)
        {
            // The dirty flag is kept across the refill, so refreshing the signals leaves the
            // unsaved state as it was.
            bool dirty = IsDirty;
            FillSignals(project, top.Ports);
            IsDirty = dirty;
        }
        // Ends the busy state that LoadAsync began, on success and on failure alike.
        IsLoading = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every board gets the ports as signals; the board the project uses also gets its saved
    /// links back (those whose signal and pin still exist).
    /// </summary>
    private void FillSignals(ProjectRoot project, List<string> ports)
    {
        // "led[0]=PIN_A1" splits into ["led[0]", "PIN_A1"]. Entries without '=' are dropped, and
        // any further '=' stays in the pin part.
        var saved = project.Pins.Select(x => x.Split('=', 2)).Where(x => x.Length == 2).ToList();
        foreach (var fpga in Fpgas)
        {
            bool current = fpga == SelectedFpga;
            // The selected board, when it has links, keeps its current links, so edits that are
            // not yet saved survive a refill. Otherwise the board named in the project gets the
            // saved links, and every other board gets none.
            List<string[]> links = current && fpga.Connections.Count > 0
                ? fpga.Connections.Select(x => new[] { x.Signal.Name, x.Pin.Name }).ToList()
                : fpga.Header == project.Properties.SelectedFpga ? saved : [];
            // Pins are released before the links are cleared; a pin still holding a Connection
            // would fail the pin.Connection == null check below.
            foreach (var connection in fpga.Connections)
                connection.Pin.Connection = null;
            fpga.Connections.Clear();
            fpga.Signals.Clear();
            fpga.FpgaPins.Clear();
            // The shown pin list is rebuilt from every pin of the board.
            foreach (var pin in fpga.AvailableFpgaPins.Values)
                fpga.FpgaPins.Add(pin);
            fpga.AvailableSignals.Clear();
            foreach (var port in ports)
            {
                var signal = new CompileSignalModel(port);
                fpga.AvailableSignals[port] = signal;
                fpga.InsertSignalModel(signal);
            }
            // A link is restored only if its signal and pin both still exist, the pin is free and
            // the signal is still listed. So when two saved links name one pin, only the first is
            // kept.
            foreach (var link in links)
                if (fpga.AvailableSignals.TryGetValue(link[0], out var signal) && fpga.AvailableFpgaPins.TryGetValue(link[1], out var pin)
                    && pin.Connection == null && fpga.Signals.Contains(signal))
                    fpga.Connect(pin, signal);
            // Both selections go to the first item, or to null when the list is empty.
            fpga.SelectedPin = fpga.FpgaPins.FirstOrDefault();
            fpga.SelectedSignal = fpga.Signals.FirstOrDefault();
        }
    }

    /// <summary>
    /// The ports of the top entity (TopEntity, else the project's name, which the VHDP Main
    /// carries), from the first VHDL file of the project or its Generated folder that declares
    /// it. Vectors with numeric bounds become one signal per bit: led[0], led[1], ...
    /// </summary>
    public static (string File, List<string> Ports)? FindTopEntity(ProjectRoot project)
    {
        // An empty TopEntity falls back to the project's Header.
        var top = string.IsNullOrEmpty(project.TopEntity) ? project.Header : project.TopEntity;
        // Escape keeps the name literal, and the word boundaries stop "entity top_x is" from
        // matching the name "top".
        var entity = new Regex(@"\bentity\s+" + Regex.Escape(top) + @"\s+is\b", RegexOptions.IgnoreCase);
        // Files are tried in the order GetHdlFiles gives (project tree, then Generated), and the
        // first one declaring the entity wins.
        foreach (var file in GetHdlFiles(project).Where(x => Path.GetExtension(x).ToLower() is ".vhd" or ".vhdl"))
        {
            // VHDL comments are removed to the end of their line, so commented-out ports or words
            // such as "end" inside comments are not counted.
            var text = Regex.Replace(File.ReadAllText(file), "--[^\n]*", "");
            var match = entity.Match(text);
            if (!match.Success) continue;
            // The body ends at the first whole word "end" after the entity. The search runs on
            // text[match.Index..], so end.Index is already the body's length.
            var end = Regex.Match(text[match.Index..], @"\bend\b", RegexOptions.IgnoreCase);
            var body = end.Success ? text.Substring(match.Index, end.Index) : text[match.Index..];
            var port = Regex.Match(body, @"\bport\s*\(", RegexOptions.IgnoreCase);
            var result = new List<string>();
            // An entity without a port clause still returns its file, with an empty list.
            if (!port.Success) return (file, result);
            // depth starts at 1 for the parenthesis the port match consumed; the scan stops when
            // the matching ')' brings it to 0.
            int depth = 1, i = port.Index + port.Length;
            for (int start = i; i < body.Length && depth > 0; i++)
            {
                if (body[i] == '(') depth++;
                else if (body[i] == ')') depth--;
                // A split happens at ';' on the outer level and at the closing ')'. For "a, b : in
                // bit; led : out std_logic_vector(7 downto 0))" this gives "a, b : in bit" and "
                // led : out std_logic_vector(7 downto 0)"; the ')' and ';' inside the vector
                // bounds do not split.
                if ((body[i] == ';' && depth == 1) || depth == 0)
                {
                    AddPorts(body[start..i], result);
                    start = i + 1;
                }
            }
            return (file, result);
        }
        return null;
    }

    private static void AddPorts(string declaration, List<string> result)
    {
        // A piece without a colon, such as whitespace after the last ';', adds nothing.
        int colon = declaration.IndexOf(':');
        if (colon < 0) return;
        // Only numeric bounds match, so a range such as (WIDTH-1 downto 0) leaves the port as a
        // single name.
        var range = Regex.Match(declaration[colon..], @"\(\s*(\d+)\s+(downto|to)\s+(\d+)\s*\)", RegexOptions.IgnoreCase);
        foreach (var name in declaration[..colon].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            if (!range.Success)
            {
                result.Add(name);
                continue;
            }
            // Bits are listed from low to high whatever the direction: (7 downto 0) gives led[0]
            // to led[7], and (2 to 4) gives x[2], x[3], x[4]. Every name before the colon gets
            // every bit.
            int a = int.Parse(range.Groups[1].Value), b = int.Parse(range.Groups[3].Value);
            for (int bit = Math.Min(a, b); bit <= Math.Max(a, b); bit++)
                result.Add($"{name}[{bit}]");
        }
    }

    /// <summary>
    /// The HDL and IP files Quartus gets: those of the project tree (not excluded from
    /// compilation) and the VHDL in its Generated folder.
    /// </summary>
    public static List<string> GetHdlFiles(ProjectRoot project)
    {
        var files = new List<string>();
        // Walks the tree recursively and keeps files that are not excluded and have an extension
        // QsfFileKey knows.
        void Walk(ProjectFolder folder)
        {
            foreach (var entry in folder.Items)
                if (entry is ProjectFolder sub) Walk(sub);
                else if (!entry.ExcludeCompilation && QsfFileKey(entry.FullPath) != null) files.Add(entry.FullPath);
        }
        Walk(project);
        // Only *.vhd files directly in Generated are added. Distinct drops a path listed twice
        // with exactly the same text.
        var generated = Path.Combine(project.ProjectPath, "Generated");
        if (Directory.Exists(generated))
            files.AddRange(Directory.GetFiles(generated, "*.vhd"));
        return files.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The .qsf assignment name for a file type; null marks files Quartus does not get.
    /// </summary>
    private static string? QsfFileKey(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".vhd" or ".vhdl" => "VHDL_FILE",
        ".v" => "VERILOG_FILE",
        ".sv" => "SYSTEMVERILOG_FILE",
        ".qip" => "QIP_FILE",
        ".qsys" => "QSYS_FILE",
        ".bdf" => "BDF_FILE",
        _ => null
    };

    private static string QsfPath(ProjectRoot project) => Path.Combine(project.ProjectPath, project.Header + ".qsf");

    /// <summary>
    /// Writes &lt;Header&gt;.qpf and &lt;Header&gt;.qsf. Lines of an existing .qsf that this
    /// does not set are kept.
    /// </summary>
    public async Task WriteQuartusFilesAsync(ProjectRoot project)
    {
        // Throws when no board is selected; Save and CompileAsync check for a board before getting
        // here.
        var fpga = SelectedFpga ?? throw new InvalidOperationException("No FPGA selected");
        var templates = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "xml", "DefaultQuartusFile.xml")).Root!;
        var qpf = Path.Combine(project.ProjectPath, project.Header + ".qpf");
        // An existing .qpf is left as it is. A new one is the template with the placeholder
        // replaced by the project's Header.
        if (!File.Exists(qpf))
            await File.WriteAllTextAsync(qpf, templates.Element("QPF")!.Value.Replace("[%$Name$%]", project.Header));

        var qsf = QsfPath(project);
        // Matches the lines this method writes anew. Removing them from the existing .qsf keeps
        // them from being doubled, while all other lines stay in their order.
        var managed = new Regex(@"^\s*(set_location_assignment\b|set_global_assignment\s+-name\s+(FAMILY|DEVICE|TOP_LEVEL_ENTITY|OPTIMIZATION_MODE|CONFIGURATION_MODE|STRATIX_DEVICE_IO_STANDARD|(VHDL|VERILOG|SYSTEMVERILOG|QIP|QSYS|BDF)_FILE)\b)");
        var kept = File.Exists(qsf)
            ? (await File.ReadAllLinesAsync(qsf)).Where(x => !managed.IsMatch(x)).ToList()
            : templates.Element("QSF")!.Value.Trim('\n').Split('\n').ToList();
        // The kept lines lose trailing whitespace and get one blank line, and the managed block is
        // appended after them on every save.
        var text = new StringBuilder(string.Join("\n", kept).TrimEnd() + "\n\n");
        var top = string.IsNullOrEmpty(project.TopEntity) ? project.Header : project.TopEntity;
        text.Append($"set_global_assignment -name FAMILY \"{fpga.BoardFamily}\"\n");
        text.Append($"set_global_assignment -name DEVICE {fpga.BoardModel}\n");
        text.Append($"set_global_assignment -name TOP_LEVEL_ENTITY {top}\n");
        text.Append($"set_global_assignment -name OPTIMIZATION_MODE \"{OptimizationModes[OptimizationModeIndex].Key}\"\n");
        // CONFIGURATION_MODE is written only for a MAX 10 family (ignoring case); a null family
        // skips it.
        if (fpga.BoardFamily?.Contains("MAX 10", StringComparison.OrdinalIgnoreCase) == true)
            text.Append($"set_global_assignment -name CONFIGURATION_MODE \"{ConfigurationModes[ConfigurationModeIndex].Key}\"\n");
        if (fpga.CanSetIoVoltage)
            text.Append($"set_global_assignment -name STRATIX_DEVICE_IO_STANDARD \"{IoStandards.First(x => x.Voltage == SelectedIoVoltage).Standard}\"\n");
        // Paths are relative to the project folder with forward slashes, e.g. "src/top.vhd".
        foreach (var file in GetHdlFiles(project))
            text.Append($"set_global_assignment -name {QsfFileKey(file)} \"{Path.GetRelativePath(project.ProjectPath, file).Replace('\\', '/')}\"\n");
        foreach (var connection in fpga.Connections)
        {
            // "A1" becomes "PIN_A1", while "pin_a1" is written unchanged.
            var pin = connection.Pin.Name.StartsWith("PIN_", StringComparison.OrdinalIgnoreCase) ? connection.Pin.Name : "PIN_" + connection.Pin.Name;
            text.Append($"set_location_assignment {pin} -to {connection.Signal.Name}\n");
        }
        await File.WriteAllTextAsync(qsf, text.ToString());
    }

    /// <summary>
    /// Keeps board and links in the project and writes the Quartus project files.
    /// </summary>
    public async Task Save()
    {
        if (Project is not { } project || SelectedFpga is not { } fpga)
            return;
        try
        {
            // The project is saved before the Quartus files. If writing them throws, the pins are
            // already stored but IsDirty stays set.
            project.Properties.SelectedFpga = fpga.Header;
            project.Pins.Clear();
            project.Pins.AddRange(fpga.Connections.Select(x => x.Signal.Name + "=" + x.Pin.Name));
            await project.SaveProjectAsync();
            await WriteQuartusFilesAsync(project);
            IsDirty = false;
            MainDock.Output.WriteLine($"Pin assignment of {project.Header} saved ({fpga.Connections.Count} connections, {fpga.Header})");
        }
        catch (Exception e)
        {
            // Errors are reported, not rethrown, so callers learn of a failure only through
            // IsDirty still being true.
            Tools.ThrowError("Could not save the pin assignment: " + e.Message, e);
        }
    }

    public async Task AdvancedSettingsAsync()
    {
        await new AdvancedCompileSettingsWindow { DataContext = this }.ShowDialog(Owner!);
    }

    public async Task AddNewFpgaAsync()
    {
        await new NewFpgaWindow().ShowDialog(Owner!);
    }

    /// <summary>
    /// Saves, closes the window and runs the Quartus compile flow in the project folder.
    /// </summary>
    private async Task CompileAsync(Window window)
    {
        if (Project is not { } project || SelectedFpga is null)
        {
            Tools.ThrowError("No project or FPGA selected", null, false, true, window);
            return;
        }
        await Save();
        // A failed save leaves IsDirty set, so the window stays open and nothing is compiled.
        if (IsDirty) return;
        window.Close();
        // The Output pane is shown before Quartus runs, so its messages are visible.
        Global.Factory?.ShowDockable(MainDock.Output);
        // Runs the Quartus shell with "--flow compile <Header>" in the project folder.
        await QuartusHelper.ExecuteQuartusShellAsync(project.ProjectPath, "--flow compile " + project.Header,
            "Compiling " + project.Header);
    }

    /// <summary>
    /// With unsaved changes the user chooses to save them, drop them or stay.
    /// </summary>
    public override async void Close(Window window)
    {
        // Yes saves and No discards by clearing the flag. Any other answer, or a failed save,
        // leaves IsDirty set, so the return keeps the window open.
        if (IsDirty)
        {
            var box = new MessageBoxWindow("Unsaved changes", "Save the pin assignment before closing?", MessageBoxMode.AllButtons, MessageBoxIcon.Warning);
            await box.ShowDialog(window);
            if (box.BoxStatus == MessageBoxStatus.Yes)
                await Save();
            else if (box.BoxStatus == MessageBoxStatus.No)
                IsDirty = false;
            if (IsDirty) return;
        }
        window.Close();
    }

    private static UserControl? CreateGraphicalView(FpgaModel fpga)
    {
        // Only these four board Headers have a drawn view; any other board gets null.
        UserControl? view = fpga.Header switch
        {
            "CYC1000" => new Cyc1000(),
            "CYC5000" => new Cyc5000(),
            "MAX1000" => new Max1000(),
            "MAX10" => new Max10(),
            _ => null
        };
        if (view != null) view.DataContext = fpga;
        return view;
    }
}
