using System.IO;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Client.Plugins;

/// <summary>
/// Source roots used to locate wizard plugin assemblies.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="PluginsRoot"/> is the server-side plugin installation root.
/// </para>
/// <para>
/// <see cref="ClientPluginsRoot"/> is the per-user writable cache owned by the client, where plugin files
/// pushed by the server are stored.
/// </para>
/// </remarks>
internal sealed class PluginSourceOptions
{
    /// <summary>
    /// Computed once per process at type initialization, so a later change to the client data path
    /// is not picked up.
    /// </summary>
    private static readonly string DefaultClientPluginsRoot = BuildDefaultClientPluginsRoot();

    /// <summary>
    /// Settable so configuration can override this fixed default.
    /// </summary>
    public string PluginsRoot { get; set; } = "C:\\Packages\\Plugins";

    /// <summary>
    /// Per-user writable cache for wizard plugins pushed by the server over the LAN.
    /// Defaults to a "Plugins" folder beside <see cref="PathHelper.LocalAppDataClient"/>, or inside it
    /// when that path has no parent folder.
    /// </summary>
    public string ClientPluginsRoot { get; set; } = DefaultClientPluginsRoot;

    private static string BuildDefaultClientPluginsRoot()
    {
        var clientDataFolder = PathHelper.LocalAppDataClient;
        // A root path with no parent falls back to itself, placing "Plugins" inside it rather than
        // beside it.
        var parent = Path.GetDirectoryName(clientDataFolder) ?? clientDataFolder;
        return Path.Combine(parent, "Plugins");
    }
}
