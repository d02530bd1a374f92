using System;
using System.Linq;
using System.Windows;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.Views
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog
    {
        /// <summary>
        /// Set once in the constructor; OnClosed unsubscribes from it.
        /// </summary>
        private SettingsViewModel ViewModel { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsDialog"/> class.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <param name="viewModel">The settings view model.</param>
        public SettingsDialog(Window owner, SettingsViewModel viewModel)
        {
            InitializeComponent();

            Owner = owner;
            // The same instance serves as the binding source and the source of change events.
            DataContext = ViewModel = viewModel;

            ViewModel.SettingChangedEvent += OnSettingChanged;

            // The button state is set once at startup and then follows each SettingChangedEvent.
            EnableSaveButton(ViewModel.IsSettingsChanged);
        }

        /// <summary>
        /// Called when any setting value changes.
        /// </summary>
        private void OnSettingChanged(object sender, bool value)
        {
            EnableSaveButton(value);
        }

        /// <summary>
        /// Enables the save button.
        /// </summary>
        /// <param name="isEnabled">Whether it should be enabled.</param>
        private void EnableSaveButton(bool isEnabled)
        {
            // The first primary action button is taken as the save button; if none exists, nothing
            // is toggled.
            var saveButton = DialogActions.OfType<VideoOSDialogActionButtonPrimary>().FirstOrDefault();

            if (saveButton is not null)
            {
                saveButton.IsEnabled = isEnabled;
            }
        }

        /// <summary>
        /// Cancel button click.
        /// </summary>
        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            DialogResult = false;

            Close();
        }

        /// <summary>
        /// Save button click.
        /// </summary>
        private void OnSaveButtonClick(object sender, EventArgs e)
        {
            // Saving runs before DialogResult is set, so it happens before the dialog closes.
            ViewModel.SaveSettingsCommand.Execute(null);

            DialogResult = true;

            Close();
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Window.Closed" /> event.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Both unsubscriptions run on every close, whether saved, cancelled or closed from the
            // window frame.
            ViewModel.SettingChangedEvent -= OnSettingChanged;
            ViewModel.UnsubscribeFromSignalREvents();

            base.OnClosed(e);
        }
    }
}
