/*
 * Fills the debugger's locals view from a gdb locals result. Each entry's name and value text is
 * parsed into an object value model.
 */
namespace MelroFen.ViewModels.DockViews;

using System.Collections.ObjectModel;
using Debugging;
using global::Dock.Model.ReactiveUI.Controls;
using Models;

public class DebuggerLocalsViewModel : Tool
{
    public ObservableCollection<ObjectValueModel> Children { get; } = new();

    public void Refresh(GdbCommandResult result)
    {
        // The list is cleared first, so a failed command shows no locals.
        Children.Clear();

        if (result.Status == CommandStatus.Done)
        {
            var data = result.GetObject("locals");
            if (data != null)
            {
                for (var i = 0; i < data.Count; i++)
                {
                    var variable = data.GetObject(i);
                    AddVariables(variable);
                }
            }
        }
    }

    private void AddVariables(ResultData? data, string named = "object")
    {
        if (data == null)
        {
            return;
        }

        // A missing name becomes the named argument, which is "object" here. A missing value shows
        // as "-".
        var text = data.GetValue("name") ?? named;
        var value = data.GetValue("value") ?? "-";

        var objVal = ObjectValueModel.ParseValue(text, value);

        Children.Add(objVal);
    }
}
