/*
 * Two view models for a settings page. SettingModelComboBox shows a list of choices and keeps its
 * selected value in step with a setting. Values pushed by an observable land in OptionValue, and
 * every write to OptionValue is passed to a string or int set action that targets
 * Data.Global.Options. SettingsPageModel is a tree node that holds a page's setting controls. It
 * exposes the nested tree nodes among those controls as Subtitles and looks up its icon in the
 * application's style resources.
 */
using Avalonia.Media;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelroFen.Models
{
    public class SettingModelComboBox : SettingModel
    {
        ObservableCollection<string> _items = new ObservableCollection<string>();
        /// <summary>
        /// Each constructor assigns only one of the two set actions. OptionValue uses the string
        /// action when it is present and otherwise the int action.
        /// </summary>
        private readonly Action<Data.Settings, int> _setActionInt;
        private readonly Action<Data.Settings, string> _setActionString;

        public SettingModelComboBox(string label, string tooltip, ObservableCollection<string> options, IObservable<string> valueObservable, Action<Data.Settings, string> setAction) : base(label, tooltip)
        {
            _setActionString = setAction;
            _items = options;
            // Each value the observable pushes goes through the OptionValue setter, so it is also
            // handed back to the set action.
            valueObservable.Subscribe(x => OptionValue = x);
        }
        public SettingModelComboBox(string label, string tooltip, IEnumerable<string> options, IObservable<string> valueObservable, Action<Data.Settings, string> setAction) : base(label, tooltip)
        {
            _setActionString = setAction;
            _items = new ObservableCollection<string>(options);
            valueObservable.Subscribe(x => OptionValue = x);
        }
        public SettingModelComboBox(string label, string tooltip, ObservableCollection<string> options, IObservable<int> valueObservable, Action<Data.Settings, int> setAction) : base(label, tooltip)
        {
            _setActionInt = setAction;
            _items = options;
            // Int values are turned into text for the combo box and parsed back to int inside
            // OptionValue.
            valueObservable.Subscribe(x => OptionValue = x.ToString());
        }

        public ObservableCollection<string> Items
        {
            get => _items;
            set => this.RaiseAndSetIfChanged(ref _items, value);
        }

        string _optionValue;
        public string OptionValue {
            get => _optionValue;
            set
            {
                this.RaiseAndSetIfChanged(ref _optionValue, value);
                // The action runs on every assignment, even when the value did not change.
                if (_setActionString != null) _setActionString(Data.Global.Options, value);
                else
                {
                    // A value such as "3" reaches the int action as 3. Text that does not parse is
                    // dropped, and the setting is not written.
                    if (int.TryParse(value, out var b))
                        _setActionInt(Data.Global.Options, b);
                }
            }
        }
    }

    public class SettingsPageModel : ViewModels.ViewModelBase, ISettingsTreeViewModel
    {
        ObservableCollection<SettingModel> _controls = new ObservableCollection<SettingModel>();

        public SettingsPageModel(string title, string iconKey)
        {
            Header = title;

            //use as the DynamicResource Binding for the image does not seem to update the Bitmap (Event when the key is found).
            Avalonia.Application.Current.Styles.CollectionChanged += (object o, System.Collections.Specialized.NotifyCollectionChangedEventArgs i) => {
                // With no key there is nothing to look up, so the icon is left as it is.
                if (iconKey == null) return;
                // The lookup runs again whenever the application's style collection changes, so a
                // key that only becomes available later still yields an image.
                Avalonia.Application.Current.Styles.TryGetResource(iconKey, Avalonia.Application.Current.ActualThemeVariant, out object styleA);
                Icon = styleA as IImage;
            };
            Avalonia.Application.Current.Styles.TryGetResource(iconKey, Avalonia.Application.Current.ActualThemeVariant, out object styleB);
            // If the resource is missing or is not an image, Icon is null.
            Icon = styleB as IImage;
        }

        public List<ISettingsTreeViewModel> Subtitles
        {
            get
            {
                // A new list is built from Controls on every read and keeps only entries that are
                // tree nodes themselves. No change notice for Subtitles is raised when Controls
                // changes.
                var settings = Controls.Where(x => x is ISettingsTreeViewModel).Cast<ISettingsTreeViewModel>().ToList();
                return settings;
            }
        }

        public event EventHandler<SettingModel> SelectionChanged;

        bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
        }

        protected string _header;
        public string Header
        {
            get => _header;
            set => this.RaiseAndSetIfChanged(ref _header, value);
        }

        IImage _icon;
        public IImage Icon
        {
            get => _icon;
            set => this.RaiseAndSetIfChanged(ref _icon, value);
        }

        public void OnSelectionChanged(SettingModel sm)
        {
            // The page itself is passed as the sender, together with the selected setting.
            SelectionChanged?.Invoke(this, sm); // call the event.
        }

        public ObservableCollection<SettingModel> Controls
        {
            get => _controls;
            set => this.RaiseAndSetIfChanged(ref _controls, value);
        }
    }
}
