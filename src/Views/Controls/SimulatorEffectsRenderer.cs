/*
 * Draws up to two vertical marker lines over the simulator view and turns a horizontal position
 * into an offset that sets the cursor or markers on the SimulatorBaseViewModel bound as
 * DataContext. Render and SetPos share one scale, CalcMult of Max and width divided by
 * ZoomMultiply, so SetPos and Render map between offsets and x positions the same way.
 * long.MaxValue means a marker is unset.
 */
using Avalonia;
using Avalonia.Controls;
using MelroFen.ViewModels.DockViews;
using Avalonia.Media;

namespace MelroFen.Views.Controls
{
    public partial class SimulatorEffectsRenderer : Control
    {
        private readonly IPen _markerBrushPen;

        public SimulatorEffectsRenderer()
        {
            // Keeps drawn lines inside the control's area.
            ClipToBounds = true;

            IBrush markerBrush = Brushes.DarkRed;
            _markerBrushPen = new Pen(markerBrush, 2.0);
        }

        public override void Render(DrawingContext context)
        {
            if (DataContext is not SimulatorBaseViewModel viewModel)
            {
                return;
            }


            double mult = SimulatorRenderer.CalcMult(viewModel.Max, Bounds.Width);

            // Marker: Vertical lines, indicating the position of the marker
            if (viewModel.MarkerOffset != long.MaxValue)
            {
                // Example: mult 10 and ZoomMultiply 2 give 5 offset units per pixel, so
                // MarkerOffset 150 with Offset 100 lands at x 10.
                double xMarker = (viewModel.MarkerOffset - (viewModel.Offset)) / (mult / viewModel.ZoomMultiply);
                // Lines at x 0 or below, or at or past the width, are not drawn.
                if (xMarker > 0)
                {
                    if (xMarker < Bounds.Width)
                    {
                        context.DrawLine(_markerBrushPen, new Point(xMarker, 0.0), new Point(xMarker, Bounds.Height));
                    }
                }
            }
            if (viewModel.SecondMarkerOffset != long.MaxValue)
            {
                double xMarker = (viewModel.SecondMarkerOffset - (viewModel.Offset)) / (mult / viewModel.ZoomMultiply);
                if (xMarker > 0)
                {
                    if (xMarker < Bounds.Width)
                    {
                        context.DrawLine(_markerBrushPen, new Point(xMarker, 0.0), new Point(xMarker, Bounds.Height));
                    }
                }
            }
        }

        public void SetPos(double x, bool pointerPressed, bool cursorOnly = false)
        {
            if (DataContext is not SimulatorBaseViewModel viewModel)
            {
                return;
            }

            double mult = SimulatorRenderer.CalcMult(viewModel.Max, Bounds.Width);
            // Inverse of Render's mapping, truncated by the cast: Offset 100, x 10, mult 10,
            // ZoomMultiply 2 give (200 + 100) / 2 = 150.
            long offset = (long)(((viewModel.Offset * viewModel.ZoomMultiply) + x * mult) / viewModel.ZoomMultiply);

            viewModel.CursorOffset = offset;
            // Returns before any marker change or Redraw.
            if (cursorOnly)
            {
                return;
            }

            // Without a press, the first marker moves and the second is cleared; with a press,
            // only the second marker follows.
            if (!pointerPressed)
            {
                viewModel.MarkerOffset = offset;
                viewModel.SecondMarkerOffset = long.MaxValue;
            }
            else
            {
                viewModel.SecondMarkerOffset = offset;
            }

            viewModel.Redraw();
        }
    }
}
