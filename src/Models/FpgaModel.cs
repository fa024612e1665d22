/*
 * Holds the pin-to-signal wiring state for one FPGA board. AvailableFpgaPins and AvailableSignals
 * index pins and signals by name. The observable FpgaPins and Signals lists hold the ones still
 * free, and Connections holds the pairs made so far. Connect moves a pin and a signal out of the
 * free lists into a new connection, and Separate reverses this, putting the pin back in
 * AvailableFpgaPins order and the signal in Compare order. Both set CompilationViewModel.IsDirty
 * and move the selection to a neighbouring item.
 */
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static MelroFen.Data.Global;
using MelroFen.Models.CruviExtensions;
using MelroFen.Views.Windows;

namespace MelroFen.Models
{
    public class FpgaModel : ReactiveObject
    {
        /// <summary>
        /// InsertPinModel uses the enumeration order of this map as the reference order when it
        /// puts a freed pin back into FpgaPins.
        /// </summary>
        public Dictionary<string, CompilePinModel> AvailableFpgaPins { get; } = [];
        public Dictionary<string, CompileSignalModel> AvailableSignals { get; } = [];

        public List<FpgaInterfaceModel> Interfaces { get; } = [];

        public List<CruviHsModel> CruviHsInterfaces { get; } = [];

        public List<CruviLsModel> CruviLsInterfaces { get; } = [];

        private string _boardFamily;
        private string _boardModel;
        private string _header;
        private CompileConnectionModel _selectedConnection;
        private CompilePinModel _selectedPin;
        private CompileSignalModel _selectedSignal;
        /// <summary>
        /// SelectPin treats a pin that is missing from FpgaPins as connected and looks for it in
        /// this collection.
        /// </summary>
        private ObservableCollection<CompileConnectionModel> _connections = [];
        private ObservableCollection<CompilePinModel> _fpgaPins = [];
        private ObservableCollection<CompileSignalModel> _signals = [];

        public FpgaModel()
        {

        }

        public ObservableCollection<CompileSignalModel> Signals { get => _signals; set => this.RaiseAndSetIfChanged(ref _signals, value); }
        public ObservableCollection<CompilePinModel> FpgaPins { get => _fpgaPins; set => this.RaiseAndSetIfChanged(ref _fpgaPins, value); }
        public ObservableCollection<CompileConnectionModel> Connections { get => _connections; set => this.RaiseAndSetIfChanged(ref _connections, value); }
        public CompileSignalModel SelectedSignal { get => _selectedSignal; set => this.RaiseAndSetIfChanged(ref _selectedSignal, value); }
        public CompilePinModel SelectedPin { get => _selectedPin; set => this.RaiseAndSetIfChanged(ref _selectedPin, value); }
        public CompileConnectionModel SelectedConnection { get => _selectedConnection; set => this.RaiseAndSetIfChanged(ref _selectedConnection, value); }
        public string Header { get => _header; set => this.RaiseAndSetIfChanged(ref _header, value); }

        /// <summary>
        /// Predefined Board Name
        /// </summary>
        public string BoardModel { get => _boardModel; set => this.RaiseAndSetIfChanged(ref _boardModel, value); }

        public string BoardFamily { get => _boardFamily; set => this.RaiseAndSetIfChanged(ref _boardFamily, value); }

        public UserControl GraphicalView { get; set; }

        public bool CanSetIoVoltage { get; set; } = false;

        /// <summary>
        /// Toggles the selection for the pin with the given name. If the pin is still free, it is
        /// selected in the pin list, or deselected if it already was. Otherwise the connection that
        /// holds it is toggled in the connection list. Null names and unknown names are ignored.
        /// </summary>
        public void SelectPin(string name)
        {
            if (name != null)
            {
                if (AvailableFpgaPins.ContainsKey(name))
                {
                    if (FpgaPins.Contains(AvailableFpgaPins[name])) //IF NOT CONNECTED SELECT POD IN LIST
                    {
                        if (SelectedPin == AvailableFpgaPins[name])
                        {
                            SelectedPin = null;
                        }
                        else
                        {
                            SelectedPin = AvailableFpgaPins[name];
                        }
                        // Moves focus to the pin list of the last compile window, if there is one,
                        // so keyboard navigation continues there.
                        CompileWindow.LastInstance?.PinList?.Focus();
                    }
                    else //ELSE SELECT CONNECTION IN LIST
                    {
                        foreach (CompileConnectionModel item in Connections)
                        {
                            if (item.Pin == AvailableFpgaPins[name])
                            {
                                if (SelectedConnection == item)
                                {
                                    SelectedConnection = null;
                                }
                                else
                                {
                                    SelectedConnection = item;
                                    // Focus moves only when a connection is selected, not when the
                                    // selection is cleared.
                                    CompileWindow.LastInstance?.ConnectedList?.Focus();
                                }
                                // Only the first connection that uses this pin is considered.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits both strings into runs of digits and runs of non-digits and compares them run by
        /// run; for example, "P10" splits into "P" and "10". The first non-zero result is returned.
        /// If the loop ends with no difference, the result is the length difference. Arguments that
        /// are not strings compare as equal (0).
        /// </summary>
        public int Compare(object x, object y)
        {
            if (x is not string a)
            {
                return 0;
            }
            if (y is not string b)
            {
                return 0;
            }

            int lenA = a.Length;
            int lenB = b.Length;
            int indexA = 0;
            int indexB = 0;

            // Each pass cuts one run from each string at the current positions. A run ends where
            // the characters switch between digit and non-digit, or where the string ends.
            while (indexA < lenA && indexB < lenB)
            {
                char initialA = a[indexA];
                char initialB = b[indexB];

                char[] chunkA = new char[lenA];
                int chunkIndexA = 0;

                char[] chunkB = new char[lenB];
                int chunkIndexB = 0;

                do
                {
                    chunkA[chunkIndexA++] = initialA;

                    indexA++;
                    if (indexA >= lenA)
                    {
                        break; // Reached the end of string A
                    }

                    initialA = a[indexA];
                } while (char.IsDigit(initialA) == char.IsDigit(chunkA[0]));

                do
                {
                    chunkB[chunkIndexB++] = initialB;

                    indexB++;
                    if (indexB >= lenB)
                    {
                        break; // Reached the end of string B
                    }

                    initialB = b[indexB];
                } while (char.IsDigit(initialB) == char.IsDigit(chunkB[0]));

                string strChunkA = new(chunkA);
                string strChunkB = new(chunkB);

                int comparisonResult;
                // Runs are compared as integers only when both are digit runs; a digit run against
                // a letter run uses string comparison. Digit runs go through int.Parse, so a run
                // too large for int throws OverflowException.
                if (char.IsDigit(chunkA[0]) && char.IsDigit(chunkB[0]))
                {
                    // Compare the numeric parts
                    int numA = int.Parse(strChunkA);
                    int numB = int.Parse(strChunkB);
                    comparisonResult = numA.CompareTo(numB);
                }
                else
                {
                    // Compare the non-numeric parts
                    comparisonResult = strChunkA.CompareTo(strChunkB);
                }

                // If the comparison result is not zero, the strings are different
                if (comparisonResult != 0)
                {
                    return comparisonResult;
                }
            }

            // If all chunks are equal, compare the lengths of the strings
            return lenA - lenB;
        }

        /// <summary>
        /// Connects the currently selected pin and signal. It then raises a notification for
        /// AvailableFpgaPins, because the dictionary raises none of its own and views bound to the
        /// whole pin map need to refresh.
        /// </summary>
        public void Connect()
        {
            Connect(SelectedPin, SelectedSignal);
            this.RaisePropertyChanged("AvailableFpgaPins");
        }

        /// <summary>
        /// Records a new connection, sets the pin's Connection (which updates its tooltip) and
        /// removes both items from the free lists. The dirty flag is set before the null check.
        /// </summary>
        public void Connect(CompilePinModel pinModel, CompileSignalModel signalModel)
        {
            CompilationViewModel.IsDirty = true;
            if (pinModel != null && signalModel != null)
            {
                Connections.Add(new CompileConnectionModel(signalModel, pinModel));
                pinModel.Connection = signalModel;
                // Positions are read before removal so that the selection can move to the item
                // that slides into the same slot. Example: removing index 3 of 5 pins selects the
                // new item at index 3, and removing index 4 of 5 clamps to 3.
                int index1 = FpgaPins.IndexOf(pinModel);
                int index2 = Signals.IndexOf(signalModel);
                FpgaPins.Remove(pinModel);
                Signals.Remove(signalModel);
                // IndexOf returns -1 for an item that was not in the list; that value is clamped
                // to 0.
                if (index1 < 0)
                {
                    index1 = 0;
                }

                if (index2 < 0)
                {
                    index2 = 0;
                }

                if (index1 >= FpgaPins.Count)
                {
                    index1 = FpgaPins.Count - 1;
                }

                if (index2 >= Signals.Count)
                {
                    index2 = Signals.Count - 1;
                }

                // When the list is now empty, the clamp above leaves -1, so the selection is
                // cleared instead of indexed.
                if (FpgaPins.Count > 0)
                {
                    SelectedPin = FpgaPins[index1];
                }
                else
                {
                    SelectedPin = null;
                }

                if (Signals.Count > 0)
                {
                    SelectedSignal = Signals[index2];
                }
                else
                {
                    SelectedSignal = null;
                }
            }
        }

        /// <summary>
        /// Reinserts a freed pin at its position in AvailableFpgaPins order. index counts the map
        /// entries already matched, in order, at the front of FpgaPins. Example: with map order
        /// A,B,C,D and FpgaPins [A,D], inserting C matches A (index 1), skips B, then inserts C at
        /// 1, giving [A,C,D].
        /// </summary>
        public void InsertPinModel(CompilePinModel s)
        {
            int index = 0;
            foreach (KeyValuePair<string, CompilePinModel> item in AvailableFpgaPins)
            {
                // Once every free pin has been passed, the pin goes after all of them and is
                // appended.
                if (index >= FpgaPins.Count)
                {
                    break;
                }

                if (item.Value == s)
                {
                    FpgaPins.Insert(index, s);
                    return;
                }
                else if (FpgaPins[index] == item.Value)
                {
                    index++;
                }
            }
            FpgaPins.Add(s);
        }

        /// <summary>
        /// Inserts a freed signal before the first signal whose name Compare ranks after it, or
        /// appends it when there is none.
        /// </summary>
        public void InsertSignalModel(CompileSignalModel s)
        {
            for (int index = 0; index < Signals.Count; index++)
            {
                if (Compare(s.Name, Signals[index].Name) < 0)
                {
                    Signals.Insert(index, s);
                    return;
                }
            }
            Signals.Add(s);
        }

        /// <summary>
        /// Undoes a connection: the pin and signal go back to their free lists and the pin's
        /// Connection is cleared. The selection then moves to the connection that took the removed
        /// slot, clamped to the last one. The dirty flag is set before the null check.
        /// </summary>
        public void Separate(CompileConnectionModel connection)
        {
            CompilationViewModel.IsDirty = true;
            if (connection != null)
            {
                InsertPinModel(connection.Pin);
                InsertSignalModel(connection.Signal);
                // Clearing Connection also resets the pin's tooltip to the unconnected text.
                connection.Pin.Connection = null;
                int index = Connections.IndexOf(connection);
                Connections.Remove(connection);
                if (index < 0)
                {
                    index = 0;
                }

                if (index >= Connections.Count)
                {
                    index = Connections.Count - 1;
                }

                if (Connections.Count > 0)
                {
                    SelectedConnection = Connections[index];
                }
            }
        }
    }
}
