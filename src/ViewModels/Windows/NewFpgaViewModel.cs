/*
 * Collects a display name, FPGA name, family name and pin list from a form, then saves them as an
 * FPGA description in the custom FPGA directory. SaveAsync checks the four fields in order and
 * stops at the first blank one. It expands the pin list through ConvertPins, which hands each
 * comma-separated entry to ConvertPin. After saving, it reloads the compilation view model and
 * recompiles the active project before closing the window, and any exception along the way is
 * reported through Tools.ThrowError.
 */
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.IO;
using System.Threading.Tasks;
using MelroFen.Create;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;

namespace MelroFen.ViewModels.Windows
{
    class NewFpgaViewModel : ViewModelBase
    {
        string _displayName = "";
        string _familyName = "";
        string _fpgaName = "";
        string _pins = "";

        public NewFpgaViewModel()
        {
            
        }

        public string DisplayName
        {
            get => _displayName;
            set => this.RaiseAndSetIfChanged(ref _displayName, value);
        }

        public string FpgaName
        {
            get => _fpgaName;
            set => this.RaiseAndSetIfChanged(ref _fpgaName, value);
        }

        public string FamilyName
        {
            get => _familyName;
            set => this.RaiseAndSetIfChanged(ref _familyName, value);
        }

        public string Pins
        {
            get => _pins;
            set => this.RaiseAndSetIfChanged(ref _pins, value);
        }

        public async Task SaveAsync(Window window)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(DisplayName))
                {
                    Tools.ThrowError("Display Name missing", null, false, true, window);
                    return;
                }
                if (String.IsNullOrWhiteSpace(FpgaName))
                {
                    Tools.ThrowError("FPGA Name missing", null, false, true, window);
                    return;
                }
                if (String.IsNullOrWhiteSpace(FamilyName))
                {
                    Tools.ThrowError("Family Name missing", null, false, true, window);
                    return;
                }
                if (String.IsNullOrWhiteSpace(Pins))
                {
                    Tools.ThrowError("Pins missing", null, false, true, window);
                    return;
                }

                // Each element is one pin name after expansion, so "A, B[0-2]" yields "A", "B0",
                // "B1", "B2".
                string[] pins = ConvertPins(Pins).Split(',');

                FpgaModel fpga = new FpgaModel
                {
                    Header = DisplayName,
                    BoardModel = FpgaName,
                    BoardFamily = FamilyName,
                };

                // Every pin gets a CompilePinModel with an empty second argument and a reference
                // back to the new model.
                foreach (var pin in pins)
                    fpga.AvailableFpgaPins.Add(pin, new CompilePinModel(pin, "", fpga));

                // The file name comes only from the display name, so two FPGAs with the same
                // display name map to the same path.
                await FpgaModelSerializer.SaveFpgaAsync(Path.Combine(Global.CustomFpgaDirectory, DisplayName + ".xml"), fpga);
                // Reloading and recompiling follow the awaited save, so the new file is on disk
                // when they run.
                await Global.CompilationViewModel.LoadAsync();
                await CompileHelper.CompileVhdlAsync(MainDock.ProjectFiles.ActiveProject, true);

                Close(window);
            }
            catch (Exception e)
            {
                Tools.ThrowError(e.Message, e, false, true, window);
            }
        }

        /// <summary>
        /// Removes every space, expands each comma-separated entry, then strips the trailing comma
        /// that each ConvertPin result ends with; an empty string stays empty.
        /// </summary>
        string ConvertPins(string pins)
        {
            pins = pins.Replace(" ", "");

            string result = "";

            if (pins != "")
            {
                string[] a = pins.Split(',');
                foreach (var pin in a)
                    result += ConvertPin(pin);
                result = result.Remove(result.Length - 1);
            }
            return result;
        }

        /// <summary>
        /// The leading letters and digits form the base name, and the index then moves on to the
        /// '['. For "B[0-2]", pinName is "B" and i is 1. The '-' at index 3 marks a bus, so start
        /// is "0" and end is "2", read between '[' and '-' and between '-' and ']'. This gives
        /// "B0,B1,B2,". An entry without a range, such as "A", comes back as "A,".
        /// </summary>
        string ConvertPin(string pin)
        {
            string result = "";

            int i = 0;
            while (i < pin.Length && Char.IsLetterOrDigit(pin[i])) i++;

            string pinName = pin.Substring(0, i);

            while (i < pin.Length && pin[i] != '[') i++;

            // True only when a '-' exists at index 2 or later, which leaves room for at least a
            // one-character name and the '['.
            if (pin.IndexOf('-') - 2 > -1) // Pin is bus
            {
                int start = int.Parse(pin.Substring(i + 1, pin.IndexOf('-') - (i + 1)));
                int end = int.Parse(pin.Substring(pin.IndexOf('-') + 1, pin.IndexOf(']') - pin.IndexOf('-') - 1));

                // The range is inclusive; if start exceeds end, the entry adds nothing.
                for (int j = start; j <= end; j++)
                    result += pinName + j.ToString() + ",";
            }
            else
                result = pin + ",";

            return result;
        }
    }
}
