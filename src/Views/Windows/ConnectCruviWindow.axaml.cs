/*
 * Avalonia window where clicking list rows toggles their group in the view model's selection, and
 * typing in a search box highlights and scrolls to the first matching row. The search keeps the
 * last highlighted row in a field so the next search can clear it.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MelroFen.Data;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Controls;

namespace MelroFen.Views.Windows;

public class ConnectCruviWindow : AdvancedWindow
{
    private readonly ListBox _inputBox;
    private readonly SearchBox _searchBoxCruvi;
    /// <summary>
    /// Last row given the "SearchResult" class; stays null until a search finds a matching row.
    /// </summary>
    private ListBoxItem _lastInputSearchResult;

    public ConnectCruviWindow()
    {
        InitializeComponent();

        _inputBox = this.Find<ListBox>("InputBox");
        _searchBoxCruvi = this.Find<SearchBox>("SearchBoxCruvi");

        _searchBoxCruvi.SearchButton.IsVisible = false;
        _searchBoxCruvi.TextAdded += InputSearch;

        // Tunnel routing runs this before the ListBox's own handling, and marking the event
        // handled keeps later handlers from acting on the click.
        _inputBox.AddHandler(PointerPressedEvent, (o, i) =>
        {
            i.Handled = true;
            if (i.Source.VisualUpwardSearch<ListBoxItem>() is { } border &&
                DataContext is ConnectCruviViewModel dataContext && border.DataContext is CruviConnectGroupModel group)
            {
                // Clicking an unselected group adds it; clicking a selected one removes it.
                if (!dataContext.SelectedItems.Contains(group))
                {
                    dataContext.SelectedItems.Add(group);
                }
                else
                {
                    dataContext.SelectedItems.Remove(group);
                }
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
    
    private void InputSearch(object sender, EventArgs e)
    {
        // The old highlight is always cleared first, so empty search text only removes it.
        if (_lastInputSearchResult is not null)
        {
            _lastInputSearchResult.Classes.Remove("SearchResult");
        }
        if (_searchBoxCruvi.SearchText.Length > 0)
        {
            foreach (var item in _inputBox.Items)
            {
                // Case-insensitive match on ToString() under the current culture, for example "ab"
                // matching "CAB"; only the first match is used.
                if (item.ToString().Contains(_searchBoxCruvi.SearchText, System.StringComparison.CurrentCultureIgnoreCase))
                {
                    // If no row exists yet for the item, nothing is highlighted, but the list
                    // still scrolls to it.
                    if (Tools.FindContainer(_inputBox.ItemContainerGenerator, item) is ListBoxItem obj)
                    {
                        obj.Classes.Add("SearchResult");
                        _lastInputSearchResult = obj;
                    }
                    _inputBox.ScrollIntoView(item);
                    return;
                }
            }
        }
    }
}
