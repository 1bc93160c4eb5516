/*
 * Wraps a room model in two facades: an editable controller for the inspector and a read-only
 * view. Every controller property forwards to the model property of the same name and drops writes
 * while the model is locked; Width and Height must also pass Validation.Validate. Sub-model lists
 * are returned as fresh lists of the sub-models' controllers or views, with null entries skipped,
 * and list setters turn controllers back into models by looking up each id in the ModelManager.
 * The remaining methods pass straight through to the model.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Shown in the inspector under the name GMRoom; each property below carries its own name,
	/// tooltip key and number in the same way.
	/// </summary>
	[Inspectable("GMRoom", null, 1922, IsLocalised = false)]
	public class GMRoom_Controller : GMResource_Controller
	{
		/// <summary>
		/// Cast from the wrapped object on every access; it is null if that object is not a room
		/// model.
		/// </summary>
		GMRoom_Model objectModel => m_pObject as GMRoom_Model;
		internal override Type ModelType => typeof(GMRoom_Model);

		/// <summary>
		/// The room's view comes from the wrapped object and is cast, so it is null if that
		/// object's view is not a GMRoom_View.
		/// </summary>
		public new GMRoom_View view => m_pObject.view as GMRoom_View;		
		public Type parentType => typeof(GMResource_Controller);
		public GMResource_Controller parent => this;
		
		[Inspectable("sequenceId", "Inspector_Tooltip_sequenceId", 1951, IsLocalised = false)]
		public Guid sequenceId
		{
			get => objectModel.sequenceId;
			set
			{
				// A write made while the model is locked is dropped without an error; the same
				// guard is repeated in each setter below.
				if (!objectModel.locked)
				{
					objectModel.sequenceId = value;
				}
			}
		}

		[Inspectable("volume", "Inspector_Tooltip_volume", 1961, IsLocalised = false)]
		public float volume
		{
			get => objectModel.volume;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.volume = value;
				}
			}
		}

		[Inspectable("IsDnD", "Inspector_Tooltip_IsDnD", 1971, IsLocalised = false)]
		public bool IsDnD
		{
			get => objectModel.IsDnD;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.IsDnD = value;
				}
			}
		}

		[Inspectable("parentRoom", "Inspector_Tooltip_parentRoom", 1981, IsLocalised = false)]
		public GMRoom_View parentRoom
		{
			get => objectModel.parentRoom;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.parentRoom = value;
				}
			}
		}

		[Inspectable("parentId", "Inspector_Tooltip_parentId", 1991, IsLocalised = false)]
		public Guid parentId
		{
			get => objectModel.parentId;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.parentId = value;
				}
			}
		}

		[Inspectable("views", "Inspector_Tooltip_views", 2001, IsLocalised = false)]
		public List<GMRView_Controller> views
		{
			get
			{
				// A null list in the model reads as null rather than as an empty list.
				if (objectModel.views == null)
				{ 
					return null;
				}
				
				// A new list is built on each read, holding each model's controller; null models
				// are left out, so the count can be lower than the model's, and edits to the
				// returned list do not reach the model.
				var result = new List<GMRView_Controller>();
				foreach (var model in objectModel.views)
				{
					if (model != null)
						result.Add(model.controller);
				}
				return result;
			}
			set
			{
				if (!objectModel.locked)
				{
					// Assigning null clears the model's list rather than emptying it.
					if (value == null) 
					{
						objectModel.views = null;
					}
					else
					{
						// The replacement keeps the input order and resolves each controller to
						// its model by id.
						List<GMRView_Model> temp = new List<GMRView_Model>();

						foreach (var comp in value)
						{
							temp.Add(m_pObject.ModelManager.FindObject<GMRView_Model>(comp.id));
						}
						objectModel.views = temp;
					}
				}
			}
		}

		[Inspectable("updatingLayers", "Inspector_Tooltip_updatingLayers", 2011, IsLocalised = false)]
		public bool updatingLayers
		{
			get => objectModel.updatingLayers;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.updatingLayers = value;
				}
			}
		}

		[Inspectable("updatingDepths", "Inspector_Tooltip_updatingDepths", 2021, IsLocalised = false)]
		public bool updatingDepths
		{
			get => objectModel.updatingDepths;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.updatingDepths = value;
				}
			}
		}

		[Inspectable("layers", "Inspector_Tooltip_layers", 2031, IsLocalised = false)]
		public List<GMRLayer_Controller> layers
		{
			get
			{
				if (objectModel.layers == null)
				{ 
					return null;
				}
				
				var result = new List<GMRLayer_Controller>();
				foreach (var model in objectModel.layers)
				{
					if (model != null)
						result.Add(model.controller);
				}
				return result;
			}
			set
			{
				if (!objectModel.locked)
				{
					if (value == null) 
					{
						objectModel.layers = null;
					}
					else
					{
						// Same id lookup as for views, here resolving layer controllers to layer
						// models.
						List<GMRLayer_Model> temp = new List<GMRLayer_Model>();

						foreach (var comp in value)
						{
							temp.Add(m_pObject.ModelManager.FindObject<GMRLayer_Model>(comp.id));
						}
						objectModel.layers = temp;
					}
				}
			}
		}

		[Inspectable("inheritLayers", "Inspector_Tooltip_inheritLayers", 2041, IsLocalised = false)]
		public bool inheritLayers
		{
			get => objectModel.inheritLayers;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.inheritLayers = value;
				}
			}
		}

		[Inspectable("creationCodeFile", "Inspector_Tooltip_creationCodeFile", 2051, IsLocalised = false)]
		public string creationCodeFile
		{
			get => objectModel.creationCodeFile;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.creationCodeFile = value;
				}
			}
		}

		[Inspectable("instanceCreationOrderIDs", "Inspector_Tooltip_instanceCreationOrderIDs", 2061, IsLocalised = false)]
		public List<Guid> instanceCreationOrderIDs
		{
			get
			{
				if (objectModel.instanceCreationOrderIDs == null)
				{ 
					return null;
				}
				
				// Copied so the caller never shares the model's list.
				return new List<Guid>(objectModel.instanceCreationOrderIDs);
			}
			set
			{
				if (!objectModel.locked)
				{
					if (value == null) 
					{
						objectModel.instanceCreationOrderIDs = null;
					}
					else
					{
						// Stored as a copy, so later changes to the caller's list do not reach the
						// model.
						objectModel.instanceCreationOrderIDs = new List<Guid>(value);
					}
				}
			}
		}

		[Inspectable("instanceCreationOrder", "Inspector_Tooltip_instanceCreationOrder", 2071, IsLocalised = false)]
		public List<GMRInstance_Controller> instanceCreationOrder
		{
			get
			{
				if (objectModel.instanceCreationOrder == null)
				{ 
					return null;
				}
				
				// A shallow copy: the list is new, but it holds the same controller objects the
				// model stores.
				return new List<GMRInstance_Controller>(objectModel.instanceCreationOrder);
			}
			set
			{
				if (!objectModel.locked)
				{
					if (value == null) 
					{
						objectModel.instanceCreationOrder = null;
					}
					else
					{
						objectModel.instanceCreationOrder = new List<GMRInstance_Controller>(value);
					}
				}
			}
		}

		/// <summary>
		/// Declares the allowed range of 1 to 999999 for Width.
		/// </summary>
		[LocalisedRange(1, 999999, LocaliseErrorMessage = "Validate_Range")]
		[Inspectable("Width", "Inspector_Tooltip_Width", 2082, IsLocalised = false)]
		public int Width
		{
			get => objectModel.Width;
			set
			{
				// The value goes to Validation.Validate together with this property's
				// PropertyInfo, found by the name string, and the wrapped object; the model
				// changes only when that call returns true, so the string must keep matching the
				// property name.
				if (   !objectModel.locked 
				    && Validation.Validate<int>(value, GetType().GetProperty("Width"), m_pObject, true))
				{
					objectModel.Width = value;
				}
			}
		}

		[LocalisedRange(1, 999999, LocaliseErrorMessage = "Validate_Range")]
		[Inspectable("Height", "Inspector_Tooltip_Height", 2093, IsLocalised = false)]
		public int Height
		{
			get => objectModel.Height;
			set
			{
				// Same check as Width, with the property found by the name Height.
				if (   !objectModel.locked 
				    && Validation.Validate<int>(value, GetType().GetProperty("Height"), m_pObject, true))
				{
					objectModel.Height = value;
				}
			}
		}

		[Inspectable("persistent", "Inspector_Tooltip_persistent", 2103, IsLocalised = false)]
		public bool persistent
		{
			get => objectModel.persistent;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.persistent = value;
				}
			}
		}

		[Inspectable("enableViews", "Inspector_Tooltip_enableViews", 2113, IsLocalised = false)]
		public bool enableViews
		{
			get => objectModel.enableViews;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.enableViews = value;
				}
			}
		}

		[Inspectable("clearViewBackground", "Inspector_Tooltip_clearViewBackground", 2123, IsLocalised = false)]
		public bool clearViewBackground
		{
			get => objectModel.clearViewBackground;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.clearViewBackground = value;
				}
			}
		}

		[Inspectable("clearDisplayBuffer", "Inspector_Tooltip_clearDisplayBuffer", 2133, IsLocalised = false)]
		public bool clearDisplayBuffer
		{
			get => objectModel.clearDisplayBuffer;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.clearDisplayBuffer = value;
				}
			}
		}

		[Inspectable("PhysicsWorld", "Inspector_Tooltip_PhysicsWorld", 2143, IsLocalised = false)]
		public bool PhysicsWorld
		{
			get => objectModel.PhysicsWorld;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.PhysicsWorld = value;
				}
			}
		}

		[Inspectable("PhysicsWorldGravityX", "Inspector_Tooltip_PhysicsWorldGravityX", 2153, IsLocalised = false)]
		public float PhysicsWorldGravityX
		{
			get => objectModel.PhysicsWorldGravityX;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.PhysicsWorldGravityX = value;
				}
			}
		}

		[Inspectable("PhysicsWorldGravityY", "Inspector_Tooltip_PhysicsWorldGravityY", 2163, IsLocalised = false)]
		public float PhysicsWorldGravityY
		{
			get => objectModel.PhysicsWorldGravityY;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.PhysicsWorldGravityY = value;
				}
			}
		}

		[Inspectable("PhysicsWorldPixToMeters", "Inspector_Tooltip_PhysicsWorldPixToMeters", 2173, IsLocalised = false)]
		public float PhysicsWorldPixToMeters
		{
			get => objectModel.PhysicsWorldPixToMeters;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.PhysicsWorldPixToMeters = value;
				}
			}
		}

		[Inspectable("inheritCode", "Inspector_Tooltip_inheritCode", 2183, IsLocalised = false)]
		public bool inheritCode
		{
			get => objectModel.inheritCode;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.inheritCode = value;
				}
			}
		}

		[Inspectable("inheritCreationOrder", "Inspector_Tooltip_inheritCreationOrder", 2193, IsLocalised = false)]
		public bool inheritCreationOrder
		{
			get => objectModel.inheritCreationOrder;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.inheritCreationOrder = value;
				}
			}
		}

		[Inspectable("inheritRoomSettings", "Inspector_Tooltip_inheritRoomSettings", 2203, IsLocalised = false)]
		public bool inheritRoomSettings
		{
			get => objectModel.inheritRoomSettings;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.inheritRoomSettings = value;
				}
			}
		}

		[Inspectable("inheritViewSettings", "Inspector_Tooltip_inheritViewSettings", 2213, IsLocalised = false)]
		public bool inheritViewSettings
		{
			get => objectModel.inheritViewSettings;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.inheritViewSettings = value;
				}
			}
		}

		[Inspectable("inheritPhysicsSettings", "Inspector_Tooltip_inheritPhysicsSettings", 2223, IsLocalised = false)]
		public bool inheritPhysicsSettings
		{
			get => objectModel.inheritPhysicsSettings;
			set
			{
				if (!objectModel.locked)
				{
					objectModel.inheritPhysicsSettings = value;
				}
			}
		}

		/// <summary>
		/// Read-only: the settings sub-model can be reached and edited through its controller but
		/// not replaced from here, and it reads as null when the room has none.
		/// </summary>
		[Inspectable("roomSettings", "Inspector_Tooltip_roomSettings", 2233, IsLocalised = false)]
		public GMRoomSettings_Controller roomSettings 
		{
			get
			{
				if (objectModel.roomSettings == null)
				{
					return null;
				}
				return objectModel.roomSettings.controller;
			}
		}

		/// <summary>
		/// Same read-only pattern for the view settings sub-model.
		/// </summary>
		[Inspectable("viewSettings", "Inspector_Tooltip_viewSettings", 2242, IsLocalised = false)]
		public GMRoomViewSettings_Controller viewSettings 
		{
			get
			{
				if (objectModel.viewSettings == null)
				{
					return null;
				}
				return objectModel.viewSettings.controller;
			}
		}

		/// <summary>
		/// Same read-only pattern for the physics settings sub-model.
		/// </summary>
		[Inspectable("physicsSettings", "Inspector_Tooltip_physicsSettings", 2251, IsLocalised = false)]
		public GMRoomPhysicsSettings_Controller physicsSettings 
		{
			get
			{
				if (objectModel.physicsSettings == null)
				{
					return null;
				}
				return objectModel.physicsSettings.controller;
			}
		}


        public GMRoom_Controller(GMRoom_Model _model) : base(_model) {}

		/// <summary>
		/// Narrows the base clone to this type.
		/// </summary>
		public new GMRoom_Controller Clone()
		{
			return (GMRoom_Controller)base.Clone();
		}	

		
		// BEGIN NON_AUTOGEN

		public void UpdateLayers(List<GMRLayer_Controller> _newlayers, Dictionary<GMRLayer_Controller, List<GMRLayer_Controller>> _subchanges)
		{
			// Passes the new layer list and the dictionary of per-layer lists straight to the
			// model; unlike the property setters, none of these methods checks the lock here.
			objectModel.UpdateLayers(_newlayers, _subchanges);
		}

		public void UnhookLayerInheritance(List<GMRLayer_View> _parentLayers, bool _onlyBrokenInheritance)
		{
			// The parent layers and the flag are handed to the model unchanged.
			objectModel.UnhookLayerInheritance(_parentLayers, _onlyBrokenInheritance);
		}
		public void UnhookItemInheritance(GMRLayer_View _parentLayer, List<GMRItem_View> _parentItems, bool _onlyBrokenInheritance)
		{
			objectModel.UnhookItemInheritance(_parentLayer, _parentItems, _onlyBrokenInheritance);
		}

		public void OnLayerUndoComplete()
		{
			objectModel.OnLayerUndoComplete();
		}

		internal void UpdateLayerDepths(bool _overrideUserDepths)
		{
			// Internal, so only code in the same assembly can request a depth update.
			objectModel.UpdateLayerDepths(_overrideUserDepths);
		}

		// END NON_AUTOGEN


		public string CreationCode (String _config = null)
		{
			return objectModel.CreationCode (null);
		}
		

		public GMRInstance_Controller  RetrieveInstance (Guid _id)
		{
			// Returns whatever the model finds for the id.
			return objectModel.RetrieveInstance (_id);
		}
		

		public void SetLayersOwnerRoom ()
		{
			objectModel.SetLayersOwnerRoom ();
		}
		

		public void UpdateInstanceCreationOrder ()
		{
			objectModel.UpdateInstanceCreationOrder ();
		}
		


	}
	/// <summary>
	/// Read-only counterpart of the controller: it exposes the same values with no setters, and so
	/// no lock checks, and reaches sub-models through their views instead of their controllers.
	/// </summary>
	public class GMRoom_View : GMResource_View
	{
		GMRoom_Model objectModel => m_pObject as GMRoom_Model;
		internal override Type ModelType => typeof(GMRoom_Model);

		public Type parentType => typeof(GMResource_View);
		public GMResource_View parent => this;
		
		public Guid sequenceId => objectModel.sequenceId;

		public float volume => objectModel.volume;

		public bool IsDnD => objectModel.IsDnD;

		public GMRoom_View parentRoom => objectModel.parentRoom;

		public Guid parentId => objectModel.parentId;

		public List<GMRView_View> views
		{
			get
			{
				// A null list in the model reads as null, not as an empty list.
				if (objectModel.views == null)
				{ 
					return null;
				}
				
				// Rebuilt on each read from each model's view, skipping null entries.
				var result = new List<GMRView_View>();
				foreach (var model in objectModel.views)
				{
					if (model != null)
						result.Add(model.view);
				}
				return result;
			}
		}

		public bool updatingLayers => objectModel.updatingLayers;

		public bool updatingDepths => objectModel.updatingDepths;

		public List<GMRLayer_View> layers
		{
			get
			{
				if (objectModel.layers == null)
				{ 
					return null;
				}
				
				// Rebuilt on each read the same way for layers.
				var result = new List<GMRLayer_View>();
				foreach (var model in objectModel.layers)
				{
					if (model != null)
						result.Add(model.view);
				}
				return result;
			}
		}

		public bool inheritLayers => objectModel.inheritLayers;

		public string creationCodeFile => objectModel.creationCodeFile;

		public List<Guid> instanceCreationOrderIDs
		{
			get
			{
				if (objectModel.instanceCreationOrderIDs == null)
				{ 
					return null;
				}
				
				// Copied so the caller never shares the model's list.
				return new List<Guid>(objectModel.instanceCreationOrderIDs);
			}
		}

		/// <summary>
		/// Unlike the other collections, this one holds controllers even on the view, because the
		/// model stores them that way.
		/// </summary>
		public List<GMRInstance_Controller> instanceCreationOrder
		{
			get
			{
				if (objectModel.instanceCreationOrder == null)
				{ 
					return null;
				}
				
				return new List<GMRInstance_Controller>(objectModel.instanceCreationOrder);
			}
		}

		public int Width => objectModel.Width;

		public int Height => objectModel.Height;

		public bool persistent => objectModel.persistent;

		public bool enableViews => objectModel.enableViews;

		public bool clearViewBackground => objectModel.clearViewBackground;

		public bool clearDisplayBuffer => objectModel.clearDisplayBuffer;

		public bool PhysicsWorld => objectModel.PhysicsWorld;

		public float PhysicsWorldGravityX => objectModel.PhysicsWorldGravityX;

		public float PhysicsWorldGravityY => objectModel.PhysicsWorldGravityY;

		public float PhysicsWorldPixToMeters => objectModel.PhysicsWorldPixToMeters;

		public bool inheritCode => objectModel.inheritCode;

		public bool inheritCreationOrder => objectModel.inheritCreationOrder;

		public bool inheritRoomSettings => objectModel.inheritRoomSettings;

		public bool inheritViewSettings => objectModel.inheritViewSettings;

		public bool inheritPhysicsSettings => objectModel.inheritPhysicsSettings;

		/// <summary>
		/// Null when the room has no settings model; otherwise that model's view, which
		/// GMRoomSettings_Model creates on first read.
		/// </summary>
		public GMRoomSettings_View roomSettings
		{
			get
			{ 
				if (objectModel.roomSettings == null)
				{
					return null;
				}
				
				return objectModel.roomSettings.view; 
			}
		}

		public GMRoomViewSettings_View viewSettings
		{
			get
			{ 
				if (objectModel.viewSettings == null)
				{
					return null;
				}
				
				return objectModel.viewSettings.view; 
			}
		}

		public GMRoomPhysicsSettings_View physicsSettings
		{
			get
			{ 
				if (objectModel.physicsSettings == null)
				{
					return null;
				}
				
				return objectModel.physicsSettings.view; 
			}
		}


        public GMRoom_View(GMRoom_Model _model) : base(_model) {}

		/// <summary>
		/// Narrows the base clone to this type.
		/// </summary>
		public new GMRoom_View Clone()
		{
			return (GMRoom_View)base.Clone();
		}	



		public string CreationCode (String _config = null)
		{
			return objectModel.CreationCode (null);
		}
		

		public GMRInstance_Controller  RetrieveInstance (Guid _id)
		{
			// Returns whatever the model finds for the id.
			return objectModel.RetrieveInstance (_id);
		}
		

		public void SetLayersOwnerRoom ()
		{
			// Pass-through to the model, which does the work; the same holds for
			// UpdateInstanceCreationOrder below.
			objectModel.SetLayersOwnerRoom ();
		}
		

		public void UpdateInstanceCreationOrder ()
		{
			objectModel.UpdateInstanceCreationOrder ();
		}
		


	}
}
