/*
 * Moves declarations starting with signal, variable, alias, file, constant, type or subtype out of
 * section contents to where they are collected. IncludeSignals walks copies of the sections once,
 * and FindSignals strips each content's declarations into a head part and a body part. NextSignal
 * classifies each declaration, and IncludeFunctionIndicator adds "[%$Signals$%]" markers for
 * Function children. Head parts gather in signalHead and end up in the first top-layer declaration
 * section or a new one. Body parts gather in signalBody and are flushed to the newest section 6
 * parameter or a new declaration after the newest Function.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelroFen.Create.Sections;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Create;

public class SignalFinder
{

    /// <summary>
    /// When null, the error and warning reports below are skipped; everything else runs the same.
    /// </summary>
    private readonly Analyze.Analyze? _analyze;

    public SignalFinder()
    {

    }

    public SignalFinder(Analyze.Analyze? analyze)
    {
        
        _analyze = analyze;

    }
    
    /// <summary>
    /// Rebuilt as a new list of Section copies on each call, so the insertions below leave the
    /// caller's list unchanged.
    /// </summary>
    public List<Section> SectionLists { get; set; }
    
    /// <summary>
    /// One index i walks SectionLists. The inner loops first consume runs of SeqFunction,
    /// NewFunction and declaration or VHDL sections, then the section left at i is handled, so one
    /// pass may cover several sections.
    /// </summary>
    public List<Section> IncludeSignals(List<Section> sections, ProjectFileHdp? vhdpFile)
    {

        SectionLists = new List<Section>();
        
        foreach (var section in sections)
        {

            SectionLists.Add(new Section(section));

        }

        string signalHead = "";
        string signalBody = "";
        
        // indexOfLastBody is the first layer-1 declaration section. indexOfLastHead (newest
        // section 6) and indexOfLastDeclaration (newest Function, 27) are compared to decide which
        // receives pending body declarations.
        int indexOfLastBody = -1;
        int indexOfLastHead = -1;
        int indexOfLastDeclaration = -1;

        for (int i = 0; i < SectionLists.Count; i++)
        {

            // A SeqFunction and the deeper sections after it are scanned together. Their head
            // parts become the FunctionContent parameter, and their body parts go into a new
            // declaration right after the SeqFunction.
            while (i < SectionLists.Count && SectionLists.ElementAt(i).SectionId == 7 /*SeqFunction*/)
            {

                string toAdd = "";

                string toAddLayer = "";
                
                int index = i;
                
                var layer = SectionLists.ElementAt(i).Layer;
                
                Section tempSec = SectionLists.ElementAt(i);

                var foundSigs = FindSignals(tempSec.Content, tempSec.Layer, i, SectionLists);

                toAddLayer += foundSigs[1];
                toAdd += foundSigs[2];

                tempSec.Content = foundSigs[0];

                int itemContent = -1;

                i++;
                
                for (; i < SectionLists.Count && SectionLists.ElementAt(i).Layer > layer; i++)
                {

                    tempSec = SectionLists.ElementAt(i);

                    foundSigs = FindSignals(tempSec.Content, tempSec.Layer, i, SectionLists);

                    toAddLayer += foundSigs[1];
                    toAdd += foundSigs[2];

                    tempSec.Content = foundSigs[0];

                    if (SectionLists[i].SectionId == 9 /*FunctionContent*/)
                    {

                        // With several FunctionContent sections in the subtree, the last one is
                        // used.
                        itemContent = i;

                    }

                }
                
                if (toAdd.Length > 0 || toAddLayer.Length > 0)
                {
     
                    if (itemContent > -1)
                    {
                        
                        // Overwrites any parameter the FunctionContent already had.
                        SectionLists[itemContent].Parameter = toAddLayer;

                    } else if (toAddLayer.Length > 0 && _analyze != null)
                    {

                        var item = new ErrorListItemModel("Add FunctionContent{} to declare Signals in SeqFunction",
                            ErrorType.Error,
                            ErrorSource.Vhdpls, _analyze.CurrentFile, 0);

                        if (!_analyze.ContainsError(_analyze.ErrorList, item))
                        {

                            _analyze.ErrorList.Add(item);
                            
                        }

                    }
                    
                    // The insert shifts later sections by one, so i++ keeps i on the section that
                    // ended the subtree. Example: a SeqFunction at 3 with children 4 and 5 leaves
                    // i at 6, and that section moves to 7.
                    SectionLists.Insert(index + 1, new Section(SectionLists.ElementAt(index).Id, 5, "AttributeDeclaration", -1, -1, -1, layer + 1, toAdd, "", ""));

                    i++;

                }

            }

            // Looks up the called function's definition across every file of the project root. Its
            // head declarations, with parameter names replaced by the call's arguments, are added
            // to signalHead.
            while (i < SectionLists.Count && SectionLists[i].SectionId == 1 /*NewFunction*/)
            {
                
                if (vhdpFile != null && vhdpFile.Root != null)
                {

                    var preprocessing = new Create_2._0.SectionPreprocessing(new List<string>(), 
                        new List<Create_2._0.UsedFunction>(),
                        new ProjectRoot("", true));
                    
                    // The first entry is the function name, which is why the message below
                    // subtracts one from each count.
                    var parameters = preprocessing.GetParameterList(SectionLists[i], true);

                    var sectionLists = new List<List<Section>>();
                    
                    foreach (var vhdp in vhdpFile.Root.VhdpFiles)
                    {
                        
                        sectionLists.Add(vhdp.SectionList);

                    }
                    
                    if (parameters.Count > 0)
                    {

                        var listOfSpF = preprocessing.GetFunction(parameters[0], sectionLists).Item1;

                        if (listOfSpF.Count > 0)
                        {

                            var parameters2 = preprocessing.GetParameterList(listOfSpF[0], false);

                            // A count mismatch only warns; copying still goes on using the shorter
                            // of the two lists.
                            if (parameters.Count != parameters2.Count && _analyze != null)
                            {

                                var item = new ErrorListItemModel("Expected " + (parameters2.Count - 1) +
                                                                  " parameters for NewFunction " + parameters[0] +
                                                                  " but found " + (parameters.Count - 1),
                                    ErrorType.Warning,
                                    ErrorSource.Vhdpls, _analyze.CurrentFile,
                                    _analyze.LineFromIndex(SectionLists[i].Index, _analyze.WholeText),
                                    _analyze.RealIndex(_analyze.WholeText.LastIndexOf(parameters[0], SectionLists[i].Index)),
                                    parameters[0].Length);

                                if (!_analyze.ContainsError(_analyze.ErrorList, item))
                                {

                                    _analyze.ErrorList.Add(item);

                                }

                            }

                            var functContent = "";

                            var hasFunctionContent = false;

                            foreach (var t in listOfSpF)
                            {

                                // The NewFunction's own index is passed, so markers are matched
                                // against its children. Only the head part of each result is used.
                                var foundSigs = FindSignals(t.Content, t.Layer,
                                    i, SectionLists);

                                functContent += foundSigs[1];

                                if (t.SectionId == 9 /*FunctionContent*/)
                                {

                                    hasFunctionContent = true;

                                }

                            }

                            // If the definition has no FunctionContent section, the collected
                            // declarations are dropped.
                            if (hasFunctionContent)
                            {

                                // Pairs entries by position. Example: a definition with (f, a, b)
                                // called as (f, x, y) replaces f with f, a with x and b with y.
                                for (int j = 0; j < parameters2.Count && j < parameters.Count; j++)
                                {

                                    functContent = Create_2._0.SectionPreprocessing.ReplaceSignal(functContent,
                                        parameters2[j], parameters[j], false);

                                }

                                signalHead += functContent;

                            }
                        }
                    }
                    
                }
                
                // Each NewFunction is passed over whether or not its definition was found.
                i++;

            }

            // Declaration (5) and VHDL (24) sections are skipped, and the first top-layer
            // declaration is remembered as the target for signalHead.
            for (; i < SectionLists.Count && 
                   (SectionLists.ElementAt(i).SectionId == 5 || 
                    SectionLists.ElementAt(i).SectionId == 24 /*VHDL*/); i++)
            {

                if (indexOfLastBody < 0 && SectionLists.ElementAt(i).SectionId == 5 && SectionLists.ElementAt(i).Layer == 1)
                {

                    indexOfLastBody = i;

                }

            }

            if (i < SectionLists.Count)
            {

                bool wasInserted = false;

                // On section 6, pending body declarations are flushed either into a new
                // declaration after the last Function or into the parameter of the
                // previous section 6.
                if (SectionLists[i].SectionId == 6)
                {

                    // On section 6, pending body declarations go into a new layer-2 declaration
                    // after the newest Function if that Function came later. Otherwise they are
                    // appended to the newest section 6 parameter, unless already present there.
                    if (indexOfLastDeclaration > -1 && indexOfLastDeclaration > indexOfLastHead)
                    {

                        SectionLists.Insert(indexOfLastDeclaration + 1, new Section(
                            SectionLists.ElementAt(indexOfLastDeclaration).Id, 5, "AttributeDeclaration", -1, -1, -1, 
                            2, signalBody, "", ""));

                        signalBody = "";

                        i++;

                        wasInserted = true;

                    }

                    if (indexOfLastHead > -1 && signalBody != "")
                    {

                        if (!SectionLists[indexOfLastHead].Parameter.Contains(signalBody))
                        {

                            SectionLists[indexOfLastHead].Parameter += signalBody;

                        }

                        signalBody = "";

                    }

                    // This section 6 becomes the target for later body declarations.
                    indexOfLastHead = i;

                }

                // A Function (27) flushes pending body declarations the opposite way, so
                // each batch lands in the latest head or declaration seen before it.
                if (SectionLists[i].SectionId == 27 /*Function*/)
                {

                    // Mirrors the section 6 case. A newer section 6 takes the declarations in its
                    // parameter; otherwise a new declaration one layer below the previous Function
                    // is inserted after it.
                    if (indexOfLastHead > -1 && indexOfLastHead > indexOfLastDeclaration)
                    {

                        SectionLists.ElementAt(indexOfLastHead).Parameter += signalBody;

                        signalBody = "";

                    }

                    if (indexOfLastDeclaration > -1 && signalBody != "")
                    {

                        SectionLists.Insert(indexOfLastDeclaration + 1, new Section(
                            SectionLists.ElementAt(indexOfLastDeclaration).Id, 5, "AttributeDeclaration", -1, -1, -1, 
                            SectionLists[indexOfLastDeclaration].Layer + 1, signalBody, "", ""));

                        signalBody = "";

                        i++;

                        wasInserted = true;

                    }

                    // After an insert, i was already incremented, so this still points at the
                    // current Function.
                    indexOfLastDeclaration = i;

                }

                if (!wasInserted)
                {
                    
                    // Splits the current section's own declarations: head parts join signalHead
                    // and body parts join signalBody.
                    var foundSigs = FindSignals(SectionLists[i].Content, SectionLists[i].Layer, i, SectionLists);

                    signalHead += foundSigs[1];
                    signalBody += foundSigs[2];

                    SectionLists[i].Content = foundSigs[0];

                }
                else
                {

                    // After an insert, i points at the shifted current section. Stepping back lets
                    // the for increment return to it, so it is handled again with nothing pending
                    // and its content is scanned. Example: a Function at 10 with an insert at 5
                    // moves to 11, i goes 11, 10, 11.
                    i--;

                }

            }
            
        }
        
        // Flushes body declarations left after the last section by the Function rule, but any new
        // declaration is placed at layer 2.
        if (indexOfLastHead > -1 && indexOfLastHead > indexOfLastDeclaration)
        {

            SectionLists.ElementAt(indexOfLastHead).Parameter += signalBody;

            signalBody = "";

        }

        if (indexOfLastDeclaration > -1 && signalBody != "")
        {

            SectionLists.Insert(indexOfLastDeclaration + 1,
                new Section(SectionLists.ElementAt(indexOfLastDeclaration).Id,
                    5, "AttributeDeclaration", -1, -1, -1, 2, signalBody, "", ""));

        }

        if (indexOfLastBody > -1)
        {

            // Every head declaration ends up at the end of the first top-layer declaration
            // section.
            SectionLists.ElementAt(indexOfLastBody).Content += signalHead;

        }
        else
        {

            // With no top-layer declaration section, a new one is placed after the leading
            // Main, Component, Package and Generic sections.
            int i = 0;

            for (; i < SectionLists.Count && 
                   (SectionLists.ElementAt(i).SectionId == 3 /*Main*/ || 
                   SectionLists.ElementAt(i).SectionId == 8 /*Component*/ || 
                   SectionLists.ElementAt(i).SectionId == 4 /*Package*/ || 
                   SectionLists.ElementAt(i).SectionId == 25 /*Generic*/); i++){}
            
            // Inserted even when signalHead is empty, with an id no other section uses.
            SectionLists.Insert(i, new Section(CheckNewId(SectionLists), 5, "AttributeDeclaration", -1, -1, -1, 1, signalHead, "", ""));

        }
        
        return SectionLists;

    }

    /// <summary>
    /// Starts at the list count and steps up until no section has that Id, rescanning after every
    /// step. Example: Ids {0, 3, 4} in a list of 3 try 3, then 4, then return 5.
    /// </summary>
    private int CheckNewId(List<Section> sList)
    {
        int idNumber = sList.Count;

        bool isSameId;

        do
        {

            isSameId = false;
           
            foreach (var t in sList)
            {
                           
                if (t.Id == idNumber)
                {

                    isSameId = true;
                    idNumber += 1;

                    break;

                }
                           
            }
                       
            
        } while (isSameId);
        
        return idNumber;
    }
    
    /// <summary>
    /// Returns {remaining content, head declarations, body declarations}, each extracted
    /// declaration prefixed by a newline. Example at layer 1: "signal a : bit;\nvariable b :
    /// integer;" gives the head "\nsignal a : bit;", the body "\nvariable b : integer;" and the
    /// content "\n".
    /// </summary>
    public string[] FindSignals(string content, int layer, int sectionIndex, List<Section> sectionList)
    {

        string[] result = new[] {content, "", ""};

        int indexOfSemicolon = 0;

        int[] nextSignalIndex = NextSignal(content, 0, layer);
        
        // Running marker count passed through each IncludeFunctionIndicator call, so each marker
        // is matched to the next child in turn.
        int nextCountOut = 0;

        int startIndex = 0;
        
        result[1] += IncludeFunctionIndicator(result[0], startIndex, nextSignalIndex[0], nextCountOut, out nextCountOut, sectionIndex, sectionList);

        startIndex = nextSignalIndex[0];

        while (startIndex > -1)
        {

            // A record type holds semicolons before its end. So when "record" comes before the
            // next semicolon, the declaration ends at the first semicolon after "end record", or
            // at the plain next semicolon if that is missing.
            if (NextWord(result[0], "record", startIndex) > -1 && result[0].IndexOf(';', startIndex) > NextWord(result[0], "record", startIndex))
            {

                int indexEnd = FindStringSequence(result[0], startIndex, "end", "record");

                if (indexEnd > -1 && indexEnd < result[0].Length)
                {

                    indexOfSemicolon = result[0].IndexOf(';', indexEnd);

                }
                else
                {

                    indexOfSemicolon = result[0].IndexOf(';', startIndex);

                }

            }
            else
            {
                
                indexOfSemicolon = result[0].IndexOf(';', startIndex);

            }

            if (indexOfSemicolon > -1)
            {

                // Kind 0 from NextSignal goes to the head, kind 1 to the body.
                if (nextSignalIndex[1] == 0)
                {

                    result[1] += "\n" + result[0].Substring(startIndex, indexOfSemicolon - startIndex + 1);

                }
                else
                {

                    result[2] += "\n" + result[0].Substring(startIndex, indexOfSemicolon - startIndex + 1);

                }


                // Removing the declaration pulls the following text back to startIndex, so the
                // next search starts at the same position.
                result[0] = result[0].Remove(startIndex, indexOfSemicolon - startIndex + 1);

                nextSignalIndex = NextSignal(result[0], startIndex, layer);

                result[1] += IncludeFunctionIndicator(result[0], startIndex, nextSignalIndex[0], nextCountOut, out nextCountOut, sectionIndex, sectionList);
                
                startIndex = nextSignalIndex[0];
                
            }
            else
            {
                
                // A keyword with no semicolon after it ends the scan and stays in the content.
                startIndex = -1;
                
            }
            
        }
        
        return result;

    }

    /// <summary>
    /// For each "[%$InnerNext$%]" before the next declaration, finds the matching child section and
    /// adds a "[%$Signals$%]" marker if that child is a Function.
    /// </summary>
    private string IncludeFunctionIndicator(string parameter, int startIndex, int signalIndex, int nextCount, out int nextCountOut, int sectionIndex, List<Section> sectionLists)
    {

        string output = "";

        startIndex = parameter.IndexOf("[%$InnerNext$%]", startIndex);
        
        // Only markers before the next declaration are handled in this call; later ones are
        // counted by later calls. A negative sectionIndex turns this off.
        while ((startIndex < signalIndex || signalIndex == -1) && startIndex > -1 && sectionIndex > -1)
        {
            
            nextCount++;

            int index = 1;

            // Generic, Package and Include sections are not counted as children.
            for (; (sectionIndex + index < sectionLists.Count) && 
                (
                    sectionLists[sectionIndex + index].SectionId == 25 /*Generic*/ 
                    || 
                    sectionLists[sectionIndex + index].SectionId == 4 /*Package*/
                    ||
                    sectionLists[sectionIndex + index].SectionId == 30 /*Include*/
                );index++){}
            
            int startNext = 0;
            
            // Counts direct children, one layer below the parent, among the deeper sections until
            // nextCount are seen. index then sits one past that child, which the decrement below
            // corrects.
            for (; startNext < nextCount && sectionIndex + index < sectionLists.Count 
                 && sectionLists[sectionIndex + index].Layer > sectionLists[sectionIndex].Layer; index++)
            {

                while ((sectionIndex + index < sectionLists.Count) && 
                       (
                           sectionLists[sectionIndex + index].SectionId == 25 /*Generic*/ 
                           || 
                           sectionLists[sectionIndex + index].SectionId == 4 /*Package*/
                           ||
                           sectionLists[sectionIndex + index].SectionId == 30 /*Include*/
                       ))
                {

                    index++;

                }

                if (sectionIndex + index < sectionLists.Count && sectionLists[sectionIndex + index].Layer == sectionLists[sectionIndex].Layer + 1)
                {
                    
                    startNext++;

                }

            }

            index--;

            // No marker is added when the list starts with a Package section (SectionId 4).
            if (sectionIndex + index < sectionLists.Count && sectionLists[sectionIndex + index].SectionId == 27 /*Function*/ && sectionLists[0].SectionId != 4)
            {
                
                output += "[%$Signals$%]";

            }


            startIndex = parameter.IndexOf("[%$InnerNext$%]", startIndex + 1);

        }
        
        nextCountOut = nextCount;
        
        return output;

    }
    
    /// <summary>
    /// Returns the index just after find2 when find1 and find2 are separated only by whitespace or
    /// control characters and find1 is preceded by one; otherwise -1. Example: "  end  record;"
    /// finds "end" at 2 and "record" at 7, skips the spaces from 5, and returns 13.
    /// </summary>
    private int FindStringSequence(string code, int start, string find1, string find2)
    {
        
        int i = start;

        while (i < code.Length && i > -1)
        {

            int indexOf1 = NextWord(code, find1, i);

            int indexOf2 = -1;

            if (indexOf1 > -1)
            {

                indexOf2 = NextWord(code, find2, indexOf1);

            }

            if (indexOf1 + find1.Length == indexOf2 && code.ElementAt(indexOf1 - 1) < '!')
            {
                
                return indexOf2 + find2.Length;

            }

            if (indexOf1 > -1 && indexOf2 > -1)
            {

                int temp = indexOf1 + find1.Length;

                while ( code[temp] < '!')
                {

                    temp++;

                }
                
                if (temp == indexOf2 && code.ElementAt(indexOf1 - 1) < '!')
                {
                    
                    return indexOf2 + find2.Length;

                }
                
                // No match at this find1, so the search resumes just after it.
                i = indexOf1 + find1.Length;

            }
            else
            {

                return -1;

            }
            
        }

        return -1;

    }
    
    /// <summary>
    /// Returns the earliest declaration keyword at or after startIndex with its kind, or {-1, -1}
    /// when none remains. Sorting puts missing keywords (-1) first, and they are skipped.
    /// </summary>
    private int[] NextSignal(string content, int startIndex, int layer)
    {
        
        int indVar = NextWord(content, "variable", startIndex);
        int indAlias = NextWord(content, "alias", startIndex);
        int indVal = NextWord(content, "signal", startIndex);
        int indFile = NextWord(content, "file", startIndex);
        int indConst = NextWord(content, "constant", startIndex);

        int indValType = NextWord(content, "type", startIndex);
        int indValSubType = NextWord(content, "subtype", startIndex);
        
        int[] indexes = new int[] {indVar, indAlias, indVal, indFile, indConst, indValType, indValSubType};

        Array.Sort(indexes);
        
        int i = 0;
        
        //Finding first one
        for (;i < indexes.Length && indexes[i] == -1 ;i++){} // Searching lowest value that is not -1
        
        if (i == indexes.Length)
        {

            return new int[] {-1, -1};

        }

        // Signal and file declarations, and every declaration at layer 0, are kind 0. Variable,
        // alias, constant, type and subtype at deeper layers are kind 1.
        if (indexes[i] == indVal || indexes[i] == indFile || layer == 0)
        {

            return new[] { indexes[i], 0 };

        }
        
        return new [] { indexes[i], 1 };

    }
    
    /// <summary>
    /// Case-insensitive whole-word search that skips matches touching a letter, digit or
    /// underscore. Example: "signal" in "mysignal signal" skips 2 and returns 9.
    /// </summary>
    private int NextWord(string content, string word, int startIndex)
    {

        int nextIndex = content.IndexOf(word, startIndex, StringComparison.OrdinalIgnoreCase);

        if (nextIndex == -1)
        {

            return -1;

        }
        
        while (nextIndex > 0 && (char.IsLetterOrDigit(content.ElementAt(nextIndex - 1)) || content.ElementAt(nextIndex - 1) == '_') || nextIndex + word.Length < content.Length 
                                                             && (char.IsLetterOrDigit(content.ElementAt(nextIndex + word.Length)) || content.ElementAt(nextIndex + word.Length) == '_' ))
        {

            nextIndex = content.IndexOf(word, nextIndex + 1, StringComparison.OrdinalIgnoreCase);

            if (nextIndex == -1)
            {

                return -1;

            }

        }

        return nextIndex;

    }

}
