using System.Collections.Generic;
using MelroFen.Create.Create_2._0;
using MelroFen.Create.Sections;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Create
{
    /// <summary>
    /// A VHDP to VHDL converter: SectionLists in (one list per file), one VHDL text per emitted file
    /// out, errors as text, and a map from a generated line back to its VHDP section.
    /// </summary>
    public interface ICreate
    {
        List<List<Section>> SectionLists { get; set; }
        List<string> ErrorList { get; set; }
        List<string> Create(ProjectFileHdp? thisFile = null);

        /// <summary>
        /// Returns the source Index of the section that produced line vhdlLine (from 1) of createString
        /// (-1 when none), and the inlined function that line came from (Name "" when none).
        /// </summary>
        (int, UsedFunction) GetVhdlFileIndex(int vhdlLine, string createString, ProjectFileVhdp vhdpFile, bool findFunction);
    }
}
