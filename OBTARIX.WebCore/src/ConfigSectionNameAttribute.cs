/*
 * Attribute that names the configuration section a settings class binds from, optionally stripping
 * the word config from the name.
 */
using System;

namespace OBTARIX.WebCore;

[AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = false )]
public class ConfigSectionNameAttribute : Attribute
{
    public ConfigSectionNameAttribute( string sectionName )
    {
        SectionName = sectionName;
    }

    public ConfigSectionNameAttribute( string sectionName, bool replaceSuffix )
    {
        replaceSuffix.IfElse(
            () =>
            {
                // Removes every "config" in any case, so "CacheConfig" gives "Cache", the section
                // behind the "Cache:ConnectionString" key.
                SectionName = sectionName.Replace( "config", "", StringComparison.OrdinalIgnoreCase );
            },
            () =>
            {
                SectionName = sectionName;
            } );
    }

    public string SectionName { get; private set; }
}
