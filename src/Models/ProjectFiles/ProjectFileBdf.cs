/*
 * Analyzes a diagram file and turns its components into an AnalyzerContext. The text comes from
 * the open editor if there is one, otherwise from disk. That text goes to
 * AnalyzeHelper.AnalyzeBdfAsync, which supplies the attribute and section lists. From these a
 * segment tree is built with one segment per component and a chain of child segments per signal,
 * plus a DefinedIo variable for each signal name. GetSignalList delegates to a temporary
 * ProjectFileVhdp that shares these lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelroFen.Analyze;
using MelroFen.Analyzer;
using MelroFen.Analyzer.Elements;
using MelroFen.Create.Sections;
using MelroFen.Data;
using MelroFen.Dock;
using Attribute = MelroFen.Analyze.Attribute;

namespace MelroFen.Models.ProjectFiles;

public class ProjectFileBdf : ProjectFile, IAnalyzable
{
    public ProjectFileBdf(string file, ProjectFolder top) : base(file, top)
    {
    }

    public List<Section> SectionList { get; set; } = new();
    public AnalyzerContext AnalyzerContext { get; private set; } = AnalyzerContext.Empty;
    public List<SignalCollection> Attributes { get; set; } = new();

    public virtual async Task AnalyzeAsync(AnalyzerMode mode)
    {
        if (LoadingFailed)
            return;

        try
        {
            // Modes without the Code flag do no work at all.
            if (!mode.HasFlag(AnalyzerMode.Code))
                return;

            // Unsaved editor text takes priority over the file on disk. The file is read as UTF-8
            // only when no document is open.
            var text = MainDock.OpenDocuments.ContainsKey(this)
                ? MainDock.OpenDocuments[this].CurrentDocument.Text
                : null;
            text ??= await File.ReadAllTextAsync(FullPath, Encoding.UTF8);
            var code = text;

            var name = Path.GetFileNameWithoutExtension(FullPath);
            var result = await AnalyzeHelper.AnalyzeBdfAsync(code, name);
            Attributes = result.AttributeList;
            SectionList = result.SectionList;

            // When no components are found, the previous AnalyzerContext stays in place, even
            // though Attributes and SectionList have already been replaced.
            if (Attributes.Any())
            {
                var context = new AnalyzerContext(FullPath, code);
                foreach (var component in result.AttributeList)
                {
                    // The component segment spans the component's StartIndex to EndIndex in the
                    // analyzed text.
                    var componentSegment = new Segment(context, context.TopSegment, "Component " + component.InstanceName,
                        SegmentType.Variable, DataType.Unknown, component.StartIndex)
                    {
                        EndOffset = component.EndIndex
                    };
                    context.TopSegment.Children.Add(componentSegment);
                    // The component is registered under its lowercased instance name.
                    context.AddLocalComponent(component.InstanceName.ToLower(), componentSegment);

                    foreach (var signal in component.SignalList)
                    {
                        // Each signal builds a chain of segments: the name, then an io segment
                        // joined by ':', then the type segment carrying the lowercased direction,
                        // then an optional default value.
                        var signalSegment = new Segment(context, componentSegment, signal.Name, SegmentType.Io,
                            DataType.Unknown, 10);
                        componentSegment.Children.Add(signalSegment);

                        var ioSegment = new Segment(context, componentSegment, "", SegmentType.Io, DataType.Unknown, 10,
                            ":");
                        signalSegment.Children.Add(ioSegment);

                        var typeSegment = new Segment(context, componentSegment, signal.Type, SegmentType.FullType,
                            DataType.Unknown, 10, signal.Io.ToLower());
                        ioSegment.Children.Add(typeSegment);

                        // The default is parsed as a statement by appending ';'. If that produces
                        // a segment, it is attached after the type with ':='. Otherwise the type
                        // segment is marked SymSegment.
                        var valueSegment = SegmentParser.Parse("", signal.Default + ";").TopSegment;
                        if (valueSegment.Children.Any())
                        {
                            valueSegment = valueSegment.Children[0];
                            valueSegment.ConcatOperator = ":=";
                            typeSegment.Children.Add(valueSegment);
                        }
                        else
                        {
                            typeSegment.SymSegment = true;
                        }

                        // If two signals in a component share a name, only the first becomes a
                        // variable.
                        if (!componentSegment.Variables.ContainsKey(signal.Name))
                            componentSegment.Variables.Add(signal.Name,
                                new DefinedIo(signalSegment, signal.Name,
                                    ParserHelper.GetDeclaredDataType(context, signal.Type), VariableType.Wire,
                                    signal.IoType, signal.Index));
                    }
                }

                // The context is published only after every component has been added.
                AnalyzerContext = context;
            }
        }
        catch (Exception ex)
        {
            // Any failure in reading or analysis is passed to Tools.ThrowError with its message
            // and the exception.
            Tools.ThrowError(ex.Message, ex);
        }
    }

    public SignalCollection GetSignalList(int processId)
    {
        // A throwaway ProjectFileVhdp with the same header and parent performs the signal lookup
        // over this file's sections and attributes.
        return new ProjectFileVhdp(Header, TopFolder)
        {
            SectionList = SectionList,
            Attributes = Attributes
        }.GetSignalList(processId);
    }
}
