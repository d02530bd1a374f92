/*
 * Lets a field's Description come from the Resources string table. The constructor passes the
 * looked-up text to DescriptionAttribute, and a name that is missing from the table becomes the
 * description itself.
 */
using System;
using System.ComponentModel;
using System.Resources;

namespace VideoOS.Installation.Manager.Core;

[AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
public sealed class ResourceDescriptionAttribute : DescriptionAttribute
{
    public ResourceDescriptionAttribute(string resourceName)
        : base(GetResourceValue(resourceName)) { }

    static ResourceDescriptionAttribute()
    {
        // Built once in the static constructor so that every attribute instance shares one
        // ResourceManager.
        _resourceManager = new ResourceManager(typeof(Properties.Resources)); 
    }

    private static string GetResourceValue(string resourceName)
    {
        return _resourceManager.GetString(resourceName) ?? resourceName;
    }

    private static readonly ResourceManager _resourceManager;
}
