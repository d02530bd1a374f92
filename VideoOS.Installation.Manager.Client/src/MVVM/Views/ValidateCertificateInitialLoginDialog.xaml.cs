/*
 * A certificate dialog owned by the application's main window; Close returns false, and Accept
 * calls AcceptAndContinue when the DataContext is the matching view model, then returns true.
 */
using System.Windows;
using VideoOS.Platform.UI.Controls;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;

namespace VideoOS.Installation.Manager.Client.MVVM.Views;

public partial class ValidateCertificateInitialLoginDialog : VideoOSDialog
{
    public ValidateCertificateInitialLoginDialog()
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
    }

    private void OnCloseButtonClick(object sender, System.EventArgs eventArgs)
    {
        DialogResult = false;
        Close();
    }

    private void OnAcceptButtonClick(object sender, System.EventArgs eventArgs)
    {
        if (DataContext is ValidateCertificateInitialLoginDialogViewModel viewModel)
        {
            viewModel.AcceptAndContinue();
        }
        // The result is true even when the DataContext is not that view model and
        // AcceptAndContinue is skipped.
        DialogResult = true;
        Close();
    }
}
