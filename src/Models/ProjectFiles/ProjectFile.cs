/*
 * Extends a project tree entry with analyzer diagnostics, a component name and a version counter.
 * A file is either placed under a folder or opened on its own by absolute path.
 */
using System;
using System.IO;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using MelroFen.Analyze;
using MelroFen.Analyzer;
using MelroFen.Analyzer.Elements;
using MelroFen.Dock;

namespace MelroFen.Models.ProjectFiles;

public class ProjectFile : ProjectEntry
{
    public Container<Diagnostic?> Diagnostics { get; set; } = new();
    public bool HasComponentName { get; set; } = true;
    public string ComponentName { get; set; } = "";

    public ProjectFile(string file, ProjectFolder topFolder) : base(file, topFolder)
    {
    }


    /// <summary>
    /// Builds a standalone file with no parent and HasRoot false, so FullPath resolves to the given
    /// path.
    /// </summary>
    public ProjectFile(string absolutePath)
    {
        AbsolutePath = absolutePath;
        HasRoot = false;
        Header = Path.GetFileName(absolutePath);
    }

    /// <summary>
    /// True whenever AbsolutePath is set, which includes rootless entries created under a parent.
    /// </summary>
    public bool IsExternal => !string.IsNullOrEmpty(AbsolutePath);

    public override string FullPath
    {
        get
        {
            if (!IsExternal) return base.FullPath;
            return AbsolutePath;
        }
    }

    public int Version { get; set; }
}
