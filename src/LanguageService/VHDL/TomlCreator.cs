using System;
using System.IO;
using System.Linq;
using System.Text;
using MelroFen.Data;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.LanguageService.VHDL;

/// <summary>
/// Writes vhdl_ls.toml into a project folder: the VHDL language server reads from it which files
/// make up which library. The project's VHDL files (generated ones included) form "work", the VHDL
/// files of the libraries folder form "libraries".
/// </summary>
public static class TomlCreator
{
    public const string FileName = "vhdl_ls.toml";

    public static void RefreshToml(ProjectRoot root)
    {
        if (!Global.Options.TomlCreator) return;
        try
        {
            var sb = new StringBuilder("[libraries]\n");
            sb.Append("work.files = [\n").Append(FileList(root.FolderPath)).Append("]\n");
            if (Directory.Exists(Global.LibrariesDirectory))
                sb.Append("libraries.files = [\n").Append(FileList(Global.LibrariesDirectory)).Append("]\n");
            Tools.WriteTextFile(Path.Combine(root.FolderPath, FileName), sb.ToString());
            if (LanguageServiceManager.GetLanguageService(FileType.Vhdl, root) is { IsRunning: true } service)
                _ = service.RestartAsync();
        }
        catch (Exception e)
        {
            Tools.ThrowError("Creating " + FileName + " failed: " + e.Message, e);
        }
    }

    private static string FileList(string folder)
    {
        var files = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
            .Where(x => x.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".vhdl", StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x, StringComparer.Ordinal);
        return string.Concat(files.Select(x => "  '" + x.Replace('\\', '/') + "',\n"));
    }
}
