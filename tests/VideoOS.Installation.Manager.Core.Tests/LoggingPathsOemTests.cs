/*
 * Checks three shared pieces: the file logger provider, the branding values and the path helper
 * built on them, and the Description texts on status enums. Each logger test creates a provider,
 * calls LoadSettings and CreateLogger, writes entries and then reads the dated log file back. The
 * outcome depends on the level, the size setting and the roll setting handed to LoadSettings. The
 * branding and path tests compare static values with the embedded branding. The enum test reads
 * Description attributes by reflection.
 */
using System.ComponentModel;
using System.Reflection;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.Oem;

namespace VideoOS.Installation.Manager.Core.Tests;

public class FileLoggerTests
{
    /// <summary>
    /// Reads today's file for a prefix: the prefix, " - ", the local date as yyyyMMdd, then ".log".
    /// </summary>
    private static string[] Lines(string dir, string pattern) =>
        File.ReadAllLines(Path.Combine(dir, $"{pattern} - {DateTime.Now:yyyyMMdd}.log"));

    [Fact]
    public void Writes_enabled_entries_with_short_category_to_the_daily_file()
    {
        var dir = Fixtures.TempDir();
        using (var provider = new FileLoggerProvider(dir, "Agent", LogLevel.Information))
        {
            provider.LoadSettings(LogLevel.Information, "0", "false");
            var logger = provider.CreateLogger("VideoOS.Installation.Manager.Core.NetworkHelper");
            // Debug is below the Information level loaded on the line above, so this entry must
            // not reach the file.
            logger.LogDebug("hidden");
            logger.LogWarning("visible {n}", 1);
        }

        var lines = Lines(dir, "Agent");
        // The category keeps only its last dot-separated part, and placeholders are filled in, so
        // "{n}" with 1 becomes "visible 1".
        Assert.Contains(lines, l => l.EndsWith("[Warning] [NetworkHelper] visible 1"));
        Assert.DoesNotContain(lines, l => l.Contains("hidden"));
    }

    [Fact]
    public void Overflow_trims_leading_lines_or_rolls_the_file_aside()
    {
        var dir = Fixtures.TempDir();
        using var provider = new FileLoggerProvider(dir, "Server", LogLevel.Information);
        var logger = provider.CreateLogger("Test");
        provider.LoadSettings(LogLevel.Information, "0", "false");
        foreach (var text in new[] { "a", "b", "c" }) logger.LogInformation(text);
        var before = Lines(dir, "Server");

        // With three lines already in the file, setting the second argument to "1" makes the next
        // write drop the oldest line: a, b, c plus d leaves b, c, d.
        provider.LoadSettings(LogLevel.Information, "1", "false");
        logger.LogInformation("d");
        var trimmed = Lines(dir, "Server");
        Assert.Equal(before.Skip(1), trimmed.SkipLast(1));
        Assert.EndsWith("] d", trimmed[^1]);

        // With the third argument "true", the overflow moves the whole file aside instead of
        // trimming it. The reset to "0" and "false" afterwards restores the first settings before
        // the files are read.
        provider.LoadSettings(LogLevel.Information, "1", "true");
        logger.LogInformation("e");
        provider.LoadSettings(LogLevel.Information, "0", "false");
        var currentPath = Path.Combine(dir, $"Server - {DateTime.Now:yyyyMMdd}.log");
        // Single requires exactly one other file in the fresh folder, the rolled one, which still
        // ends with d. The new current file holds a Rolling-Overflow line followed by e.
        var rolled = Directory.GetFiles(dir).Single(f => f != currentPath);
        Assert.EndsWith("] d", File.ReadAllLines(rolled)[^1]);
        var current = Lines(dir, "Server");
        Assert.Contains(current, l => l.Contains("Rolling-Overflow"));
        Assert.EndsWith("] e", current[^1]);
    }
    [Fact]
    public void Failed_writes_are_swallowed_and_reported_at_startup()
    {
        // A plain file stands where the log folder should be, so the provider cannot create its
        // log file under it.
        var notAFolder = Path.Combine(Fixtures.TempDir(), "file");
        File.WriteAllText(notAFolder, "");
        using (var provider = new FileLoggerProvider(notAFolder, "Agent", LogLevel.Information))
            provider.CreateLogger("Test").LogError("lost");

        var logger = new ListLogger();
        BootupDiagnostics.ReportFileLoggingFailures(logger);
        // WriteFailureCount is static and shared by every test in the process, so only a lower
        // bound is checked.
        Assert.True(FileLoggerProvider.WriteFailureCount >= 1);
        Assert.True(logger.Saw("Log file writing failed"));
    }
}

public class PathsAndOemTests
{
    [Fact]
    public void Oem_values_come_from_the_embedded_branding()
    {
        Assert.Equal("Examplesoft", OemManager.CompanyName);
        Assert.Equal("ExampleView", OemManager.BrandName);
        Assert.Equal("Installation Manager", OemManager.ProductName);
        Assert.Contains("Examplesoft", OemManager.Copyright);
        Assert.Equal("210, 60, 40", OemManager.PrimaryColor);
        // Each image must decode to bytes that start with the PNG signature.
        foreach (var image in new[] { OemManager.ProductIconBase64, OemManager.CompanyLogoWithNameBase64 })
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(image)[..4]);
        Assert.Null(OemManager.HelpLink);
        Assert.Equal("EIM Allowed Users", WindowsSecurityHelper.AllowedUsersLocalGroupName);
        Assert.Equal("Examplesoft ExampleView Installation Manager Self-Signed Certificate", CertificateHelper.SelfSignedSubjectName);
    }

    /// <summary>
    /// Takes the first letter of every space-separated word across all names: "Proactive Control"
    /// and "Human Recognition" give P, C, H, R. A hyphen does not split a word, and blank or null
    /// names add nothing, which leaves an empty string.
    /// </summary>
    [Theory]
    [InlineData("PCHR", "Proactive Control", "Human Recognition")]
    [InlineData("H", "Human-Recognition")]
    [InlineData("", " ", null)]
    public void Abbreviation_takes_first_letters_of_space_separated_words(string expected, params string[] names)
        => Assert.Equal(expected, OemManager.GetAbbreviation(names));

    [Fact]
    public void Data_roots_are_branded_per_program()
    {
        // Nested folders, as the installer writes them on every system.
        var brandFolder = Path.Combine("Examplesoft", "ExampleView Installation Manager");
        // Only the ends are compared, because the base folder differs per system; each program
        // gets its own folder under the company and product folders.
        Assert.EndsWith(Path.Combine(brandFolder, "Server"), PathHelper.ProgramDataServer);
        Assert.EndsWith(Path.Combine(brandFolder, "Agent"), PathHelper.ProgramDataAgent);
        Assert.EndsWith(Path.Combine(brandFolder, "Client"), PathHelper.ProgramDataClient);
        Assert.StartsWith(PathHelper.LocalAppData, PathHelper.LocalAppDataClient);
    }

    /// <summary>
    /// A segment passes only when it is one non-blank name: null, a parent reference, either slash
    /// and an embedded NUL character are each refused.
    /// </summary>
    [Theory]
    [InlineData("package.exe", true)]
    [InlineData(null, false)]
    [InlineData(" ", false)]
    [InlineData("..", false)]
    [InlineData("a/b", false)]
    [InlineData("a\\b", false)]
    [InlineData("a\0b", false)]
    public void Path_segment_must_be_one_plain_name(string? segment, bool safe)
        => Assert.Equal(safe, PathHelper.IsSafePathSegment(segment));

    /// <summary>
    /// Reads DescriptionAttribute from the enum field by reflection; an empty description, as for
    /// UpToDate, is a valid expected value.
    /// </summary>
    [Theory]
    [InlineData(typeof(HostStatus), nameof(HostStatus.NotResponding), "Offline")]
    [InlineData(typeof(HostStatus), nameof(HostStatus.PendingReboot), "Pending restart")]
    [InlineData(typeof(HostStatus), nameof(HostStatus.UpToDate), "")]
    [InlineData(typeof(ComponentStatus), nameof(ComponentStatus.Installing), "Installing...")]
    [InlineData(typeof(LoginType), nameof(LoginType.CurrentUser), "Not installed as service")]
    public void Status_descriptions_are_read_from_the_resources(Type enumType, string member, string text)
        => Assert.Equal(text, enumType.GetField(member)!.GetCustomAttribute<DescriptionAttribute>()!.Description);
}
