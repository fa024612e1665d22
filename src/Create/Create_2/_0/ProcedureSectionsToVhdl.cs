/*
 * Converts a run of layered sections into VHDL text by filling placeholders in a growing template
 * string. Nested layers that hold procedure sections get a counter variable that serves as a step
 * index. InsertVhdpSection walks the list once and, for each section, writes counter assignments
 * when a layer is entered, left or branched. InsertOneSection then picks a template by section id
 * and places it in the NextStep slot of the section recorded for that layer. InsertPartInCase
 * keeps per-layer tallies of used counter values and of the value to jump to next, which the reset
 * and next-step writers read back; most text work is delegated to new SectionsToVhdl objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelroFen.Create.Sections;
using MelroFen.Data;



namespace MelroFen.Create.Create_2._0
{
    /// <summary>
    /// State is kept in parallel lists indexed by relative layer, that is section layer minus
    /// _startLayer, so index 0 is the layer just inside the block. InsertVhdpSection clears most
    /// lists on entry, but _counterName and _maxCounterLength are never cleared and keep their
    /// entries across calls on the same instance.
    /// </summary>
    internal class ProcedureSectionsToVhdl
    {
        /// <summary>
        /// One counter variable name per relative layer, formed as "Thread" plus the index of the
        /// section that first needed it; an existing name is reused rather than replaced.
        /// </summary>
        private readonly List<string> _counterName = new List<string>();
        /// <summary>
        /// Largest counter length seen per relative layer; it becomes the upper bound of the
        /// VARIABLE range declared at the end of InsertVhdpSection.
        /// </summary>
        private readonly List<int> _maxCounterLength = new List<int>();
        /// <summary>
        /// Counter values used so far at each relative layer in the current block; InsertPartInCase
        /// adds to it and UpdateLists sets it back to 0 when a new block at that layer starts.
        /// </summary>
        private List<int> _counterLength = new List<int>();
        /// <summary>
        /// Per relative layer, the index of the section whose NextStep placeholder receives that
        /// layer's case entries; InsertPartInCase reads it.
        /// </summary>
        private List<int> _lastId = new List<int>();
        /// <summary>
        /// Per relative layer, whether the latest group made of a section 18 and its 19 and 20
        /// siblings has a procedure section as a direct child; the 19 and 20 cases read it to pick
        /// their template.
        /// </summary>
        private List<bool> _lastIfProcedure = new List<bool>();
        /// <summary>
        /// Per relative layer, the absolute counter value the generated code jumps to after the
        /// latest entry; written by InsertPartInCase and read by the next-step and reset writers.
        /// </summary>
        private List<int> _nextStep = new List<int>();
        /// <summary>
        /// Absolute layer that maps to relative layer 0; -1 means no block has been opened yet in
        /// this call.
        /// </summary>
        private int _startLayer = -1;
        /// <summary>
        /// Layer of the previously handled section, compared with each new section to detect
        /// entering or leaving a layer.
        /// </summary>
        private int _lastLayer;


        /// <summary>
        /// Reads sections from currentSection onward and returns createString with their VHDL
        /// filled in. currentSectionOut receives the first index not consumed and endLayer the last
        /// handled layer, so a caller can continue from there.
        /// </summary>
        public string InsertVhdpSection(string createString, List<Section> sectionList, int currentSection, out int currentSectionOut, out int endLayer)
        {
            // _lastLayer is seeded from the section just before currentSection, so currentSection
            // must be at least 1.
            _lastLayer = sectionList[currentSection - 1].Layer;
            // Clearing these lists makes relative indices restart at 0 for this block; the two
            // readonly lists are left untouched.
            _startLayer = -1;
            _nextStep = new List<int>();
            _counterLength = new List<int>();
            _lastId = new List<int>();
            _lastIfProcedure = new List<bool>();

            // The loop runs while sections stay at or inside _startLayer. A section 26 is accepted
            // only while _startLayer is still -1, so the first one opens the block and any later
            // one ends the loop.
            for (; currentSection < sectionList.Count && sectionList[currentSection].Layer >= _startLayer && (sectionList[currentSection].SectionId != 26 || _startLayer == -1); currentSection++)
            {
                if (sectionList[currentSection].SectionId != 26)
                {
                    // Non-26 path: decide whether this section opens a counter layer, closes inner
                    // layers, or simply continues the current one.
                    int sectionLayer = sectionList[currentSection].Layer;

                    // Entering a deeper layer opens a counter only if a procedure section sits
                    // directly at this new layer.
                    if (_lastLayer < sectionLayer)
                    {
                        var toVhdl = new SectionsToVhdl();
                        var sectionNew = false;

                        // Scans this layer and its children, stopping at the first section
                        // shallower than the current one or as soon as a match is found.
                        for (int i = currentSection; !sectionNew && i < sectionList.Count && sectionList[i].Layer >= sectionList[currentSection].Layer; i++)
                        {
                            // Only a procedure section at exactly the new layer counts; procedure
                            // sections deeper down do not open a counter here.
                            if (sectionList[i].Layer == sectionList[currentSection].Layer && toVhdl.IsProcedureSection(sectionList[i].SectionId)) 
                                sectionNew = true;
                        }

                        if (sectionNew)
                        {
                            // When no 26 came first, the first procedure layer seen becomes
                            // relative layer 0.
                            if (_startLayer == -1)
                                _startLayer = sectionLayer;
                            // A name is added only when none exists yet for this relative layer;
                            // the suffix is the index of the section that needed it.
                            if (_counterName.Count <= sectionLayer - _startLayer)
                                _counterName.Add("Thread" + currentSection);

                            // UpdateLists runs before the thread template is inserted, so
                            // _counterLength is already non-empty and InsertOneSection takes the
                            // smaller of its two indents.
                            UpdateLists(sectionLayer, currentSection);
                            // Only the thread wrapper is inserted here; the section itself is
                            // still inserted by the shared call after this if-else.
                            createString = InsertOneSection(createString, sectionList, currentSection, true);
                        }
                    }
                    else if ((sectionLayer - _startLayer) < _counterName.Count)
                    {
                        // Set when the reset at the end of a branch group has already written the
                        // jump, so the ordinary next-step assignment is not added again.
                        var oneCandidateCondNext = false;

                        if (sectionLayer < _lastLayer)
                        {
                            // Leaving one or more layers and landing on a 19, 20 or 22 branch
                            // section.
                            if (sectionList[currentSection].SectionId == 19 ||
                                sectionList[currentSection].SectionId == 20 ||
                                sectionList[currentSection].SectionId == 22)
                            {
                                // When the branch group ends here, the outer counter is reset at
                                // the group's end, and after that each layer in between is reset.
                                if (IsEndOfLayer(currentSection, sectionList, out var outerSection))
                                {
                                    // Resets target the layer of the section after the group when
                                    // that lies inside the block, otherwise _startLayer. Example:
                                    // _startLayer 2 and an outer section at layer 3 give
                                    // startOuterLayer 3 and firstLayer 1.
                                    var startOuterLayer = _startLayer;
                                    if (outerSection < sectionList.Count && sectionList[outerSection].Layer > _startLayer)
                                        startOuterLayer = sectionList[outerSection].Layer;

                                    // currentSection - 1 is passed as sectionToInsert, so the text
                                    // goes next to the procedure section at or before the last
                                    // handled section instead of being searched for.
                                    createString = IncludeCounterResetString(createString, startOuterLayer - _startLayer, _lastLayer, startOuterLayer, outerSection,
                                        sectionList, true, true, currentSection - 1);

                                    // Covers the layers strictly between the old and the new
                                    // layer, innermost first, because _lastLayer was handled by
                                    // the call above. Example: _lastLayer 5 and sectionLayer 2
                                    // give calls for 4 and 3.
                                    for (int i = _lastLayer - 1; i > sectionLayer; i--)
                                    {
                                        createString = IncludeCounterResetString(createString, sectionLayer - _startLayer, i, sectionLayer, currentSection, sectionList,
                                            true, false, -1);
                                    }
                                }

                                else
                                {
                                    // The group continues, so each layer from _lastLayer down to
                                    // one inside the new section is reset. greaterThen keeps the
                                    // search target from lying outside the block.
                                    for (int i = _lastLayer; i > sectionLayer; i--)
                                    {
                                        createString = IncludeCounterResetString(createString, sectionLayer - _startLayer, i, sectionLayer, currentSection, sectionList,
                                            true, false, -1, true);
                                    }
                                }
                            }

                            else
                            {
                                // A non-branch section after leaving layers gets the same reset
                                // for every layer in between, and the ordinary next-step
                                // assignment below still runs.
                                for (int i = _lastLayer; i > sectionLayer; i--)
                                {
                                    createString = IncludeCounterResetString(createString, sectionLayer - _startLayer, i, sectionLayer, currentSection, sectionList,
                                        true, false, -1, true);
                                }
                            }
                        }
                        else if (sectionList[currentSection].SectionId == 19 || sectionList[currentSection].SectionId == 20 || sectionList[currentSection].SectionId == 22)
                        {
                            if (IsEndOfLayer(currentSection, sectionList, out var outerSection))
                            {
                                var startOuterLayer = _startLayer;
                                if (outerSection < sectionList.Count && sectionList[outerSection].Layer > _startLayer)
                                    startOuterLayer = sectionList[outerSection].Layer;

                                createString = IncludeCounterResetString(createString, startOuterLayer - _startLayer, _lastLayer, startOuterLayer, outerSection,
                                    sectionList, true, true, currentSection - 1, true);
                                oneCandidateCondNext = true;
                            }
                        }

                        // Writes "counter := next step" into the Skip and TrySkip slots of the
                        // previous procedure section at this layer.
                        if (!oneCandidateCondNext)
                            createString = IncludeCounterNextString(sectionLayer, currentSection, createString, sectionList);
                    }

                    // Every non-26 section is inserted here, whether or not a counter was opened
                    // or jumps were written for it.
                    createString = InsertOneSection(createString, sectionList, currentSection, false);
                    _lastLayer = sectionLayer;
                }
                else
                {
                    // A 26 opens the block, and its children one layer in become relative layer 0;
                    // a 26 at layer 1 gives _startLayer 2.
                    var layer = sectionList[currentSection].Layer;
                    layer++;
                    _startLayer = layer;

                    // Only the first counter name is added here; deeper names come from the branch
                    // that enters a deeper layer.
                    if (_counterName.Count <= 0)
                        _counterName.Add("Thread" + currentSection);

                    // Inserted before UpdateLists, so on a fresh call _counterLength is still
                    // empty and InsertOneSection uses the larger indent.
                    createString = InsertOneSection(createString, sectionList, currentSection, true);
                    UpdateLists(layer, currentSection);
                    _lastLayer = layer;
                }


                // After every section each stored maximum is raised to the current length, so a
                // length that UpdateLists later zeroes is not lost from the declarations.
                for (var i = 0; i < _maxCounterLength.Count; i++)
                {
                    if (_maxCounterLength[i] < _counterLength[i])
                    {
                        _maxCounterLength.RemoveAt(i);
                        _maxCounterLength.Insert(i, _counterLength[i]);
                    }
                }
            }

            // After the loop, each layer from _lastLayer out to _startLayer is reset, innermost
            // first. No current-layer step is computed, and the search starts at the first
            // unconsumed section.
            for (var i = _lastLayer; i >= _startLayer; i--)
            {
                createString = IncludeCounterResetString(createString, 0, i, 0, currentSection, sectionList, false, false, -1, true);
            }

            // One declaration is built per counter name; name Thread3 with maximum 4 gives
            // "VARIABLE Thread3 : NATURAL range 0 to 4 := 0;".
            var counterConstants = "";
            for (var i = 0; i < _counterName.Count; i++)
            {
                counterConstants += "\nVARIABLE " + _counterName[i] + " : NATURAL range 0 to " + _maxCounterLength[i] + " := 0;";
            }

            // The declarations go in front of the Variables placeholder at indent level 2, which
            // keeps the placeholder free for later inserts.
            createString = InsertPartNext(createString, AddIndent(counterConstants, 2), VhdlInputType.Variables, 2);

            currentSectionOut = currentSection;
            endLayer = _lastLayer;
            return createString;
        }

        /// <summary>
        /// Decides whether the branch at currentSection is the last section of its group. It skips
        /// deeper sections, later 19 or 20 siblings when the current section is 19 or 20, and later
        /// 22 siblings when it is 22. outerSection receives the first section not skipped, or the
        /// list count.
        /// </summary>
        private bool IsEndOfLayer(int currentSection, List<Section> sectionList, out int outerSection)
        {
            int i = currentSection + 1;
            while (i < sectionList.Count && (sectionList[i].Layer > sectionList[currentSection].Layer || (
               (sectionList[i].Layer == sectionList[currentSection].Layer) &&
                       ((sectionList[i].SectionId == 19 || sectionList[i].SectionId == 20) &&
                        (sectionList[currentSection].SectionId == 19 || sectionList[currentSection].SectionId == 20))) || 
                   sectionList[i].Layer == sectionList[currentSection].Layer && sectionList[i].SectionId == 22 && sectionList[currentSection].SectionId == 22))
                i++;

            outerSection = i;

            // Reaching the end of the list counts as the group ending.
            if (i == sectionList.Count)
                return true;

            // Deeper sections were skipped, so a differing layer means a shallower one. Example:
            // 18@2, x@3, 19@2, y@3, z@2 checked at the 19 stops at z and returns false; with z at
            // layer 1 it returns true.
            return (sectionList[i].Layer != sectionList[currentSection].Layer);

        }

        /// <summary>
        /// Starts a new block at a layer. It records currentSection as the target for that layer's
        /// case entries and zeroes the layer's counter length and next step. A layer seen for the
        /// first time gets a zero entry appended to all three counter lists.
        /// </summary>
        private void UpdateLists(int currentLayer, int currentSection)
        {
            var relativeLayer = currentLayer - _startLayer;
            // The append branch adds one entry at the end; RemoveAt followed by Insert at the same
            // index replaces the entry in place.
            if (_lastId.Count <= relativeLayer)
                _lastId.Add(currentSection);
            else
            {
                _lastId.RemoveAt(relativeLayer);
                _lastId.Insert(relativeLayer, currentSection);
            }

            if (_nextStep.Count <= relativeLayer)
            {
                _nextStep.Add(0);
                _counterLength.Add(0);
                _maxCounterLength.Add(0);
            }
            else
            {
                // Before the length is zeroed, every maximum is raised to the current length so
                // the finished block's size reaches the declaration.
                for (var j = 0; j < _maxCounterLength.Count; j++)
                {
                    if (_maxCounterLength[j] < _counterLength[j])
                    {
                        _maxCounterLength.RemoveAt(j);
                        _maxCounterLength.Insert(j, _counterLength[j]);
                    }
                }

                _counterLength.RemoveAt(relativeLayer);
                _counterLength.Insert(relativeLayer, 0);
                _nextStep.RemoveAt(relativeLayer);
                _nextStep.Insert(relativeLayer, 0);
            }
        }


        /// <summary>
        /// Writes "counter := next step" for the layer being continued, twice. The Skip slot goes
        /// to the last procedure section at this layer found with branch groups skipped. The
        /// TrySkip slot goes to the one found without skipping, provided its children hold no
        /// procedure section. Example: _nextStep 5 on counter Thread3 gives "Thread3 := 5;".
        /// </summary>
        private string IncludeCounterNextString(int currentLayer, int currentSection, string createString, List<Section> sectionList)
        {
            // A when branch (22) moves on the counter of its case, one layer up.
            var counterLayer = sectionList[currentSection].SectionId == 22 ? currentLayer - 1 : currentLayer;
            var counterValueIncrease = _counterName[counterLayer - _startLayer] + " := " + _nextStep[counterLayer - _startLayer] + ";\n";
            var id = FindLastVhdpSectionInLayer(sectionList, currentSection, currentLayer, true, false, true);
            // A result of 0 means no target was found, so nothing is inserted; the indent is twice
            // the target's layer minus _startLayer plus one.
            if (id > 0)
                createString = InsertPartNextWithId(createString, AddIndent(counterValueIncrease, sectionList[id].Layer + sectionList[id].Layer - _startLayer + 1),
                    VhdlInputType.Skip, id, sectionList[id].Layer * 2 - _startLayer);
            id = FindLastVhdpSectionInLayer(sectionList, currentSection, currentLayer, false, true, true);
            if (id > 0)
                createString = InsertPartNextWithId(createString, AddIndent(counterValueIncrease, sectionList[id].Layer + sectionList[id].Layer - _startLayer + 1),
                    VhdlInputType.TrySkip, id, sectionList[id].Layer * 2 - _startLayer);

            return createString;
        }

        /// <summary>
        /// Writes the counter assignments for leaving thisLayer back to an outer point in two
        /// forms: counterValueReset for the Skip slot and counterValueResetFalse for the TrySkip
        /// slot. firstLayer and thisLayer bound the relative and absolute layers covered. A
        /// sectionToInsert other than -1 fixes the target instead of searching, and greaterThen is
        /// handed to the searches.
        /// </summary>
        private string IncludeCounterResetString(string createString, int firstLayer, int thisLayer, int currentLayer, int currentSection, List<Section> sectionList,
            bool includeCurrentLayer, bool skipElse, int sectionToInsert, bool greaterThen = false)
        {
            var counterValueReset = "";
            var counterValueResetFalse = "";

            var goOut = false;
            var hitOut = false;

            var normalStep = "";
            var normalFalse = "";

            // With includeCurrentLayer, the outer value is the layer's next step plus one for each
            // 19, 20 or 22 section at that layer from currentSection on. Example: _nextStep 4 with
            // two branch sections at the layer gives sum 6.
            if (includeCurrentLayer)
            {
                var i = currentSection;
                int sum;
                int layer = currentLayer;

                // The do loop moves outward one layer while the next remaining section is at or
                // above the new layer, recomputing sum for that layer each time.
                do
                {
                    sum = _nextStep[layer - _startLayer];
                    while (i < sectionList.Count && layer >= _startLayer && ((sectionList[i].SectionId == 19 || sectionList[i].SectionId == 20 || sectionList[i].SectionId == 22) && sectionList[i].Layer == layer || sectionList[i].Layer > layer))
                    {
                        if (sectionList[i].SectionId == 19 || sectionList[i].SectionId == 20 || sectionList[i].SectionId == 22)
                        {
                            if (sectionList[i].Layer == layer)
                                sum++;
                        }

                        i++;
                    }

                    layer--;

                } while (i < sectionList.Count && layer >= _startLayer && sectionList[i].Layer <= layer);

                // The loop decremented once past the last scanned layer, so this restores it.
                layer++;

                // When nothing follows inside the block, the outer counter goes back to 0 rather
                // than to sum.
                if (i == sectionList.Count || sectionList[i].Layer < _startLayer)
                {
                    normalStep = _counterName[layer - _startLayer] + " := 0;\n";
                    normalFalse = _counterName[layer - _startLayer] + " := 0;\n";
                }
                else
                {
                    normalStep = _counterName[layer - _startLayer] + " := " + sum + ";\n";
                    normalFalse = _counterName[layer - _startLayer] + " := " + sum + ";\n";
                }

                // If the scan moved outward, the per-layer loop below starts from that outer
                // layer.
                if (layer < currentLayer)
                    firstLayer = layer - _startLayer;
            }

            // Skips the layer already covered by normalStep.
            if (includeCurrentLayer)
                firstLayer++;

            // Covers relative layers from firstLayer up to thisLayer, and never past the last
            // named counter.
            for (var j = firstLayer; j <= thisLayer - _startLayer && _counterName.Count > j; j++)
            {
                var id = currentSection;
                // With a fixed target, the search starts just after the nearest procedure section
                // at or before that target.
                if (sectionToInsert > -1)
                {
                    id = sectionToInsert;
                    var sp = new SectionsToVhdl();
                    while (!sp.IsProcedureSection(sectionList[id].SectionId))
                        id--;
                    id++;
                }

                // The search returns 0 when nothing is found, and then section 0 is the one
                // tested.
                var candidate = FindLastVhdpSectionInLayer(sectionList, id, j + _startLayer, false, false, true);
                // A 16 at that layer keeps its counter at _nextStep instead of zeroing it. The
                // false-path text is replaced, not appended, so only the last such layer remains.
                // Below thisLayer the Skip text is replaced too, and normalStep is then left out.
                if (sectionList[candidate].SectionId == 16)
                {
                    counterValueResetFalse = _counterName[j] + " := " + _nextStep[j] + ";\n";
                    hitOut = true;
                    if (j < thisLayer - _startLayer)
                    {
                        counterValueReset = _counterName[j] + " := " + _nextStep[j] + ";\n";
                        goOut = true;
                    }
                    else
                    {
                        counterValueReset += _counterName[j] + " := 0;\n";
                    }
                }
                else
                {
                    // Any other layer has its counter zeroed in both forms.
                    counterValueResetFalse += _counterName[j] + " := 0;\n";
                    counterValueReset += _counterName[j] + " := 0;\n";
                }
            }

            // The outer normal assignment is appended only when no 16 layer has taken over that
            // form.
            if (!hitOut)
                counterValueResetFalse += normalFalse;
            if (!goOut)
                counterValueReset += normalStep;

            int id1;
            // The TrySkip target is searched with checkForProcedure set, so a section holding a
            // procedure is never chosen. With a fixed target, one that holds a procedure gives 0;
            // otherwise the target is the nearest procedure section at or before it.
            if (sectionToInsert == -1)
                id1 = FindLastVhdpSectionInLayer(sectionList, currentSection, thisLayer, skipElse, true, greaterThen);
            else
            {
                id1 = sectionToInsert;
                if (HasProcedureInside(sectionToInsert, sectionList))
                    id1 = 0;
                else
                {
                    while (!new SectionsToVhdl().IsProcedureSection(sectionList[id1].SectionId))
                        id1--;
                }
            }

            createString = InsertPartNextWithId(createString, AddIndent(counterValueResetFalse, sectionList[id1].Layer + sectionList[id1].Layer - _startLayer + 1),
                VhdlInputType.TrySkip, id1, sectionList[id1].Layer * 2 - _startLayer);

            // The Skip path leaves a whole if or case group, so it goes to the group's first section.
            if (sectionToInsert == -1)
                id1 = FindLastVhdpSectionInLayer(sectionList, currentSection, thisLayer, true, false, greaterThen);
            else
            {
                // For the Skip path with a fixed target, the procedure-inside check is not
                // applied.
                id1 = sectionToInsert;
                while (!new SectionsToVhdl().IsProcedureSection(sectionList[id1].SectionId))
                    id1--;
            }

            createString = InsertPartNextWithId(createString, AddIndent(counterValueReset, sectionList[id1].Layer + sectionList[id1].Layer - _startLayer + 1),
                VhdlInputType.Skip, id1, sectionList[id1].Layer * 2 - _startLayer);

            return createString;
        }

        /// <summary>
        /// Walks backward from the section before currentSection to the nearest procedure section
        /// at the given layer, returning 0 when none is found, so index 0 doubles as "not found".
        /// Meeting a 6 or 26 ends the search with 0. skipElse steps over branch groups to their
        /// first section. greaterThen passes only deeper sections, so a shallower one ends the
        /// search; without it, every other layer is passed.
        /// </summary>
        private int FindLastVhdpSectionInLayer(List<Section> sectionList, int currentSection, int layer, bool skipElse, bool checkForProcedure, bool greaterThen = false)
        {
            currentSection--;
            // A 6 or 26 directly before currentSection means there is nothing to search.
            if (sectionList[currentSection].SectionId is 6 or 26)
                return 0;
            if (skipElse)
            {
                // Each 19, 20 or 22 is stepped over together with the deeper sections before it,
                // which form the previous branch's body. This repeats until a non-branch section
                // is reached.
                while (currentSection > 0 && (sectionList[currentSection].SectionId == 19 || sectionList[currentSection].SectionId == 20 || sectionList[currentSection].SectionId == 22))
                {
                    var prevLayer = sectionList[currentSection].Layer;
                    currentSection--;
                    while (currentSection > 0 && sectionList[currentSection].Layer > prevLayer)
                        currentSection--;
                }
            }

            // x stays true while the section is not a usable procedure section; a 26 never counts
            // as usable.
            var x = !new SectionsToVhdl().IsProcedureSection(sectionList[currentSection].SectionId) || sectionList[currentSection].SectionId == 26;
            
            while (currentSection > 0 && (x || ((sectionList[currentSection].Layer > layer && greaterThen) || (sectionList[currentSection].Layer != layer && !greaterThen))))
            {
                currentSection--;
                if (skipElse)
                {
                    while (currentSection > 0 && (sectionList[currentSection].SectionId == 19 || sectionList[currentSection].SectionId == 20 || sectionList[currentSection].SectionId == 22))
                    {
                        var prevLayer = sectionList[currentSection].Layer;
                        currentSection--;
                        while (currentSection > 0 && sectionList[currentSection].Layer > prevLayer)
                            currentSection--;
                    }
                }

                if (sectionList[currentSection].SectionId is 6 or 26)
                    return 0;

                x = !new SectionsToVhdl().IsProcedureSection(sectionList[currentSection].SectionId) || sectionList[currentSection].SectionId == 26;
            }

            // The layer must match exactly, and with checkForProcedure a section with a procedure
            // anywhere among its children is rejected.
            if (sectionList[currentSection].Layer == layer)
            {
                if (!HasProcedureInside(currentSection, sectionList) || !checkForProcedure)
                    return currentSection;
            }
            return 0;
        }


        /// <summary>
        /// True if any section in the contiguous run deeper than index is a procedure section, at
        /// any depth; scanning stops at the first hit or at the first section that is not deeper.
        /// </summary>
        private bool HasProcedureInside(int index, List<Section> sectionList)
        {
            bool calls = false;

            var layer = sectionList[index].Layer;
            index++;
            while (index < sectionList.Count && !calls && sectionList[index].Layer > layer)
            {
                if (new SectionsToVhdl().IsProcedureSection(sectionList[index].SectionId))
                    calls = true;
                index++;
            }

            return calls;
        }


        #region Insert-Section

        /// <summary>
        /// Builds the template for one section and inserts it. With thread set, the 26 template is
        /// placed through InsertPartInNext. Otherwise the section id picks a template, and most ids
        /// add it as a case entry via InsertPartInCase, which also advances the layer's counter
        /// tallies.
        /// </summary>
        private string InsertOneSection(string createString, List<Section> sectionList, int currentSection, bool thread)
        {
            Section mySection = sectionList[currentSection];
            string mySectionString = "";
            if (thread)
                mySectionString = new SectionsToVhdl().GetSectionString(26);
            else
                mySectionString = new SectionsToVhdl().GetSectionString(mySection.SectionId);
            mySectionString = new SectionsToVhdl().InsertSectionNumber(sectionList, currentSection, mySectionString);

            if (thread)
            {
                // The indent depends on whether any counter length exists yet: with none it is
                // twice the layer minus _startLayer plus one, otherwise minus one.
                if (_counterLength.Count == 0)
                    mySectionString = AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer + 1);
                else
                    mySectionString = AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer - 1);
                createString = InsertPartInNext(createString, mySectionString, mySection, sectionList, currentSection, _lastLayer);
            }
            else
            {
                var lastIfProcedure = false;
                int candidatePosition;
                int elsCount;
                int id;

                // myCandidatePosition lands on the next section at this layer after the subtree.
                // If none exists before the layer drops or the list ends, it is set to
                // currentSection, which marks this section as the last at its layer and selects
                // alternate templates below.
                int myCandidatePosition = currentSection + 1;
                while (myCandidatePosition < sectionList.Count && sectionList[myCandidatePosition].Layer > mySection.Layer)
                    myCandidatePosition++;
                if (myCandidatePosition == sectionList.Count || sectionList[myCandidatePosition].Layer < mySection.Layer)
                    myCandidatePosition = currentSection;


                switch (mySection.SectionId)
                {
                    case 15: //Step
                        // The step label is the layer's current counter length, which is the first
                        // counter value this entry uses.
                        mySectionString = InsertPart(mySectionString, _counterLength[mySection.Layer - _startLayer] + "", VhdlInputType.Step, true);
                        // When another section follows at this layer, the Skip slot gets "counter
                        // := counter + 1;" so control moves on to the next entry.
                        if (myCandidatePosition != currentSection)
                            mySectionString = InsertPartNextWithId(mySectionString, _counterName[mySection.Layer - _startLayer] +
                                " := " + _counterName[mySection.Layer - _startLayer] + " + 1;\n", VhdlInputType.Skip, currentSection, -1);
                        createString = InsertPartInCase(createString, AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer), mySection, currentSection, 15);
                        createString = InsertPart(createString, AddIndent(mySection.Content, mySection.Layer + mySection.Layer - _startLayer + 1), VhdlInputType.Content, false);
                        break;

                    case 16: //Wait OLD
                        // Template choice is 16 with a direct procedure child and 162 without;
                        // when the section is last at its layer they become 163 and 164.
                        candidatePosition = 16;
                        if (!IsProcedureSectionInside(sectionList, currentSection))
                            candidatePosition = 162;
                        if (myCandidatePosition == currentSection)
                        {
                            if (candidatePosition == 16)
                                candidatePosition = 163;
                            else
                                candidatePosition = 164;
                        }
                        if (candidatePosition != 16)
                        {
                            mySectionString = new SectionsToVhdl().GetSectionString(candidatePosition);
                            mySectionString = new SectionsToVhdl().InsertSectionNumber(sectionList, currentSection, mySectionString);
                        }
                        mySectionString = InsertPart(mySectionString, _counterLength[mySection.Layer - _startLayer] + "", VhdlInputType.Step, true);
                        createString = InsertPartInCase(createString, AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer), mySection, currentSection, candidatePosition);
                        createString = InsertPart(createString, mySection.Parameter, VhdlInputType.Parameter, false);
                        createString = InsertPart(createString, AddIndent(mySection.Content, mySection.Layer + mySection.Layer - _startLayer + 1), VhdlInputType.Content, false);
                        createString = InsertPart(createString, _counterName[mySection.Layer - _startLayer], VhdlInputType.Counter, true);
                        break;

                    case 0: //Wait NEW
                        // candidate stays 0 unless this is the last section at its layer, in which
                        // case template 100 is used.
                        var candidate = 0;
                        if (myCandidatePosition == currentSection)
                        {
                            mySectionString = new SectionsToVhdl().GetSectionString(100);
                            mySectionString = new SectionsToVhdl().InsertSectionNumber(sectionList, currentSection, mySectionString);
                            candidate = 100;
                        }

                        var oldValue = 0;
                        // ConvertWait is fed its own out value until it returns -1, and the
                        // parameter is rewritten on each pass. The result is stored on the Section
                        // object in the list, so later readers see the converted text.
                        while (oldValue > -1)
                        {
                            mySection.Parameter = new PostWaitCalculator().ConvertWait(mySection.Parameter, oldValue, out oldValue);
                        }

                        var parInt = 0;
                        // A parameter that does not parse leaves parInt at 0 and takes the else
                        // path.
                        int.TryParse(mySection.Parameter, out parInt);

                        // A positive cycle count uses one counter value per cycle; for example,
                        // length 3 and parInt 5 give step "3 to 7" with a parameter of 7.
                        if (parInt > 0)
                        {
                            mySectionString = InsertPart(mySectionString, _counterLength[mySection.Layer - _startLayer] + " to " + (_counterLength[mySection.Layer - _startLayer] + parInt - 1), VhdlInputType.Step, true);
                            mySectionString = InsertPart(mySectionString, (_counterLength[mySection.Layer - _startLayer] + parInt - 1) + "", VhdlInputType.Parameter, false);
                            createString = InsertPartInCase(createString, AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer), mySection, currentSection, candidate, parInt - 1);
                            createString = InsertPart(createString, _counterName[mySection.Layer - _startLayer], VhdlInputType.Counter, true);
                        }
                        else
                        {
                            // Counts that are not positive fall back to template 100 with a
                            // separate Wait variable named after the section index. The step uses
                            // one counter value, the parameter becomes the text followed by " -
                            // 1", and the Skip slot sets the wait variable back to 0.
                            mySectionString = new SectionsToVhdl().GetSectionString(100);
                            candidate = 100;
                            mySectionString = InsertPart(mySectionString, _counterLength[mySection.Layer - _startLayer] + "", VhdlInputType.Step, true);
                            mySectionString = InsertPart(mySectionString, mySection.Parameter + " - 1", VhdlInputType.Parameter, false);
                            mySectionString = InsertPart(mySectionString, "Wait" + currentSection, VhdlInputType.Counter, true);
                            mySectionString = InsertPartNext(mySectionString, "Wait" + currentSection + " := 0;", VhdlInputType.Skip, mySection.Layer - 1);
                            mySectionString = new SectionsToVhdl().InsertSectionNumber(sectionList, currentSection, mySectionString);
                            createString = InsertPartInCase(createString, AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer), mySection, currentSection, candidate, 0);

                            // This variable is declared without a range, unlike the counters
                            // declared at the end of InsertVhdpSection.
                            var waitConstant = "\nVARIABLE Wait" + currentSection + " : NATURAL := 0;";
                            createString = InsertPartNext(createString, AddIndent(waitConstant, 2), VhdlInputType.Variables, 2);
                        }

                        break;

                    case 18: //If
                        candidatePosition = 18;
                        // nextStepNormal keeps whether the If body itself has a direct procedure
                        // child, before the branch scan below widens foundProcedure.
                        var foundProcedure = IsProcedureSectionInside(sectionList, currentSection);
                        var nextStepNormal = foundProcedure;
                        // Walks the group's 19 and 20 siblings through their bodies and stops once
                        // one of them has a direct procedure child.
                        for (int i = currentSection + 1; i < sectionList.Count && ((sectionList[i].SectionId == 19 || sectionList[i].SectionId == 20) || sectionList[i].Layer > mySection.Layer) && !foundProcedure; i++)
                        {
                            if (sectionList[i].SectionId == 19 || sectionList[i].SectionId == 20)
                                foundProcedure |= IsProcedureSectionInside(sectionList, i);
                        }

                        // _lastIfProcedure is padded with false up to this layer, and this layer's
                        // entry is set to the result for the whole group.
                        for (int i = 0; i <= mySection.Layer - _startLayer; i++)
                        {
                            if (i == mySection.Layer - _startLayer)
                            {
                                if (_lastIfProcedure.Count <= i)
                                    _lastIfProcedure.Add(foundProcedure);
                                else
                                {
                                    _lastIfProcedure.RemoveAt(i);
                                    _lastIfProcedure.Insert(i, foundProcedure);
                                }
                            }
                            else if (_lastIfProcedure.Count <= i)
                                _lastIfProcedure.Add(false);
                        }

                        // elsCount is the number of 19 and 20 siblings, and containsStepElse is
                        // set when one of them is a 20.
                        elsCount = CountElse(sectionList, currentSection, out var containsStepElse);

                        // With a procedure, branches give 181 if any is a 20, else 184, and no
                        // branches keep 18. Without one, the choice is 182 with no branches and
                        // 183 with branches. A section that is last at its layer turns 18 into 185
                        // and 184 into 186.
                        if (foundProcedure)
                        {
                            if (elsCount > 0)
                            {
                                if (containsStepElse)
                                    candidatePosition = 181;
                                else
                                    candidatePosition = 184;
                            }
                        }
                        else
                        {
                            if (elsCount == 0)
                                candidatePosition = 182;
                            else
                                candidatePosition = 183;
                        }

                        if (myCandidatePosition == currentSection)
                        {
                            if (candidatePosition == 18)
                                candidatePosition = 185;
                            else if (candidatePosition == 184)
                                candidatePosition = 186;
                        }


                        if (candidatePosition != 18)
                        {
                            mySectionString = new SectionsToVhdl().GetSectionString(candidatePosition);
                            mySectionString = new SectionsToVhdl().InsertSectionNumber(sectionList, currentSection, mySectionString);
                        }

                        // A placeholder unique to this If lets the following 19 and 20 sections
                        // place their text into it by the If's index.
                        mySectionString = mySectionString.Replace("[%$NextIf$%]",
                            "[%$NextStepIf" + currentSection + "$%]");

                        mySectionString = InsertPart(mySectionString, _counterLength[mySection.Layer - _startLayer] + "", VhdlInputType.Step, true);
                        mySectionString = InsertPart(mySectionString, elsCount + "", VhdlInputType.ElsCount, false);

                        // When the If body has no procedure, the count is raised by one, which
                        // lifts the next step. Example: such a body with one Else holding a
                        // procedure gives template 184 and param 2. procedureInside is false, so
                        // currentCounter is 2 and nextStep 3.
                        if (!nextStepNormal)
                            elsCount++;

                        // procedureInside is true only when the If body has a direct procedure
                        // child and the raised elsCount is positive.
                        createString = InsertPartInCase(createString, AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer), mySection, currentSection, candidatePosition, elsCount, IsProcedureSectionInside(sectionList, currentSection) && elsCount > 0);
                        createString = InsertPart(createString, mySection.Parameter, VhdlInputType.Parameter, false);
                        createString = InsertPart(createString, AddIndent(mySection.Content, mySection.Layer + mySection.Layer - _startLayer + 1), VhdlInputType.Content, false);
                        createString = InsertPart(createString, _counterName[mySection.Layer - _startLayer], VhdlInputType.Counter, true);
                        break;

                    case 19: //Step Else

                        // Reads the flag set by the matching If at this layer; an entry must
                        // already exist for this relative layer.
                        var lastElseProcedure = _lastIfProcedure[mySection.Layer - _startLayer];

                        if (!lastElseProcedure)
                        {
                            // Without a procedure in the group, template 192 is used and the Else
                            // is written only into the If's NextStepIf slot.
                            candidatePosition = 192;

                            mySectionString = new SectionsToVhdl().GetSectionString(candidatePosition);
                            mySectionString = new SectionsToVhdl().InsertSectionNumber(sectionList, currentSection, mySectionString);
                        }

                        // c walks back to the nearest 18 at the same layer, stopping at index 0.
                        var c = currentSection - 1;
                        while (c > 0 && (sectionList[c].SectionId != 18 || sectionList[c].Layer != sectionList[currentSection].Layer))
                            c--;

                        // rev is 1 plus the 19 or 20 siblings between the If and this section,
                        // plus one more. An Else right after the If body gets 2, and one after a
                        // single Elif gets 3.
                        var rev = 1;
                        for (int i = c + 1; i < currentSection && (sectionList[i].Layer > sectionList[currentSection].Layer || (sectionList[i].SectionId == 19 || sectionList[i].SectionId == 20)); i++)
                        {
                            if (sectionList[i].Layer == sectionList[currentSection].Layer)
                                rev++;
                        }

                        rev++;

                        mySectionString = InsertPart(mySectionString, mySection.Parameter, VhdlInputType.Parameter, false);
                        mySectionString = InsertPart(mySectionString, _counterName[mySection.Layer - _startLayer], VhdlInputType.Counter, true);
                        mySectionString = InsertPart(mySectionString, rev + "", VhdlInputType.Rev, false);

                        // The slot level is twice the If's layer minus _startLayer plus one.
                        createString = InsertPartNextWithId(createString, AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer + 1),
                            VhdlInputType.NextStepIf, c, sectionList[c].Layer * 2 - _startLayer + 1);

                        createString = InsertPart(createString, AddIndent(mySection.Content, mySection.Layer + mySection.Layer - _startLayer + 1), VhdlInputType.Content, false);

                        if (!lastElseProcedure)
                            break;

                        // With a procedure in the group, the Else also becomes a case entry of its
                        // own with template 191. CountElse from here counts only the branches
                        // after it, and that count feeds the next step.
                        candidatePosition = 191;

                        mySectionString = new SectionsToVhdl().GetSectionString(candidatePosition);
                        mySectionString = new SectionsToVhdl().InsertSectionNumber(sectionList, currentSection, mySectionString);

                        mySectionString = InsertPart(mySectionString, _counterLength[mySection.Layer - _startLayer] + "", VhdlInputType.Step, true);

                        elsCount = CountElse(sectionList, currentSection, out containsStepElse);

                        createString = InsertPartInCase(createString, AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer), mySection, currentSection, candidatePosition, elsCount, IsProcedureSectionInside(sectionList, currentSection) && elsCount > 0);
                        createString = InsertPart(createString, AddIndent(mySection.Content, mySection.Layer + mySection.Layer - _startLayer + 1), VhdlInputType.Content, false);
                        break;

                    case 20: //Step Elif

                        // The 20 case mirrors the 19 case with templates 202 and 201, except that
                        // no Parameter goes into its branch text and 201 gets no branch count.
                        lastElseProcedure = _lastIfProcedure[mySection.Layer - _startLayer];

                        if (!lastElseProcedure)
                        {
                            candidatePosition = 202;

                            mySectionString = new SectionsToVhdl().GetSectionString(candidatePosition);
                            mySectionString = new SectionsToVhdl().InsertSectionNumber(sectionList, currentSection, mySectionString);
                        }

                        c = currentSection - 1;
                        while (c > 0 && (sectionList[c].SectionId != 18 || sectionList[c].Layer != sectionList[currentSection].Layer))
                            c--;

                        rev = 1;
                        for (int i = c + 1; i < currentSection && (sectionList[i].Layer > sectionList[currentSection].Layer || (sectionList[i].SectionId == 19 || sectionList[i].SectionId == 20)); i++)
                        {
                            if (sectionList[i].Layer == sectionList[currentSection].Layer)
                                rev++;
                        }

                        rev++;

                        mySectionString = InsertPart(mySectionString, _counterName[mySection.Layer - _startLayer], VhdlInputType.Counter, true);
                        mySectionString = InsertPart(mySectionString, rev + "", VhdlInputType.Rev, false);

                        createString = InsertPartNextWithId(createString, AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer + 1),
                            VhdlInputType.NextStepIf, c, sectionList[c].Layer * 2 - _startLayer + 1);

                        createString = InsertPart(createString, AddIndent(mySection.Content, mySection.Layer + mySection.Layer - _startLayer + 1), VhdlInputType.Content, false);

                        if (!lastElseProcedure)
                            break;

                        candidatePosition = 201;

                        mySectionString = new SectionsToVhdl().GetSectionString(candidatePosition);
                        mySectionString = new SectionsToVhdl().InsertSectionNumber(sectionList, currentSection, mySectionString);

                        mySectionString = InsertPart(mySectionString, _counterLength[mySection.Layer - _startLayer] + "", VhdlInputType.Step, true);

                        createString = InsertPartInCase(createString, AddIndent(mySectionString, mySection.Layer + mySection.Layer - _startLayer), mySection, currentSection, candidatePosition);
                        createString = InsertPart(createString, AddIndent(mySection.Content, mySection.Layer + mySection.Layer - _startLayer + 1), VhdlInputType.Content, false);
                        break;

                    case 21: //Case Root

                        // A placeholder unique to this Case, like the If's, which its 22 sections
                        // target by index.
                        mySectionString = mySectionString.Replace("[%$NextCase$%]", "[%$NextCase" + currentSection + "$%]");

                        mySectionString = InsertPart(mySectionString, _counterLength[mySection.Layer - _startLayer] + "", VhdlInputType.Step, true);

                        // cwhen starts at 1 and adds one per section one layer deeper within the
                        // following run of deeper or 22 sections. Three When sections give 4 and
                        // thus a next step of 5.
                        var cwhen = 1;

                        for (int i = currentSection + 1; i < sectionList.Count && (sectionList[i].Layer > sectionList[currentSection].Layer + 1 || sectionList[i].SectionId == 22); i++)
                        {
                            if (sectionList[i].Layer == sectionList[currentSection].Layer + 1)
                                cwhen++;
                        }

                        createString = InsertPartInCase(createString, AddIndent(mySectionString, mySection.Layer * 2 - _startLayer), mySection, currentSection, 21, cwhen);
                        createString = InsertPart(createString, mySection.Parameter, VhdlInputType.Parameter, false);
                        break;

                    case 22: //When
                        // c walks back to the nearest 21 one layer out; the When uses that case's
                        // counter, which sits one relative layer up.
                        c = currentSection - 1;
                        while (c > 0 && (sectionList[c].SectionId != 21 || sectionList[c].Layer != sectionList[currentSection].Layer - 1))
                            c--;

                        // rev2 is 1 plus the earlier 22 siblings of this case, so the first When
                        // gets 1.
                        var rev2 = 1;
                        for (int i = c + 1; i < currentSection && (sectionList[i].Layer > sectionList[currentSection].Layer || sectionList[i].SectionId == 22); i++)
                        {
                            if (sectionList[i].Layer == sectionList[currentSection].Layer)
                                rev2++;
                        }

                        mySectionString = mySectionString.Replace("[%$NextCase$%]", "[%$NextCase" + c + "$%]");
                        // Relative layer minus one selects the counter of the case root.
                        mySectionString = InsertPart(mySectionString, _counterName[mySection.Layer - _startLayer - 1], VhdlInputType.Counter, true);
                        mySectionString = InsertPart(mySectionString, rev2 + "", VhdlInputType.Rev, false);
                        mySectionString = InsertPart(mySectionString, mySection.Parameter, VhdlInputType.Parameter, false);

                        createString = InsertPartNextWithId(createString, AddIndent(mySectionString, mySection.Layer * 2 - _startLayer), VhdlInputType.NextCase, c,
                            sectionList[c].Layer * 2 - _startLayer + 1);

                        // A 221 case entry is then added at the parent layer. rev2 is recounted as
                        // the 22 sections after this one, which gives a next step of rev2 + 1.
                        candidatePosition = 221;

                        mySectionString = new SectionsToVhdl().GetSectionString(candidatePosition);
                        mySectionString = new SectionsToVhdl().InsertSectionNumber(sectionList, currentSection, mySectionString);

                        mySectionString = InsertPart(mySectionString, _counterLength[mySection.Layer - _startLayer - 1] + "", VhdlInputType.Step, true);
                        mySectionString = InsertPart(mySectionString, mySection.Content, VhdlInputType.Content, false);

                        rev2 = 0;

                        for (int i = currentSection + 1; i < sectionList.Count && (sectionList[i].Layer > sectionList[currentSection].Layer || sectionList[i].SectionId == 22); i++)
                        {
                            if (sectionList[i].Layer == sectionList[currentSection].Layer)
                                rev2++;
                        }

                        // This entry is indented two levels less than the When text.
                        createString = InsertPartInCase(createString, AddIndent(mySectionString, mySection.Layer * 2 - _startLayer - 2), mySection, currentSection, 221, rev2);
                        createString = InsertPart(createString, mySection.Parameter, VhdlInputType.Parameter, false);
                        break;

                    default:
                        // Other ids go to SectionsToVhdl with the relative layer, and this class's
                        // counter lists are not updated for them.
                        createString = new SectionsToVhdl { CurrentIndex = currentSection, LastLayer = _lastLayer, SectionList = sectionList }.InsertVhdlSection(createString, sectionList, currentSection, mySection.Layer - _startLayer);
                        break;
                }
            }

            return createString;
        }

        #endregion


    
        private string InsertPart(string text, string input, VhdlInputType type, bool all)
        {
            return new SectionsToVhdl().InsertPart(text, input, type, all);
        }

        private string InsertPartNextWithId(string text, string input, VhdlInputType type, int number, int layer)
        {
            return new SectionsToVhdl().InsertPartNextWithId(text, input, type, number, layer);
        }

        /// <summary>
        /// After the delegated insert, the Parameter placeholders receive the counter name of the
        /// section's relative layer. The layer is clamped to 0 when the section lies outside the
        /// block, for example the 26 itself one layer above relative 0.
        /// </summary>
        public string InsertPartInNext(string text, string input, Section mySection, List<Section> sectionList, int currentIndex, int lastLayer)
        {
            text = new SectionsToVhdl { CurrentIndex = currentIndex, LastLayer = lastLayer, SectionList = sectionList }.InsertPartInNext(text, input, mySection);
            var cLayer = mySection.Layer - _startLayer;
            if (cLayer < 0)
                cLayer = 0;
            return InsertPart(text, _counterName[cLayer], VhdlInputType.Parameter, true);
        }

        /// <summary>
        /// Same as the full overload with param 0 and procedureInside true.
        /// </summary>
        private string InsertPartInCase(string text, string input, Section mySection, int currentSection,  int defId)
        {
            return InsertPartInCase(text, input, mySection, currentSection, defId, 0);
        }

        /// <summary>
        /// Replaces the first placeholder with the input, a newline, two spaces per layer and the
        /// placeholder again, so later inserts land after earlier ones; layer 2 gives four spaces.
        /// </summary>
        private string InsertPartNext(string text, string input, VhdlInputType type, int layer)
        {
            var identation = "";
            for (var i = 0; i < layer; i++)
            {
                identation += "  ";
            }

            return new SectionsToVhdl().ReplaceFirst(text, "[%$" + type + "$%]", input + "\n" + identation + "[%$" + type + "$%]");
        }
        
        /// <summary>
        /// Adds input at the NextStep slot of the section recorded in _lastId for the layer, then
        /// records how many counter values the entry uses and where it exits. A 221 entry belongs
        /// to the case one layer out.
        /// </summary>
        private string InsertPartInCase(string text, string input, Section mySection, int currentSection, int defId, int param, bool procedureInside = true)
        {
            var cLayer = mySection.Layer - _startLayer;

            if (defId == 221)
                cLayer--;

            // _lastId needs an entry for cLayer, which UpdateLists provides when the layer's block
            // starts.
            text = InsertPartNextWithId(text, input, VhdlInputType.NextStep, _lastId[cLayer], mySection.Layer * 2 - _startLayer);

            // currentCounter is how many counter values the template uses, and nextStep is the
            // exit value relative to the entry's first value; a defId not listed leaves both at 0.
            var currentCounter = 0;
            var nextStep = 0;
            switch (defId)
            {
                case 15: //Steps
                    currentCounter = 1;
                    nextStep = 1;
                    break;
                case 16: //Wait
                    currentCounter = 2;
                    nextStep = 0;
                    break;
                case 162 or 163 or 164: 
                    currentCounter = 1;
                    nextStep = 0;
                    break;
                case 0: //NoWait and StepWait
                case 100:
                    currentCounter = param + 1;
                    nextStep = param + 1;
                    break;
                case 18: //If
                    currentCounter = 2;
                    nextStep = 2;
                    break;
                case 181: 
                case 184: 
                case 185:
                case 186:
                    currentCounter = 2;
                    if (!procedureInside)
                        nextStep = param + 1;
                    else
                        nextStep = 2;
                    break;
                case 182: 
                case 183:
                    currentCounter = 1;
                    nextStep = 1;
                    break;
                case 191: //Else
                    currentCounter = 1;
                    if (!procedureInside)
                        nextStep = param + 1;
                    else
                        nextStep = 1;
                    break;
                case 201: 
                    currentCounter = 1;
                    nextStep = 1;
                    break;
                case 21: //Case
                    currentCounter = 1;
                    nextStep = param + 1;
                    break;
                case 221: //When
                    currentCounter = 1;
                    nextStep = param + 1;
                    break;
            }


            // The length grows by currentCounter, and nextStep is then made absolute by adding the
            // length before this entry. Length 3 and a 15 give length 4 and next step 4; a wait
            // with param 4 gives length 8 and next step 8.
            if (_counterLength.Count <= cLayer)
                _counterLength.Add(currentCounter);
            else
            {
                var buffer = _counterLength[cLayer];
                _counterLength.RemoveAt(cLayer);
                _counterLength.Insert(cLayer, currentCounter + buffer);
            }


            if (_nextStep.Count <= cLayer)
                _nextStep.Add(nextStep);
            else
            {
                nextStep += (_counterLength[cLayer] - currentCounter);
                _nextStep.RemoveAt(cLayer);
                _nextStep.Insert(cLayer, nextStep);
            }

            return text;
        }

        private string AddIndent(string text, int layer)
        {
            return new SectionsToVhdl().AddIndent(text, layer);
        }

        private string GetSectionString(int sectionId)
        {
            return new SectionsToVhdl().GetSectionString(sectionId);
        }

        /// <summary>
        /// Counts the 19 and 20 siblings that follow at the same layer, passing through their
        /// bodies and stopping at the first other section that is not deeper. containsStepElseOut
        /// is true when any of them is a 20.
        /// </summary>
        private int CountElse(List<Section> sectionList, int currentSection, out bool containsStepElseOut)
        {
            int elsCount = 0;
            var containsStepElse = false;

            for (int i = currentSection + 1; i < sectionList.Count && (sectionList[i].Layer > sectionList[currentSection].Layer || (sectionList[i].SectionId == 19 || sectionList[i].SectionId == 20)); i++)
            {
                if (sectionList[i].Layer == sectionList[currentSection].Layer)
                {
                    elsCount++;
                    if (sectionList[i].SectionId == 20)
                        containsStepElse = true;
                }
            }

            containsStepElseOut = containsStepElse;
            return elsCount;
        }


        /// <summary>
        /// Counts like the first overload, but only for an 18. When branches exist, the template
        /// becomes 181 if any is a 20 and 184 otherwise; in every other case the given string is
        /// passed back.
        /// </summary>
        private int CountElse(string mySectionString, List<Section> sectionList, int currentSection, out string sectionString, out bool containsElse)
        {
            var elsCount = 0;
            var containsStepElse = false;

            if (sectionList[currentSection].SectionId == 18)
            {
                for (int i = currentSection + 1; i < sectionList.Count && (sectionList[i].Layer > sectionList[currentSection].Layer || (sectionList[i].SectionId == 19 || sectionList[i].SectionId == 20)); i++)
                {
                    if (sectionList[i].Layer == sectionList[currentSection].Layer)
                    {
                        elsCount++;
                        if (sectionList[i].SectionId == 20)
                            containsStepElse = true;
                    }
                }

                if (elsCount > 0)
                {
                    if (containsStepElse)
                        mySectionString = new SectionsToVhdl().GetSectionString(181);
                    else
                        mySectionString = new SectionsToVhdl().GetSectionString(184);
                }
            }

            sectionString = mySectionString;
            containsElse = containsStepElse;
            return elsCount;
        }


        /// <summary>
        /// For a 21, counts sections at the root's own layer within the run of deeper or 22
        /// sections after it; any other id gives 0.
        /// </summary>
        private int CountWhen(List<Section> sectionList, int currentSection)
        {
            var whenCount = 0;
            if (sectionList[currentSection].SectionId == 21)
            {
                for (int i = currentSection + 1; i < sectionList.Count && (sectionList[i].Layer > sectionList[currentSection].Layer || sectionList[i].SectionId == 22); i++)
                {
                    if (sectionList[i].Layer == sectionList[currentSection].Layer)
                        whenCount++;
                }
            }
            return whenCount;
        }

        /// <summary>
        /// True as soon as a direct child one layer deeper is a procedure section; deeper
        /// descendants are not checked, unlike in HasProcedureInside.
        /// </summary>
        private bool IsProcedureSectionInside(List<Section> sectionList, int currentSection)
        {
            var s = new SectionsToVhdl();
            bool foundProcedure = false;
            for (int i = currentSection + 1; !foundProcedure && i < sectionList.Count && sectionList[i].Layer > sectionList[currentSection].Layer; i++)
            {
                if (sectionList[i].Layer == sectionList[currentSection].Layer + 1 && s.IsProcedureSection(sectionList[i].SectionId))
                    foundProcedure = true;
            }

            return foundProcedure;
        }


        /// <summary>
        /// For ids 16, 18, 19, 20, 21 and 22, checks for a direct procedure child and, if none is
        /// found, swaps in a template. 16 becomes 162, 19 becomes 192, 20 becomes 202. 18 becomes
        /// 182 without branches, 183 when a 20 is among them, otherwise 185. Returns whether a
        /// procedure child was found; 21, 22 and all other ids keep the given string.
        /// </summary>
        private bool ChangeSectionString(List<Section> sectionList, int currentSection, string mySectionString, int stepElseCounter, bool containsStepElse, out string sectionString)
        {
            var mySection = sectionList[currentSection];
            var s = new SectionsToVhdl();

            var foundProcedure = false;

            if (mySection.SectionId is 18 or 19 or 20 or 16 or 21 or 22)
            {
                for (int i = currentSection + 1; !foundProcedure && i < sectionList.Count && sectionList[i].Layer > sectionList[currentSection].Layer; i++)
                {
                    if (sectionList[i].Layer == sectionList[currentSection].Layer + 1 && s.IsProcedureSection(sectionList[i].SectionId))
                        foundProcedure = true;
                }
            }

            if (!foundProcedure)
            {
                switch (sectionList[currentSection].SectionId)
                {
                    case 16: //Wait
                        mySectionString = s.GetSectionString(162);
                        break;
                    case 18: //If
                        if (stepElseCounter <= 0)
                            mySectionString = s.GetSectionString(182);
                        else
                        {
                            if (containsStepElse)
                                mySectionString = s.GetSectionString(183);
                            else
                                mySectionString = s.GetSectionString(185);
                        }
                        break;
                    case 19:
                        mySectionString = s.GetSectionString(192);
                        break;
                    case 20:
                        mySectionString = s.GetSectionString(202);
                        break;
                }
            }
            sectionString = mySectionString;
            return foundProcedure;
        }
    }
}
