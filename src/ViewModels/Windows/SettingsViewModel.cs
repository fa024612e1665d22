/*
 * Builds the settings window's view model: the constructor assembles eight pages of setting
 * controls, and each control is bound to one property of Global.Options through an observable from
 * WhenAnyValue for reading and a setter compiled by ExpressionUtils.CreateSetter from the same
 * property expression for writing. Because every setter writes straight into the live
 * Global.Options instance, edits take effect as they are made, and persisting them happens only in
 * Okay or in a confirmed ResetAsync. SelectedItem reacts to tree selection by switching and
 * expanding pages or by passing a subtitle to the current page. The private Add helpers cut
 * repetition and can skip a control on other operating systems.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Models;
using MelroFen.ViewModels.DockViews;
using MelroFen.Views.Windows;

namespace MelroFen.ViewModels.Windows;

public class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Holds whatever the settings tree last selected, which may be a page, a subtitle or another
    /// tree node.
    /// </summary>
    private ISettingsTreeViewModel _selectedItem;
    /// <summary>
    /// The page currently shown; the SelectedPage setter never stores null here once the
    /// constructor has set it.
    /// </summary>
    private SettingsPageModel _selectedPage;

    /// <summary>
    /// Filled once in the constructor; the order of the Add calls at the end of the constructor is
    /// the order of the pages in this list.
    /// </summary>
    public List<ISettingsTreeViewModel> SettingPages { get; } = new();

    /// <summary>
    /// Every control below gets two things derived from the same Settings property: an observable
    /// of its current value and a setter, so the control always shows the live option and writes
    /// back to it.
    /// </summary>
    public SettingsViewModel()
    {
        var visualSettings = new SettingsPageModel("General", "Material.ToggleSwitchOutline");
        var themeDataGrid = new ObservableCollection<string>();
        // Theme names are copied once at construction, so themes added to ThemeManager afterwards
        // do not appear until the window is built again.
        foreach (var item in ThemeManager.Instance.Themes) themeDataGrid.Add(item.Name);
        visualSettings.Controls.Add(new SettingModelComboBox("Theme", "Select color scheme for MelroFen IDE", themeDataGrid,
            Global.Options.WhenAnyValue(x => x.Theme), ExpressionUtils.CreateSetter<Settings, string>(x => x.Theme)));
        // A folder counts as valid only when Tools.GetQuartusTool finds quartus_sh for it.
        AddFolderPathBoxValid(visualSettings, x => x.QuartusPath, x => Tools.GetQuartusTool(x, "quartus_sh") is not null, "Quartus path",
            "Sets the quartus installation directory");
        var parallelSet = ExpressionUtils.CreateSetter<Settings, int>(x => x.QuartusParallelProcessors);
        var processorsDataGrid = new ObservableCollection<string>();
        // Offers every count from 1 up to the machine's logical processor count, for example "1"
        // through "8" on an eight-processor machine; the entries are strings although the bound
        // property is an int.
        for (var i = 1; i <= Environment.ProcessorCount; i++) processorsDataGrid.Add(i.ToString());
        visualSettings.Controls.Add(new SettingModelComboBox("Parallel Compilation Processors",
            "Max processors quartus uses to compile", processorsDataGrid,
            Global.Options.WhenAnyValue(x => x.QuartusParallelProcessors), parallelSet));
        var detectSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.DetectExternalFileChange);
        var detectBox = new SettingModelCheckBox("Detect external file changes",
            "Everytime a file is changed by a different process MelroFen IDE detects and reloads it",
            Global.Options.WhenAnyValue(x => x.DetectExternalFileChange), detectSetter);
        visualSettings.Controls.Add(detectBox);
        var notifySetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.NotifyExternalFileChange);
        // The extra observable controls whether this checkbox is enabled, so asking before
        // reloading can only be changed while external change detection is turned on.
        visualSettings.Controls.Add(new SettingModelCheckBox("Ask before reloading",
            "Everytime a file is changed by a different process MelroFen will ask if you want to reload",
            Global.Options.WhenAnyValue(x => x.NotifyExternalFileChange),
            notifySetter, Global.Options.WhenAnyValue(x => x.DetectExternalFileChange)));
        var prgSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.LongTermProgramming);
        visualSettings.Controls.Add(new SettingModelCheckBox("Long term programming", "Using this option takes longer but the FPGA will not lose the program on power loss.", 
            Global.Options.WhenAnyValue(x => x.LongTermProgramming), prgSetter));

        var editorSettings = new SettingsPageModel("Editor", "BoxIcons.RegularCode");
        var fontSizeSetter = ExpressionUtils.CreateSetter<Settings, int>(x => x.EditorFontSize);
        var fontSizeDataGrid = new ObservableCollection<string>();
        // Font sizes 2 through 30 inclusive, which gives 29 entries.
        for (var i = 2; i <= 30; i++) fontSizeDataGrid.Add(i.ToString());
        editorSettings.Controls.Add(new SettingModelComboBox("Font size", "Sets font size for editor", fontSizeDataGrid,
            Global.Options.WhenAnyValue(x => x.EditorFontSize), fontSizeSetter));
        var fontFamilySetter = ExpressionUtils.CreateSetter<Settings, string>(x => x.EditorFontFamily);
        // These two fonts are always offered, whatever the platform or the installed fonts.
        var items = new ObservableCollection<string> { "Fira Code", "JetBrains Mono NL" };
        // Outside Linux, each of the four extra fonts is added only when Tools.IsFontInstalled
        // reports it present.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            if (MelroFen.Data.Tools.IsFontInstalled("Consolas")) items.Add("Consolas");
            if (MelroFen.Data.Tools.IsFontInstalled("Monospace")) items.Add("Monospace");
            if (MelroFen.Data.Tools.IsFontInstalled("Source Code Pro")) items.Add("Source Code Pro");
            if (MelroFen.Data.Tools.IsFontInstalled("Hack")) items.Add("Hack");
        }

        // Adds the currently configured font when it is installed but not yet listed, so a font
        // set elsewhere still appears among the choices; the Contains check avoids a duplicate
        // entry.
        if (MelroFen.Data.Tools.IsFontInstalled(Global.Options.EditorFontFamily) && !items.Contains(Global.Options.EditorFontFamily))
            items.Add(Global.Options.EditorFontFamily);

        editorSettings.Controls.Add(new SettingModelComboBox("Font family", "Sets font family for editor", items,
            Global.Options.WhenAnyValue(x => x.EditorFontFamily), fontFamilySetter));
        var autosaveSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.AutoSave);
        editorSettings.Controls.Add(new SettingModelCheckBox("Create backups automatically", "Enables automatic backups for unsaved files",
            Global.Options.WhenAnyValue(x => x.AutoSave), autosaveSetter));

        var autosaveDelaySetter = ExpressionUtils.CreateSetter<Settings, int>(x => x.AutoSaveDelay);
        // Fixed choices in seconds, stored as strings for the combo box while the property is an
        // int.
        var autosaveDataGrid = new ObservableCollection<string> { "5", "10", "30", "60", "90", "120" };
        editorSettings.Controls.Add(new SettingModelComboBox("Delay between automatic backups (s)", "Delay between automatic backups in seconds", autosaveDataGrid,
            Global.Options.WhenAnyValue(x => x.AutoSaveDelay), autosaveDelaySetter));
        var completionSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.AutoCompletion);
        editorSettings.Controls.Add(new SettingModelCheckBox("Code Completion", "Enables automatic code suggestions while coding",
            Global.Options.WhenAnyValue(x => x.AutoCompletion), completionSetter));
        var autoformatSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.AutoFormat);
        editorSettings.Controls.Add(new SettingModelCheckBox("Automatic code formating", "Enables auto formatting while coding",
            Global.Options.WhenAnyValue(x => x.AutoFormat), autoformatSetter));
        var autobracketSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.AutoBracket);
        editorSettings.Controls.Add(new SettingModelCheckBox("Automatic bracket creation", "Creates \")\" automaticly if \"(\" is typed",
            Global.Options.WhenAnyValue(x => x.AutoBracket), autobracketSetter));
        var hoverSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.HoverInformation);
        editorSettings.Controls.Add(new SettingModelCheckBox("Show hover information", "Shows useful information while hovering over words",
            Global.Options.WhenAnyValue(x => x.HoverInformation), hoverSetter));
        var foldSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.UseFolding);
        editorSettings.Controls.Add(new SettingModelCheckBox("Enable folding", "Enables code-collapsing",
            Global.Options.WhenAnyValue(x => x.UseFolding), foldSetter));

        var languageSettings = new SettingsPageModel("Languages", "FluentIcons.ProofreadLanguageRegular");
        languageSettings.Controls.Add(new SettingModelSubTitle("VHDP Language Support", "VhdpFileIcon"));
        AddCheckbox(languageSettings, x => x.AutoCorrect, "Automatic operator correction",  "Replaces correct ':=' or '<=' if '=' is used");
        languageSettings.Controls.Add(new SettingModelSubTitle("VHDL Language Support", "VhdlFileIcon"));
        // The Active checkbox is enabled only while the configured server path exists;
        // Select(Tools.Exists) re-evaluates this each time VhdlLspPath changes, and the same
        // pattern is used for Verilog, C++, Python and Arduino.
        AddCheckbox(languageSettings, x => x.VhdlLspActivated, "Active", "Sets if the VHDL Language Server should be active", 
            needEnabled: Global.Options.WhenAnyValue(x => x.VhdlLspPath).Select(Tools.Exists));
        AddCheckbox(languageSettings, x => x.TomlCreator, "Automatic .toml creation", "Generates a .toml file automatically to add your libraries to the language server");
        // Global.ExeFile is passed as the file picker filter for choosing the server executable.
        AddFilePathBoxValid(languageSettings, x => x.VhdlLspPath, Tools.Exists, "Language server path", 
            "Sets the path of the VHDL Language server to enable language support", Global.ExeFile);
        languageSettings.Controls.Add(new SettingModelSubTitle("Verilog/SystemVerilog Language Support", "VerilogFileIcon"));
        AddCheckbox(languageSettings, x => x.VerilogLspActivated, "Active", "Sets if the Verilog/SystemVerilog Language Server should be active", 
            needEnabled: Global.Options.WhenAnyValue(x => x.VerilogLspPath).Select(Tools.Exists));
        AddFilePathBoxValid(languageSettings, x => x.VerilogLspPath, Tools.Exists, "Language server path", 
            "Sets the path of the Verilog/SystemVerilog Language server to enable language support", Global.ExeFile);
        languageSettings.Controls.Add(new SettingModelSubTitle("C++ Language Support", "VsImageLib.CppLight16X"));
        AddCheckbox(languageSettings, x => x.CppLspActivated, "Active", " Sets if the C++ Language Server should be active", 
            needEnabled: Global.Options.WhenAnyValue(x => x.CppLspPath).Select(Tools.Exists));
        AddCheckbox(languageSettings, x => x.CppLspNiosMode, "C++ NIOS Mode", "Tries to load libraries from the NIOS Toolchain");
        AddFilePathBoxValid(languageSettings, x => x.CppLspPath, Tools.Exists, "Language server path", "Sets the path of the C++ Language server to enable language support", Global.ExeFile);
        languageSettings.Controls.Add(new SettingModelSubTitle("Python Language Support", "FontAwesome.PythonBrands"));
        AddCheckbox(languageSettings, x => x.PythonLspActivated, "Active", " Sets if the Python Language Server should be active", 
            needEnabled: Global.Options.WhenAnyValue(x => x.PythonLspPath).Select(Tools.Exists));
        AddFilePathBoxValid(languageSettings, x => x.PythonLspPath, Tools.Exists, "Language server path", "Sets the path of the PYTHON Language server to enable language support", Global.ExeFile);

        var teamSettings = new SettingsPageModel("Team Explorer", "VsImageLib.Team16X");
        var autofetchSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.AutoFetch);
        teamSettings.Controls.Add(new SettingModelCheckBox("Fetch remote changes automatically", "Runs fetch periodically to show updated information on incoming commits", 
            Global.Options.WhenAnyValue(x => x.AutoFetch), autofetchSetter));
        var autofetchDelaySetter = ExpressionUtils.CreateSetter<Settings, int>(x => x.AutoFetchDelay);
        var autofetchDataGrid = new ObservableCollection<string> { "5", "10", "30", "60", "90", "120" };
        teamSettings.Controls.Add(new SettingModelComboBox("Delay between automatic fetching (s)", "Delay between automatic fetching in seconds", 
            autofetchDataGrid, Global.Options.WhenAnyValue(x => x.AutoFetchDelay), autofetchDelaySetter));

        var simSettings = new SettingsPageModel("Simulator", "Material.Pulse");
        // Uses the string overload of AddCombobox, with the simulator models as the fixed list of
        // choices.
        AddCombobox(simSettings, x => x.SimulatorStandard, SimulatorViewModel.SimulatorModels, "Simulation Software", "Specify the simulation software to use");
        simSettings.Controls.Add(new SettingModelSubTitle("ModelSim Settings"));
        // Valid only when Tools.GetModelSimTool finds the vlib tool for the chosen folder.
        AddFolderPathBoxValid(simSettings, x => x.ModelsimPath, x => Tools.GetModelSimTool(x, "vlib") is not null, "Modelsim path", 
            "Sets the path of Modelsim for Simulation");
        simSettings.Controls.Add(new SettingModelSubTitle("GHDL Settings"));
        AddFilePathBoxValid(simSettings, x => x.GhdlPath, Tools.Exists, "GHDL path", "Sets the path of GHDL for Simulation", Global.ExeFile);
        // GHW output can only be toggled while UseGtkWave is on, and UseGtkWave is itself enabled
        // only while GtkWavePath exists, so the two checkboxes form a chain of dependencies.
        AddCheckbox(simSettings, x => x.GhdlUseGhw, "Use GHW Format (requires GTKWave)", "GHW is faster, smaller and supports custom types, but needs GTKWave to work",
            needEnabled: Global.Options.WhenAnyValue(x => x.UseGtkWave));
        var ghdlOptionSetter = ExpressionUtils.CreateSetter<Settings, string>(x => x.GhdlOptions);
        // Besides the observable, the text box also receives the value of the option at
        // construction time as its starting text.
        simSettings.Controls.Add(new SettingModelTextBox("GHDL Options", "enter custom options for GHDL", Global.Options.WhenAnyValue(x => x.GhdlOptions), 
            Global.Options.GhdlOptions, ghdlOptionSetter));
        var ghdlSimOptionSetter = ExpressionUtils.CreateSetter<Settings, string>(x => x.GhdlSimulationOptions);
        simSettings.Controls.Add(new SettingModelTextBox("GHDL Simulation Options", "enter custom options for GHDL Simulation (-r)", Global.Options.WhenAnyValue(x => x.GhdlSimulationOptions), 
            Global.Options.GhdlSimulationOptions, ghdlSimOptionSetter));
        AddFilePathBoxValid(simSettings, x => x.GtkWavePath, Tools.Exists, "GTKWave path", "Sets the path of GTKWave for GHDP Simulation", Global.ExeFile);
        AddCheckbox(simSettings, x => x.UseGtkWave, "Use GTKWave", "Enables GTKWave instead of the builtin vcd viewer", needEnabled: Global.Options.WhenAnyValue(x => x.GtkWavePath).Select(Tools.Exists));
        var lineHeightSetter = ExpressionUtils.CreateSetter<Settings, int>(x=> x.SimLineHeight);
        // An int property is edited through a text box, so the starting text is the current value
        // formatted with ToString.
        simSettings.Controls.Add(new SettingModelTextBox("Line height (px)", "Sets the height for every simulated signal in pixels. Minimum 20)", Global.Options.WhenAnyValue(x => x.SimLineHeight),
            Global.Options.SimLineHeight.ToString(), lineHeightSetter));

        var arduinoSettings = new SettingsPageModel("Arduino", "SimpleIcons.Arduino");
        AddFilePathBoxValid(arduinoSettings, x => x.ArduinoCliPath, Tools.Exists, "Arduino CLI Path", "Sets the path of the Arduino CLI to enable arduino support", Global.ExeFile);
        AddCheckbox(arduinoSettings, x => x.ArduinoLspActivated, "Active", "Sets if the Arduino Language Server should be active", 
            needEnabled: Global.Options.WhenAnyValue(x => x.ArduinoLsPath).Select(Tools.Exists));
        AddFilePathBoxValid(arduinoSettings, x => x.ArduinoLsPath, Tools.Exists, "Arduino LS Path", "Sets the path of the Arduino Language Server to enable arduino support", Global.ExeFile);
        // The AddCombobox overload is chosen by the types of the property and of BaudOptions.
        AddCombobox(arduinoSettings, x => x.DebuggerBaudRate, MelroFen.Dock.MainDock.SerialMonitor.BaudOptions, "Debugger baud rate", "Sets the baud rate for the debugging over serial");

        var niosSettings = new SettingsPageModel("NIOS", "VsImageLib.CppLight16X");
        // Passing OSPlatform.Windows makes both this subtitle and the WSL checkbox Windows only;
        // on other platforms the NIOS page starts with the debugger section.
        AddSubTitle(niosSettings, "General NIOS Settings", "VsImageLib.CppLight16X", OSPlatform.Windows);
        AddCheckbox(niosSettings, x => x.WslNios, "Use WSL Nios", "Needed on windows for quartus versions above 18.1", OSPlatform.Windows);
        AddSubTitle(niosSettings, "Debugger Settings", "VsCodeLight.Debug");
        AddCheckbox(niosSettings, x => x.DebuggerInputVisible, "Debug input visible", "Allows to pass custom GDB commands to the GDB server");
        AddCheckbox(niosSettings, x => x.DebuggerAutoRun, "Run program automatically when debugging", "If activated, the program will run automatically when debugging until a breakpoint is reached.");
        AddCheckbox(niosSettings, x => x.DebuggerJumpToBreak, "Auto jump to breaks", "If activated, the IDE will jump to the line where the program stops automatically");

        var devSettings = new SettingsPageModel("Dev. options", "MaterialDesign.Build");
        AddCheckbox(devSettings, x => x.ShowExternalErrors, "Show external exceptions", "Show exceptions detected outside of your project (e.g libraries)");
        var loadLibrariesSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.LoadLibraries);
        devSettings.Controls.Add(new SettingModelCheckBox("Load libraries on startup", "Controls if libraries are loaded while starting the application", Global.Options.WhenAnyValue(x => x.LoadLibraries),
            loadLibrariesSetter));
        var showAnalyzerOutputSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.ShowAnalyzerOutput);
        devSettings.Controls.Add(new SettingModelCheckBox("Analyzer output", "Shows how long the analyzer takes to complete", Global.Options.WhenAnyValue(x => x.ShowAnalyzerOutput),
            showAnalyzerOutputSetter));
        var useManagedFileDialogSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.UseManagedFileDialog);
        devSettings.Controls.Add(new SettingModelCheckBox("Managed file dialog (Restart required)", "Needed on some linux distributions to prevent crashes using the file dialog", 
            Global.Options.WhenAnyValue(x => x.UseManagedFileDialog), useManagedFileDialogSetter));
        var searchQuartusSetter = ExpressionUtils.CreateSetter<Settings, bool>(x => x.SearchForQuartus);
        devSettings.Controls.Add(new SettingModelCheckBox("Search for Quartus on startup", "Check if the path for quartus is valid on startup",
            Global.Options.WhenAnyValue(x => x.SearchForQuartus), searchQuartusSetter));
        AddCheckbox(devSettings, x => x.GhdlInitialize, "GHDL Initialize All", "Initialize all vhdl files before analyzing. Without this option MelroFen IDE tries to exclude files that are not relevant");


        // The order of these calls fixes the order in which the pages are listed.
        SettingPages.Add(visualSettings);
        SettingPages.Add(editorSettings);
        SettingPages.Add(languageSettings);
        SettingPages.Add(teamSettings);
        SettingPages.Add(simSettings);
        SettingPages.Add(arduinoSettings);
        SettingPages.Add(niosSettings);
        SettingPages.Add(devSettings);

        // The General page is shown first when the window opens.
        SelectedPage = visualSettings;
    }

    /// <summary>
    /// The page whose controls are displayed; a null assignment is ignored, so a selection that
    /// yields no page leaves the current one in place.
    /// </summary>
    public SettingsPageModel SelectedPage
    {
        get => _selectedPage;
        set
        {
            if (value is null) return;
            this.RaiseAndSetIfChanged(ref _selectedPage, value);
        }
    }

    /// <summary>
    /// Stores and announces the new selection first, then acts by its type: a page becomes the
    /// shown page, a subtitle is passed on to the current page, and any other value only updates
    /// this property.
    /// </summary>
    public ISettingsTreeViewModel SelectedItem
    {
        get => _selectedItem;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedItem, value);
            if (value is SettingsPageModel model)
            {
                // The previous page is collapsed before switching, so moving between pages through
                // this setter leaves only the newly chosen page expanded.
                if (SelectedPage is not null) SelectedPage.IsExpanded = false;

                SelectedPage = model;
                model.IsExpanded = true;
            } else if (value is SettingModelSubTitle title)
            {
                // The null-conditional call does nothing if no page has been selected yet.
                SelectedPage?.OnSelectionChanged(title);
            }
        }
    }

    /// <summary>
    /// When os is null the subtitle is added on every platform; otherwise it is added only when
    /// running on that platform.
    /// </summary>
    private static void AddSubTitle(SettingsPageModel page, string label, string icon, OSPlatform? os = null)
    {
        if (os is not null && !RuntimeInformation.IsOSPlatform(os.Value)) return;
        page.Controls.Add(new SettingModelSubTitle(label, icon));
    }

    /// <summary>
    /// Builds the setter and the value observable from the same expression, so the checkbox reads
    /// and writes one property; needEnabled is passed through unchanged, including when it is null.
    /// </summary>
    private static void AddCheckbox(SettingsPageModel page, Expression<Func<Settings, bool>> property, string label, string tooltip, OSPlatform? os = null, IObservable<bool> needEnabled = null)
    {
        if (os is not null && !RuntimeInformation.IsOSPlatform(os.Value)) return;
        var setter = ExpressionUtils.CreateSetter(property);
        page.Controls.Add(new SettingModelCheckBox(label, tooltip, Global.Options.WhenAnyValue(property), setter, needEnabled));
    }

    /// <summary>
    /// Adds a folder path box whose isValid check is applied to the chosen folder path, with value
    /// and setter built from the given property expression.
    /// </summary>
    private static void AddFolderPathBoxValid(SettingsPageModel page, Expression<Func<Settings, string>> property, Func<string, bool> isValid,
        string label, string tooltip, params FilePickerFileType[] filter)
    {
        var setter = ExpressionUtils.CreateSetter(property);
        page.Controls.Add(new SettingModelFolderPathValid(label, tooltip, Global.Options.WhenAnyValue(property), isValid, setter));
    }

    /// <summary>
    /// The params filter becomes the picker's file type list; when no filter is given it is an
    /// empty list.
    /// </summary>
    private static void AddFilePathBoxValid(SettingsPageModel page, Expression<Func<Settings, string>> property, Func<string, bool> isValid,
        string label, string tooltip, params FilePickerFileType[] filter)
    {
        var setter = ExpressionUtils.CreateSetter(property);
        page.Controls.Add(new SettingModelFilePathValid(label, tooltip, Global.Options.WhenAnyValue(property), isValid, setter, filter.ToList()));
    }

    /// <summary>
    /// String overload: the options are passed to the combo box as given.
    /// </summary>
    private static void AddCombobox(SettingsPageModel page, Expression<Func<Settings, string>> property, IEnumerable<string> options, string label, string tooltip)
    {
        var setter = ExpressionUtils.CreateSetter(property);
        page.Controls.Add(new SettingModelComboBox(label, tooltip, options, Global.Options.WhenAnyValue(property), setter));
    }
    
    /// <summary>
    /// Int overload: each option is turned into its string form, for example 9600 becomes "9600",
    /// so the combo box always works with string entries.
    /// </summary>
    private static void AddCombobox(SettingsPageModel page, Expression<Func<Settings, int>> property, IEnumerable<int> options, string label, string tooltip)
    {
        var setter = ExpressionUtils.CreateSetter(property);
        page.Controls.Add(new SettingModelComboBox(label, tooltip, new ObservableCollection<string>(options.Select(x => x.ToString())), Global.Options.WhenAnyValue(property), setter));
    }

    /// <summary>
    /// The window is closed first and the settings are saved afterwards; since the controls already
    /// wrote their edits into Global.Options, saving is all that is needed to keep them.
    /// </summary>
    public void Okay(Window window)
    {
        Close(window);
        Global.SaveSettings();
    }

    /// <summary>
    /// Resets only after the user answers Yes in the modal warning; any other answer leaves every
    /// option and the saved file untouched.
    /// </summary>
    public async Task ResetAsync(Window window)
    {
        var msg = new MessageBoxWindow("Warning", "Are you sure you want to restore settings to their original defaults?", MessageBoxMode.AllButtons, MessageBoxIcon.Warning);
        await msg.ShowDialog(window);
        if (msg.BoxStatus == MessageBoxStatus.Yes)
        {
            // A newly constructed Settings instance supplies the default value of every property.
            var standard = new Settings();
            // Copies each property that has a public setter, except those whose names contain
            // "activated" or "path" in any letter case. For example, AutoSave is reset, while
            // QuartusPath and VhdlLspActivated keep their current values, so configured tool
            // locations and language server switches survive a reset.
            foreach (var prop in typeof(Settings).GetProperties())
                if (prop.SetMethod is not null && prop.SetMethod.IsPublic && !prop.Name.Contains("activated", StringComparison.OrdinalIgnoreCase) &&
                    !prop.Name.Contains("path", StringComparison.OrdinalIgnoreCase))
                {
                    Tools.WriteLine("Reset: " + prop.Name, ConsoleColor.DarkYellow);
                    // The default is written into the live Global.Options instance through its
                    // setter rather than by replacing the object, so the controls' observables,
                    // which were built against that instance, keep tracking it.
                    prop.SetValue(Global.Options, prop.GetValue(standard));
                }

            // Saving only inside the Yes branch means the reset values are persisted at once,
            // without waiting for Okay.
            Global.SaveSettings();
        }
    }
}
