/*
 * Exposes the creating organization's nullable id and its name as settable properties.
 */
namespace OBTARIX.WebCore;

public interface IOrgId
{
	long? CreateOrgId { get; set; }
	string CreateOrgName { get; set; }
}
