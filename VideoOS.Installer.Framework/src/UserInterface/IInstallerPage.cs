namespace VideoOS.Installer.Framework.UserInterface
{
    /// <summary>
    /// Interface to define a page to be rendered as part of the installation user experience.
    /// </summary>
    public interface IInstallerPage
    {
        /// <summary>
        /// Name of the Installer page.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Determines whether the installer can move to the next screen.
        /// </summary>
        bool CanMoveToNext { get; set; }

        /// <summary>
        /// Method used to render a user interface for the page.
        /// </summary>
        void Render();
    }
}
