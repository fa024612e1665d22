using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelroFen.Data;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.LanguageService;

/// <summary>
/// Keeps one language server per language and project (files outside a project share one per
/// language). Servers start when their first file opens and stop when their project closes.
/// </summary>
public static class LanguageServiceManager
{
    private static readonly Dictionary<(string language, string root), GenericLanguageService> Services = new();

    /// <summary>
    /// The language of a file type: its server settings, LSP language id and highlighting name.
    /// </summary>
    public static string? GetLanguage(FileType type) => type switch
    {
        FileType.Vhdl => "VHDL",
        FileType.Verilog => "Verilog",
        FileType.Systemverilog => "SystemVerilog",
        FileType.Cpp or FileType.C or FileType.H or FileType.Hpp => "C++",
        FileType.Ino => "Arduino",
        FileType.Python => "Python",
        _ => null
    };

    public static void AddProject(ProjectRoot root)
    {
        foreach (var language in new[] { "VHDL", "Verilog", "SystemVerilog", "C++", "Python" })
            Get(language, root.FolderPath);
    }

    public static void RemoveProject(ProjectRoot root)
    {
        foreach (var key in Services.Keys.Where(x => x.root == root.FolderPath).ToList())
        {
            _ = Services[key].StopAsync();
            Services.Remove(key);
        }
    }

    /// <summary>
    /// The server for files of this type in this project; without a project, the first server of
    /// the language. Null for a type no server serves.
    /// </summary>
    public static GenericLanguageService? GetLanguageService(FileType type, ProjectRoot? root)
    {
        var language = GetLanguage(type);
        if (language == null) return null;
        if (root == null && Services.FirstOrDefault(x => x.Key.language == language).Value is { } any) return any;
        return Get(language, root?.FolderPath ?? "");
    }

    private static GenericLanguageService Get(string language, string root)
    {
        if (Services.TryGetValue((language, root), out var service)) return service;
        var o = Global.Options;
        var rootPath = root == "" ? null : root;
        service = language switch
        {
            "VHDL" => new GenericLanguageService(language, "vhdl", () => o.VhdlLspPath, () => o.VhdlLspActivated, "", rootPath),
            "Verilog" => new GenericLanguageService(language, "verilog", () => o.VerilogLspPath, () => o.VerilogLspActivated, "", rootPath),
            "SystemVerilog" => new GenericLanguageService(language, "systemverilog", () => o.VerilogLspPath, () => o.VerilogLspActivated, "", rootPath),
            "C++" => new GenericLanguageService(language, "cpp", () => o.CppLspPath, () => o.CppLspActivated,
                o.CppLspNiosMode ? "--query-driver=**/nios2-elf-*" : "", rootPath),
            "Arduino" => new GenericLanguageService(language, "arduino", () => o.ArduinoLsPath, () => o.ArduinoLspActivated,
                $"-cli \"{o.ArduinoCliPath}\" -cli-config \"{Global.ArduinoCliConfig}\" -fqbn {o.SelectedFqbn}", rootPath),
            _ => new GenericLanguageService(language, "python", () => o.PythonLspPath, () => o.PythonLspActivated, "", rootPath)
        };
        Services.Add((language, root), service);
        return service;
    }
}
