/*
 * Backs the board manager window: lists Arduino cores, lets the user pick a package and then a
 * board by typing search text, installs and removes cores through ArduinoHelper, and saves the
 * chosen board in the global options. RefreshAsync is the central loader; install and uninstall
 * both call it after their CLI commands, and it reselects the board matching the saved FQBN. The
 * two search setters work as a chain: the package search sets SelectedDevicePackage, and the
 * device search looks only inside that package. SetBoardSources opens the CLI config file in an
 * editor window, first creating the file with default content if it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using MelroFen.Arduino;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.ViewModels.DockViews;
using MelroFen.Views.Windows;

namespace MelroFen.ViewModels.Windows
{
    public class ArduinoBoardManagerViewModel : ViewModelBase
    {
        /// <summary>
        /// Placeholder names for an empty selection; Apply stores EmptyFqbnName as the board name
        /// when no device is chosen.
        /// </summary>
        public const string EmptyFqbnName = "< SELECT DEVICE >";
        public const string EmptyPortName = "< SELECT PORT >";
        
        private IEnumerable<ArduinoDevicePackage> _installedDevices;
        private bool _isLoading;
        private ArduinoDevice _selectedDevice;
        private ArduinoDevicePackage _selectedDevicePackage;
        private string _deviceSearchString;
        private string _devicePackageSearchString;

        public IEnumerable<ArduinoDevicePackage> InstalledDevices
        {
            get => _installedDevices;
            set => this.RaiseAndSetIfChanged(ref _installedDevices, value);
        }

        public ArduinoDevicePackage SelectedDevicePackage
        {
            get => _selectedDevicePackage;
            set => this.RaiseAndSetIfChanged(ref _selectedDevicePackage, value);
        }

        public ArduinoDevice SelectedDevice
        {
            get => _selectedDevice;
            set => this.RaiseAndSetIfChanged(ref _selectedDevice, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        public string DevicePackageSearchString
        {
            get => _devicePackageSearchString;
            set
            {
                this.RaiseAndSetIfChanged(ref _devicePackageSearchString, value);
                // Selects the first installed package whose name contains the text, ignoring case;
                // with no match, or with no list loaded yet, the selection becomes null.
                SelectedDevicePackage = InstalledDevices?.FirstOrDefault(x =>
                    x.Name.Contains(value, StringComparison.OrdinalIgnoreCase));
            }
        }

        public string DeviceSearchString
        {
            get => _deviceSearchString;
            set
            {
                this.RaiseAndSetIfChanged(ref _deviceSearchString, value);
                // The device search looks only inside the selected package, so a package has to be
                // chosen first; without one, the device is cleared.
                if (SelectedDevicePackage != null)
                {
                    SelectedDevice = SelectedDevicePackage.Devices.FirstOrDefault(x =>
                        x.Name.Contains(value, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    SelectedDevice = null;
                }
            }
        }

        public void EnsureConfigFile()
        {
            // The default config is written only when the file is absent, so later edits to it are
            // kept; the default adds extra board package index sources.
            if (!File.Exists(Global.ArduinoCliConfig))
            {
                File.WriteAllText(Global.ArduinoCliConfig, "board_manager:\n  additional_urls:\n    - https://downloads.arduino.cc/packages/package_staging_index.json\n    - https://arduino.esp8266.com/stable/package_esp8266com_index.json");
            }
        }

        public void SetBoardSources()
        {
            EnsureConfigFile();
            
            var file = MainDock.ProjectFiles.GetTemporaryFile(Global.ArduinoCliConfig);
            var viewModel = new EditViewModel(file);
            
            // If an editor is already open for this file, it is brought forward instead of opening
            // a second one.
            if (MainDock.OpenDocuments.ContainsKey(file))
            {
                Global.Factory.ShowDockable(MainDock.OpenDocuments[file]);
                return;
            }
        
            var root = Global.Factory.FindRoot(MainDock.DocumentDock, _ => true);
            if(root is null) return;
        
            var window = Global.Factory.CreateWindowFrom(viewModel);
            if (window != null)
            {
                Global.Factory.AddWindow(root, window);

                // The new window is placed 50 units up and left of the board manager's last
                // position, or at -50,-50 when there is none.
                window.X = (ArduinoBoardManagerWindow.LastInstance?.Position.X ?? 0) - 50;
                window.Y = (ArduinoBoardManagerWindow.LastInstance?.Position.Y ?? 0) - 50;
                
                window.Width = 800;
                window.Height = 500;
                
                window.Present(false);

                // Registering the document here is what lets the check above find it on the next
                // call.
                MainDock.OpenDocuments.Add(file, viewModel); 
            }
            
            viewModel.LoadAsync();
        }

        public async Task InstallNewAsync(ArduinoDevicePackage package)
        {
            Global.Factory.ShowDockable(MainDock.Output);
            // Clearing the list and raising IsLoading let the view show a loading state; the index
            // update and the install are awaited one after the other.
            InstalledDevices = null;
            package.Installing = true;
            IsLoading = true;
            await ArduinoHelper.ExecuteArduinoCliAsync("", "core update-index", "Updating package index...", null, false, AppState.Loading);
            await ArduinoHelper.ExecuteArduinoCliAsync("", $"core install {package.Id}", $"Installing {package.Id}...", null, false, AppState.Loading);
            IsLoading = false;
            await RefreshAsync();
        }

        public async Task UninstallAsync(ArduinoDevicePackage package)
        {
            Global.Factory.ShowDockable(MainDock.Output);
            InstalledDevices = null;
            IsLoading = true;
            package.Installing = true;
            await ArduinoHelper.ExecuteArduinoCliAsync("", $"core uninstall {package.Id}", $"Uninstalling {package.Id}...", null, false, AppState.Loading);
            IsLoading = false;
            await RefreshAsync();
        }

        public async Task RefreshAsync()
        {
            InstalledDevices = null;
            IsLoading = true;
            var installed = await ArduinoHelper.GetCoresAsync(false);
            InstalledDevices = await ArduinoHelper.GetCoresAsync(true);
            // Merges the two core lists: an entry from the first call is appended only when its Id
            // is absent from the second call's list. For example, if the second call gives A,B and
            // the first gives B,C, the result is A,B,C.
            var installedIds = InstalledDevices.Select(x => x.Id);
            foreach (var item in installed)
            {
                if (!installedIds.Contains(item.Id))
                {
                    InstalledDevices = InstalledDevices.Append(item);
                }
            }
            IsLoading = false;
            // Restores the selection from the saved FQBN; if no package contains that board, both
            // selections end up null.
            SelectedDevicePackage = InstalledDevices.FirstOrDefault(x => x.Devices.Any(a => a.Fqbn == Global.Options.SelectedFqbn));
            SelectedDevice = SelectedDevicePackage?.Devices.FirstOrDefault(x => x.Fqbn == Global.Options.SelectedFqbn);
        }

        public void Apply()
        {
            // With no selection, an empty FQBN and the placeholder name are stored before the
            // options are saved.
            Global.Options.SelectedFqbn = SelectedDevice?.Fqbn ?? "";
            Global.Options.SelectedFqbnName = SelectedDevice?.Name ?? EmptyFqbnName;
            Global.SaveSettings();
        }
    }
}
