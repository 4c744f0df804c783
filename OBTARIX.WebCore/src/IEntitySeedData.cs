/*
 * Declares a source of seed entities of one class type that has a parameterless constructor.
 */
namespace OBTARIX.WebCore;

public interface IEntitySeedData<TEntity> where TEntity : class, new()
{
	IEnumerable<TEntity> HasData();
}
