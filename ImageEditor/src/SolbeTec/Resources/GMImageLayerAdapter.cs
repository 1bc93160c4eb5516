/*
 * Tracks whether an image layer is shown or locked once its enclosing folders are taken into
 * account. It finds those folders by searching the owning sprite's layer tree. It also re-raises
 * changes to the layer's own flags under the combined property names.
 */
using System.Collections.Generic;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Represents the IDE representation of a <see cref="GMImageLayer"/>.
	/// </summary>
	public class GMImageLayerAdapter : IDEResourceAdapter
	{
		/// <summary>
		/// The opacity of the layer, on a scale from 0-100.
		/// </summary>
		public float opacity = 100;

		public eLayerBlendType blendMode;

		/// <summary>
		/// The getter combines this layer with its folders, but the setter writes only this layer's
		/// own flag. Setting true can therefore still read back false while a parent folder is
		/// hidden.
		/// </summary>
		public bool hierarchyVisible
		{
			get
			{
				return IsHierarchicallyVisible();
			}
			set
			{
                var layer = Resource as GMImageLayer;
                if (layer != null)
                    layer.visible = value;
            }
		}

		public bool hierarchyLocked
		{
			get
			{
				return IsHierarchicallyLocked();
			}
			set
			{
                var layer = Resource as GMImageLayer;
                if (layer != null)
                    layer.isLocked = value;
            }
        }

        /// <summary>
        /// Returns an empty list when the resource has no parent sprite.
        /// </summary>
        public List<GMImageLayer> GetParentFolders()
        {
			var spr = Resource?.parent as GMSprite;
			var parents = new List<GMImageLayer>();
			if (spr == null) return parents;
			GetParentFolders(spr.GetFlatLayerList(true), parents, Resource as GMImageLayer);
			return parents;
        }

		/// <summary>
		/// Returns true once _layer is found and adds folders on the way back out, nearest first.
		/// For example, if folder A holds folder B and B holds C, searching for C yields [B, A].
		/// </summary>
		public bool GetParentFolders(IReadOnlyList<GMImageLayer> _layerList, List<GMImageLayer> _parents, GMImageLayer _layer)
        {
			foreach (var layer in _layerList)
			{
				if (_layer == layer)
					return true;

				// The recursive call runs only for folders with non-null contents. Its result
				// decides whether this folder is an ancestor of the target.
				if (layer is GMImageFolderLayer folder && folder.layers != null && GetParentFolders(folder.layers, _parents, _layer))
				{
					_parents.Add(folder);
					return true;
				}
			}
			return false;
        }

		public bool IsHierarchicallyVisible()
        {
			if (!(Resource as GMImageLayer).visible)
				return false;

			var parents = GetParentFolders();
			// Walks from the outermost folder inward. Any hidden layer or folder makes the result
			// false.
			for (int i = parents.Count - 1; i >= 0; i--)
			{
				if (!parents[i].visible)
					return false;
			}

			return true;
        }

        /// <summary>
        /// Mirrors IsHierarchicallyVisible, but a lock on the layer itself or on any folder makes
        /// the result true.
        /// </summary>
        public bool IsHierarchicallyLocked()
        {
            if ((Resource as GMImageLayer).isLocked)
                return true;

            var parents = GetParentFolders();
            for (int i = parents.Count - 1; i >= 0; i--)
            {
                if (parents[i].isLocked)
                    return true;
            }

            return false;
        }

        public virtual void ThrowLayerHierarchyEvents(string _event)
        {
			Resource.Throw_Change(_event);
        }

        public GMImageLayerAdapter(ResourceBase _res) : base(_res)
		{
            if (Resource is GMImageLayer layer)
                layer.StartWatchingForChange((_sender, _propertyName) =>
				{
                    // A child's combined state depends on its folders' flags, so a change to
                    // visible or isLocked is re-raised as hierarchyVisible or hierarchyLocked. A
                    // folder passes it down to its descendants. Other property names are ignored.
                    switch (_propertyName)
                    {
                        case nameof(GMImageLayer.visible):
                            ThrowLayerHierarchyEvents(nameof(hierarchyVisible));
                            break;
                        case nameof(GMImageLayer.isLocked):
                            ThrowLayerHierarchyEvents(nameof(hierarchyLocked));
                            break;
                    }
                });
		}
	}
}
