/*
 * Pairs a raw series of received points with a display series of the same title, together with the
 * x and y unit labels and the time the first point arrived.
 */
using OxyPlot;
using OxyPlot.Series;
using System;
using MelroFen.Data;
using MelroFen.Dock;

namespace MelroFen.Converters {
    public class PlotterCollection {
        public LineSeries OriginalSeries;
        public LineSeries Series;
        public string XUnit;
        public string YUnit;

        public PlotterCollection(string name = "", string xUnit = "", string yUnit = "", long firstReceived = -1) {
            if(firstReceived == -1) {
                // The default start time is the current UTC time in whole milliseconds on the
                // DateTime tick scale.
                firstReceived = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            }
            FirstReceived = firstReceived;
            Series = new LineSeries {
                Title = name
            };
            OriginalSeries = new LineSeries {
                Title = name
            };
            XUnit = xUnit;
            YUnit = yUnit;
        }

        public long FirstReceived { get; set; }

        /// <summary>
        /// Points go only to OriginalSeries; SerialPlotterConverter rebuilds Series from it.
        /// </summary>
        public void AddPoint(double x, double y) {
            OriginalSeries.Points.Add(new OxyPlot.DataPoint(x, y));
        }
    }
}
