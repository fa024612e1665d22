/*
 * Keeps a singleton list of named themes, each a Styles object whose resources hold eight brushes
 * and a ThemeVariant. Initialize subscribes to the Theme property of the current Global.Options.
 * Each value of that property then goes to SetTheme, which sets the application's requested
 * variant and copies the brushes into Application.Resources.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using ReactiveUI;

namespace MelroFen.Data;

/// <summary>
/// The colour schemes of the program. Applying one sets the Fluent theme variant and copies the
/// theme's brushes over the application's, so every DynamicResource follows.
/// </summary>
public class ThemeManager
{
    public static ThemeManager Instance { get; } = new();

    public ObservableCollection<Theme> Themes { get; } = new();

    public Theme? CurrentTheme { get; private set; }

    private IDisposable? _subscription;

    private ThemeManager()
    {
        // The colours are listed in the same order as the brush keys in Create.
        Themes.Add(Create("Dark", ThemeVariant.Dark, "#1E1E1E", "#E61E1E1E", "#252526", "#2D2D30", "#3F3F46", "#555558", "#707070", "#E0E0E0"));
        Themes.Add(Create("Light", ThemeVariant.Light, "#FFFFFF", "#E6FFFFFF", "#F3F3F3", "#E8E8E8", "#CCCCCC", "#B0B0B0", "#8A8A8A", "#1E1E1E"));
    }

    private Theme Create(string name, ThemeVariant variant, params string[] colors)
    {
        var keys = new[] { "ThemeBackgroundBrush", "ThemeBackgroundBrushOp", "ThemeControlLowBrush", "ThemeControlBackgroundBrush",
            "ThemeBorderLowBrush", "ThemeBorderMidBrush", "ThemeBorderHighBrush", "ThemeForegroundBrush" };
        var style = new Styles();
        // Keys and colours pair by index: fewer colours than keys throws IndexOutOfRangeException,
        // and extra colours are ignored.
        for (var i = 0; i < keys.Length; i++) style.Resources[keys[i]] = new SolidColorBrush(Color.Parse(colors[i]));
        // The variant is stored beside the brushes, and SetTheme tells it apart by its type.
        style.Resources["ThemeVariant"] = variant;
        return new Theme { Name = name, Style = style, Manager = this };
    }

    /// <summary>
    /// Applies Options.Theme now and whenever it changes.
    /// </summary>
    public void Initialize()
    {
        // Disposing the old subscription keeps a repeated call from applying every change twice,
        // and the new one binds to whatever Options object is current.
        _subscription?.Dispose();
        _subscription = Global.Options.WhenAnyValue(x => x.Theme).Subscribe(SetTheme);
    }

    public void SetTheme(string name)
    {
        // An unknown name falls back to the first theme, which is Dark.
        var theme = Themes.FirstOrDefault(x => x.Name == name) ?? Themes[0];
        var app = Application.Current;
        CurrentTheme = theme;
        // Without an Application only CurrentTheme changes; brushes and variant are applied on a
        // later call.
        if (app == null) return;
        foreach (var (key, value) in ((Styles)theme.Style).Resources)
        {
            // The ThemeVariant entry sets the app's variant; every other entry overwrites the
            // app-level resource with the same key.
            if (value is ThemeVariant variant) app.RequestedThemeVariant = variant;
            else app.Resources[key] = value;
        }
    }
}
