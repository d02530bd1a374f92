/*
 * Holds the install folder and UI language picked in an installer step, validates the folder, and
 * turns both into a command-line argument string. The folder starts as a Program Files path built
 * from the OEM company name. Each edit re-raises the error, error-flag and CanContinue
 * notifications, all computed through IsValidPath, which BuildInstallArguments also checks before
 * building. The language list is fixed and shared by all instances, with English (United States)
 * selected at start.
 */
#region

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;
using VideoOS.Platform.UI.Controls;

#endregion

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

public sealed class InstallLocationAndLanguageViewModel : VmsViewModelBase
{
    /// <summary>
    /// Static initializers run in textual order, so this must stay above _languages; otherwise it
    /// would still be null when the flag URIs are built, and each Uri would get only a bare
    /// relative file name.
    /// </summary>
    private static readonly string _flagBaseUri =
        "pack://application:,,,/VideoOS.Installation.Manager.Plugins.VmsInstaller;component/Resources/Icons/Flags/";

    /// <summary>
    /// Accepts only a drive letter, colon and backslash followed by ASCII letters, digits, spaces,
    /// underscores, hyphens, dots, parentheses and backslashes; for example C:\Program Files
    /// (x86)\Vms matches, while a UNC path or a non-ASCII folder name does not.
    /// </summary>
    private static readonly Regex _safePathRegex = new(@"^[a-zA-Z]:\\[a-zA-Z0-9 _\-\.\(\)\\]*$", RegexOptions.Compiled);

    private static readonly IReadOnlyList<LanguageItem> _languages =
    [
        new() { Code = "zh-CN", DisplayName = "Chinese (Simplified)", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-CN.png") } },
        new() { Code = "zh-TW", DisplayName = "Chinese (Traditional)", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-TW.png") } },
        new() { Code = "da-DK", DisplayName = "Danish", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-DK.png") } },
        new() { Code = "en-US", DisplayName = "English (United States)", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-US.png") } },
        new() { Code = "fr-FR", DisplayName = "French", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-FR.png") } },
        new() { Code = "it-IT", DisplayName = "Italian", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-IT.png") } },
        new() { Code = "ja-JP", DisplayName = "Japanese", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-JP.png") } },
        new() { Code = "ko-KR", DisplayName = "Korean (South Korea)", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-KR.png") } },
        new() { Code = "pt-BR", DisplayName = "Portuguese (Brazil)", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-PT.png") } },
        new() { Code = "ru-RU", DisplayName = "Russian", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-RU.png") } },
        new() { Code = "es-ES", DisplayName = "Spanish", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-ES.png") } },
        new() { Code = "sv-SE", DisplayName = "Swedish", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-SE.png") } },
        new() { Code = "tr-TR", DisplayName = "Turkish", FlagIcon = new VideoOSIconUriSource { Uri = new Uri(_flagBaseUri + "Flag-TR.png") } },
    ];

    /// <summary>
    /// Computed per instance, so the OEM company name is read again each time this view model is
    /// created.
    /// </summary>
    private string _installLocation = GetDefaultInstallLocation();

    /// <summary>
    /// First throws if no entry has this code, so en-US must stay in the list.
    /// </summary>
    private LanguageItem _selectedLanguage = _languages.First(l => l.Code == "en-US");

    public InstallLocationAndLanguageViewModel() { }

    public IReadOnlyList<LanguageItem> Languages => _languages;

    public string InstallLocation
    {
        get => _installLocation;
        set
        {
            if (_installLocation != value)
            {
                _installLocation = value;
                NotifyPropertyChanged(nameof(InstallLocation));
                NotifyPropertyChanged(nameof(InstallLocationError));
                NotifyPropertyChanged(nameof(HasInstallLocationError));
                NotifyPropertyChanged(nameof(CanContinue));
            }
        }
    }

    public string? InstallLocationError
    {
        get
        {
            // Whitespace-only text is reported as empty rather than as invalid characters, because
            // this check comes first.
            if (string.IsNullOrWhiteSpace(_installLocation))
                return Resources.PathCannotBeEmpty;
            if (!IsValidPath(_installLocation))
                return Resources.PathContainsInvalidChars;
            return null;
        }
    }

    public bool HasInstallLocationError => InstallLocationError != null;

    public LanguageItem SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (_selectedLanguage != value)
            {
                _selectedLanguage = value;
                NotifyPropertyChanged(nameof(SelectedLanguage));
            }
        }
    }

    public bool CanContinue => !HasInstallLocationError;

    /// <summary>
    ///     Builds the install arguments string holding the target directory and the language.
    /// </summary>
    public string BuildInstallArguments()
    {
        if (string.IsNullOrWhiteSpace(_installLocation))
            return string.Empty;
        // Both guards repeat the InstallLocationError checks, so an invalid folder yields an empty
        // string instead of an argument.
        if (!IsValidPath(_installLocation))
            return string.Empty;

        // Doubles a run of trailing backslashes so it cannot escape the closing quote added next;
        // C:\Apps\ becomes C:\Apps\\, giving --parameters=TARGETDIR:["C:\Apps\\"]
        // --language=da-DK.
        string quotedLocation = Regex.Replace(_installLocation, @"(\\+)$", "$1$1");
        string targetDir = $"--parameters=TARGETDIR:[\"{quotedLocation}\"]";
        string language = $"--language={_selectedLanguage.Code}";
        return $"{targetDir} {language}";
    }

    private static bool IsValidPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Characters the platform rejects in a path fail here, before the regex runs.
        if (path.Any(c => Path.GetInvalidPathChars().Contains(c)))
            return false;

        return _safePathRegex.IsMatch(path);
    }

    private static string GetDefaultInstallLocation()
    {
        // The OEM company name wins. If it is not a safe path segment, or
        // reading it fails (OEM registration not yet complete), the default
        // company folder is used.
        string company = "Examplesoft";
        try
        {
            string oemCompany = OemManager.CompanyName;
            // The name is tested untrimmed and trimmed only when stored; a name that passes here
            // but has characters outside _safePathRegex still produces a default that
            // InstallLocationError reports.
            if (!string.IsNullOrWhiteSpace(oemCompany) && IsSafePathSegment(oemCompany))
                company = oemCompany.Trim();
        }
        catch
        {
            // fall through to the default company folder
        }

        return $@"C:\Program Files\{company}";
    }

    private static bool IsSafePathSegment(string segment)
    {
        // Rejects anything with a separator or an invalid file-name char.
        char[] invalid = Path.GetInvalidFileNameChars();
        return
            !segment.Any(c => invalid.Contains(c));
    }
}
