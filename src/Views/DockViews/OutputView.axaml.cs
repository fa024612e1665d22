using System;
using System.Reactive.Disposables;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using ReactiveUI;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Views.DockViews;

/// <summary>
/// Shows an OutputViewModel in the editor named "Output". Views that derive from it bring their
/// own markup with such an editor and get the colours and the auto scroll from here.
/// </summary>
public class OutputView : ReactiveUserControl<OutputViewModel>
{
    public OutputView()
    {
        if (GetType() == typeof(OutputView)) AvaloniaXamlLoader.Load(this);

        this.WhenActivated(disposables =>
        {
            if (this.FindControl<TextEditor>("Output") is not { } editor || ViewModel is not { } viewModel) return;

            editor.Options.AllowScrollBelowDocument = false;
            var colorizer = new SegmentColorizer(viewModel);
            editor.TextArea.TextView.LineTransformers.Add(colorizer);
            Disposable.Create(() => editor.TextArea.TextView.LineTransformers.Remove(colorizer)).DisposeWith(disposables);

            EventHandler scroll = (_, _) =>
            {
                if (viewModel.AutoScroll) editor.ScrollToEnd();
            };
            viewModel.OutputDocument.TextChanged += scroll;
            Disposable.Create(() => viewModel.OutputDocument.TextChanged -= scroll).DisposeWith(disposables);
            editor.ScrollToEnd();
        });
    }

    private class SegmentColorizer : DocumentColorizingTransformer
    {
        private readonly OutputViewModel _viewModel;

        public SegmentColorizer(OutputViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        protected override void ColorizeLine(DocumentLine line)
        {
            foreach (var (offset, length, brush) in _viewModel.ColoredSegments)
            {
                int start = Math.Max(offset, line.Offset);
                int end = Math.Min(offset + length, line.EndOffset);
                if (start < end) ChangeLinePart(start, end, x => x.TextRunProperties.SetForegroundBrush(brush));
            }
        }
    }
}
