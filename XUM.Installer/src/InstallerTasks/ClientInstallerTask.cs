/*
 * Declares the client's .NET 8 runtime requirements and a client task handler that does nothing in
 * any install state but relays zip-unpacking progress to the framework. ProcessTask stores the
 * progress callback and hooks Progress_ProgressChanged, which forwards each ZipProgress report to
 * that callback.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Metadata;
using System.Windows.Forms;
using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Utilities;

namespace XUM.Installer.InstallerTasks
{
    public class ClientRequirements : RequirementHandler
    {
        public ClientRequirements()
        {
            Requirements  = new List<Requirement>
            {
                Requirement.Defaults.NET8,
                Requirement.Defaults.RuntimeNetCore8,
                Requirement.Defaults.RuntimeWindowsDesktop8
            };
        }
    }

    public class ClientInstallerTaskHandler : InstallerHandler
    {
        /// <summary>
        /// Public, so a caller may supply its own instance before ProcessTask runs; one is created
        /// only if none was set.
        /// </summary>
        public Progress<ZipProgress> Progress;
        private DeploymentProgressHandler? _progressHandler;

        public override bool ProcessTask(ProductDefinition productDefinition, string installLocation, InstallState requestedInstallState, DeploymentProgressHandler progressHandler)
        {
            if (Progress is null)
                Progress = new Progress<ZipProgress>();
            _progressHandler = progressHandler;
            // Each ProcessTask call adds another subscription, so after three calls a single
            // progress report reaches the handler three times.
            Progress.ProgressChanged += Progress_ProgressChanged;

            // Every state is a no-op; the method returns true for all of them.
            switch (requestedInstallState)
            {
                case InstallState.BeforeInstall:
                    break;
                case InstallState.Install:
                    break;
                case InstallState.AfterInstall:
                    break;
                case InstallState.BeforeUpgrade:
                    break;
                case InstallState.Uninstall:
                    break;
                case InstallState.BeforeUninstall:
                    break;
                case InstallState.Upgrade:
                    break;
                case InstallState.AfterUpgrade:
                    break;
                case InstallState.AfterUninstall:
                    break;
            }

            return true;
        }

        private void Progress_ProgressChanged(object? sender, ZipProgress e)
        {
            // Forwards the current item, with processed and total counts, passing zero for the
            // last two arguments.
            _progressHandler?.Invoke("Unpacking: " + e.CurrentItem, e.Processed, e.Total, 0, 0);
        }

    }
}
