/*
 * Tracks which analyzable file provides each component name and which files wait on names nobody
 * provides yet, so a file can be analyzed again once a name it lacks appears. RefreshComponents
 * replaces one file's entries under _syncLock and, in AutomaticMode, at once starts a quick
 * analysis of the files waiting on a name it provides; AnalyzeMissingAsync does the same on demand
 * and awaits the results.
 */
using Avalonia.Collections;
using MelroFen.Analyzer;
using MelroFen.Models.ProjectFiles;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelroFen.Analyze;
using MelroFen.Create.Sections;

namespace MelroFen.Analyze
{
    public class AnalyzerTrigger
    {
        /// <summary>
        /// Name to providing file; the first file registered for a name keeps it until
        /// ClearComponents removes that file.
        /// </summary>
        private readonly Dictionary<string, IAnalyzable> _components = new();
        /// <summary>
        /// Unresolved name to the files that reported it missing; an entry is dropped once its
        /// owner list empties.
        /// </summary>
        private readonly Dictionary<string, Component> _missingComponents = new();
        private readonly object _syncLock = new();
        public bool AutomaticMode { get; set; } = true;

        private void AddComponent(IAnalyzable file, string componentName)
        {
            if (!_components.ContainsKey(componentName))
            {
                _components.Add(componentName, file);
            }

            if (AutomaticMode && _missingComponents.ContainsKey(componentName))
            {
                foreach (var missingFile in _missingComponents[componentName].Owner)
                {
                    // Started while RefreshComponents still holds _syncLock and not awaited, so
                    // this returns at once.
                    missingFile.AnalyzeAsync(AnalyzerMode.Quick);
                }
            }
        }

        public void RefreshComponents(IAnalyzable file, List<string> missing)
        {
            lock (_syncLock)
            {
                // Clearing first drops a file from both dictionaries for names it no longer
                // provides or misses.
                ClearComponents(file);

                if (file.SectionList.Count > 0)
                {
                    if (file.SectionList[0].SectionId == 8)
                    {
                        AddComponent(file, file.SectionList[0].InstanceName);
                    }
                    else if (file.SectionList[0].SectionId == 3)
                    {
                        // A SectionId 3 first section registers the file under its Header without
                        // folder or extension, so "src/Top.vhdp" becomes Top.
                        if (file is ProjectFile projectFile)
                        {
                            AddComponent(file, System.IO.Path.GetFileNameWithoutExtension(projectFile.Header));
                        }
                    }
                }

                foreach (var miss in missing)
                {
                    if (!_missingComponents.ContainsKey(miss))
                    {
                        _missingComponents.Add(miss, new Component());
                    }

                    var component = _missingComponents[miss];
                    if (!component.Owner.Contains(file))
                    {
                        component.Owner.Add(file);
                    }
                }
            }
        }

        /// <summary>
        /// Takes no lock itself; RefreshComponents calls it inside _syncLock. Indices step back
        /// after each removal because the ElementAt positions of later entries shift down by one.
        /// </summary>
        public void ClearComponents(IAnalyzable file)
        {
            for (int i = 0; i < _components.Count; i++)
            {
                if (_components.ElementAt(i).Value == file)
                {
                    _components.Remove(_components.ElementAt(i).Key);
                    i--;
                }
            }

            for (int i = 0; i < _missingComponents.Count; i++)
            {
                for (int j = 0; j < _missingComponents.ElementAt(i).Value.Owner.Count; j++)
                {
                    if (_missingComponents.ElementAt(i).Value.Owner[j] == file)
                    {
                        _missingComponents.ElementAt(i).Value.Owner.Remove(file);
                        j--;
                        if (_missingComponents.ElementAt(i).Value.Owner.Count == 0)
                        {
                            _missingComponents.Remove(_missingComponents.ElementAt(i).Key);
                            i--;
                            // break leaves the owner loop because that entry is gone, and i--
                            // makes the outer loop revisit the same position.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts re-analysis once for every file waiting on a name that is now provided, and
        /// awaits all of them. It reads the dictionaries while holding _syncLock.
        /// </summary>
        public async Task AnalyzeMissingAsync(AnalyzerMode mode = AnalyzerMode.Quick)
        {
            List<IAnalyzable> missingFiles = new List<IAnalyzable>();
            lock (_syncLock)
            foreach (var component in _components)
            {
                if (_missingComponents.ContainsKey(component.Key))
                {
                    foreach (var missingFile in _missingComponents[component.Key].Owner)
                    {
                        if (!missingFiles.Contains(missingFile))
                        {
                            missingFiles.Add(missingFile);
                        }
                    }
                }
            }

            await Task.WhenAll(missingFiles.Select(x => x.AnalyzeAsync(mode)));
        }
    }

    /// <summary>
    /// Files waiting on one missing name, each listed once.
    /// </summary>
    internal class Component
    {
        public List<IAnalyzable> Owner { get; init; } = new List<IAnalyzable>();
    }
}
