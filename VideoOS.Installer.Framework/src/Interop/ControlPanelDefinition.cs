/*
 * A plain data holder for an icon as bytes, name, description, publisher, size, version, install
 * time and two link strings; it has no behaviour.
 */
namespace VideoOS.Installer.Framework.Interop;

public class ControlPanelDefinition
{
    public byte[]? Icon { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Publisher { get; set; }
    public long Size { get; set; }
    public Version? ProductVersion { get; set; }
    public DateTime InstalledOn { get; set; }
    public string? SupportLink { get; set; }
    public string? HelpLink { get; set; }
}
