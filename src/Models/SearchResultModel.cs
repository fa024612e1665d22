using MelroFen.Models.ProjectFiles;

namespace MelroFen.Models;

/// <summary>
/// One hit of the Search List: the line it is in, split around the match. Offsets 0/0 stand for
/// the whole line.
/// </summary>
public class SearchResultModel
{
    public ProjectFile File { get; set; }
    public ProjectRoot? Project { get; set; }
    public int Line { get; set; }
    public int StartOffset { get; set; }
    public int EndOffset { get; set; }
    public string DescriptionStart { get; set; } = "";
    public string DescriptionMatch { get; set; } = "";
    public string DescriptionEnd { get; set; } = "";
    public string Description => DescriptionStart + DescriptionMatch + DescriptionEnd;
}
