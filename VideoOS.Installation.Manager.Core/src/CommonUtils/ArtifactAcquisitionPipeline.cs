namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// Shared acquisition of a set of artefacts into a cache: discovery (a valid cached copy is kept),
    /// download of every artefact into a staging folder, validation of the staged set, promotion into
    /// place (by <see cref="ArtifactAcquisitionItem.PublicationOrder"/>) and verification of the result.
    /// A failed download or validation is retried up to maxAttempts times.
    /// </summary>
    public sealed class ArtifactAcquisitionPipeline
    {
        private readonly int _maxAttempts;
        private readonly Action<string> _logInfo;
        private readonly Action<string> _logWarning;
        private readonly Action<string, Exception> _logWarningException;
        private readonly Action<string, Exception> _logError;

        public ArtifactAcquisitionPipeline(
            int maxAttempts,
            Action<string> logInfo,
            Action<string> logWarning,
            Action<string, Exception> logWarningException,
            Action<string, Exception> logError)
        {
            _maxAttempts = Math.Max(1, maxAttempts);
            _logInfo = logInfo;
            _logWarning = logWarning;
            _logWarningException = logWarningException;
            _logError = logError;
        }

        /// <param name="primaryPath">The main artefact's final path; the staging folder is made beside it.</param>
        /// <param name="artifacts">The artefacts to fetch, by server file name and final path.</param>
        /// <param name="download">Opens the download stream of one artefact.</param>
        /// <param name="validateStaged">Checks the staged set, given as file name → staged path.</param>
        /// <param name="isCachedValid">Tells whether the artefacts in place are present and valid.</param>
        /// <param name="onStaged">Optional: called with the staged set after it validated.</param>
        /// <param name="onPublished">Optional: called with each final path once promoted.</param>
        public async Task<AcquisitionOutcome> AcquireAsync(
            string primaryPath,
            IReadOnlyList<ArtifactAcquisitionItem> artifacts,
            Func<ArtifactAcquisitionItem, CancellationToken, Task<Stream>> download,
            Func<IReadOnlyDictionary<string, string>, CancellationToken, Task<bool>> validateStaged,
            Func<CancellationToken, Task<bool>> isCachedValid,
            Action<IReadOnlyDictionary<string, string>>? onStaged,
            Action<string>? onPublished,
            CancellationToken cancellationToken)
        {
            if (await isCachedValid(cancellationToken).ConfigureAwait(false))
            {
                _logInfo($"'{primaryPath}' is already cached and valid.");
                return AcquisitionOutcome.CachedHit;
            }

            var outcome = AcquisitionOutcome.DownloadFailed;
            for (int attempt = 1; attempt <= _maxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var targetFolder = Path.GetDirectoryName(Path.GetFullPath(primaryPath))!;
                var stagingFolder = Path.Combine(targetFolder, ".staging-" + Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.CreateDirectory(stagingFolder);
                    var staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        foreach (var item in artifacts)
                        {
                            var stagedPath = Path.Combine(stagingFolder, Path.GetFileName(item.FileName));
                            using (var source = await download(item, cancellationToken).ConfigureAwait(false))
                            using (var target = File.Create(stagedPath))
                            {
                                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
                            }
                            staged[item.FileName] = stagedPath;
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                    {
                        outcome = AcquisitionOutcome.DownloadFailed;
                        _logWarningException($"Download of '{primaryPath}' failed (attempt {attempt} of {_maxAttempts}).", ex);
                        continue;
                    }

                    if (!await validateStaged(staged, cancellationToken).ConfigureAwait(false))
                    {
                        outcome = AcquisitionOutcome.ValidationFailed;
                        _logWarning($"Downloaded files for '{primaryPath}' failed validation (attempt {attempt} of {_maxAttempts}).");
                        continue;
                    }

                    onStaged?.Invoke(staged);
                    foreach (var item in artifacts.OrderBy(a => a.PublicationOrder))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(item.DestinationPath))!);
                        File.Move(staged[item.FileName], item.DestinationPath, overwrite: true);
                        onPublished?.Invoke(item.DestinationPath);
                    }

                    if (!await isCachedValid(cancellationToken).ConfigureAwait(false))
                    {
                        outcome = AcquisitionOutcome.ValidationFailed;
                        _logWarning($"'{primaryPath}' failed verification after it was put in place (attempt {attempt} of {_maxAttempts}).");
                        continue;
                    }

                    _logInfo($"'{primaryPath}' was downloaded and verified.");
                    return AcquisitionOutcome.Published;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logError($"Acquisition of '{primaryPath}' failed.", ex);
                    return AcquisitionOutcome.AcquisitionError;
                }
                finally
                {
                    try
                    {
                        if (Directory.Exists(stagingFolder))
                        {
                            Directory.Delete(stagingFolder, recursive: true);
                        }
                    }
                    catch (IOException)
                    {
                        // A leftover staging folder does no harm; the next attempt uses a new one.
                    }
                }
            }

            _logError($"Acquisition of '{primaryPath}' failed after {_maxAttempts} attempts ({outcome}).", null!);
            return outcome;
        }
    }

    public static class AcquisitionOutcomeExtensions
    {
        /// <summary>
        /// A valid cached copy or a freshly published one counts as success.
        /// </summary>
        public static bool IsSuccess(this AcquisitionOutcome outcome) =>
            outcome is AcquisitionOutcome.CachedHit or AcquisitionOutcome.Published;
    }
}
