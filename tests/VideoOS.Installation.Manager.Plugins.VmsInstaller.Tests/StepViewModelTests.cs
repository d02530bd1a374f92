/*
 * Checks two installer wizard view models without WPF. ServerConfigurationViewModel turns the
 * management server address text into ValidatedAddress or an error message.
 * InstallLocationAndLanguageViewModel validates the install path and builds the installer's
 * command-line arguments from the path and the chosen language. Each test sets properties as a
 * bound control would, then reads CanContinue, the error text and the result.
 */
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;
using Xunit;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Tests;

/// <summary>
/// The logic behind the server-configuration and install-location steps. The steps themselves
/// implement the WPF-typed IWizardStep and cannot load here; their Validate / OnLeaving read
/// exactly these view-model members.
/// </summary>
public class StepViewModelTests
{
    /// <summary>
    /// A static constructor runs once before the class is first used. The IsKnownScheme check
    /// matters because UriParser.Register throws when a scheme is already registered.
    /// </summary>
    static StepViewModelTests()
    {
        // WPF registers the pack:// scheme at start-up; the language list builds pack URIs for its flags.
        if (!UriParser.IsKnownScheme("pack"))
            UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
    }

    [Theory]
    [InlineData("server01", "http://server01/")]
    [InlineData(" https://ms.example.com:8443 ", "https://ms.example.com:8443/")]
    [InlineData("127.0.0.1:80", "http://127.0.0.1/")]
    public void ServerAddress_ValidAddressLetsStepContinue(string text, string expected)
    {
        var vm = new ServerConfigurationViewModel { ManagementServerAddress = text };

        Assert.True(vm.CanContinue);
        Assert.Equal(expected, vm.ValidatedAddress!.AbsoluteUri);
        Assert.Null(vm.ManagementServerAddressError);
    }

    /// <summary>
    /// Cases cover no host, a scheme other than http or https, an embedded space, and only spaces.
    /// Each must also discard the address validated just before.
    /// </summary>
    [Theory]
    [InlineData("http://")]
    [InlineData("ftp://server01")]
    [InlineData("two words")]
    [InlineData("   ")]
    public void ServerAddress_InvalidAddressBlocksAndClearsEarlierValidOne(string text)
    {
        var vm = new ServerConfigurationViewModel { ManagementServerAddress = "server01" };
        vm.ManagementServerAddress = text;

        Assert.False(vm.CanContinue);
        Assert.Null(vm.ValidatedAddress);
        Assert.Equal(Resources.ManagementServerAddressInvalid, vm.ManagementServerAddressError);
    }

    /// <summary>
    /// Unlike malformed text, empty text blocks the step but leaves the error flag unset.
    /// </summary>
    [Fact]
    public void ServerAddress_EmptyBlocksWithoutShowingAnError()
    {
        var vm = new ServerConfigurationViewModel { ManagementServerAddress = "server01" };
        vm.ManagementServerAddress = string.Empty;

        Assert.False(vm.CanContinue);
        Assert.False(vm.HasManagementServerAddressError);
    }

    [Fact]
    public void InstallLocation_ChoicesReachTheInstallArguments()
    {
        var vm = new InstallLocationAndLanguageViewModel();
        Assert.True(vm.CanContinue); // the default location is valid as it stands

        vm.InstallLocation = @"D:\Apps\Vms (x64)";
        vm.SelectedLanguage = vm.Languages.Single(l => l.Code == "fr-FR");

        // The path is quoted inside TARGETDIR:[...] with its spaces and parentheses kept, and the
        // language code follows as given.
        Assert.Equal("--parameters=TARGETDIR:[\"D:\\Apps\\Vms (x64)\"] --language=fr-FR", vm.BuildInstallArguments());
    }

    /// <summary>
    /// Cases cover an empty path, a quote, a relative path and square brackets. The relative path
    /// gets the same invalid-characters message, and every case yields empty arguments.
    /// </summary>
    [Theory]
    [InlineData("", "PathCannotBeEmpty")]
    [InlineData(@"C:\a""b", "PathContainsInvalidChars")]
    [InlineData(@"Apps\Vms", "PathContainsInvalidChars")]
    [InlineData(@"C:\Apps\[x]", "PathContainsInvalidChars")]
    public void InstallLocation_UnsafePathBlocksAndGivesNoArguments(string path, string errorKey)
    {
        var vm = new InstallLocationAndLanguageViewModel { InstallLocation = path };

        Assert.False(vm.CanContinue);
        Assert.Equal(Resources.ResourceManager.GetString(errorKey), vm.InstallLocationError);
        Assert.Equal(string.Empty, vm.BuildInstallArguments());
    }
}
