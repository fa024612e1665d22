/*
 * Runs a structure analysis of a Verilog file and builds an analyzer context from the result.
 * AnalyzeAsync reads the code, gets attribute and section lists from AnalyzeHelper, and turns each
 * attribute collection into a component segment with one chain of child segments per signal. It
 * then links the contexts of the project's other analyzable files. GetSignalList reuses the VHDP
 * logic over the same lists.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Reactive;
using ReactiveUI;
using System.Collections.Generic;
using MelroFen.Analyzer.Elements;
using MelroFen.Dock;
using MelroFen.Data;
using MelroFen.Analyze;
using MelroFen.Analyzer;
using MelroFen.Create.Sections;

namespace MelroFen.Models.ProjectFiles;

public class ProjectFileVerilog : ProjectFile, IAnalyzable
{
    public ProjectFileVerilog(string file, ProjectFolder top) : base(file, top) { }

    public List<Section> SectionList { get; set; } = new();


    public AnalyzerContext AnalyzerContext { get; private set; } = AnalyzerContext.Empty;
    public List<SignalCollection> Attributes { get; set; } = new();

    /// <summary>
    /// Returns at once when loading failed or the Structure flag is not set; any exception goes to
    /// Tools.ThrowError, and lists already assigned before the failure stay assigned.
    /// </summary>
    public virtual async Task AnalyzeAsync(AnalyzerMode mode)
    {
        if (LoadingFailed)
            return;
        try
        {
            if (mode.HasFlag(AnalyzerMode.Structure))
            {
                // The open editor's text is used before the file on disk, so unsaved edits are
                // analyzed.
                var code = MainDock.OpenDocuments.ContainsKey(this) ? MainDock.OpenDocuments[this].CurrentDocument.Text : null;
                if (code == null)
                    code = await File.ReadAllTextAsync(FullPath, Encoding.UTF8);

                var result = await AnalyzeHelper.AnalyzeVerilogAsync(code);

                Attributes = result.AttributeList;
                SectionList = result.SectionList;

                // With no attributes, AnalyzerContext is not replaced and keeps its earlier value.
                if (Attributes.Any())
                {
                    var context = new AnalyzerContext(FullPath, code);

                    foreach (var inst in result.AttributeList)
                    {
                        // Each instance becomes a component segment spanning StartIndex to
                        // EndIndex, placed under the top segment and registered by its lower-cased
                        // instance name.
                        var innerSegment = new Segment(context, context.TopSegment, $"Component {inst.InstanceName}", SegmentType.ENTITY, DataType.Unknown, inst.StartIndex, "", 0)
                        {
                            EndOffset = inst.EndIndex
                        };

                        context.TopSegment.Children.Add(innerSegment);
                        context.AddLocalComponent(inst.InstanceName.ToLower(), innerSegment);

                        foreach (var s in inst.SignalList)
                        {
                            // Each signal forms the chain name, then ':', then type, with the
                            // lower-cased Io text on the type segment.
                            var sign = new Segment(context, innerSegment, s.Name, SegmentType.GENERIC, DataType.Unknown, 10, "");
                            innerSegment.Children.Add(sign);
                            var doublePoint = new Segment(context, innerSegment, "", SegmentType.GENERIC, DataType.Unknown, 10, ":");
                            sign.Children.Add(doublePoint);
                            var genType = new Segment(context, innerSegment, s.Type, SegmentType.DataType, DataType.Unknown, 10, s.Io.ToLower());
                            doublePoint.Children.Add(genType);
                            // A ';' is appended so the default parses as a statement; its first
                            // parsed child hangs under the type joined by ':=', and with no child
                            // the type is flagged SymSegment instead.
                            var symbol = SegmentParser.Parse("", s.Default + ";").TopSegment;

                            if (symbol.Children.Any())
                            {
                                symbol = symbol.Children[0];
                                symbol.ConcatOperator = ":=";
                                genType.Children.Add(symbol);
                            }
                            else
                            {
                                genType.SymSegment = true;
                            }
                            // Keys keep the name's case and every entry is a SIGNAL; on a repeated
                            // name the first signal wins.
                            if (!innerSegment.Variables.ContainsKey(s.Name))
                                innerSegment.Variables.Add(s.Name, new DefinedIo(sign, s.Name, ParserHelper.GetDeclaredDataType(context, s.Type), VariableType.SIGNAL, s.IoType, s.Index));
                        }
                    }

                    var project = new ProjectContext();
                    project.Files.AddRange(Root.AnalyzableFiles.Where(aF => aF != this).Select(x => x.AnalyzerContext));
                    context.AddProjectContext(project);

                    AnalyzerContext = context;
                }
            }
        }
        catch (Exception ex)
        {
            Tools.ThrowError(ex.Message, ex);
        }
    }

    /// <summary>
    /// Wraps the lists in a temporary ProjectFileVhdp with the same Header and TopFolder and
    /// returns its result.
    /// </summary>
    public SignalCollection GetSignalList(int processId)
    {
        return new ProjectFileVhdp(Header, TopFolder)
        {
            SectionList = SectionList,
            Attributes = Attributes
        }.GetSignalList(processId);
    }
}
