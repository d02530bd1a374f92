/*
 * Receives wizard log messages at three levels; an exception is optional for errors.
 */
using System;

namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    public interface IWizardLogger
    {
        void LogInformation(string message);
        void LogWarning(string message);
        void LogError(string message, System.Exception? exception = null);
    }
}
