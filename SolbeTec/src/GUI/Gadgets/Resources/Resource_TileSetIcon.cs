/*
 * Shows the bound resource adapter's icon path with no fallback, so a null value or a missing
 * adapter clears the image.
 */
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Resources;

internal class Resource_TileSetIcon : Image
{
	protected override void SetFromBoundProperty(object _propertyValue)
	{
		string path = (_propertyValue as ResourceBase)?.adapter<IDEResourceAdapter>()?.iconPath;
		FontImagePath =
			path;
	}
}
