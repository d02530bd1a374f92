/*
 * Holds the management server address typed by the user and keeps a parsed Uri beside it,
 * revalidated on every change. That Uri being non-null is the only condition for continuing, while
 * an empty box blocks continuation without showing an error.
 */
#region

using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;

#endregion

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

public sealed class ServerConfigurationViewModel : VmsViewModelBase
{
    private Uri? _validatedAddress;
    private string _managementServerAddress = string.Empty;

    public ServerConfigurationViewModel() { }

    public string ManagementServerAddress
    {
        get => _managementServerAddress;
        set
        {
            if (_managementServerAddress == value)
                return;
            _managementServerAddress = value;
            // Runs before the notifications so that bindings re-reading the error, CanContinue and
            // ValidatedAddress see the new result.
            RevalidateAddress();
            NotifyPropertyChanged(nameof(ManagementServerAddress));
            NotifyPropertyChanged(nameof(ManagementServerAddressError));
            NotifyPropertyChanged(nameof(HasManagementServerAddressError));
            NotifyPropertyChanged(nameof(CanContinue));
            NotifyPropertyChanged(nameof(ValidatedAddress));
        }
    }

    /// <summary>
    ///     The last successfully validated management server address, or null if the
    ///     current text is empty or invalid.
    /// </summary>
    public Uri? ValidatedAddress => _validatedAddress;

    public string? ManagementServerAddressError
    {
        get
        {
            // An empty box shows no error yet still leaves CanContinue false.
            if (string.IsNullOrEmpty(_managementServerAddress))
                return null; // empty is not reported as an error
            if (_validatedAddress != null)
                return null;
            return Resources.ManagementServerAddressInvalid;
        }
    }

    public bool HasManagementServerAddressError => ManagementServerAddressError != null;

    public bool CanContinue => _validatedAddress != null;

    /// <summary>
    /// The out argument writes the field directly, so every call overwrites the previous result.
    /// </summary>
    private void RevalidateAddress() { ManagementServerAddressValidator.ValidateAddress(_managementServerAddress, out _validatedAddress); }
}
