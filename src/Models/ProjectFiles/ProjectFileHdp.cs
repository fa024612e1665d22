/*
 * Analyzes a project source file and assembles the signal lists drawn from it and from the other
 * files in the project. AnalyzeAsync takes the text from the open editor or from disk, runs the
 * analyzer on a background task against the contexts of every other analyzable file, and publishes
 * the diagnostics together with CheckErrors. GetSignalList merges three sources: the variables of
 * one process, the section-4 collections from every VHDP file in the root, and this file's own
 * collections. AddFunctionVariables and the recursive GetFunctionCollection share
 * _addVariableCounter, which AddFunctionVariables resets before each lookup.
 */
using System.Threading.Tasks;
using MelroFen.Analyze;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using static MelroFen.Analyze.AnalyzerTools;
using MelroFen.Create.Sections;
using MelroFen.Dock;
using System.Collections.ObjectModel;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Analyzer;
using Avalonia.Media;
using System.Text;
using MelroFen.ViewModels.DockViews;
using MelroFen.Models;
using Attribute = MelroFen.Analyze.Attribute;

namespace MelroFen.Models.ProjectFiles;

[Serializable]
public abstract class ProjectFileHdp(string file, ProjectFolder? top) : ProjectFile(file, top), IAnalyzable
    {
        public List<Section> SectionList { get; set; } = [];

        /// <summary>
        /// Starts as Empty, so a non-Structure analysis that runs before any Structure pass
        /// re-analyzes an empty context rather than a null one.
        /// </summary>
        private AnalyzerContext _analyzerContext = AnalyzerContext.Empty;

        public List<SignalCollection> Attributes { get; set; } = [];
        /// <summary>
        /// Counts nested function lookups for a single AddFunctionVariables call;
        /// GetFunctionCollection stops resolving once it reaches 100.
        /// </summary>
        private int _addVariableCounter;

        private ObservableCollection<SectionModel> _sections = [];

        public ObservableCollection<SectionModel> Sections
        {
            get => _sections;
            set => this.RaiseAndSetIfChanged(ref _sections, value);
        }

        /// <summary>
        /// Findings of the VHDP checks, published together with the segment analysis.
        /// </summary>
        public List<ErrorListItemModel> CheckErrors { get; set; } = [];

        public AnalyzerContext AnalyzerContext
        {
            get => _analyzerContext;
            set => this.RaiseAndSetIfChanged(ref _analyzerContext, value);
        }

        public virtual async Task AnalyzeAsync(AnalyzerMode mode)
        {

            if (LoadingFailed)
                return;

            try
            {
                if (Global.Options.ShowAnalyzerOutput)
                    MainDock.Output.WriteLine($"Analyzing {Header} Mode: {mode.ToString()}", Brushes.Gray);

                // Using the open editor's buffer means unsaved edits are analyzed; the file is
                // read as UTF-8 only when no document is open or its text is null.
                var text = (MainDock.OpenDocuments.ContainsKey(this) ? MainDock.OpenDocuments[this].CurrentDocument.Text : null) ?? await File.ReadAllTextAsync(FullPath, Encoding.UTF8);
                // Tabs become four spaces before analysis, so the diagnostic columns refer to the
                // expanded text rather than the raw file.
                text = text.Replace("\t", "    ");

                var pC = new ProjectContext { Name = Root.Header };
                // This file's own previous context is left out, so the project context holds only
                // the other files' contexts.
                pC.Files.AddRange(Root.AnalyzableFiles.Where(aF => aF != this).Select(x => x.AnalyzerContext));

                var stopWatch = new Stopwatch();
                stopWatch.Start();
                // With the Structure flag the text is parsed from scratch; otherwise the existing
                // context is analyzed again, and the text read above is not used.
                AnalyzerContext = mode.HasFlag(AnalyzerMode.Structure)
                    ? await Task.Run(() =>Analyzer.Analyzer.Analyze(FullPath, text, mode, pC))
                    : await Task.Run(() => Analyzer.Analyzer.Analyze(AnalyzerContext, mode, pC));
                    
                stopWatch.Stop();
                if (Global.Options.ShowAnalyzerOutput)
                    MainDock.Output.WriteLine($"Analyzing {Header} finished after " +  stopWatch.ElapsedMilliseconds + "ms", Brushes.Gray);

                if (!IsValid())
                    return;

                // This matches exact values, not flags: a combined mode such as Structure plus
                // another flag falls through and publishes errors.
                if (mode is AnalyzerMode.Structure or AnalyzerMode.Indexing)
                    return;

                var list = AnalyzerContext.Diagnostics.Select(x => new ErrorListItemModel(x.Message, x.Level,
                    ErrorSource.Vhdpls, this,
                    (int)x.StartLine + 1,
                    (int)x.StartCol + 1,
                    (int)x.EndLine + 1,
                    (int)x.EndCol + 1)).Concat(CheckErrors);
                
                MainDock.ErrorList.RefreshErrors(list.ToList(), ErrorSource.Vhdpls, this);
            }
            catch (Exception ex)
            {
                // Exceptions are reported through Tools.ThrowError instead of propagating to the
                // awaiting caller.
                Tools.ThrowError(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns a copy of the attribute collection whose Id equals processId, or null if no
        /// collection matches; with searchVariables, it also appends variables from the collections
        /// named in that collection's Functions list.
        /// </summary>
        public SignalCollection? AddFunctionVariables(int processId, bool searchVariables)
        {
            _addVariableCounter = 0;
            List<SignalCollection> signalCollections = [];
            for (int i = Attributes.Count - 1; i >= 0; i--)
            {
                signalCollections.Add(new SignalCollection(Attributes.ElementAt(i)));
            }

            // Filling the list backwards and then reversing it leaves the copies in the original
            // Attributes order.
            signalCollections.Reverse();

            for (int i = 0; i < signalCollections.Count; i++)
            {
                if (signalCollections.ElementAt(i).Id == processId)
                {
                    SignalCollection fl = new(signalCollections.ElementAt(i));
                    if (searchVariables)
                    {
                        for (int j = 0; j < fl.Functions.Count; j++)
                        {
                            SignalCollection? additionalCollection = GetFunctionCollection(Root.VhdpFiles, fl.Functions.ElementAt(j));
                            if (additionalCollection is not null)
                                foreach (var variable in additionalCollection.AdditionalList)
                                    if (variable.Prefix != 1)
                                        fl.SignalList.Add(variable);
                        }
                    }
                    return fl;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans the files in order and returns the first collection whose InstanceName equals name
        /// exactly (case-sensitive); before returning, it adds the AdditionalList of every function
        /// that collection calls, resolved recursively.
        /// </summary>
        private SignalCollection? GetFunctionCollection(List<ProjectFileVhdp> mySignalCollections, string name)
        {
            //Circular dependincies might lead to stack overflow
            if (_addVariableCounter < 100)
            {
                // The counter is shared across all branches and never reset here, so once 100
                // nested lookups have run, every later lookup returns null, including lookups for
                // siblings.
                for (int i = 0; i < mySignalCollections.Count; i++)
                {
                    for (int j = 0; j < mySignalCollections.ElementAt(i).Attributes.Count; j++)
                    {
                        if (mySignalCollections.ElementAt(i).Attributes.ElementAt(j).InstanceName == name)
                        {
                            SignalCollection btmp = new(mySignalCollections.ElementAt(i).Attributes.ElementAt(j));
                            for (int k = 0; k < btmp.Functions.Count; k++)
                            {
                                _addVariableCounter++;
                                SignalCollection? additionalCollection = GetFunctionCollection(mySignalCollections, btmp.Functions.ElementAt(k));
                                if (additionalCollection is not null)
                                    btmp.SignalList.AddRange(additionalCollection.AdditionalList);
                            }

                            return btmp;
                        }
                    }
                }
            }

            return null;

        }

        /// <summary>
        /// The resulting list holds, in order: process variables, section-4 signals from all VHDP
        /// files, then this file's own signals; without a root, an empty default collection is
        /// returned.
        /// </summary>
        public SignalCollection GetSignalList(int processId)
        {
            SignalCollection sigList = new();

            if (!HasRoot)
                return sigList;
            sigList = new SignalCollection(0, 0, "", [], [], 0, 0);

            if (processId > -1)
            {
                SignalCollection? functionVariables = AddFunctionVariables(processId, true);
                if (functionVariables != null && functionVariables.SignalList != null)
                {
                    // Iterating backwards and then reversing keeps the source order; each signal
                    // is copied and attributed to this file.
                    for (int i = functionVariables.SignalList.Count - 1; i >= 0; i--)
                    {
                        sigList.SignalList.Add(new Attribute(functionVariables.SignalList.ElementAt(i)));
                        sigList.SignalList.Last().File = this;
                    }
                }

                // Only the process variables are in the list at this point, so this reverse
                // affects just them.
                sigList.SignalList.Reverse();
            }

            if (sigList.SignalList is not null)
            {
                List<string> parameterList = [];
                bool hasParameter = false;
                foreach (var s in SectionList)
                {
                    // If any section-30 section exists, only those section-4 collections whose
                    // InstanceName appears in its parameter words are included; if none exists,
                    // every section-4 collection is included.
                    if (s.SectionId == 30)
                    {
                        hasParameter = true;
                        parameterList.AddRange(CreateWordList(s.Parameter, false));
                    }
                }

                foreach (ProjectFileVhdp vFile in Root.VhdpFiles)
                {
                    foreach (SignalCollection signalCollection in vFile.Attributes)
                    {
                        if (signalCollection.SectionId == 4)
                        {
                            if (hasParameter && !parameterList.Contains(signalCollection.InstanceName))
                                continue;
                            foreach (Attribute signal in signalCollection.SignalList)
                            {
                                sigList.SignalList.Add(new Attribute(signal));
                                // Copied signals are attributed to the file they came from, not to
                                // the requesting file.
                                sigList.SignalList.Last().File = vFile;
                            }
                        }
                    }
                }

                for (int i = 0; i < Attributes.Count; i++)
                {
                    if (Attributes.ElementAt(i).SectionId is 5 or 8 or 3 or 7)
                    {
                        foreach (Attribute signal in Attributes.ElementAt(i).SignalList)
                        {
                            sigList.SignalList.Add(new Attribute(signal));
                            sigList.SignalList.Last().File = this;
                        }
                    }

                    // A section-7 collection contributes both its SignalList (above) and its
                    // AdditionalList, in that order.
                    if (Attributes.ElementAt(i).SectionId == 7)
                    {
                        foreach (Attribute signal in Attributes.ElementAt(i).AdditionalList)
                        {
                            sigList.SignalList.Add(new Attribute(signal));
                            sigList.SignalList.Last().File = this;
                        }
                    }
                }
            }

            return sigList;
        }

    }
