/*
 * Named signal that can be wired to an FPGA pin; its fixed name also serves as its display text.
 */
using ReactiveUI;

namespace MelroFen.Models
{
    public class CompileSignalModel : ReactiveObject
    {
        public CompileSignalModel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
