/*
 * Shows the bound resource adapter's icon, or the GMSprite asset's font icon or icon path when
 * there is no adapter; it sets the image once and registers no change watch.
 */
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Resources;

internal class Resource_SpriteIcon : Image
{
	protected override void SetFromBoundProperty(object _propertyValue)
	{
		string fontImagePath = null;
		IDEResourceAdapter adapter = (_propertyValue as ResourceBase)?.adapter<IDEResourceAdapter>();
		if (adapter != null) {
			fontImagePath = adapter.iconPath;
		}
		else {
			IDEAssetData assetData = IDEAssetData.GetData<GMSprite>();
			if (assetData != null) {
				fontImagePath = assetData.fontIcon ?? assetData.iconPath;
			}
		}
		FontImagePath = fontImagePath;
	}
}
