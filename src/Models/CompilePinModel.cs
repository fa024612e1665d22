/*
 * One FPGA pin offered for wiring. It has a fixed name and owning FpgaModel, an editable
 * description and the signal it is currently connected to. Setting Connection also rewrites
 * ToolTipText, so the tooltip follows whether the pin is free or connected.
 */
using ReactiveUI;

namespace MelroFen.Models
{
    public class CompilePinModel : ReactiveObject
    {
        private CompileSignalModel _connection;

        private string _description;

        private string _toolTipText;

        public CompilePinModel(string name, string description, FpgaModel parent)
        {
            Name = name;
            Description = description;
            // Assigning null explicitly runs the setter, which produces the initial "Click to
            // connect" tooltip even though the field is already null.
            Connection = null;
            Parent = parent;
        }

        public FpgaModel Parent { get; }

        public string Name { get; }

        public string Description
        {
            get => _description;
            set => this.RaiseAndSetIfChanged(ref _description, value);
        }

        public CompileSignalModel Connection
        {
            get => _connection;
            set
            {
                // The tooltip lines below run even when the value is unchanged, because
                // RaiseAndSetIfChanged only decides whether a notification is raised.
                this.RaiseAndSetIfChanged(ref _connection, value);
                if (_connection == null)
                {
                    ToolTipText = "Click to connect " + Name;
                }
                else
                {
                    ToolTipText = Name + " is connected with " + _connection.Name;
                }
            }
        }

        public string ToolTipText
        {
            get => _toolTipText;
            set => this.RaiseAndSetIfChanged(ref _toolTipText, value);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
