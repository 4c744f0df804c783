/*
 * Exposes a nullable, settable long tenant id.
 */
namespace OBTARIX.WebCore;

public interface ITenantId
{
	long? TenantId { get; set; }
}
