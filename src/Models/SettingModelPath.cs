/*
 * Models the path rows of the settings pages. Value follows an observable of the option, and edits
 * are written straight into Global.Options. Every change, from either side, reruns the isValid
 * check that colours the border green or red. SelectPathAsync opens a picker over an owner window
 * and assigns the result through Value, so a picked path is written and validated like typed text.
 * The subclasses choose between a file picker with type filters and a folder picker.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Views.Windows;

namespace MelroFen.Models
{
    /// <summary>
    /// A path setting: the text is written to the options as it is typed, and the border shows
    /// whether isValid accepts it.
    /// </summary>
    public abstract class SettingModelPath : SettingModel
    {
        private readonly Func<string, bool> _isValid;
        private readonly Action<Settings, string> _setter;
        private string _value;
        /// <summary>
        /// Gray only until Validate first runs.
        /// </summary>
        private IBrush _borderBrush = Brushes.Gray;

        protected SettingModelPath(string label, string tooltip, IObservable<string> value, Func<string, bool> isValid, Action<Settings, string> setter) : base(label, tooltip)
        {
            _isValid = isValid;
            _setter = setter;
            value.Subscribe(x =>
            {
                this.RaiseAndSetIfChanged(ref _value, x, nameof(Value));
                // Incoming values are validated as well, but are not written back to the options.
                Validate();
            });
        }

        public string Value
        {
            get => _value;
            set
            {
                this.RaiseAndSetIfChanged(ref _value, value);
                _setter(Global.Options, value);
                Validate();
            }
        }

        public IBrush BorderBrush
        {
            get => _borderBrush;
            set => this.RaiseAndSetIfChanged(ref _borderBrush, value);
        }

        /// <summary>
        /// Set without raising a change; the view follows BorderBrush, which Validate sets together
        /// with this property.
        /// </summary>
        public bool IsValid { get; private set; }

        private void Validate()
        {
            IsValid = _isValid(_value);
            BorderBrush = IsValid ? Brushes.Green : Brushes.Red;
        }

        /// <summary>
        /// Opens the picker over the settings window (or the main window).
        /// </summary>
        public async Task SelectPathAsync()
        {
            // The settings window is used when one exists; with neither window, the method returns
            // without showing a picker.
            var owner = (Window?)SettingsWindow.LastInstance ?? App.MainWindow;
            if (owner == null) return;
            var path = await PickAsync(owner);
            // A cancelled picker gives null and leaves the value as it was.
            if (path != null) Value = path;
        }

        protected abstract Task<string?> PickAsync(Window owner);
    }

    public class SettingModelFilePathValid : SettingModelPath
    {
        private readonly List<FilePickerFileType> _filter;

        public SettingModelFilePathValid(string label, string tooltip, IObservable<string> value, Func<string, bool> isValid, Action<Settings, string> setter, List<FilePickerFileType> filter)
            : base(label, tooltip, value, isValid, setter)
        {
            _filter = filter;
        }

        /// <summary>
        /// The picker opens in the folder that holds the current value.
        /// </summary>
        protected override Task<string?> PickAsync(Window owner) =>
            Tools.SelectFileAsync(owner, Title, System.IO.Path.GetDirectoryName(Value ?? ""), _filter.ToArray());
    }

    public class SettingModelFolderPathValid : SettingModelPath
    {
        public SettingModelFolderPathValid(string label, string tooltip, IObservable<string> value, Func<string, bool> isValid, Action<Settings, string> setter)
            : base(label, tooltip, value, isValid, setter)
        {
        }

        /// <summary>
        /// Unlike the file picker, the folder picker starts at the current value itself rather than
        /// at its parent.
        /// </summary>
        protected override Task<string?> PickAsync(Window owner) => Tools.SelectFolderAsync(owner, Title, Value);
    }
}
