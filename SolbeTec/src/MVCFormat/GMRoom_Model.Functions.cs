using System;
using System.Collections.Generic;
using System.IO;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// The room functions its controller and view forward to: the layer tree (owner, depths,
	/// inheritance from a parent room), the instances in it and their creation order, and the
	/// creation code file.
	/// </summary>
	public partial class GMRoom_Model
	{
		// Automatic layer depths go up in these steps from the top layer.
		private const int LAYER_DEPTH_STEP = 100;

		/// <summary>
		/// Every layer of the room, parents before their sub layers.
		/// </summary>
		private List<GMRLayer_Model> AllLayers()
		{
			List<GMRLayer_Model> all = new List<GMRLayer_Model>();
			AddLayers(layers, all);
			return all;
		}

		private static void AddLayers(List<GMRLayer_Model> _layers, List<GMRLayer_Model> _all)
		{
			if (_layers == null) { return; }
			foreach (GMRLayer_Model layer in _layers)
			{
				if (layer == null) { continue; }
				_all.Add(layer);
				AddLayers(layer.layers, _all);
			}
		}

		private List<GMRInstance_Model> AllInstances()
		{
			List<GMRInstance_Model> all = new List<GMRInstance_Model>();
			foreach (GMRLayer_Model layer in AllLayers())
			{
				GMRInstanceLayer_Model instLayer = layer as GMRInstanceLayer_Model;
				if (instLayer?.instances == null) { continue; }
				foreach (GMRInstance_Model inst in instLayer.instances)
				{
					if (inst != null) { all.Add(inst); }
				}
			}
			return all;
		}

		/// <summary>
		/// Sets the top layers to _newlayers and each layer of _subchanges to its new sub layers,
		/// then owner and depths follow.
		/// </summary>
		public void UpdateLayers(List<GMRLayer_Controller> _newlayers, Dictionary<GMRLayer_Controller, List<GMRLayer_Controller>> _subchanges)
		{
			updatingLayers = true;
			if (_subchanges != null)
			{
				foreach (KeyValuePair<GMRLayer_Controller, List<GMRLayer_Controller>> change in _subchanges)
				{
					GMRLayer_Model layer = change.Key?.BaseModel as GMRLayer_Model;
					if (layer != null) { layer.layers = change.Value?.ConvertAll(_c => _c.BaseModel as GMRLayer_Model); }
				}
			}
			if (_newlayers != null) { layers = _newlayers.ConvertAll(_c => _c.BaseModel as GMRLayer_Model); }
			SetLayersOwnerRoom();
			UpdateLayerDepths(false);
			updatingLayers = false;
		}

		/// <summary>
		/// Cuts the link of layers inheriting from _parentLayers; with _onlyBrokenInheritance, the
		/// link of layers whose parent layer is no longer among _parentLayers instead.
		/// </summary>
		public void UnhookLayerInheritance(List<GMRLayer_View> _parentLayers, bool _onlyBrokenInheritance)
		{
			foreach (GMRLayer_Model layer in AllLayers())
			{
				GMRLayer_View parent = layer.parentLayer;
				if (parent == null) { continue; }
				bool listed = _parentLayers != null && _parentLayers.Contains(parent);
				if (listed != _onlyBrokenInheritance)
				{
					layer.parentLayer = null;
					layer.inheritLayerSettings = false;
					layer.inheritLayerDepth = false;
					layer.inheritSubLayers = false;
				}
			}
		}

		/// <summary>
		/// As UnhookLayerInheritance, for the instances of the layers inheriting _parentLayer.
		/// </summary>
		public void UnhookItemInheritance(GMRLayer_View _parentLayer, List<GMRItem_View> _parentItems, bool _onlyBrokenInheritance)
		{
			foreach (GMRLayer_Model layer in AllLayers())
			{
				GMRInstanceLayer_Model instLayer = layer as GMRInstanceLayer_Model;
				if (instLayer?.instances == null || layer.parentLayer != _parentLayer) { continue; }
				foreach (GMRInstance_Model inst in instLayer.instances)
				{
					GMRItem_View parent = inst?.parentItem;
					if (parent == null) { continue; }
					bool listed = _parentItems != null && _parentItems.Contains(parent);
					if (listed != _onlyBrokenInheritance) { inst.parentItem = null; }
				}
			}
		}

		public void OnLayerUndoComplete()
		{
			SetLayersOwnerRoom();
			UpdateLayerDepths(false);
		}

		/// <summary>
		/// Numbers the layers from the top in steps of LAYER_DEPTH_STEP; a layer whose depth the
		/// user set keeps it (unless _overrideUserDepths) and the layers after it continue from it.
		/// </summary>
		public void UpdateLayerDepths(bool _overrideUserDepths)
		{
			if (updatingDepths) { return; }
			updatingDepths = true;
			int depth = 0;
			foreach (GMRLayer_Model layer in AllLayers())
			{
				if (layer.userdefined_depth && !_overrideUserDepths)
				{
					depth = layer.depth + LAYER_DEPTH_STEP;
					continue;
				}
				if (_overrideUserDepths) { layer.userdefined_depth = false; }
				layer.depth = depth;
				depth += LAYER_DEPTH_STEP;
			}
			updatingDepths = false;
		}

		/// <summary>
		/// The room's creation code, "" when it has no file.
		/// </summary>
		public string CreationCode(string _config = null)
		{
			string path = ResourceManager.GetRoomCreationCodePath(id, _config);
			return path != null && File.Exists(path) ? File.ReadAllText(path) : "";
		}

		public GMRInstance_Controller RetrieveInstance(Guid _id)
		{
			foreach (GMRInstance_Model inst in AllInstances())
			{
				if (inst.id == _id) { return inst.controller; }
			}
			return null;
		}

		public void SetLayersOwnerRoom()
		{
			GMRoom_View owner = view;
			foreach (GMRLayer_Model layer in AllLayers())
			{
				layer.ownerRoom = owner;
			}
		}

		/// <summary>
		/// Keeps the creation order of the instances still in the room and adds new ones at the
		/// end, in layer order.
		/// </summary>
		public void UpdateInstanceCreationOrder()
		{
			List<GMRInstance_Model> all = AllInstances();
			List<GMRInstance_Controller> order = new List<GMRInstance_Controller>();
			HashSet<Guid> present = new HashSet<Guid>();
			foreach (GMRInstance_Model inst in all) { present.Add(inst.id); }
			HashSet<Guid> added = new HashSet<Guid>();
			if (instanceCreationOrder != null)
			{
				foreach (GMRInstance_Controller inst in instanceCreationOrder)
				{
					if (inst != null && present.Contains(inst.id) && added.Add(inst.id)) { order.Add(inst); }
				}
			}
			foreach (GMRInstance_Model inst in all)
			{
				if (added.Add(inst.id)) { order.Add(inst.controller); }
			}
			instanceCreationOrder = order;
			instanceCreationOrderIDs = order.ConvertAll(_i => _i.id);
		}

		/// <summary>
		/// A deleted item leaves the creation order.
		/// </summary>
		public void OnItemDeleted(GMRItem_Model _item)
		{
			if (_item == null || instanceCreationOrder == null) { return; }
			List<GMRInstance_Controller> order = instanceCreationOrder.FindAll(_i => _i != null && _i.id != _item.id);
			if (order.Count == instanceCreationOrder.Count) { return; }
			instanceCreationOrder = order;
			instanceCreationOrderIDs = order.ConvertAll(_i => _i.id);
		}
	}
}
