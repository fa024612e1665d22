/*
 * Shows the debugger's call stack as a list of frames filled from a gdb stack result. Picking a
 * frame opens its source file at that frame's line, and the selection is then cleared.
 */
namespace MelroFen.ViewModels.DockViews;

using System.Collections.ObjectModel;
using Data;
using Debugging;
using global::Dock.Model.ReactiveUI.Controls;
using Models;
using ReactiveUI;

public class DebuggerCallStackViewModel : Tool
{
    /// <summary>
    /// Only holds a value for the moment between a pick and the reset that follows it.
    /// </summary>
    private StackFrameModel? _selectedItem;

    public ObservableCollection<StackFrameModel> Children { get; } = new();

    public StackFrameModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedItem, value);
            if (value != null)
            {
                global::MelroFen.Dock.MainDock.ProjectFiles.OpenFromPathAsync(value.FullName, value.Line - 1);
                // Clearing the selection at once makes the next pick of the same frame a change
                // again, so it opens the file again. The nested set sees null and stops there.
                SelectedItem = null;
            }
        }
    }

    public void Refresh(GdbCommandResult result)
    {
        // The list is emptied first, so a result that is not Done leaves the view empty.
        Children.Clear();

        if (result.Status == CommandStatus.Done)
        {
            var data = result.GetObject("stack");
            if (data != null)
            {
                for (var i = 0; i < data.Count; i++)
                {
                    var stackFrame = data.GetObject(i);
                    AddVariables(stackFrame);
                }
            }
        }
    }

    /// <summary>
    /// Reads the "frame" object of one stack entry and adds it as a frame model. Null entries are
    /// skipped.
    /// </summary>
    private void AddVariables(ResultData? data)
    {
        if (data == null)
        {
            return;
        }

        var frame = data.GetObject("frame");

        var level = frame.GetInt("level");
        var fname = frame.GetValue("fullname");
        var file = frame.GetValue("file");
        var addr = frame.GetValue("addr");
        var func = frame.GetValue("func");
        var line = frame.GetInt("line");

        var stackframe = new StackFrameModel(level, fname, addr, func, line, file);

        Children.Add(stackframe);
    }
}
