/*
 * Backs a dialog that sets up a GHDP simulation for one VHDP, VHDL or Verilog file of a project
 * and writes the generated code. Choosing SimulatingFile reloads the signal list, narrows Inputs
 * to In and Inout signals and clears the selection. SelectedInputs and SelectAllInputs keep each
 * other in step through a CollectionChanged handler. SaveAsync turns Frequency into a clock period
 * and has GhdpCodeCreator build the code. It creates a _Sim.ghdp file beside the source when no
 * existing one was given, then writes the code into that file's tab, saves it and closes the
 * window.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using ReactiveUI;
using MelroFen.Analyze;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.LanguageService.VHDP.GHDP;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.ViewModels.Windows
{
    internal class SimulatorSetupGhdpViewModel : ViewModelBase
    {
        private bool _selectAllInputs;
        private IAnalyzable _simulatingFile;
        private ProjectFileGhdp _existingGhdp;
        private long _frequency = 12000000;
        private ObservableCollection<Attribute> _selectedInputs = new ObservableCollection<Attribute>();
        private long _timeToSimulate = 100000000000L;

        public SignalCollection Signals { get; set; } = new SignalCollection();
        public SignalCollection Inputs { get; set; } = new SignalCollection();
        public List<IAnalyzable> SimulatingFiles { get; } = new List<IAnalyzable>();


        public SimulatorSetupGhdpViewModel(ProjectRoot root, ProjectFileGhdp simFile = null)
        {
            SimulatingFiles = root.AnalyzableFiles
                .Where(x => x is ProjectFileVhdp || x is ProjectFileVhdl || x is ProjectFileVerilog).ToList();

            // When an existing GHDP file is edited, its signals are shown, but SimulatingFile
            // stays null, so SaveAsync returns at once until a file is chosen.
            if (simFile != null)
            {
                _existingGhdp = simFile;
                Signals = simFile.Signals;
                Inputs = simFile.Inputs;
            }

            // This goes through the setter because the new instance differs from the field, which
            // attaches the CollectionChanged handler; the collection from the field initializer
            // never gets one.
            SelectedInputs = new ObservableCollection<Attribute>();
        }
        

        public IAnalyzable SimulatingFile
        {
            get => _simulatingFile;
            set
            {
                this.RaiseAndSetIfChanged(ref _simulatingFile, value);

                if (_simulatingFile != null)
                {
                    Signals = _simulatingFile.GetSignalList(-1);
                    // Inputs ends up with only the In and Inout signals of the chosen file.
                    var newList = new SignalCollection(Signals);
                    newList.SignalList.Clear();
                    foreach (var k in Signals.SignalList)
                        if(k.IoType == AttributeType.In || k.IoType == AttributeType.Inout)
                            newList.SignalList.Add(k);

                    Inputs = newList;
                }
                else
                {
                    Inputs = new SignalCollection();
                    Signals = new SignalCollection();
                }

                // Signals and Inputs are plain auto-properties, so the view learns of their new
                // values only through the notifications raised here.
                SelectedInputs.Clear();
                this.RaisePropertyChanged(nameof(Signals));
                this.RaisePropertyChanged(nameof(Inputs));
            }
        }

        public long TimeToSimulate
        {
            get => _timeToSimulate;
            set => this.RaiseAndSetIfChanged(ref _timeToSimulate, value);
        }

        public long Frequency
        {
            get => _frequency;
            set => this.RaiseAndSetIfChanged(ref _frequency, value);
        }

        public ObservableCollection<Attribute> SelectedInputs
        {
            get => _selectedInputs;
            set
            {
                if (value == _selectedInputs) return;
                this.RaiseAndSetIfChanged(ref _selectedInputs, value);

                // The handler writes the field directly rather than the SelectAllInputs setter, so
                // it does not recurse. For example, with 4 inputs, 4 selected gives true and 3
                // gives false; with no inputs, clearing gives 0 == 0 and therefore true.
                _selectedInputs.CollectionChanged += (o, i) =>
                {
                    if (Inputs.SignalList.Count == SelectedInputs.Count)
                        _selectAllInputs = true;
                    else
                        _selectAllInputs = false;

                    this.RaisePropertyChanged(nameof(SelectAllInputs));
                };
            }
        }

        public bool SelectAllInputs
        {
            get => _selectAllInputs;
            set
            {
                // True swaps in a new collection, and no CollectionChanged fires for its initial
                // items. False clears the collection, which runs the handler first. In both cases
                // the line below then sets the flag to the requested value.
                if (value)
                    SelectedInputs = new ObservableCollection<Attribute>(Inputs.SignalList);
                else
                    SelectedInputs.Clear();

                this.RaiseAndSetIfChanged(ref _selectAllInputs, value);
            }
        }

        public async Task SaveAsync(Window window)
        {
            if (SimulatingFile == null) return;

            var code = new GhdpCodeCreator();

            // Selected items are filtered again so that only In and Inout signals reach the code
            // generator.
            var selectedInputs = new List<Attribute>();
            foreach (var k in SelectedInputs)
                if(k.IoType == AttributeType.In || k.IoType == AttributeType.Inout)
                    selectedInputs.Add(k);

            // This avoids division by zero. It writes the field back, so Frequency reads 1
            // afterwards without a change notification.
            if (_frequency == 0) _frequency = 1;
            // The period uses integer division: at the default 12000000 the result is
            // 1000000000000 / 12000000 = 83333, with the remainder truncated.
            var createdCode = code.InitialCode(SimulatingFile, selectedInputs, 1000000000000 / _frequency, _timeToSimulate);
            Tools.WriteLine("Save  " + SimulatingFile.Header + " " + createdCode);

            if (_existingGhdp == null)
            {
                if (SimulatingFile is ProjectFile file)
                {
                    // For example, counter.vhdp gets counter_Sim.ghdp in the same top folder. The
                    // project save is started but not awaited.
                    _existingGhdp = file.TopFolder.AddFile(Path.GetFileNameWithoutExtension(file.FileName) + "_Sim.ghdp", true) as ProjectFileGhdp;
                    file.Root.SaveProjectAsync();
                }
            }

            // The generated text replaces the tab's document content and is saved through the tab.
            EditViewModelBase tab = await MainDock.AddTabAsync(_existingGhdp);
            tab.CurrentDocument.Text = createdCode;
            await tab.SaveAsync();
            Close(window);
        }

        public void Cancel(Window window)
        {
            Close(window);
        }
    }
}
