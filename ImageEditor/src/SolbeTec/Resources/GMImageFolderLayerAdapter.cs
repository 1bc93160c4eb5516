/*
 * Extends the layer adapter so that a change notification raised for a folder layer also reaches
 * every layer nested inside it.
 */
namespace SolbeTec.Resources
{
	/// <summary>
	/// Represents the IDE representation of a <see cref="GMImageFolderLayer"/>.
	/// </summary>
	public class GMImageFolderLayerAdapter : GMImageLayerAdapter
	{
		public GMImageFolderLayerAdapter(ResourceBase _res) : base(_res)
		{
		}

        public override void ThrowLayerHierarchyEvents(string _event)
        {
            var folder = Resource as GMImageFolderLayer;

            // Notifies the folder first, then asks each child's adapter to do the same, so nested
            // folders pass the event further down. A folder with null layers notifies only itself.
            folder.Throw_Change(_event);
            if (folder.layers != null)
                foreach (var layer in folder.layers)
                    layer.adapter<GMImageLayerAdapter>().ThrowLayerHierarchyEvents(_event);
        }
    }
}
