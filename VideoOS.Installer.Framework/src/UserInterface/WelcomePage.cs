namespace VideoOS.Installer.Framework.UserInterface
{
    /// <summary>
    ///   Welcome screen during installation.
    /// </summary>
    public class WelcomePage : IInstallerPage
    {
        /// <summary>
        ///   Name of product to install/upgraded.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The Render below shows nothing and never sets this flag.
        /// </summary>
        public bool CanMoveToNext { get; set; }

        public void Render()
        {
            // Nothing shown...
        }
    }
}
