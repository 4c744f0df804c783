/*
 * Describes a tree node with a long parent id and a settable list of child entities.
 */
namespace OBTARIX.WebCore;

public interface ITree<Entity> where Entity : class, new()
{
	long ParentId { get; set; }
	List<Entity> Children { get; set; }
}
