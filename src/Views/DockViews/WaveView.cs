using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using MelroFen.Models;
using MelroFen.ViewModels.DockViews;
using MelroFen.Views.Controls;

namespace MelroFen.Views.DockViews;

/// <summary>
/// Waveform area of the simulator and VCD documents: signal names on the left, the waves
/// (SimulatorRenderer) with markers (SimulatorEffectsRenderer) on the right. Wheel scrolls the
/// rows, Shift+wheel scrolls in time, Ctrl+wheel zooms; a click sets the first marker and
/// dragging the second; a right click on a name chooses how values are shown.
/// </summary>
public class WaveView : UserControl
{
    private readonly SignalNames _names = new();
    private readonly SimulatorRenderer _renderer = new();
    private readonly SimulatorEffectsRenderer _effects = new();
    private SimulatorBaseViewModel? _viewModel;

    public WaveView()
    {
        ClipToBounds = true;
        var waves = new Panel { Background = Brushes.Transparent, Children = { _renderer, _effects } };
        Grid.SetColumn(waves, 1);
        Content = new Grid { ColumnDefinitions = new ColumnDefinitions("160,*"), Children = { _names, waves } };

        waves.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(_effects).Properties.IsLeftButtonPressed)
                _effects.SetPos(e.GetPosition(_effects).X, false);
        };
        waves.PointerMoved += (_, e) =>
        {
            var pressed = e.GetCurrentPoint(_effects).Properties.IsLeftButtonPressed;
            _effects.SetPos(e.GetPosition(_effects).X, pressed, !pressed);
            _renderer.InvalidateVisual();
        };
        _names.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(_names).Properties.IsRightButtonPressed) OpenMenu(e.GetPosition(_names).Y);
        };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_viewModel != null)
        {
            _viewModel.RedrawRequested -= OnRedraw;
            _viewModel.PropertyChanged -= OnPropertyChanged;
        }
        _viewModel = DataContext as SimulatorBaseViewModel;
        if (_viewModel != null)
        {
            _viewModel.RedrawRequested += OnRedraw;
            _viewModel.PropertyChanged += OnPropertyChanged;
        }
        OnRedraw(this, EventArgs.Empty);
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SimulatorBaseViewModel.ZoomMultiply) or nameof(SimulatorBaseViewModel.MarkerOffset)
            or nameof(SimulatorBaseViewModel.SecondMarkerOffset) or nameof(SimulatorBaseViewModel.Max))
            OnRedraw(this, EventArgs.Empty);
    }

    private void OnRedraw(object? sender, EventArgs e)
    {
        if (_viewModel != null)
            _names.FirstRow = _renderer.FirstRow = Math.Clamp(_renderer.FirstRow, 0, Math.Max(0, SimulatorRenderer.Rows(_viewModel).Count - 1));
        _names.InvalidateVisual();
        _renderer.InvalidateVisual();
        _effects.InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_viewModel == null) return;
        var dy = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var fraction = _effects.Bounds.Width > 0 ? Math.Clamp(e.GetPosition(_effects).X / _effects.Bounds.Width, 0, 1) : 0.5;
            _viewModel.ZoomAround(fraction, dy > 0 ? 2 : 0.5);
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.Delta.X != 0)
        {
            if (dy > 0) _viewModel.XOffsetMinus(); else _viewModel.XOffsetPlus();
        }
        else
        {
            _renderer.FirstRow -= Math.Sign(dy) * 2;
        }
        OnRedraw(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void OpenMenu(double y)
    {
        if (_viewModel == null) return;
        var rows = SimulatorRenderer.Rows(_viewModel);
        var row = (int)Math.Floor((y - SimulatorRenderer.AxisHeight) / SimulatorRenderer.RowHeight) + _names.FirstRow;
        if (y < SimulatorRenderer.AxisHeight || row >= rows.Count) return;
        var menu = new ContextMenu();
        if (rows[row] is SignalModel model)
        {
            menu.ItemsSource = Enum.GetValues<SignalDataType>().Select(type =>
            {
                var item = new MenuItem { Header = type.ToString(), Icon = model.DataType == type ? new TextBlock { Text = "✓" } : null };
                item.Click += (_, _) =>
                {
                    model.SetDataType(type);
                    OnRedraw(this, EventArgs.Empty);
                };
                return item;
            }).ToList();
        }
        else if (rows[row] is DecoderSettings decoder && _viewModel is VcdViewModel vcd)
        {
            var item = new MenuItem { Header = "Remove decoder" };
            item.Click += (_, _) =>
            {
                vcd.DecoderSettings.Remove(decoder);
                foreach (var line in decoder.Lines) line.Decoder.Remove(decoder);
            };
            menu.ItemsSource = new[] { item };
        }
        menu.Open(_names);
    }

    /// <summary>
    /// The name column, row by row in line with the renderer.
    /// </summary>
    private class SignalNames : Control
    {
        public int FirstRow { get; set; }

        public override void Render(DrawingContext context)
        {
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            if (DataContext is not SimulatorBaseViewModel vm) return;
            using var clip = context.PushClip(new Rect(Bounds.Size));
            var rows = SimulatorRenderer.Rows(vm);
            var h = SimulatorRenderer.RowHeight;
            var marker = vm.MarkerOffset != long.MaxValue ? vm.MarkerOffset : vm.CursorOffset;
            for (var r = FirstRow; r < rows.Count; r++)
            {
                var y = SimulatorRenderer.AxisHeight + (r - FirstRow) * h;
                if (y > Bounds.Height) break;
                var name = rows[r] switch
                {
                    SignalModel m => m.Name + " = " + SimulatorRenderer.Format(SimulatorRenderer.ValueAt(m, marker), m.DataType),
                    DecoderSettings d => d.Name,
                    _ => ""
                };
                var text = SimulatorRenderer.Text(name, 12, Brushes.Gainsboro);
                context.DrawText(text, new Point(6, y + (h - text.Height) / 2));
            }
        }
    }
}
