/*
 * Analyzes SystemVerilog sources, and does so only for analyses that include the Structure flag.
 * It parses the editor or disk text into attribute and section lists and builds a context in which
 * each attribute collection becomes a component segment. Each signal becomes a name, ":" and type
 * segment chain under its component and is registered as a port variable. The context is linked to
 * the other files' contexts before it replaces AnalyzerContext. GetSignalList delegates to a
 * temporary ProjectFileVhdp that holds this file's lists.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.Linq;
using static MelroFen.Analyze.AnalyzerTools;
using MelroFen.Create.Sections;
using Avalonia.Media;
using System.Reflection.Metadata;
using MelroFen.Analyze;
using MelroFen.Analyzer;
using Object = MelroFen.Analyzer.Elements.Object;
using MelroFen.Analyzer.Elements;
using MelroFen.Dock;
using MelroFen.ViewModels.DockViews;
using System.Text.Json;
using Attribute = MelroFen.Analyze.Attribute;
using MelroFen.Data;
using System.IO;
using System.Text;

namespace MelroFen.Models.ProjectFiles;

public class ProjectFileSystemVerilog(string file,ProjectFolder? top) : ProjectFile(file, top), IAnalyzable
{
    public List<Section> SectionList { get; set; } = [];

    public List<SignalCollection> Attributes { get; set; } = [];

    public AnalyzerContext AnalyzerContext { get; private set; } = Analyzer.AnalyzerContext.Empty;
    
    public virtual async Task AnalyzeAsync(AnalyzerMode mode)
    {
        if (LoadingFailed)
            return;

        // Other modes return at once and keep the previous context; no diagnostics are published
        // for this file type.
        if (!mode.HasFlag(AnalyzerMode.Structure))
            return;

        try
        {
            var text = (MainDock.OpenDocuments.ContainsKey(this) ? MainDock.OpenDocuments[this].CurrentDocument.Text : null) ?? await File.ReadAllTextAsync(FullPath, Encoding.UTF8);
            var analyzeResult = await AnalyzeHelper.AnalyzeSystemVerilogAsync(text);

            // Both lists are stored before the empty check, so a file with no collections updates
            // them but keeps its previous AnalyzerContext.
            Attributes = analyzeResult.AttributeList;
            SectionList = analyzeResult.SectionList;

            if (!Attributes.Any())
                return;

            AnalyzerContext context = new(FullPath, text);

            foreach (SignalCollection sC in analyzeResult.AttributeList)
            {
                // The component spans the collection's StartIndex to EndIndex and is registered
                // under the lowercased instance name.
                var vComponent = new Segment(context, context.TopSegment, $"Component {sC.InstanceName}", SegmentType.Component, DataType.Unknown, sC.StartIndex, "", 0) { EndOffset = sC.EndIndex };
                context.TopSegment.Children.Add(vComponent);
                context.AddLocalComponent(sC.InstanceName.ToLower(), vComponent);

                foreach (Analyze.Attribute signal in sC.SignalList)
                {
                    // All segments belonging to a signal use the fixed offset 10 rather than the
                    // signal's position in the text.
                    var name = new Segment(context, vComponent, signal.Name, SegmentType.Object, DataType.Unknown, 10, "", 0);
                    vComponent.Children.Add(name);
                    
                    var portDecl = new Segment(context, vComponent, "", SegmentType.Object, DataType.Unknown, 10, ":", 0);
                    name.Children.Add(portDecl);
                    
                    var io = new Segment(context, vComponent, signal.Type, SegmentType.VariableType, DataType.Unknown, 10, signal.Io.ToLower(), 0);
                    portDecl.Children.Add(io);

                    // Appending ";" lets the default parse as a statement; the first parsed child
                    // is attached with "<=", and if parsing yields no children, the type segment
                    // is marked as SymSegment instead.
                    var defaultExpression = SegmentParser.Parse("", signal.Default + ";").TopSegment;
                    if (defaultExpression.Children.Any()) 
                    {
                        defaultExpression = defaultExpression.Children[0];
                        defaultExpression.ConcatOperator = "<=";
                        io.Children.Add(defaultExpression);
                    }
                    else
                    {
                        io.SymSegment = true;
                    }

                    // If a component declares the same signal name twice, its first declaration is
                    // kept as the port variable.
                    if (!vComponent.Variables.ContainsKey(signal.Name))
                    {
                        vComponent.Variables.Add(signal.Name, new DefinedIo(name, 
                            signal.Name,
                            ParserHelper.GetDeclaredDataType(context, signal.Type),
                            VariableType.Port, signal.IoType,
                            signal.Index));
                    }
                }
            }

            ProjectContext pC = new();
            pC.Files.AddRange(Root.AnalyzableFiles.Where(aF => aF != this).Select(x => x.AnalyzerContext));
            context.AddProjectContext(pC);

            // The context is assigned only after it is fully built, so an exception leaves the
            // previous context in place.
            AnalyzerContext = context;
        }
        catch (Exception ex)
        {
            Tools.ThrowError(ex.Message, ex);
        }
    }

    /// <summary>
    /// A new ProjectFileVhdp is created on every call and shares these list instances, so the VHDP
    /// section rules of GetSignalList apply to SystemVerilog results.
    /// </summary>
    public SignalCollection GetSignalList(int processId)
        => new ProjectFileVhdp(Header, TopFolder) { SectionList = SectionList, Attributes = Attributes }.GetSignalList(processId);
}
