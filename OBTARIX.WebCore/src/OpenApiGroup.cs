using Microsoft.OpenApi;
using System.Reflection;

namespace OBTARIX.WebCore;

public static class OpenApiGroup
{
    public const string Api = "v1";
    public const string Sys = "sys";
    public const string Debug = "debug";
    public const string Internal = "internal";
    public static bool AddApiGroup(string key, string title)
    {
        return OpenApiInfos.TryAdd(key, new OpenApiInfo() { Version = key, Title = title });
    }

    public static Dictionary<string, OpenApiInfo> OpenApiInfos { get; } = new()
    {
        {"v1" , new OpenApiInfo(){Version = "v1", Title = Assembly.GetEntryAssembly()!.GetName().Name}},
        { "internal" ,new (){Version = "internal", Title = "内部接口"}},
        {"sys"  , new (){Version = "sys", Title = "系统接口"}},
        {"debug", new (){ Version = "debug", Title = "DEBUG接口"}},
    };
}
