namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess;

/// <summary>
/// Bound from the "DatabaseOptions" section of appsettings.
/// </summary>
public class DatabaseOptions
{
    public string DatabaseLocation { get; set; } = string.Empty;
}
