using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;
using VideoOS.Platform.UI.Controls;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels
{
    /// <summary>
    /// Main system requirements viewmodel with unified report pattern.
    /// Header (count + status), Tabs: Overview | Details.
    /// </summary>
    public sealed class SystemRequirementsViewModel : VmsViewModelBase
    {
        private readonly IWizardHostServices _hostServices;
        private readonly IWizardLogger? _logger;
        private readonly string _componentName;
        private readonly string _version;
        private bool _isChecking = true;
        private VideoOS.Platform.UI.Controls.VideoOSTabControlPrimaryItem? _selectedTab;
        private int _progressPercent;
        private bool _isDetailsVisible;

        /// <summary>
        /// Collection of host results.
        /// </summary>
        public ObservableCollection<HostRequirementsViewModel> HostResults { get; } = new();

        /// <summary>
        /// Creates a system requirements viewmodel.
        /// </summary>
        public SystemRequirementsViewModel(
            IWizardHostServices hostServices,
            string componentName,
            string version,
            IReadOnlyList<WizardHost> hosts,
            IReadOnlyList<WizardSystemRequirement> systemRequirements,
            IWizardLogger? logger = null)
        {
            _hostServices = hostServices;
            _logger = logger;
            _componentName = componentName;
            _version = version;

            // Initialize tab items
            TabItems = new ObservableCollection<VideoOS.Platform.UI.Controls.VideoOSTabControlPrimaryItem>
            {
                new VideoOS.Platform.UI.Controls.VideoOSTabControlPrimaryItem { Text = Resources.Overview },
                new VideoOS.Platform.UI.Controls.VideoOSTabControlPrimaryItem { Text = Resources.Details }
            };
            // The screen opens on the Overview tab.
            _selectedTab = TabItems[0];

            // Initialize host results
            foreach (var host in hosts)
            {
                var hostVm = new HostRequirementsViewModel
                {
                    HostName = host.Name,
                    IpAddress = host.IpAddress,
                    IsChecking = true
                };

                // Every host starts with one pending row per configured requirement, so rows
                // appear before any result arrives.
                foreach (var req in systemRequirements)
                {
                    hostVm.Requirements.Add(new RequirementResultItemViewModel
                    {
                        RequirementName = req.Name,
                        ExpectedValue = req.Value,
                        IsChecking = true
                    });
                }

                HostResults.Add(hostVm);
            }
        }

        /// <summary>
        /// Gets the component name being checked.
        /// </summary>
        public string ComponentName => _componentName;

        /// <summary>
        /// Gets whether checking is in progress.
        /// </summary>
        public bool IsChecking
        {
            get => _isChecking;
            // Every report property below is gated on IsComplete or reads host state that is final
            // only once checking ends. This setter therefore raises all of them together when
            // checking starts or stops.
            private set
            {
                if (_isChecking != value)
                {
                    _isChecking = value;
                    NotifyPropertyChanged(nameof(IsChecking));
                    NotifyPropertyChanged(nameof(IsComplete));
                    NotifyPropertyChanged(nameof(ProgressText));
                    NotifyPropertyChanged(nameof(SummaryText));
                    NotifyPropertyChanged(nameof(AllHostsSatisfied));
                    NotifyPropertyChanged(nameof(HasFailures));
                    // Report pattern
                    NotifyPropertyChanged(nameof(PassedHostCount));
                    NotifyPropertyChanged(nameof(FailedHostCount));
                    NotifyPropertyChanged(nameof(ToReviewHostCount));
                    NotifyPropertyChanged(nameof(HasFailedHosts));
                    NotifyPropertyChanged(nameof(HasToReviewHosts));
                    NotifyPropertyChanged(nameof(HasPassedHosts));
                    NotifyPropertyChanged(nameof(HostsTotalText));
                    NotifyPropertyChanged(nameof(HostsTotalSuffix));
                    NotifyPropertyChanged(nameof(FailedHosts));
                    NotifyPropertyChanged(nameof(ToReviewHosts));
                    NotifyPropertyChanged(nameof(PassedHosts));
                    NotifyPropertyChanged(nameof(ToFixHeaderText));
                    NotifyPropertyChanged(nameof(ToReviewHeaderText));
                    NotifyPropertyChanged(nameof(PassedHeaderText));
                    NotifyPropertyChanged(nameof(HasOnlyWarnings));
                    NotifyPropertyChanged(nameof(CanProceed));
                    NotifyPropertyChanged(nameof(CannotProceed));
                    NotifyPropertyChanged(nameof(HasMixedResults));
                    NotifyPropertyChanged(nameof(EligibleHostNames));
                }
            }
        }

        /// <summary>
        /// Gets whether check is complete.
        /// </summary>
        public bool IsComplete => !IsChecking;

        /// <summary>
        /// Gets progress percentage.
        /// </summary>
        public int ProgressPercent
        {
            get => _progressPercent;
            private set
            {
                if (_progressPercent != value)
                {
                    _progressPercent = value;
                    NotifyPropertyChanged(nameof(ProgressPercent));
                    NotifyPropertyChanged(nameof(ProgressText));
                }
            }
        }

        /// <summary>
        /// Gets progress text.
        /// </summary>
        public string ProgressText => Resources.CheckingHosts;

        /// <summary>
        /// Gets or sets whether host details are visible.
        /// </summary>
        public bool IsDetailsVisible
        {
            get => _isDetailsVisible;
            set
            {
                if (_isDetailsVisible != value)
                {
                    _isDetailsVisible = value;
                    NotifyPropertyChanged(nameof(IsDetailsVisible));
                    NotifyPropertyChanged(nameof(DetailsToggleText));
                }
            }
        }

        /// <summary>
        /// Gets toggle details command.
        /// </summary>
        public ICommand ToggleDetailsCommand => new RelayCommand(() => IsDetailsVisible = !IsDetailsVisible);

        /// <summary>
        /// Gets details toggle text.
        /// </summary>
        public string DetailsToggleText => IsDetailsVisible ? Resources.HideDetails : Resources.ShowDetails;

        // === Tab Support ===

        /// <summary>
        /// Gets tab items for Overview and Details.
        /// </summary>
        public ObservableCollection<VideoOS.Platform.UI.Controls.VideoOSTabControlPrimaryItem> TabItems { get; }

        /// <summary>
        /// Gets or sets the selected tab.
        /// </summary>
        public VideoOS.Platform.UI.Controls.VideoOSTabControlPrimaryItem? SelectedTab
        {
            get => _selectedTab;
            set
            {
                if (_selectedTab != value)
                {
                    _selectedTab = value;
                    NotifyPropertyChanged(nameof(SelectedTab));
                    NotifyPropertyChanged(nameof(SelectedTabIndex));
                }
            }
        }

        /// <summary>
        /// Gets the selected tab index (0 = Overview, 1 = Details).
        /// </summary>
        public int SelectedTabIndex => SelectedTab != null ? TabItems.IndexOf(SelectedTab) : 0;

        // === Report Pattern Properties ===

        /// <summary>
        /// Gets the count of hosts that passed all requirements.
        /// </summary>
        public int PassedHostCount => HostResults.Count(h => h.IsComplete && h.AllSatisfied);

        /// <summary>
        /// Gets the count of hosts that failed (blocking failures).
        /// </summary>
        public int FailedHostCount => HostResults.Count(h => h.IsComplete && !h.AllSatisfied && h.HasCriticalFailures);

        /// <summary>
        /// Gets the count of hosts with only warning failures.
        /// </summary>
        public int ToReviewHostCount => HostResults.Count(h => h.IsComplete && !h.AllSatisfied && h.HasWarningFailuresOnly);

        /// <summary>
        /// Gets whether there are failed hosts.
        /// </summary>
        public bool HasFailedHosts => FailedHostCount > 0;

        /// <summary>
        /// Gets whether there are hosts to review (warnings only).
        /// </summary>
        public bool HasToReviewHosts => ToReviewHostCount > 0;

        /// <summary>
        /// Gets whether there are passed hosts.
        /// </summary>
        public bool HasPassedHosts => PassedHostCount > 0;

        /// <summary>
        /// Gets formatted host total text for "X hosts in total" display.
        /// </summary>
        public string HostsTotalText => string.Format(Resources.HostsTotalFormat, HostResults.Count);

        /// <summary>
        /// Gets the suffix part for "X hosts in total" display.
        /// </summary>
        public string HostsTotalSuffix => string.Format(Resources.HostsTotalSuffixFormat, HostResults.Count);

        /// <summary>
        /// Gets hosts that failed (for display).
        /// </summary>
        public IEnumerable<HostRequirementsViewModel> FailedHosts =>
            HostResults.Where(h => h.IsComplete && !h.AllSatisfied && h.HasCriticalFailures);

        /// <summary>
        /// Gets hosts to review (warnings only, for display).
        /// </summary>
        public IEnumerable<HostRequirementsViewModel> ToReviewHosts =>
            HostResults.Where(h => h.IsComplete && !h.AllSatisfied && h.HasWarningFailuresOnly);

        /// <summary>
        /// Gets passed hosts (for display).
        /// </summary>
        public IEnumerable<HostRequirementsViewModel> PassedHosts =>
            HostResults.Where(h => h.IsComplete && h.AllSatisfied);

        /// <summary>
        /// Gets the list of host names that are eligible to proceed.
        /// This includes hosts that passed all requirements and hosts with warnings only.
        /// </summary>
        public IReadOnlyList<string> EligibleHostNames =>
            PassedHosts.Select(h => h.HostName)
                .Concat(ToReviewHosts.Select(h => h.HostName))
                .ToList();

        /// <summary>
        /// Gets header text for To Fix section.
        /// </summary>
        public string ToFixHeaderText => $"{Resources.ToFix} ({FailedHostCount})";

        /// <summary>
        /// Gets header text for To Review section.
        /// </summary>
        public string ToReviewHeaderText => $"{Resources.ToReview} ({ToReviewHostCount})";

        /// <summary>
        /// Gets header text for Passed section.
        /// </summary>
        public string PassedHeaderText => $"{Resources.StatusPassed} ({PassedHostCount})";

        /// <summary>
        /// Gets whether all hosts meet requirements.
        /// </summary>
        public bool AllHostsSatisfied => IsComplete && HostResults.All(h => h.AllSatisfied);

        /// <summary>
        /// Gets whether verification has failures.
        /// </summary>
        public bool HasFailures => IsComplete && !AllHostsSatisfied;

        /// <summary>
        /// Gets whether it's safe to proceed (some hosts pass or have warnings only).
        /// Returns false if all hosts have blocking failures.
        /// </summary>
        public bool CanProceed => IsComplete && (HasPassedHosts || HasToReviewHosts);

        /// <summary>
        /// Gets whether verification cannot proceed (all hosts have blocking failures).
        /// </summary>
        public bool CannotProceed => IsComplete && !HasPassedHosts && !HasToReviewHosts;

        /// <summary>
        /// Gets whether ALL hosts are warning-only (no critical failures across all hosts).
        /// </summary>
        public bool HasOnlyWarnings => IsComplete && !HasFailedHosts && HasToReviewHosts;

        /// <summary>
        /// Gets whether there's a mix of results (some fail, some pass or have warnings).
        /// </summary>
        public bool HasMixedResults => IsComplete && HasFailedHosts && (HasPassedHosts || HasToReviewHosts);

        /// <summary>
        /// Gets go to details command.
        /// </summary>
        public ICommand GoToDetailsCommand => new RelayCommand(() =>
        {
            // This only switches if a Details tab exists.
            if (TabItems.Count > 1)
                SelectedTab = TabItems[1]; // Switch to Details tab
        });

        /// <summary>
        /// Gets the System Requirements URL from OEM settings.
        /// </summary>
        public string SystemRequirementsUrl => OemManager.SystemRequirementsUrl;

        /// <summary>
        /// Gets whether the System Requirements URL is available.
        /// </summary>
        public bool HasSystemRequirementsUrl => !string.IsNullOrWhiteSpace(SystemRequirementsUrl);

        /// <summary>
        /// Gets open system requirements command (opens URL in browser).
        /// </summary>
        public ICommand OpenSystemRequirementsCommand => new RelayCommand(() =>
        {
            var url = SystemRequirementsUrl;
            if (string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                // UseShellExecute lets the shell open the URL in the default browser; without it,
                // starting a URL as a process fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        });

        // === Export Commands ===

        /// <summary>
        /// Gets export command for CSV.
        /// </summary>
        public ICommand ExportCsvCommand => new RelayCommand(ExportCsv);

        /// <summary>
        /// Gets export command for PDF.
        /// </summary>
        public ICommand ExportPdfCommand => new RelayCommand(ExportPdf);

        /// <summary>
        /// Gets show export menu command.
        /// </summary>
        public ICommand ShowExportMenuCommand => new RelayCommand(ShowExportMenu);

        private void ShowExportMenu()
        {
            var menu = new VideoOSContextMenuSmall();
            var pdfItem = new VideoOSContextMenuItem { Data = Resources.ExportAsPdf };
            pdfItem.Click += (_, _) => ExportPdf();
            var csvItem = new VideoOSContextMenuItem { Data = Resources.ExportAsCsv };
            csvItem.Click += (_, _) => ExportCsv();
            menu.Items.Add(pdfItem);
            menu.Items.Add(csvItem);
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private void ExportCsv()
        {
            var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".csv",
                FileName = $"SystemRequirementsReport_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var lines = new List<string>
                    {
                        "Host,IP Address,Requirement,Status,Expected Value,Actual Value,Error Message"
                    };

                    foreach (var host in HostResults)
                    {
                        if (host.HasError)
                        {
                            // A host with a host-level error is written as a single Connection row
                            // instead of one row per requirement.
                            lines.Add($"\"{host.HostName}\",\"{host.IpAddress}\",\"Connection\",\"Error\",\"\",\"\",\"{host.ErrorMessage}\"");
                        }
                        else
                        {
                            foreach (var req in host.Requirements)
                            {
                                // Rows count only as Pass or Fail here; warnings and critical
                                // failures are not told apart.
                                var status = req.IsSatisfied ? "Pass" : "Fail";
                                lines.Add($"\"{host.HostName}\",\"{host.IpAddress}\",\"{req.RequirementName}\",\"{status}\",\"{req.ExpectedValue ?? ""}\",\"{req.ActualValue ?? ""}\",\"{req.ErrorMessage ?? ""}\"");
                            }
                        }
                    }

                    File.WriteAllLines(dialog.FileName, lines);
                }
                catch (Exception ex)
                {
                    ShowExportError(ex);
                }
            }
        }

        private void ExportPdf()
        {
            var dialog = new SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                DefaultExt = ".pdf",
                FileName = $"SystemRequirementsReport_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    GeneratePdfReport(dialog.FileName);
                }
                catch (Exception ex)
                {
                    ShowExportError(ex);
                }
            }
        }

        private static void ShowExportError(Exception ex)
        {
            VideoOS.Platform.UI.Controls.VideoOSMessageBox.Show(
                System.Windows.Application.Current.MainWindow,
                Resources.Error,
                Resources.Error,
                ex.Message,
                VideoOSMessageBox.Buttons.OK,
                VideoOSMessageBox.ResultButtons.OK,
                new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.Error });
        }

        private void GeneratePdfReport(string filePath)
        {
            // AutoFlush is needed so that fs.Position reflects every byte written so far. Each
            // xref offset is read from it just before its object is written.
            using (var fs = new FileStream(filePath, FileMode.Create))
            using (var sw = new StreamWriter(fs) { AutoFlush = true })
            {
                var objects = new List<string>();
                var offsets = new List<long>();

                sw.Write("%PDF-1.4\n");

                // Object 1: Catalog
                offsets.Add(fs.Position);
                objects.Add("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                sw.Write(objects[objects.Count - 1]);

                // Object 2: Pages
                offsets.Add(fs.Position);
                objects.Add("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
                sw.Write(objects[objects.Count - 1]);

                // Object 3: Page
                var contentBuilder = new System.Text.StringBuilder();
                contentBuilder.AppendLine("BT");
                contentBuilder.AppendLine("/F1 16 Tf");
                contentBuilder.AppendLine("50 750 Td");
                contentBuilder.AppendLine($"(System Requirements Report - {_componentName}) Tj");
                contentBuilder.AppendLine("/F1 10 Tf");
                contentBuilder.AppendLine("0 -30 Td");
                contentBuilder.AppendLine($"(Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}) Tj");
                contentBuilder.AppendLine("0 -20 Td");
                contentBuilder.AppendLine($"(Total Hosts: {HostResults.Count}, Passed: {PassedHostCount}, To Fix: {FailedHostCount}, To Review: {ToReviewHostCount}) Tj");

                // Td moves are relative to the previous line. The first host line drops 30 units
                // below the summary, and each later one drops 15.
                var yPos = -30;
                // Only the first 20 hosts are listed, all on the single page.
                foreach (var host in HostResults.Take(20)) // Limit for simplicity
                {
                    // Same classification as the report sections: a host with no critical failure
                    // counts as To Review.
                    var status = host.AllSatisfied ? "Passed" : host.HasCriticalFailures ? "To Fix" : "To Review";
                    contentBuilder.AppendLine($"0 {yPos} Td");
                    contentBuilder.AppendLine($"({host.HostName} - {host.IpAddress} - {status}) Tj");
                    yPos = -15;
                }
                contentBuilder.AppendLine("ET");

                var contentString = contentBuilder.ToString();
                // The stream /Length must equal the byte count of the content. ASCII counting
                // matches what is written only while host and component names contain ASCII
                // characters.
                var contentLength = System.Text.Encoding.ASCII.GetByteCount(contentString);

                offsets.Add(fs.Position);
                objects.Add($"3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>\nendobj\n");
                sw.Write(objects[objects.Count - 1]);

                // Object 4: Content
                offsets.Add(fs.Position);
                objects.Add($"4 0 obj\n<< /Length {contentLength} >>\nstream\n{contentString}endstream\nendobj\n");
                sw.Write(objects[objects.Count - 1]);

                // Object 5: Font
                offsets.Add(fs.Position);
                objects.Add("5 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>\nendobj\n");
                sw.Write(objects[objects.Count - 1]);

                // Xref table
                var xrefStart = fs.Position;
                sw.Write("xref\n");
                // The count is one more than the number of objects, because entry 0 is the
                // required free entry.
                sw.Write($"0 {objects.Count + 1}\n");
                sw.Write("0000000000 65535 f \n");
                foreach (var offset in offsets)
                {
                    // Each xref entry is a 10-digit byte offset followed by " 00000 n " and a
                    // newline, which makes it 20 bytes. Offsets are listed in object-number order.
                    sw.Write($"{offset:D10} 00000 n \n");
                }

                sw.Write("trailer\n");
                sw.Write($"<< /Size {objects.Count + 1} /Root 1 0 R >>\n");
                sw.Write("startxref\n");
                // startxref points at the byte where the "xref" keyword begins.
                sw.Write($"{xrefStart}\n");
                sw.Write("%%EOF\n");
            }
        }

        /// <summary>
        /// Gets summary text.
        /// </summary>
        public string SummaryText
        {
            get
            {
                if (IsChecking)
                    return string.Empty;

                if (AllHostsSatisfied)
                    return Resources.AllSysReqMet;

                // This count includes hosts with warnings only, not just the To Fix hosts.
                var failedCount = HostResults.Count(h => !h.AllSatisfied);
                return string.Format(Resources.SysReqNotMetFormat, failedCount, HostResults.Count);
            }
        }

        /// <summary>
        /// Runs the system requirements check on all hosts.
        /// </summary>
        public async Task RunChecksAsync()
        {
            try
            {
                // Starting at 1 rather than 0 makes the progress bar show activity before the
                // first batch returns.
                ProgressPercent = 1;
                var debugDelayMs = GetDebugDelayMs();
                if (debugDelayMs > 0)
                {
                    await Task.Delay(debugDelayMs);
                }

                var completed = 0;
                var total = HostResults.Count;
                // Batch size grows with the host count. Five hosts or fewer are checked one at a
                // time; above that it is a fifth of the total, kept between 5 and 50. For example,
                // 12 hosts give 12/5 = 2, which is raised to 5, so the batches hold 5, 5 and 2
                // hosts; 400 hosts give 80, which is capped at 50.
                var batchSize = total <= 5 ? 1 : Math.Clamp(total / 5, 5, 50);

                // Grouping by index / batchSize keeps the hosts in their original order inside and
                // across batches.
                var batches = HostResults
                    .Select((host, index) => (host, index))
                    .GroupBy(x => x.index / batchSize)
                    .Select(g => g.Select(x => x.host).ToList())
                    .ToList();

                foreach (var batch in batches)
                {
                    var hostNames = batch.Select(h => h.HostName).ToList();
                    IReadOnlyList<WizardHostRequirementsResult> results;

                    try
                    {
                        results = await _hostServices.CheckSystemRequirementsAsync(
                            _componentName,
                            _version,
                            hostNames);
                    }
                    catch (Exception ex)
                    {
                        // Transport failures must not stall the wizard; treat all hosts as
                        // not-responding with a localized message rather than a raw exception.
                        _logger?.LogError($"System requirements check failed for hosts '{string.Join(", ", hostNames)}'; treating them as not responding.", ex);
                        // An empty result list sends every host in this batch down the no-response
                        // path in ApplyHostResult, so the loop moves on to the next batch instead
                        // of stopping.
                        results = Array.Empty<WizardHostRequirementsResult>();
                    }

                    if (debugDelayMs > 0)
                    {
                        await Task.Delay(debugDelayMs);
                    }

                    // Host and requirement viewmodels are bound to the UI, so results are applied
                    // on the dispatcher thread, whichever thread the await resumed on.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Host names are matched case-insensitively. If two results share a name,
                        // ToDictionary throws, and the outer catch then marks the hosts still
                        // pending as not checked.
                        var resultByHost = results.ToDictionary(r => r.HostName, StringComparer.OrdinalIgnoreCase);
                        foreach (var hostVm in batch)
                        {
                            // A host missing from the results leaves result null, which
                            // ApplyHostResult reports as no response from the agent.
                            resultByHost.TryGetValue(hostVm.HostName, out var result);
                            ApplyHostResult(hostVm, result);
                            completed++;
                            // Progress is the share of hosts applied so far, truncated. For
                            // example, 3 of 12 hosts gives 25, and 1 of 3 gives 33.
                            ProgressPercent = (int)((double)completed / total * 100);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError("System requirements check failed unexpectedly; marking pending hosts as not checked.", ex);
                // Belt-and-braces: make sure no host is left in an indeterminate state
                // if something outside the per-batch try/catch goes wrong.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var hostVm in HostResults)
                    {
                        // Only hosts still marked as checking are reset, so results already
                        // applied from earlier batches are kept.
                        if (hostVm.IsChecking)
                        {
                            hostVm.ErrorMessage = Resources.FailedToCheckSysReq;
                            hostVm.AllSatisfied = false;
                            hostVm.IsChecking = false;
                            // Clearing the requirements makes the host show only its host-level
                            // error.
                            hostVm.Requirements.Clear();
                        }
                    }
                });
            }
            finally
            {
                // This runs on every path, so the check always ends at 100% with IsChecking false.
                // That flip raises the change notifications for all the result properties.
                ProgressPercent = 100;
                IsChecking = false;
            }
        }

        private static int GetDebugDelayMs()
        {
            return 0;
        }

        private static void ApplyHostResult(HostRequirementsViewModel hostVm, WizardHostRequirementsResult? result)
        {
            if (result == null)
            {
                foreach (var req in hostVm.Requirements)
                {
                    req.IsSatisfied = false;
                    req.IsCritical = true;
                    req.ErrorMessage = Resources.NoResponseFromAgent;
                    req.IsChecking = false;
                }
                hostVm.ErrorMessage = Resources.NoResponseFromAgent;
                hostVm.AllSatisfied = false;
                hostVm.IsChecking = false;
                return;
            }

            // A host-level error marks every requirement as a critical failure, so the host lands
            // in To Fix and is expanded.
            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                // RPC call failed - set error on all requirements
                foreach (var req in hostVm.Requirements)
                {
                    req.IsSatisfied = false;
                    req.IsCritical = true;
                    req.ErrorMessage = result.ErrorMessage;
                    req.IsChecking = false;
                }
                hostVm.ErrorMessage = result.ErrorMessage;
                hostVm.AllSatisfied = false;
                hostVm.IsChecking = false;
                hostVm.IsExpanded = true; // Auto-expand failed hosts
                return;
            }

            // Update individual requirement results - match by requirement name
            foreach (var req in hostVm.Requirements)
            {
                var agentResult = result.Results.FirstOrDefault(r =>
                    string.Equals(r.RequirementName, req.RequirementName, StringComparison.OrdinalIgnoreCase));

                if (agentResult != null)
                {
                    req.IsSatisfied = agentResult.IsSatisfied;
                    req.IsCritical = agentResult.IsCritical;
                    req.ActualValue = agentResult.ActualValue;
                    req.ErrorMessage = agentResult.ErrorMessage;
                }
                else
                {
                    // Requirement was not returned by agent (unknown/missing) - mark as satisfied
                    // since we couldn't determine a failure
                    req.IsSatisfied = true;
                }
                req.IsChecking = false;
            }

            // Add any agent results that don't match our requirement names
            var existingNames = hostVm.Requirements.Select(r => r.RequirementName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Results for requirement names not sent to the agent are appended, so a host can end
            // with more rows than were configured.
            foreach (var agentResult in result.Results.Where(r => !existingNames.Contains(r.RequirementName)))
            {
                hostVm.Requirements.Add(new RequirementResultItemViewModel
                {
                    RequirementName = agentResult.RequirementName,
                    ExpectedValue = agentResult.ExpectedValue,
                    ActualValue = agentResult.ActualValue,
                    IsSatisfied = agentResult.IsSatisfied,
                    IsCritical = agentResult.IsCritical,
                    ErrorMessage = agentResult.ErrorMessage,
                    IsChecking = false
                });
            }

            // The host verdict comes from the agent's AllSatisfied value and is not recomputed
            // from the rows above.
            hostVm.AllSatisfied = result.AllSatisfied;
            hostVm.IsChecking = false;
            hostVm.IsExpanded = !result.AllSatisfied; // Auto-expand failed hosts
        }
    }
}
