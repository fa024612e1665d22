using MelroFen.Models.CruviExtensions;

namespace MelroFen;

/// <summary>
/// An extension board on a CRUVI connector. Its view model is bound to the connector by
/// Initialize; its view carries the interface only as a marker (a drag starts inside it).
/// </summary>
public interface ICruviExtension
{
    void Initialize(CruviModelBase parent)
    {
    }
}
