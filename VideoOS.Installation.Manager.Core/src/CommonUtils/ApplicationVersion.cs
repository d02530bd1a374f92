/*
 * Returns the calling assembly's informational version, else its assembly version, else "unknown".
 */
using System;
using System.Reflection;

namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    public static class ApplicationVersion
    {
        public static string Get()
        {
            // GetCallingAssembly resolves the assembly that invoked Get, not this library.
            var version = Assembly.GetCallingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            return version ?? Assembly.GetCallingAssembly().GetName().Version?.ToString() ?? "unknown";
        }
    }
}
