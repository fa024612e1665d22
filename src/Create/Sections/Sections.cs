/*
 * Holds one parsed block of a VHDP source and the table that maps a block's numeric kind to its
 * name. A Section is a mutable record: SectionId is its kind, Layer its nesting depth, Content its
 * text, and Index, EndIndex and BracketIndex its positions. The converter flattens nesting into
 * list order plus Layer. It renumbers SectionId in place, then looks the new name up in
 * Sections.VhdpSections.
 */
using System;

namespace MelroFen.Create.Sections
{
    public class Section
    {
        /// <summary>
        /// Takes every value but Qsys in one call; Qsys starts out false here.
        /// </summary>
        public Section(int pId, int pSectionId, string pName, int pIndex, int pEndIndex, int pBracketIndex, int pLayer, string pContent, string pParameter, string pInstanceName)
        {
            Id = pId;
            SectionId = pSectionId;
            Name = pName;
            Index = pIndex;
            BracketIndex = pBracketIndex;
            EndIndex = pEndIndex;
            Layer = pLayer;
            Content = pContent;
            Parameter = pParameter;
            InstanceName = pInstanceName;
            Qsys = false;
        }

        /// <summary>
        /// Copies the properties one by one, so changing SectionId, Name or Layer on the copy
        /// leaves s unchanged. ThreadConverter depends on this to renumber sections without
        /// altering its input list.
        /// </summary>
        public Section(Section s)
        {
            Id = s.Id;
            SectionId = s.SectionId;
            Name = s.Name;
            Index = s.Index;
            BracketIndex = s.BracketIndex;
            EndIndex = s.EndIndex;
            Layer = s.Layer;
            Content = s.Content;
            Parameter = s.Parameter;
            InstanceName = s.InstanceName;
            Qsys = s.Qsys;
        }

        /// <summary>
        /// -1 and empty strings mark a section whose values have not been set.
        /// </summary>
        public Section()
        {
            Id = -1;
            SectionId = -1;
            Name = "";
            Index = -1;
            EndIndex = -1;
            BracketIndex = -1;
            Layer = -1;
            Content = "";
            Parameter = "";
            InstanceName = "";
            Qsys = false;
        }

        public int Id { get; set; }
        public int SectionId { get; set; }
        public string Name { get; set; }
        public int Index { get; set; }
        public int EndIndex { get; set; }
        public int BracketIndex { get; set; }
        public int Layer { get; set; }
        public string Content { get; set; }
        public string Parameter { get; set; }
        public string InstanceName { get; set; }
        public bool Qsys { get; set; }

        /// <summary>
        /// Names the converter of version 2 uses for VhdpSections ids: a NewFunction call is a
        /// Section, a Process a Function, a SeqFunction's FunctionContent its Prozess and its
        /// declarations (AttributeDeclaration) its FunctionContent; a Package file is a Body and a
        /// Class a Package. The keyword ids name the sections that hold no InnerNext slot of their own.
        /// </summary>
        public enum SectionIds
        {
            Section = 1, Main = 3, Body = 4, FunctionContent = 5, Function = 6, SeqFunction = 7, CompConf = 8,
            Prozess = 9, ElseKeyword = 11, ElsifKeyword = 12, ProzessBegin = 14, Package = 17, FunctionContentBegin = 30
        }
    }

    public class Sections
    {
        public Sections()
        {
        }

        /// <summary>
        /// Indexed by the numeric SectionId: ThreadConverter sets Name to VhdpSections[SectionId],
        /// so 15 gives "Step", 18 "StepIf" and 26 "Thread". Reordering or inserting an entry shifts
        /// every id that other code writes as a number literal.
        /// </summary>
        public static string[] VhdpSections =
        {
            "Wait", "NewFunction", "NewComponent", "Main", "Package",
            "AttributeDeclaration", "Process", "SeqFunction", "Component", "FunctionContent", 
            "If", "Else", "Elsif", "Case", "When", "Step", "SeqWhile", "Class", "StepIf", "StepElsif", 
            "StepElse", "StepCase", "StepWhen", "For", "VHDL", "Generic", "Thread", "Function", "Connections", 
            "SeqFor", "Include", "Generate", "While", "ParWhile", "ParFor"
        };
    }
}
