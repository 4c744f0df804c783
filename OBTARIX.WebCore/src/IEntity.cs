namespace OBTARIX.WebCore;

/// <summary>
/// Marks an entity class; every public, non-abstract one gets a table.
/// </summary>
public interface IEntity
{
}
