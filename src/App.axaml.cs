using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.ViewModels.Windows;

namespace MelroFen;

public class App : Application
{
    /// <summary>
    /// The main window; the owner of every dialog.
    /// </summary>
    public static Window? MainWindow => (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        ThemeManager.Instance.Initialize();
        if (Global.Options.LoadLibraries) _ = MainDock.Libraries.LoadDefaultLibsAsync();
        Global.Factory = new DockFactory();
        Global.MainWindowViewModel = new MainWindowViewModel
        {
            Factory = Global.Factory,
            Layout = LayoutManager.LoadLayout("Default", false)
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new Views.Windows.MainWindow { DataContext = Global.MainWindowViewModel };
            desktop.ShutdownRequested += (_, _) => SaveState();
            // Exit (the menu) and closing the main window end the program without a shutdown
            // request, so the state is kept on exit too.
            desktop.Exit += (_, _) => SaveState();
            // Open projects and tabs of the last session come back once the window is shown.
            desktop.MainWindow.Opened += async (_, _) => await MainDock.ProjectFiles.LoadLastProjectDataAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Keeps what outlives the session: the settings, the open projects and tabs, the layout.
    /// </summary>
    private static void SaveState()
    {
        try
        {
            Global.SaveSettings();
            MainDock.ProjectFiles.SaveLastProjectData();
            LayoutManager.SaveLayout(Global.MainWindowViewModel.Layout);
        }
        catch (Exception e)
        {
            Tools.WriteLine("Could not save the state: " + e.Message, ConsoleColor.Red);
        }
    }

    public static void Exit()
    {
        (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
