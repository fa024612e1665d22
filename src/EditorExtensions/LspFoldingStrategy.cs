using System.Linq;
using System.Threading.Tasks;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;
using MelroFen.LanguageService;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.EditorExtensions;

/// <summary>
/// Foldings from the language server's textDocument/foldingRange answer. A range folds from the
/// end of its first line to the end of its last line.
/// </summary>
public class LspFoldingStrategy
{
    private readonly GenericLanguageService _languageService;
    private readonly ProjectFile _file;

    public LspFoldingStrategy(GenericLanguageService languageService, ProjectFile file)
    {
        _languageService = languageService;
        _file = file;
    }

    public async Task UpdateFoldingsAsync(FoldingManager manager, TextDocument document)
    {
        if (!_languageService.IsRunning) return;
        var ranges = await _languageService.FoldingRangesAsync(_file);
        var foldings = ranges
            .Where(x => x.StartLine < x.EndLine && x.EndLine < document.LineCount)
            .Select(x => new NewFolding(document.GetLineByNumber((int)x.StartLine + 1).EndOffset,
                document.GetLineByNumber((int)x.EndLine + 1).EndOffset))
            .OrderBy(x => x.StartOffset)
            .ToList();
        manager.UpdateFoldings(foldings, -1);
    }
}
