/*
 * Makes sure a wizard plugin assembly and its integrity file are present and verified before the
 * host loads the plugin. ResolveAssemblyPath only looks for an existing file, first under the
 * client root and then under the server root. EnsureAssemblyAsync gives the shared acquisition
 * pipeline two client-cache targets, together with callbacks for download, staged verification and
 * existing-copy verification. If acquisition fails, it falls back to a server-cache copy that
 * passes the same integrity check. After a fresh publish it removes older version folders beside
 * the new one.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Security;

namespace VideoOS.Installation.Manager.Client.Plugins
{
    /// <summary>
    /// Resolves wizard plugin assemblies for the client using a file-first approach.
    /// </summary>
    /// <remarks>
    /// <para><b>File-first order</b>:</para>
    /// <list type="number">
    ///   <item><description><b>Client cache</b> — <c>ClientPluginsRoot</c> (client-local; the one the host actually loads).</description></item>
    ///   <item><description><b>Server cache</b> — <c>PluginsRoot</c>.</description></item>
    /// </list>
    /// <para>If no valid file exists in the client cache, the artefact is downloaded via <see cref="IPluginFileDownloader"/> into the client cache.</para>
    /// </remarks>
    internal sealed class ServerPluginSource : IPluginSource
    {
        /// <summary>
        /// Fetches individual plugin files by plugin folder name, file name and version; used only
        /// inside the pipeline's download callback.
        /// </summary>
        private readonly IPluginFileDownloader _downloader;
        private readonly PluginSourceOptions _options;
        private readonly ILogger _logger;
        private readonly ArtifactAcquisitionPipeline _acquisitionPipeline;
        /// <summary>
        /// Takes the assembly path, the integrity file path and a logger. It is injectable so tests
        /// can replace the real file-based validation.
        /// </summary>
        private readonly Func<string, string, ILogger, bool> _validateIntegrity;

        public ServerPluginSource(
            IPluginFileDownloader downloader,
            PluginSourceOptions options,
            ILogger logger,
            int maxAttempts = 3,
            Func<string, string, ILogger, bool> validateIntegrity = null)
        {
            _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The same validator is used for staged files, for the existing client copy and for
            // the server-cache fallback, so all three paths apply one rule.
            _validateIntegrity = validateIntegrity ?? IntegrityHelper.ValidateIntegrityFromFiles;
            // maxAttempts (3 by default) goes straight to the pipeline. The four callbacks send
            // pipeline messages to this logger at information, warning, warning-with-exception and
            // error level.
            _acquisitionPipeline = new ArtifactAcquisitionPipeline(
                maxAttempts,
                message => _logger.LogInformation("{message}", message),
                message => _logger.LogWarning("{message}", message),
                (message, exception) => _logger.LogWarning(exception, "{message}", message),
                (message, exception) => _logger.LogError(exception, "{message}", message));
        }

        // ------------------------------------------------------------------ ResolveAssemblyPath

        /// <inheritdoc />
        /// <summary>
        /// File-first resolution: client cache → server cache.
        /// The first path that exists on disk wins.
        /// </summary>
        public string ResolveAssemblyPath(WizardPluginDescriptor descriptor)
        {
            // Returns a path without downloading anything and without running the integrity
            // validator.
            return PluginPathResolver.ResolveExistingAssemblyPath(
                descriptor,
                _options.ClientPluginsRoot,
                _options.PluginsRoot);
        }

        // ------------------------------------------------------------------ EnsureAssemblyAsync

        /// <inheritdoc />
        /// <summary>
        /// Acquires the assembly and its integrity file into the client cache, falling back to a
        /// verified server-cache copy. Returns the assembly path, or null if none is available.
        /// </summary>
        public async Task<string> EnsureAssemblyAsync(
            WizardPluginDescriptor descriptor,
            CancellationToken cancellationToken = default)
        {
            // Phase 0 — build the client-cache path as the download target / primary integrity check.
            var clientPath = PluginPathResolver.ResolveAssemblyPath(descriptor, _options.ClientPluginsRoot);
            // Stops before any network or disk work when no client path can be built. The caller
            // then gets null, the same result as a failed acquisition.
            if (string.IsNullOrEmpty(clientPath))
            {
                _logger.LogError(
                    "Cannot resolve a safe local path for wizard plugin '{pluginId}'.",
                    descriptor.PluginId);
                return null;
            }

            // The folder name, not descriptor.PluginId, is what the downloader receives as the
            // plugin identifier.
            var pluginId = PluginPathResolver.GetFolderName(descriptor);
            var assemblyFileName = descriptor.AssemblyFileName;
            var version = descriptor.Version;
            // The integrity file name is the full assembly file name plus a suffix, so Foo.dll
            // becomes Foo.dll.integrity.xml.
            var integrityFileName = assemblyFileName + ".integrity.xml";
            var integrityPath = IntegrityHelper.GetIntegrityFilePath(clientPath);

            // Each item pairs the name the downloader is asked for with the final client-cache
            // path it should end up at.
            var artifacts = new[]
            {
                new ArtifactAcquisitionItem(integrityFileName, integrityPath),
                new ArtifactAcquisitionItem(assemblyFileName, clientPath),
            };

            // Every log entry written inside this block carries pluginId, assembly and version,
            // including those raised through the pipeline callbacks.
            using (_logger.BeginScope(new System.Collections.Generic.Dictionary<string, object>
            {
                ["pluginId"] = pluginId,
                ["assembly"] = assemblyFileName,
                ["version"] = version,
            }))
            {
            // Phase 1 — shared acquisition pipeline: discovery → download (stage) → promote → verify.
                var acquisition = await _acquisitionPipeline.AcquireAsync(
                    clientPath,
                    artifacts,
                    (item, token) => _downloader.DownloadPluginFileAsync(
                        pluginId,
                        item.FileName,
                        version,
                        token),
                    (staged, _) => Task.FromResult(_validateIntegrity(
                        staged[assemblyFileName],
                        staged[integrityFileName],
                        _logger)),
                    _ => Task.FromResult(
                        File.Exists(clientPath)
                        && File.Exists(integrityPath)
                        && _validateIntegrity(clientPath, integrityPath, _logger)),
                    null,
                    null,
                    cancellationToken)
                    .ConfigureAwait(false);
                // Any unsuccessful outcome is logged with its value, and the server cache is then
                // tried.
                if (!acquisition.IsSuccess())
                {
                    _logger.LogWarning(
                        "Client-cache acquisition for plugin '{pluginId}' v{version} did not succeed (outcome: {outcome}). " +
                        "Attempting server-cache fallback.",
                        pluginId,
                        version,
                        acquisition);

                    // If the artefact already exists in the server cache with valid integrity,
                    // hand that path to the host.
                    var serverPath = PluginPathResolver.ResolveAssemblyPath(
                        descriptor, _options.PluginsRoot);
                    // A server copy is used only when both the assembly and its integrity file
                    // exist and the validator accepts them. Otherwise null tells the caller that
                    // no plugin is available.
                    if (!string.IsNullOrEmpty(serverPath) && File.Exists(serverPath))
                    {
                        var serverIntegrity = IntegrityHelper.GetIntegrityFilePath(serverPath);
                        if (File.Exists(serverIntegrity) && _validateIntegrity(serverPath, serverIntegrity, _logger))
                        {
                            _logger.LogInformation(
                                "Client cache acquisition failed for plugin '{pluginId}' v{version}; using server cache copy at '{path}'.",
                                pluginId,
                                version,
                                serverPath);
                            return serverPath;
                        }
                    }

                    return null;
                }

                // Cleanup runs only when this call published new files and a version is known. If
                // an already valid client copy was reused, older versions are left alone.
                if (acquisition == AcquisitionOutcome.Published && !string.IsNullOrWhiteSpace(version))
                {
                    CleanupSupersededPluginVersions(clientPath, version, _logger);
                }

                return clientPath;
            }
        }

        /// <summary>
        /// Expects the layout root/pluginFolder/version/assembly. For root\Foo\1.2.0\Foo.dll the
        /// version folder is root\Foo\1.2.0, and the helper is given root\Foo together with the
        /// current version.
        /// </summary>
        internal static void CleanupSupersededPluginVersions(
            string assemblyPath,
            string currentVersion,
            ILogger logger)
        {
            var versionDir = Path.GetDirectoryName(assemblyPath);
            // A path with no parent folder, or one whose parent has no parent, ends cleanup
            // silently instead of touching an unexpected directory.
            if (string.IsNullOrEmpty(versionDir))
            {
                return;
            }

            var pluginIdDir = Path.GetDirectoryName(versionDir);
            if (string.IsNullOrEmpty(pluginIdDir))
            {
                return;
            }

            PluginVersionCleanupHelper.CleanupSupersededVersions(
                pluginIdDir,
                currentVersion,
                message => logger.LogInformation("{message}", message),
                message => logger.LogWarning("{message}", message));
        }
    }
}
