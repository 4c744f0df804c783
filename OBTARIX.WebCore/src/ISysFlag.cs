/*
 * Exposes a single settable boolean SysFlag property.
 */
namespace OBTARIX.WebCore;

public interface ISysFlag
{
    bool SysFlag { get; set; }
}
