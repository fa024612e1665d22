/*
 * Creates a window bound to a new StringConverterViewModel and gives its two text editors one
 * syntax-highlighting definition, loaded from an XSHD file beside the executable.
 */
using System;
using System.IO;
using System.Numerics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using MelroFen.ViewModels.Windows;
using System.Xml;
using AvaloniaEdit.Highlighting.Xshd;
using AvaloniaEdit.Highlighting;

namespace MelroFen.Views.Windows;

public class StringConverterWindow : AdvancedWindow
{
    private readonly StringConverterViewModel _viewModel;

    public StringConverterWindow()
    {
        // The XAML must be loaded first so that the named editors exist for Find below.
        InitializeComponent();

        _viewModel = new StringConverterViewModel();
        DataContext = _viewModel;

        var textEditor = this.Find<TextEditor>("SourceBox");
        var textEditor1 = this.Find<TextEditor>("ResultBox");
        // If the file is missing, the StreamReader constructor throws and the window is not built.
        using var s = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "Assets/syntax/vhdp.xshd");
        using var reader = new XmlTextReader(s);
        textEditor.SyntaxHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
        // The second editor reuses the definition already loaded, so the file is parsed only once.
        textEditor1.SyntaxHighlighting = textEditor.SyntaxHighlighting;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
