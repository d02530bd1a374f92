namespace VideoOS.Installation.Manager.Client.Plugins;

/// <summary>
/// Raised when a cached wizard plugin (or one of its native dependencies) fails integrity verification
/// on the client. The wizard refuses to load plugin code that does not match its integrity file.
/// </summary>
internal sealed class PluginIntegrityException : Exception
{
    /// <summary>
    /// Carries only a message; the failing file path is embedded in it by the load context.
    /// </summary>
    public PluginIntegrityException(string message)
        : base(message)
    {
    }
}
