using System;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Plugins.Sdk;

namespace VideoOS.Installation.Manager.Client.Plugins;

/// <summary>
/// SDK wizard logger that writes to the client's own log, tagging every message with the plugin's
/// product name so stray logs remain attributable.
/// </summary>
internal sealed class ClientWizardLogger : IWizardLogger
{
    private readonly ILogger _logger;
    private readonly string _productName;

    public ClientWizardLogger(ILogger logger, string productName)
    {
        _logger = logger;
        _productName = productName;
    }

    /// <summary>
    /// Product and message go in as structured arguments, not concatenated, so a brace in a plugin
    /// message cannot break the log template.
    /// </summary>
    public void LogInformation(string message)
        => _logger.LogInformation("[Plugin:{Product}] {Message}", _productName, message);

    public void LogWarning(string message)
        => _logger.LogWarning("[Plugin:{Product}] {Message}", _productName, message);

    /// <summary>
    /// The exception is passed first so the logging library records it with its stack trace; null
    /// is allowed and logs the message alone.
    /// </summary>
    public void LogError(string message, Exception? exception = null)
        => _logger.LogError(exception, "[Plugin:{Product}] {Message}", _productName, message);
}
