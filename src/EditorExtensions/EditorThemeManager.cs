using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using ReactiveUI;
using MelroFen.Highlighting;

namespace MelroFen.EditorExtensions
{
    /// <summary>
    /// The highlighting themes of each language, read from Assets/syntax beside the program: a
    /// language's themes are the files Assets/syntax/&lt;file&gt;.xshd (Default) and
    /// Assets/syntax/&lt;file&gt;.&lt;Theme&gt;.xshd.
    /// </summary>
    public class EditorThemeManager
    {
        public static EditorThemeManager Instance { get; } = new();

        public static string SyntaxDirectory => Path.Combine(AppContext.BaseDirectory, "Assets", "syntax");

        public Dictionary<string, LanguageThemes> Languages { get; } = new();

        private EditorThemeManager()
        {
            foreach (var (language, file) in new[]
                     {
                         ("VHDP", "vhdp"), ("VHDL", "vhdl"), ("Verilog", "verilog"), ("SystemVerilog", "verilog"),
                         ("C++", "cpp"), ("Arduino", "cpp"), ("Python", "python")
                     })
            {
                var themes = new LanguageThemes(language);
                if (Directory.Exists(SyntaxDirectory))
                    foreach (var path in Directory.GetFiles(SyntaxDirectory, file + ".*xshd"))
                    {
                        var name = Path.GetFileNameWithoutExtension(path);
                        if (name == file) themes.Themes.Insert(0, new SyntaxTheme("Default", path));
                        else if (name.StartsWith(file + ".")) themes.Themes.Add(new SyntaxTheme(name[(file.Length + 1)..], path));
                    }
                if (themes.Themes.Count > 0) themes.SelectedTheme = themes.Themes[0];
                Languages[language] = themes;
            }
        }
    }
}

namespace MelroFen.Highlighting
{
    /// <summary>
    /// The themes of one language and the one editors show.
    /// </summary>
    public class LanguageThemes : ReactiveObject
    {
        private SyntaxTheme _selectedTheme;

        public LanguageThemes(string language)
        {
            Language = language;
        }

        public string Language { get; }
        public List<SyntaxTheme> Themes { get; } = new();

        public SyntaxTheme SelectedTheme
        {
            get => _selectedTheme;
            set => this.RaiseAndSetIfChanged(ref _selectedTheme, value);
        }
    }

    /// <summary>
    /// One .xshd highlighting file; loaded once, on first use.
    /// </summary>
    public class SyntaxTheme
    {
        private IHighlightingDefinition? _definition;

        public SyntaxTheme(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }

        public IHighlightingDefinition Load()
        {
            if (_definition != null) return _definition;
            using var reader = XmlReader.Create(Path);
            return _definition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
        }
    }
}
