/*
 * Code-behind for a window where the user picks input attributes from a list, finds one by typing,
 * and saves with Enter. The constructor loads the markup and then wires three handlers. Search
 * text highlights and scrolls to the first attribute whose name contains the text. A pointer press
 * on an item toggles its attribute in the view model's SelectedInputs, and Enter asks the view
 * model to save. The last highlighted container is remembered so the next search can clear it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MelroFen.Data;
using MelroFen.Views.Controls;

namespace MelroFen.Views.Windows;

public class SimulatorSetupWindowGhdp : AdvancedWindow
{
    private readonly ListBox _inputBox;
    private readonly SearchBox _searchBoxInputs;
    private ListBoxItem _lastInputSearchResult;

    #region [ Constructors ]
    
    public SimulatorSetupWindowGhdp()
    {
        // Must run before the Find calls, because the named controls exist only once the markup is
        // loaded.
        InitializeComponent();

        _inputBox = this.Find<ListBox>("InputBox");
        _searchBoxInputs = this.Find<SearchBox>("SearchBoxInputs");
        _searchBoxInputs.SearchButton.IsVisible = false;
        _searchBoxInputs.TextAdded += InputSearch;
        // Tunnel routing lets this handler see presses before the ListBox's own handlers do.
        _inputBox.AddHandler(InputElement.PointerPressedEvent, PointerPressedHandler, RoutingStrategies.Tunnel);
        
        AddHandler(KeyDownEvent, UserControlInputKeyDown, RoutingStrategies.Bubble);
    }


    #endregion
    #region [ Methods ]
    
    
        private void InputSearch(object sender, EventArgs e)
        {
            if (_lastInputSearchResult != null)
            {
                _lastInputSearchResult.Classes.Remove("SearchResult");
            }

            if (_searchBoxInputs.SearchText.Length > 0)
            {
                // Only the first match is marked. For example, "temp" over items "Temp1" and
                // "Temp2" highlights Temp1 and returns.
                foreach (Analyze.Attribute lbi in _inputBox.Items)
                {
                    if (lbi.Name.Contains(_searchBoxInputs.SearchText, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // If no container is found for the item, it is scrolled to but not
                        // highlighted.
                        if (Tools.FindContainer(_inputBox.ItemContainerGenerator, lbi) is ListBoxItem c)
                        {
                            c.Classes.Add("SearchResult");
                            _lastInputSearchResult = c;
                        }

                        _inputBox.ScrollIntoView(lbi);
                        return;
                    }
                }
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void PointerPressedHandler(object o, PointerPressedEventArgs i)
        {
            // Marking the press handled keeps later handlers from reacting, so SelectedInputs
            // holds the selection.
            i.Handled = true;
            var link = Tools.VisualUpwardSearch<ListBoxItem>(i.Source);
            if (link != null)
            {
                if (DataContext is ViewModels.Windows.SimulatorSetupGhdpViewModel t)
                {
                    if (link.DataContext is Analyze.Attribute p)
                    {
                        // Each click flips membership: it adds the attribute if absent and removes
                        // it if present.
                        if (!t.SelectedInputs.Contains(p))
                        {
                            t.SelectedInputs.Add(p);
                        }
                        else
                        {
                            t.SelectedInputs.Remove(p);
                        }
                    }
                }
            }
        }

        private void UserControlInputKeyDown(object o, KeyEventArgs i)
        {
            if (i.Key == Key.Enter)
            {
                if (DataContext is ViewModels.Windows.SimulatorSetupGhdpViewModel vm)
                {
                    // Called without awaiting, so the key handler returns before the save
                    // finishes.
                    vm.SaveAsync(this);
                }
            }
        }


    #endregion
}
