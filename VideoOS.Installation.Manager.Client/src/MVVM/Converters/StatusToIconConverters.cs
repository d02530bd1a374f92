/*
 * Two multi-value converters map a host status in the first bound value to a status icon image
 * wrapped in a VideoOSIconBitmapSource. Statuses with no icon still produce a new wrapper whose
 * bitmap is null, so the binding never receives null from Convert.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using VideoOS.Installation.Manager.Common;
using VideoOS.Installation.Manager.Core;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.Converters
{
    internal class ServerAvailabilityStatusToIconSourceConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the first value is read; any further bound values are ignored.
            var status = values[0];

            // Values that are not a HostAvailabilityStatus, including null, get no icon, as do
            // availability states other than Offline and PendingRestart.
            string iconPath = (status is HostAvailabilityStatus availabilityStatus ? availabilityStatus switch
            {
                HostAvailabilityStatus.Offline => "pack://application:,,,/Resources/Icons/status_offline.png",
                HostAvailabilityStatus.PendingRestart => "pack://application:,,,/Resources/Icons/status_pending_restart.png",
                _ => string.Empty
            } : string.Empty);

            var iconSource = new VideoOSIconBitmapSource();
            // A new BitmapImage is built for each conversion from the absolute pack URI.
            iconSource.BitmapSource = iconPath != string.Empty ? new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath, UriKind.Absolute)) : null;
            return iconSource;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    internal class ServerStatusToIconSourceConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var status = values[0];

            // Each arm is a constant pattern tested against the boxed value, so only a HostStatus
            // equal to it matches; other types and null fall through to the empty path.
            string iconPath = (status switch
            {
                HostStatus.PendingReboot => "pack://application:,,,/Resources/Icons/status_pending_restart.png",
                HostStatus.NotResponding => "pack://application:,,,/Resources/Icons/status_offline.png",
                HostStatus.Unauthorized => "pack://application:,,,/Resources/Icons/status_unauthorized.png",
                HostStatus.UpdatesAvailable => "pack://application:,,,/Resources/Icons/status_updates_available.png",
                _ => string.Empty
            });

            var iconSource = new VideoOSIconBitmapSource();
            iconSource.BitmapSource = iconPath != string.Empty ? new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath, UriKind.Absolute)) : null;
            return iconSource;
        }

        /// <summary>
        /// Converting back is unsupported in both converters and throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
