using System.Collections.Generic;
using System.Linq;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Dock.Model.ReactiveUI.Controls;
using ReactiveUI;
using MelroFen.Models;

namespace MelroFen.ViewModels.DockViews;

/// <summary>
/// A side-by-side diff document of an old and a new text of one file (MainDock.OpenComparisons
/// holds them by the file's full path). Only the changed blocks are shown, each with up to three
/// unchanged lines around it.
/// </summary>
public class ComparisonViewModel : Document
{
    public const int Context = 3;

    private List<DiffSectionViewModel> _diffSections = new();

    public ComparisonViewModel(string fullPath, string title)
    {
        FullPath = fullPath;
        Id = "Compare:" + fullPath;
        Title = title;
    }

    public string FullPath { get; }

    public List<DiffSectionViewModel> DiffSections
    {
        get => _diffSections;
        set => this.RaiseAndSetIfChanged(ref _diffSections, value);
    }

    public void Compare(string oldText, string newText)
    {
        DiffSections = CreateSections(oldText, newText);
    }

    public override bool OnClose()
    {
        MelroFen.Dock.MainDock.OpenComparisons.Remove(FullPath);
        return true;
    }

    public static List<DiffSectionViewModel> CreateSections(string oldText, string newText)
    {
        var diff = SideBySideDiffBuilder.Diff(new Differ(), oldText, newText, false, false);
        var left = diff.OldText.Lines;
        var right = diff.NewText.Lines;
        var sections = new List<DiffSectionViewModel>();
        var changed = Enumerable.Range(0, left.Count).Where(i => left[i].Type != ChangeType.Unchanged || right[i].Type != ChangeType.Unchanged).ToList();
        var k = 0;
        while (k < changed.Count)
        {
            var start = changed[k];
            var end = start;
            // Changes closer than twice the context stay in one block.
            while (k + 1 < changed.Count && changed[k + 1] - end <= 2 * Context) end = changed[++k];
            k++;
            var from = System.Math.Max(0, start - Context);
            var to = System.Math.Min(left.Count - 1, end + Context);
            var section = new DiffSectionViewModel
            {
                LeftDiff = Enumerable.Range(from, to - from + 1).Select(i => ToModel(left[i])).ToList(),
                RightDiff = Enumerable.Range(from, to - from + 1).Select(i => ToModel(right[i])).ToList()
            };
            var l = section.LeftDiff.Where(x => x.Number != null).Select(x => x.Number!.Value).DefaultIfEmpty(0);
            var r = section.RightDiff.Where(x => x.Number != null).Select(x => x.Number!.Value).DefaultIfEmpty(0);
            section.DiffSectionHeader = $"Lines {l.Min()}-{l.Max()} → {r.Min()}-{r.Max()}";
            sections.Add(section);
        }
        return sections;
    }

    private static DiffLineModel ToModel(DiffPiece piece) => new(piece.Position, piece.Text ?? "", piece.Type);
}
