/*
 * Named FPGA interface that holds its pins in a name-keyed dictionary; the dictionary instance is
 * fixed, but its contents can change.
 */
using System.Collections.Generic;
using MelroFen.ViewModels;

namespace MelroFen.Models
{
    public class FpgaInterfaceModel : ViewModelBase
    {
        public string Name { get; }

        public Dictionary<string, CompilePinModel> AvailablePins { get; } = [];

        public FpgaInterfaceModel(string name)
        {
            Name = name;
        }
    }
}
