using Microsoft.Win32;

namespace VideoOS.Installation.Manager.Agent;

/// <summary>
/// Registry roots read by the agent; LocalMachine is the 64-bit view whatever the process bitness.
/// </summary>
internal static class RegistryHelper
{
    public static RegistryKey LocalMachine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
}
