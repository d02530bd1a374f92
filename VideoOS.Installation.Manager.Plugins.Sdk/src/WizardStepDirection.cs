/*
 * Tells OnLeaving whether the user is moving to the next step or the previous one.
 */
namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    public enum WizardStepDirection
    {
        Forward,
        Backward
    }
}
