/*
 * Offers the NIOS hardware templates found under Assets/NIOS/Hardware as boards, each with a fixed
 * list of peripheral options, and generates NIOS hardware for the active project from the chosen
 * board. The constructor builds the board list and preselects "MelroFen Core MAX10" when such a
 * template exists. Create flattens the selected board's options into a flag array and an amount
 * array, then passes them with the name and template path to NiosQsysCreator.CreateAll. Those
 * arrays carry no option names, only positions in the order the constructor adds the options.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.NIOS;
using System.IO;
using MelroFen.Data;

namespace MelroFen.ViewModels.Windows
{
    class NiosConfigurationViewModel : ViewModelBase
    {
        /// <summary>
        /// Stays null unless the constructor finds the default board or the user picks one; Create
        /// refuses to run while it is null.
        /// </summary>
        private BoardModel _board = null;
        private string _name = "NIOSDuino";

        public NiosConfigurationViewModel()
        {
            // Only files whose names start with the core prefix are considered, and
            // Directory.GetFiles throws if the folder is missing.
            string[] files = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "NIOS", "Hardware"), "NIOSDuino_Core_*");
            foreach (var file in files)
            {
                if (Path.GetExtension(file) == ".qsys")
                {
                    // The board name is the file name after the prefix, with underscores turned
                    // into spaces. "NIOSDuino_Core_MelroFen_Core_MAX10.qsys" gives "MelroFen Core
                    // MAX10".
                    string name = Path.GetFileNameWithoutExtension(file).Substring("NIOSDuino_Core_".Length).Replace('_', ' ');
                    Boards.Add(new BoardModel(file, name));

                    // When no template has this name, Board remains null until the user chooses
                    // one.
                    if (Boards.Last().BoardName == "MelroFen Core MAX10")
                        Board = Boards.Last();
                }
            }

            // Every board gets the same options in the same order: I/Os, Inputs, Outputs, PWM
            // Outputs, Internal ADC, UART 1 to 4, SPI, I²C and SPI Flash. That is twelve entries,
            // or ten when the template path contains "CYC1000", since the two conditional entries
            // are left out.
            foreach (var item in Boards)
            {
                item.Items.Add(new NiosConfigurationModel
                {
                    Name = "I/Os",
                    AmountEnabled = true,
                    Amount = 16,
                    IsChecked = true,
                    IsEnabled = true
                });
                item.Items.Add(new NiosConfigurationModel
                {
                    Name = "Inputs",
                    AmountEnabled = true,
                    Amount = 32,
                    IsEnabled = true
                });
                item.Items.Add(new NiosConfigurationModel
                {
                    Name = "Outputs",
                    AmountEnabled = true,
                    Amount = 32,
                    IsEnabled = true
                });
                item.Items.Add(new NiosConfigurationModel
                {
                    Name = "PWM Outputs",
                    AmountEnabled = true,
                    Amount = 4,
                    IsChecked = true,
                    IsEnabled = true
                });
                // Leaving this entry out shifts every later option one place down in the flag
                // array that Create builds.
                if (!item.FileName.Contains("CYC1000"))
                {
                    item.Items.Add(new NiosConfigurationModel
                    {
                        Name = "Internal ADC",
                        IsChecked = true,
                        IsEnabled = true
                    });
                }
                // All four UARTs share the amount 9600, but only UART 1 starts checked.
                item.Items.Add(new NiosConfigurationModel
                {
                    Name = "UART 1",
                    AmountEnabled = true,
                    Amount = 9600,
                    IsChecked = true,
                    IsEnabled = true
                });
                item.Items.Add(new NiosConfigurationModel
                {
                    Name = "UART 2",
                    AmountEnabled = true,
                    Amount = 9600,
                    IsEnabled = true
                });
                item.Items.Add(new NiosConfigurationModel
                {
                    Name = "UART 3",
                    AmountEnabled = true,
                    Amount = 9600,
                    IsEnabled = true
                });
                item.Items.Add(new NiosConfigurationModel
                {
                    Name = "UART 4",
                    AmountEnabled = true,
                    Amount = 9600,
                    IsEnabled = true
                });
                item.Items.Add(new NiosConfigurationModel
                {
                    Name = "SPI",
                    IsChecked = true,
                    IsEnabled = true
                });
                item.Items.Add(new NiosConfigurationModel
                {
                    Name = "I²C",
                    IsChecked = true,
                    IsEnabled = true
                });
                if (!item.FileName.Contains("CYC1000"))
                {
                    item.Items.Add(new NiosConfigurationModel
                    {
                        Name = "SPI Flash",
                        IsEnabled = true
                    });
                }
            }
        }

        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        /// <summary>
        /// Filled once by the constructor.
        /// </summary>
        public ObservableCollection<BoardModel> Boards { get; set; } = new ObservableCollection<BoardModel>();

        public BoardModel Board
        {
            get => _board;
            set => this.RaiseAndSetIfChanged(ref _board, value);
        }

        public void Create(Window window)
        {
            // Both checks report the problem and return before any hardware is generated.
            if (MainDock.ProjectFiles.ActiveProject == null)
            {
                Tools.ThrowError("No active project!", null, true, false, null);
                return;
            }

            if (Board == null)
            {
                Tools.ThrowError("No board selected!", null, true, false, null);
                return;
            }

            NiosQsysCreator hardware = new NiosQsysCreator();
            // The flag array has one entry per option, while the amount array has only the eight
            // amount-enabled options: I/Os, Inputs, Outputs, PWM Outputs and UART 1 to 4. Amounts
            // of unchecked options are included too. With the MAX10 defaults, that gives flags
            // T,F,F,T,T,T,F,F,F,T,T,F and amounts 16,32,32,4,9600,9600,9600,9600.
            bool[] boolItems = Board.Items.Select(x => x.IsChecked).ToArray();
            int[] intItems = Board.Items.Where(x => x.AmountEnabled).Select(x => x.Amount).ToArray();

            hardware.CreateAll(boolItems, intItems, Name, Board.FileName);
            MainDock.ProjectFiles.ActiveProject.SaveProjectAsync();
            Close(window);
        }

        public void Import()
        {
            
        }
    }

    /// <summary>
    /// Pairs a template's full path with the name shown for it; its Items list is filled by
    /// NiosConfigurationViewModel's constructor and read by Create.
    /// </summary>
    class BoardModel : ViewModelBase
    {
        public ObservableCollection<NiosConfigurationModel> Items { get; set; } = new ObservableCollection<NiosConfigurationModel>();

        public BoardModel(string fileName, string boardName)
        {
            FileName = fileName;
            BoardName = boardName;
        }

        public string FileName { get; set; }

        public string BoardName { get; set; }
    }
}
