/*
 * Exposes a nullable, settable delete time for an entity.
 */
namespace OBTARIX.WebCore;

public interface ISafeDeleted
{
	DateTime? DeleteTime { get; set; }
}
