/*
 * Turns chunks of serial text into plot series. Received buffers any trailing partial line. It
 * parses each complete line as an optional "name:", a number, an optional unit and an optional "/"
 * time, then appends the point to the first non-dashed PlotterCollection with a matching title,
 * creating one if none matches. Without a "/" time, x comes from wall-clock time since the
 * collection's first receipt or from a running sample counter. Afterwards every display series is
 * rebuilt from its raw points, optionally stacked with dashed separators that are regenerated on
 * each call.
 */
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelroFen.Data;
using MelroFen.Dock;

namespace MelroFen.Converters {
    public class SerialPlotterConverter {
        /// <summary>
        /// Holds the text after the last newline of the previous call, so a line split across two
        /// calls is parsed only once it is complete.
        /// </summary>
        private string _lastText = "";

        /// <summary>
        /// Holds the data collections followed by the dashed separator collections from the last
        /// Received call; separators are told apart only by their Dash line style.
        /// </summary>
        public List<PlotterCollection> ReceivedCollections = new List<PlotterCollection>();

        public void Clear() {
            ReceivedCollections.Clear();
        }

        /// <summary>
        /// checkWhenReceived picks wall-clock x values for lines without "/". When overlap is
        /// false, the series are stacked one above another instead of drawn over each other.
        /// </summary>
        public void Received(string text, bool checkWhenReceived = true, bool overlap = true) {
            text = _lastText + text;

            // Example: with a buffered "te" and the input "mp:1\nx:", text becomes "temp:1\nx:".
            // "x:" is kept for the next call and only "temp:1\n" is parsed. Input with no newline
            // is buffered whole and nothing is parsed.
            int lastValue = text.LastIndexOf('\n');
            if (lastValue + 1 < text.Length) {
                _lastText = text.Substring(lastValue + 1);
                text = text.Substring(0, lastValue + 1);
            } else {
                _lastText = "";
            }

            // Splitting yields empty pieces after the final newline and for blank lines, and those
            // are dropped. A '\r' before the newline stays part of the line.
            foreach (string line in text.Split('\n').Where(x => x.Length > 0).ToList()) {
                // Lines of 255 characters or more are skipped entirely.
                if(line.Length < 255) {
                    string collectionName = "";
                // The name is the trimmed text before the first ':'. Without a colon the name is
                // empty and the value search starts at the line start.
                int index = line.IndexOf(':');
                if (index > -1) {
                    collectionName = line.Substring(0, index).Trim();
                } else {
                    index = 0;
                }
                // Names of 64 characters or more cause the line to be skipped.
                if (collectionName.Length < 64) {
                    //Read number VALUE, can be negative or with fraction
                    int start = index;
                    while (start < line.Length && !IsNumberChar(line[start])) start++;
                    // start now sits on the first digit, '-' or '.' after the colon, and end stops
                    // after that run; for "temp: -3.5 C" the run is "-3.5".
                    int end = start;
                    while (end < line.Length && IsNumberChar(line[end])) end++;

                    // A missing or unparsable run, such as a lone '-', leaves value at 0, because
                    // TryParse sets its out value to 0 on failure.
                    double value = 0;
                    if (end > start) {
                        double.TryParse(line[start..end], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                    }

                    //Read unit UNIT
                    index = line.IndexOf('/', end);
                    // A '/' after the value marks an explicit x value. Without one, index moves to
                    // the line end, so the unit takes the rest of the line.
                    bool hasXUnit = index > -1;
                    if (!hasXUnit) index = line.Length;

                    string unit = "";
                    // The y unit is the trimmed text between the value and the '/' or line end,
                    // e.g. "C" in "temp: 23.5 C/100ms".
                    if (index > end) {
                        unit = line[end..index].Trim();
                    }

                    //Read number TIME
                    double time = 0;
                    string xUnit = "";
                    if (hasXUnit) {
                        // The x value is read like the y value, starting after '/'. Everything
                        // after its digits, untrimmed, becomes the x unit, so "/100ms" gives time
                        // 100 and unit "ms".
                        start = index + 1;
                        while (start < line.Length && !IsNumberChar(line[start])) start++;
                        end = start;
                        while (end < line.Length && IsNumberChar(line[end])) end++;

                        if (end > start) {
                            double.TryParse(line[start..end], NumberStyles.Float, CultureInfo.InvariantCulture, out time);
                        }
                        
                        if(line.Length > end) {
                            xUnit = line[end..line.Length];
                        }
                    }else if (checkWhenReceived) {
                        // In wall-clock mode x starts out in milliseconds. A new collection, or
                        // one with no points, gets x = 0 in "ms".
                        time = 0;
                        xUnit = "ms";

                        // Only the first non-dashed collection with this title is used; the dashed
                        // ones are the separators built at the end of this method.
                        List<PlotterCollection> plotterCollections = ReceivedCollections.Where(x => x.OriginalSeries.Title == collectionName && x.Series.LineStyle != LineStyle.Dash).ToList();
                        if (plotterCollections.Count > 0) {
                            if (plotterCollections[0].OriginalSeries.Points.Count > 0) {
                                // Both values are milliseconds on the DateTime tick scale,
                                // matching how PlotterCollection sets FirstReceived by default.
                                time = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond - plotterCollections[0].FirstReceived;

                                // The unit steps up as the span grows: from 3000 ms it becomes
                                // seconds, above 179 s minutes, and above 179 min hours. Example:
                                // 200000 ms becomes 200 s, then 3.333 min.
                                if (time > 3000 - 1) {
                                    xUnit = "s";
                                    time /= 1000;
                                    if (time > 180 - 1) {
                                        xUnit = "min";
                                        time /= 60;
                                        if (time > 180 - 1) {
                                            xUnit = "h";
                                            time /= 60;
                                        }
                                    }
                                }
                            }

                            // When the unit changes, every stored x of that collection is rescaled
                            // so old and new points share one axis unit; for example, 90 s becomes
                            // 1.5 min.
                            if (plotterCollections[0].XUnit != xUnit) {
                                //Convert...
                                for (int i = 0; i < plotterCollections[0].OriginalSeries.Points.Count; i++) {
                                    plotterCollections[0].OriginalSeries.Points[i] = CorrectUnit(plotterCollections[0].OriginalSeries.Points[i], xUnit, plotterCollections[0].XUnit);
                                }
                                plotterCollections[0].XUnit = xUnit;
                            }
                        }
                    } else {
                        // Counter mode: x is the last stored x plus 1, so points are numbered 0,
                        // 1, 2 and so on with no x unit. A new or empty collection starts at 0.
                        xUnit = "";

                        List<PlotterCollection> plotterCollections = ReceivedCollections.Where(x => x.OriginalSeries.Title == collectionName && x.Series.LineStyle != LineStyle.Dash).ToList();
                        time = 0;
                        if (plotterCollections.Count > 0 && plotterCollections[0].OriginalSeries.Points.Count > 0) {
                            DataPoint lastPoint = plotterCollections[0].OriginalSeries.Points.Last();
                            time = lastPoint.X + 1;
                        }
                    }

                    List<PlotterCollection> collections = ReceivedCollections.Where(x => x.OriginalSeries.Title == collectionName && x.Series.LineStyle != LineStyle.Dash).ToList();
                    // Before the add, the oldest points are dropped until fewer than DeleteAfter
                    // remain. With a positive DeleteAfter, the collection therefore holds at most
                    // DeleteAfter points afterwards.
                    if (collections.Count > 0) {
                            //Remove data if this plot has the amount of data to be deleted after
                            while (collections[0].OriginalSeries.Points.Count >= MainDock.SerialMonitorPlot!.DeleteAfter && collections[0].OriginalSeries.Points.Count > 0) {
                                collections[0].OriginalSeries.Points.RemoveAt(0);
                            }

                        collections[0].AddPoint(time, value);
                    } else {
                        //Create new list
                        Tools.WriteLine(line + ": Name " + collectionName + " Value " + value + " Unit " + unit + " Time " + time + " Time unit " + xUnit, ConsoleColor.White);
                        // A new collection takes the units of its first line and the current time
                        // as FirstReceived.
                        ReceivedCollections.Add(new PlotterCollection(collectionName, xUnit, unit));
                        ReceivedCollections.Last().AddPoint(time, value);
                    }
                }}
            }

            //Calculate max in all plots...
            double max = 0;
            // The y range spans the raw points of every collection. Separators have no raw points,
            // so they do not count. any stays true until the first point seeds min and max, so 0
            // is not forced into the range.
            double min = 0;
            double length = 0;
            bool any = true;
            foreach (PlotterCollection plotterCollection in ReceivedCollections) {
                if (plotterCollection.OriginalSeries.Points.Count > 0) {
                    if (any) {
                        min = plotterCollection.OriginalSeries.Points[0].Y;
                        max = min;
                        any = false;
                    }
                    foreach(DataPoint d in plotterCollection.OriginalSeries.Points) {
                        if(d.Y > max)  max = d.Y;
                        if(d.Y < min)  min = d.Y;
                    }
                }
            }
            // length is the stacking step: the y span plus 10%, or 1 when the span is 0, including
            // when there are no points at all. Example: y from -2 to 8 gives 11.
            length = max - min;
            if (length == 0) {
                length = 1;
            } else {
                length *= 1.1;
            }

            List<PlotterCollection> separators = new List<PlotterCollection>();

            // all is the offset factor of the first entry and drops by 1 per entry, centring the
            // stack on 0. With three entries it runs 1, 0, -1, so the series shift by +length, 0
            // and -length. The count includes the previous call's separators, which sit at the end
            // of the list.
            double all = (ReceivedCollections.Count - 1) / 2.0;
            foreach (PlotterCollection plotterCollection in ReceivedCollections) {
                // Display points are rebuilt from scratch and sorted by x, so explicit '/' x
                // values that arrive out of order still draw left to right.
                plotterCollection.Series.Points.Clear();
                // Shifting happens only when stacking and when the offset is non-zero. The middle
                // series of an odd count is copied unshifted.
                if(all != 0 && !overlap) {
                    foreach(DataPoint x in plotterCollection.OriginalSeries.Points.OrderBy(x => x.X).ToList()) {
                        plotterCollection.Series.Points.Add(new DataPoint(x.X, x.Y + all * length));
                    }
                }else {
                    plotterCollection.Series.Points.AddRange(plotterCollection.OriginalSeries.Points.OrderBy(x => x.X).ToList());
                }

                //Add hor. line...
                if (!overlap && plotterCollection.Series.Points.Count > 0) {
                    // Each non-empty stacked series gets a thin grey dashed line at its own
                    // offset, where its y = 0 lands, spanning its first to last x.
                    separators.Add(new PlotterCollection("", plotterCollection.XUnit, plotterCollection.YUnit));
                    separators.Last().Series.LineStyle = LineStyle.Dash;
                    separators.Last().Series.Color = OxyPlot.OxyColor.FromRgb(96,96,96);
                    separators.Last().Series.StrokeThickness = .5;
                    separators.Last().Series.Points.Add(new DataPoint(plotterCollection.Series.Points.First().X, all * length));
                    separators.Last().Series.Points.Add(new DataPoint(plotterCollection.Series.Points.Last().X, all * length));
                }

                all--;
            }

            // Old separators are removed only after the loop and the new ones are appended, so
            // separators always follow the data collections.
            ReceivedCollections.RemoveAll(x => x.Series.LineStyle == LineStyle.Dash);
            ReceivedCollections.AddRange(separators);
        }

        /// <summary>
        /// Any digit, '-' or '.' counts, so runs such as "1-2" or "1.2.3" are taken whole, fail to
        /// parse, and give 0.
        /// </summary>
        private bool IsNumberChar(char c) {
            return char.IsDigit(c) || c == '-' || c == '.';
        }

        /// <summary>
        /// Rescales only x from oldUnit to unit among ms, s, min and h, and keeps y. Equal units or
        /// an unknown unit return the point unchanged.
        /// </summary>
        private DataPoint CorrectUnit(DataPoint pair, string unit, string oldUnit) {
            double x = pair.X;
            double y = pair.Y;

            if(oldUnit != unit) {
                switch (unit) {
                    case "ms":
                        switch (oldUnit) {
                            case "s":
                                x *= 1000;
                                break;
                            case "min":
                                x *= 1000 * 60;
                                break;
                            case "h":
                                x *= 1000 * 60*60;
                                break;
                        }
                        break;
                    case "s":
                        switch (oldUnit) {
                            case "ms":
                                x /= 1000;
                                break;
                            case "min":
                                x *= 60;
                                break;
                            case "h":
                                x *= 60 * 60;
                                break;
                        }
                        break;
                    case "min":
                        switch (oldUnit) {
                            case "ms":
                                x /= 1000 * 60;
                                break;
                            case "s":
                                x /= 60;
                                break;
                            case "h":
                                x *= 60;
                                break;
                        }
                        break;
                    case "h":
                        switch (oldUnit) {
                            case "ms":
                                // Example: 7200000 ms becomes 2 h.
                                x /= 1000*60*60;
                                break;
                            case "s":
                                x /= 60*60;
                                break;
                            case "min":
                                x /= 60;
                                break;
                        }
                        break;
                }
            }

            return new DataPoint(x, y);
        }
    }
}
