/*
 * Holds one entry's name, type, direction, range, default, comment and numeric Prefix and Index,
 * and derives IconPath and IoType from Io once in the main constructor. The match on Io is exact
 * and case-sensitive, so lowercase "in" gets the Signal icon and AttributeType.None, and assigning
 * Io later updates neither.
 */
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Analyze
{
    public class Attribute
    {
        public Attribute(string pName, string pType, string pIo, string pRange, string pDefault, int pPrefix,
            int pIndex, string pComment = "")
        {
            Name = pName;
            Type = pType;
            Io = pIo;
            Range = pRange;
            Default = pDefault;
            Prefix = pPrefix;
            Comment = pComment;
            Index = pIndex;
            IconPath = Io switch
            {
                "IN" => "avares://MelroFen/Assets/Images/Icons/IN.png",
                "OUT" => "avares://MelroFen/Assets/Images/Icons/OUT.png",
                "INOUT" => "avares://MelroFen/Assets/Images/Icons/INOUT.png",
                "BUFFER" => "avares://MelroFen/Assets/Images/Icons/OUT.png",
                _ => "avares://MelroFen/Assets/Images/Icons/Signal.png"
            };
            IoType = Io switch
            {
                "IN" => AttributeType.In,
                "OUT" => AttributeType.Out,
                "INOUT" => AttributeType.Inout,
                "BUFFER" => AttributeType.Buffer,
                _ => AttributeType.None
            };
        }

        /// <summary>
        /// Copies the listed values and derives IconPath and IoType again from Io; File is not
        /// carried over.
        /// </summary>
        public Attribute(Attribute a):this(a.Name, a.Type, a.Io, a.Range, a.Default, a.Prefix, a.Index, a.Comment)
        {
        }

        /// <summary>
        /// Empty strings with Prefix and Index both -1.
        /// </summary>
        public Attribute():this("", "", "", "", "", -1, -1)
        {
        }

        public string Name { get; set; }
        public string Type { get; set; }
        public string Io { get; set; }
        public string Range { get; set; }
        public string Default { get; set; }
        public string Comment { get; set; }
        public int Prefix { get; set; } 
        public string IconPath { get; set; }
        public AttributeType IoType { get; set; }
        public ProjectFileHdp? File { get; set; }
        public int Index { get; set; }
    }
}
