/*
 * Maps a line of a generated text back to a character index in a VHDP source text and reports
 * which project file that index refers to. If the line's text occurs exactly once in the source,
 * its position is the answer. Otherwise the creator supplies an estimated index and the function
 * the line belongs to. For a function from another file, the search moves to that file's text with
 * comments stripped and names substituted. A unique neighbouring line within two lines is found
 * and stepped from, and the occurrence of the original text nearest the estimate is chosen. If
 * nothing matches, the estimate or the alternative index is returned.
 */
using System;
using System.IO;
using System.Linq;
using MelroFen.Analyze;
using MelroFen.Create;
using MelroFen.Create.Create_2._0;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Create
{
    class VhdpLineFinder
    {
        public (int Result, ProjectFileVhdp Analyzable) GetVhdpFileIndex(string wholeText, string subText, int subLine, int alternative, ProjectFileVhdp vhdpFile, ICreate creator)
        {
            // text may be swapped for a neighbouring line by FindLine; lineText keeps the original
            // for the final nearest-occurrence choice.
            string text = GetLineText(wholeText, subText, subLine);
            string lineText = text;

            bool success = FindLine(ref text, wholeText, subText, subLine, out int tempIndex);
            // tempIndex is 0 only when the line itself is unique, since the neighbour search never
            // stops on offset 0.
            if (tempIndex == 0) 
            {
                return (wholeText.IndexOf(text),vhdpFile);
            }

            (int, UsedFunction) lineIndex = GetApproximateLine(subLine, creator, subText, vhdpFile);
            // No matching project file leaves the current one in use.
            var newVhdpFile = VhdLtoVhdp(lineIndex.Item2.VhdlFileName, vhdpFile.Root);
            if (newVhdpFile == null)
            {
                newVhdpFile = vhdpFile;
            }
            int index = lineIndex.Item1;

            if (lineIndex.Item2.Name != "")
            {
                // The line belongs to another file's function, so the search switches to that
                // file's text with comments removed. The connected signal names are replaced by the
                // parameter names first, so the text matches.
                wholeText = new Analyze.Analyze().RemoveComment(File.ReadAllText(newVhdpFile.FullPath), false);
                text = ReplaceNames(lineIndex.Item2, text);

                // The same unique-line search is repeated in the other file's text with the names
                // replaced.
                success = FindLine(ref text, wholeText, subText, subLine, out tempIndex, true, lineIndex.Item2);
                if (tempIndex == 0)
                {
                    return (wholeText.IndexOf(text), newVhdpFile);
                }         
            }

            // tempIndex is the neighbour's offset from the wanted line. A negative offset means
            // the unique line lies above, so each unit moves to the start of the next line. A
            // positive offset steps back across a line break. For example, -2 advances two lines.
            if (success)
            {
                index = wholeText.IndexOf(text);
                while (tempIndex < 0 && index > -1) 
                {
                    index = wholeText.IndexOf('\n', index) + 1;
                    tempIndex++;
                }
                while (tempIndex > 0 && index > -1)
                {
                    index = wholeText.LastIndexOf('\n', index) - 1;
                    tempIndex--;
                }
            }
            // Walks the occurrences of the original line text in order while the next one is
            // nearer to index, then returns the nearer of the last two. With occurrences at 10, 50
            // and 90 and index 60, it stops at 50/90 and returns 50. A next of -1 ends the walk
            // and keeps curIndex.
            if (index > -1 && lineText != "" && wholeText.IndexOf(lineText) > -1)
            {
                int curIndex;
                int next = wholeText.IndexOf(lineText);
                do 
                {
                    curIndex = next;
                    next = wholeText.IndexOf(lineText, curIndex + 1);
                }  
                while(index - curIndex > index - next && Math.Abs(index - curIndex) > Math.Abs(index - next));
                
                if (next == -1 || Math.Abs(index - curIndex) < Math.Abs(index - next))
                {
                    return (curIndex, newVhdpFile);
                }
                else
                {
                    return (next, newVhdpFile);
                }
            }
            else if (index > -1)
            {
                return (index, newVhdpFile);
            }
            // Neither a unique line nor an estimate was found.
            return (alternative, newVhdpFile);
        }

        /// <summary>
        /// Looks for a line near subLine, trying offsets -2 through 2, whose text occurs exactly
        /// once in wholeText. i returns the offset that was used and lineText that line's text. The
        /// offset-0 check happens up front, and it returns false with i = 0 because that case needs
        /// no adjustment.
        /// </summary>
        private bool FindLine(ref string lineText, string wholeText, string subText, int subLine, out int i, bool replaceNames = false, UsedFunction u = null)
        {
            // Starting at -2 makes the loop try -2, -1, 1 and 2; when none matches, it leaves with
            // i = 3.
            i = -2;
            // A line counts as unique when a second search, starting one character after its first
            // match, finds nothing.
            if (lineText != "" && wholeText.IndexOf(lineText) > -1 && wholeText.IndexOf(lineText,wholeText.IndexOf(lineText) + 1) == -1)
            {
                i = 0;
                return false;
            }

            for (; i <= 2; i++)
            {
                if (i != 0) // i = 0 was attempted before
                {
                    var line = GetLineText(wholeText, subText, subLine + i);
                    if (replaceNames)
                    {
                        line = ReplaceNames(u, line);
                    }
                    if (line != "" && wholeText.IndexOf(line) > -1 && wholeText.IndexOf(line, wholeText.IndexOf(line) + 1) == -1)
                    {
                        lineText = line;
                        break;
                    }
                }
            }
            // i <= 2 only after a break, that is, when a unique neighbour was found.
            if (i <= 2)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies SectionPreprocessing.ReplaceSignal with each connection name and the parameter
        /// name at the same position, up to the shorter list. A null ConnectionString leaves s
        /// unchanged.
        /// </summary>
        private string ReplaceNames(UsedFunction u, string s)
        {
            if (u.ConnectionString != null)
            {
                for (int i = 0; i < u.ConnectionString.Count && i < u.ParameterString.Count; i++)
                {
                    s = SectionPreprocessing.ReplaceSignal(s, u.ConnectionString[i], u.ParameterString[i], false);
                }
            }
            return s;
        }

        private (int, UsedFunction) GetApproximateLine(int vhdlFileLine,ICreate create, string myCreateString, ProjectFileVhdp vhdpFile,bool findFunction = true)
        {
            return create.GetVhdlFileIndex(vhdlFileLine, myCreateString, vhdpFile, findFunction);
        }

        /// <summary>
        /// Returns the first project file whose first section is a Component (8), Package (4) or
        /// Class (17) with an InstanceName equal to fileName without its extension. Failing that,
        /// it returns a file starting with Main (3) when the project root's name matches fileName.
        /// It returns null when no file qualifies.
        /// </summary>
        private ProjectFileVhdp VhdLtoVhdp(string fileName, ProjectRoot root)
        {
            foreach (var file in root.VhdpFiles)
            {
                if (file.SectionList.Count > 0) {
                    if (file.SectionList[0].SectionId == 8 || file.SectionList[0].SectionId == 4 || file.SectionList[0].SectionId == 17) //Component || Package || Class
                    {
                        if (file.SectionList[0].InstanceName == Path.GetFileNameWithoutExtension(fileName))
                        {
                            return file;
                        }
                    }
                    if (file.SectionList[0].SectionId == 3 && Path.GetFileNameWithoutExtension(root.FileName) == Path.GetFileNameWithoutExtension(fileName)) // Main
                    {
                        return file;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Each step moves index to the next '\n', so for subLine n ≥ 1 it lands on the break that
        /// ends line n counted from 1; subLine 0 reads the first line.
        /// </summary>
        private string GetLineText(string wholeText, string subText, int subLine)
        {
            int index = 0;
            for (int cLine = 0; cLine < subLine && (index > -1 && index < subText.Length); index = subText.IndexOf('\n', index + 1), cLine++)
            { }

            // A line number beyond the text yields "".
            if (subText.Length <= index || index == -1)
            {
                return "";
            }

            // Stepping off the line break keeps both searches below inside the same line.
            if (subText.ElementAt(index) == '\n')
            {
                if (index > 0)
                    index--;
                else if (index < subText.Length - 1)
                    index++;
            }

            int startIndex = subText.LastIndexOf('\n', index);
            if (startIndex == -1)
                startIndex = 0;
            // Both ends are moved inward past characters below code 33 (spaces, tabs and line
            // breaks).
            while (startIndex < subText.Length - 1 && subText.ElementAt(startIndex) < 33)
                startIndex++;

            int endIndex = subText.IndexOf('\n', index);
            if (endIndex == -1)
                endIndex = subText.Length - 1;
            while (endIndex > 0 && subText.ElementAt(endIndex) < 33)
                endIndex--;

            string text = "";
            if (endIndex - startIndex > 0)
            {
                text = subText.Substring(startIndex, endIndex - startIndex);
            }

            // For a line with a '(' and a CASE, WHEN, FOR, WHILE, IF or ELSIF keyword, only the
            // text inside the first bracket pair is returned. For example, "IF (a = '1') THEN"
            // gives "a = '1'".
            int bracketIndex = text.IndexOf('(') + 1;
            if (bracketIndex > 0)
            {
                if (text.Contains("CASE") || text.Contains("WHEN") || text.Contains("FOR") || text.Contains("WHILE") || text.Contains("IF") || text.Contains("ELSIF"))
                {
                    int end = GetBracketEnd(0, text);
                    if (end == -1)
                    {
                        // An unmatched '(' takes the rest of the line.
                        end = text.Length;
                    }
                    if (end - bracketIndex > -1)
                    {
                        return text.Substring(bracketIndex, end - bracketIndex);
                    }
                }
            }
            return text;

        }

        /// <summary>
        /// Returns the index of the ')' matching the first '(' at or after startIndex, counting
        /// nesting. For "f(a(b)c)" the count goes 1, 2, 1, 0 and it returns 7. With no '(', it
        /// returns the first ')' or -1. With too few ')', it returns the last ')' seen.
        /// </summary>
        private int GetBracketEnd(int startIndex, string subText)
        {
            int start = subText.IndexOf('(', startIndex);
            int end = subText.IndexOf(')', startIndex);

            if (start > -1 && end > -1)
            {
                int offset1 = subText.IndexOf('(', start + 1);
                int offset2 = subText.IndexOf(')', start + 1);
                int layer = 1;

                while (offset2 > -1 && layer > 0)
                {
                    if (offset1 > -1 && offset1 < offset2)
                    {
                        offset1 = subText.IndexOf('(', offset1 + 1);
                        layer++;
                    }
                    else
                    {
                        end = offset2;
                        offset2 = subText.IndexOf(')', offset2 + 1);
                        layer--;
                    }
                }
            }

            return end;
        }
    }
}
