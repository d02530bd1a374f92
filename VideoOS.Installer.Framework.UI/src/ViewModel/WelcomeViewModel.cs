/*
 * Welcome page that sets the title and subtitle from installer resources, offers a language list
 * that starts with English (US) selected, and supplies the OEM welcome image.
 */
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Oem;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Oem;
using VideoOS.Installer.Framework.UI.Properties;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installer.Framework.UI.ViewModel;

public class WelcomeViewModel : BaseViewModel
{
    private List<LanguageInfo> _languages;
    private LanguageInfo _language;

    public LanguageInfo Language
    {
        get { return _language; }
        set
        {
            // A null selection is ignored, so the previous language stays selected.
            if (value == null)
            {
                return;
            }

            if (_language != value)
            {
                _language = value;
                OnPropertyChanged();
            }
        }
    }

    public List<LanguageInfo> Languages
    {
        get
        {
            // Reads never return null, because a missing list is replaced by an empty one.
            return _languages ??= new List<LanguageInfo>();
        }
        set
        {
            if (_languages != value)
            {
                _languages = value;
                OnPropertyChanged();
            }
        }
    }

    public VideoOSIconBitmapSource LogoImage
    {
        get
        {
            var image = OemResourceExtensions.GetBitmapFromResourceObject(OemResourceManager.GetResource<string>("Welcome_Page", false));
            // Returns null rather than an empty icon when the OEM Welcome_Page resource yields no
            // bitmap. A new icon is built on each read.
            return image == null
                ? null
                : new VideoOSIconBitmapSource()
                {
                    BitmapSource = image
                };
        }
    }

    public WelcomeViewModel()
    {
        ViewTitle = Resources.Welcome;
        ViewSubTitle =
            $"{Resources.WizardGuide} {InstallerResources.BrandName} {InstallerResources.ProductName} {Resources.OnThisCompiter}";
        // The backing fields are set directly, so no PropertyChanged is raised during
        // construction.
        _languages = [new LanguageInfo("en-US", Resources.EnglishUS)];
        _language = _languages.First();
    }
}

public class LanguageInfo : BaseViewModel
{
    /// <summary>
    /// Both values default to empty strings, so the parameterless constructor never leaves them
    /// null.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    public LanguageInfo()
    {

    }
    public LanguageInfo(string code, string name)
    {
        Code = code;
        Name = name;
    }
}
