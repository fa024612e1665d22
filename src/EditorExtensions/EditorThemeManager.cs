/*
 * Loads per-language syntax highlighting from .xshd files in Assets/syntax under the program's
 * base directory. The single Instance fills Languages once, mapping each language name to a
 * LanguageThemes whose SelectedTheme is a SyntaxTheme, or null when the file is absent. The XML
 * itself is parsed only when Load is first called.
 */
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
    /// The highlighting of each language, read from Assets/syntax/&lt;file&gt;.xshd beside the program.
    /// </summary>
    public class EditorThemeManager
    {
        public static EditorThemeManager Instance { get; } = new();

        public static string SyntaxDirectory => Path.Combine(AppContext.BaseDirectory, "Assets", "syntax");

        public Dictionary<string, LanguageThemes> Languages { get; } = new();

        private EditorThemeManager()
        {
            // Several languages share one file: SystemVerilog reads verilog.xshd and Arduino reads
            // cpp.xshd.
            foreach (var (language, file) in new[]
                     {
                         ("VHDP", "vhdp"), ("VHDL", "vhdl"), ("Verilog", "verilog"), ("SystemVerilog", "verilog"),
                         ("C++", "cpp"), ("Arduino", "cpp"), ("Python", "python")
                     })
            {
                var path = Path.Combine(SyntaxDirectory, file + ".xshd");
                // A missing file leaves the theme null, so an editor of that language gets no
                // SyntaxTheme to load.
                Languages[language] = new LanguageThemes { SelectedTheme = File.Exists(path) ? new SyntaxTheme(path) : null };
            }
        }
    }
}

namespace MelroFen.Highlighting
{
    /// <summary>
    /// The highlighting theme editors of one language show.
    /// </summary>
    public class LanguageThemes : ReactiveObject
    {
        private SyntaxTheme? _selectedTheme;

        public SyntaxTheme? SelectedTheme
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

        public SyntaxTheme(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public IHighlightingDefinition Load()
        {
            // The definition is cached after the first read; a read that throws leaves it null, so
            // the next call reads the file again.
            if (_definition != null) return _definition;
            using var reader = XmlReader.Create(Path);
            return _definition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
        }
    }
}
