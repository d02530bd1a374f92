/*
 * Marks a component item as a patch, and allows patch removal exactly when the base item reports
 * that it can be uninstalled.
 */
using VideoOS.Installation.Manager.Client.Plugins;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Client.Common;

/// <summary>
/// Client-side representation of patches component item
/// </summary>
public class PatchComponentItem : ComponentItem
{
    public PatchComponentItem(ProductComponentType componentType) : base(componentType) 
    { }

    public override bool IsPatch => true;
    public override bool CanRemovePatches => CanUninstall;
}
