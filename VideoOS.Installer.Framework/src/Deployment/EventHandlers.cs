namespace VideoOS.Installer.Framework.Deployment
{
    /// <summary>
    /// Deployment State Change Handler.
    /// </summary>
    /// <param name="taskDescription">Description of the Action.</param>
    public delegate void DeploymentStateChangeHandler(string taskDescription);

    /// <summary>
    /// Deployment Progress Change Handler.
    /// </summary>
    /// <param name="taskDescription">Description of the Action.</param>
    /// <param name="currentProgress">Current step progress value</param>
    /// <param name="currentTotalProgress">Current step start value</param>
    /// <param name="globalProgress">Global progress.</param>
    /// <param name="globalTotalProgress">Global end progress.</param>
    public delegate void DeploymentProgressHandler(string taskDescription, int currentProgress, int currentTotalProgress, int globalProgress, int globalTotalProgress);

    /// <summary>
    /// Product Change Handler.
    /// </summary>
    public delegate void DeploymentProductChangeHandler(ProductDefinition productDefinition);

    /// <summary>
    /// Deployment result Handler.
    /// </summary>
    public delegate void DeploymentResultHandler(bool success, int exitCode);
}
