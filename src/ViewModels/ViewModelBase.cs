using Avalonia.Controls;
using ReactiveUI;

namespace MelroFen.ViewModels;

public class ViewModelBase : ReactiveObject
{
    /// <summary>
    /// Bound as a command with the window as parameter.
    /// </summary>
    public virtual void Close(Window window)
    {
        window.Close();
    }
}
