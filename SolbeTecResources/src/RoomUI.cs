using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.GUI;

namespace SolbeTec.Resources
{
	/// <summary>
	/// A node of the project's UI tree: it holds UI layers and the items placed on them (instances,
	/// graphics, text...), in drawing order.
	/// </summary>
	[DataContract]
	public class GMRUIContainer : ResourceBase, IResourceContainer
	{
		private ResourceList<ResourceBase> m_children = new ResourceList<ResourceBase>();
		[DataMember]
		public ResourceList<ResourceBase> children { get { return GetValue(m_children); } set { SetValueAndAlwaysThrowChange(value, ref m_children); } }

		private uint m_nodeColour = 0xFFFFFFFF;
		/// <summary>The colour the node is shown with in the UI tree.</summary>
		[DataMember]
		public uint nodeColour { get { return GetValue(m_nodeColour); } set { SetValueAndThrowChange(value, ref m_nodeColour); } }

		public override bool NameMustBeUnique() => false;

		/// <summary>Containers take other UI containers and room items.</summary>
		public virtual bool AcceptsChildType(Type _type) => typeof(GMRUIContainer).IsAssignableFrom(_type) || typeof(GMRItem).IsAssignableFrom(_type);

		/// <summary>The room UI at the root of the tree this container is in; null when it is in none.</summary>
		public GMRoomUI OwnerRoomUI { get { for (ResourceBase r = parent; r != null; r = r.parent) if (r is GMRoomUI ui) return ui; return null; } }

		/// <summary>Puts _res at _index among the children (clamped to the list), taking it over as its parent.</summary>
		public bool InsertResource(ResourceBase _res, int _index)
		{
			if (_res == null || _res == this || !AcceptsChildType(_res.GetType())) return false;
			children.Remove(_res);
			children.Insert(Math.Clamp(_index, 0, children.Count), _res);
			_res.parent = this;
			Throw_Change(nameof(children));
			return true;
		}

		public bool ContainsChildren() => children.Count > 0;
		public bool ContainsSubResources() => true;

		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			var resources = new List<ResourceBase>();
			foreach (ResourceBase child in children)
			{
				resources.Add(child);
				if (_recursive && child is IResourceContainer container)
					resources.AddRange(container.GetResources(ContainerSorting.None, true));
			}
			return _sort(resources);
		}

		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			_res = GetResources(ContainerSorting.None, _recursive).FirstOrDefault(_r => _r.name == _resourceName);
			return _res != null;
		}

		public bool AddResource(ResourceBase _res) => InsertResource(_res, children.Count);

		public bool RemoveResource(ResourceBase _res)
		{
			if (!children.Remove(_res)) return false;
			Throw_Change(nameof(children));
			return true;
		}
	}

	/// <summary>A UI layer: a flex container with its own visibility, lock, grid and effect.</summary>
	[DataContract]
	public class GMRUILayer : GMRFlexContainer, IUILayerLockVis, IEffectLayer
	{
		private string m_effectType;
		[DataMember]
		public string effectType { get { return GetValue(m_effectType); } set { SetValueAndThrowChange(value, ref m_effectType); } }
		private bool m_effectEnabled = true;
		[DataMember]
		public bool effectEnabled { get { return GetValue(m_effectEnabled); } set { SetValueAndThrowChange(value, ref m_effectEnabled); } }
		private ResourceList<GMEffectProp> m_properties = new ResourceList<GMEffectProp>();
		[DataMember]
		public ResourceList<GMEffectProp> properties { get { return GetValue(m_properties); } set { SetValueAndAlwaysThrowChange(value, ref m_properties); } }

		private bool m_visible = true;
		[DataMember]
		public bool visible { get { return GetValue(m_visible); } set { SetValueAndThrowChange(value, ref m_visible); } }
		private bool m_locked;
		[DataMember]
		public bool locked { get { return GetValue(m_locked); } set { SetValueAndThrowChange(value, ref m_locked); } }
		private int m_gridX = 32;
		[DataMember]
		public int gridX { get { return GetValue(m_gridX); } set { SetValueAndThrowChange(value, ref m_gridX); } }
		private int m_gridY = 32;
		[DataMember]
		public int gridY { get { return GetValue(m_gridY); } set { SetValueAndThrowChange(value, ref m_gridY); } }

		/// <summary>Visible only when it and every node above it is.</summary>
		public bool IsVisible => UILockVis.IsVisible(this);
		/// <summary>Locked when it or any node above it is.</summary>
		public bool IsLocked => UILockVis.IsLocked(this);
		public bool GetVisibleState(out bool _deactivated) => UILockVis.GetVisibleState(this, out _deactivated);
		public bool GetLockedState(out bool _deactivated) => UILockVis.GetLockedState(this, out _deactivated);

		/// <summary>Whether the layer is attached to the view space (rather than placed in the UI tree).</summary>
		public bool IsViewspace() => parent is GMRoomUI ui && ui.viewspaceChildren.Contains(this);
	}

	/// <summary>A UI layer that runs a filter or effect over what is below it.</summary>
	[DataContract]
	public class GMRUIEffectLayer : GMRUIContainer, IEffectLayer
	{
		private string m_effectType;
		[DataMember]
		public string effectType { get { return GetValue(m_effectType); } set { SetValueAndThrowChange(value, ref m_effectType); } }
		private bool m_effectEnabled = true;
		[DataMember]
		public bool effectEnabled { get { return GetValue(m_effectEnabled); } set { SetValueAndThrowChange(value, ref m_effectEnabled); } }
		private ResourceList<GMEffectProp> m_properties = new ResourceList<GMEffectProp>();
		[DataMember]
		public ResourceList<GMEffectProp> properties { get { return GetValue(m_properties); } set { SetValueAndAlwaysThrowChange(value, ref m_properties); } }

		public override bool AcceptsChildType(Type _type) => false;
	}

	/// <summary>
	/// The project's UI: the tree of UI layers drawn over the rooms, the layers attached to the
	/// view space, and every instance placed in them.
	/// </summary>
	[DataContract]
	public class GMRoomUI : GMRUIContainer, IUILayerLockVis
	{
		private ResourceList<ResourceBase> m_viewspaceChildren = new ResourceList<ResourceBase>();
		[DataMember]
		public ResourceList<ResourceBase> viewspaceChildren { get { return GetValue(m_viewspaceChildren); } set { SetValueAndAlwaysThrowChange(value, ref m_viewspaceChildren); } }
		private bool m_visible = true;
		[DataMember]
		public bool visible { get { return GetValue(m_visible); } set { SetValueAndThrowChange(value, ref m_visible); } }
		private bool m_locked;
		[DataMember]
		public bool locked { get { return GetValue(m_locked); } set { SetValueAndThrowChange(value, ref m_locked); } }

		public bool IsVisible => visible;
		public bool GetVisibleState(out bool _deactivated) { _deactivated = false; return visible; }
		public bool GetLockedState(out bool _deactivated) { _deactivated = false; return locked; }

		/// <summary>While set, the instance list is not rebuilt for each change (e.g. during a bulk move).</summary>
		public bool SuspendInstanceListUpdates { get; set; }

		public override bool NameMustBeUnique() => true;

		/// <summary>Only UI containers go at the root of the tree.</summary>
		public static bool CanAddLayerType(Type _type) => typeof(GMRUIContainer).IsAssignableFrom(_type) && !typeof(GMRoomUI).IsAssignableFrom(_type);
		public override bool AcceptsChildType(Type _type) => CanAddLayerType(_type);

		/// <summary>Every UI container of the tree and of the view space, parents before their children.</summary>
		public List<GMRUIContainer> GetAllLayers()
			=> GetResources(ContainerSorting.None, true).Concat(viewspaceChildren.OfType<GMRUIContainer>().SelectMany(_v => new ResourceBase[] { _v }.Concat(_v.GetResources(ContainerSorting.None, true))))
				.OfType<GMRUIContainer>().ToList();

		public IEnumerable<GMRUILayer> GetUILayers() => GetAllLayers().OfType<GMRUILayer>();

		/// <summary>Every instance placed anywhere in the UI.</summary>
		public IEnumerable<GMRInstance> allInstances => GetAllLayers().SelectMany(_l => _l.children.OfType<GMRInstance>());
		public IEnumerable<GMRInstance> AllInstances() => allInstances;

		/// <summary>Attaches a UI container to the view space at _index.</summary>
		public bool InsertResourceToViewspace(ResourceBase _res, int _index)
		{
			if (!(_res is GMRUIContainer) || _res == this) return false;
			viewspaceChildren.Remove(_res);
			viewspaceChildren.Insert(Math.Clamp(_index, 0, viewspaceChildren.Count), _res);
			_res.parent = this;
			Throw_Change(nameof(viewspaceChildren));
			return true;
		}

		public bool AddResourceToViewspace(ResourceBase _res) => InsertResourceToViewspace(_res, viewspaceChildren.Count);
	}

	public partial class GMRInstance
	{
		/// <summary>The project UI the instance is placed in; null for an instance of a room.</summary>
		public GMRoomUI OwnerRoomUI { get { for (ResourceBase r = parent; r != null; r = r.parent) if (r is GMRoomUI ui) return ui; return null; } }
	}
}
