/*
 * Holds one parsed piece of text: its content, parameter text, name, start and end positions and a
 * bracket value. Every property can be changed after construction, and the constructor stores its
 * arguments without any checks.
 */
using DynamicData;
using MelroFen.ViewModels.DockViews;
using MelroFen.Create.Sections;

namespace MelroFen.Analyze
{
    public class ContentReturn
    {
        public ContentReturn(string pContent, string pParameter, string pName, int pStart, int pEnd, int pBracket)
        {
            Content = pContent;
            Parameter = pParameter;
            Name = pName;
            End = pEnd;
            Bracket = pBracket;
            Start = pStart;
        }

        public string Content { get; set; }
        public string Parameter { get; set; }
        public string Name { get; set; }
        public int End { get; set; }
        public int Bracket { get; set; }

        public int Start { get; set; }
    }
}
