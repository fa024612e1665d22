/*
 * Draws a rounded, tinted box behind each occurrence of a word, as a background renderer
 * registered with an AvaloniaEdit text view. A WordSearchResult holds parallel lists of offsets
 * and lengths; SetHighlight stores one and invalidates the layer, and Draw turns each entry longer
 * than one character into a geometry segment. The brush and pen are shared state, set by
 * ApplyCustomizationsToRendering or lazily on the first draw.
 */
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelroFen.EditorExtensions
{
    public class WordHighlightRenderer : IBackgroundRenderer
    {
    #region Default Colors

        /// <summary>
        /// The fill is mostly transparent (alpha 20 of 255) and the border more opaque (150), both
        /// with the same RGB.
        /// </summary>
        public static readonly Color
            DefaultBackground = Color.FromArgb(20, 0, 200, 255),
            DefaultBorder = Color.FromArgb(150, 0, 200, 255);

    #endregion

        public const string BracketHighlight = "Bracket highlight";

        private readonly TextView _textView;

        private Brush _backgroundBrush;
        private Pen _borderPen;

        /// <summary>
        /// The text segments that are rendered
        /// </summary>
        public WordSearchResult Result { get; set; }

        /// <summary>
        /// Creates a new WordHighlightRenderer instance.
        /// </summary>
        public WordHighlightRenderer(TextView textView)
        {
            _textView = textView ?? throw new ArgumentNullException("textView");
            _textView.BackgroundRenderers.Add(this);
        }

        /// <inheritDoc/>
        public KnownLayer Layer => KnownLayer.Caret;

        /// <inheritDoc/>
        public void Draw(TextView textView, DrawingContext drawingContext)
        {
            if (Result == null || Result.WordOffset.Count < 1)
            {
                return;
            }

            var geoBuilder = new BackgroundGeometryBuilder
            {
                CornerRadius = 1d,
                AlignToWholePixels = true
            };

            // Both lists are read by the same index, so WordLength needs at least as many entries
            // as WordOffset. Example: offsets [10, 40] and lengths [3, 1] give one box over
            // offsets 10 to 13; the second entry is skipped.
            for (int i = 0; i < Result.WordOffset.Count; i++)
            {
                if (Result.WordLength.ElementAt(i) > 1) //don't highlight single character words
                {
                    geoBuilder.AddSegment(textView, new TextSegment { StartOffset = Result.WordOffset.ElementAt(i), Length = Result.WordLength.ElementAt(i) });
                    geoBuilder.CloseFigure();
                }
            }

            var geometry = geoBuilder.CreateGeometry();

            // If no colors were ever applied, the defaults are set lazily on the first draw.
            if (_borderPen == null)
            {
                UpdateColors(DefaultBackground, DefaultBorder);
            }

            if (geometry != null)
            {
                drawingContext.DrawGeometry(_backgroundBrush, _borderPen, geometry);
            }
        }

        /// <summary>
        /// Redraws the last <see cref="Result"/>.
        /// </summary>
        public void SetHighlight(WordSearchResult result)
        {
            // Compared by reference, so passing the same object again does not redraw; passing
            // null clears the boxes, since Draw then returns early.
            if (Result != result)
            {
                Result = result;
                _textView.InvalidateLayer(Layer);
            }
        }

        /// <summary>
        /// Updates the colors of the renderer.
        /// </summary>
        private void UpdateColors(Color background, Color foreground)
        {
            _borderPen = new Pen(new SolidColorBrush(foreground), 1);
            _backgroundBrush = new SolidColorBrush(background);
        }

        /// <summary>
        /// Applies the color customizations to the renderer.
        /// </summary>
        public static void ApplyCustomizationsToRendering(WordHighlightRenderer renderer,
            IEnumerable<Color> customizations)
        {
            // Defaults are applied first, so an empty sequence resets the colors; otherwise only
            // the first color is used, for fill and border alike.
            renderer.UpdateColors(DefaultBackground, DefaultBorder);

            foreach (var color in customizations)
            {
                renderer.UpdateColors(color, color);
                return;
            }
        }
    }
}
