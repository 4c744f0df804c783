/*
 * Marks one property with a dictionary type string, kept exactly as given.
 */
using System;

namespace OBTARIX.WebCore;

[AttributeUsage( AttributeTargets.Property, AllowMultiple = false )]
public class DataScopeAttribute : Attribute
{
    public string DictType { get; set; }

    public DataScopeAttribute( string dictType )
    {
        DictType = dictType;
    }
}
