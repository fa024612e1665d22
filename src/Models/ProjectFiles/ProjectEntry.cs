/*
 * Represents one node of a project tree and carries its header, its parent link (TopFolder), its
 * child Items and its UI state, raising ReactiveUI change notifications for most of these. Paths
 * are derived by walking the TopFolder chain. RelativePath joins folder headers up to the first
 * ProjectRoot, and Root returns that root. FullPath prefers AbsolutePath and otherwise combines
 * the root's ProjectPath with RelativePath. Entries with HasRoot false rely on AbsolutePath alone.
 * Setting Header recomputes Type and renames any open document tab for the entry.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Media;
using LibGit2Sharp;
using ReactiveUI;
using MelroFen.Dock;
using MelroFen.Views.Controls;

namespace MelroFen.Models.ProjectFiles;

public abstract class ProjectEntry : ReactiveObject
{
    private IBrush _background = Brushes.Transparent;
    private bool _excludeCompilation;
    private string _header = "...";

    private FontWeight _fontWeight = FontWeight.Normal;
    private FileStatus _gitChangeStatus;
    private bool _isExpanded;
    private bool _isSelected;
    private bool _loadingFailed;
    private FileType _type;

    public ProjectEntry(string file, ProjectFolder? top) : this()
    {
        Header = file;
        TopFolder = top;
        // Roots keep the default HasRoot of true. Other entries copy it from their parent, and an
        // entry with no parent gets false.
        if (this is not ProjectRoot) HasRoot = top?.HasRoot ?? false;
        // Only rootless entries that have a parent get an absolute path here. For example, a
        // parent at /x/lib and a file named a.vhd give /x/lib/a.vhd.
        if (!HasRoot && top != null) AbsolutePath = Path.Combine(top.AbsolutePath, file);
    }

    protected ProjectEntry()
    {
    }

    public ObservableCollection<ProjectEntry> Items { get; } = new();

    public DateTime LastSaveTime { get; set; } = DateTime.MinValue;

    public bool HasRoot { get; set; } = true;

    public ProjectFolder? TopFolder { get; set; }

    public virtual FileType Type
    {
        get => _type;
        set => this.RaiseAndSetIfChanged(ref _type, value);
    }

    public FileStatus GitChangeStatus
    {
        get => _gitChangeStatus;
        set => this.RaiseAndSetIfChanged(ref _gitChangeStatus, value);
    }

    public virtual string Header
    {
        get => _header;
        set
        {
            this.RaiseAndSetIfChanged(ref _header, value);
            // Keeps the title of an open editor tab in step with a rename. The lookup is keyed by
            // the file entry itself.
            if (this is ProjectFile file && MainDock.OpenDocuments.ContainsKey(file))
                MainDock.OpenDocuments[file].Title = value;
            // Type is recomputed on every header change, so renaming a.vhd to a.v switches the
            // type from Vhdl to Verilog.
            Type = GetFileType(value);
        }
    }

    public string RelativePath
    {
        get
        {
            var p = Header;
            var f = TopFolder;

            // Stops before the root, so the root's own header is left out. For example, a.vhd in
            // folder src under the root yields src/a.vhd.
            while (f != null && f is not ProjectRoot)
            {
                p = Path.Combine(f.Header, p);
                f = f.TopFolder;
            }

            return p;
        }
    }

    public virtual string ProjectPath
    {
        get
        {
            // Rootless entries have no project path. Their FullPath comes from AbsolutePath
            // instead.
            if (!HasRoot) return string.Empty;
            // Delegates to the root found by Root, which throws if the chain holds none.
            return Root.ProjectPath;
        }
    }

    public virtual string FileName => Header;

    public virtual ProjectRoot? Root
    {
        get
        {
            if (!HasRoot) return null;

            for (var f = TopFolder; f != null; f = f.TopFolder)
                if (f is ProjectRoot root)
                    return root;

            // Reached when HasRoot is true but the TopFolder chain ends without any ProjectRoot.
            throw new NullReferenceException("File/Folder: " + Header + " has no Root!");
        }
    }

    public virtual string FullPath
    {
        get
        {
            // An absolute path, as set for external or rootless entries, takes priority over the
            // tree-derived path.
            if (!string.IsNullOrEmpty(AbsolutePath))
                return AbsolutePath;
            return Path.Combine(ProjectPath, RelativePath);
        }
    }

    public string AbsolutePath { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (value == _isSelected) return;
            _isSelected = value;
        }
    }

    public bool LoadingFailed
    {
        get => _loadingFailed;
        set
        {
            this.RaiseAndSetIfChanged(ref _loadingFailed, value);
            // Any assignment, true or false, collapses the entry.
            IsExpanded = false;
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (value == _isExpanded)
                return;

            // A folder with no children cannot be expanded. A request to expand it is stored as
            // false, so no change is raised.
            if (this is ProjectFolder { Items.Count: 0 })
                value = false;
            
            this.RaiseAndSetIfChanged(ref _isExpanded, value);
        }
    }

    public IBrush Background
    {
        get => _background;
        set => this.RaiseAndSetIfChanged(ref _background, value);
    }

    public FontWeight FontWeight
    {
        get => _fontWeight;
        set => this.RaiseAndSetIfChanged(ref _fontWeight, value);
    }

    public bool IsValid()
    {
        // Roots and rootless entries always count as valid. Any other entry is valid only if a
        // ProjectRoot appears among its ancestors.
        if (this is ProjectRoot || !HasRoot) return true;

        for (var f = TopFolder; f != null; f = f.TopFolder)
            if (f is ProjectRoot)
                return true;

        return false;
    }

    private FileType GetFileType(string header)
    {
        // Folders and folder references get a fixed type whatever their name, and only other
        // entries are typed by extension.
        if (this is ProjectFolder) return FileType.Folder;
        if (this is ProjectFolderReference) return FileType.Folderreference;
        return GetFileTypeFromPath(header);
    }

    public static FileType GetFileTypeFromPath(string path)
    {
        // The extension is lowercased first, so Top.VHD maps to Vhdl. An unrecognized extension
        // yields Makefile only for a file named exactly Makefile, and Unknown otherwise.
        return Path.GetExtension(path)?.ToLower() switch
        {
            ".vhdpproj" => FileType.Vhdpproj,
            ".vhdp" => FileType.Vhdp,
            ".ghdp" => FileType.Ghdp,
            ".vhd" => FileType.Vhdl,
            ".vhdl" => FileType.Vhdl,
            ".qsys" => FileType.Qsys,
            ".qip" => FileType.Qip,
            ".do" => FileType.Do,
            ".sv" => FileType.Systemverilog,
            ".v" => FileType.Verilog,
            ".py" => FileType.Python,
            ".cpp" => FileType.Cpp,
            ".ino" => FileType.Ino,
            ".cs" => FileType.Cs,
            ".c" => FileType.C,
            ".h" => FileType.H,
            ".hpp" => FileType.Hpp,
            ".tdf" => FileType.Ahdl,
            ".bdf" => FileType.Bdf,
            ".smf" => FileType.Smf,
            ".tcl" => FileType.TclScript,
            ".hex" => FileType.Hex,
            ".mif" => FileType.Mif,
            ".elf" => FileType.Elf,
            ".doggo" => FileType.Doggo,
            ".vcd" => FileType.Vcd,
            ".yaml" => FileType.Yaml,
            _ => Path.GetFileName(path) == "Makefile" ? FileType.Makefile : FileType.Unknown
        };
    }

    public bool ExcludeCompilation
    {
        get => _excludeCompilation;
        set => this.RaiseAndSetIfChanged(ref _excludeCompilation, value);
    }

    public RenamingTextBox? RenamingTextBox { get; set; } = null;
}
