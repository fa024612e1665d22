/*
 * Shows the shared settings view model as a window; while active, it scrolls the page list to a
 * chosen subtitle item that belongs to the selected page.
 */
using System;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Models;
using MelroFen.ViewModels.Windows;

namespace MelroFen.Views.Windows;

public class SettingsWindow : AdvancedWindow, IViewFor<SettingsViewModel>
{
    public static SettingsWindow LastInstance = null;

    public SettingsWindow()
    {
        // Each new window overwrites this, so it holds the most recently built one.
        LastInstance = this;
        DataContext = Global.SettingsViewModel;

        InitializeComponent();

        var lb = this.Find<ListBox>("PageItems");

        // The subscription is disposed on deactivation, so scrolling reacts only while the window
        // is active.
        this.WhenActivated(disposableRegistration =>
        {
            Global.SettingsViewModel
                .WhenAnyValue(x => x.SelectedItem)
                .Subscribe(x =>
                {
                    if (x is SettingModelSubTitle settingModel &&
                        Global.SettingsViewModel.SelectedPage.Controls.Contains(settingModel))
                    {
                        // Jumping to the bottom first makes ScrollIntoView scroll upward, bringing
                        // the subtitle to the top edge.
                        lb.Scroll.Offset = new Avalonia.Vector(0, lb.Scroll.Extent.Height);
                        lb.ScrollIntoView(settingModel);
                    }
                })
                .DisposeWith(disposableRegistration);
        });
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    object IViewFor.ViewModel
    {
        get => ViewModel;
        // Values that are not a SettingsViewModel become null through the `as` cast.
        set => ViewModel = value as SettingsViewModel;
    }

    public SettingsViewModel ViewModel { get; set; } = null;
}
