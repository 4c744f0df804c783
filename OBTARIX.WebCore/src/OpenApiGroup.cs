/*
 * Registry of OpenAPI document groups, keyed by version string. The four built-in groups are v1,
 * sys, debug and internal; v1 is titled with the entry assembly's name. AddApiGroup lets callers
 * register more groups.
 */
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
        // TryAdd returns false for an existing key and keeps that group's original title.
        return OpenApiInfos.TryAdd(key, new OpenApiInfo() { Version = key, Title = title });
    }

    public static Dictionary<string, OpenApiInfo> OpenApiInfos { get; } = new()
    {
        {Api , new OpenApiInfo(){Version = Api, Title = Assembly.GetEntryAssembly()!.GetName().Name}},
        { Internal ,new (){Version = Internal, Title = "内部接口"}},
        {Sys  , new (){Version = Sys, Title = "系统接口"}},
        {Debug, new (){ Version = Debug, Title = "DEBUG接口"}},
    };
}
