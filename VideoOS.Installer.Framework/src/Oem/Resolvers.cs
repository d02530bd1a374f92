namespace VideoOS.Installer.Framework.Oem
{
    /// <summary>
    /// Method prototype for those needing to resolve OEM overridable resource strings.
    /// </summary>
    /// <param name="resourceName">Name of Resource requested.</param>
    /// <param name="resourceValue">Resource value to be returned to caller.</param>
    /// <returns>
    /// true if caller intends to handle the request.
    /// false if caller is to ignore; usually for one of two reasons, the name provided is not of interest to caller, or the caller has an existing value.
    /// </returns>
    public delegate bool ResourceResolver(string resourceName, out object resourceValue);
}
