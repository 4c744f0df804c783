/*
 * Token settings from the "Jwt" section. The issuer defaults to the entry assembly's name and the
 * audience to "ALL" unless configuration overrides them.
 */
using System.Reflection;

namespace OBTARIX.WebCore;

[ConfigSectionName( "JwtConfig", true )]
public class JwtConfig
{
    /// <summary>
    /// 签名核心
    /// </summary>
    public string AccessSecret { get; set; } = "YOUR_JWT_ACCESS_SECRET";

    /// <summary>
    /// 签发者
    /// </summary>
    public string Issuer { get; set; } = Assembly.GetEntryAssembly().GetName().Name;

    /// <summary>
    /// 收听者
    /// </summary>
    public string Audience { get; set; } = "ALL";
}
