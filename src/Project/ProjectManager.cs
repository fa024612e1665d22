using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using MelroFen.Data;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Project;

/// <summary>
/// Reads and writes the .vhdpproj file: an XML document with the project properties, the top
/// entity, the pins, the shared (referenced) files by absolute path and the project tree by paths
/// relative to the project folder. An empty file is a project without entries; a missing one
/// is reported and gives null.
/// </summary>
public static class ProjectManager
{
    public static async Task<ProjectRoot> LoadAsync(string path)
    {
        try
        {
            path = Path.GetFullPath(path);
            var text = await File.ReadAllTextAsync(path);
            var root = new ProjectRoot(path, false);
            if (!string.IsNullOrWhiteSpace(text)) Read(root, XDocument.Parse(text).Root!);
            return root;
        }
        catch (Exception e)
        {
            Tools.ThrowError("Could not load project " + path + ": " + e.Message, e);
            return null!;
        }
    }

    private static void Read(ProjectRoot root, XElement doc)
    {
        var properties = doc.Element("Properties");
        // An unset value is written as an empty element and read back as null.
        string? Value(XElement? e) => string.IsNullOrEmpty(e?.Value) ? null : e.Value;
        root.Properties.SelectedFpga = Value(properties?.Element("SelectedFpga"));
        root.Properties.HardwareStartPath = Value(properties?.Element("HardwareStartPath"));
        root.Properties.SoftwareStartPath = Value(properties?.Element("SoftwareStartPath"));
        root.TopEntity = Value(doc.Element("TopEntity"));
        root.Pins.AddRange(doc.Element("Pins")?.Elements("Pin").Select(x => x.Value) ?? []);

        foreach (var item in doc.Element("Items")?.Elements() ?? [])
        {
            var relative = (item.Attribute("Path")?.Value ?? "").Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
            if (relative.Length == 0) continue;
            ProjectEntry entry = item.Name.LocalName == "Folder" ? root.AddFolder(relative, false) : root.AddFile(relative, false);
            entry.ExcludeCompilation = (string?)item.Attribute("ExcludeCompilation") == "true";
            entry.LoadingFailed = entry is ProjectFolder ? !Directory.Exists(entry.FullPath) : !File.Exists(entry.FullPath);
        }

        foreach (var reference in doc.Element("References")?.Elements("Reference") ?? [])
        {
            var file = reference.Attribute("Path")?.Value;
            if (string.IsNullOrEmpty(file)) continue;
            root.AddReference(file);
            if (root.Items[0].Items.LastOrDefault() is { } entry)
            {
                entry.ExcludeCompilation = (string?)reference.Attribute("ExcludeCompilation") == "true";
                entry.LoadingFailed = !File.Exists(file);
            }
        }
    }

    public static async Task SaveAsync(ProjectRoot root)
    {
        var items = new XElement("Items");
        AddItems(root, items);
        var references = new XElement("References");
        if (root.Items.Count > 0 && root.Items[0] is ProjectFolderReference shared)
            foreach (var file in shared.Items)
                references.Add(new XElement("Reference", new XAttribute("Path", file.FullPath),
                    new XAttribute("ExcludeCompilation", file.ExcludeCompilation ? "true" : "false")));

        var doc = new XDocument(new XElement("Project",
            new XElement("Properties",
                new XElement("SelectedFpga", root.Properties.SelectedFpga ?? ""),
                new XElement("HardwareStartPath", root.Properties.HardwareStartPath ?? ""),
                new XElement("SoftwareStartPath", root.Properties.SoftwareStartPath ?? "")),
            new XElement("TopEntity", root.TopEntity ?? ""),
            new XElement("Pins", root.Pins.Select(x => new XElement("Pin", x))),
            references, items));
        await Tools.WriteTextFileAsync(root.ProjectFilePath, doc.ToString());
    }

    /// <summary>
    /// Folders are written before their children, so reading them back rebuilds the same tree.
    /// Paths use '/' on every platform.
    /// </summary>
    private static void AddItems(ProjectFolder folder, XElement items)
    {
        foreach (var entry in folder.Items)
        {
            if (entry is ProjectFolderReference) continue;
            var attributes = new List<object> { new XAttribute("Path", entry.RelativePath.Replace(Path.DirectorySeparatorChar, '/')) };
            if (entry.ExcludeCompilation) attributes.Add(new XAttribute("ExcludeCompilation", "true"));
            items.Add(new XElement(entry is ProjectFolder ? "Folder" : "File", attributes));
            if (entry is ProjectFolder sub) AddItems(sub, items);
        }
    }
}

public class ProjectProperties
{
    public string? SelectedFpga { get; set; }

    /// <summary>
    /// The top HDL file: relative to the project folder, or absolute for a shared file.
    /// </summary>
    public string? HardwareStartPath { get; set; }

    /// <summary>
    /// The active NIOS software folder, relative to the project folder.
    /// </summary>
    public string? SoftwareStartPath { get; set; }
}

public enum ProjectType
{
    Vhdl,
    Arduino
}

/// <summary>
/// The open projects and editor tabs of the last session (AppdataDirectory/lastProjectData.xml).
/// </summary>
public class XmlProjectData
{
    public List<XmlProjectEntry> OpenEntities { get; set; } = new();
    public List<string> OpenTabPaths { get; set; } = new();
}

public class XmlProjectEntry
{
    public XmlProjectEntry()
    {
    }

    public XmlProjectEntry(string projectPath, bool expanded, bool active, ProjectType type)
    {
        ProjectPath = projectPath;
        Expanded = expanded;
        Active = active;
        Type = type;
    }

    public string ProjectPath { get; set; } = "";
    public bool Expanded { get; set; }
    public bool Active { get; set; }
    public ProjectType Type { get; set; }
}
