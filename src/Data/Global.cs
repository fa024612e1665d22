/*
 * Holds process-wide state as static members: the loaded Settings, the dock factory, the main
 * window's view model, the breakpoint store and several view models, plus the user folder layout
 * and the file picker filters. Some view models are built lazily on first read, and two of them
 * can be replaced through their setters. LoadSettings fills Options from the XML file in the
 * Appdata folder. SaveSettings stamps the running version into Options and writes it back to that
 * file. Every folder path is recomputed from the user profile on each read, so nothing is cached.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using MelroFen.Dock;
using MelroFen.ViewModels.Windows;

namespace MelroFen.Data;

public static class Global
{
    /// <summary>
    /// LoadSettings replaces this instance as a whole, so a subscription made on the previous
    /// object (as ThemeManager.Initialize makes) keeps watching the old one until it subscribes
    /// again.
    /// </summary>
    public static Settings Options { get; set; } = new();

    /// <summary>
    /// There is no initializer, so this reads null until it is assigned, despite the non-nullable
    /// type.
    /// </summary>
    public static DockFactory Factory { get; set; }

    public static MainWindowViewModel MainWindowViewModel { get; set; }

    // Made on first use: its commands take ReactiveUI's main-thread scheduler, set when the app starts.
    private static CompileViewModel? _compilationViewModel;
    /// <summary>
    /// The ??= builds one instance and keeps it; unlike the settings and package manager view
    /// models, there is no setter to replace it.
    /// </summary>
    public static CompileViewModel CompilationViewModel => _compilationViewModel ??= new();
    /// <summary>
    /// Built eagerly when Global's static initialization runs, unlike the lazy view models around
    /// it.
    /// </summary>
    public static ArduinoBoardManagerViewModel ArduinoBoardManagerViewModel { get; } = new();

    public static MelroFen.Debugging.BreakpointStore Breakpoints { get; } = new();

    private static SettingsViewModel? _settingsViewModel;
    /// <summary>
    /// Assigning null through the setter makes the next read build a fresh instance.
    /// </summary>
    public static SettingsViewModel SettingsViewModel { get => _settingsViewModel ??= new(); set => _settingsViewModel = value; }

    private static PackageManagerViewModel? _packageManagerViewModel;
    public static PackageManagerViewModel PackageManagerViewModel { get => _packageManagerViewModel ??= new(); set => _packageManagerViewModel = value; }

    public static string VersionString => "MelroFen IDE " + typeof(Global).Assembly.GetName().Version?.ToString(3);

    /// <summary>
    /// Shortcuts use Command on macOS and Control elsewhere.
    /// </summary>
    public static KeyModifiers ControlKey => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>
    /// Only on Windows does the window get a rounded bottom-left corner of radius 8; elsewhere all
    /// corners are square.
    /// </summary>
    public static CornerRadius WindowsCornerRadiusBottomLeft => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? new CornerRadius(0, 0, 0, 8) : new CornerRadius(0);

    /// <summary>
    /// Open projects and tabs are written at exit and restored at the next start.
    /// </summary>
    public static bool SaveLastProjects { get; set; } = true;

    //Directories
    public static string DocumentsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MelroFen");

    /// <summary>
    /// Each of these is rebuilt on every read, e.g. ProjectsDirectory is the user profile folder
    /// plus MelroFen/Projects.
    /// </summary>
    public static string ProjectsDirectory => Path.Combine(DocumentsDirectory, "Projects");
    public static string LibrariesDirectory => Path.Combine(DocumentsDirectory, "Libraries");
    public static string PackagesDirectory => Path.Combine(DocumentsDirectory, "Packages");
    public static string CrashReportsDirectory => Path.Combine(DocumentsDirectory, "CrashReports");
    public static string AppdataDirectory => Path.Combine(DocumentsDirectory, "Appdata");
    public static string CustomFpgaDirectory => Path.Combine(DocumentsDirectory, "FPGA");
    /// <summary>
    /// Both files sit in Appdata, and SaveSettings creates that folder before writing.
    /// </summary>
    public static string ArduinoCliConfig => Path.Combine(AppdataDirectory, "arduino-cli.yaml");
    public static string SettingsFilePath => Path.Combine(AppdataDirectory, "Settings.xml");

    //File filters
    public static FilePickerFileType AllFiles { get; } = new("All files") { Patterns = new[] { "*" } };
    /// <summary>
    /// Windows shows only .exe files; elsewhere programs usually have no extension, so every file
    /// is offered.
    /// </summary>
    public static FilePickerFileType ExeFile { get; } = new("Executable") { Patterns = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? new[] { "*.exe" } : new[] { "*" } };
    public static FilePickerFileType VhdlFile { get; } = new("VHDL files") { Patterns = new[] { "*.vhd", "*.vhdl" } };
    public static FilePickerFileType VerilogFile { get; } = new("Verilog files") { Patterns = new[] { "*.v", "*.sv" } };
    public static FilePickerFileType QsysFile { get; } = new("QSYS files") { Patterns = new[] { "*.qsys" } };
    public static FilePickerFileType QipFile { get; } = new("QIP files") { Patterns = new[] { "*.qip" } };
    public static FilePickerFileType QuartusFile { get; } = new("Quartus project") { Patterns = new[] { "*.qpf", "*.qsf" } };
    public static FilePickerFileType SopcInfoFile { get; } = new("SOPC info") { Patterns = new[] { "*.sopcinfo" } };
    public static FilePickerFileType VhdpProjFile { get; } = new("VHDP project") { Patterns = new[] { "*.vhdpproj" } };
    public static FilePickerFileType VcdFile { get; } = new("VCD files") { Patterns = new[] { "*.vcd" } };
    public static FilePickerFileType JpgFile { get; } = new("JPG image") { Patterns = new[] { "*.jpg", "*.jpeg" } };

    /// <summary>
    /// Reads the settings file. Returns true when there was none, i.e. on the first start.
    /// With reset the defaults are taken even if a file exists.
    /// </summary>
    public static bool LoadSettings(bool reset)
    {
        // With reset the file is not read at all, and a missing file also falls through to the
        // defaults.
        if (!reset && File.Exists(SettingsFilePath))
        {
            try
            {
                using var stream = File.OpenRead(SettingsFilePath);
                // If Deserialize returns null or another type, the code falls through to the
                // defaults without logging anything.
                if (new XmlSerializer(typeof(Settings)).Deserialize(stream) is Settings loaded)
                {
                    Options = loaded;
                    return false;
                }
            }
            catch (Exception e)
            {
                // A broken file is logged and replaced by defaults in memory only; the file on
                // disk stays as it is until the next SaveSettings.
                Tools.WriteLine("Could not load settings: " + e.Message, ConsoleColor.Red);
            }
        }

        Options = new Settings();
        // After a reset or failed load this returns false while a file still exists, so a corrupt
        // file does not count as a first start; only a missing file gives true.
        return !File.Exists(SettingsFilePath);
    }

    public static void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(AppdataDirectory);
            // LastVersion records which build last wrote the file.
            Options.LastVersion = VersionString;
            // File.Create truncates any existing settings file before the new XML is written into
            // it.
            using var stream = File.Create(SettingsFilePath);
            new XmlSerializer(typeof(Settings)).Serialize(stream, Options);
        }
        catch (Exception e)
        {
            // With output true and notify false, the failure goes to the log and the Output panel
            // but shows no popup.
            Tools.ThrowError("Could not save settings: " + e.Message, e, true, false);
        }
    }
}
