/*
 * Exercises the wizard plug-in cache. ServerPluginSource downloads an assembly and its integrity
 * file into root/pluginId/version under ClientPluginsRoot, PluginCacheUpdater drives it for each
 * product's plug-in, and WizardPluginLoader loads only what passes integrity checking. A fake
 * downloader and an injectable validator let each test decide whether the check passes.
 */
using System.Text;
using VideoOS.Installation.Manager.Client.Plugins;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Client.Tests;

public class PluginTests
{
    /// <summary>
    /// Records each request as pluginId/version/fileName. It serves an empty integrity element for
    /// names ending in .xml and plain unsigned text for any other name.
    /// </summary>
    private sealed class FakeDownloader : IPluginFileDownloader
    {
        public List<string> Requests { get; } = new();
        public Task<Stream> DownloadPluginFileAsync(string pluginId, string fileName, string? version = null, CancellationToken cancellationToken = default)
        {
            Requests.Add($"{pluginId}/{version}/{fileName}");
            return Task.FromResult<Stream>(new MemoryStream(Encoding.UTF8.GetBytes(fileName.EndsWith(".xml") ? "<integrity/>" : "MZ not signed")));
        }
    }

    private static WizardPluginDescriptor Descriptor(string version) =>
        new() { PluginId = "sample", AssemblyFileName = "Sample.Wizard.dll", Version = version };

    /// <summary>
    /// Seeds the cache the way an earlier run leaves it, with the assembly under
    /// root/pluginId/version, and returns that folder.
    /// </summary>
    private static string CachedPlugin(string root, string pluginId, string version)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, pluginId, version)).FullName;
        File.WriteAllText(Path.Combine(folder, "Sample.Wizard.dll"), "old");
        return folder;
    }

    [Fact]
    public async Task CacheUpkeep_RefusesUnsignedDownload_KeepsOldVersion_PrunesOrphans()
    {
        var root = TestSetup.TempDir();
        var oldVersion = CachedPlugin(root, "sample", "1.0");
        CachedPlugin(root, "retired", "1.0");
        Directory.CreateDirectory(Path.Combine(root, "notes"));
        var downloader = new FakeDownloader();
        var logger = new ListLogger();
        // No validateIntegrity delegate is given, so the refusal comes from the source's own check
        // of the downloaded files.
        var source = new ServerPluginSource(downloader, new PluginSourceOptions { ClientPluginsRoot = root, PluginsRoot = TestSetup.TempDir() }, logger, maxAttempts: 2);

        await PluginCacheUpdater.UpdateAsync([new ProductInfoDTO { WizardPlugin = Descriptor("2.0") }], source, root, logger);

        // Two attempts, each fetching the integrity file and the assembly; the integrity check refuses both.
        Assert.Equal(4, downloader.Requests.Count);
        Assert.All(downloader.Requests, r => Assert.StartsWith("sample/2.0/", r));
        Assert.False(File.Exists(Path.Combine(root, "sample", "2.0", "Sample.Wizard.dll")));
        Assert.True(File.Exists(Path.Combine(oldVersion, "Sample.Wizard.dll")));
        // The plug-in that no product names any more is deleted, while the notes folder, which
        // holds no cached plug-in, is kept.
        Assert.False(Directory.Exists(Path.Combine(root, "retired")));
        Assert.True(Directory.Exists(Path.Combine(root, "notes")));
        Assert.True(logger.Saw("Failed to download updated plugin 'sample'"));
    }

    [Fact]
    public async Task ServerSource_PublishesValidatedDownload_AndDropsSupersededVersions()
    {
        var root = TestSetup.TempDir();
        var oldVersion = CachedPlugin(root, "sample", "1.0");
        var checkedPairs = new List<string>();
        // The validator accepts every download and records the file names of the assembly and
        // integrity file it is handed.
        var source = new ServerPluginSource(new FakeDownloader(), new PluginSourceOptions { ClientPluginsRoot = root }, new ListLogger(),
            validateIntegrity: (assembly, integrity, _) => { checkedPairs.Add(Path.GetFileName(assembly) + "|" + Path.GetFileName(integrity)); return true; });

        var path = await source.EnsureAssemblyAsync(Descriptor("2.0"));

        Assert.Equal(Path.Combine(root, "sample", "2.0", "Sample.Wizard.dll"), path);
        Assert.True(File.Exists(path + ".integrity.xml"));
        // For one download the validator runs twice, both times on the assembly and its
        // .integrity.xml sibling.
        Assert.Equal(["Sample.Wizard.dll|Sample.Wizard.dll.integrity.xml", "Sample.Wizard.dll|Sample.Wizard.dll.integrity.xml"], checkedPairs);
        // Publishing 2.0 removes the superseded 1.0 folder.
        Assert.False(Directory.Exists(oldVersion));
        // A valid cached copy is a hit: nothing is downloaded again.
        var downloader = new FakeDownloader();
        var again = new ServerPluginSource(downloader, new PluginSourceOptions { ClientPluginsRoot = root }, new ListLogger(), validateIntegrity: (_, _, _) => true);
        Assert.Equal(path, await again.EnsureAssemblyAsync(Descriptor("2.0")));
        Assert.Empty(downloader.Requests);
    }

    [Fact]
    public void Loader_RefusesAssemblyWithoutValidIntegrityFile()
    {
        var root = TestSetup.TempDir();
        var folder = Directory.CreateDirectory(Path.Combine(root, "sample", "1.0")).FullName;
        // The assembly the test itself references is copied in as the plug-in, so it is a real
        // assembly and only the integrity file beside it can cause the refusal.
        File.Copy(typeof(WizardArgumentsBuilder).Assembly.Location, Path.Combine(folder, "Sample.Wizard.dll"));
        File.WriteAllText(Path.Combine(folder, "Sample.Wizard.dll.integrity.xml"), "<integrity/>");
        var logger = new ListLogger();

        // LocalFolderPluginSource reads from PluginsRoot without downloading; Load returns null
        // and logs instead of throwing.
        var plugin = new WizardPluginLoader(new LocalFolderPluginSource(new PluginSourceOptions { PluginsRoot = root })).Load(Descriptor("1.0"), logger);

        Assert.Null(plugin);
        Assert.True(logger.Saw("failed integrity verification"));
        Assert.True(logger.Saw("Failed to load wizard plugin"));
    }
}
