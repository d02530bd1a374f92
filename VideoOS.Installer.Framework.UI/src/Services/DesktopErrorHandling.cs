/*
 * Routes installer errors to the error page: the custom attachment subscribes to the WPF
 * dispatcher's unhandled-exception event and passes each exception to SetError, and OnError has
 * the navigation service open the error view model.
 */
using System;
using System.Windows;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.Utilities;
using Environment = System.Environment;

namespace VideoOS.Installer.Framework.UI.Services
{ 
    public class DesktopErrorHandling : ErrorHandlingBase
    {
        protected override void OnError(Exception error)
        {
            var navService = Singleton<DependencyService>.Instance.GetRequiredService<INavigationService>();
            navService.NavigateToErrorViewModel(error);
        }

        protected override Action GetCustomErrorAttachment()
        {
            return () =>
            { 
                Application.Current.DispatcherUnhandledException += Dispatcher_UnhandledException;
            };
        }

        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            SetError(e.Exception, "Application.Current.DispatcherUnhandledException");
            // Marking it handled keeps WPF from ending the application, so the error page can be
            // shown.
            e.Handled = true;
        }
    }
}
