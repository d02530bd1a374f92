using Microsoft.Extensions.Logging.Abstractions;
using VideoOS.Installation.Manager.LocalService.HostedServices;

namespace VideoOS.Installation.Manager.LocalService.Tests;

public class PluginSeedingTests
{
    [Fact]
    public void Seeding_CopiesTheLatestBundledVersion_AndRemovesOlderCachedVersionsOnly()
    {
        var root = Directory.CreateTempSubdirectory("svc-seed-").FullName;
        try
        {
            string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([root, .. parts])).FullName;
            File.WriteAllText(Path.Combine(Dir("bundled", "demo", "1.0.0"), "Demo.dll"), "old");
            File.WriteAllText(Path.Combine(Dir("bundled", "demo", "2.0.0"), "Demo.dll"), "new");
            Dir("bundled", "empty", "1.0.0");
            Dir("cache", "demo", "0.9.0");
            Dir("cache", "demo", "3.0.0");

            var seeded = PluginSeedingService.SeedBundledPlugins(Path.Combine(root, "bundled"), Path.Combine(root, "cache"), NullLogger.Instance);

            Assert.Equal(1, seeded);
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "cache", "demo", "2.0.0", "Demo.dll")));
            Assert.Equal(["2.0.0", "3.0.0"], Directory.GetDirectories(Path.Combine(root, "cache", "demo")).Select(Path.GetFileName).Order());
            Assert.False(Directory.Exists(Path.Combine(root, "cache", "empty")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
