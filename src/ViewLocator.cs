using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using MelroFen.Dock;
using MelroFen.Views.DockViews;

namespace MelroFen;

/// <summary>
/// Finds the view of a pane or document: MelroFen.ViewModels.X.NameViewModel is shown by
/// MelroFen.Views.X.NameView; the welcome page by WelcomeView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is WelcomeDocument) return new WelcomeView();
        var name = data!.GetType().FullName!.Replace(".ViewModels.", ".Views.");
        name = name[..^"Model".Length];
        var type = Type.GetType(name);
        return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = "Not found: " + name };
    }

    public bool Match(object? data)
    {
        var type = data?.GetType();
        return data is WelcomeDocument || type?.FullName is { } name && name.StartsWith("MelroFen.ViewModels.") && name.EndsWith("ViewModel");
    }
}
