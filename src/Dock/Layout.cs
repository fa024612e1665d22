/*
 * Builds, loads, switches and saves the docking layouts of the main window. Two builders assemble
 * fixed trees of tool docks, proportional docks and splitters around the shared
 * MainDock.DocumentDock and tool panes: one for debugging, with an Arduino variant, and one
 * general arrangement. LayoutManager.LoadLayout tries its in-memory store, then a JSON file under
 * Global.AppdataDirectory, then one of those builders. It then clears floating windows, stamps the
 * name as the root Id and hands the tree to Global.Factory.InitLayout. ApplyLayout saves the
 * current layout under its own Id before swapping, so each named layout is written to the file it
 * is later read from.
 */
using Dock.Model.Controls;
using Dock.Model.ReactiveUI.Controls;
using Avalonia.Styling;
using Dock.Model.Core;
using Dock.Serializer;
using MelroFen.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace MelroFen.Dock
{
    public class DebuggingLayout
    {
        /// <summary>
        /// Returns a new root whose only child stacks a top row (proportion 0.65) over a bottom
        /// row; the arduino flag changes only the second bottom pane. The tool panes and the
        /// document dock come from MainDock, so the same instances are placed into every tree both
        /// builders return.
        /// </summary>
        public static IRootDock GetDefaultLayout(bool arduino = false)
        {
            // Resets the proportion of the shared document dock, which may still carry a size from
            // a previous layout, so this tree does not inherit it.
            MainDock.DocumentDock.Proportion = double.NaN;

            // Project files, libraries and source control tabs, with project files open; through
            // rightColumnTop this becomes the leftmost column of the top row.
            var rightColumn = new ToolDock()
            {
                Id = "RightPaneTop",
                Title = "RightPaneTop",
                Proportion = double.NaN,
                ActiveDockable = MainDock.ProjectFiles,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    MainDock.ProjectFiles, MainDock.Libraries, MainDock.SourceControl 
                ),
            };
            
            var leftColumnTop = new ToolDock()
            {
                Id = "LeftPaneTop",
                Title = "LeftPaneTop",
                Proportion = double.NaN,
                ActiveDockable = MainDock.DebuggerLocals,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    MainDock.DebuggerLocals
                )
            };

            var leftColumnBottom = new ToolDock()
            {
                Id = "LeftPaneBottom",
                Title = "LeftPaneBottom",
                Proportion = double.NaN,
                ActiveDockable = MainDock.DebuggerCallStack,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    MainDock.DebuggerCallStack
                )
            };

            // Fixed at 0.2 of the top row's width; as the first entry of topRow it sits at the
            // left edge.
            var rightColumnTop = new ProportionalDock()
            {
                Id = "RightPane",
                Title = "RightPane",
                Proportion = 0.2,
                Orientation = global::Dock.Model.Core.Orientation.Vertical,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    rightColumn
                )
            };

            // Stacks the locals pane over the call stack pane with a splitter between them, also
            // at 0.2 of the top row; as the last entry of topRow it forms the right edge.
            var rightColumnBottom = new ProportionalDock()
            {
                Id = "LeftPane",
                Title = "LeftPane",
                Proportion = 0.2,
                Orientation = global::Dock.Model.Core.Orientation.Vertical,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    leftColumnTop, 
                    new ProportionalDockSplitter()
                    {
                        Id = "LeftPaneSplitter",
                        Title = "LeftPaneSplitter",
                    }, 
                    leftColumnBottom
                )
            };

            //Bottom Row
            var bottomRowFirst = new ToolDock()
            {
                Id = "BottomPaneOne",
                Title = "BottomPaneOne",
                Proportion = double.NaN,
                ActiveDockable = MainDock.Debugger,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    MainDock.Output, MainDock.ErrorList, MainDock.Debugger
                )
            };
            
            var bottomRowSecond = new ToolDock()
            {
                Id = "BottomPaneTwo",
                Title = "BottomPaneTwo",
                Proportion = double.NaN,
                ActiveDockable = MainDock.NiosJtagMonitor,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    MainDock.NiosJtagMonitor, MainDock.SerialMonitor
                )
            };

            // The Arduino variant replaces the second bottom pane with one holding only the serial
            // monitor, dropping the Nios JTAG monitor; the Id stays BottomPaneTwo in both
            // variants.
            if (arduino)
            {
                bottomRowSecond = new ToolDock()
                {
                    Id = "BottomPaneTwo",
                    Title = "BottomPaneTwo",
                    Proportion = double.NaN,
                    ActiveDockable = MainDock.SerialMonitor,
                    VisibleDockables = Global.Factory.CreateList<IDockable>(
                        MainDock.SerialMonitor
                    )
                };
            }

            // Puts the two bottom tool docks side by side with a splitter; its proportion stays
            // NaN while the top row takes 0.65.
            var bottomRow = new ProportionalDock()
            {
                Id = "BottomRow",
                Title = "BottomRow",
                Proportion = double.NaN,
                Orientation = global::Dock.Model.Core.Orientation.Horizontal,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    bottomRowFirst,
                    new ProportionalDockSplitter()
                    {
                        Id = "BottomSplitter",
                        Title = "BottomSplitter",
                    },
                    bottomRowSecond
                )
            };
            //-----------------x

            var topRow = new ProportionalDock()
            {
                Id = "TopRow",
                Title = "TopRow",
                Proportion = 0.65,
                Orientation = global::Dock.Model.Core.Orientation.Horizontal,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    rightColumnTop,
                    new ProportionalDockSplitter()
                    {
                        Id = "LeftSplitter",
                        Title = "LeftSplitter",
                    }, 
                    MainDock.DocumentDock,
                    new ProportionalDockSplitter() { Id = "RightSplitter", Title = "RightSplitter" }, 
                    rightColumnBottom
                )
            };

            var mainLayout = new ProportionalDock()
            {
                Id = "MainLayout",
                Title = "MainLayout",
                Proportion = double.NaN,
                Orientation = global::Dock.Model.Core.Orientation.Vertical,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    topRow,
                    new ProportionalDockSplitter() { Id = "RowSplitterOne", Title = "RowSplitterOne" },
                    bottomRow
                )
            };

            var root = Global.Factory.CreateRootDock();

            root.Id = "Root";
            root.Title = "Root";
            // Keeps the root from being collapsed when its children empty out.
            root.IsCollapsable = false;
            root.VisibleDockables = Global.Factory.CreateList<IDockable>(mainLayout);
            root.ActiveDockable = mainLayout;
            root.DefaultDockable = mainLayout;

            return root;
        }
    }

    public class DefaultLayout
    {
        /// <summary>
        /// Returns a root split horizontally: the project tools column at 0.25 of the width on the
        /// left, and on the right the shared document dock above a bottom row at 0.3 of the height
        /// holding output, error list and serial monitor, with the error list open.
        /// </summary>
        public static IRootDock GetDefaultLayout()
        {
            MainDock.DocumentDock.Proportion = double.NaN;

            var leftColumn = new ToolDock()
            {
                Id = "LeftPaneTop",
                Title = "LeftPaneTop",
                Proportion = double.NaN,
                ActiveDockable = MainDock.ProjectFiles,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    MainDock.ProjectFiles, MainDock.Libraries, MainDock.SourceControl
                ),
            };

            var rightColumn = new ProportionalDock()
            {
                Id = "LeftPane",
                Title = "LeftPane",
                Proportion = 0.25,
                Orientation = global::Dock.Model.Core.Orientation.Vertical,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    leftColumn
                )
            };

            //Bottom Row
            var bottomRowFirst = new ToolDock()
            {
                Id = "BottomPaneOne",
                Title = "BottomPaneOne",
                Proportion = double.NaN,
                ActiveDockable = MainDock.ErrorList,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    MainDock.Output, MainDock.ErrorList, MainDock.SerialMonitor
                )
            };

            var bottomRow = new ProportionalDock()
            {
                Id = "BottomRow",
                Title = "BottomRow",
                Proportion = 0.3,
                Orientation = global::Dock.Model.Core.Orientation.Horizontal,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    bottomRowFirst
                )
            };
            //-----------------x

            var topRow = new ProportionalDock()
            {
                Id = "TopRow",
                Title = "TopRow",
                Proportion = double.NaN,
                Orientation = global::Dock.Model.Core.Orientation.Vertical,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    MainDock.DocumentDock,
                    new ProportionalDockSplitter() { Id = "RightSplitter", Title = "RightSplitter" }, 
                    bottomRow
                )
            };

            var mainLayout = new ProportionalDock()
            {
                Id = "MainLayout",
                Title = "MainLayout",
                Proportion = double.NaN,
                Orientation = global::Dock.Model.Core.Orientation.Horizontal,
                VisibleDockables = Global.Factory.CreateList<IDockable>(
                    rightColumn,
                    new ProportionalDockSplitter() { Id = "RowSplitterOne", Title = "RowSplitterOne" },
                    topRow
                )
            };

            var root = Global.Factory.CreateRootDock();

            root.Id = "Root";
            root.Title = "Root";
            root.IsCollapsable = false;
            root.VisibleDockables = Global.Factory.CreateList<IDockable>(mainLayout);
            root.ActiveDockable = mainLayout;
            root.DefaultDockable = mainLayout;

            return root;
        }
    }

    public class LayoutManager
    {
        private static Dictionary<string, IRootDock> LayoutStore { get; } = new Dictionary<string, global::Dock.Model.Controls.IRootDock>(); 
        /// <summary>
        /// Resolves a layout in three steps, each run only if the earlier ones produced nothing:
        /// the store entry for name, then name.json in the app data folder, then a built default.
        /// With reset set, the first two are skipped, so a default is always built. Example:
        /// "DebuggingArduino" with no store entry and no file builds the debugging tree with the
        /// serial-monitor-only bottom pane and passes isNew as true.
        /// </summary>
        public static IRootDock LoadLayout(string name, bool clean, bool reset = false)
        {
            IRootDock layout = null;
            // isNew stays false only for a store hit; a layout read from file is also reported as
            // new to InitLayout.
            bool isNew = false;
            MainDock.DocumentDock.Proportion = double.NaN;

            if (!reset && LayoutStore.ContainsKey(name))
            {
                layout = LayoutStore[name];
            }

            if (!reset && layout == null)
            {
                isNew = true;

                // Any failure opening or deserializing the file is caught and logged, leaving
                // layout null so the default builder below runs; a missing file also leaves it
                // null, without logging.
                try
                {
                    string fileName = Path.Combine(Global.AppdataDirectory, name + ".json");
                    // ObservableCollection<> is the collection type the serializer uses for the
                    // lists it reads; SaveLayout builds its serializer the same way.
                    var serializer = new DockSerializer(typeof(ObservableCollection<>));

                    if (System.IO.File.Exists(fileName))
                    {
                        using var stream = System.IO.File.OpenRead(fileName);
                        layout = serializer.Load<RootDock>(stream);
                    }
                }
                catch
                {
                    Tools.WriteLine("Could not load layout from file! Loading default layout...", ConsoleColor.Red);
                }
            }

            if (layout == null)
            {
                isNew = true;

                // Only the exact names Debugging and DebuggingArduino select the debugging
                // builder; every other name gets the general layout.
                if(name == "Debugging")
                {
                    layout = DebuggingLayout.GetDefaultLayout();
                }
                else if(name == "DebuggingArduino")
                {
                    layout = DebuggingLayout.GetDefaultLayout(true);
                }
                else
                {
                    layout = DefaultLayout.GetDefaultLayout();
                }
            }

            // Windows carried over from the store or a file are dropped, and the Id is forced to
            // name, which is also the file name SaveLayout writes to.
            layout.Windows?.Clear();
            layout.Id = name;
            // Runs on every path, whether the tree came from the store, a file or a builder, with
            // isNew and clean passed through.
            Global.Factory.InitLayout(layout, isNew, clean);

            return layout;
        }

        /// <summary>
        /// Saves the shown layout under its own Id before loading the requested one without a clean
        /// init, so its last state is on disk for a later LoadLayout of that name.
        /// </summary>
        public static void ApplyLayout(string name)
        {
            Tools.WriteLine("Apply Layout: " + name, ConsoleColor.Green);

            if(Global.MainWindowViewModel != null)
            {
                SaveLayout(Global.MainWindowViewModel.Layout);
            }

            var layout = LoadLayout(name, false);
            Global.MainWindowViewModel.Layout = layout;
        }

        public static void ApplyCleanLayout(string name)
        {
            // This forces a rebuilt default, re-adds the welcome page and the open files to the
            // shared document dock and clears the terminals. Open windows are closed before the
            // new layout is swapped in.
            var layout = LoadLayout(name, true, true);
            // These adds run after LoadLayout, so the welcome page and then each open document go
            // into the document dock of the freshly built tree, welcome page first.
            MainDock.DocumentDock.VisibleDockables.Add(MainDock.Welcome);
            foreach (var tab in MainDock.OpenDocuments.Values) MainDock.DocumentDock.VisibleDockables.Add(tab);
            MainDock.Terminals.Clear();

            if (Global.MainWindowViewModel != null)
            {
                Global.MainWindowViewModel.Layout.ExitWindows.Execute(null);
                Global.MainWindowViewModel.Layout = layout;
            }
        }

        /// <summary>
        /// Writes to &lt;Id&gt;.json in the app data folder, replacing any existing file; the
        /// stream is disposed when the method ends.
        /// </summary>
        public static void SaveLayout(IRootDock layout)
        {
            var serializer = new DockSerializer(typeof(ObservableCollection<>));
            using var stream = System.IO.File.Create(Path.Combine(Global.AppdataDirectory, layout.Id + ".json"));
            serializer.Save(stream, layout);
        }
    }
}
