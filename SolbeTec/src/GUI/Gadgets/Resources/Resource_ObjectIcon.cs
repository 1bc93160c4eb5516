/*
 * An image gadget that shows the icon of the bound resource's IDE adapter; when there is no
 * adapter, it falls back to the GMObject asset's font icon or icon path. It watches the current
 * adapter for any change and re-reads iconPath when one comes, swapping the watch whenever the
 * bound value changes and dropping it on Destroy.
 */
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Resources;

internal class Resource_ObjectIcon : Image
{
	private IDEResourceAdapter lastAdapter;

	protected override void SetFromBoundProperty(object _propertyValue)
	{
		string iconPath = null;
		IDEResourceAdapter adapter = (_propertyValue as ResourceBase)?.adapter<IDEResourceAdapter>();
		if (adapter != null) {
			iconPath = adapter.iconPath;
		}
		else {
			IDEAssetData assetData = IDEAssetData.GetData<GMObject>();
			if (assetData != null) {
				iconPath = assetData.fontIcon ?? assetData.iconPath;
			}
		}
		UpdateWatchingForChange(adapter);
		FontImagePath = iconPath;
	}

	public override void Destroy() {
		UpdateWatchingForChange(null);
		base.Destroy();
	}

	private void UpdateWatchingForChange(IDEResourceAdapter adapter) {
		lastAdapter?.StopWatchingForChange(UpdateImage, Changeable.Wildcard);
		lastAdapter = adapter;
		adapter?.StartWatchingForChange(UpdateImage, Changeable.Wildcard);
	}
	private void UpdateImage(object o, string p) {
		// A callback arriving after Destroy is ignored.
		if (Destroyed) return;
		FontImagePath = lastAdapter?.iconPath;
	}
}
