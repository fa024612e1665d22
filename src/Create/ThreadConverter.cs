/*
 * Rewrites a flat, document-ordered section list so that Thread (26) and SeqFunction (7) bodies
 * are in step form. ConvertThread copies the sections outside such bodies, turning While (32) into
 * ParWhile (33) and For (23) into ParFor (34). It hands each Thread or SeqFunction to
 * ConvertSections, which returns the rewritten body and, through endId, the index of its last
 * section. Inside a body, a group of same-layer siblings is converted when any of it is
 * procedural; ConvertSection then renames If/Else/Elsif/Case/When to their Step forms. AddStep
 * then splits Content at [%$InnerNext$%] markers into new Step sections. Nesting lives only in
 * Layer and list order, so every pass keeps document order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelroFen.Create.Sections;

namespace MelroFen.Create
{
    class ThreadConverter
    {
        public List<Section> ConvertThread(List<Section> sections)
        { 
            List<Section> converted = new List<Section>();
            for (int i = 0; i < sections.Count; i++)
            {
                var thread = sections.ElementAt(i);
                if (thread.SectionId == 26 || thread.SectionId == 7) //Thread or SeqFunction
                {
                    // ConvertSections sets i to the body's last index, so the loop's i++ resumes
                    // after the body; e.g. a thread at 3 with body 4..7 sets i to 7 and the next
                    // pass reads 8.
                    converted.AddRange(ConvertSections(sections, i, out i));
                }
                else
                {
                    Section section = new Section(thread);
                    // Outside a thread, loops are parallel: While (32) becomes ParWhile (33) and
                    // For (23) becomes ParFor (34).
                    if (section.SectionId == 32)
                        section.SectionId = 33;
                    if (section.SectionId == 23)
                        section.SectionId = 34;
                    converted.Add(section);
                }
            }
            return converted;
        }

        /// <summary>
        /// Copies the whole list first, because ConvertSection and the While/For renaming below
        /// change SectionId, Name and Layer in place and must not touch the caller's sections.
        /// </summary>
        private List<Section> ConvertSections(List<Section> sectionsP, int threadId, out int endId)
        {
            List<Section> sections = new List<Section>();
            foreach (var s in sectionsP)
            {
                sections.Add(new Section(s));
            }

            List<Section> convertedSections = new List<Section>();
            int startLayer = sections.ElementAt(threadId).Layer;
            convertedSections.Add(new Section(sections.ElementAt(threadId)));

            // Parallel lists: for each layer met so far inside the body, whether its sibling group
            // needs converting; entries deeper than the current section are dropped once the walk
            // leaves that block.
            List<int> layers = new List<int>();
            List<bool> isProcedure = new List<bool>();

            int sectionId = threadId + 1;
            for (;
                sectionId < sections.Count && sections.ElementAt(sectionId).Layer > startLayer;
                sectionId++)
            {
                var temp = sections.ElementAt(sectionId);
                int convert = -1;
                for (int i = 0; i < layers.Count; i++)
                {
                    if (layers.ElementAt(i) == temp.Layer)
                    {
                        if (isProcedure.ElementAt(i))
                        {
                            convert = 1;
                        }
                        else
                        {
                            convert = 0;
                        }
                    }
                    else if (layers.ElementAt(i) > temp.Layer)
                    {
                        isProcedure.RemoveAt(i);
                        layers.RemoveAt(i);
                        i--;
                    }
                }
                // First section of a new group: the scan covers it, its later siblings and all
                // their descendants until the enclosing block ends. One Wait, Step, step-form
                // section, While or For among them marks the whole layer.
                if (convert == -1)
                {
                    bool procedure = false;
                    for (int sectionId2 = sectionId; sectionId2 < sections.Count && sections.ElementAt(sectionId2).Layer >= sections.ElementAt(sectionId).Layer; sectionId2++)
                    {
                        procedure |= IsProcedureSection(sections.ElementAt(sectionId2)) ||
                            sections.ElementAt(sectionId2).SectionId == 32 || sections.ElementAt(sectionId2).SectionId == 23; //While/For, renamed later to SeqWhile/SeqFor
                    }
                    layers.Add(sections.ElementAt(sectionId).Layer);
                    isProcedure.Add(procedure);
                    if (procedure)
                    {
                        convert = 1;
                    }
                    else
                    {
                        convert = 0;
                    }
                }
                // Direct children of the Thread or SeqFunction are always converted.
                if (convert < 1 && sections.ElementAt(sectionId).Layer == startLayer + 1)
                {
                    convert = 1;
                }
                // A When is converted if a StepCase (21) one layer up lies among the converted
                // sections just behind it, so a Case and its When branches stay in the same form.
                // The walk back stops before index 0, the thread itself.
                if (sections.ElementAt(sectionId).SectionId == 14) //When
                {
                    for (int i = convertedSections.Count - 1;
                        i > 0 && convertedSections.ElementAt(i).Layer >= sections.ElementAt(sectionId).Layer - 1;
                        i--)
                    {
                        if (convertedSections.ElementAt(i).SectionId == 21 &&
                            convertedSections.ElementAt(i).Layer == sections.ElementAt(sectionId).Layer - 1)
                        {
                            convert = 1;
                        }
                    }
                }

                if(sections[sectionId].SectionId == 32)
                    sections[sectionId].SectionId = 16;
                if (sections[sectionId].SectionId == 23)
                    sections[sectionId].SectionId = 29;
                // ConvertSection changes the local copy in place and adds that same object, while
                // unconverted sections are added as fresh copies.
                if (convert == 1)
                {                         
                    convertedSections.AddRange(ConvertSection(sections, sectionId));
                }
                else
                {
                    convertedSections.Add(new Section(sections[sectionId]));
                }
            }
            // The loop stops on the first section at startLayer or above, or at the list end, so
            // one step back is the body's last section (threadId if the body is empty).
            sectionId--;
            endId = sectionId;

            // Count is read on every pass because AddStep inserts Step sections after i; those
            // inserted sections are visited here too.
            for (int i = 0; i < convertedSections.Count; i++)
            {
                bool procedure = false;
                for (int j = i + 1;
                    j < convertedSections.Count && convertedSections.ElementAt(j).Layer > convertedSections.ElementAt(i).Layer;
                    j++)
                {                  
                    procedure |= IsProcedureSection(convertedSections.ElementAt(j));
                }

                // i == 0 is the Thread or SeqFunction itself, which always gets steps; any other
                // section needs a procedural descendant.
                if (procedure || i == 0)
                {
                    //Steps anlegen
                    convertedSections = AddStep(convertedSections, i);
                }
            }
            return convertedSections;
        }

        /// <summary>
        /// Maps If 10→18, Else 11→20, Elsif 12→19, Case 13→21 and When 14→22. Other ids keep their
        /// value, and Name is reset from VhdpSections either way.
        /// </summary>
        private List<Section> ConvertSection(List<Section> sectionList, int sectionId)
        {
            List<Section> convertedSections = new List<Section>();
            switch (sectionList[sectionId].SectionId)
            {
                case 10: //if
                    sectionList[sectionId].SectionId = 18; //StepIf
                    break;
                case 11: //else
                    sectionList[sectionId].SectionId = 20; //StepElse
                    break;
                case 12: //elsif
                    sectionList[sectionId].SectionId = 19; //StepElsif
                    break;
                case 13: //case
                    sectionList[sectionId].SectionId = 21; //StepCase
                    break;
                case 14: //when
                    sectionList[sectionId].SectionId = 22; //StepWhen
                    break;
            }
            sectionList[sectionId].Name = Sections.Sections.VhdpSections[sectionList[sectionId].SectionId];
            convertedSections.Add(sectionList[sectionId]);
            // A ParFor or ParWhile is wrapped in a new Step at its own layer. The loop and every
            // descendant in sectionList move one layer deeper, so they nest inside that Step.
            if (sectionList[sectionId].SectionId == 34 || sectionList[sectionId].SectionId == 33) //ParFor || ParWhile
            {
                convertedSections.Insert(0, new Section(sectionList.Count, 15, "Step", -1, -1, -1, sectionList[sectionId].Layer, "", "",""));
                for (int i = sectionId + 1; i < sectionList.Count && sectionList[i].Layer > sectionList[sectionId].Layer; i++)
                {
                    sectionList[i].Layer++;
                }
                // Index 1 is the loop section, since the Step was inserted at index 0.
                convertedSections[1].Layer++;

            }
            return convertedSections;
        }

        /// <summary>
        /// Counts Wait (0), Step (15), SeqWhile (16) and the step forms 18 to 22 as procedural.
        /// </summary>
        private bool IsProcedureSection(Section s)
        {
            return s.SectionId == 0 /*Wait*/ ||
                    s.SectionId == 15 /*Step*/ || s.SectionId == 16 /*SeqWhile*/ ||
                    s.SectionId == 18 || s.SectionId == 19 || s.SectionId == 20 || s.SectionId == 21 || s.SectionId == 22 /*StepIf usw...*/;
        }

        /// <summary>
        /// Each [%$InnerNext$%] marker in Content is the slot of a child section. A run of text
        /// between markers that holds a non-blank character becomes a new Step at layer+1, placed
        /// before the next child. In Content the run is replaced by its own marker, and the list
        /// with the inserted Steps is returned.
        /// </summary>
        private List<Section> AddStep(List<Section> mySections, int sectionId)
        {
            string content = mySections.ElementAt(sectionId).Content;
            int after = 0;
            int nextNext = content.IndexOf("[%$InnerNext$%]");
            // Without a marker the whole Content is one run.
            if (nextNext == -1)
            {
                nextNext = content.Length;
            }
            int position = sectionId;
            // Keeps going while a marker remains or text follows the last one.
            while (nextNext > -1 || (after > 0 && after < content.Length ) )
            {
                if (nextNext == -1)
                {
                    nextNext = content.Length;
                }

                position++;
                // Moves position past the next direct child. Grandchildren and continuation
                // branches (Else, Elsif, When, StepElsif, StepElse) belong to the same child slot,
                // so the k-th run lands before the k-th child.
                while (position < mySections.Count &&
                    (mySections.ElementAt(position).Layer > mySections.ElementAt(sectionId).Layer + 1 ||
                    (mySections.ElementAt(position).Layer > mySections.ElementAt(sectionId).Layer &&
                    (mySections.ElementAt(position).SectionId == 11 ||
                    mySections.ElementAt(position).SectionId == 12 ||
                    mySections.ElementAt(position).SectionId == 14 ||
                    mySections.ElementAt(position).SectionId == 19 ||
                    mySections.ElementAt(position).SectionId == 20))))
                {
                    position++;
                }

                bool content2 = false;
                for (int i = after; i < nextNext && !content2; i++)
                {
                    // Any character above a space counts as content; runs of only whitespace or
                    // control characters make no Step.
                    if (content.ElementAt(i) > ' ')
                    {
                        content2 = true;
                    }
                }

                if (content2)
                {
                    if (position < mySections.Count)
                    {
                        mySections.Insert(position, new Section(mySections.Count,15, "Step", -1, -1, -1, mySections.ElementAt(sectionId).Layer + 1, content.Substring(after, nextNext - after), "", ""));
                    }
                    else
                    {
                        mySections.Add(new Section(mySections.Count, 15, "Step", -1, -1, -1, mySections.ElementAt(sectionId).Layer + 1, content.Substring(after, nextNext - after), "", ""));
                    }
                    position++;
                    if (nextNext < content.Length)
                    {
                       // The run is cut out and replaced by "\n[%$InnerNext$%]\n" (17 characters),
                       // and the original marker follows it.
                       content = content.Substring(0, after) + "\n[%$InnerNext$%]\n" + content.Substring(nextNext);
                    }
                    else
                    {
                        // For the trailing run there is no following marker, so only the new one
                        // is written.
                        content = content.Substring(0, after) + "\n[%$InnerNext$%] ";
                    }
                    // Equal to nextNext = after + 17, the index of the original marker just after
                    // the inserted one. For example, after = 0 gives 17, and the next run then
                    // starts at 17 + 15 = 32.
                    nextNext -= nextNext - (after + "\n[%$InnerNext$%]\n".Length);
                }
                mySections.ElementAt(sectionId).Content = content;

                // After the trailing run, after ends up past the end, so nextNext becomes -1 and
                // the loop stops.
                after = nextNext + "[%$InnerNext$%]".Length;
                if (after < content.Length)
                    nextNext = content.IndexOf("[%$InnerNext$%]", after);
                else
                    nextNext = -1;
            }

            return mySections;
        }
    }
}
