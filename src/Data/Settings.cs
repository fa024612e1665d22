/*
 * Holds the application's user preferences in one ReactiveObject whose public read-write
 * properties XmlSerializer can write out and read back. On load XmlSerializer builds the object
 * with the parameterless constructor, then assigns each stored value through its setter, so setter
 * clamps and checks also apply to loaded data and stored values replace the platform defaults.
 * Most properties pair a private field with RaiseAndSetIfChanged, which assigns and raises
 * PropertyChanged only when the new value differs, so bound views update. Field initializers give
 * the base defaults, and the constructor then adjusts tool paths, the file-dialog choice and the
 * editor font for each operating system.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using ReactiveUI;
using MelroFen.Models;

namespace MelroFen.Data;

[Serializable]
[XmlInclude(typeof(Settings))]
public class Settings : ReactiveObject
{
    /// <summary>
    /// Font-size bounds offered to other code; the EditorFontSize setter below stores whatever
    /// value it is given.
    /// </summary>
    public const int MaxFontSize = 30;
    public const int MinFontSize = 2;
    
    /// <summary>
    /// Plain auto-property: unlike the RaiseAndSetIfChanged properties, changing it raises no
    /// PropertyChanged, and the same holds for the URL properties and
    /// ProjectCreatorSelectedProjectTemplate.
    /// </summary>
    public string LastVersion { get; set; }

    /// <summary>
    /// Server addresses; runs and tests point them at the stand-ins in stubs/.
    /// </summary>
    public string ChangelogUrl { get; set; } = "https://docs.example/ide/changelog.md";
    public string PackageServerUrl { get; set; } = "https://www.fpga-ide.example/packages/";
    public string LicenseServerUrl { get; set; } = "https://shop.example/license/";
    public string AccountServerUrl { get; set; } = "https://shop.example/sign-in";

    /// <summary>
    /// Defaults to "Auto" through the field initializer of _selectedHardware below.
    /// </summary>
    public string SelectedHardware
    {
        get => _selectedHardware;
        set => this.RaiseAndSetIfChanged(ref _selectedHardware, value);
    }

    public string ProjectCreatorSelectedProjectTemplate { get; set; } = "VHDP Project";
    
    public string SelectedSerialPort
    {
        get => _selectedSerialPort;
        set => this.RaiseAndSetIfChanged(ref _selectedSerialPort, value);
    }

    /// <summary>
    /// Backing fields for properties further down; those without an initializer start as false,
    /// null or zero, so _selectedSerialPort is null and _errorListVisibleSource is the enum's zero
    /// value until set.
    /// </summary>
    private string _quartusPath = "";
    private string _selectedHardware = "Auto";
    private string _selectedSerialPort;
    private bool _detectExternalFileChange = true;
    private bool _notifyExternalFileChange;
    private bool _longTermProgramming;
    private bool _ghdlUseGhw;
    private bool _useGtKWave;
    private bool _showAnalyzerOutput;
    private bool _useManagedFileDialog;
    private bool _ghdlInitialize;
    private bool _showExternalErrors;
    private int _errorListFilterMode;
    private ErrorSource _errorListVisibleSource;
    private int _searchListFilterMode;

    public string QuartusPath
    {
        get => _quartusPath;
        set => this.RaiseAndSetIfChanged(ref _quartusPath, value);
    }

    public bool DetectExternalFileChange
    {
        get => _detectExternalFileChange;
        set => this.RaiseAndSetIfChanged(ref _detectExternalFileChange, value);
    }
    
    public bool NotifyExternalFileChange
    {
        get => _notifyExternalFileChange;
        set => this.RaiseAndSetIfChanged(ref _notifyExternalFileChange, value);
    }

    public bool LongTermProgramming
    {
        get => _longTermProgramming;
        set => this.RaiseAndSetIfChanged(ref _longTermProgramming, value);
    }
    
    /// <summary>
    /// Takes the machine's core count when the object is built, e.g. 8 on an eight-core machine; a
    /// loaded settings file replaces it with the stored count.
    /// </summary>
    private int _quartusParallelProcessors = Environment.ProcessorCount;

    public int QuartusParallelProcessors
    {
        get => _quartusParallelProcessors;
        set => this.RaiseAndSetIfChanged(ref _quartusParallelProcessors,
            value);
    }

    /// <summary>
    /// Stores only a theme name as text; it is not the Theme object defined elsewhere.
    /// </summary>
    private string _theme = "Dark";

    public string Theme
    {
        get => _theme;
        set => this.RaiseAndSetIfChanged(ref _theme, value);
    }

    private int _editorFontSize = 13;

    public int EditorFontSize
    {
        get => _editorFontSize;
        set => this.RaiseAndSetIfChanged(ref _editorFontSize, value);
    }

    /// <summary>
    /// Default for Linux, macOS and other systems; the constructor replaces it with "Consolas" on
    /// Windows.
    /// </summary>
    private string _editorFontFamily = "JetBrains Mono NL";

    public string EditorFontFamily
    {
        get => _editorFontFamily;
        set => this.RaiseAndSetIfChanged(ref _editorFontFamily, value);
    }


    private bool _autoCompletion = true;
    private bool _autoFormat = true;
    private bool _autoCorrect = true;
    private bool _autoBracket = true;
    private bool _autoSave = true;
    private int _autoSaveDelay = 10;
    private bool _hoverInformation = true;
    private bool _useFolding = true;

    public bool AutoCompletion
    {
        get => _autoCompletion;
        set => this.RaiseAndSetIfChanged(ref _autoCompletion, value);
    }
    
    public bool AutoFormat
    {
        get => _autoFormat;
        set => this.RaiseAndSetIfChanged(ref _autoFormat, value);
    }
    
    public bool AutoCorrect
    {
        get => _autoCorrect;
        set => this.RaiseAndSetIfChanged(ref _autoCorrect, value);
    }
    
    public bool AutoBracket
    {
        get => _autoBracket;
        set => this.RaiseAndSetIfChanged(ref _autoBracket, value);
    }

    public bool AutoSave
    {
        get => _autoSave;
        set => this.RaiseAndSetIfChanged(ref _autoSave, value);
    }
    public int AutoSaveDelay
    {
        get => _autoSaveDelay;
        // Enforces a minimum of 5: setting 3 stores 5, and setting 12 stores 12; a file holding 0
        // also loads as 5.
        set => this.RaiseAndSetIfChanged(ref _autoSaveDelay, value > 5?value:5);
    }
    public bool HoverInformation
    {
        get => _hoverInformation;
        set => this.RaiseAndSetIfChanged(ref _hoverInformation, value);
    }
    
    public bool UseFolding
    {
        get => _useFolding;
        set => this.RaiseAndSetIfChanged(ref _useFolding, value);
    }

    private int _serialMonitorBaudrate = 9600;

    public int SerialMonitorBaudrate
    {
        get => _serialMonitorBaudrate;
        set
        {
            // Non-positive rates are ignored rather than stored, so setting 0 or -9600 keeps the
            // previous rate, 9600 by default.
            if (value > 0)
            {
                this.RaiseAndSetIfChanged(ref _serialMonitorBaudrate, value);
            }
        }
    }

    private string _serialMonitorEncoding = "ASCII";

    public string SerialMonitorEncoding
    {
        get => _serialMonitorEncoding;
        set
        {
            // A null assignment is dropped and the previous encoding name is kept.
            if (value != null) this.RaiseAndSetIfChanged(ref _serialMonitorEncoding, value);
        }
    }

    /// <summary>
    /// The verbatim escape doubles each backslash, so the default is four characters, backslash r
    /// backslash n, not the carriage-return and line-feed characters.
    /// </summary>
    private string _serialMonitorLineEnding = "\\r\\n";

    public string SerialMonitorLineEnding
    {
        get => _serialMonitorLineEnding;
        set
        {
            if (value != null) this.RaiseAndSetIfChanged(ref _serialMonitorLineEnding, value);
        }
    }

    private string _cppLspPath = "";

    public string CppLspPath
    {
        get => _cppLspPath;
        set => this.RaiseAndSetIfChanged(ref _cppLspPath, value);
    }

    private bool _cppLspActivated = true;

    public bool CppLspActivated
    {
        get => _cppLspActivated;
        // Stores true only if CppLspPath names an existing file, or a program on the PATH, at the
        // moment of setting, so the path must be set before this flag. The non-short-circuit & checks the file even when
        // value is false. The initial true is not checked against the file.
        set => this.RaiseAndSetIfChanged(ref _cppLspActivated, Tools.Exists(CppLspPath) & value);
    }

    private bool _cppLspNiosMode = true;

    public bool CppLspNiosMode
    {
        get => _cppLspNiosMode;
        set => this.RaiseAndSetIfChanged(ref _cppLspNiosMode, value);
    }

    /// <summary>
    /// The default is a bare program name with Platform.ExecutableExtension appended, not a full
    /// path, so the check in PythonLspActivated depends on Tools.Exists resolving that name.
    /// </summary>
    private string _pythonLspPath = "pylsp" + Platform.ExecutableExtension;

    public string PythonLspPath
    {
        get => _pythonLspPath;
        set => this.RaiseAndSetIfChanged(ref _pythonLspPath, value);
    }

    private bool _pythonLspActivated = true;

    public bool PythonLspActivated
    {
        get => _pythonLspActivated;
        // Follows the same rule as CppLspActivated, checked against PythonLspPath; with an empty
        // path, as VhdlLspPath, VerilogLspPath and SystemVerilogLspPath have by default, setting
        // true stores false unless Tools.Exists accepts it.
        set => this.RaiseAndSetIfChanged(ref _pythonLspActivated, Tools.Exists(PythonLspPath) & value);
    }

    private string _vhdlLspPath = "";

    public string VhdlLspPath
    {
        get => _vhdlLspPath;
        set => this.RaiseAndSetIfChanged(ref _vhdlLspPath, value);
    }

    private bool _vhdlLspActivated = true;

    public bool VhdlLspActivated
    {
        get => _vhdlLspActivated;
        set => this.RaiseAndSetIfChanged(ref _vhdlLspActivated,Tools.Exists(VhdlLspPath) & value);
    }

    private bool _tomlCreator = true;

    public bool TomlCreator
    {
        get => _tomlCreator;
        set => this.RaiseAndSetIfChanged(ref _tomlCreator, value);
    }

    private string _verilogLspPath = "";

    public string VerilogLspPath
    {
        get => _verilogLspPath;
        set => this.RaiseAndSetIfChanged(ref _verilogLspPath, value);
    }

    private bool _verilogLspActivated = true;

    public bool VerilogLspActivated
    {
        get => _verilogLspActivated;
        set => this.RaiseAndSetIfChanged(ref _verilogLspActivated, Tools.Exists(VerilogLspPath) & value);
    }

    private string _systemVerilogLspPath = "";
    public string SystemVerilogLspPath
    {
        get => _systemVerilogLspPath;
        set => this.RaiseAndSetIfChanged(ref _systemVerilogLspPath, value);
    }

    private bool _systemVerilogLspActivated = true;
    public bool SystemVerilogLspActivated
    {
        get => _systemVerilogLspActivated;
        set => this.RaiseAndSetIfChanged(ref _systemVerilogLspActivated, Tools.Exists(SystemVerilogLspPath) & value);
    }

    private bool _autoFetch = true;
    
    public bool AutoFetch
    {
        get => _autoFetch;
        set => this.RaiseAndSetIfChanged(ref _autoFetch, value);
    }

    private int _autoFetchDelay = 30;
    public int AutoFetchDelay
    {
        get => _autoFetchDelay;
        // Same floor as AutoSaveDelay: any value up to 5 stores 5, so 30 stays 30 and 1 becomes 5.
        set => this.RaiseAndSetIfChanged(ref _autoFetchDelay, value > 5?value:5);
    }
    private string _simulatorStandard = "GHDL";

    public string SimulatorStandard
    {
        get => _simulatorStandard;
        set => this.RaiseAndSetIfChanged(ref _simulatorStandard, value);
    }
    
    
    /// <summary>
    /// Bare name like PythonLspPath's default, so it relies on the tool being found by name until a
    /// full path is set.
    /// </summary>
    private string _ghdlPath = "ghdl" + Platform.ExecutableExtension;

    public string GhdlPath
    {
        get => _ghdlPath;
        set => this.RaiseAndSetIfChanged(ref _ghdlPath, value);
    }
    
    public bool GhdlUseGhw
    {
        get => _ghdlUseGhw;
        set => this.RaiseAndSetIfChanged(ref _ghdlUseGhw, value);
    }
    private string _ghdlOptions = "--std=02";
    
    public string GhdlOptions
    {
        get => _ghdlOptions;
        set => this.RaiseAndSetIfChanged(ref _ghdlOptions, value);
    }   
    
    private string _ghdlSimulationOptions = "--ieee-asserts=disable";
    
    public string GhdlSimulationOptions
    {
        get => _ghdlSimulationOptions;
        set => this.RaiseAndSetIfChanged(ref _ghdlSimulationOptions, value);
    }
    private string _modelsimPath = "";
    
    public string ModelsimPath
    {
        get => _modelsimPath;
        set
        {
            // Removes one trailing separator: "C:\modelsim\" becomes "C:\modelsim" and "a//"
            // becomes "a/"; an empty string is stored unchanged.
            if (value.Length > 0)
            {
                if (value.Last() == '\\' || value.Last() == '/')
                 value = value.Remove(value.Length -1 );
            }
            this.RaiseAndSetIfChanged(ref _modelsimPath, value);
        }
    }   
    private string _gtkWavePath = "gtkwave" + Platform.ExecutableExtension;
    
    public string GtkWavePath
    {
        get => _gtkWavePath;
        set => this.RaiseAndSetIfChanged(ref _gtkWavePath, value);
    }
    
    public bool UseGtkWave
    {
        get => _useGtKWave;
        set => this.RaiseAndSetIfChanged(ref _useGtKWave, value);
    }
    private int _simLineHeight = 30;

    public int SimLineHeight
    {
        get => _simLineHeight;
        // Floor of 20: setting 15 stores 20, and setting 20 or more stores the value as given.
        set => this.RaiseAndSetIfChanged(ref _simLineHeight, value >= 20 ? value : 20);
    }

    /// <summary>
    /// Its backing field _loadLibraries is declared near the end of the class; field initializers
    /// run before the constructor body whatever their position, so it starts true.
    /// </summary>
    public bool LoadLibraries
    {
        get => _loadLibraries;
        set => this.RaiseAndSetIfChanged(ref _loadLibraries, value);
    }
    
    public bool ShowAnalyzerOutput
    {
        get => _showAnalyzerOutput;
        set => this.RaiseAndSetIfChanged(ref _showAnalyzerOutput, value);
    }

    public bool UseManagedFileDialog
    {
        get => _useManagedFileDialog;
        set => this.RaiseAndSetIfChanged(ref _useManagedFileDialog, value);
    }
    private bool _searchForQuartus = true;

    public bool SearchForQuartus
    {
        get => _searchForQuartus;
        set => this.RaiseAndSetIfChanged(ref _searchForQuartus, value);
    }

    public bool GhdlInitialize
    {
        get => _ghdlInitialize;
        set => this.RaiseAndSetIfChanged(ref _ghdlInitialize, value);
    }
    
    public bool ShowExternalErrors
    {
        get => _showExternalErrors;
        set => this.RaiseAndSetIfChanged(ref _showExternalErrors, value);
    }

    public int ErrorListFilterMode
    {
        get => _errorListFilterMode;
        set => this.RaiseAndSetIfChanged(ref _errorListFilterMode, value);
    }
    
    public ErrorSource ErrorListVisibleSource
    {
        get => _errorListVisibleSource;
        set => this.RaiseAndSetIfChanged(ref _errorListVisibleSource, value);
    }
    public int SearchListFilterMode
    {
        get => _searchListFilterMode;
        set => this.RaiseAndSetIfChanged(ref _searchListFilterMode, value);
    }
    /// <summary>
    /// Starts null, unlike the other tool paths, which start as "" or a bare program name.
    /// </summary>
    private string _arduinoCliPath;

    public string ArduinoCliPath
    {
        get => _arduinoCliPath;
        set => this.RaiseAndSetIfChanged(ref _arduinoCliPath, value);
    }
    
    private bool _arduinoLspActivated;

    public bool ArduinoLspActivated
    {
        get => _arduinoLspActivated;
        set => this.RaiseAndSetIfChanged(ref _arduinoLspActivated, value);
    }

    public string? ArduinoLsPath
    {
        get => _arduinoLsPath;
        set => this.RaiseAndSetIfChanged(ref _arduinoLsPath, value);
    }

    private string? _arduinoLsPath;

    /// <summary>
    /// Display text shown while _selectedFqbn is still null; the two fields are independent, so
    /// code choosing a device must set both SelectedFqbnName and SelectedFqbn.
    /// </summary>
    private string _selectedFqbnName = "< SELECT DEVICE >";
    private string _selectedFqbn;

    public string SelectedFqbnName
    {
        get => _selectedFqbnName;
        set => this.RaiseAndSetIfChanged(ref _selectedFqbnName, value);
    }
    public string SelectedFqbn
    {
        get => _selectedFqbn;
        set => this.RaiseAndSetIfChanged(ref _selectedFqbn, value);
    }


    private int _debuggerBaudRate = 115200;
    /// <summary>
    /// Accepts any value, including zero or negatives, unlike SerialMonitorBaudrate.
    /// </summary>
    public int DebuggerBaudRate
    {
        get => _debuggerBaudRate;
        set => this.RaiseAndSetIfChanged(ref _debuggerBaudRate, value);
    }
    
    private bool _wslNios;

    public bool WslNios
    {
        get => _wslNios;
        set => this.RaiseAndSetIfChanged(ref _wslNios, value);
    }

    private bool _debuggerInputVisible;

    public bool DebuggerInputVisible
    {
        get => _debuggerInputVisible;
        set => this.RaiseAndSetIfChanged(ref _debuggerInputVisible, value);
    }

    private bool _debuggerAutoRun = true;

    public bool DebuggerAutoRun
    {
        get => _debuggerAutoRun;
        set => this.RaiseAndSetIfChanged(ref _debuggerAutoRun, value);
    }

    
    private bool _debuggerJumpToBreak = true;

    public bool DebuggerJumpToBreak
    {
        get => _debuggerJumpToBreak;
        set => this.RaiseAndSetIfChanged(ref _debuggerJumpToBreak, value);
    }

    private bool _loadLibraries = true;

    /// <summary>
    /// Platforms other than Windows, Linux and macOS keep the field defaults, with
    /// UseManagedFileDialog false.
    /// </summary>
    public Settings()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Roots the default install paths at the system drive, e.g. "C:\" gives
            // "C:\intelFPGA_lite\18.1\quartus"; a null root becomes "" and leaves a relative path.
            QuartusPath = System.IO.Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "", "intelFPGA_lite", "18.1", "quartus");
            ModelsimPath = System.IO.Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)??"", "intelFPGA", "18.1", "modelsim_ase");
            UseManagedFileDialog = false;
            EditorFontFamily = "Consolas";
        }else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // On Linux the same folders are placed under the user's home directory instead of a
            // drive root.
            QuartusPath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "intelFPGA_lite", "18.1", "quartus");
            ModelsimPath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "intelFPGA", "18.1", "modelsim_ase");
            UseManagedFileDialog = true;
        }else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Writes the field directly, so no PropertyChanged is raised; QuartusPath and
            // ModelsimPath stay "" on macOS.
            _searchForQuartus = false;
            UseManagedFileDialog = false;
        }
    }
}
