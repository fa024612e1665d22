using AvaloniaEdit.Highlighting;

namespace MelroFen.EditorExtensions;

/// <summary>
/// Holds the highlighting definition an editor currently shows.
/// </summary>
public class CustomHighlightManager
{
    public CustomHighlightManager(IHighlightingDefinition definition)
    {
        Definition = definition;
    }

    public IHighlightingDefinition Definition { get; }
}
