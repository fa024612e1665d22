/*
 * Prepares parsed section lists for code generation by ordering the files and inlining SeqFunction
 * calls. SortSectionLists puts files that start with Main, CompConf, Body and Package sections
 * first, in that order, and reports any other files into the shared Error list. IncludeFunctions
 * then walks each Main, CompConf or Body file and replaces each call Section with copies of the
 * called SeqFunction's sections. It also renames clashing variables through CheckDeclarations and
 * records each call as a UsedFunction. GetParameterList, IndexOfWithSkip and ReplaceSignal parse
 * arguments and substitute names, and IncludeString collects VHDL use clauses for Body sections
 * along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelroFen.Analyze;
using MelroFen.Create.Sections;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Create.Create_2._0;

public class SectionPreprocessing
{
  /// <summary>
  /// Shared with the caller: errors are appended to the list passed to the constructor, and most
  /// call sites first check ContainsString to avoid duplicates.
  /// </summary>
  public List<string> Error;
  /// <summary>
  /// Starts null and accumulates "use work.&lt;name&gt;.all;" lines; in C#, appending to a null
  /// string yields just the new text.
  /// </summary>
  public string IncludeString;
  private readonly ProjectRoot _projectRoot;
  /// <summary>
  /// The initializer is replaced by the constructor's list, so each inlined call is recorded in the
  /// caller's list.
  /// </summary>
  private readonly List<UsedFunction> _usedFunctions = new();

  public SectionPreprocessing(List<string> err, List<UsedFunction> usedFunctions, ProjectRoot root)
  {
    _projectRoot = root;
    Error = err;
    _usedFunctions = usedFunctions;
  }

  /// <summary>
  /// Mutates list: matching files are removed from it, and any files left over are not in the
  /// result. The result holds all Main files, then CompConf, then Body, then Package, with each
  /// group in its original relative order.
  /// </summary>
  public List<List<Section>> SortSectionLists(List<List<Section>> list)
  {
    var newList = new List<List<Section>>();
    var mains = 0;
    var mainsOnPos = new List<int>();
    // Only the first section of each file decides its group; empty files are passed over here and
    // removed later.
    for (var i = 0; i < list.Count; i++)
      if (list.ElementAt(i).Count > 0
        && list.ElementAt(i).ElementAt(0).SectionId ==
        (int)Section.SectionIds.Main)
      {
        mains++;
        mainsOnPos.Add(i);
        newList.Add(list.ElementAt(i));
        list.RemoveAt(i);
        i--; // Move back to element to top does not get skipped
      }

    if (mains > 1)
    {
      var mainstring = "Main must exist only once: Files ";
      for (var i = 0; i < mainsOnPos.Count; i++)
        mainstring += mainsOnPos.ElementAt(i) + ", ";
      if (!ContainsString(Error, mainstring))
        Error.Add(mainstring);
    }

    for (var i = 0; i < list.Count; i++)
      if (list.ElementAt(i).Count > 0
        && list.ElementAt(i).ElementAt(0).SectionId ==
        (int)Section.SectionIds.CompConf) // Move Component to top
      {
        newList.Add(list.ElementAt(i));
        list.RemoveAt(i);
        i--; // Move back to element to top does not get skipped
      }

    for (var i = 0; i < list.Count; i++)
      if (list.ElementAt(i).Count > 0
        && list.ElementAt(i).ElementAt(0).SectionId ==
        (int)Section.SectionIds.Body) // Move Body to top
      {
        newList.Add(list.ElementAt(i));
        list.RemoveAt(i);
        i--; // Move back to element to top does not get skipped
      }

    for (var i = 0; i < list.Count; i++)
      if (list.ElementAt(i).Count > 0
        && list.ElementAt(i).ElementAt(0).SectionId ==
        (int)Section.SectionIds.Package) // Move Packages to top
      {
        newList.Add(list.ElementAt(i));
        list.RemoveAt(i);
        i--; // Move back to element to top does not get skipped
      }

    // Anything still in list started with another section type. Empty files are silently dropped,
    // only non-empty ones are named, and the error is added only if at least one was named.
    if (list.Count > 0)
    {
      var error = "Files have to start with Main, Component, Class or Package";
      var includes = 0;
      for (var i = 0; i < list.Count; i++)
        if (list.ElementAt(i).Count > 0)
        {
          error += list.ElementAt(i).ElementAt(0).Name + ", ";
          includes++;
        }
        else
        {
          list.RemoveAt(i);
          i--;
        }

      if (!ContainsString(Error, error))
        if (includes > 0)
          Error.Add(error);
    }

    return newList;
  }

  /// <summary>
  /// This is a substring match, not equality: a message counts as present when any existing entry
  /// contains it, so a longer entry can suppress a shorter one.
  /// </summary>
  public bool ContainsString(List<string> list, string test)
  {
    foreach (var item in list)
      if (item.Contains(test))
        return true;
    return false;
  }

  /// <summary>
  /// Inlines calls in place and returns the same mySections, or an empty list when a called
  /// function is missing or nesting exceeds the limit. Each file list must be non-empty, because
  /// its first section decides whether the file is processed.
  /// </summary>
  public List<List<Section>> IncludeFunctions(List<List<Section>> mySections)
  {
    // Lookups use this snapshot of new Section objects, so functions are still found after
    // mySections is edited below.
    var function = new List<List<Section>>();

    for (var a = 0; a < mySections.Count; a++)
    {
      var b = new List<Section>();
      for (var c = 0; c < mySections[a].Count; c++) b.Add(new Section(mySections[a][c]));
      function.Add(b);
    }

    for (var fileIndex = 0; fileIndex < mySections.Count; fileIndex++)
    {
      // Names already declared in this file; CheckDeclarations extends it so that variables from
      // later inlined calls get distinct names.
      var prevNames = new List<string>();
      if (mySections[fileIndex][0].SectionId == (int)Section.SectionIds.Main ||
          mySections[fileIndex][0].SectionId == (int)Section.SectionIds.CompConf ||
          mySections[fileIndex][0].SectionId == (int)Section.SectionIds.Body)
      {
        // Begin checking a file
        var itt = 0;
        // index and endIndex point to the last Function, SeqFunction or Prozess section seen in
        // this file; inlined argument lists and head sections go into or before it.
        var index = 0;
        var endIndex = 0;
        for (var secIdx = 0; secIdx < mySections[fileIndex].Count; secIdx++)
          // If there is no prozess or function content, the layer of begin equals -32767
          if (mySections[fileIndex][secIdx].SectionId == (int)Section.SectionIds.Body)
          {
            // Body sections named with the Body_ prefix get no use clause; this check allows
            // duplicates, unlike the project-wide pass at the end.
            if (mySections[fileIndex][secIdx].InstanceName.Length < "Body_".Length ||
                mySections[fileIndex][secIdx].InstanceName.Substring(0, "Body_".Length) != "Body_")
              IncludeString += "use work." + mySections[fileIndex][secIdx].InstanceName + ".all;\n";
          }
          else if (mySections[fileIndex][secIdx].SectionId == (int)Section.SectionIds.Function ||
                   mySections[fileIndex][secIdx].SectionId == (int)Section.SectionIds.SeqFunction ||
                   mySections[fileIndex][secIdx].SectionId == (int)Section.SectionIds.Prozess)
          {
            index = fileIndex;
            endIndex = secIdx;
          }
          else if (mySections[fileIndex][secIdx].SectionId == (int)Section.SectionIds.Section)
          {
            // Id comparing

            var layer = mySections[fileIndex][secIdx].Layer;
            var section = mySections[fileIndex][secIdx];

            // For a call, element 0 is the called name and the rest are comma-separated arguments;
            // for example, Parameter "x, f(a,b)" gives [name, "x", "f(a,b)"].
            var instanceParameter =
              GetParameterList(section, true); // Name of desired seqFunction and declared Variable-names

            var seqFunction = new List<Section>();
            // instanceParameter[0] is the called function name. When the call has no instance name
            // and no parameters, an empty name is looked up and the Count check below reports it.
            var tmp = GetFunction(instanceParameter.Count > 0 ? instanceParameter[0] : "", function);
               
            if (instanceParameter.Count > 0)
              seqFunction = tmp.functionSections;
            else
            {
              var FunctionNotFound = "SeqFunction not found: " + section.InstanceName;
              if (!ContainsString(Error, FunctionNotFound)) Error.Add(FunctionNotFound);
              return new List<List<Section>>();
            }

            var seqFunctionParameter = new List<string>();
            // Element 0 of the function parameters is its name, followed by one identifier per
            // ';'-separated declaration, so index i lines up with argument i of the call.
            if (seqFunction.Count > 0)
              seqFunctionParameter = GetParameterList(seqFunction.ElementAt(0), false);
            else
            {
              var FunctionNotFound = "SeqFunction not found: " + section.InstanceName;
              if (!ContainsString(Error, FunctionNotFound)) Error.Add(FunctionNotFound);
              return new List<List<Section>>();
            }

            // Ds collects Ids: first the call section's own Id, then the new Id of each section
            // inlined for it. Ds[0] also tags the inserted process text.
            var usedFunction = new UsedFunction(section.InstanceName, new List<int>(),
              seqFunction.ElementAt(0).Id, tmp.fileIndex, fileIndex, seqFunctionParameter, instanceParameter, "");

            usedFunction.Ds.Add(mySections[fileIndex][secIdx].Id);
            var functionLayer = -32767;
            // The call section is removed and the inlined sections take its place at secIdx.
            // secIdx is stepped back after the loop so they are scanned again, which lets nested
            // calls expand.
            mySections[fileIndex].RemoveAt(secIdx);
            // Counts the inner sections inserted for this call so they keep their source order
            // after secIdx.
            var itt2 = 0;
            
            var seqFunctionIndex = 0;
            var seqFunctionEndIndex = 0;
            var seqFunctionLayer = 0;
            var f = false;
            var pos = 1; // Position of argument list
            // Pre-scan: counts nested calls, keeps the range and layer of the last Prozess, and
            // notes the slot after the last FunctionContent section.
            for (var a = 1; a < seqFunction.Count; a++)
              if (seqFunction.ElementAt(a).SectionId == (int)Section.SectionIds.Section)
              {
                // itt is declared per file and never reset between calls, so it counts nested call
                // sections across all inlining in this file; without this cap, recursive functions
                // would keep re-expanding.
                itt++;
                if (itt > 1000) // More than 1000 nested Functions are treated as recursion
                {
                  var outp = "Recursion not supported - Function " + seqFunction.ElementAt(a).InstanceName;
                  if (!ContainsString(Error, outp)) Error.Add(outp);
                  return new List<List<Section>>();
                }
              }
              else if (seqFunction.ElementAt(a).SectionId == (int)Section.SectionIds.Prozess)
              {
                seqFunctionIndex = seqFunction.ElementAt(a).Index;
                seqFunctionEndIndex = seqFunction.ElementAt(a).EndIndex;
                seqFunctionLayer = seqFunction.ElementAt(a).Layer;
                f = true;
              }
              else if (seqFunction.ElementAt(a).SectionId == (int)Section.SectionIds.FunctionContent)
              {
                pos = a + 1;
              }

            // Without a Prozess, the head's own Index range bounds the function body. A copy of
            // the head, retyped as Prozess, is inserted after the argument list so the loop below
            // places its content like a process; f stays false.
            if (seqFunctionEndIndex == 0 && seqFunction.Count > 0)
            {
              seqFunctionIndex = seqFunction.ElementAt(0).Index;
              seqFunctionEndIndex = seqFunction.ElementAt(0).EndIndex;
              seqFunctionLayer = seqFunction.ElementAt(0).Layer;

              seqFunction.Insert(pos, new Section(seqFunction[0]));
              seqFunction[pos].SectionId = (int)Section.SectionIds.Prozess;
            }

            // Each renamed variable is appended as an extra parameter pair, so the same
            // substitution loops rename it inside every inlined section.
            foreach (var key in CheckDeclarations(seqFunction, prevNames))
            {
              seqFunctionParameter.Add(key[0]);
              instanceParameter.Add(key[1]);
            }

            // Only when a real Prozess was found is the head's substituted content appended to the
            // first section of the file that index refers to.
            if (f && mySections.Count > 0 && seqFunction.Count > 0)
            {
              for (var i = 0; i < seqFunctionParameter.Count && i < instanceParameter.Count; i++)
                seqFunction[0].Content = ReplaceSignal(seqFunction[0].Content,
                  seqFunctionParameter[i], instanceParameter[i], true);
              seqFunction[0].Content = seqFunction[0].Content.Replace("______Replace______", "");
              var strippedContent = seqFunction[0].Content;
              // RemovePointer is called until it returns false, with each pass feeding its output
              // back in.
              while (new Create2().RemovePointer(strippedContent, out strippedContent))
              {
              }

              mySections[index][0].Content += strippedContent;
            }

            for (var a = 1; a < seqFunction.Count; a++)
            {
              // Section is arumentlist
              if (seqFunction.ElementAt(a).SectionId == (int)Section.SectionIds.FunctionContent)
              {
                // Argument-list content is appended to the Parameter of the enclosing Function,
                // SeqFunction or Prozess section.
                mySections[index][endIndex].Parameter += seqFunction.ElementAt(a).Content;
                continue;
              }

              if (seqFunction.ElementAt(a).SectionId == (int)Section.SectionIds.Prozess)
              {
                // Layer shift for the function's inner sections. For example, a call at layer 3
                // and a Prozess at layer 1 give 1, so a section at layer 2 lands at layer 3, the
                // call's own layer.
                functionLayer = layer - seqFunction.ElementAt(a).Layer - 1;
                for (var i = 0; i < seqFunctionParameter.Count && i < instanceParameter.Count; i++)
                  seqFunction.ElementAt(a).Content = ReplaceSignal(seqFunction.ElementAt(a).Content,
                    seqFunctionParameter[i], instanceParameter[i],
                    true); // Replacing Variable-names inside

                seqFunction.ElementAt(a).Content =
                  seqFunction.ElementAt(a).Content.Replace("______Replace______", "");

                var findElse =
                  secIdx - 1; // search for section to add prozess defintion according to id (works for if...else...)
                // Walks back over this layer and deeper, stopping on the parent section with a
                // lower layer, which must exist. Same-layer siblings other than else, elsif and
                // begin markers are counted, starting from 1 for the call itself.
                var sectionsInOldLayer = 1;
                for (; findElse > -1 && mySections[fileIndex][findElse].Layer >= layer; findElse--)
                  if (mySections[fileIndex][findElse].Layer == layer &&
                      mySections[fileIndex][findElse].SectionId != (int)Section.SectionIds.ElseKeyword &&
                      mySections[fileIndex][findElse].SectionId != (int)Section.SectionIds.ElsifKeyword &&
                      mySections[fileIndex][findElse].SectionId != (int)Section.SectionIds.ProzessBegin &&
                      mySections[fileIndex][findElse].SectionId !=
                      (int)Section.SectionIds.FunctionContentBegin)
                    sectionsInOldLayer++;
                // Picks the sectionsInOldLayer-th InnerNext placeholder in the parent; for
                // example, two counted siblings give 3 and so the third placeholder. The first
                // search starts at offset 1, so a placeholder at position 0 is not found.
                var prozessIndex = 0;
                for (var i = 0; i < sectionsInOldLayer; i++)
                  prozessIndex =
                    mySections[fileIndex][findElse].Content.IndexOf("[%$InnerNext$%]", prozessIndex + 1);
                // With no usable placeholder, the process text is appended to the parent's
                // content. Otherwise it replaces the placeholder, preceded by a SectionStart tag
                // carrying the call's Id.
                if (prozessIndex < 1)
                {
                  mySections[fileIndex][findElse].Content = mySections[fileIndex][findElse].Content + "\n" +
                                                            seqFunction.ElementAt(a).Content;
                }
                else
                {
                  mySections[fileIndex][findElse].Content =
                    mySections[fileIndex][findElse].Content.Remove(prozessIndex, "[%$InnerNext$%]".Length);
                  mySections[fileIndex][findElse].Content =
                    mySections[fileIndex][findElse].Content.Insert(prozessIndex,
                      "[%$SectionStart" + usedFunction.Ds[0] + "$%]\n" + seqFunction.ElementAt(a)
                        .Content); // Add inner corresponding prozess before remove
                }

                continue;
              }

              // Index is compared with the range taken from the function source; sections strictly
              // inside it are body sections.
              if (seqFunction.ElementAt(a).Index > seqFunctionIndex &&
                  seqFunction.ElementAt(a).Index < seqFunctionEndIndex) // Section inside function
              {
                // functionLayer is only set by a Prozess section met earlier in this call's list,
                // so body sections before one are reported and not inlined.
                if (functionLayer == -32767)
                {
                  var layer32767 = "Sections in SeqFunction " + instanceParameter[0] +
                                   " have to be in FunctionContent";
                  if (!ContainsString(Error, layer32767)) Error.Add(layer32767);
                }
                else
                {
                  for (var i = 0; i < seqFunctionParameter.Count && i < instanceParameter.Count; i++)
                  {
                    seqFunction.ElementAt(a).Parameter = ReplaceSignal(seqFunction.ElementAt(a).Parameter,
                      seqFunctionParameter.ElementAt(i), instanceParameter.ElementAt(i), true);
                    seqFunction.ElementAt(a).Content = ReplaceSignal(seqFunction.ElementAt(a).Content,
                      seqFunctionParameter.ElementAt(i), instanceParameter.ElementAt(i), true);
                  }

                  seqFunction.ElementAt(a).Layer = seqFunction.ElementAt(a).Layer + functionLayer;
                  seqFunction[a].Parameter =
                    seqFunction.ElementAt(a).Parameter.Replace("______Replace______", "");
                  seqFunction[a].Content = seqFunction.ElementAt(a).Content.Replace("______Replace______", "");
                  // New Ids are one above the highest Id in the list, so inlined sections get Ids
                  // not in use at that moment.
                  seqFunction[a].Id = mySections[fileIndex].Max(s => s.Id) + 1;
                  usedFunction.Ds.Add(seqFunction.ElementAt(a).Id);
                  // Inserting at secIdx + itt2 keeps body sections in source order where the call
                  // was.
                  mySections[fileIndex].Insert(secIdx + itt2, seqFunction.ElementAt(a));
                  itt2++;
                }
              }
              else // Function Head or initializer
              {
                // Starts at 1 to skip the name. If the call supplied fewer arguments, the error is
                // added without the usual duplicate check and the loop ends by setting i past the
                // end.
                for (var i = 1; i < seqFunctionParameter.Count; i++)
                {
                  if (i == instanceParameter.Count)
                  {
                    Error.Add("Not all parameters connected in " + instanceParameter[0]);
                    i = seqFunctionParameter.Count;
                  }
                  else
                  {
                    seqFunction[a].Parameter = ReplaceSignal(seqFunction.ElementAt(a).Parameter,
                      seqFunctionParameter.ElementAt(i), instanceParameter.ElementAt(i), true);
                    seqFunction[a].Content = ReplaceSignal(seqFunction.ElementAt(a).Content,
                      seqFunctionParameter.ElementAt(i), instanceParameter.ElementAt(i), true);
                  }
                }

                // Head and initializer sections keep their depth relative to the function's
                // process, re-based on the layer of the enclosing section at endIndex.
                seqFunction.ElementAt(a).Layer = mySections[index][endIndex].Layer +
                                                 (seqFunction.ElementAt(a).Layer - seqFunctionLayer);
                seqFunction[a].Id = mySections[fileIndex].Max(s => s.Id) + 1;
                usedFunction.Ds.Add(seqFunction.ElementAt(a).Id);

                seqFunction.ElementAt(a).Parameter =
                  seqFunction.ElementAt(a).Parameter.Replace("______Replace______", "");
                seqFunction.ElementAt(a).Content =
                  seqFunction.ElementAt(a).Content.Replace("______Replace______", "");

                // Inserting before the enclosing section shifts it and the call position by one
                // place, so endIndex and secIdx are both incremented to keep pointing at the same
                // sections.
                mySections[fileIndex].Insert(endIndex, seqFunction[a]);
                endIndex++;
                secIdx++;
              }
            }

            secIdx--;
            _usedFunctions.Add(usedFunction);
          }
      }
    }

    // After all files, every project Body section without the Body_ prefix gets a use clause,
    // unless that exact line is already in IncludeString.
    foreach (var proj in _projectRoot.VhdpFiles)
    foreach (var t in proj.SectionList)
      if (t.SectionId == (int)Section.SectionIds.Body)
      {
        var sectionList = t;
        if (sectionList.InstanceName.Length >= "Body_".Length &&
            sectionList.InstanceName.Substring(0, "Body_".Length) == "Body_") continue;

        var str = "use work." + sectionList.InstanceName + ".all;\n";
        if (IncludeString == null || !IncludeString.Contains(str))
          IncludeString += str;
      }

    return mySections;
  }

  /// <summary>
  /// Searches the given lists first and returns the list index; then searches VhdpFiles and
  /// GhdpFiles, returning 0 as the file index. If nothing is found, it returns an empty list and
  /// -1.
  /// </summary>
  public (List<Section> functionSections, int fileIndex) GetFunction(string name, List<List<Section>> mySections)
  {
    var path = new List<Section>();
    for (var i = 0; i < mySections.Count; i++)
    {
      path = GetFunctionFromSection(name, mySections[i]);
      if (path.Count > 0)
        return (path, i);
    }

    foreach (var proj in _projectRoot.VhdpFiles)
      {
        path = GetFunctionFromSection(name, proj.SectionList);
        if (path.Count > 0)
          return (path, 0);
      }

    foreach (var proj in _projectRoot.GhdpFiles)
      {
        path = GetFunctionFromSection(name, proj.SectionList);
        if (path.Count > 0)
          return (path, 0);
      }

    return (new List<Section>(), -1);
  }

  /// <summary>
  /// Returns new Section copies of the first SeqFunction whose name matches ignoring case, plus all
  /// directly following sections with a greater Layer. Collection stops at the first section at or
  /// above its layer, and the result is empty when nothing matches.
  /// </summary>
  private List<Section> GetFunctionFromSection(string name, List<Section> mySections)
  {
    var path = new List<Section>();
    for (var i = 0; i < mySections.Count; i++)
      if (mySections.ElementAt(i).SectionId == (int)Section.SectionIds.SeqFunction)
      {
        var section = mySections.ElementAt(i);
        if (section.InstanceName.ToLower() == name.ToLower())
        {
          var layer = section.Layer;
          path.Add(new Section(section));
          for (var a = i + 1; a < mySections.Count && mySections.ElementAt(a).Layer > layer; a++)
            path.Add(new Section(mySections.ElementAt(a)));
          return path;
        }
      }

    return path;
  }

  /// <summary>
  /// Returns [old, new] name pairs for variables declared in functionSections that clash with
  /// prevNames, and adds every resulting name to prevNames. Section 0 is skipped; element 2 of the
  /// FindSignals result, when non-empty, is parsed for declared variables.
  /// </summary>
  public List<string[]> CheckDeclarations(List<Section> functionSections, List<string> prevNames)
  {
    var keys = new List<string[]>();

    if (functionSections != null && functionSections.Count > 0)
    {
      var preDeclar = new List<string>();
      var signalAnalyzer = new SignalAnalyzer();
      var signalFinder = new SignalFinder();
      for (var a = 1; a < functionSections.Count; a++)
      {
        var queer = signalFinder.FindSignals(functionSections[a].Content, functionSections[a].Layer, a,
          functionSections);
        if (queer[2] != "") // Check the Grammar and save the Variable-names in preDeclar
        foreach (var variable in signalAnalyzer.GetSignalList(queer[2]))
          preDeclar.Add(variable.Name);
      }

      foreach (var key in preDeclar)
      {
        // Example: prevNames holds a and a1 and the key is a; extension tries 1, finds a1 taken,
        // and ends at 2, giving the pair [a, a2]. A name declared twice is renamed the second
        // time, because the first was already added to prevNames.
        var extension = 0;
        var newName = key;
        if (prevNames.FindIndex(p => p.Equals(newName, StringComparison.OrdinalIgnoreCase)) !=
            -1) // If any variable needs to be renamed. Example: variable a and a0. Old a needs to be renamed to a1
        {
          var prevName = newName;
          extension++;
          while (prevNames.FindIndex(p => p.Equals(newName + extension, StringComparison.OrdinalIgnoreCase)) != -1)
            extension++;
          newName += extension;
          keys.Add(new string[] { prevName, newName });
        }

        prevNames.Add(newName);
      }
    }

    return keys;
  }

  /// <summary>
  /// With function true, splits call arguments at top-level commas and keeps each whole argument
  /// text. With false, splits declarations at ';' and keeps only the leading identifier, so "a : in
  /// bit; b : out bit" gives [name, "a", "b"]. Whitespace and control characters before each item
  /// are skipped.
  /// </summary>
  public List<string> GetParameterList(Section mySection, bool function)
  {
    var i = 0;
    char seperator;
    var parameters = new List<string>();

    if (function)
      seperator = ',';
    else
      seperator = ';';

    // An empty InstanceName adds no name entry, so the argument list then starts at index 0.
    if (mySection.InstanceName != "") parameters.Add(mySection.InstanceName);

    while (i < mySection.Parameter.Length)
    {
      while (i < mySection.Parameter.Length && mySection.Parameter[i] < '!') i++; // Skip all invisible chars: " " "\n"
      var start = i;
      if (function)
      {
        if (i < mySection.Parameter.Length)
          i = IndexOfWithSkip(mySection.Parameter, seperator, i); // Search for seperator: ";" or ","
        if (i == -1)
          i = mySection.Parameter.Length;
      }
      else
      {
        while (i < mySection.Parameter.Length && (char.IsLetterOrDigit(mySection.Parameter[i]) ||
                                                  mySection.Parameter[i] ==
                                                  '_')) // get word: letter / number / '_' until any spacer appears
          i++;
      }


      // A separator followed only by whitespace leaves start at the end of the text, so nothing is
      // added.
      if (i - start > -1 && start > -1 && i > -1 && start < mySection.Parameter.Length)
        parameters.Add(mySection.Parameter.Substring(start, i - start)); //Add parsed word to list

      if (!function)
      {
        if (i < mySection.Parameter.Length) i = IndexOfWithSkip(mySection.Parameter, seperator, i);
        if (i == -1)
          i = mySection.Parameter.Length; // Continue until next spacer appears 
      }

      if (i < mySection.Parameter.Length) i++; // Skip spacer
    }

    return parameters;
  }

  /// <summary>
  /// Finds find at or after startIndex, ignoring occurrences inside "..." literals or parenthesised
  /// groups. It returns -1 when find is absent or a quote is never closed. Example: for the text
  /// "a,b",c and ',', the comma at 2 follows the quote at 0; the closing quote is found at 4, the
  /// search resumes at 5, and 5 is returned.
  /// </summary>
  public static int IndexOfWithSkip(string text, char find, int startIndex)
  {
    var index = text.IndexOf(find, startIndex); //find the next seperator
    var ind1 = text.IndexOf('"', startIndex);
    var ind2 = text.IndexOf('(', startIndex);
    while (index > -1 && ((ind1 < index && ind1 > -1) || (ind2 < index && ind2 > -1)))
    {
      if (ind2 > ind1 && ind1 > -1 || ind2 == -1 && ind1 > -1) //skip all "..." strings that appear before
      {
        index = ind1;
        // A quote preceded by a backslash counts as escaped, and the search for the closing quote
        // continues.
        do
        {
          ind1 = text.IndexOf('"', ind1 + 1);
          if (ind1 == -1) return -1;
        } while (ind1 > -1 && text[ind1 - 1] == '\\');

        startIndex = ind1 + 1;
      }
      else if (ind2 > -1)
      {
        // Resumes just after the position that BracketIndex returns in element 1 for the bracket
        // at ind2.
        var offset = new QuickCheck(text).BracketIndex(ind2, false, false)[1] + 1;
        startIndex = offset;
      }

      index = text.IndexOf(find, startIndex);
      ind1 = text.IndexOf('"', startIndex);
      ind2 = text.IndexOf('(', startIndex);
    }

    return index;
  }

  /// <summary>
  /// Matches oldString case-insensitively as a whole name: it must not be preceded by a word
  /// character or dot and must be followed by a word boundary. So in "x.a + ab", with old name a,
  /// neither occurrence matches.
  /// </summary>
  public static string ReplaceSignal(string input, string oldString, string newString,
    bool replace = false)
  {
    var regex = new Regex(@"(?<=^|[^\w_\.])" + Regex.Escape(oldString) + @"(?=\b)", RegexOptions.IgnoreCase);
    // With replace, the new name is wrapped in underscore marker runs. The leading underscore is a
    // word character, so later calls in the same loop cannot match inside it; for example,
    // replacing a with b and then b with c leaves the first result as b. Callers strip the markers
    // afterwards.
    if (replace == true)
      return regex.Replace(input, "______Replace______" + newString +
                                  "______Replace______"); // Replacing should not replace the replaced ones again
    return regex.Replace(input, newString);
  }
}
