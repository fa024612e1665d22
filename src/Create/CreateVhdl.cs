/*
 * Turns lists of parsed Section objects into VHDL source text, one string per list whose first
 * section has id 3, 8 or 4. Create orders the lists and inlines called functions by splicing
 * copies of their sections into the caller, then feeds each section through InsertSection. Each
 * section takes a text template by its id from an XML file and fills numbered "[%$Name$%]" markers
 * left by earlier templates, so section order and the per-file state in _nextLayer, _procedureList
 * and _doubleStepList decide where text lands. Pending counters are then written out as variables
 * and resets, leftover markers are stripped, and their positions are kept for mapping output lines
 * back to sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using MelroFen.Analyze;
using MelroFen.Create.Create_2._0;
using MelroFen.Create.Sections;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Create
{
	/// <summary>
	/// Per-file state in the fields below is reset by Create at the end of every list iteration,
	/// while ErrorList and SectionLists persist across calls.
	/// </summary>
	public class CreateVhdl : ICreate
	{
		/// <summary>
		/// Each member's name is the marker text: markers are built as "[%$" + member + "$%]",
		/// sometimes followed by a number, so renaming a member changes which template markers it
		/// matches.
		/// </summary>
		private enum VhdlInputType
		{
			Dokument,
			Pins,
			Package,
			Include,
			Signals,
			Process,
			Variables,
			Previous,
			Next,
			Generic,
			InnerNext,
			OuterNext,
			Counter,
			Content,
			Parameter,
			Name,
			Rev,
			Connection,
			Ports,
			NextIf,
			NextCase,
			Start,
			End,
			InnerProcess
		}

		/// <summary>
		/// Output of the last Create call, one VHDL string per generated list; Create replaces it
		/// with a new list each time.
		/// </summary>
		public List<string> CreateString;
		private readonly string _fileName;
		/// <summary>
		/// Messages collected while sorting, inlining and generating; ContainsString keeps a
		/// message out when an existing entry already contains it.
		/// </summary>
		public List<string> ErrorList { get; set; }
		/// <summary>
		/// Instance names of id-2 sections seen in the current file; counting repeats gives each
		/// instance its number and decides when the component declaration is emitted.
		/// </summary>
		private readonly List<string> _componentCount = new List<string>();
		/// <summary>
		/// One [layer, sectionId] entry per processed section whose Id is not -1; an entry's index
		/// is the number appended to that section's Next, InnerNext, OuterNext and InnerProcess
		/// markers, so later sections find their slot by that index.
		/// </summary>
		private readonly List<int[]> _nextLayer = new List<int[]>();
		/// <summary>
		/// Counters added by step sections but not yet written out; AddProcedureCounter turns those
		/// at a layer into variable declarations and reset lines and removes them.
		/// </summary>
		private readonly List<CounterSave> _procedureList = new List<CounterSave>();
		/// <summary>
		/// Entries [layer, _nextLayer index, index of the last child placed (-1 before any), ...,
		/// sectionId] for branching sections; GetDoubleStepString reads and updates slot 2 to chain
		/// a branch's children.
		/// </summary>
		private readonly List<int[]> _doubleStepList = new List<int[]>();
		/// <summary>
		/// Deepest layer seen in the current file; the final AddProcedureCounter call flushes
		/// counters up to it.
		/// </summary>
		private int _maxLayer;
		/// <summary>
		/// Number taken from the digits of the most recently read counter name; selects which
		/// OuterNext marker receives the counter resets.
		/// </summary>
		private int _lastId;
		/// <summary>
		/// Accumulated use clauses, filled from package headers during inlining and from id-30
		/// sections, then substituted for the Include marker of each file.
		/// </summary>
		private string _includeString;
		public List<List<Section>> SectionLists { get; set; }
		private string _currentFileName;
		/// <summary>
		/// Per list, the [character offset, section Id] pairs recorded while SectionStart markers
		/// are removed; GetVhdlFileIndex uses them to map output lines back to sections.
		/// </summary>
		private List<List<int[]>> _vhdlFileIndex;

    /// <summary>
    /// Text of the file being generated; InsertSection results are written back here so
    /// RemovePointer and ReadCounter see the current state.
    /// </summary>
    private string _myCreateString = "";
    /// <summary>
    /// Copies of all sections taken before inlining starts, so function bodies are read from
    /// unedited lists while the live lists are being spliced.
    /// </summary>
    private List<List<MelroFen.Create.Sections.Section>> _mySectionsBackup = new List<List<MelroFen.Create.Sections.Section>>();

        /// <summary>
        /// fileNameP is later written into every Dokument marker of an id-3 file.
        /// </summary>
        public CreateVhdl(string fileNameP)
		{
			SectionLists = new List<List<Section>>();
			CreateString = new List<string>();
			ErrorList = new List<string>();
			_fileName = fileNameP;
		}

		/// <summary>
		/// Generates the text for every eligible list and returns CreateString; thisFile is only
		/// passed on to SignalFinder. When inlining reaches the recursion limit, IncludeFunctions
		/// returns an empty list and nothing is generated.
		/// </summary>
		public List<string> Create(ProjectFileHdp thisFile = null)
		{
			CreateString = new List<string>();
			_vhdlFileIndex = new List<List<int[]>>();
			// Sorting removes the moved lists from the passed list and drops empty lists and any
			// whose first section id is not 3, 8, 4 or 17, reporting the dropped non-empty ones in
			// ErrorList.
			SectionLists = SortSectionLists(SectionLists);

			if (SectionLists != null)
			{
				// Inlining runs once over all lists before any text is built and appends use
				// clauses to _includeString; that value is saved so each file starts from the same
				// includes plus its own id-30 additions.
				SectionLists = IncludeFunctions(SectionLists);
				var packageIncludes = _includeString;

				for (var i = 0; i < SectionLists.Count; i++)
				{
					// An index list is added for every list, generated or not, so positions in
					// _vhdlFileIndex line up with SectionLists; RemovePointer writes into the last
					// one added.
					_vhdlFileIndex.Add(new List<int[]>());
					
					// Only lists headed by an id 3, 8 or 4 section produce output, and a header
					// flagged Qsys is skipped; other lists are still read for component lookups
					// and function inlining.
					if (SectionLists.ElementAt(i).Count > 0 && (SectionLists.ElementAt(i).ElementAt(0).SectionId == 3 || SectionLists.ElementAt(i).ElementAt(0).SectionId == 8 || SectionLists.ElementAt(i).ElementAt(0).SectionId == 4))
					{
						if(!SectionLists.ElementAt(i).ElementAt(0).Qsys)
						{
							// _currentFileName only labels error messages: the header's instance
							// name, or "Main" for id 3.
							if(SectionLists.ElementAt(i).ElementAt(0).SectionId == 8 || SectionLists.ElementAt(i).ElementAt(0).SectionId == 4)
							{
								_currentFileName = SectionLists.ElementAt(i).ElementAt(0).InstanceName;
							}
							else
							{
								_currentFileName = "Main";
							}
							
								_includeString = packageIncludes;
								//Convert threads
								var list = new SignalFinder().IncludeSignals(SectionLists.ElementAt(i), thisFile);
								// Signals are merged into the sections and threads converted
								// before generation; from here on the converted list, not
								// SectionLists, is what InsertSection walks.
								list = new ThreadConverter().ConvertThread(list);

								// Sections must be inserted in list order: each one fills markers
								// left by earlier ones and records its own entry in _nextLayer.
								for (var f = 0; f < list.Count; f++)
								{
									_myCreateString = InsertSection(_myCreateString, list, f);
								}

								//Procedure Count
								_myCreateString = AddProcedureCounter(_myCreateString, 0, _maxLayer);

								//Includes
								_myCreateString = InsertPart(_myCreateString, _includeString, VhdlInputType.Include, true);
						
								//Remove the rest of the Procedures if procedure counter has failed.
								while (RemovePointer()) { }

								// By now counters have been flushed from layer 0 to _maxLayer, the
								// includes filled and every remaining marker removed by
								// RemovePointer; PostStringReplacer does the last text conversion.
								_myCreateString = new PostStringReplacer().ConvertStrings(_myCreateString);
								CreateString.Add(_myCreateString);
						}
					}
					
					// Per-file state is cleared even for skipped lists, so counters, component
					// counts and step chains never carry over into the next file.
					_myCreateString = "";
					_componentCount.Clear();
					_nextLayer.Clear();
					_procedureList.Clear();
					_doubleStepList.Clear();
					_maxLayer = 0;
				}
			}

			return CreateString;
		}

		public void SetSectionLists(List<List<Section>> l)
		{
			SectionLists = l;
		}
    
		(int, UsedFunction) ICreate.GetVhdlFileIndex(int vhdlLine, string createString, ProjectFileVhdp vhdpFile, bool findFunction) =>
			(GetVhdlFileIndex(vhdlLine, createString, vhdpFile), new UsedFunction("", new List<int>(), -1, -1, -1, new List<string>(), new List<string>(), ""));

		/// <summary>
		/// Maps a zero-based line of generated text to the Index of the section that produced it,
		/// or -1. Only _vhdlFileIndex[0] and SectionLists[0] are consulted, and the index must have
		/// been filled by a Create call first.
		/// </summary>
		public int GetVhdlFileIndex(int vhdlLine, string myCreateString, MelroFen.Models.ProjectFiles.ProjectFileVhdp vhdpFile)
		{
			int index = -1;
			int i = 0;
			if (i < _vhdlFileIndex.Count)
			{
				// Pairs are in text order and the last one whose offset has at most vhdlLine
				// newlines before it wins. Example: markers with 0, 5 and 12 newlines before them
				// and vhdlLine 7 select the second pair.
				foreach (int[] subIndex in _vhdlFileIndex[i])
				{
					if (subIndex[0] >= myCreateString.Length)
						break;

					if (System.Text.RegularExpressions.Regex.Matches(myCreateString.Substring(0, subIndex[0]), "\n").Count > vhdlLine)
						break;
					
					index = subIndex[1];
				}
        
				// The chosen Id is looked up among the first list's sections; no section with that
				// Id gives -1.
				int sectionIndex = 0;
				while (sectionIndex < SectionLists[i].Count && SectionLists[i][sectionIndex].Id != index)
					sectionIndex++;

				if (sectionIndex >= SectionLists[i].Count)
					return -1;

				return SectionLists[i][sectionIndex].Index;
			}
			return -1;	
		}
    
		/// <summary>
		/// Orders lists as every id-3 list, then id 8, then id 4, then id 17, each group in its
		/// original order. The argument is emptied of those lists as they move; what is left is
		/// reported and dropped.
		/// </summary>
		public List<List<Section>> SortSectionLists(List<List<Section>> list)
		{
			var newList = new List<List<Section>>();

			var mainFileCheck = 0;
			var dublicateList = new List<int>();

			for (var i = 0; i < list.Count; i++)
			{
				// More than one id-3 list is reported once, listing the loop positions at which
				// they were found.
				if(list.ElementAt(i).Count > 0 && list.ElementAt(i).ElementAt(0).SectionId == 3)
				{
					mainFileCheck++;
					dublicateList.Add(i);
	
					newList.Add(list.ElementAt(i));
					list.RemoveAt(i);
					i--;
				}
			}
			if(mainFileCheck > 1)
			{
				var error = "Main must exist only once: Files ";
				for(var i = 0; i < dublicateList.Count; i++)
				{
					error += dublicateList.ElementAt(i).ToString() + ", ";
				}
				if(!ContainsString(ErrorList, error))
				ErrorList.Add(error);
			}


			for (var i = 0; i < list.Count; i++)
			{
				if(list.ElementAt(i).Count > 0 && list.ElementAt(i).ElementAt(0).SectionId == 8)
				{
					newList.Add(list.ElementAt(i));
					list.RemoveAt(i);
					i--;
				}
			}

			for (var i = 0; i < list.Count; i++)
			{
				if(list.ElementAt(i).Count > 0 && list.ElementAt(i).ElementAt(0).SectionId == 4)
				{
					newList.Add(list.ElementAt(i));
					list.RemoveAt(i);
					i--;
				}
			}
			for (var i = 0; i < list.Count; i++)
			{
				if(list.ElementAt(i).Count > 0 && list.ElementAt(i).ElementAt(0).SectionId == 17)
				{
					newList.Add(list.ElementAt(i));
					list.RemoveAt(i);
					i--;
				}
			}
	
			// Leftover non-empty lists are named in one error by their first section's Name; empty
			// ones are removed without being reported.
			if(list.Count > 0)
			{
				var error = "Files have to start with Main, Component, Class or Package";
				var count = 0;
				for (var i = 0; i < list.Count; i++)
				{
					if(list.ElementAt(i).Count > 0)
					{
						error += list.ElementAt(i).ElementAt(0).Name + ", ";
						count++;
					}
					else
					{
						list.RemoveAt(i);
					}
				}
				if(!ContainsString(ErrorList, error) && count > 0)
					ErrorList.Add(error);
			}
			return newList;
		}

		/// <summary>
		/// Inlines every call section (id 1) of lists headed by id 3, 8 or 4: the call is removed
		/// and copies of the called function's sections are spliced in with formal parameter names
		/// replaced by the actual arguments. Sections inside the function's id-9 block go where the
		/// call was, other sections go just before the last id-6 section seen, and id-5 content is
		/// appended to that id-6 section's Parameter. Returns the edited lists, or an empty list
		/// when nesting exceeds the limit.
		/// </summary>
		private List<List<Section>> IncludeFunctions(List<List<Section>> mySections)
		{
			// Copies made with the Section copy constructor before any list is edited; GetFunction
			// searches these, so a function's body is found even after its own list has been
			// spliced.
			_mySectionsBackup = new List<List<MelroFen.Create.Sections.Section>>();
			
			for (var g = 0; g < mySections.Count; g++)
			{
				var newListFunSections = new List<MelroFen.Create.Sections.Section>();
				for (var f = 0; f < mySections.ElementAt(g).Count; f++)
				{
					newListFunSections.Add(new MelroFen.Create.Sections.Section(mySections.ElementAt(g).ElementAt(f)));
				}
				_mySectionsBackup.Add(newListFunSections);
			}

			for (var i = 0; i < mySections.Count; i++)
			{

				// Names declared by functions already inlined into this list; CheckDeclarations
				// renames clashes against it, so a second inline of the same function gets
				// suffixed local names.
				var prevNames = new List<string>();

				// qsys counts nested calls met in inlined bodies across this whole list and caps
				// recursion; qsysPos and qsysPosTemp remember the last id-6 section, defaulting to
				// list 0, position 0.
				int qsys = 0;
				int qsysPos = 0;
				int qsysPosTemp = 0;
				if(mySections.ElementAt(i).ElementAt(0).SectionId == 3 || mySections.ElementAt(i).ElementAt(0).SectionId == 8 || mySections.ElementAt(i).ElementAt(0).SectionId == 4)
				{
						for (var j = 0; j < mySections.ElementAt(i).Count; j++)
						{
							// A package header (id 4) whose name does not start with "Body_" adds
							// a use clause, e.g. the name util gives "use work.util.all;".
							if (mySections.ElementAt(i).ElementAt(j).SectionId == 4 && (mySections.ElementAt(i).ElementAt(j).InstanceName.Length < "Body_".Length || mySections.ElementAt(i).ElementAt(j).InstanceName.Substring(0, "Body_".Length) != "Body_"))
						{
							_includeString += "use work." + mySections.ElementAt(i).ElementAt(j).InstanceName + ".all;\n";
						}
							if(mySections.ElementAt(i).ElementAt(j).SectionId == 6)
							{
								qsysPos = i;
								qsysPosTemp = j;
							}
							else if (mySections.ElementAt(i).ElementAt(j).SectionId == 1)
							{
								var mainLayer = mySections.ElementAt(i).ElementAt(j).Layer;
								var section = mySections.ElementAt(i).ElementAt(j);
								// Arguments of the call: element 0 is the function name and the
								// rest are the values after each "=>" in order; subParaList below
								// holds the function's formal names in the same positions.
								var paraList = GetParameterList(section, true);
								var functionSections = GetFunction(paraList.ElementAt(0), _mySectionsBackup);
								if (functionSections.Count == 0)
								{
									var error = "Couldn't find function " + paraList.ElementAt(0) + " - " + _currentFileName;
									if(!ContainsString(ErrorList, error))
									ErrorList.Add(error);
									// An unknown function leaves the call section in place and the
									// scan moves on.
									continue;
								}

								var subParaList = GetParameterList(functionSections.ElementAt(0), false);

								// Marks that no id-9 section has been processed yet; it is
								// replaced when one is met in the placement loop below.
								var endLayer = -32767;
								
								// The call is removed before splicing, so position j now holds
								// whatever followed it and insertions at j + index fill the gap in
								// order.
								mySections.ElementAt(i).RemoveAt(j);
							
								int index = 0;
								bool thisProject = false;

								int start = 0;
								int end = 0;
								int layer = 0;
								bool isAfterBegin = false;
								int returnIndex = 1;
								// Pre-scan of the function body: a nested call sets thisProject
								// and counts toward the limit of 1000, id 9 gives the range and
								// layer of the content block, and id 5 sets returnIndex to just
								// after it.
								for(var g = 1; g < functionSections.Count; g++)
								{
									if(functionSections.ElementAt(g).SectionId == 1)
									{
										thisProject = true;
										qsys++;
										if(qsys > 1000)
										{
											var error = "Recursion not supported - Function " + functionSections.ElementAt(g).InstanceName;
											if(!ContainsString(ErrorList, error))
											ErrorList.Add(error);
											return new List<List<Section>>();
										}
									}
									else if(functionSections.ElementAt(g).SectionId == 9)
									{
										start = functionSections.ElementAt(g).Index;
										end = functionSections.ElementAt(g).EndIndex;
										layer = functionSections.ElementAt(g).Layer;
										isAfterBegin = true;
									}
									else if(functionSections.ElementAt(g).SectionId == 5)
									{
										returnIndex = g + 1;
									}
								}

								// Without an id-9 section, the header's own range and layer act as
								// the content block, and a copy of the header relabelled id 9 is
								// inserted after the last id-5 section (or at position 1), so its
								// Content is spliced at the call site below.
								if(end == 0 && functionSections.Count > 0)
								{
									start = functionSections.ElementAt(0).Index;
									end = functionSections.ElementAt(0).EndIndex;
									layer = functionSections.ElementAt(0).Layer;

									functionSections.Insert(returnIndex, new MelroFen.Create.Sections.Section(functionSections.ElementAt(0)));
									functionSections[returnIndex].SectionId = 9;
								}

								// Renamed locals are appended as extra formal/actual pairs, so the
								// same ReplaceSignal passes that bind parameters also apply the
								// renames.
								foreach (var declaration in CheckDeclarations(functionSections, prevNames))
								{
									subParaList.Add(declaration[0]);
									paraList.Add(declaration[1]);		
								}

								// Only when the function had its own id-9 section is the header's
								// content bound, stripped of markers by Create2.RemovePointer and
								// appended to the first section of list qsysPos.
								if(isAfterBegin)
								{

									if(mySections.Count > 0 && functionSections.Count > 0)
									{
										for(var h = 0; h < subParaList.Count && h < paraList.Count; h++)
										{
											functionSections.ElementAt(0).Content = ReplaceSignal(functionSections.ElementAt(0).Content, subParaList.ElementAt(h), paraList.ElementAt(h));
										}

										var content = functionSections.ElementAt(0).Content;
										while(new MelroFen.Create.Create_2._0.Create2().RemovePointer(content, out content)){} 
										mySections[qsysPos][0].Content += content;
										
									}
								}
								
                // Second pass places the body, checking in this order: id-5 declarations, the id-9
                // content, sections inside the content range, and all remaining sections.
                for (var h = 1; h < functionSections.Count; h++)
                {
                  if (functionSections.ElementAt(h).SectionId == 5)
                  {
                    mySections.ElementAt(qsysPos).ElementAt(qsysPosTemp).Parameter += functionSections.ElementAt(h).Content;
                  }
                  else if (functionSections.ElementAt(h).SectionId == 9)
                  {
                    // endLayer shifts body sections under the caller: a call at layer 3 and an
                    // id-9 section at layer 1 give 1, so a body section at layer 2 lands at 3, or
                    // at 4 when the body contains its own call.
                    endLayer = mainLayer - functionSections.ElementAt(h).Layer - 1;

                    for (var n = 0; n < subParaList.Count && n < paraList.Count; n++)
                    {
                      functionSections.ElementAt(h).Content = ReplaceSignal(functionSections.ElementAt(h).Content, subParaList.ElementAt(n), paraList.ElementAt(n));
                    }

                    // Walks back over earlier siblings and their children to the enclosing section
                    // at index a, counting k, the call's position among siblings at mainLayer (1
                    // for the first).
                    var a = j - 1;
                    var k = 1;
                    while (a > -1 && mySections[i][a].Layer >= mainLayer)
                    {
                      if (mySections[i][a].Layer == mainLayer)
                      {
                        k++;
                      }
                      a--;
                    }

                    // The k-th InnerNext marker of the parent is swapped for the function content;
                    // when none is found past position 0, the content is appended on a new line
                    // instead.
                    var index2 = 0;
                    for (var p = 0; p < k; p++)
                    {
                      index2 = mySections[i][a].Content.IndexOf("[%$InnerNext$%]", index2 + 1);
                    }

                    if (index2 < 1)
                    {
                      mySections[i][a].Content = mySections[i][a].Content + "\n" + functionSections[h].Content;
                    }
                    else
                    {
                      mySections[i][a].Content = mySections[i][a].Content.Remove(index2, "[%$InnerNext$%]".Length);
                      mySections[i][a].Content = mySections[i][a].Content.Insert(index2, functionSections[h].Content);
                    }
                  }
                  else if (functionSections.ElementAt(h).Index > start && functionSections.ElementAt(h).Index < end)
                  {
                    if (endLayer == -32767)
                    {
                      var error = "Sections in SeqFunction " + paraList.ElementAt(0) + " have to be in FunctionContent";
                      if (!ContainsString(ErrorList, error))
                        ErrorList.Add(error);
                    }
                    else
                    {
                      for (var n = 0; n < subParaList.Count && n < paraList.Count; n++)
                      {
                        functionSections.ElementAt(h).Parameter = ReplaceSignal(functionSections.ElementAt(h).Parameter, subParaList.ElementAt(n), paraList.ElementAt(n));
                        functionSections.ElementAt(h).Content = ReplaceSignal(functionSections.ElementAt(h).Content, subParaList.ElementAt(n), paraList.ElementAt(n));
                      }

                      if (thisProject)
                      {
                        functionSections.ElementAt(h).Layer = functionSections[h].Layer + endLayer + 1;
                      }
                      else
                      {
                        functionSections.ElementAt(h).Layer = functionSections[h].Layer + endLayer;
                      }

                      // index advances so the next body section lands after this one, keeping the
                      // function's order at the call site.
                      mySections.ElementAt(i).Insert(j + index, functionSections.ElementAt(h));
                      index++;
                    }
                  }
                  else
                  {
                    // Sections outside the content block bind parameters from position 1; when the
                    // call has fewer arguments than formals, an error is added and the loop ends.
                    for (var n = 1; n < subParaList.Count; n++)
                    {
                      if (n == paraList.Count)
                      {
                        ErrorList.Add("Not all parameters connected in " + paraList.ElementAt(0));
                        n = subParaList.Count;
                        continue;
                      }

                      functionSections.ElementAt(h).Parameter = ReplaceSignal(functionSections.ElementAt(h).Parameter, subParaList.ElementAt(n), paraList.ElementAt(n));
                      functionSections.ElementAt(h).Content = ReplaceSignal(functionSections.ElementAt(h).Content, subParaList.ElementAt(n), paraList.ElementAt(n));
                    }

                    // Relayered relative to the last id-6 section: its layer plus the section's
                    // depth below the content block's layer.
                    functionSections.ElementAt(h).Layer = mySections.ElementAt(qsysPos).ElementAt(qsysPosTemp).Layer + (functionSections.ElementAt(h).Layer - layer);

                    // Inserted before that id-6 section; incrementing qsysPosTemp keeps it
                    // pointing at the same section.
                    mySections.ElementAt(i).Insert(qsysPosTemp, functionSections.ElementAt(h));
                    index++;
                    qsysPosTemp++;
                  }
                }
                // Steps back so the loop revisits position j, which now holds the first spliced
                // section; nested calls in inlined bodies are expanded the same way, which is why
                // qsys caps the count.
                j--;
              }
            }
					}
			}
			return mySections;
		}

		/// <summary>
		/// Finds the first id-7 section whose InstanceName equals name, searching list by list, and
		/// returns it followed by copies of the sections right after it that are deeper than it.
		/// The header is added as is, not copied; no match gives an empty list.
		/// </summary>
		private List<Section> GetFunction(string name, List<List<Section>> mySections)
		{
			var sections = new List<Section>();
			for(var i = 0; i < mySections.Count; i++)
			{
				for(var j = 0; j < mySections.ElementAt(i).Count; j++)
				{
					if(mySections.ElementAt(i).ElementAt(j).SectionId == 7)
					{
						var thisSection = mySections.ElementAt(i).ElementAt(j);
						if(thisSection.InstanceName == name)
						{
							var layer = thisSection.Layer;
							
							sections.Add(thisSection);
							
							for(var k = j + 1; k < mySections.ElementAt(i).Count && mySections.ElementAt(i).ElementAt(k).Layer > layer; k++)
							{
								sections.Add(new Section(mySections.ElementAt(i).ElementAt(k)));
							}
							return sections;
						}
					}
				}
			}
			return sections;
		}

		/// <summary>
		/// Collects the names each body section from index 1 declares, the third output of
		/// SignalFinder.FindSignals parsed by SignalAnalyzer, and returns [old, new] pairs for
		/// those that clash case-insensitively with prevNames. A new name takes the smallest free
		/// numeric suffix: with "a" and "a1" taken, "a" becomes "a2". Every name, renamed or not,
		/// is added to prevNames.
		/// </summary>
		public List<string[]> CheckDeclarations(List<Section> functionSections, List<string> prevNames)
		{
			var safeIndex = new List<string[]>();

			if(functionSections != null)
			{
				if(functionSections.Count > 0)
				{
					var functionSignals = new List<string>();
					var analyzer = new SignalAnalyzer();
					var signalFinder = new SignalFinder();

					for(var i = 1; i < functionSections.Count; i++)
					{
						var outputs = signalFinder.FindSignals(functionSections[i].Content, functionSections[i].Layer, i, functionSections);
						
						if(outputs[2] != "")
						{
							var signals = analyzer.GetSignalList(outputs[2], false, 2, 0);

							foreach(var name in signals)
							{
								functionSignals.Add(name.Name);
							}
						}
					}
					
					foreach(var signal in functionSignals)
					{
							var name = signal;
							var extension = 0;
							if(prevNames.FindIndex(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)) != -1)
							{
								var oldName = name;

								extension++;
								while(prevNames.FindIndex(x => x.Equals(name + extension, StringComparison.OrdinalIgnoreCase)) != -1)
									extension++;
									// Runs once after the while loop has found a free suffix, not
									// inside it.
									name = name + extension;

								safeIndex.Add(new[]{oldName, name});
							}
							prevNames.Add(name);
					}
				}
			}
			
			return safeIndex;
		}

		/// <summary>
		/// Splits a section's Parameter into names, preceded by its InstanceName when that is
		/// non-empty. With function set, items are ',' separated and each value after "=&gt;" is
		/// taken, so "a =&gt; x, b =&gt; y" gives [name, x, y]; otherwise items are ';' separated
		/// and only each item's first word is kept, so "a : in bit; b : out bit" gives [name, a,
		/// b].
		/// </summary>
		private List<string> GetParameterList(Section mySection, bool function)
		{
			var index = 0;
			char seperator;
			var parameter = new List<string>();
			if(function)
			{
				seperator = ',';
			}
			else
			{
				seperator = ';';
			}
			
			if(mySection.InstanceName != "")
			{
				parameter.Add(mySection.InstanceName);
			}

			while (index < mySection.Parameter.Length)
			{
				if(mySection.Parameter.IndexOf("=>", index) > -1 && function)
				{
					index = mySection.Parameter.IndexOf("=>", index) + 2;
				}

				// Leading whitespace and control characters (below '!') are skipped; the item then
				// runs to a blank or the separator.
				while(index < mySection.Parameter.ToCharArray().Length && mySection.Parameter.ToCharArray()[index] < '!')
					index++;
				int startIndex = index;

				while(index < mySection.Parameter.ToCharArray().Length && mySection.Parameter.ToCharArray()[index] > ' ' && mySection.Parameter.ToCharArray()[index] != seperator)
					index++;

				// In call mode the item is cut at the next separator rather than the first blank,
				// so a value with spaces such as "a and b" stays whole.
				if(function)
				{
					if(index < mySection.Parameter.Length)
						index = mySection.Parameter.IndexOf(seperator, index);
					if(index == -1)
						index = mySection.Parameter.Length;
				}

				if( index - startIndex > -1 && startIndex > -1 && index > -1 && startIndex < mySection.Parameter.Length)
					parameter.Add(mySection.Parameter.Substring(startIndex, index - startIndex));

				// Moves past the separator; without one, the index goes to the string's length and
				// the loop ends.
				if(index < mySection.Parameter.Length)
					index = mySection.Parameter.IndexOf(seperator, index);
				if(index == -1)
					index = mySection.Parameter.Length;

				if(index < mySection.Parameter.Length)
					index++;
			}
			return parameter;
		}

		/// <summary>
		/// Replaces whole-word occurrences only. A match next to a letter, digit or '_' is left
		/// alone. After a replacement the search continues behind the inserted text, so a
		/// replacement that contains oldString is not matched again.
		/// </summary>
		private string ReplaceSignal(string input, string oldString, string newString)
		{
			int index = input.IndexOf(oldString);
			
			while(index > -1)
			{
				try{
					if(!(index > 0 && (char.IsLetterOrDigit(input[index - 1]) || input[index - 1] == '_')))
					{ 
						if(!(index + oldString.Length < input.Length && (char.IsLetterOrDigit(input[index + oldString.Length]) || input[index + oldString.Length] == '_')))
						{
							input = input.Remove(index, oldString.Length);
							input = input.Insert(index, newString);
							// Example: replacing "a" by "a_1" at index 4 leaves index at 6, so the
							// next search starts at 7, just after the inserted text.
							index += newString.Length - 1;
						}
					}
					index = input.IndexOf(oldString, index + 1);
				}
				catch (Exception)
				{
					index = -1;
				}
			}
			return input;
		}

		/// <summary>
		/// Finishes an id-19 or id-20 branch of an id-18 section: writes the branch number into
		/// Rev, names the counter StepIf&lt;n&gt; after the opener's _nextLayer index, queues a B
		/// counter when the branch has step children, and records the branch in _doubleStepList so
		/// its children can chain.
		/// </summary>
		private string HandleElseStep(int currentSection, List<Section> sectionList, string text, MelroFen.Create.Sections.Section mySection, bool procedureSectionInside)
		{
			// Branch number starts at 2 and grows by one for each earlier section at this layer
			// back to the id-18 opener; the first branch gets 2, the second 3.
			var layer = 2;
			for (var i = currentSection - 1; i < sectionList.Count && sectionList.ElementAt(i).SectionId != 18; i--)
			{
				if(sectionList.ElementAt(i).Layer == sectionList.ElementAt(currentSection).Layer)
				{
					layer++;
				}
			}
			var count = layer;
			text = InsertPart(text, count + "", VhdlInputType.Rev, true);

			var stepIf = currentSection - 1;
			for(; stepIf > -1 && sectionList.ElementAt(stepIf).SectionId != 18; stepIf--){}

			// When every section between the opener and this one appended one _nextLayer entry,
			// subtracting their count from the current size gives the opener's index, the number
			// used in its counter name.
			var stepIfNumber = _nextLayer.Count - (currentSection - stepIf);
			text = InsertPart(text, "StepIf" + stepIfNumber, VhdlInputType.Counter, true);
			// The B counter's range continues the branch count through the later branches at this
			// layer.
			if(procedureSectionInside)
			{
				for(var i = currentSection + 1; i < sectionList.Count && (sectionList.ElementAt(i).Layer > sectionList.ElementAt(currentSection).Layer || sectionList.ElementAt(i).SectionId == 19 || sectionList.ElementAt(i).SectionId == 20); i++)
				{
					if(sectionList.ElementAt(i).Layer == sectionList.ElementAt(currentSection).Layer)
					{
						layer++;
					}
				}
				AddCounter(mySection.Layer + 1, "StepIf" + stepIfNumber + "B", layer + "");
			}
			
			// Slot 2 starts at -1 so the branch's first child takes its InnerNext slot.
			int[] save = new [] {mySection.Layer, _nextLayer.Count, -1, -1, mySection.SectionId};
			_doubleStepList.Add(save);
			return text;
		}

		/// <summary>
		/// Counterpart of HandleElseStep for id-22 branches of an id-21 section: the counter is
		/// StepCase&lt;n&gt; and later branches are found by id 22.
		/// </summary>
		private string HandleCaseStep(int currentSection, List<Section> sectionList, string text, MelroFen.Create.Sections.Section mySection, bool procedureSectionInside)
		{
			// Numbering starts at 1 here, so the first branch after the id-21 opener gets 1 and
			// the second 2.
			var layer = 1;
			for(var i = currentSection - 1; i < sectionList.Count && sectionList.ElementAt(i).SectionId != 21 ; i--)
			{
				if(sectionList.ElementAt(i).Layer == sectionList.ElementAt(currentSection).Layer)
				{
					layer++;
				}
			}
			var count = layer;
			text = InsertPart(text, count + "", VhdlInputType.Rev, true);

			var stepCase = currentSection - 1;
			for(; stepCase > -1 && sectionList.ElementAt(stepCase).SectionId != 21; stepCase--){}

			var stepCaseNumber = _nextLayer.Count - (currentSection - stepCase);
			text = InsertPart(text, "StepCase" + stepCaseNumber, VhdlInputType.Counter, true);
			if(procedureSectionInside)
			{
				for(var i = currentSection + 1; i < sectionList.Count && (sectionList.ElementAt(i).Layer > sectionList.ElementAt(currentSection).Layer || sectionList.ElementAt(i).SectionId == 22); i++)
				{
					if(sectionList.ElementAt(i).Layer == sectionList.ElementAt(currentSection).Layer)
					{
						layer++;
					}
				}
				AddCounter(mySection.Layer + 1, "StepCase" + stepCaseNumber + "B", layer + "");
			}
			
			int[] save = new [] {mySection.Layer, _nextLayer.Count, -1, -1, mySection.SectionId};
			_doubleStepList.Add(save);
			return text;
		}

		/// <summary>
		/// Looks up the id-8 list whose header InstanceName equals name and returns [its port
		/// Parameter, the Parameter of its first id-25 section or ""], setting qsys from the
		/// header. Missing or repeated definitions are reported; with repeats the last match
		/// supplies the result.
		/// </summary>
		private string[] GetComponentPorts(string name, out bool qsys)
		{
			var result = "";
			var generic = "";
			qsys = false;
			var counter = 0;
			for(var i = 0; i < SectionLists.Count; i++)
			{
				if(SectionLists.ElementAt(i).Count > 0 && SectionLists.ElementAt(i).ElementAt(0).SectionId == 8 && SectionLists.ElementAt(i).ElementAt(0).InstanceName == name)
				{
					counter++;
					result = SectionLists.ElementAt(i).ElementAt(0).Parameter;

					qsys = SectionLists.ElementAt(i).ElementAt(0).Qsys;

					var j = 0;
					while(SectionLists.ElementAt(i).Count > j && SectionLists.ElementAt(i).ElementAt(j).SectionId != 25)
					{
						j++;
					}
					if(j < SectionLists.ElementAt(i).Count && SectionLists.ElementAt(i).ElementAt(j).SectionId == 25)
					{
						generic = SectionLists.ElementAt(i).ElementAt(j).Parameter;
					}
				}
			}
			if(counter == 0)
			{
				var error = "Couldn't find Component " + name + " - " + _currentFileName;
				if(!ContainsString(ErrorList, error))
				ErrorList.Add(error);
			}
			else if(counter > 1)
			{
				var error = "Found multiple definitions of " + name + " - " + _currentFileName;
				if(!ContainsString(ErrorList, error))
				ErrorList.Add(error);
			}

			return new [] {result, generic};
		}

		/// <summary>
		/// Splits map entries into [port entries, generic entries]: an entry goes to the second
		/// when its leading identifier occurs as a whole word in genericParameter. Example: "WIDTH
		/// =&gt; 8,\nclk =&gt; c" with generic "WIDTH : natural" gives ["clk =&gt; c", "WIDTH =&gt;
		/// 8,\n"]. An empty genericParameter returns the parameter unchanged.
		/// </summary>
		internal static string[] SeparateGeneric(string parameter, string genericParameter)
		{
			var x = "";
			var y = "";
			if(genericParameter != "")
			{
				var i = 0;
				while (i < parameter.Length)
				{
					while(i < parameter.Length && parameter.ElementAt(i) < '!')
						i++;
					int start = i;

					while(i < parameter.Length && (char.IsLetterOrDigit(parameter.ElementAt(i)) || parameter.ElementAt(i) == '_'))
						i++;
					

					var j = genericParameter.IndexOf(parameter.Substring(start, i - start));
					var f = true;
					// Checks each occurrence until one has no letter, digit or '_' on either side;
					// f becomes false when such a whole-word match is found.
					while(j > -1 & f)
					{
						if(j > -1)
						{	
							if(j == 0 || !(char.IsLetterOrDigit(genericParameter.ElementAt(j - 1)) || genericParameter.ElementAt(j - 1) == '_'))
							{
								if(!(j + i - start < genericParameter.Length && (char.IsLetterOrDigit(genericParameter.ElementAt(j + i - start)) || genericParameter.ElementAt(j + i - start) == '_')))
								{
									f = false;
								}
							} 
						}
						j = genericParameter.IndexOf(parameter.Substring(start, i - start), j + 1);
					}
					if(!f)
					{
						while (i < parameter.Length && parameter.ElementAt(i) != ',')
							i++;

						i++;
						while(i < parameter.Length && (parameter.ElementAt(i) < '!' && parameter.ElementAt(i) != '\n'))
							i++;

						if(i < parameter.Length)
							y += parameter.Substring(start, i + 1 - start);
						else
							y += parameter.Substring(start);
						continue;
					}

					while (i < parameter.Length && parameter.ElementAt(i) != ',')
						i++;

					i++;
					while(i < parameter.Length && (parameter.ElementAt(i) < '!' && parameter.ElementAt(i) != '\n'))
						i++;

					if(i < parameter.Length)
						x += parameter.Substring(start, i + 1 - start);
					else
						x += parameter.Substring(start);
				}
			}
			else
			{
				return new [] {parameter, ""};
			}

			return new [] {x, y};
		}

		/// <summary>
		/// Queues a counter to be declared and reset when its layer is flushed by
		/// AddProcedureCounter.
		/// </summary>
		private void AddCounter(int layer, string counter, string range)
		{
			_procedureList.Add(new CounterSave(counter, layer, range));
		}
  
		/// <summary>
		/// Number of pending non-B counters at layer or shallower, used as extra indentation: with
		/// counters at layers 1 and 2 and layer 2, procedure true gives 2 and false gives 1. No
		/// pending counters gives 0 in both modes.
		/// </summary>
		private int ProcedureCount(int layer, bool procedure)
		{
			if(_procedureList.Count > 0)
			{
				var result = -1;
				if(procedure)
				{
					result = 0;
				}
				for (var i = 0; i < _procedureList.Count; i++)
				{
					if(_procedureList.ElementAt(i).Layer <= layer && _procedureList.ElementAt(i).Counter.Last() != 'B')
					{
						result++;
					}
				}
				return result;
			}
			return 0;
		}

		/// <summary>
		/// For each layer from startLayer to lastLayer, takes that layer's counters out of
		/// _procedureList, writes their reset lines before every OuterNext marker numbered by the
		/// last counter read, and writes their declarations at the Variables marker, each indented
		/// to the marker's current layer.
		/// </summary>
		private string AddProcedureCounter(string text, int startLayer, int lastLayer)
		{
			for(var i = startLayer; i <= lastLayer; i++)
			{
				var lists = ReadCounter(i);
				if(lists[0].Count > 0)
				{

					var content = "";
					var variables = "";
					for (var f = 0; f < lists[0].Count; f++)
					{
						content += lists[0].ElementAt(f);
						if(lists[1].Count > f)
						variables += lists[1].ElementAt(f);
					}
					// _lastId is read after ReadCounter has set it, so the resets go to the
					// OuterNext slot of the last counter at this layer.
					content = AddIndent(content, GetLayer(text, VhdlInputType.OuterNext, _lastId));
					variables = AddIndent(variables, GetLayer(text, VhdlInputType.Variables));
					text = InsertPartNextWithIdAll(text, content, VhdlInputType.OuterNext, _lastId);
					text = InsertPartNext(text, variables, VhdlInputType.Variables, GetLayer(text, VhdlInputType.Variables));
				}
			}
			return text;
		}

		/// <summary>
		/// Builds, for every counter at exactly this layer, a reset statement and a VARIABLE
		/// declaration, removes the counter, and sets _lastId from the digits in its name, e.g.
		/// "StepIf12B" gives 12.
		/// </summary>
		private List<string>[] ReadCounter(int layer)
		{
			var contentsList = new List<string>();
			var variables = new List<string>();
			for (var i = 0; i < _procedureList.Count; i++)
			{
				if(_procedureList.ElementAt(i).Layer == layer)
				{
					long.TryParse(_procedureList.ElementAt(i).Range, out var range);
					var pointer = _procedureList.ElementAt(i).Counter;
					var digits = "";
					for(var j = 0; j < pointer.Length; j++)
					{
						if(char.IsDigit(pointer[j]))
							digits += pointer.Substring(j, 1);
					}
					int.TryParse(digits, out var num);

					// Counters other than StepCase B counters with range 1 reset to '0', the rest
					// to 0; StepIf and StepCase B counters also set their base counter, the name
					// without the trailing B, to '1'.
					var start = (pointer.Last() == 'B' && pointer.Contains("StepCase"));

					string content;
					if(range == 1 && !start)
					{
						content = "\n" + pointer + " := '0';";
					}
					else
					{
						content = "\n" + pointer + " := 0;";
					}
					
					if(pointer.Last() == 'B' && pointer.Contains("StepIf"))
					{
						content += "\n" + pointer.Substring(0, pointer.Length - 1) + " := '1';";
					}

					if(start)
					{
						content += "\n" + pointer.Substring(0, pointer.Length - 1) + " := '1';";
					}
					contentsList.Add(content);

					// Range 1 declares STD_LOGIC, above 1 a bounded NATURAL, and anything else,
					// including -1 or text that is not a number, an unbounded NATURAL.
					string variable;
					if(range == 1){
						variable = "VARIABLE " + pointer + " : STD_LOGIC := '0';";
					}
					else if(range > 1)
					{
						variable = "VARIABLE " + pointer + " : NATURAL RANGE 0 TO " + range + " := 0;";
					}
					else
					{
						variable = "VARIABLE " + pointer + " : NATURAL := 0;";
					}

					
					// A declaration already present in _myCreateString is not added again, so a
					// counter name reused in the file is declared once.
					if(!_myCreateString.Contains(variable))
						variables.Add("\n" + variable);

					_lastId = num;
					_procedureList.RemoveAt(i);
					i--;
				}
			}
			return new [] {contentsList, variables};
		}

		/// <summary>
		/// Picks the marker a section should fill inside a branching section, searching entries
		/// newest first. If an entry is one layer up and is the enclosing section (lastOuterId),
		/// the first child gets InnerNext&lt;entry index&gt;, later ones OuterNext&lt;previous
		/// child's index&gt;, and the entry records myId. If an entry is at this layer and is the
		/// preceding sibling (lastId), a step section gets the OuterNext of the nearest entry at or
		/// before it with section id 18, 16, 15, 21 or 0. "" lets the caller fall back.
		/// </summary>
		private string GetDoubleStepString(int myLayer, int sectionId, int myId, int lastId, int lastOuterId)
		{
			var result = "";
			for(var i = _doubleStepList.Count - 1; i > -1; i--)
			{
				if(_doubleStepList.ElementAt(i)[0] + 1 == myLayer && _doubleStepList.ElementAt(i)[1] == lastOuterId)
				{	
					if(_doubleStepList.ElementAt(i)[2] == -1)
					{
						result = "[%$InnerNext" + _doubleStepList.ElementAt(i)[1] + "$%]";
					}
					else
					{
						result = "[%$OuterNext" + _doubleStepList.ElementAt(i)[2] + "$%]";
					}
					_doubleStepList.ElementAt(i)[2] = myId;
					return result;
				}

				if(_doubleStepList.ElementAt(i)[0] == myLayer && _doubleStepList.ElementAt(i)[1] == lastId)
				{
					var next = i;
					
					while(next > -1 && _doubleStepList.ElementAt(next)[4] != 18 && _doubleStepList.ElementAt(next)[4] != 16 && _doubleStepList.ElementAt(next)[4] != 15 && _doubleStepList.ElementAt(next)[4] != 21 && _doubleStepList.ElementAt(next)[4] != 0)
					{
						next--;
					}
					
					if(IsProcedureSection(sectionId) && next > -1)
					{
						result = "[%$OuterNext" + _doubleStepList.ElementAt(next)[1] + "$%]";
					}

					return result;
				}
			}
			return result;
		}

		/// <summary>
		/// Drops entries deeper than newLayer: once a section at layer 2 arrives, chains recorded
		/// for layer 3 and deeper are closed.
		/// </summary>
		private void CheckDoubleStepList(int newLayer)
		{
			for(var i = 0; i < _doubleStepList.Count; i++)
			{
				if(_doubleStepList.ElementAt(i)[0] > newLayer)
				{
					_doubleStepList.RemoveAt(i);
					i--;
				}
			}
		}

		/// <summary>
		/// Indents every line after the first by two spaces per layer, placed after the line's
		/// existing leading blanks; blanks before the first visible character of the whole text are
		/// dropped and whitespace-only lines are not indented. Example: "a\n  b" at layer 1 gives
		/// "a\n    b". The first line takes the column of the marker it replaces.
		/// </summary>
		private string AddIndent(string text, int layer)
		{
			var result = "";
			var start = false;
			var first = true;
			for(var i = 0; i < text.Length; i++)
			{
				char c = text.ToCharArray()[i];
				if(!start && c > ' ')
				{
					start = true;
					if(first)
					{
						first = false;
					}
					else
					{
						for(var j = 0; j < layer; j++)
						{
							result += "  ";
						}
					}
				}

				if(!first)
				{
					result += text.Substring(i, 1);
				}


				if(start && c == '\n')
				{
					start = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Case-insensitive search for word as a whole word, with no letter, digit or '_' on either
		/// side, from startIndex; -1 when none. E.g. "CLK" is found in "rising_edge(clk)" at 12 but
		/// not in "clk_en".
		/// </summary>
		private int NextWord(string content, string word, int startIndex)
		{
			var next = content.IndexOf(word, startIndex, StringComparison.OrdinalIgnoreCase);
			if(next == -1)
			{
				return -1;
			}

			while((next > 0 && (char.IsLetterOrDigit(content.ElementAt(next - 1)) || content.ElementAt(next - 1) == '_')) || (next + word.Length < content.Length && (char.IsLetterOrDigit(content.ElementAt(next + word.Length)) || content.ElementAt(next + word.Length) == '_')))
			{
				next = content.IndexOf(word, next + 1, StringComparison.OrdinalIgnoreCase);

				if(next == -1)
				{
					return -1;
				}
			}
			return next;
		}

		/// <summary>
		/// Estimates a marker's layer by counting spaces between it and the preceding newline at
		/// half a layer each, so four spaces of indent give 2; a missing marker gives 0.
		/// Convert.ToInt32 rounds a half to the nearest even number.
		/// </summary>
		private int GetLayer(string text, VhdlInputType type, int number)
		{
			var index = text.IndexOf("[%$" + type + number + "$%]");
			double layer = 0;

			if(index > -1)
			{
				for(var i = index; text.ToCharArray()[i] != '\n'; i--)
				{
					if(text.ToCharArray()[i] == ' ')
					{
						layer += 0.5;
					}
				}
			}

			return Convert.ToInt32(layer);
		}

		/// <summary>
		/// Same count as the numbered overload, for an unnumbered marker.
		/// </summary>
		private int GetLayer(string text, VhdlInputType type)
		{
			var index = text.IndexOf("[%$" + type + "$%]");
			double layer = 0;
			if(index > -1)
			{
				for(var i = index; text.ToCharArray()[i] != '\n'; i--)
				{
					if(text.ToCharArray()[i] == ' ')
					{
						layer += 0.5;
					}
				}
			}
			return Convert.ToInt32(layer);
		}

		/// <summary>
		/// Reads the template for sectionId: the text of element Section&lt;id&gt; under Sections
		/// in Assets/xml/SectionDefinition.xml in the application's base directory, or "" when that
		/// element is absent. The file is loaded again on every call.
		/// </summary>
		private string GetSectionString(int sectionId)
		{
			var xmlValue = new XPathDocument(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "xml", "SectionDefinition.xml"));
			var nav = xmlValue.CreateNavigator();
			nav.MoveToRoot();
			var nodeIt = nav.Select("//Sections/Section" + sectionId);
			nodeIt.MoveNext();

			if(nodeIt.Count > 0)
			{
				return nodeIt.Current!.Value;
			}
			return "";
		}

		/// <summary>
		/// True when s has any non-whitespace character; an empty string gives false.
		/// </summary>
		internal static bool HasContent(string s)
		{
			var content = s;
			for (var i = 0; i < content.Length; i++) 
			{
				if(!char.IsWhiteSpace(content[i]))
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Ids 0, 15, 16 and 18 to 22 are the sections that InsertPartInNext and
		/// GetDoubleStepString chain through OuterNext markers and that add ProcedureCount
		/// indentation to their content.
		/// </summary>
		private bool IsProcedureSection(int sectionId)
		{
			if(sectionId == 0 || sectionId == 15 || sectionId == 16 || sectionId == 18 
				|| sectionId == 19 || sectionId == 20 || sectionId == 21 || sectionId == 22)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Ends every line containing search with the separator unless it already ends in one, then
		/// removes the block's last separator. With map false, "a : in bit\nb : out bit" becomes "a
		/// : in bit;\nb : out bit"; with map true, lines with "=&gt;" are ended with ',' instead.
		/// </summary>
		internal static string AddLineEndParameter(string code, bool map)
		{
			string search;
			string lineEnd;
			char seperator;
			if(map)
			{
				search = "=>";
				lineEnd = ",";
				seperator = ',';
			}
			else
			{
				search = ":";
				lineEnd = ";";
				seperator = ';';
			}

			var index = 0;
			var end = code.Length - 1;
			index = code.IndexOf(search, index, StringComparison.CurrentCultureIgnoreCase);
			while(index > -1 && index < end)
			{
				var lineEndIndex = index;
				while(lineEndIndex < code.Length && code[lineEndIndex] != '\n' && code[lineEndIndex] != seperator)
					lineEndIndex++;

				// index moves past the line so the next search starts on the following line.
				if(lineEndIndex < code.Length - 1)
				{
					index = lineEndIndex + 1;
				}
				else
				{
					index = code.Length - 1;
				}

				// Backs up over trailing blanks to the last visible character, after which the
				// separator is inserted unless that character already is one.
				while(lineEndIndex > 0 && lineEndIndex < code.Length && code[lineEndIndex] < '!')
					lineEndIndex--;

				if(lineEndIndex > 0 && lineEndIndex < code.Length && code[lineEndIndex] != seperator)
				{
					code = code.Insert(lineEndIndex + 1, lineEnd);
				}
				else if(lineEndIndex == code.Length)
				{
					code += lineEnd;
					end++;
				}
				index = code.IndexOf(search, index, StringComparison.CurrentCultureIgnoreCase);
			}

			// The block's final separator, added or present, is removed, since the last item of a
			// VHDL port, generic or map list takes none.
			var last = end;
			while(last > 0 && last < code.Length && code[last] != seperator)
				last--;

			if(last > 0 && last < code.Length)
			{
				code = code.Remove(last, 1);
			}
			return code;
		}

		/// <summary>
		/// Adds one section's template to text and returns the new text. Before placing, counters
		/// opened deeper than this section are flushed and deeper step chains dropped, because a
		/// shallower section closes those blocks. The template is chosen by id and sometimes
		/// swapped for a variant after looking ahead at later sections; its generic markers are
		/// numbered with _nextLayer.Count, the index this section receives when it is appended at
		/// the end.
		/// </summary>
		private string InsertSection(string text, List<Section> sectionList, int currentSection)
		{
			var result = text;
			var mySection = sectionList.ElementAt(currentSection);

			if(mySection.Layer > _maxLayer)
			{
				_maxLayer = mySection.Layer;
			}

			//Add Counter for unfinished Proceduring
			if(_procedureList.Count > 0 && _procedureList.Last().Layer > mySection.Layer)
			{
				var lastLayer = _procedureList.Last().Layer;
				text = AddProcedureCounter(text, mySection.Layer + 1, lastLayer);
				result = text;
			}
			
			//Double StepList Update
			CheckDoubleStepList(mySection.Layer);
			
			var insertString = GetSectionString(mySection.SectionId);

			var layer = 0;
			var branchOut = false;
			// For id 18, counts the id-19 and id-20 branches that follow at the same layer,
			// skipping their deeper children; any branches select a variant template, and an id-20
			// branch among them sets branchOut.
			if(mySection.SectionId == 18)
			{
				for(var i = currentSection + 1; i < sectionList.Count && (sectionList.ElementAt(i).Layer > sectionList.ElementAt(currentSection).Layer  || sectionList.ElementAt(i).SectionId == 19 || sectionList.ElementAt(i).SectionId == 20); i++)
				{
					if(sectionList.ElementAt(i).Layer == sectionList.ElementAt(currentSection).Layer)
					{
						layer++;
						if(sectionList.ElementAt(i).SectionId == 20)
						{
							branchOut = true;
						}
					}
				}
				if(layer > 0)
				{
					if(branchOut)
					{
						insertString = GetSectionString(181);
					}
					else
					{
						insertString = GetSectionString(184);
					}
				}
			}

			var layerCounter = 0;
			// For id 21, layerCounter counts sections one layer deeper until the block ends; it
			// later sizes the B counter.
			if(mySection.SectionId == 21)
			{
				for(var i = currentSection + 1; i < sectionList.Count && (sectionList.ElementAt(i).Layer > sectionList.ElementAt(currentSection).Layer + 1 || sectionList.ElementAt(i).SectionId == 22); i++)
				{
					if(sectionList.ElementAt(i).Layer == sectionList.ElementAt(currentSection).Layer + 1)
					{
						layerCounter++;
					}
				}
			}

			// procedureSectionInside is true when any direct child satisfies IsProcedureSection;
			// without one, ids 16, 18, 19 and 20 switch to their alternative templates.
			var procedureSectionInside = false;
			//Double Steps
			if(mySection.SectionId == 18 || mySection.SectionId == 19 || mySection.SectionId == 20 || mySection.SectionId == 16 || mySection.SectionId == 21 || mySection.SectionId == 22)
			{
				for(var i = currentSection + 1; !procedureSectionInside && i < sectionList.Count && sectionList.ElementAt(i).Layer > sectionList.ElementAt(currentSection).Layer; i++)
				{
					if(sectionList.ElementAt(i).Layer == sectionList.ElementAt(currentSection).Layer + 1 && IsProcedureSection(sectionList.ElementAt(i).SectionId))
					{
						procedureSectionInside = true;
					}
				}

				if(!procedureSectionInside)
				{
					switch(sectionList.ElementAt(currentSection).SectionId)
					{
						case 16:
							insertString = GetSectionString(162);
							break;
						case 18:
							if(layer > 0)
							{
								if(branchOut)
								{
									insertString = GetSectionString(183);
								}
								else
								{
									insertString = GetSectionString(185);
								}
							}
							else
							{
								insertString = GetSectionString(182);
							}
							break;
						case 19:
							insertString = GetSectionString(192);
							break;
						case 20:
							insertString = GetSectionString(202);
							break;
					}
				}
			}

			// For id 6, the first direct child whose Parameter contains rising_edge or
			// falling_edge as a word, or is exactly "null", selects template 61: "CLK" is replaced
			// by the name inside the parentheses, e.g. "rising_edge(sysclk)" gives sysclk, or
			// removed for "null". Otherwise template 6 is used.
			if(sectionList.ElementAt(currentSection).SectionId == 6)
			{
				insertString = "";
				var moveToEnd = -1;
				var rising = -1;
				var falling = -1;
				var equals = -1;
				var word = "";
				for(var i = currentSection + 1; i < sectionList.Count && moveToEnd == -1 && sectionList[currentSection].Layer < sectionList[i].Layer; i++)
				{
					if(sectionList[i].Layer == sectionList[currentSection].Layer + 1)
					{
						word = sectionList.ElementAt(i).Parameter;
						rising = NextWord(word, "rising_edge", 0);
						falling = NextWord(word, "falling_edge", 0);

						if(word == "null")
						{
							equals = 0;
						}
				
						if(rising > -1 || falling > -1 || equals > -1)
						{
							moveToEnd = i;
						}
					}
				}
				
				if(moveToEnd > -1) 
				{
					if(equals > -1)
					{
						insertString = GetSectionString(61).Replace("CLK", "");
					}
					else
					{
						var endFirst = rising + "rising_edge".Length;
						// falling_edge wins when both words appear in the same parameter.
						if(falling > -1)
						{
							endFirst = falling + "falling_edge".Length;
						}
						while(endFirst < word.Length && word.ElementAt(endFirst) != '(')
							endFirst++;
            
						endFirst++;
            
						while(endFirst < word.Length && word.ElementAt(endFirst) < '!')
							endFirst++;
            
						var endSecond = endFirst;
            
						while(endSecond < word.Length && (char.IsLetterOrDigit(word.ElementAt(endSecond)) || word.ElementAt(endSecond) == '_'))
							endSecond++;
            
						// The name is only taken when some character follows it; a name running to
						// the end of the text leaves insertString empty, so template 6 is used.
						if(endSecond < word.Length && endFirst < word.Length)
						{
							var clkName = word.Substring(endFirst, endSecond - endFirst);
							insertString = GetSectionString(61).Replace("CLK", clkName);
						}
					}
				}

				if(insertString == "")
				{
					insertString = GetSectionString(6);
				}
			}


			if(mySection.SectionId == 10 && mySection.Parameter == "null")
			{
				insertString = GetSectionString(101);
			}

			// Numbering ties each marker to this section: children later address InnerNext<n> or
			// OuterNext<n> by a parent's or sibling's _nextLayer index. SectionStart carries the
			// section Id instead, for the line map built in RemovePointer.
			insertString = insertString.Replace("[%$Next$%]", "[%$Next" + _nextLayer.Count + "$%]");
			insertString = insertString.Replace("[%$InnerNext$%]", "[%$InnerNext" + _nextLayer.Count + "$%]");
			insertString = insertString.Replace("[%$OuterNext$%]", "[%$OuterNext" + _nextLayer.Count + "$%]");
			insertString = insertString.Replace("[%$StartContent$%]", "[%$StartContent" + _nextLayer.Count + "$%]");
			insertString = insertString.Replace("[%$InnerProcess$%]", "[%$InnerProcess" + _nextLayer.Count + "$%]");
			insertString = insertString.Replace("[%$SectionStart$%]", "[%$SectionStart" + mySection.Id + "$%]\n");

			// InnerNext markers in the section's own Content get the same number, so children can
			// land inside it.
			mySection.Content = mySection.Content.Replace("[%$InnerNext$%]", "[%$InnerNext" + _nextLayer.Count + "$%]");

			switch(mySection.SectionId)
			{
				// File header: the template is appended, content goes before the Process marker,
				// which stays for later sections, and ports fill Pins; with no ports the ';'
				// before the Pins marker is removed. Every Dokument marker gets _fileName.
				case 3:
					text += insertString;
					text = InsertPartNext(text, AddIndent(mySection.Content, 1), VhdlInputType.Process, 1);
						
						if (mySection.Parameter != "")
						{
							text = InsertPart(text, AddIndent(AddLineEndParameter(mySection.Parameter,false), 1), VhdlInputType.Pins, false);
						}
						else
						{
							text = text.Remove(text.LastIndexOf(';', text.IndexOf("[%$Pins$%]")), 1);
						}

					result = InsertPart(text, _fileName, VhdlInputType.Dokument, true);
					break;
				// Same pattern for id 8, using the Ports marker and writing the header's
				// InstanceName into every Name marker.
				case 8:
					text += insertString;
					if(mySection.Parameter == "")
					{
						text = text.Remove(text.LastIndexOf(';', text.IndexOf("[%$Ports$%]")), 1);
					}
					text = InsertPart(text, AddIndent(AddLineEndParameter(mySection.Parameter, false), 1), VhdlInputType.Ports, false);
					text = InsertPartNext(text, AddIndent(mySection.Content, 1), VhdlInputType.Process, 1);
						
					result = InsertPart(text, mySection.InstanceName, VhdlInputType.Name, true);
					break;
				// Places one instance: leftover Connection markers from the previous instance are
				// cleared, then the instance's map is split into port and generic entries using
				// the declaration GetComponentPorts finds.
				case 2:
					text = text.Replace("[%$Connection$%]", "");
					
					var components = GetComponentPorts(mySection.InstanceName, out var qsys);
					var generics = SeparateGeneric(mySection.Parameter, components[1]);

					// A whole-word CLK in the port part, or a Qsys component, selects template 211
					// instead of this section's own template.
					var clock = NextWord(generics[0], "CLK", 0);//test for CLK in Port
					text = InsertPart(text, "", VhdlInputType.Generic, true);
					_componentCount.Add(mySection.InstanceName);
					// Nested instances go into the InnerProcess slot of the nearest earlier
					// section with a smaller layer, and the slot's marker is written back after
					// them so further nested items append in order.
					if(mySection.Layer > 1)
					{
						var j = _nextLayer.Count - 1;
						while(_nextLayer[j][0] >= mySection.Layer)
							j--;

						if(qsys || clock > -1)
						{
							text = text.Replace("[%$InnerProcess" + j + "$%]", AddIndent(GetSectionString(211).Replace("[%$Process$%]", "") + "\n[%$InnerProcess" + j + "$%]", mySection.Layer));
						}
						else
						{
							text = text.Replace("[%$InnerProcess" + j + "$%]", AddIndent(insertString.Replace("[%$Process$%]", "") + "\n[%$InnerProcess" + j + "$%]", mySection.Layer));
						}
					}
					else if(qsys || clock > -1)
					{
						text = InsertPart(text, AddIndent(GetSectionString(211), mySection.Layer), VhdlInputType.Process, false);
					}
					else
					{
						text = InsertPart(text, AddIndent(insertString, mySection.Layer), VhdlInputType.Process, false);
					}
					
					text = InsertPart(text, mySection.InstanceName, VhdlInputType.Name, true);

					// count is how many instances of this component the file has so far, including
					// this one; the first instance also emits the component declaration with its
					// generic and port lists.
					var count = 0;
					foreach(var name in _componentCount)
					{
						if(name == mySection.InstanceName)
						{
							count++;
						}
					}

					text = InsertPart(text, count + "", VhdlInputType.Rev, true);

					if(generics[1] != "")
					{
						text = InsertPart(text, AddIndent(GetSectionString(251), 1), VhdlInputType.Generic, false);
						text = InsertPart(text, AddIndent(AddLineEndParameter(generics[1], true), mySection.Layer + 1), VhdlInputType.Pins, false);
					}

					text = InsertPartNext(text, AddIndent(AddLineEndParameter(generics[0], true), mySection.Layer + 1), VhdlInputType.Connection, mySection.Layer + 1);

					text = InsertPart(text, "", VhdlInputType.Generic, true);

					if(count == 1)
					{
						string componentCode;
						if(qsys)
						{
							componentCode = GetSectionString(281);
						}
						else
						{
							componentCode = GetSectionString(28);
						}
						text = InsertPart(text, AddIndent(componentCode, 1), VhdlInputType.Signals, false);
						text = InsertPart(text, mySection.InstanceName, VhdlInputType.Name, true);

						if(components[1] != "")
						{
							text = InsertPart(text, AddIndent(GetSectionString(25), 1), VhdlInputType.Generic, false);
							text = InsertPart(text, AddIndent(AddLineEndParameter(components[1], false), 2), VhdlInputType.Pins, false);
						}

						text = InsertPart(text, AddIndent(AddLineEndParameter(components[0], false), 2), VhdlInputType.Ports, false);
					}
					result = text;
					break;
				case 5:
					// At layer 1 the content joins the Signals area and keeps the marker; deeper,
					// it consumes the first Variables marker.
					if(mySection.Layer == 1)
					{
						if(mySection.Content != "")
						result = InsertPartNext(text, AddIndent(mySection.Content, 1), VhdlInputType.Signals, 1);
					}
					else
					{
						if(mySection.Content != "")
						result = InsertPart(text, AddIndent(mySection.Content, 1), VhdlInputType.Variables, false);
					}
					break;
				case 6:
					// Every Variables marker so far is cleared before the template is placed, so
					// the Parameter added at the end can only reach a Variables marker that
					// appears from here on.
					text = InsertPart(text, "", VhdlInputType.Variables, true);
					if(mySection.Layer > 1)
					{
						var j = _nextLayer.Count - 1;
						// Finds the most recent enclosing section by layer, and uses its
						// InnerProcess slot, numbered by its _nextLayer index as in case 2.
						while(_nextLayer[j][0] >= mySection.Layer)
							j--;
						
						text = text.Replace("[%$InnerProcess" + j + "$%]", AddIndent(insertString.Replace("[%$Process$%]", "") + "\n[%$InnerProcess" + j + "$%]", mySection.Layer));
					}
					else
					{
						text = InsertPart(text, AddIndent(insertString, mySection.Layer), VhdlInputType.Process, false);
					}
					
					// A named section gets "name : " in front; otherwise its Name markers are
					// cleared.
					if(mySection.InstanceName != "")
					{
						text = InsertPart(text, mySection.InstanceName + " : ", VhdlInputType.Name, false);
					}
					else
					{
						text = InsertPart(text, "", VhdlInputType.Name, true);
					}
					
					// Content goes into this section's own numbered InnerNext slot, which stays
					// open for its children.
					if(mySection.Content != "")
						text = InsertPartNextWithId(text, AddIndent(mySection.Content, mySection.Layer + 1), VhdlInputType.InnerNext, _nextLayer.Count, mySection.Layer + 1);
					if(mySection.Parameter != "")
						result = InsertPartNext(text, AddIndent(mySection.Parameter, mySection.Layer + 1), VhdlInputType.Variables, mySection.Layer + 1);
					else
						result = text;
					break;
				// Any NextIf marker left at this layer by an earlier chain is removed, the
				// template goes where InsertPartInNext points, and the template's own NextIf
				// marker is renamed NextIf<layer> so ids 11 and 12 at this layer can attach to it.
				case 10:
					text = text.Replace("[%$NextIf" + mySection.Layer + "$%]", "");
					text = InsertPartInNext(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer - 1, false)), mySection);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					text = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + 1), VhdlInputType.Content, false);
					result = InsertPart(text, "[%$NextIf" + mySection.Layer + "$%]", VhdlInputType.NextIf, false);
					break;
				// Ids 11 and 12 replace NextIf<layer> with their template and renumber the
				// template's own NextIf, so the chain can continue; 12 also fills Parameter.
				case 11:
					text = InsertPartNextWithId(text, AddIndent(insertString, mySection.Layer  + ProcedureCount(mySection.Layer - 1, false)), VhdlInputType.NextIf, mySection.Layer, -1);
					text = InsertPart(text, "[%$NextIf" + mySection.Layer + "$%]", VhdlInputType.NextIf, false);
					result = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + 1), VhdlInputType.Content, false);
					break;
				case 12:
					text = InsertPartNextWithId(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer - 1, false)), VhdlInputType.NextIf, mySection.Layer, -1);
					text = InsertPart(text, "[%$NextIf" + mySection.Layer + "$%]", VhdlInputType.NextIf, false);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					result = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + 1), VhdlInputType.Content, false);
					break;
				// Ids 13 and 14 chain the same way through NextCase markers; 14 sits one layer
				// below its id-13 section and so addresses NextCase<layer - 1>.
				case 13:
					text = text.Replace("[%$NextCase" + mySection.Layer + "$%]", "");
					text = InsertPartInNext(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer - 1, false)), mySection);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					result = InsertPart(text, "[%$NextCase" + mySection.Layer + "$%]", VhdlInputType.NextCase, false);
					break;
				case 14:
					text = InsertPartNextWithId(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer - 1, false)), VhdlInputType.NextCase, mySection.Layer - 1, -1);
					text = InsertPart(text, "[%$NextCase" + (mySection.Layer - 1) + "$%]", VhdlInputType.NextCase, false);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					result = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + 1), VhdlInputType.Content, false);
					break;
				// Indented by the pending counters at this layer or shallower; the counter named
				// Name plus this section's _nextLayer index fills every Counter marker and is
				// queued with range 1.
				case 15:
					text = InsertPartInNext(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer, true)), mySection);
					text = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + ProcedureCount(mySection.Layer, true) + 1), VhdlInputType.Content, false);
					result = InsertPart(text, mySection.Name + _nextLayer.Count, VhdlInputType.Counter, true);
					
					AddCounter(mySection.Layer, mySection.Name + _nextLayer.Count, "1");
					break;
				// Like id 15 with a Parameter; when a direct child is a step section, a second
				// counter with a B suffix is queued one layer deeper.
				case 16:
					text = InsertPartInNext(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer, true)), mySection);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					text = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + ProcedureCount(mySection.Layer, true) + 1), VhdlInputType.Content, false);
					
					result = InsertPart(text, mySection.Name + _nextLayer.Count, VhdlInputType.Counter, true);
					AddCounter(mySection.Layer, mySection.Name + _nextLayer.Count, "1");
					if(procedureSectionInside)
						AddCounter(mySection.Layer + 1, mySection.Name + _nextLayer.Count + "B", "1");
					break;
				// Parameter 1 queues a counter with range 2; any other value, including text that
				// is not a number, queues an unbounded one. The section's Parameter is overwritten
				// with that range.
				case 0:
					text = InsertPartInNext(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer, true)), mySection);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					result = InsertPart(text, mySection.Name + _nextLayer.Count, VhdlInputType.Counter, true);
					int.TryParse(mySection.Parameter, out var intTest);
					if (intTest < 2 && intTest > 0)
					{
						mySection.Parameter = "2";
					}
					else
					{
						mySection.Parameter = "-1";
					}
					AddCounter(mySection.Layer, mySection.Name + _nextLayer.Count, mySection.Parameter);
					break;
				// The B counter's range is the number of following branches plus one, e.g. two
				// id-19/id-20 branches give 3; the _doubleStepList entry lets the first child take
				// this section's InnerNext slot.
				case 18:
					text = text.Replace("[%$NextIf" + mySection.Layer + "$%]", "");
					text = InsertPartInNext(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer, true)), mySection);
					text = InsertPart(text, "[%$NextIf" + mySection.Layer + "$%]", VhdlInputType.NextIf, true);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					text = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + ProcedureCount(mySection.Layer, true) + 1), VhdlInputType.Content, false);
					result = InsertPart(text, mySection.Name + _nextLayer.Count, VhdlInputType.Counter, true);
					
					AddCounter(mySection.Layer, mySection.Name + _nextLayer.Count, "1");
					if(procedureSectionInside)
						AddCounter(mySection.Layer + 1, mySection.Name + _nextLayer.Count + "B", (layer + 1) + "");
					int[] save = new [] {mySection.Layer, _nextLayer.Count, -1, -1, mySection.SectionId};
					_doubleStepList.Add(save);
					break;
				// Replaces NextIf<layer> with its template; with step children it adds template
				// 191 carrying its own InnerNext number, then renumbers all remaining NextIf
				// markers for the next branch, and HandleElseStep finishes the counter work.
				case 19:
					text = InsertPartNextWithId(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer, true)), VhdlInputType.NextIf, mySection.Layer, -1);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					text = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + ProcedureCount(mySection.Layer, true) + 1), VhdlInputType.Content, false);
					if(procedureSectionInside)
					{
						var nextStart = GetSectionString(191).Replace("[%$InnerNext$%]", "[%$InnerNext" + _nextLayer.Count + "$%]");
						text = InsertPartNextWithId(text, AddIndent(nextStart, mySection.Layer + ProcedureCount(mySection.Layer, true)), VhdlInputType.NextIf, mySection.Layer, -1);
					}
					text = InsertPart(text, "[%$NextIf" + mySection.Layer + "$%]", VhdlInputType.NextIf, true);
					result = HandleElseStep(currentSection, sectionList, text, mySection, procedureSectionInside);
					break;
				// Same steps as id 19 without a Parameter, using template 201.
				case 20:
					text = InsertPartNextWithId(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer, true)), VhdlInputType.NextIf, mySection.Layer, -1);
					text = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + ProcedureCount(mySection.Layer, true) + 1), VhdlInputType.Content, false);
					if(procedureSectionInside)
					{
						var nextStart = GetSectionString(201).Replace("[%$InnerNext$%]", "[%$InnerNext" + _nextLayer.Count + "$%]");
						text = InsertPartNextWithId(text, AddIndent(nextStart, mySection.Layer + ProcedureCount(mySection.Layer, true)), VhdlInputType.NextIf, mySection.Layer, -1);
					}
					text = InsertPart(text, "[%$NextIf" + mySection.Layer + "$%]", VhdlInputType.NextIf, true);
					result = HandleElseStep(currentSection, sectionList, text, mySection, procedureSectionInside);
					break;
				// Opens a chain through NextCase<layer>; its B counter is sized from layerCounter
				// plus one.
				case 21:	
					text = text.Replace("[%$NextCase" + mySection.Layer + "$%]", "");
					text = InsertPartInNext(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer, true)), mySection);
					text = InsertPart(text, "[%$NextCase" + mySection.Layer + "$%]", VhdlInputType.NextCase, true);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					result = InsertPart(text, mySection.Name + _nextLayer.Count, VhdlInputType.Counter, true);
					
					AddCounter(mySection.Layer, mySection.Name + _nextLayer.Count, "1");
					if(procedureSectionInside)
						AddCounter(mySection.Layer + 1, mySection.Name + _nextLayer.Count + "B", (layerCounter + 1) + "");
					int[] save17 = new [] {mySection.Layer, _nextLayer.Count, -1, -1, mySection.SectionId};
					_doubleStepList.Add(save17);
					break;
				// Attaches to NextCase<layer - 1>; template 221 or 222 follows depending on step
				// children, indented one less than the branch, and HandleCaseStep numbers the
				// branch and its counter.
				case 22:	
					text = InsertPartNextWithId(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer, true)), VhdlInputType.NextCase, mySection.Layer - 1, -1);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					if(procedureSectionInside)
					{
						var nextStart = GetSectionString(221).Replace("[%$InnerNext$%]", "[%$InnerNext" + _nextLayer.Count + "$%]");
						text = InsertPartNextWithId(text, AddIndent(nextStart, mySection.Layer + ProcedureCount(mySection.Layer, true) - 1), VhdlInputType.NextCase, mySection.Layer - 1, -1);
					}
					else
					{
						var nextStart = GetSectionString(222).Replace("[%$InnerNext$%]", "[%$InnerNext" + _nextLayer.Count + "$%]");
						text = InsertPartNextWithId(text, AddIndent(nextStart, mySection.Layer + ProcedureCount(mySection.Layer, true) - 1), VhdlInputType.NextCase, mySection.Layer - 1, -1);
					}
					text = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + ProcedureCount(mySection.Layer, true)), VhdlInputType.Content, false);
					
					text = InsertPart(text, "[%$NextCase" + (mySection.Layer - 1) + "$%]", VhdlInputType.NextCase, true);
					result = HandleCaseStep(currentSection, sectionList, text, mySection, procedureSectionInside);
					break;
				case 23:
					text = InsertPartInNext(text, AddIndent(insertString, mySection.Layer + ProcedureCount(mySection.Layer - 1, false)), mySection);
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					result = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + 1), VhdlInputType.Content, false);
					break;
				// Inside a block or a package list, content not starting with "#Body" joins the
				// Signals area, keeping the marker when only one Signals marker exists and taking
				// the first otherwise. All other content has a leading "#Body" stripped and goes
				// before the Process marker.
				case 24:
					if(mySection.Layer > 1 || sectionList.First().SectionId == 4)
					{
						if(mySection.Content.IndexOf("#Body") != 0)
						{
							if(text.IndexOf("[%$Signals$%]", text.IndexOf("[%$Signals$%]") + 1) == -1)
							{
								result = InsertPartNext(text, AddIndent(mySection.Content, 1), VhdlInputType.Signals, 1);
							}
							else
							{
								result = InsertPart(text, AddIndent(mySection.Content, 1), VhdlInputType.Signals, false);
							}
							break;
						}
					}
					if(mySection.Content.IndexOf("#Body") == 0)
					{
						mySection.Content = mySection.Content.Substring("#Body".Length);
					}
					result = InsertPartNext(text, AddIndent(mySection.Content, 1), VhdlInputType.Process, 1);
					break;
				// Generic block at indent 1, with its entries terminated by AddLineEndParameter at
				// indent 2.
				case 25:
					text = InsertPart(text, AddIndent(insertString, 1), VhdlInputType.Generic, false);
					result = InsertPart(text, AddIndent(AddLineEndParameter(mySection.Parameter, false), 2), VhdlInputType.Pins, false);
					break;
				// A name such as "Body_util" becomes "body util". When text has no Package marker
				// yet, the template is put in front of all text.
				case 4:
					if(mySection.InstanceName.Length > "Body_".Length && mySection.InstanceName.Substring(0, "Body_".Length) == "Body_")
					{
						mySection.InstanceName = "body " + mySection.InstanceName.Substring("Body_".Length);
					}
					if(text.IndexOf("[%$Package$%]") == -1)
					{
						text = insertString + "\n" + text;
					}
					else
					{
						text = InsertPart(text, AddIndent(insertString, mySection.Layer), VhdlInputType.Package, false);
					}

					// Only as the list's first section does the header's Content, followed by a
					// new Signals marker, become what fills the Content marker.
					if(currentSection == 0)
					{
						mySection.Parameter = mySection.Content + "\n[%$Signals$%]";
					}

					text = InsertPart(text, mySection.InstanceName, VhdlInputType.Name, true);
					text = InsertPart(text, AddIndent(mySection.Parameter, 1), VhdlInputType.Content, false);
					// When any section is id 27 or has content starting with "#Body", template 41
					// is added once at the Package marker and named after this header.
					foreach(var sl in sectionList)
					{
						if(sl.SectionId == 27 || (sl.Content.IndexOf("#Body") == 0))
						{
							text = InsertPart(text, AddIndent(GetSectionString(41), mySection.Layer), VhdlInputType.Package, false);
							text = InsertPart(text, mySection.InstanceName, VhdlInputType.Name, false);
							break;
						}
					}
					result = text;
					break;
				// Content placed by InsertPartInNext like other nested sections, indented one
				// level less than the layer and counter count would give.
				case 26:
					result = InsertPartInNext(text, AddIndent(mySection.Content.Replace("[%$InnerNext$%]", "[%$InnerNext" + _nextLayer.Count + "$%]"), mySection.Layer + ProcedureCount(mySection.Layer - 1, false) - 1), mySection);
					break;
				// Function declaration: Parameter is split at the word return and the first ';'
				// after it into the return type and the parameter list, e.g. "return integer; a :
				// bit" gives " integer" and " a : bit". A missing return is reported and the
				// parenthesised Parameter marker removed.
				case 27:
					if(sectionList.First().SectionId == 4)
					{
						text = InsertPartNext(text, AddIndent(GetSectionString(271), 1), VhdlInputType.Signals, 1);
						text = InsertPartNext(text, AddIndent(insertString + "\n[%$Process$%]", 1), VhdlInputType.Process, 1);
					}
					else if(text.IndexOf("[%$Signals$%]", text.IndexOf("[%$Signals$%]") + 1) == -1)
					{
						text = InsertPart(text, AddIndent(insertString + "\n[%$Signals$%]", 1), VhdlInputType.Signals, false);
					}
					else
					{
						text = InsertPart(text, AddIndent(insertString, 1), VhdlInputType.Signals, false);
					}
					text = InsertPart(text, mySection.InstanceName, VhdlInputType.Name, true);
					var returnIndex = NextWord(mySection.Parameter, "return", 0);
					var origIndex = returnIndex;
					if(returnIndex == -1)
					{
						var error = "Found no return value for function " + mySection.InstanceName + " - " + _currentFileName;
						if(!ContainsString(ErrorList, error))
						ErrorList.Add(error);
					}
					else
					{
						returnIndex = mySection.Parameter.IndexOf(';', returnIndex);
					}
					
					var parameter = mySection.Parameter.Substring(returnIndex + 1);

					if(!HasContent(parameter) || returnIndex == -1)
					{
						text = text.Replace("([%$Parameter$%])", "");
					}
					else
					{
						text = InsertPart(text, AddLineEndParameter(parameter, false), VhdlInputType.Parameter, false);
					}

					
					if (returnIndex != -1) 
					{
						text = InsertPart(text, mySection.Parameter.Substring(origIndex + "return".Length, returnIndex - (origIndex + "return".Length)), VhdlInputType.Parameter, false);
					}
					else
					{
						text = InsertPart(text, "", VhdlInputType.Parameter, false);
					}

					// For package lists two templates were placed above, so the same two
					// insertions fill the second pair of Parameter markers.
					if(sectionList.First().SectionId == 4)
					{
						if(!HasContent(parameter) || returnIndex == -1)
						{
							text = text.Replace("([%$Parameter$%])", "");
						}
						else
						{
							text = InsertPart(text, AddLineEndParameter(parameter, false), VhdlInputType.Parameter, false);
						}

						if (returnIndex != -1) 
						{
							text = InsertPart(text, mySection.Parameter.Substring(origIndex + "return".Length, returnIndex - (origIndex + "return".Length)), VhdlInputType.Parameter, false);
						}
						else
						{
							text = InsertPart(text, "", VhdlInputType.Parameter, false);
						}
					}
					
					text = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + 1), VhdlInputType.Content, false);

						result = text;
					break;
				// Turns a list of names into use clauses appended to _includeString: names
				// starting with "IEEE." in any case become "use <name>.all;", the rest "use
				// work.<name>.all;". Items come from AnalyzerTools.CreateWordList and from
				// splitting on ',', keeping pieces longer than one character.
				case 30:
					var paraList = AnalyzerTools.CreateWordList(mySection.Parameter);

					for(var i = 0; i < mySection.Parameter.Length;)
					{
						while(i < mySection.Parameter.Length - 1 && mySection.Parameter[i] < '!')
							i++;

						var comma = mySection.Parameter.IndexOf(',', i);
						if(comma == -1)
						{
							comma = mySection.Parameter.Length;
						}
						
						if(comma - i > 1)
						{
							paraList.Add(mySection.Parameter.Substring(i, comma - i));						
						}
						i = comma + 1;
					}

					foreach(var para in paraList)
					{
						if(para.IndexOf("IEEE.", StringComparison.OrdinalIgnoreCase) == 0)
						{
							_includeString += "use " + para + ".all;\n";
						}
						else
						{
							_includeString += "use work." + para + ".all;\n";
						}
					};

					break;
				// Placed like a nested process; Rev gets its ordinal among the list's id-31
				// sections, e.g. the third one gets 3.
				case 31:
					if(mySection.Layer > 1)
					{
						var j = _nextLayer.Count - 1;
						while(_nextLayer[j][0] >= mySection.Layer)
							j--;
						
						text = text.Replace("[%$InnerProcess" + j + "$%]", AddIndent(insertString, mySection.Layer).Replace("[%$Process$%]", "") + "\n[%$InnerProcess" + j + "$%]");
					}
					else
					{
						text = InsertPart(text, AddIndent(insertString, mySection.Layer), VhdlInputType.Process, false);
					}
					
					text = InsertPart(text, mySection.Parameter, VhdlInputType.Parameter, false);
					
					var pNum = 1;
					foreach(var section in sectionList)
					{
						if(section == mySection)
							break;
						if(section.SectionId == 31)
							pNum++;
					}
					text = InsertPart(text, pNum + "", VhdlInputType.Rev, true);

					result = InsertPart(text, AddIndent(mySection.Content, mySection.Layer + 1), VhdlInputType.Content, false);
					break;
			}
			
			// Sections with Id -1 take no index and so own no numbered markers; every other
			// section takes the index its markers were numbered with above.
			if(mySection.Id != -1)
			{
				_nextLayer.Add(new [] {mySection.Layer, mySection.SectionId});
			}
			
			return result;
		}

		/// <summary>
		/// Substring test, not equality: a message counts as present when any entry contains it.
		/// </summary>
		public bool ContainsString(List<string> list, string test)
		{
			foreach(var item in list)
			{
				if(item.Contains(test))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Replaces only the first occurrence; text without the search string is returned
		/// unchanged.
		/// </summary>
		public string ReplaceFirst(string text, string search, string replace)
		{
			int pos = text.IndexOf(search);
			if (pos < 0)
			{
				return text;
			}
			return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
		}

		/// <summary>
		/// all replaces every copy of the marker; otherwise only the first is consumed and later
		/// copies stay for later sections.
		/// </summary>
		private string InsertPart(string text, string input, VhdlInputType type, bool all)
		{
			if(!all)
			{
				return ReplaceFirst(text, "[%$" + type + "$%]", input);
			}
			else
			{
				return text.Replace("[%$" + type + "$%]", input);
			}
		}

		/// <summary>
		/// Inserts before the first marker of type and writes the marker back on a new line
		/// indented by layer, so the next insertion of this type appends below.
		/// </summary>
		private string InsertPartNext(string text, string input, VhdlInputType type, int layer)
		{
			var indent = "";
			for(var i = 0; i < layer; i++)
			{
				indent += "  ";
			} 

			return ReplaceFirst(text, "[%$" + type + "$%]", input + "\n" + indent + "[%$" + type + "$%]");
		}
    
		/// <summary>
		/// A layer of -1 consumes the numbered marker; any other layer keeps it after the input,
		/// indented by that layer.
		/// </summary>
		private string InsertPartNextWithId(string text, string input, VhdlInputType type, int number, int layer)
		{
			if(layer > -1)
			{
				var indent = "";
				for(var i = 0; i < layer; i++)
				{
					indent += "  ";
				} 
				
				return ReplaceFirst(text, "[%$" + type + number + "$%]", input + "\n" + indent + "[%$" + type + number + "$%]");
			}
			else
			{
				return ReplaceFirst(text, "[%$" + type + number + "$%]", input);
			}
		}

		/// <summary>
		/// Inserts before every copy of the numbered marker and keeps each copy, without
		/// indentation.
		/// </summary>
		private string InsertPartNextWithIdAll(string text, string input, VhdlInputType type, int number)
		{
			return text.Replace("[%$" + type + number + "$%]", input + "\n[%$" + type + number + "$%]");
		}

		/// <summary>
		/// Chooses where a section's template goes. aboveLayer is the latest entry at this layer or
		/// shallower, lastLayer the latest strictly shallower. In order: a branch slot from
		/// GetDoubleStepString; the previous section's InnerNext when this one is deeper; for a
		/// step section, the preceding sibling's OuterNext; otherwise the parent's InnerNext. E.g.
		/// entries at layers [1, 2, 3] and a non-step section at layer 2 give lastLayer 0, filling
		/// InnerNext0. If none applies, text is returned unchanged.
		/// </summary>
		private string InsertPartInNext(string text, string input, Section mySection)
		{
			var aboveLayer = _nextLayer.Count - 1;
			while(aboveLayer > -1 && _nextLayer.ElementAt(aboveLayer)[0] > mySection.Layer)
				aboveLayer--;

			var lastLayer = _nextLayer.Count - 1;
			while(lastLayer > -1 && _nextLayer[lastLayer][0] >= mySection.Layer)
				lastLayer--;

			var innerSave = GetDoubleStepString(mySection.Layer, mySection.SectionId, _nextLayer.Count, aboveLayer, lastLayer);
			if(innerSave != "")
			{
				// Non-step content filling a branch slot gets one extra indent level.
				if(!IsProcedureSection(mySection.SectionId))
				{
					input = AddIndent(input, 1);
				}
				return ReplaceFirst(text, innerSave, input);
			}
			else if(mySection.Layer > _nextLayer.Last()[0])
			{
				return ReplaceFirst(text, "[%$InnerNext" + (_nextLayer.Count - 1) + "$%]", input);
			}
			else if(IsProcedureSection(mySection.SectionId))
			{
				if(_nextLayer.ElementAt(aboveLayer)[0] == mySection.Layer)
				{
					return ReplaceFirst(text, "[%$OuterNext" + aboveLayer + "$%]", input);
				}
			}
			else
			{
				return ReplaceFirst(text, "[%$InnerNext" + lastLayer + "$%]", input);
			}
			return text;
		}

		/// <summary>
		/// Removes the first marker in _myCreateString along with the blanks and line breaks
		/// directly before it, returning false once no "[%$" remains. A SectionStart marker with a
		/// positive number first records [its offset, that number] in the current file's index
		/// list.
		/// </summary>
		private bool RemovePointer()
		{
			var start = _myCreateString.IndexOf("[%$");
			var end = _myCreateString.IndexOf("$%]") + 3;

			if(start > -1 && end > -1)
			{
				//Get Sort for ErrorList
				if(_myCreateString.Substring(start, end - start).Contains("[%$SectionStart"))
				{
					var index = start + "[%$SectionStart".Length;
					int.TryParse(_myCreateString.Substring(index, end - index - 3), out var sectionId);

					if(sectionId > 0)
					{
						_vhdlFileIndex.Last().Add(new [] {start, sectionId});
					}
				}	
                
				_myCreateString = _myCreateString.Remove(start, end - start);
				for(var i = 1; start - i > -1 &&_myCreateString.ToCharArray()[start - i] < '!'; i++)
					_myCreateString = _myCreateString.Remove(start - i, 1);
            
				return true;
			}
			return false;
		}
	}
}
