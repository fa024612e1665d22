/*
 * Pairs a signal line with its decoder options and preselects the first option, or null when the
 * options array is empty.
 */
using System.Linq;
using ReactiveUI;

namespace MelroFen.Models
{
    public class DecoderSignalModel : ReactiveObject
    {
        public SignalModel Line { get; }
        public string[] Options { get; }
        public string SelectedOption { get; set; }

        public DecoderSignalModel(SignalModel line, string[] options)
        {
            Line = line;
            Options = options;
            SelectedOption = options.Any() ? options.First() : null;
        }
    }
}
