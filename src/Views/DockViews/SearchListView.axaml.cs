/*
 * Lets the user type a search, passes the text to the view model, and opens the chosen result in
 * an editor tab with its match selected. The constructor wires the search box, a double-tap on the
 * grid and the Escape key. Attaching to the visual tree queues a delayed focus of the search box.
 * Opening a result fetches or adds a tab, selects the matching text, then activates the window
 * that hosts the tab.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using Dock.Avalonia;
using Dock.Model;
using Dock.Model.Controls;
using System;
using System.Threading.Tasks;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.ViewModels.DockViews;
using MelroFen.Views.Controls;

namespace MelroFen.Views.DockViews
{
    public class SearchListView : UserControl
    {
        private readonly SearchBox _search;
        private readonly DataGrid _searchList;

        public SearchListView()
        {
            InitializeComponent();

            _searchList = this.Find<DataGrid>("SearchList");
            _search = this.Find<SearchBox>("Search");
            _search.Search += Search;

            _searchList.AddHandler(DoubleTappedEvent, Open_SearchResult, RoutingStrategies.Bubble);
            KeyDown += OnKeyDown;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Posted rather than run inline; the helper waits 100 ms before it focuses the box and
            // selects all of its text.
            Dispatcher.UIThread.Post(() => FocusSearchBoxAsync(), default(DispatcherPriority));
        }

        private async Task FocusSearchBoxAsync()
        {
            await Task.Delay(100);

            _search.TextBox.Focus();
            _search.TextBox.SelectAll();
        }

        public async Task GoToSearchResultAsync()
        {
            var selection = _searchList.SelectedItem;

            if (selection is not SearchResultModel result) return;
            if (result.File == null) return;

            var document = await MainDock.AddTabAsync(result.File);

            if (result.Line > 0)
            {
                // Zero start and end offsets mean only a line number is known, so the whole line
                // is selected. A line number beyond the document's line count selects nothing.
                if (result.StartOffset == 0 && result.EndOffset == 0)
                {
                    if (result.Line <= document.CurrentDocument.LineCount)
                    {
                        DocumentLine line = document.CurrentDocument.GetLineByNumber(result.Line);
                        document.Select(line.Offset, line.EndOffset - line.Offset);
                    }
                }
                else
                {
                    // The selection length is EndOffset minus StartOffset, so offsets 10 and 15
                    // select 5 characters.
                    document.Select(result.StartOffset, result.EndOffset - result.StartOffset);
                }
            }

            // Activates the floating dock window that holds the tab when there is one, and
            // otherwise the main window.
            if (document.Owner?.Owner is IRootDock rootDock &&
                rootDock.Window?.Host is Window win)
            {
                win.Activate();
            }
            else
            {
                App.MainWindow.Activate();
            }
        }

        public void Open_SearchResult(object sender, RoutedEventArgs e)
        {
            // Starts the navigation without awaiting it, so the handler returns before the tab
            // opens.
            GoToSearchResultAsync();
        }

        private void Search(object o, EventArgs i)
        {
            // Without a SearchListViewModel as the data context, the search text is ignored.
            if (this.DataContext is SearchListViewModel DataContext)
            {
                DataContext.Search(_search.SearchText);
            }
        }

        private void OnKeyDown(object o, KeyEventArgs i)
        {
            if (i.Key == Key.Escape)
            {
                // Escape closes the window only when this view is the window's direct content; a
                // docked view ignores the key.
                if (this.VisualRoot is Window win && ReferenceEquals(win.Content, this)) win.Close();
            }
        }
    }
}
