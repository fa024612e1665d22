using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelroFen.Analyzer;
using MelroFen.Create.Sections;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Analyze
{
    /// <summary>
    /// The declarations of one section: ports of Main/Component, signals, a process's variables,
    /// a function's parameters. Functions lists the SeqFunctions the section calls (NewFunction);
    /// AdditionalList holds the variables a SeqFunction adds to the process that calls it.
    /// </summary>
    public class SignalCollection
    {
        public SignalCollection()
        {
        }

        /// <summary>
        /// Copies the lists, not the attributes in them, so adding to a copy leaves the original.
        /// </summary>
        public SignalCollection(SignalCollection s) : this(s.Id, s.SectionId, s.InstanceName, s.Functions.ToList(),
            s.SignalList.ToList(), s.StartIndex, s.EndIndex, s.Layer)
        {
            AdditionalList = s.AdditionalList.ToList();
        }

        public SignalCollection(int id, int sectionId, string instanceName, List<string> functions,
            List<Attribute> signalList, int startIndex, int endIndex, int layer = 0)
        {
            Id = id;
            SectionId = sectionId;
            InstanceName = instanceName;
            Functions = functions;
            SignalList = signalList;
            StartIndex = startIndex;
            EndIndex = endIndex;
            Layer = layer;
        }

        public int Id { get; set; }
        public int SectionId { get; set; }
        public string InstanceName { get; set; } = "";
        public List<string> Functions { get; set; } = new();
        public List<Attribute> SignalList { get; set; } = new();
        public List<Attribute> AdditionalList { get; set; } = new();
        public int StartIndex { get; set; } = -1;
        public int EndIndex { get; set; } = -1;
        public int Layer { get; set; }
    }

    public enum AnalyzeMode
    {
        SignalAnalyze,
        OnlyErrorCheck,
        NoErrorCheck,
        FullAnalyze
    }

    /// <summary>
    /// The direction of a port; None for signals, variables, constants and types.
    /// </summary>
    public enum AttributeType
    {
        In,
        Out,
        Inout,
        Buffer,
        None
    }

    /// <summary>
    /// A project file whose declarations and sections other files see.
    /// </summary>
    public interface IAnalyzable
    {
        List<Section> SectionList { get; set; }
        List<SignalCollection> Attributes { get; set; }
        AnalyzerContext AnalyzerContext { get; }
        string Header { get; }
        string FullPath { get; }
        ProjectRoot? Root { get; }
        Task AnalyzeAsync(AnalyzerMode mode);
        bool IsValid();
        SignalCollection GetSignalList(int processId);
    }
}
