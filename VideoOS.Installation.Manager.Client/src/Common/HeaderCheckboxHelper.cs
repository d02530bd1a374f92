using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Common
{
    /// <summary>
    /// Helper class to keep header checkbox in sync with item IsSelected properties.
    /// This is a workaround for the limitation that data binding doesn't work inside DataTemplates.
    /// </summary>
    public static class HeaderCheckboxHelper
    {
        /// <summary>
        /// Attaches header checkbox synchronization to a VideoOSTable.
        /// Subscribes to the table's Loaded event and PropertyChanged events and syncs CheckboxIsSelected when items change.
        /// </summary>
        public static IDisposable AttachHeaderCheckboxSync(
            INotifyPropertyChanged viewModel,
            Func<object?> getSelectedComponentItem,
            Func<VideoOSTable> getHostsTable,
            string selectedComponentPropertyName = "SelectedComponentItem")
        {
            // Initial sync on load
            void InitialSync()
            {
                // Both getters are re-read on every call, so a table or item swapped in later is
                // picked up; a null item or an unloaded table just skips the sync.
                var selectedComponentItem = getSelectedComponentItem();
                var hostsTable = getHostsTable();

                if (selectedComponentItem == null || !hostsTable.IsLoaded)
                    return;
                
                // Use reflection to access HostItems
                var hostItemsProperty = selectedComponentItem.GetType().GetProperty("HostItems");
                // The item type is reached only by reflection, so a type without a HostItems
                // property, or one holding a non-enumerable value, leaves the header untouched.
                if (hostItemsProperty == null)
                    return;

                var hostItems = hostItemsProperty.GetValue(selectedComponentItem) as IEnumerable;
                if (hostItems == null)
                    return;

                // One selected host is enough to trigger the sync; an empty list or one with no
                // selected host does nothing.
                foreach (var hostItem in hostItems)
                {
                    var isSelectedProperty = hostItem?.GetType().GetProperty("IsSelected");
                    if (isSelectedProperty != null)
                    {
                        var isSelected = isSelectedProperty.GetValue(hostItem);
                        if (isSelected is bool && (bool)isSelected)
                        {
                            // Defer sync to when table has applied sort/layout; then update header on UI thread
                            hostsTable.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Dynamic dispatch means a view model lacking
                                // SyncMarkedItemsWithIsSelected throws at run time, on the
                                // dispatcher, not here.
                                dynamic dynamicModel = viewModel;
                                dynamicModel.SyncMarkedItemsWithIsSelected(hostsTable);
                            }), DispatcherPriority.Loaded);
                            // Stop after queuing one sync so that several selected hosts do not
                            // queue duplicate dispatcher calls.
                            break;
                        }
                    }
                }
            }

            // Subscribe to table loaded event
            RoutedEventHandler loadedHandler = (s, e) => InitialSync();
            PropertyChangedEventHandler propertyChangedHandler = (s, e) =>
            {
                // Only a change of the named property re-syncs; the name must match the view
                // model's property exactly.
                if (e.PropertyName == selectedComponentPropertyName)
                {
                    // Re-sync when selected component changes
                    InitialSync();
                }
            };

            // The table is captured once here so that Dispose unhooks the same instance it hooked,
            // even if the getter later returns another one.
            var table = getHostsTable();
            table.Loaded += loadedHandler;
            viewModel.PropertyChanged += propertyChangedHandler;

            // Return disposable to cleanup when dialog closes
            return new DisposableAction(() =>
            {
                table.Loaded -= loadedHandler;
                viewModel.PropertyChanged -= propertyChangedHandler;
            });
        }

        /// <summary>
        /// Runs the given action on every Dispose call; calling it twice unsubscribes twice, which
        /// has no further effect.
        /// </summary>
        private class DisposableAction : IDisposable
        {
            private readonly Action _dispose;

            public DisposableAction(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose()
            {
                _dispose();
            }
        }
    }
}
