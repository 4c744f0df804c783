/*
 * API docs switch from the "Swagger" section; off by default.
 */
namespace OBTARIX.WebCore;

[ConfigSectionName( "SwaggerConfig", true )]
public class SwaggerConfig
{
    public bool Enabled { get; set; }
}
