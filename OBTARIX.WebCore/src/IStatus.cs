/*
 * Exposes a single settable boolean Status property.
 */
namespace OBTARIX.WebCore;

public interface IStatus
{
	bool Status { get; set; }
}
