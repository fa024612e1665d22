/*
 * Runs the ModelSim command-line tools (vlib, vmap, vcom, vlog, vsim) as child processes for a
 * project, streams their output to the output dock and turns error messages into error-list
 * entries. SimulateAsync and CompileAsync check that the tools can be found, run the project's
 * VHDL compile step, regenerate the VHDL for a ghdp file, and then call SimulateWithModelsimAsync.
 * That method creates and maps the work library in the Generated folder, compiles the sources and,
 * if asked, starts vsim. Every tool call goes through ExecuteModelsimShellAsync, which gets its
 * start info from GetModelsimProcessStartInfo and hands error lines to ParseModelsimError.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using MelroFen.Analyze;
using MelroFen.Create;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Windows;

namespace MelroFen.Simulator
{
    class ModelsimHelper
    {
        /// <summary>
        /// Runs one ModelSim tool and returns false if stdout reports a nonzero "Errors: " count,
        /// stderr carries any non-blank line, starting or waiting throws, or the registered state
        /// was terminated.
        /// </summary>
        public static async Task<bool> ExecuteModelsimShellAsync(string workingDirectory, string command, string arguments, string status = "Running Modelsim")
        {
            // Both output handlers capture this flag. Once it is set to false, nothing sets it
            // back to true.
            bool sucess = true;
            var processStartInfo = GetModelsimProcessStartInfo(workingDirectory, arguments, command);

            MainDock.Output.WriteLine(processStartInfo.FileName + " " + arguments);

            using var activeProcess = new Process() { StartInfo = processStartInfo };
            ApplicationProcess state;
            // Registering the process as a loading state lets it be shown and terminated, and the
            // Terminated check after exit depends on this.
            state = Active.AddState(status, AppState.Loading, activeProcess);

            activeProcess.OutputDataReceived += (o, i) =>
            {
                if (i.Data != null && i.Data != "")
                {
                    // ModelSim prints a summary line such as "Errors: 2, Warnings: 0", and index 8
                    // is the first digit of the count. "Errors: 0, ..." falls through and is
                    // printed as ordinary output. A count of 10 starts with '1', so it also counts
                    // as a failure.
                    if (i.Data.StartsWith("Errors: ") && i.Data[8] != '0')
                    {
                        sucess = false;
                        MainDock.Output.WriteLine(i.Data, Brushes.Red);
                    }
                    else
                    {
                        MainDock.Output.WriteLine(i.Data);
                        // Finds every "** Error:" marker in the received text. Each message runs
                        // to the next newline or to the end of the text, and the search then
                        // resumes at that newline, so several markers in one chunk each give their
                        // own entry.
                        int next = 0;
                        while (next > -1 && next < i.Data.Length)
                        {
                            next = i.Data.IndexOf("** Error:", next);
                            if (next > -1)
                            {
                                int nextLine = i.Data.IndexOf('\n', next);
                                if (nextLine == -1)
                                {
                                    nextLine = i.Data.Length;
                                }
                                // The slice starts at the marker, so the first ": " that
                                // ParseModelsimError looks for is the one right after "Error".
                                ParseModelsimError(i.Data[next..nextLine], ErrorType.Error);
                                next = nextLine;
                            }
                        }
                    }
                }
            };
            // Any non-blank stderr text counts as a failure, whatever it says.
            activeProcess.ErrorDataReceived += (o, i) =>
            {
                if (!string.IsNullOrWhiteSpace(i.Data))
                {
                    sucess = false;
                    MainDock.Output.WriteLine("[Modelsim Error]: " + i.Data, Brushes.Red);
                    ParseModelsimError(i.Data, ErrorType.Error);
                }
            };

            try
            {
                activeProcess.Start();
                activeProcess.BeginOutputReadLine();
                activeProcess.BeginErrorReadLine();
                // WaitForExit blocks, so it runs on the thread pool. With asynchronous reading
                // begun, the parameterless overload also waits for the redirected streams to end,
                // so the handlers have finished before the flag is read.
                await Task.Run(() => activeProcess.WaitForExit());
            }
            catch (Exception error)
            {
                // A FileName left empty by GetModelsimProcessStartInfo makes Start throw, and the
                // error is reported here instead of being rethrown.
                Tools.ThrowError(error.Message, error);
                sucess = false;
            }

            if (state.Terminated)
            {
                sucess = false;
            }
            // This runs on both the success and the exception path, so the state never stays
            // listed after the call returns.
            Active.RemoveState(state, "Done");

            return sucess;
        }

        internal static void ParseModelsimError(string error, ErrorType type)
        {
            Tools.WriteLine(error, ConsoleColor.White);
            try
            {
                ProjectFile currentFile = null;

                // The file path runs from after the first ": " up to the next '('. If a message has
                // no absolute path there, no error-list entry is made.
                int indexStart = error.IndexOf(": ");
                if (indexStart == -1) return;
                indexStart += 2;
                int indexEnd = error.IndexOf('(', indexStart);
                if (indexEnd == -1) return;
                string file = error[indexStart..indexEnd];
                if (!Path.IsPathRooted(file)) return;
                file = Path.GetFullPath(file);

                indexStart = ++indexEnd;
                // Moves over the digits after '(', for example "12" in "(12)". If there are no
                // digits, TryParse leaves line at 0.
                for (; indexEnd < error.Length && char.IsDigit(error[indexEnd]); indexEnd++) ;
                int.TryParse(error[indexStart..indexEnd], out int line);
                // The absolute path must match a project entry that is a ProjectFile. Otherwise
                // the message is only logged and no entry is made.
                currentFile = MainDock.ProjectFiles.Search(file, true) as ProjectFile;
                if (currentFile == null)
                {
                    Tools.WriteLine("Parse Error: File " + file + " not found!", ConsoleColor.White);
                    return;
                }
                string name = Path.GetFileNameWithoutExtension(file);
                IAnalyzable analyzable = null;
                // Looks for the non-ghdp analyzable file whose first section produced this file
                // name. A section id of 3 is compared against the project file name, and a section
                // id of 8 against the section's instance name. The first match ends the loop.
                for (int i = 0; i < currentFile.Root.AnalyzableFiles.Count && analyzable == null; i++)
                {
                    if (currentFile.Root.AnalyzableFiles[i] is ProjectFileGhdp) continue;
                    if (currentFile.Root.AnalyzableFiles[i].SectionList.Count > 0)
                    {
                        if (currentFile.Root.AnalyzableFiles[i].SectionList[0].SectionId == 3 &&
                                name == Path.GetFileNameWithoutExtension(currentFile.Root.ProjectFilePath))
                        {
                            analyzable = currentFile.Root.AnalyzableFiles[i];
                        }
                        else if (currentFile.Root.AnalyzableFiles[i].SectionList[0].SectionId == 8 &&
                            name == currentFile.Root.AnalyzableFiles[i].SectionList[0].InstanceName)
                        {
                            analyzable = currentFile.Root.AnalyzableFiles[i];
                        }
                    }
                }
                // Only for vhdp sources is the line in the generated file mapped back to an index
                // in the source text. If the line finder says another analyzable holds that index,
                // that file is analyzed instead, so LineFromIndex counts lines in the right text.
                // If either step fails, the entry stays on the generated file and line.
                if (analyzable is ProjectFileVhdp)
                {
                    Analyze.Analyze analyzer = new(analyzable as ProjectFileHdp);
                    analyzer.ReadFile(File.ReadAllText((analyzable as ProjectFileVhdp).FullPath));
                    string code = File.ReadAllText(currentFile.FullPath);
                    var res = new VhdpLineFinder().GetVhdpFileIndex(analyzer.WholeText, code, line, -1, analyzable as ProjectFileVhdp, CompileHelper.Creator);
                    int index = res.Result;
                    if (index > -1)
                    {
                        // Analyze to get new error line
                        if (res.Analyzable != analyzable)
                        {
                            analyzer = new(res.Analyzable as ProjectFileHdp);
                            analyzer.ReadFile(File.ReadAllText((res.Analyzable as ProjectFileVhdp).FullPath));
                        }
                        int newLine = analyzer.LineFromIndex(index, analyzer.WholeText, true);
                        if (newLine > -1)
                        {
                            currentFile = res.Analyzable as ProjectFile;
                            line = newLine;
                        }
                    }
                }
                // Starts searching just past the ')' after the line number. In "(12): near x" this
                // finds the colon, and skipping ": " leaves "near x" as the message.
                indexEnd = error.IndexOf(':', indexEnd + 1);
                if (indexEnd > -1)
                {
                    indexEnd += 2;
                    error = error[indexEnd..];
                }

                // This can be called from process output threads, so the error list is changed on
                // the UI thread. The call is not awaited, so the entry may appear after this
                // method has returned.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ErrorListItemModel item = new(error, type, ErrorSource.Simulator, currentFile, line);
                    MainDock.ErrorList.Add(item);
                });
            }
            catch (Exception error2)
            {
                // Parse failures are reported and swallowed, so one odd message does not stop the
                // output handler that called this.
                Tools.ThrowError("Parsing modelsim shell error failed: " + error2.Message, error2);
            }
        }

        /// <summary>
        /// Redirects both streams and hides the console window, as ExecuteModelsimShellAsync needs
        /// for reading output line by line. A tool that cannot be resolved leaves FileName empty.
        /// </summary>
        public static ProcessStartInfo GetModelsimProcessStartInfo(string workingDirectory, string arguments, string command)
        {
            var processStartInfo = new ProcessStartInfo
            {
                Arguments = arguments ?? string.Empty,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                FileName = Tools.GetModelSimTool(Global.Options.ModelsimPath, command) ?? string.Empty
            };
            return processStartInfo;
        }

        /// <summary>
        /// Returns true only if library setup, every compile and vsim all succeed. With openWindow
        /// false, vsim is never run, so the result is false even after a clean compile.
        /// </summary>
        public static async Task<bool> SimulateWithModelsimAsync(ProjectRoot root, string compName, bool oldType = false, bool openWindow = true)
        {
            // The Generated folder is the working directory for every tool call, so the work
            // library and its mapping live there.
            ProjectFolder generatedFolder = root.AddFolder("Generated", false);
            string folder = generatedFolder.FolderPath;
            try
            {
                MainDock.ErrorList.Clear(root, ErrorSource.Simulator);
                bool initProject = await ExecuteModelsimShellAsync(folder, "vlib", "work", "Modelsim create new Project");
                // The &= still runs vmap when vlib failed, but the failure is kept in the result.
                initProject &= await ExecuteModelsimShellAsync(folder, "vmap", "work work", "Modelsim create new Project");
                if (oldType)
                {
                    var files = AddFiles(root);
                    bool[] compiled = new bool[files.Count];
                    // The legacy path has no dependency order, so it makes as many passes as there
                    // are files. Each pass starts one file later and retries only files that have
                    // not yet compiled. For example, if A depends on C among A, B, C, A fails in
                    // pass 0 after C compiles, then compiles in pass 1. A file that keeps failing
                    // is tried once per pass, and its errors are added each time.
                    for (int start = 0; start < files.Count; start++)
                    {
                        for (int offset = 0; offset < files.Count; offset++)
                        {
                            int i = (start + offset) % files.Count;
                            if (!compiled[i])
                            {
                                if (files[i].Type == FileType.Vhdl)
                                {
                                    compiled[i] = await ExecuteModelsimShellAsync(folder, "vcom", "-work work -check_synthesis \"" + files[i].FullPath + "\"", "Modelsim Analyze File");
                                }
                                else if (files[i].Type == FileType.Verilog)
                                {
                                    compiled[i] = await ExecuteModelsimShellAsync(folder, "vlog", "-work work \"" + files[i].FullPath + "\"", "Modelsim Analyze File");
                                }
                                else if (files[i].Type == FileType.Systemverilog)
                                {
                                    compiled[i] = await ExecuteModelsimShellAsync(folder, "vlog", "-work work -sv \"" + files[i].FullPath + "\"", "Modelsim Analyze File");
                                }
                            }
                        }
                    }
                    bool simulated = false;
                    // vsim runs only when every collected file compiled.
                    if (!compiled.Contains(false))
                    {
                        // Simulate
                        simulated = await ExecuteModelsimShellAsync(folder, "vsim", "work." + compName, "Modelsim Simulate");
                    }
                    return initProject && !compiled.Contains(false) && simulated;
                }
                else
                {
                    bool compilerSuccess = true;
                    // Compiles the files in the order from SimulationOrderAnalyzer. After the
                    // first failure, both the ternary and the && forms skip the tool calls for
                    // every later file.
                    var simOrder = new SimulationOrderAnalyzer().GetSimulationOrder(root, compName);
                    foreach (var file in simOrder)
                    {
                        bool addParent = false;
                        string fileName = file.FullPath;
                        // A vhdp file is compiled through the generated .vhd named after its first
                        // section's instance name. If there is no such file, no branch below
                        // matches, and the vhdp entry is skipped.
                        if (file.Type == FileType.Vhdp)
                        {
                            var items = generatedFolder.Items.Where(x => x.Type == FileType.Vhdl && x.FileName == file.SectionList[0].InstanceName + ".vhd").ToList();
                            if (items.Count > 0)
                            {
                                fileName = items[0].FullPath;
                                addParent = true;
                            }
                        }
                        if (file.Type == FileType.Ghdp)
                        {
                            // A ghdp file maps to a generated .vhd with the ghdp file's own base
                            // name. Without one, the ghdp entry is skipped like a vhdp entry.
                            var items = generatedFolder.Items.Where(x => x.Type == FileType.Vhdl && x.FileName == Path.GetFileNameWithoutExtension(fileName) + ".vhd").ToList();
                            if (items.Count > 0)
                            {
                                fileName = items[0].FullPath;
                                addParent = true;
                            }
                        }
                        if (file.Type == FileType.Vhdl || addParent)
                        {
                            compilerSuccess = compilerSuccess ? await ExecuteModelsimShellAsync(folder, "vcom", "-work work -check_synthesis \"" + fileName + "\"", "Modelsim Analyze File") : false;
                        }
                        else if (file.Type == FileType.Verilog)
                        {
                            compilerSuccess = compilerSuccess && await ExecuteModelsimShellAsync(folder, "vlog", "-work work \"" + fileName + "\"", "Modelsim Analyze File");
                        }
                        else if (file.Type == FileType.Systemverilog)
                        {
                            compilerSuccess = compilerSuccess && await ExecuteModelsimShellAsync(folder, "vlog", "-work work -sv \"" + fileName + "\"", "Modelsim Analyze File");
                        }
                    }
                    var simSuccess = false;
                    if (compilerSuccess && openWindow)
                    {
                        // Simulate
                        simSuccess = await ExecuteModelsimShellAsync(folder, "vsim", "work." + compName, "Modelsim Simulate");
                    }

                    return initProject && compilerSuccess && simSuccess;
                }
            }
            catch (Exception error)
            {
                // Any exception during setup or compilation is reported and ends the run with
                // false.
                Tools.ThrowError("Modelsim Simulation failed: " + error, error, true, true);
                return false;
            }
        }

        /// <summary>
        /// Starts a full simulation whose top unit is the instance name of the file's first
        /// section, passed to vsim as work.&lt;name&gt;. The result of SimulateWithModelsimAsync is
        /// not used.
        /// </summary>
        public static async Task SimulateAsync(IAnalyzable simulatingFile)
        {
            Tools.WriteLine("Modelsim Simulate", ConsoleColor.White);
            Global.Factory.ShowDockable(MainDock.Output);
            // Stops after the warning dialog if vlib cannot be resolved, so no tool call is
            // attempted.
            if (!await CheckDependencysAsync()) return;
            await CompileHelper.CompileVhdlAsync(simulatingFile.Root, false);

            if (simulatingFile is ProjectFileGhdp ghdpFile)
            {
                // Initalize ghdl file
                string ghdlFile = Path.Combine(ghdpFile.Root.ProjectPath, "Generated", Path.GetFileNameWithoutExtension(ghdpFile.Header) + ".vhd");
                Analyze.Analyze analyzer = new(ghdpFile);
                analyzer.ReadFile(await File.ReadAllTextAsync(ghdpFile.FullPath));
                var sectionList = analyzer.GetSectionList(true);
                ghdpFile.SectionList = sectionList;
                string ghdl = SimulatorViewModel.SCreateDoc(sectionList, ghdlFile, ghdpFile.Root, ghdpFile);
                await Tools.WriteTextFileAsync(ghdlFile, ghdl);
                ghdpFile.Root.AddFile(Path.Combine("Generated", Path.GetFileName(ghdlFile)), false).LastSaveTime = DateTime.Now;
            }
            // At least one section is required because its InstanceName names the top unit.
            if (simulatingFile.SectionList.Count == 0 || !simulatingFile.IsValid())
            {
                Tools.ThrowError("Can't analyze this file!");
                return;
            }
            bool c = await SimulateWithModelsimAsync(simulatingFile.Root, simulatingFile.SectionList[0].InstanceName);
        }

        /// <summary>
        /// Follows the same steps as SimulateAsync but passes openWindow false, so the sources are
        /// only compiled and vsim is not started.
        /// </summary>
        public static async Task CompileAsync(IAnalyzable simulatingFile)
        {
            Tools.WriteLine("Modelsim Simulate", ConsoleColor.White);
            Global.Factory.ShowDockable(MainDock.Output);
            if (!await CheckDependencysAsync()) return;
            await CompileHelper.CompileVhdlAsync(simulatingFile.Root, false);

            if (simulatingFile is ProjectFileGhdp ghdpFile)
            {
                // Initalize ghdl file
                string ghdlFile = Path.Combine(ghdpFile.Root.ProjectPath, "Generated", Path.GetFileNameWithoutExtension(ghdpFile.Header) + ".vhd");
                Analyze.Analyze analyzer = new(ghdpFile);
                analyzer.ReadFile(await File.ReadAllTextAsync(ghdpFile.FullPath));
                var sectionList = analyzer.GetSectionList(true);
                ghdpFile.SectionList = sectionList;
                string ghdl = SimulatorViewModel.SCreateDoc(sectionList, ghdlFile, ghdpFile.Root, ghdpFile);
                await Tools.WriteTextFileAsync(ghdlFile, ghdl);
                ghdpFile.Root.AddFile(Path.Combine("Generated", Path.GetFileName(ghdlFile)), false).LastSaveTime = DateTime.Now;
            }
            if (simulatingFile.SectionList.Count == 0 || !simulatingFile.IsValid())
            {
                Tools.ThrowError("Can't analyze this file!");
                return;
            }
            bool c = await SimulateWithModelsimAsync(simulatingFile.Root, simulatingFile.SectionList[0].InstanceName, false, false);
        }

        /// <summary>
        /// Uses vlib as the probe for whether ModelSim can be found under the configured path. If
        /// it cannot, a modal warning is shown on the main window and false is returned.
        /// </summary>
        public static async Task<bool> CheckDependencysAsync()
        {
            if (Tools.GetModelSimTool(Global.Options.ModelsimPath, "vlib") == null)
            {
                MessageBoxWindow messageBox = new("Warning", "Modelsim not detected", MessageBoxMode.OnlyOk, MessageBoxIcon.Warning);
                await messageBox.ShowDialog(App.MainWindow);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects VHDL, Verilog and SystemVerilog entries depth-first in folder order, going into
        /// subfolders recursively. A null folder gives an empty list.
        /// </summary>
        public static List<ProjectEntry> AddFiles(ProjectFolder folder)
        {
            var output = new List<ProjectEntry>();
            if (folder != null)
            {
                foreach (var item in folder.Items)
                {
                    if (item.Type == FileType.Folder)
                    {
                        output.AddRange(AddFiles(item as ProjectFolder));
                    }
                    if (item.Type == FileType.Vhdl || item.Type == FileType.Verilog || item.Type == FileType.Systemverilog)
                    {
                        output.Add(item);
                    }
                }
            }
            return output;
        }
    }
}
