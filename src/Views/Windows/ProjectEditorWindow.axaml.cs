/*
 * Project editor window that marks the first input whose name matches the search text, toggles
 * extensions in the view model's selection on click, and starts a save on Enter. The constructor
 * stores the window in LastInstance, looks up the named controls after the XAML is loaded, and
 * attaches the search, pointer and key handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MelroFen.Data;
using MelroFen.Models;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Controls;

namespace MelroFen.Views.Windows;

public class ProjectEditorWindow : AdvancedWindow
{
    /// <summary>
    /// Set by every constructor call, so it refers to the most recently constructed window.
    /// </summary>
    public static ProjectEditorWindow LastInstance;

    private readonly ListBox _inputBox;
    private readonly SearchBox _searchBoxInputs;
    /// <summary>
    /// Remembered so the next search can take the SearchResult class off this container.
    /// </summary>
    private ListBoxItem _lastInputSearchResult;

    public ProjectEditorWindow()
    {
        InitializeComponent();
        
        LastInstance = this;
        _inputBox = this.Find<ListBox>("InputBox");
        _searchBoxInputs = this.Find<SearchBox>("SearchBoxInputs");
        _searchBoxInputs.SearchButton.IsVisible = false;

        _searchBoxInputs.TextAdded += InputSearch;

        // Must be, because list is virtualised.
        _inputBox.AddHandler(PointerPressedEvent, OnItemPointerPressed, RoutingStrategies.Bubble);
        
        KeyDown += onKeyDown;
    }
    
    private void InputSearch(object? sender, EventArgs e)
    {
        // The old mark is cleared first, so at most one container is marked, and an empty search
        // just clears it.
        if(_lastInputSearchResult != null)
            _lastInputSearchResult.Classes.Remove("SearchResult");

        if (_searchBoxInputs.SearchText.Length > 0)
        {
            foreach (BoardExtensionModel boardExtension in _inputBox.Items!)
            {
                if (boardExtension.Name.Contains(_searchBoxInputs.SearchText, StringComparison.CurrentCultureIgnoreCase))
                {
                    // If no container is found, the item is not marked but is still scrolled to.
                    if (Tools.FindContainer(_inputBox.ItemContainerGenerator, boardExtension) is ListBoxItem container)
                    {
                        container.Classes.Add("SearchResult");
                        _lastInputSearchResult = container;
                    }
                    
                    _inputBox.ScrollIntoView(boardExtension);
                    // Only the first match in list order is used.
                    return;
                }
            }
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    void OnItemPointerPressed(object? o, PointerPressedEventArgs i)
    {
        // Marking the event handled stops it routing further up the tree.
        i.Handled = true;

        ListBoxItem? source = Tools.VisualUpwardSearch<ListBoxItem>(i.Source);
        if (source != null && DataContext is ProjectEditorViewModel model && source.DataContext is BoardExtensionModel extension)
        {
            // Each click toggles the extension: it is added when absent and removed when present.
            if (!model.SelectedExtensions.Contains(extension))
            {
                model.SelectedExtensions.Add(extension);
                return;
            }

            model.SelectedExtensions.Remove(extension);
        }
    }
    
    void onKeyDown(object? o, KeyEventArgs i)
    {
        // Enter saves the same way as the Save button, and like it not while a save runs.
        if (i.Key == Key.Enter)
        {
            if(DataContext is ProjectEditorViewModel { IsLoading: false } viewModel)
                viewModel.SaveAsync(this);
        }
    }
}
