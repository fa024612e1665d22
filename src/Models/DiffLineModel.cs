using DiffPlex.DiffBuilder.Model;

namespace MelroFen.Models;

/// <summary>
/// One line of a side of a side-by-side diff.
/// </summary>
public class DiffLineModel
{
    public DiffLineModel(int? number, string text, ChangeType type)
    {
        Number = number;
        Text = text;
        Type = type;
    }

    /// <summary>
    /// 1-based line number in its file; null for a filler line opposite an added or removed one.
    /// </summary>
    public int? Number { get; }
    public string Text { get; }
    public ChangeType Type { get; }
}
