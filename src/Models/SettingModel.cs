/*
 * Represents the rows of the settings pages as reactive objects. Each Value follows an observable
 * of the current option and writes user edits back into Global.Options through a setter delegate.
 * Every constructor subscribes to its observable and raises the Value change on the field itself,
 * so an incoming value updates the view without running the setter. Only the public Value setter
 * writes to the options. SettingModelSubTitle is also a node of the settings tree and takes its
 * icon from the application resources of the current theme.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using ReactiveUI;
using MelroFen.Data;

namespace MelroFen.Models
{
    /// <summary>
    /// A node of the settings tree: a page or a subtitle on a page.
    /// </summary>
    public interface ISettingsTreeViewModel
    {
        string Header { get; }
        IImage Icon { get; }
        bool IsExpanded { get; set; }
        List<ISettingsTreeViewModel> Subtitles { get; }
    }

    /// <summary>
    /// One entry of a settings page: a label with its tooltip; the subclasses write their value
    /// straight into Global.Options.
    /// </summary>
    public abstract class SettingModel : ReactiveObject
    {
        private string _title;
        private string _description;
        private bool _isEnabled = true;

        protected SettingModel(string label, string tooltip)
        {
            _title = label;
            _description = tooltip;
        }

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public string Description
        {
            get => _description;
            set => this.RaiseAndSetIfChanged(ref _description, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
        }

        /// <summary>
        /// Looks up the resource for the active theme variant. It returns null for a null key, when
        /// no application exists yet, or when the resource is missing or is not an image.
        /// </summary>
        internal static IImage? FindIcon(string? key)
        {
            if (key == null || Application.Current == null) return null;
            Application.Current.TryGetResource(key, Application.Current.ActualThemeVariant, out var icon);
            return icon as IImage;
        }
    }

    public class SettingModelCheckBox : SettingModel
    {
        private readonly Action<Settings, bool> _setter;
        private bool _value;

        public SettingModelCheckBox(string label, string tooltip, IObservable<bool> value, Action<Settings, bool> setter, IObservable<bool>? needEnabled = null) : base(label, tooltip)
        {
            _setter = setter;
            // Incoming values set the field directly instead of going through Value, so they never
            // call _setter.
            value.Subscribe(x => this.RaiseAndSetIfChanged(ref _value, x, nameof(Value)));
            // When given, needEnabled drives IsEnabled, so another option can grey out this box.
            needEnabled?.Subscribe(x => IsEnabled = x);
        }

        public bool Value
        {
            get => _value;
            set
            {
                this.RaiseAndSetIfChanged(ref _value, value);
                // Runs after every assignment, even one that RaiseAndSetIfChanged found unchanged,
                // so the option is always rewritten.
                _setter(Global.Options, value);
            }
        }
    }

    public class SettingModelSubTitle : SettingModel, ISettingsTreeViewModel
    {
        private bool _isExpanded;

        public SettingModelSubTitle(string title, string? iconKey = null) : base(title, "")
        {
            // With no iconKey the subtitle has no icon.
            Icon = FindIcon(iconKey);
        }

        public string Header => Title;

        public IImage Icon { get; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
        }

        /// <summary>
        /// Child nodes of this subtitle in the settings tree; starts empty.
        /// </summary>
        public List<ISettingsTreeViewModel> Subtitles { get; } = new();
    }

    public class SettingModelTextBox : SettingModel
    {
        private readonly Action<string> _write;
        private string _value;

        public SettingModelTextBox(string label, string tooltip, IObservable<string> value, string initial, Action<Settings, string> setter) : base(label, tooltip)
        {
            // Shown until the observable delivers its first value.
            _value = initial;
            // Both constructors reduce writing to one Action<string>, so Value does not need to
            // know which kind of setting it holds.
            _write = x => setter(Global.Options, x);
            value.Subscribe(x => this.RaiseAndSetIfChanged(ref _value, x, nameof(Value)));
        }

        /// <summary>
        /// A number setting: text that is not an integer is shown but not written.
        /// </summary>
        public SettingModelTextBox(string label, string tooltip, IObservable<int> value, string initial, Action<Settings, int> setter) : base(label, tooltip)
        {
            _value = initial;
            _write = x =>
            {
                // For example, "12" writes 12, while "12a" or "" stays in the box and leaves the
                // option unchanged.
                if (int.TryParse(x, out var i)) setter(Global.Options, i);
            };
            // Incoming numbers replace the text with their decimal string, so an unparsable edit
            // is overwritten the next time the option changes.
            value.Subscribe(x => this.RaiseAndSetIfChanged(ref _value, x.ToString(), nameof(Value)));
        }

        public string Value
        {
            get => _value;
            set
            {
                this.RaiseAndSetIfChanged(ref _value, value);
                // Written after the change is raised, so the text updates even when _write rejects
                // it.
                _write(value);
            }
        }
    }
}
