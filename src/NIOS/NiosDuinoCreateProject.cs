/*
 * Sets up the software folder Software/<name> for a NIOS hardware project. The NiosDuino path
 * copies a template tree, renaming "NIOSDuino" to the given name in file names, folder names and
 * file contents, then fills in settings.bsp and generates the BSP from it. The plain NIOS path
 * copies a hello-world source, then creates the BSP and makefile through NiosHelper. Both paths
 * add the new folder to the project tree, store it as the software start path, save the project,
 * open the main file in a tab and restart the C++ language service if it is enabled.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.LanguageService;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.NIOS
{
    /// <summary>
    /// Mirrors one entry of a compile_commands.json database: the working directory, the compiler
    /// argument list and the source file.
    /// </summary>
    class CompileDataBaseEntry
    {
        public string directory { get; set; }
        public string[] arguments { get; set; }
        public string file { get; set; }
    }

    class NiosDuinoCreateProject
    {
        /// <summary>
        /// Disk paths come from MainDock.ProjectFiles.ActiveProject, while tree nodes are added to
        /// root. Errors from either branch are caught below and passed on as a message.
        /// </summary>
        public async Task CreateAsync(ProjectRoot root, string name, string sopcPath, bool includeNiosDuino)
        {
            try
            {
                if (includeNiosDuino) //For NiosDuino
                {
                    //Copy Files
                    string folderPath = Path.Combine(MainDock.ProjectFiles.ActiveProject.FolderPath, "Software");
                    // The template tree is read from the application's install directory.
                    var sourceDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "NIOS", "ProjectNiosDuino");

                    // Files already present at the destination are left unchanged.
                    CopyFolder(sourceDir, folderPath, name, "NIOSDuino");

                    //Add Folders
                    ProjectFolder newSoftwareFolder = root.AddFolder(Path.Combine("Software", name));
                    // This file exists only because of the copy above: with name "Blink", the
                    // template NIOSDuino.cpp was written as Blink.cpp.
                    ProjectFile newFile = newSoftwareFolder.AddFile(name + ".cpp");
                    // The copied arduino subtree is imported into the project tree in one call,
                    // instead of adding each file by hand.
                    MainDock.ProjectFiles.ImportFolderRecursive(Path.Combine(newSoftwareFolder.FolderPath, "arduino"), newSoftwareFolder.AddFolder("arduino"));

                    //Generate Compilecommands.json
                    folderPath = newSoftwareFolder.FolderPath;
                    CompileCommandsCreator.GenerateCompileCommands(folderPath, new[] { name + ".cpp" });

                    string settings_bsp = File.ReadAllText(Path.Combine(folderPath, "settings.bsp"));
                    settings_bsp = settings_bsp.Replace("[path]", "generated_bsp");
                    // The .sopcinfo path is written relative to Software/name.
                    settings_bsp = settings_bsp.Replace("[sopcPath]", Path.GetRelativePath(folderPath, sopcPath).Replace('\\', '/'));
                    // With the project at P, the .sopcinfo at P/soc.sopcinfo and name Blink, the
                    // placeholder becomes ../../soc.sopcinfo.
                    File.WriteAllText(Path.Combine(folderPath, "settings.bsp"), settings_bsp);

                    root.Properties.SoftwareStartPath = Path.Combine("Software", name);
                    await root.SaveProjectAsync();

                    MainDock.ProjectFiles.ExpandToRoot(newFile);
                    // The tab opens without being awaited, so BSP generation can start while it
                    // loads.
                    _ = MainDock.AddTabAsync(newFile);
                    Global.Factory.ShowDockable(MainDock.Output);

                    // This must run after settings.bsp is rewritten, because it reads the
                    // filled-in placeholders.
                    await NiosHelper.GenerateBspAsync(folderPath);

                    if (Global.Options.CppLspActivated)
                    {
                        var value = LanguageServiceManager.GetLanguageService(FileType.Cpp, null);
                        // With no C++ service there is nothing to restart, so the method ends
                        // quietly.
                        if (value == null) return;
                        _ = value.RestartAsync();
                    }
                }
                else //For NIOS
                {
                    //Add Folders
                    var pathSoftware = Path.Combine("Software", name);
                    string folderPath = Path.Combine(MainDock.ProjectFiles.ActiveProject.FolderPath, pathSoftware);
                    string bspPathRelative = "generated_bsp";
                    string mainFileDest = Path.Combine(folderPath, name + ".cpp");

                    ProjectFolder newSoftwareFolder = root.AddFolder(pathSoftware);

                    // File.Copy does not overwrite, so an existing <name>.cpp throws an
                    // IOException, which the catch below reports.
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Default", "NIOS_HelloWorld.cpp"), mainFileDest);
                    ProjectFile newFile = newSoftwareFolder.AddFile(name + ".cpp");


                    MainDock.ProjectFiles.ExpandToRoot(newFile);
                    root.Properties.SoftwareStartPath = pathSoftware;
                    await root.SaveProjectAsync();
                    await MainDock.AddTabAsync(newFile);
                    Global.Factory.ShowDockable(MainDock.Output);

                    //Find Files
                    var files = NiosHelper.GetSoftwareFiles(newSoftwareFolder, "");

                    // The makefile depends on the BSP, so a false result from either step ends the
                    // method before compile commands are written.
                    if (!await NiosHelper.CreateBspAsync(folderPath, bspPathRelative, sopcPath)) return;
                    if (!await NiosHelper.GenerateMakeFileAsync(folderPath, bspPathRelative, files)) return;

                    //Generate Compilecommands.json
                    CompileCommandsCreator.GenerateCompileCommands(folderPath, files);

                    if (Global.Options.CppLspActivated)
                    {
                        var value = LanguageServiceManager.GetLanguageService(FileType.Cpp, null);
                        if (value == null) return;
                        _ = value.RestartAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                Tools.ThrowError(ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies the tree recursively, renaming names and text only when replaceName is not empty.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destFolder, string replaceName, string defaultName)
        {
            if (!Directory.Exists(destFolder)) Directory.CreateDirectory(destFolder);

            var files = Directory.GetFiles(sourceFolder);
            foreach (var file in files)
            {
                string name = Path.GetFileName(file);
                // For example, replaceName "Blink" with defaultName "NIOSDuino" turns
                // NIOSDuino_main.h into Blink_main.h.
                if (replaceName != "") name = name.Replace(defaultName, replaceName);
                string dest = Path.Combine(destFolder, name);

                string content = File.ReadAllText(file);
                if (replaceName != "")
                {
                    // Files that already exist keep their current content.
                    if (!File.Exists(dest))
                        File.WriteAllText(dest, content.Replace(defaultName, replaceName));
                }
                else
                {
                    if (!File.Exists(dest))
                        File.WriteAllText(dest, content);
                }
            }

            var folders = Directory.GetDirectories(sourceFolder);
            foreach (var folder in folders)
            {
                string name = Path.GetFileName(folder);
                if (replaceName != "") name = name.Replace(defaultName, replaceName);
                string dest = Path.Combine(destFolder, name);
                // Recursion ends at folders that have no subfolders.
                CopyFolder(folder, dest, replaceName, defaultName);
            }
        }
    }
}
