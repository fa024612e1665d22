/*
 * Rewrites each SeqFor section into an equivalent While section. The for parameter is split on its
 * semicolons into an initialization, a condition and an increment: the condition becomes the While
 * parameter, and the increment is appended to the body. An initialization containing a declaration
 * is prepended to the body. Its starting value is also written into the enclosing section's
 * content. Parse failures go to the shared Analyze error list, and the conversion still goes on.
 */
using System.Collections.Generic;
using System.Linq;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.Analyze;
using MelroFen.Create.Sections;

namespace MelroFen.Create;

internal class SeqForConverter
{

    /// <summary>
    /// Reported as the file of every error this converter adds.
    /// </summary>
    public readonly ProjectFileHdp CurrentFile;

    public Analyze.Analyze Analyze;

    public SeqForConverter(ProjectFileHdp file, Analyze.Analyze analyze)
    {

        CurrentFile = file;
        Analyze = analyze;

    }
    

    /// <summary>
    /// ConvertSeqFor removes and inserts at the same index of the same list, so the count never
    /// changes and i stays aligned. Each SeqFor (SectionId 29) is converted once, and the list
    /// passed in is modified and returned.
    /// </summary>
    public List<Section> ConvertSeqForSections(List<Section> sections)
    {

        for (int i = 0; i < sections.Count; i++)
        {

            if (sections[i].SectionId == 29 /*SeqFor*/)
            {

                sections = ConvertSeqFor(sections, i);

            }

        }

        return sections;

    }
    
    /// <summary>
    /// Example: the parameter "variable i : integer := 0; i &lt; 4; i := i + 1" yields the
    /// initialization "variable i : integer := 0", the condition " i &lt; 4" and the increment " i
    /// := i + 1". The body then ends with " i := i + 1;" and starts with the declaration.
    /// </summary>
    public List<Section> ConvertSeqFor(List<Section> sections, int forIndex)
    {

        string variableSignal = "";
        string condition = "";
        string increment = "";

        var secFor = sections[forIndex];
        
        int startIndex = 0;

        int indexOfNextSemiColon = secFor.Parameter.IndexOf(';');
        
        if (indexOfNextSemiColon > -1)
        {
            
            // Start is still 0 here, so the length argument equals the semicolon's index.
            variableSignal = secFor.Parameter.Substring(startIndex, indexOfNextSemiColon);
            startIndex = indexOfNextSemiColon + 1;
            
            indexOfNextSemiColon = secFor.Parameter.IndexOf(';', startIndex);
            if (indexOfNextSemiColon > -1)
            {

                condition = secFor.Parameter.Substring(startIndex, indexOfNextSemiColon - startIndex);
                
                // A semicolon at the very end leaves the increment empty instead of reading past
                // the end.
                if (indexOfNextSemiColon + 1 < secFor.Parameter.Length)
                {

                    increment = secFor.Parameter.Substring(indexOfNextSemiColon + 1);
                    
                }

            }
            else
            {

                // Maps the parameter back to an index in the whole analyzed text so the error gets
                // a line and column. Condition and increment stay empty.
                int realIndex = Analyze.GetWholeTextIndex(Analyze.WholeText, secFor.Parameter, 0, secFor.Index);

                var item = new ErrorListItemModel("Couldn't find the second \";\" in SeqFor",
                    ErrorType.Error,
                    ErrorSource.Vhdpls, CurrentFile,
                    Analyze.LineFromIndex(realIndex, Analyze.WholeText), 
                    Analyze.RealIndex(realIndex),
                    secFor.Parameter.Length);

                if (!Analyze.ContainsError(Analyze.ErrorList, item))
                {

                    Analyze.ErrorList.Add(item);

                }
                
            }

        }
        else
        {

            // With no semicolon the initialization stays empty too, so the result is a While with
            // an empty condition and no declaration handling below.
            int realIndex = Analyze.GetWholeTextIndex(Analyze.WholeText, secFor.Parameter, 0, secFor.Index);
            
            var item = new ErrorListItemModel("Couldn't find \";\" in SeqFor",
                ErrorType.Error,
                ErrorSource.Vhdpls, CurrentFile,
                Analyze.LineFromIndex(realIndex, Analyze.WholeText), 
                Analyze.RealIndex(realIndex),
                secFor.Parameter.Length);

            if (!Analyze.ContainsError(Analyze.ErrorList, item))
            {

                Analyze.ErrorList.Add(item);

            }

        }
        
        var addToBeginning = true;
        var signalList = new List<Attribute>();
        
        // The whole-word check picks the kind: "variable" is parsed with argument 2 and keeps
        // ":=", while "signal" is parsed with 1 and switches the fallback to "<=".
        if (AnalyzerTools.NextWord(variableSignal, "variable") > -1)
        {

            signalList = Analyze.SignalAnalyzer.GetSignalList(variableSignal, false, 2, secFor.Index);

        } else if (AnalyzerTools.NextWord(variableSignal, "signal") > -1)
        {

            signalList = Analyze.SignalAnalyzer.GetSignalList(variableSignal, false, 1, secFor.Index);

            addToBeginning = false;

        }

        string content = secFor.Content;

        if (Analyze.AnalyzerTools.HasContent(increment))
        {

            content += "\n" + increment + ";";

        }
        
        // A case-insensitive substring test, so it can match where the whole-word checks above did
        // not.
        if (variableSignal.Contains("variable", System.StringComparison.OrdinalIgnoreCase) || variableSignal.Contains("signal", System.StringComparison.OrdinalIgnoreCase))
        {
            
            content = variableSignal + ";\n" + content;

        }
        
        // SectionId 16 named "While" keeps the SeqFor's id, indexes, bracket index and layer, so
        // it takes exactly the same place in the section tree.
        var newSection = new Section(secFor.Id, 16, "While", secFor.Index, secFor.EndIndex, 
            secFor.BracketIndex, secFor.Layer, content, condition, "");

        sections.RemoveAt(forIndex);

        sections.Insert(forIndex, newSection);

        if (Analyze.AnalyzerTools.HasContent(variableSignal))
        {

            int forInternalLayer = secFor.Layer;

            int listCount = 0;
            
            // Scans backwards and stops at the first section with a lower layer, the enclosing
            // one. i ends at -1 when there is none, and then nothing is inserted.
            int i = forIndex - 1;
            
            // Walks back over siblings and their children to find the enclosing section, counting
            // siblings on the same layer as the loop that hold a marker (Elsif and Else branches hold
            // none).
            for (; i > -1 && sections[i].Layer >= forInternalLayer; i--)
            {

                if (sections[i].Layer == forInternalLayer && sections[i].SectionId is not (11 or 12 or 19 or 20))
                {
                    
                    listCount++;

                }
                
            }
            
            if (i > -1)
            {

                bool wasReplaced = false;

                string layerContent = sections[i].Content;

                int indexOfNext = 0;
                
                // Advances indexOfNext to the listCount-th "[%$InnerNext$%]" marker found from
                // position 1 on. Example: listCount 2 with markers at 5 and 40 gives 5, then 40.
                // With listCount 0 it stays 0.
                for (int j = 0; j < listCount && indexOfNext > -1 && indexOfNext < layerContent.Length - 1; j++, indexOfNext = layerContent.IndexOf("[%$InnerNext$%]", indexOfNext + 1)) { }
                
                // Confirms a marker really starts at indexOfNext and is not the last text. For
                // listCount 0 this holds only when the content begins with a marker.
                if (indexOfNext > -1 && indexOfNext < layerContent.Length - "[%$InnerNext$%]".Length && layerContent.IndexOf("[%$InnerNext$%]", indexOfNext) == indexOfNext)
                {
                    
                    //The @temp signals needs to be inserted
                    if (signalList.Count == 0)
                    {
                        
                        layerContent = layerContent.Insert(indexOfNext + "[%$InnerNext$%]".Length, "\n" + variableSignal + ";\n");

                    }
                    else if (signalList.First().Default != "" && signalList.First().Prefix == 2)
                    {
                        
                        // A variable entry (prefix 2) with a default becomes "name := default;".
                        // Any other entry with a default becomes "name <= default;" below.
                        layerContent = layerContent.Insert(indexOfNext + "[%$InnerNext$%]".Length, 
                            "\n" + signalList.First().Name + " := " + signalList.First().Default + ";\n");
                        
                    }
                    else if (signalList.First().Default != "")
                    {
                        
                        layerContent = layerContent.Insert(indexOfNext + "[%$InnerNext$%]".Length, 
                            "\n" + signalList.First().Name + " <= " + signalList.First().Default + ";\n");
                        
                    }
                    

                    // Set even when the first entry has no default and nothing was inserted, which
                    // also skips the fallback.
                    sections[i].Content = layerContent;
                    
                    wasReplaced = true;

                }
                
                // Fallback with no usable marker: the text goes to the start of the enclosing
                // content, with the operator chosen by addToBeginning rather than by the prefix.
                if (wasReplaced == false)
                {
                    
                    if (signalList.Count > 0)
                    {
                        
                        if (signalList.First().Default != "")
                        {

                            if (addToBeginning)
                            {
                                
                                layerContent = layerContent.Insert(0, signalList.First().Name + " := " + signalList.First().Default
                                                                      + ";\n");
                                
                            }
                            else
                            {

                                layerContent = layerContent.Insert(0, signalList.First().Name + " <= " + signalList.First().Default
                                                                      + ";\n");     
                                
                            }
                        }

                    }
                    else
                    {
                        
                        layerContent = layerContent.Insert(0, variableSignal + ";\n");
                        
                    }

                    sections[i].Content = layerContent;
                    
                }

            }

        }

        return sections;

    }
    
    
}
