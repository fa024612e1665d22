/*
 * Turns source text into AnalyzeResult objects holding sections, signal collections, errors and
 * missing component names, with one entry point each for the editor's project file, VHDL, block
 * diagram, Verilog and SystemVerilog text. Each entry point does its parsing inside Task.Run and
 * returns that task at once, so callers await the result. The VHDL, block diagram and Verilog
 * paths all start with a "Component" section whose Qsys flag is set, and all but the block diagram
 * path follow it with a "Generic" section. The try/catch blocks only cover creating the task; an
 * exception thrown inside a lambda ends up in the returned task.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;
using MelroFen.ViewModels.Windows;
using MelroFen.Create.Sections;
using MelroFen.Simulator;

namespace MelroFen.Analyze
{
    public class AnalyzeHelper
    {
        /// <summary>
        /// The mode picks how much work is redone: SignalAnalyze and OnlyErrorCheck reuse the
        /// sections already stored on the project file, and other modes rebuild them from the text.
        /// </summary>
        public static Task<AnalyzeResult> AnalyzeAsync(EditViewModel file, AnalyzeMode mode)
        {
            // Returns a finished empty result when there is no document, the document is empty, or
            // the file is not a ProjectFileHdp; the text is copied here, on the calling thread,
            // and only that string goes into the task.
            if (file.CurrentDocument == null || file.CurrentDocument.TextLength == 0 || file.CurrentFile is not ProjectFileHdp vhdpfile) return Task.FromResult(new AnalyzeResult(new(), new(), new(), new()));
            string text = file.CurrentDocument.Text;

            return Task.Run<AnalyzeResult>(() =>
            {
                // A fresh Analyze is bound to the project file for each call, and ReadFile must
                // run before any section, signal or error work below.
                Analyze analyze = new(vhdpfile);
                analyze.ReadFile(text);

                if (mode == AnalyzeMode.SignalAnalyze)
                {
                    // SignalAnalyze skips the error checks and returns the stored section list
                    // object itself, with signals from CreateSignalList instead of AllSignals.
                    analyze.SectionList = vhdpfile.SectionList;
                    List<SignalCollection> customAttributes = analyze.SignalAnalyzer.CreateSignalList();

                    return new AnalyzeResult(vhdpfile.SectionList, customAttributes, analyze.ErrorList, analyze.MissingComponents);
                }
                else
                {
                    List<Section> sections;
                    if (mode == AnalyzeMode.OnlyErrorCheck)
                    {
                        // OnlyErrorCheck fills SectionList and AllSignals from the project file so
                        // the checks below work on stored data without rebuilding sections.
                        analyze.SectionList = vhdpfile.SectionList;
                        sections = vhdpfile.SectionList;
                        analyze.AllSignals = vhdpfile.Attributes;
                    }
                    else
                        sections = analyze.GetSectionList(true);

                    // NoErrorCheck returns freshly built sections without checks; every other mode
                    // reaching this point runs both checks, which add to analyze.ErrorList.
                    if (mode != AnalyzeMode.NoErrorCheck)
                    {
                        analyze.ErrorCheck.CheckSimilarName();
                        analyze.ErrorCheck.CheckSignalsUsed(sections);
                    }

                    return new AnalyzeResult(sections, analyze.AllSignals, analyze.ErrorList, analyze.MissingComponents);
                }
            });
        }

        /// <summary>
        /// Strips comments, then walks the VHDL text one component at a time, building sections and
        /// signal collections for each one found.
        /// </summary>
        public static Task<AnalyzeResult> AnalyzeVhdlAsync(string text)
        {
            try
            {
                return Task.Run<AnalyzeResult>(() =>
                {
                    Analyze analzye = new();
                    text = analzye.RemoveComment(text);
                    List<Section> sectionList = new();
                    List<SignalCollection> attributeList = new();
                    SignalAnalyzer signalAnalyzer = new();

                    // GetComponent reads from pos and writes the next start back into pos; the
                    // loop ends when it writes -1, and a new converter is made on each pass.
                    for (int pos = 0; pos != -1;)
                    {
                        VhdlConverterViewModel vhdlConverterViewModel = new();
                        string[] content = vhdlConverterViewModel.GetComponent(text, out List<string[]> packages, out pos, pos);
                        string definition = content[2];
                        string name = content[0];
                        string generic = content[1];

                        //No error checking is done
                        if (name.Length > 0)
                        {
                            // Each found component adds a Component section and a Generic section,
                            // then one Package section per package and one NewComponent section
                            // per name from GetVhdlComponents, with each Id taken from the list
                            // count.
                            sectionList.Add(new Section(0, 8, "Component", -1, -1, -1, 0, "", definition, name));
                            sectionList[0].Qsys = true;
                            sectionList.Add(new Section(1, 25, "Generic", -1, -1, -1, 1, "", generic, ""));
                            //Packages
                            foreach (string[] ar in packages)
                            {
                                sectionList.Add(new Section(sectionList.Count, 4, "Package", -1, -1, -1, 1, "", ar[1], ar[0]));
                            }
                            //Components
                            foreach (string comp in SimulationOrderAnalyzer.GetVhdlComponents(text))
                            {
                                sectionList.Add(new Section(sectionList.Count, 2, "NewComponent", -1, -1, -1, 1, "", "", comp));
                            }

                            // Both ReadFile calls reuse the one signalAnalyzer; the definition's
                            // signals build the collection, then InsertRange(0, ...) puts the
                            // generic signals ahead of them.
                            signalAnalyzer.Analyze.ReadFile(definition);
                            attributeList.Add(new SignalCollection(0, 8, name, new List<string>(), signalAnalyzer.GetSignalList(signalAnalyzer.Analyze.WholeText, true, 0, 0, false), -1, -1, 0));
                            signalAnalyzer.Analyze.ReadFile(generic);
                            attributeList[attributeList.Count - 1].SignalList.InsertRange(0, signalAnalyzer.GetSignalList(signalAnalyzer.Analyze.WholeText, false, 3, 0, false));

                            foreach (string[] ar in packages)
                            {
                                // Package collection Ids are the count plus one: after the
                                // component collection (count 1) the first package gets Id 2, the
                                // next 3.
                                attributeList.Add(new SignalCollection(attributeList.Count + 1, 4, ar[0], new List<string>(), signalAnalyzer.GetSignalList(ar[1], false, 1, 0, true), -1, -1, 0));
                            }
                        }
                        else if (packages.Count > 0)
                        {
                            // With no component name but packages present, only Package sections
                            // and collections are added, and their seventh Section argument is 0
                            // instead of 1.
                            signalAnalyzer.Analyze.ReadFile(definition);
                            foreach (string[] ar in packages)
                            {
                                sectionList.Add(new Section(sectionList.Count, 4, "Package", -1, -1, -1, 0, "", ar[1], ar[0]));
                                attributeList.Add(new SignalCollection(attributeList.Count + 1, 4, ar[0], new List<string>(), signalAnalyzer.GetSignalList(ar[1], false, 1, 0, true), -1, -1, 0));
                            }
                        }

                    }
                    // Errors and missing components come from signalAnalyzer.Analyze; analzye
                    // above is only used to remove comments.
                    return new AnalyzeResult(sectionList, attributeList, signalAnalyzer.Analyze.ErrorList, signalAnalyzer.Analyze.MissingComponents);
                });
            }
            catch (Exception e) { Tools.ThrowError(e.Message, e); }
            return Task.FromResult(new AnalyzeResult(new(), new(), new(), new()));
        }

        /// <summary>
        /// Wraps a block diagram's sections under a Component section named by the caller; that
        /// section's content is empty, and the result carries no errors.
        /// </summary>
        public static Task<AnalyzeResult> AnalyzeBdfAsync(string text, string name)
        {
            try
            {
                return Task.Run<AnalyzeResult>(() =>
                {
                    VhdlConverterViewModel.AnalyzeBlock(text, out List<Attribute> genericVHDL, out List<Section> sectionList);
                    List<Section> sectionList2 = new() { new(0, 8, "Component", -1, -1, -1, 0, "", "", name) };
                    sectionList2[0].Qsys = true;
                    sectionList2.AddRange(sectionList);
                    List<SignalCollection> attributeList = new();
                    // One collection, Id 0, holds every attribute AnalyzeBlock returned as
                    // genericVHDL.
                    attributeList.Add(new SignalCollection(0, 8, name, new List<string>(), genericVHDL, -1, -1, 0));

                    return new AnalyzeResult(sectionList2, attributeList, new List<ErrorListItemModel>(), new List<string>());
                });
            }
            catch (Exception e) { Tools.ThrowError(e.Message, e); }
            return Task.FromResult(new AnalyzeResult(new(), new(), new(), new()));
        }

        /// <summary>
        /// Walks Verilog modules after comment removal, rewriting each module's parameters and
        /// ports as VHDL-style declaration text.
        /// </summary>
        public static Task<AnalyzeResult> AnalyzeVerilogAsync(string text)
        {
            try
            {
                return Task.Run<AnalyzeResult>(() =>
                {
                    string name = "";
                    List<Attribute> deflist = new();
                    List<Attribute> portlist = new();
                    List<Section> sectionList2 = new();
                    Analyze analyze = new();
                    text = analyze.RemoveComment(text, true);

                    List<SignalCollection> attributeList = new();
                    // AnalyzeVerilog advances pos the same way GetComponent does in the VHDL loop;
                    // passes that find no module name add nothing.
                    for (int pos = 0; pos != -1;)
                    {
                        VhdlConverterViewModel vhdlConverterViewModel = new();
                        vhdlConverterViewModel.AnalyzeVerilog(text, out name, out deflist, out portlist, pos, out pos);

                        string port = "";
                        string generic = "";

                        if (name.Length > 0)
                        {
                            // Each entry becomes one line; a parameter named WIDTH of type integer
                            // with empty range and default 8 gives "WIDTH : integer  := 8;\n",
                            // with two spaces where the range would be.
                            foreach (var i in deflist) generic += i.Name + " : " + i.Type + " " + i.Range + " := " + i.Default + ";\n";
                            foreach (var i in portlist) port += i.Name + " : " + i.Io + " " + i.Type + " " + i.Range + ";\n";

                            sectionList2.Add(new Section(0, 8, "Component", -1, -1, -1, 0, "", port, name));
                            sectionList2[0].Qsys = true;
                            sectionList2.Add(new Section(1, 25, "Generic", -1, -1, -1, 1, "", generic, ""));

                            // attributeList is recreated for each named module, so the result
                            // holds one collection for the last module found, while sectionList2
                            // gains two sections per module.
                            attributeList = new();
                            attributeList.Add(new SignalCollection(0, 8, name, new(), portlist, -1, -1, 0));
                            // Parameters are put ahead of ports in the collection's signal list.
                            attributeList[0].SignalList.InsertRange(0, deflist);
                        }
                    }
                    return new AnalyzeResult(sectionList2, attributeList, new(), new());
                });
            }
            catch (Exception e)
            {

                Tools.ThrowError(e.Message, e);
                return Task.FromResult(new AnalyzeResult(new(), new(), new(), new()));
            }
        }

        /// <summary>
        /// Same as AnalyzeVerilogAsync except that true is passed as the last argument to
        /// AnalyzeVerilog.
        /// </summary>
        public static Task<AnalyzeResult> AnalyzeSystemVerilogAsync(string text)
        {
            try
            {
                return Task.Run<AnalyzeResult>(() =>
                {
                    string name = "";
                    List<Attribute> deflist = new();
                    List<Attribute> portlist = new();
                    List<Section> sectionList2 = new();
                    Analyze analyze = new();
                    text = analyze.RemoveComment(text, true);

                    List<SignalCollection> attributeList = new();
                    for (int pos = 0; pos != -1;)
                    {
                        VhdlConverterViewModel vhdlConverterViewModel = new();
                        vhdlConverterViewModel.AnalyzeVerilog(text, out name, out deflist, out portlist, pos, out pos, true);

                        if (name.Length > 0)
                        {
                            string port = "";
                            string generic = "";

                            foreach (var i in deflist) generic += i.Name + " : " + i.Type + " " + i.Range + " := " + i.Default + ";\n";
                            foreach (var i in portlist) port += i.Name + " : " + i.Io + " " + i.Type + " " + i.Range + ";\n";

                            sectionList2.Add(new Section(0, 8, "Component", -1, -1, -1, 0, "", port, name));
                            sectionList2[0].Qsys = true;
                            sectionList2.Add(new Section(1, 25, "Generic", -1, -1, -1, 1, "", generic, ""));

                            attributeList = new();
                            attributeList.Add(new SignalCollection(0, 8, name, new(), portlist, -1, -1, 0));
                            attributeList[0].SignalList.InsertRange(0, deflist);
                        }
                    }
                    return new AnalyzeResult(sectionList2, attributeList, new(), new());
                });
            }
            catch (Exception e)
            {
                Tools.ThrowError(e.Message, e);
                return Task.FromResult(new AnalyzeResult(new(), new(), new(), new()));
            }
        }
    }

    /// <summary>
    /// Bundles one analysis outcome; the constructor replaces the field initializers, so Errors and
    /// MissingComponents are the lists passed in.
    /// </summary>
    public class AnalyzeResult
    {
        public List<ErrorListItemModel> Errors = new List<ErrorListItemModel>();
        public List<string> MissingComponents = new List<string>();
        public ObservableCollection<SectionModel> SectionModels = new ObservableCollection<SectionModel>();

        public AnalyzeResult(List<Section> sectionlist, List<SignalCollection> attributeList, List<ErrorListItemModel> errors, List<string> missingComponents)
        {
            SectionList = sectionlist;
            AttributeList = attributeList;
            // SectionModels is built once here from the section list.
            SectionModels = SectionsViewModel.Convert(sectionlist);
            Errors = errors;
            MissingComponents = missingComponents;
        }

        /// <summary>
        /// SectionList and AttributeList keep the list objects passed to the constructor, so in
        /// SignalAnalyze mode SectionList is the project file's own list.
        /// </summary>
        public List<Section> SectionList { get; }
        public List<SignalCollection> AttributeList { get; }
    }
}
