/*
 * Builds the form for adding a protocol decoder to the owner's signal view, and turns the user's
 * choices into DecoderSettings objects. The constructor reads the owner's SelectedDecoder and runs
 * it through the three static tables in turn: protocol to role labels, protocol to setting names,
 * and setting name to allowed values. From these it fills Lines, with one role picker per signal,
 * and Settings, with one editor per protocol setting. Add reads SelectedDecoder again rather than
 * storing it, then collects the chosen roles and setting values and appends the result to the
 * owner's DecoderSettings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using MelroFen.Models;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.ViewModels.Windows
{
    public class AddDecoderViewModel : ViewModelBase
    {
        private VcdViewModel Owner { get; }
        public ObservableCollection<SimpleSettingModel> Settings { get; } = new();
        public ObservableCollection<DecoderSignalModel> Lines { get; } = new();

        /// <summary>
        /// Role labels offered to every signal row, keyed by protocol name; "None" comes first so a
        /// signal can be left out of the decoder.
        /// </summary>
        private static readonly Dictionary<string, string[]> LineLabels = new()
        {
            { "UART", new[] { "None", "Data" } },
            { "SPI", new[] { "None","Data" , "Clock", "Enable" } },
            { "I2C", new[] { "None", "Data", "Clock" } }
        };

        /// <summary>
        /// Setting names per protocol, in the order their values are later copied into
        /// DecoderSettings.Settings; for UART that order is baud rate, bit count, bit order.
        /// </summary>
        private static readonly Dictionary<string, string[]> SettingLabels = new()
        {
            { "UART", new[] { "Baudrate" , "Bits" , "MSB"} },
            { "SPI", new[] { "Polarity", "MSB" } },
            { "I2C", new[] { "MSB" } }
        };

        /// <summary>
        /// Allowed values per setting name; the count decides which editor the constructor builds,
        /// e.g. "MSB" with two choices becomes a combo box, while "Baudrate" with one becomes a
        /// text setting preset to "9600".
        /// </summary>
        private static readonly Dictionary<string, string[]> ChoiseLabels = new()
        {
            { "Baudrate", new[] { "9600" } }, 
            { "Bits", new[] { "8" } }, 
            { "MSB", new[] { "LSB First", "MSB First" } }, 
            { "Polarity", new[] { "1", "0" } }
        };

        public AddDecoderViewModel(VcdViewModel owner)
        {
            Owner = owner;

            var decoder = owner.SelectedDecoder;
            LineLabels.TryGetValue(decoder, out var labels1);
            SettingLabels.TryGetValue(decoder, out var labels2);


            // Every signal of the owner gets a row, and each row is offered the same role labels
            // for the selected protocol.
            Lines.AddRange(owner.SignalModels.Select(x => new DecoderSignalModel(x, labels1)));
            foreach (var t in labels2)
            {
                ChoiseLabels.TryGetValue(t, out var labels3);
                // More than one choice gives a fixed list; a single choice only presets the value,
                // and an empty array leaves the setting unset.
                if (labels3.Length > 1)
                {
                    Settings.Add(new SimpleSettingModelComboBox(t, labels3));
                }
                else
                {
                    Settings.Add(new SimpleSettingModel(t));
                    if (labels3.Length == 1)
                    {
                        Settings.Last().Setting = labels3[0];
                    }
                }
                
            }
        }

        public void Add()
        {
            var decoder = Owner.SelectedDecoder;
            switch (decoder) 
            {
                // Each signal marked Data gets its own UART decoder, so two Data lines yield two
                // entries such as "UART(RX)" and "UART(TX)". Each entry shares the current setting
                // values and is also recorded on its line's Decoder list.
                case "UART":
                {
                    //support multiple UARTS
                    foreach (var signal in Lines)
                    {
                        if (signal.SelectedOption == "Data")
                        {
                            var obj = new DecoderSettings();
                            obj.Type = Owner.SelectedDecoder;
                            obj.Lines.Add(signal.Line);
                            foreach (var x in Settings)
                            {
                                obj.Settings.Add(x.Setting);
                            }
                            obj.Name = "UART" + "(" + signal.Line.Name + ")";
                            Owner.DecoderSettings.Add(obj);
                            signal.Line.Decoder.Add(obj);
                        }
                    }
                    break;
                }
                case "SPI":
                {
                    DecoderSignalModel data = null;
                    DecoderSignalModel enable = null;
                    DecoderSignalModel clock = null;
                    
                    //get lines
                    foreach (var signal in Lines)
                    {
                        if (signal.SelectedOption == "Data")
                        {
                            data = signal;
                        }
                        if (signal.SelectedOption == "Clock")
                        {
                            clock = signal;
                        }
                        if (signal.SelectedOption == "Enable")
                        {
                            enable = signal;
                        }
                    }
                    
                    //error check
                    if(data == null|| enable == null || clock == null) break;
                    
                    //add decoder
                    var obj = new DecoderSettings();
                    obj.Type = Owner.SelectedDecoder;
                    
                    // The lines are stored as data, enable, clock, regardless of the order of the
                    // rows in Lines.
                    obj.Lines.Add(data.Line);
                    obj.Lines.Add(enable.Line);
                    obj.Lines.Add(clock.Line);
                    
                    foreach (var x in Settings)
                    {
                        obj.Settings.Add(x.Setting);
                    }
                    
                    obj.Name = "SPI" + "(" + data.Line.Name + ")";
                    Owner.DecoderSettings.Add(obj);
                    break;
                }
                case "I2C":
                {
                    DecoderSignalModel data = null;
                    DecoderSignalModel clock = null;
                    
                    //get lines
                    foreach (var signal in Lines)
                    {
                        if (signal.SelectedOption == "Data")
                        {
                            data = signal;
                        }
                        if (signal.SelectedOption == "Clock")
                        {
                            clock = signal;
                        }
                    }
                    
                    //error check
                    if(data == null|| clock == null) break;
                    
                    //add decoder
                    var obj = new DecoderSettings();
                    obj.Type = Owner.SelectedDecoder;
                    
                    // The lines are stored data first, then clock.
                    obj.Lines.Add(data.Line);
                    obj.Lines.Add(clock.Line);
                    
                    foreach (var x in Settings)
                    {
                        obj.Settings.Add(x.Setting);
                    }
                    
                    obj.Name = "I2C" + "(" + data.Line.Name + ")";
                    Owner.DecoderSettings.Add(obj);
                    break;
                }
            }
        }
    }
}
