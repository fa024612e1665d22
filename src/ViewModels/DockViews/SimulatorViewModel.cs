/*
 * Edits a .ghdp stimulus file as a set of signal waveforms and runs its simulation. UpdateAsync
 * parses the document text into _fileGhdp, asks GhdpTimingAnalyzer for one waveform model per
 * signal, and refills SignalModels while keeping the previous selection. AddSignal, HighSignal,
 * LowSignal and RepeatSignal rewrite the whole document through GhdpCodeCreator and then call
 * UpdateAsync, and each save does the same. The type checks read _fileGhdp, so UpdateAsync must
 * have run on a Ghdp file first. BuildAsync writes generated VHDL into the project's Generated
 * folder, and RunAsync compiles and then runs GHDL or Modelsim depending on
 * SelectedSimulatorModel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using DiffPlex.Chunkers;
using DynamicData;
using DynamicData.Binding;
using Newtonsoft.Json;
using ReactiveUI;
using MelroFen.Analyze;
using MelroFen.Create;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.LanguageService.VHDP.GHDP;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.Project;
using MelroFen.Simulator;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Windows;
using static MelroFen.Project.ProjectManager;

namespace MelroFen.ViewModels.DockViews;

public class SimulatorViewModel : SimulatorBaseViewModel, ISignalViewModel
{
    /// <summary>
    /// Parsed copy of the current document. Each UpdateAsync on a Ghdp file replaces it, and it
    /// stays null until then, although CheckIfVector, CheckIfNumber and CheckIfBit dereference it.
    /// </summary>
    private ProjectFileGhdp? _fileGhdp;
    /// <summary>
    /// Together with TimeUnit this forms the duration text passed to SetSignal, for example "10
    /// ms".
    /// </summary>
    private int _timePeriod = 10;
    /// <summary>
    /// Raw text typed by the user. AddSignal turns it into a bit or vector literal.
    /// </summary>
    private string _inputData = "0";
    private SignalModel? _selectedSignalModel;
    private string _selectedSimulatorModel;
    public ObservableCollection<string> AvailableTimeUnits { get; } = new() { "ps", "ns", "us", "ms", "sec" };
    public string TimeUnit { get; set; } = "ms";

    public SimulatorViewModel(ProjectFile simfile) : base(simfile)
    {
        Id = simfile.FullPath;
        Title = simfile.Header;
        CurrentFile = simfile;
        CurrentFile = simfile;

        // WhenAnyValue also emits the current option value on subscription, so the selection
        // starts equal to the saved setting.
        Global.Options.WhenAnyValue(x => x.SimulatorStandard).Subscribe(x =>
        {
            SelectedSimulatorModel = x;
        });

        // Each save makes the waveforms follow the saved text.
        FileSaved += (o, i) =>
        {
            UpdateAsync();
        };
    }
    
    public int TimePeriod
    {
        get => _timePeriod;
        set => this.RaiseAndSetIfChanged(ref _timePeriod, value);
    }

    public string InputData
    {
        get => _inputData;
        set => this.RaiseAndSetIfChanged(ref _inputData, value);
    }

    public SignalModel? SelectedSignalModel
    {
        get => _selectedSignalModel;
        set => this.RaiseAndSetIfChanged(ref _selectedSignalModel, value);
    }

    public string SelectedSimulatorModel
    {
        get => _selectedSimulatorModel;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedSimulatorModel, value);
            // Writes back only when the value differs, so a value that arrived from the options
            // subscription is not saved again.
            if (value != null && value != Global.Options.SimulatorStandard)
            {
                Global.Options.SimulatorStandard = value;
                Global.SaveSettings();
            }
        }
    }
    /// <summary>
    /// The base load runs before UpdateAsync, which reads CurrentDocument.
    /// </summary>
    public override async Task LoadAsync()
    {
        await base.LoadAsync();
        await UpdateAsync();
    }
    /// <summary>
    /// Rebuilds SignalModels from the document text. For non-Ghdp files the list is left as it is,
    /// and only the selection is re-resolved and the view redrawn.
    /// </summary>
    public override Task UpdateAsync()
    {
        //Get old selection if one is selected.
        var signalName = SelectedSignalModel?.Name;
        // Name and path are both kept because the selection is restored by matching both after the
        // list has been rebuilt.
        string? signalPath = SelectedSignalModel?.Path;

        var models = new List<SignalModel>();

        long time = 0;

        //Add Signals
        if (CurrentFile!.Type == FileType.Ghdp)
        {
            try
            {
                _fileGhdp = new ProjectFileGhdp(CurrentFile.Header, CurrentFile.TopFolder);
                Analyze.Analyze analyzer = new Analyze.Analyze(_fileGhdp);
                analyzer.ReadFile(CurrentDocument!.Text);
                _fileGhdp.SectionList = analyzer.GetSectionList(true);
                _fileGhdp.Attributes = analyzer.AllSignals;
                GhdpTimingAnalyzer timingAnalyzer = new GhdpTimingAnalyzer(_fileGhdp);
                _ = timingAnalyzer.PeriodTime;
                models = timingAnalyzer.GetSimLines(this);
                time = timingAnalyzer.GetSimTime();

                // Time of the last change on each signal's line. These values are used only when
                // the analyzer reports no simulation time.
                var lastTimes = models.Select(x => { return x.SignalLine.LastOrDefault().Time; });
                //if sim time of 0 has been found. get the maximum of the last changes of all signals.
                if (time == 0 && lastTimes.Any())
                    time = lastTimes.Max();
                Max = time;
            }
            catch (Exception e)
            {
                Tools.ThrowError(e.Message, e);
            }

            // Runs after the catch, so a failed parse still clears the list and fills it with
            // whatever models were gathered: none if the failure came before GetSimLines.
            SignalModels.Clear();
            SignalModels.AddRange(models);
        }

        // Becomes null when no rebuilt signal has the old name and path.
        SelectedSignalModel = SignalModels.FirstOrDefault(x => x.Name == signalName && x.Path == signalPath);

        Redraw();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the Modelsim dependencies and the file's root, makes sure the Generated folder
    /// exists, and parses the document into sections. Modelsim is started for the first section's
    /// instance only when build is false.
    /// </summary>
    private async Task ModelsimSimulateAsync(bool build, bool openWindow = true)
    {
        if (!await ModelsimHelper.CheckDependencysAsync())
            return;

        if (!CurrentFile.IsValid())
        {
            Tools.ThrowError("Can't simulate file without root!");
            return;
        }

        string sim = Path.Combine(CurrentFile.Root!.ProjectPath, "Generated");

        string ghdlFile = Path.Combine(sim, Path.GetFileNameWithoutExtension(CurrentFile.Header) + ".vhd");
        // A failure to create the folder is reported, and the method then carries on.
        if (!Directory.Exists(sim))
            try
            {
                Directory.CreateDirectory(sim);
            }
            catch (Exception e)
            {
                Tools.ThrowError(e.Message, e);
            }


        ProjectFileGhdp fileGhdp = new ProjectFileGhdp(CurrentFile.Header, CurrentFile.TopFolder);
        Analyze.Analyze analyzer = new Analyze.Analyze(fileGhdp);
        analyzer.ReadFile(CurrentDocument!.Text);
        List<Create.Sections.Section> sectionList = analyzer.GetSectionList(true);

        Global.Factory.ShowDockable(MainDock.Output);
        // The first section's instance name is the unit handed to Modelsim.
        if (sectionList.Count > 0)
        {
            if (!build)
            {
                string name = sectionList[0].InstanceName;
                MainDock.Output.WriteLine("Start Simulation");
                await ModelsimHelper.SimulateWithModelsimAsync(CurrentFile.Root, name, false, openWindow);
            }
        }
        else
        {
            Tools.ThrowError("Secionlist empty, SimVM649");
        }
    }

    /// <summary>
    /// RunAsync and BuildAsync compare SelectedSimulatorModel against these exact strings.
    /// </summary>
    public static string[] SimulatorModels { get; } = new string[] { "GHDL", "Modelsim" };

    /// <summary>
    /// Puts every section, each passed through the Section constructor, into one single group, runs
    /// Create2 for fileHdp, and returns the first generated text. Only the file name part of
    /// filePath reaches Create2.
    /// </summary>
    public static string SCreateDoc(List<Create.Sections.Section> pSectionList, string filePath, ProjectRoot? root, ProjectFileHdp fileHdp)
    {
        Tools.WriteLine("Create doc");

        Create.Create_2._0.Create2 create = new Create.Create_2._0.Create2(Path.GetFileName(filePath), root);
        List<List<Create.Sections.Section>> sections = new List<List<Create.Sections.Section>>();
        sections.Add(new List<Create.Sections.Section>());


        foreach (var section in pSectionList)
        {
            sections[0].Add(new Create.Sections.Section(section));
        }
        create.SectionLists = sections;

        List<string> create1 = create.Create(fileHdp);


        // An empty string is returned when Create produced nothing.
        if (create1.Count > 0)
        {
            return create1[0];
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Formats InputData for the selected signal's type and appends it as the signal's next value
    /// for TimePeriod TimeUnit. Vectors become quoted bit strings zero-padded to the vector size,
    /// and bits become single-quoted characters.
    /// </summary>
    public void AddSignal()
    {
        if (SelectedSignalModel != null)
        {
            string value = InputData;

            if(CheckIfVector(out int _size, out bool _downto))
            {
                if (int.TryParse(value, out int dec))
                {
                    // A decimal is converted to binary when it contains a digit other than 0 or 1,
                    // or when the vector size is known and the number is below 2^size. Example:
                    // "5" for a 4-bit vector becomes "101", and "10" becomes "1010", but "11" for
                    // a 1-bit vector stays a bit string.
                    if (value.Replace("0", "").Replace("1", "").Replace("U", "").Replace("X", "").Replace("Z", "").Replace("W", "").Replace("L", "").Replace("H", "").Replace("-", "").Replace("\"", "").Length != 0 || (_size != -1 && dec < Math.Pow(2, _size)))
                    {
                        value = Convert.ToString(dec, 2);
                        if (!_downto)
                        {
                            // An ascending (to) vector lists its lowest index first, so the binary
                            // digits are reversed.
                            value = ReverseString(value);
                        }
                    }

                    
                }
                // Only values made entirely of std_logic characters, quotes or '-' are quoted and
                // padded. Anything else is passed on unchanged.
                if (value.Replace("0", "").Replace("1", "").Replace("U", "").Replace("X", "").Replace("Z", "").Replace("W", "").Replace("L", "").Replace("H", "").Replace("-", "").Replace("\"", "").Length == 0)
                {
                    if (value.Length == 0 || value[0] != '\"')
                    {
                        value = "\"" + value;
                    }
                    if (value.Length == 1 || value[value.Length - 1] != '\"')
                    {
                        value = value + "\"";
                    }
                    // Pads until the characters between the quotes equal the size. Example:
                    // "\"101\"" for size 4 starts at i = 3, runs once, and becomes "\"0101\"". A
                    // size of -1 adds no padding.
                    for (int i = value.Length - 2; i < _size; i++)
                    {
                        if (_downto)
                        {
                            value = value.Insert(1, "0");
                        }
                        else
                        {
                            // Ascending vectors are padded on the right instead, just before the
                            // closing quote.
                            value = value.Insert(value.Length - 1, "0");
                        }
                    }
                }
            }
            else if (CheckIfBit())
            {
                // Wraps the value in single quotes. Empty input becomes "''", and the X inserted
                // below turns it into "'X'".
                if (value.Length == 0 || value[0] != '\'')
                {
                    value = "'" + value;
                }
                if (value.Length == 1 || value[value.Length - 1] != '\'')
                {
                    value = value + "'";
                }
                if (value.Length == 2)
                {
                    value = value.Insert(1, "X");
                }
            }

            // The whole document text is replaced by the creator's output for this signal, value
            // and duration.
            CurrentDocument!.Replace(0, CurrentDocument.Text.Length, new GhdpCodeCreator().SetSignal(CurrentDocument.Text,
                SelectedSignalModel.Name, value, TimePeriod + " " + TimeUnit));
        }

        // Re-parses so that the waveforms and the selection reflect the edited text.
        UpdateAsync();
    }

    private string ReverseString(string s)
    {
        char[] charArray = s.ToCharArray();
        Array.Reverse(charArray);
        return new string(charArray);
    }

    /// <summary>
    /// Asks GhdpCodeCreator for its repeat edit of the selected signal in the whole text, then
    /// re-parses.
    /// </summary>
    public void RepeatSignal()
    {
        if (SelectedSignalModel != null)
        {
            CurrentDocument!.Replace(0, CurrentDocument.Text.Length, new GhdpCodeCreator().RepeatSignal(CurrentDocument.Text,
                SelectedSignalModel.Name));
        }

        UpdateAsync();
    }

    /// <summary>
    /// Vectors are checked before numbers, so a vector gets the aggregate "(others =&gt; '1')", a
    /// number gets 1, and every other type gets the bit literal '1'.
    /// </summary>
    public void HighSignal()
    {
        if (SelectedSignalModel != null)
        {
            string value = "'1'";
            if (CheckIfVector(out int size, out bool _downto))
            {
                value = "(others => '1')";
            }
            else if (CheckIfNumber())
            {
                value = "1";
            }

            CurrentDocument!.Replace(0, CurrentDocument.Text.Length, new GhdpCodeCreator().SetSignal(CurrentDocument.Text,
                SelectedSignalModel.Name, value, TimePeriod + " " + TimeUnit));
        }

        UpdateAsync();
    }

    /// <summary>
    /// Mirror of HighSignal that uses 0 values.
    /// </summary>
    public void LowSignal()
    {
        if (SelectedSignalModel != null)
        {
            string value = "'0'";
            if (CheckIfVector(out int size, out bool _downto))
            {
                value = "(others => '0')";
            }
            else if (CheckIfNumber())
            {
                value = "0";
            }
            CurrentDocument!.Replace(0, CurrentDocument.Text.Length, new GhdpCodeCreator().SetSignal(CurrentDocument.Text,
                SelectedSignalModel.Name, value, TimePeriod + " " + TimeUnit));
        }
        UpdateAsync();
    }

    /// <summary>
    /// Finds the first signal named like the selection. It counts as a vector if its type contains
    /// "vector", "unsigned" or "signed". The range text is then scanned in phases: the first
    /// number, the direction word, then the second number. size stays -1 when the range cannot be
    /// read, while the result remains true.
    /// </summary>
    private bool CheckIfVector(out int size, out bool downto)
    {
        bool isVector = false;
        downto = false;
        size = -1;

        foreach (var attr in _fileGhdp!.GetSignalList(-1).SignalList)
        {
            if (attr.Name == SelectedSignalModel!.Name)
            {
                if (attr.Type.IndexOf("vector", StringComparison.OrdinalIgnoreCase) <= -1
                    && attr.Type.IndexOf("unsigned", StringComparison.OrdinalIgnoreCase) <= -1
                    && attr.Type.IndexOf("signed", StringComparison.OrdinalIgnoreCase) <= -1)
                {
                    // A non-vector type for the matching name ends the search with false.
                    break;
                }

                isVector = true;

                int x1 = 0;
                int x2 = 0;
                bool xdownto = false;
                int phase = 1;
                int x = 0;
                int y = 0;
                for (; x < attr.Range.Length; x++)
                {
                    char c = attr.Range[x];
                    switch (phase)
                    {
                        case 1:
                            if (char.IsDigit(c))
                            {
                                x1 = x;
                                phase = 2;
                            }
                            break;
                        case 2:
                            if (!char.IsDigit(c))
                            {
                                if (!int.TryParse(attr.Range[x1..x], out x2))
                                {
                                    return isVector;
                                }
                                // IndexOf finds the first occurrence, so the keyword only counts
                                // if it lies at or after the current position. x jumps past the
                                // keyword, and the loop increment then moves one further.
                                if (attr.Range.IndexOf("downto", StringComparison.OrdinalIgnoreCase) >= x)
                                {
                                    x = attr.Range.IndexOf("downto", StringComparison.OrdinalIgnoreCase) + "downto".Length;
                                    xdownto = true;
                                }
                                else if (attr.Range.IndexOf("to", StringComparison.OrdinalIgnoreCase) >= x)
                                {
                                    x = attr.Range.IndexOf("to", StringComparison.OrdinalIgnoreCase) + "to".Length;
                                }
                                else
                                {
                                    return isVector;
                                }
                                phase = 3;
                            }
                            break;
                        // Example: "(7 downto 0)" reads 7 at index 1, skips to index 10, reads 0,
                        // and ends at ')', which gives size 8 and downto true. A number that ends
                        // the text without a following character never completes phase 4.
                        case 3:
                            if (char.IsDigit(c))
                            {
                                x1 = x;
                                phase = 4;
                            }
                            break;
                        case 4:
                            if (!char.IsDigit(c))
                            {
                                if (!int.TryParse(attr.Range[x1..x], out y))
                                {
                                    return isVector;
                                }
                                if (xdownto)
                                {
                                    size = x2 - y + 1;
                                }
                                else
                                {
                                    size = y - x2 + 1;
                                }
                                downto = xdownto;
                                phase = 5;
                            }
                            break;
                    }
                    if (phase >= 5)
                    {
                        break;
                    }
                }
                return isVector;
            }
        }
        return isVector;
    }

    /// <summary>
    /// True only when the first signal matching the name has a type containing natural, integer or
    /// positive.
    /// </summary>
    private bool CheckIfNumber()
    {
        bool isNumber = false;
        foreach (var attr in _fileGhdp!.GetSignalList(-1).SignalList)
        {
            if (attr.Name == SelectedSignalModel!.Name)
            {
                if (attr.Type.IndexOf("natural", StringComparison.OrdinalIgnoreCase) <= -1
                    && attr.Type.IndexOf("integer", StringComparison.OrdinalIgnoreCase) <= -1
                    && attr.Type.IndexOf("positive", StringComparison.OrdinalIgnoreCase) <= -1)
                {
                    break;
                }

                isNumber = true;
                break;
            }
        }
        return isNumber;
    }

    /// <summary>
    /// True for types containing bit or std_logic. std_logic_vector also matches, which is why
    /// callers test CheckIfVector first.
    /// </summary>
    private bool CheckIfBit()
    {
        bool isBit = false;
        foreach (var attr in _fileGhdp!.GetSignalList(-1).SignalList)
        {
            if (attr.Name == SelectedSignalModel!.Name)
            {
                if (attr.Type.IndexOf("bit", StringComparison.OrdinalIgnoreCase) <= -1
                    && attr.Type.IndexOf("std_logic", StringComparison.OrdinalIgnoreCase) <= -1)
                {
                    break;
                }


                isBit = true;
                break;
            }
        }
        return isBit;
    }

    /// <summary>
    /// Compiles the root, then opens the setup dialog for a Ghdp file. The companion design file is
    /// looked up by cutting the last nine characters of the header and adding ".vhdp", so
    /// "Counter_Sim.ghdp" looks for "Counter.vhdp". Any other file type throws.
    /// </summary>
    public async Task OpenAssistantAsync()
    {
        switch (CurrentFile)
        {
            case ProjectFileGhdp ghdpfile:
            {
                //compile first.
                await CompileHelper.CompileVhdlAsync(ghdpfile.Root);
                const string removeme = "_Sim.ghdp";

                IAnalyzable? simfile = null;

                // Short headers skip the lookup, and the dialog then gets a null SimulatingFile.
                // So does a file that is not found or is not IAnalyzable.
                if (ghdpfile.Header.Length > removeme.Length)
                {
                    var nextfile = ghdpfile.Header.Remove(ghdpfile.Header.Length - removeme.Length, removeme.Length) + ".vhdp";
                    simfile = ghdpfile.TopFolder.Search(nextfile) as IAnalyzable;
                }

                SimulatorSetupWindowGhdp window = new SimulatorSetupWindowGhdp()
                {
                    //open now for the top-level IAnalyzable file.
                    DataContext = new SimulatorSetupGhdpViewModel(ghdpfile.Root, ghdpfile) { SimulatingFile = simfile }
                };
                await window.ShowDialog(App.MainWindow);
                break;
            }
            default:
                throw new Exception("Can't open simulator assistant with incompatible file type: " + CurrentFile);
        }
    }

    /// <summary>
    /// Compiles before checking validity, then returns early for invalid or non-analyzable files.
    /// GHDL gets a dependency check, the output pane and the loading flag around the run, while
    /// Modelsim is called directly.
    /// </summary>
    public async Task RunAsync()
    {
        await CompileHelper.CompileVhdlAsync(CurrentFile!.Root);
        if (!CurrentFile.IsValid() || CurrentFile is not IAnalyzable analyzable)
            return;
        if (SelectedSimulatorModel == "GHDL")
        {
            if(!await GhdlHelper.CheckDependencysAsync())
                return;
            Global.Factory.ShowDockable(MainDock.Output);
            IsLoading = true;
            await GhdlHelper.SimulateAsync(analyzable);
            IsLoading = false;
        }
        else
        {
            await ModelsimHelper.SimulateAsync(analyzable);
        }
    }

    /// <summary>
    /// Only Ghdp files are built. The document is parsed again and the section list is stored on
    /// the file, then written as VHDL to Generated/&lt;header name&gt;.vhd. For example
    /// "Counter_Sim.ghdp" gives "Generated/Counter_Sim.vhd".
    /// </summary>
    public async Task BuildAsync()
    {
        if (CurrentFile is not ProjectFileGhdp analyzable)
            return;
        await CompileHelper.CompileVhdlAsync(CurrentFile!.Root);

        string ghdlFile = Path.Combine(CurrentFile.Root.ProjectPath, "Generated", Path.GetFileNameWithoutExtension(CurrentFile.Header) + ".vhd");
        ProjectFileGhdp fileGhdp = new ProjectFileGhdp(CurrentFile.Header, CurrentFile.TopFolder);
        Analyze.Analyze analyzer = new Analyze.Analyze(fileGhdp);
        analyzer.ReadFile(CurrentDocument!.Text);
        var sectionList = analyzer.GetSectionList(true);
        analyzable.SectionList = sectionList;
        var content = SCreateDoc(sectionList, ghdlFile, CurrentFile.Root, fileGhdp);
        await Tools.WriteTextFileAsync(ghdlFile, content);

        // Registers the generated file under its path relative to the project and stamps its save
        // time.
        CurrentFile.Root.AddFile(Path.Combine("Generated", Path.GetFileName(ghdlFile)), false).LastSaveTime = DateTime.Now;
        if (SelectedSimulatorModel == "Modelsim")
        {
            // The first section's instance name is used as the top-level unit; an empty section
            // list is reported as an error instead.
            if (sectionList.Count == 0)
            {
                Tools.ThrowError("Sectionlist empty");
                return;
            }
            // The first section's instance name is the top-level unit passed to Modelsim.
            string name = sectionList[0].InstanceName!;
            await ModelsimHelper.SimulateWithModelsimAsync(CurrentFile.Root, name, false, false);
        }
    }
}
