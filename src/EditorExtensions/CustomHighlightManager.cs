using AvaloniaEdit.Highlighting;

namespace MelroFen.EditorExtensions;

/// <summary>
/// Holds the highlighting definition an editor currently shows, so further rules can be laid over
/// the loaded theme.
/// </summary>
public class CustomHighlightManager
{
    public CustomHighlightManager(IHighlightingDefinition definition)
    {
        Definition = definition;
    }

    public IHighlightingDefinition Definition { get; }
}
