/*
 * Plain label-and-value settings, with a variant whose value is picked from a fixed list of
 * options.
 */
using ReactiveUI;
using System.Linq;

namespace MelroFen.Models
{
    public class SimpleSettingModel : ReactiveObject
    {
        public string Label { get; }
        public string Setting { get; set; }

        public SimpleSettingModel(string label)
        {
            Label = label;
        }
    }

    public class SimpleSettingModelComboBox : SimpleSettingModel
    {
        public string[] Options { get; }

        public SimpleSettingModelComboBox(string label, string[] options) : base(label)
        {
            Options = options;
            // An empty options array leaves Setting null. Otherwise Setting starts at the first
            // option.
            Setting = options.Any() ? options.First() : null;
        }
    }
}
