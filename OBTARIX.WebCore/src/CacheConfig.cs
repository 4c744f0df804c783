/*
 * Cache settings from the "Cache" section; without UseDistributedCache, the in-memory cache is
 * used.
 */
namespace OBTARIX.WebCore;

[ConfigSectionName( "CacheConfig", true )]
public class CacheConfig
{
    public bool UseDistributedCache { get; set; }

    public string InstanceName { get; set; } = "cache";

    public string ConnectionString { get; set; } = string.Empty;
}
