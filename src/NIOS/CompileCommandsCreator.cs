/*
 * Builds one compile database entry per source file and writes them as indented JSON. Each entry
 * is a nios2-elf compiler call with fixed defines, -O0 and -g, the include folders, and -c with
 * the file. The include folders are the BSP folder and its HAL and drivers inc folders, followed
 * by each distinct source folder that is not already listed. Failures are reported through
 * Tools.ThrowError instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MelroFen.Data;

namespace MelroFen.NIOS;

/// <summary>
/// Writes compile_commands.json of a Nios II software folder, so the C/C++ language server sees
/// the sources with the BSP's include folders and defines.
/// </summary>
public static class CompileCommandsCreator
{
    public static void GenerateCompileCommands(string folder, string[] files)
    {
        try
        {
            // The BSP location is relative to folder and comes from settings.bsp, falling back to
            // generated_bsp.
            var bsp = Path.Combine(folder, NiosHelper.GetBspLocation(folder));
            var includes = new List<string> { bsp, Path.Combine(bsp, "HAL", "inc"), Path.Combine(bsp, "drivers", "inc") };
            includes.AddRange(files.Select(x => Path.GetDirectoryName(Path.Combine(folder, x))!).Distinct()
                .Where(x => !includes.Contains(x)));

            // Lower-case property names give the JSON keys directory, file and arguments.
            var entries = files.Select(file => new CompileDataBaseEntry
            {
                directory = folder,
                file = Path.Combine(folder, file),
                arguments = new[] { Path.GetExtension(file) == ".c" ? "nios2-elf-gcc" : "nios2-elf-g++", "-D__hal__", "-DALT_SINGLE_THREADED", "-O0", "-g" }
                    .Concat(includes.Select(x => "-I" + x))
                    .Concat(new[] { "-c", file }).ToArray()
            }).ToArray();

            File.WriteAllText(Path.Combine(folder, "compile_commands.json"),
                JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e)
        {
            Tools.ThrowError("Could not write compile_commands.json: " + e.Message, e);
        }
    }
}
