using System;

namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    /// <summary>
    /// Marks a wizard plugin implementation for discovery.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class WizardPluginAttribute : Attribute
    {
    }
}
