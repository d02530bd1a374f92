/*
 * A step's validation outcome. The constructor is private, so results come only from the shared
 * Success instance, which has a null Message, or from Failure, which carries a message.
 */
namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    public sealed class WizardStepValidationResult
    {
        private WizardStepValidationResult(bool isValid, string? message)
        {
            IsValid = isValid;
            Message = message;
        }

        public static WizardStepValidationResult Success { get; } = new(true, null);
        public static WizardStepValidationResult Failure(string message)
        {
            return new WizardStepValidationResult(false, message);
        }

        public bool IsValid { get; }
        public string? Message { get; }
    }
}
