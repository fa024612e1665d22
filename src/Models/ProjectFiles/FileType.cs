namespace MelroFen.Models.ProjectFiles;

/// <summary>
/// The kind of a project tree entry, mostly from the file extension
/// (ProjectEntry.GetFileTypeFromPath). Each member has an icon "FileIcons.member".
/// </summary>
public enum FileType
{
    Unknown,
    Folder,
    Folderreference,
    Vhdpproj,
    Arduinoproj,
    Vhdp,
    Ghdp,
    Vhdl,
    Verilog,
    Systemverilog,
    Qsys,
    Qip,
    Do,
    Python,
    Cpp,
    Ino,
    Cs,
    C,
    H,
    Hpp,
    Header,
    Ahdl,
    Bdf,
    Smf,
    TclScript,
    Hex,
    Mif,
    Elf,
    Doggo,
    Vcd,
    Yaml,
    Makefile
}
