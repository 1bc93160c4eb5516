/*
 * Holds a room's Width, Height and persistent settings, which either follow a parent settings
 * object or keep local values. While inheritRoomSettings is true and a parent is set, each getter
 * reads the parent, and the model subscribes to the parent's OnChange and OnDelete so it can
 * re-raise the parent's changes. Turning inheritance off, or detaching the parent, first runs
 * CopyParent so the backing fields hold the parent's values and nothing visibly jumps. Setting any
 * value breaks inheritance before storing it. Copy, CopyParent and OverwriteWithModel move backing
 * fields across, reporting each changed field either as an event or as a ModelPropertyChange
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMRoomSettings_Model : ModelBase
	{
		/// <summary>
		/// Version stamped by the two plain constructors; the cloning constructor does not set it
		/// here.
		/// </summary>
		static internal MVCVersion LatestMVCVersion => MVCVersion.Parse("1.0");

		/// <summary>
		/// Built lazily through CreateController on first read; the as-cast yields null if the
		/// stored controller is of another type.
		/// </summary>
		public new GMRoomSettings_Controller controller
		{
			get
			{
				if (m_controller == null)
					CreateController();
				return m_controller as GMRoomSettings_Controller;
			}
		}

		/// <summary>
		/// Built lazily through CreateView on first read, cast the same way as the controller.
		/// </summary>
		public new GMRoomSettings_View view
		{
			get
			{
				if (m_view == null)
					CreateView();
				return m_view as GMRoomSettings_View;
			}
		}

		public Type parentType => typeof(ModelBase);
		public ModelBase parent => this;

		private GMRoomSettings_View m_parentSettings = null;
		public GMRoomSettings_View parentSettings
		{
			get { return this.m_parentSettings; }
			set
			{
				// Ignored while locked or deleted, and when the new parent compares equal to the
				// current one, so re-assigning the same object raises no change.
				if (!this.m_locked && !this.m_deleted && !ComparePropertyValue(value, parentSettings))
				{
					// if setting to null, we need to convert inherited properties
					if (value == null && parentSettings != null)
					{
						// Inherited values live only in the parent, so they are frozen into the
						// backing fields before the reference is dropped; the flag is then
						// cleared.
						if (inheritRoomSettings)
							CopyParent();
						inheritRoomSettings = false;
					}

					// remove callbacks from old one
					if (m_parentSettings != null)
					{
						m_parentSettings.OnChange -= parentSettingsChanged;
						m_parentSettings.OnDelete -= parentSettingsDeleted;
					}

					this.m_parentSettings = value;

					if (m_parentSettings != null)
					{
						m_parentSettings.OnChange += parentSettingsChanged;
						m_parentSettings.OnDelete += parentSettingsDeleted;
					}
					
					this.Dirty = true;
					Throw_OnChange("parentSettings");
					
					// refresh if inheriting
					if (inheritRoomSettings)
						CopyParent();
				}
			}
		}

		/// <summary>
		/// Re-raises a parent's change under the parent's own property name only when inheriting,
		/// since only then do this model's getters read through; it always raises the name with a
		/// parentSettings. prefix. A parent Width change while inheriting raises Width and
		/// parentSettings.Width and marks this model dirty.
		/// </summary>
		private void parentSettingsChanged(object _sender, string _property)
		{
			if (!this.m_deleted)
			{
				if (inheritRoomSettings)
				{
					// throw property changes for the inherited class
					Throw_OnChange(_property);
					Dirty = true;
				}

				// also throw property changes for the parent class
				Throw_OnChange("parentSettings." + _property);
			}
		}

		private void parentSettingsDeleted(object _sender)
		{
			// Routed through the setter so the events are unhooked and inherited values are
			// frozen; the setter skips this if the model is locked or deleted.
			parentSettings = null;
		}
		
		private bool m_inheritRoomSettings = true;
		[DataMember]
		public bool inheritRoomSettings
		{
			get
			{
				// With no parent the flag reads false whatever is stored, which makes every getter
				// fall back to local values.
				if (parentSettings == null)
				{
					return false;
				}
				
				return (bool)GetConfigProperty("inheritRoomSettings", m_inheritRoomSettings);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, inheritRoomSettings))
				{
					// On a real change exactly one of these is true: prevInheritance for true to
					// false, nextInheritance for false to true.
					bool prevInheritance = inheritRoomSettings && !value;
					bool nextInheritance = !inheritRoomSettings && value;
					
					if (prevInheritance) // If we are setting the object as de-inherited, copy parents settings to these ones
					{
						var currAction = UndoManager.CurrentAction;
						// When this change is being recorded as an undo step, undoing it turns
						// inheritance back on.
						if (currAction != null && currAction.ActionState == eUndoActionState.Creating)
						{
							currAction.OnUndoActionComplete += () => inheritRoomSettings = true;
						}
						
						// Must run while the flag is still true, because CopyParent does nothing
						// once inheritance is off.
						CopyParent(); // copy the parent values before we switch off the inheritance flag
					}
					
					SetConfigProperty("inheritRoomSettings", value, ref m_inheritRoomSettings);
					Throw_OnChange("inheritRoomSettings");
					
					if (nextInheritance) // If we are setting the object back to inherit, need to call copyparent values
					{
						var currAction = UndoManager.CurrentAction;
						// Likewise, redoing the recorded step re-enables inheritance.
						if (currAction != null && currAction.ActionState == eUndoActionState.Creating)
						{
							currAction.OnRedoActionComplete += () => inheritRoomSettings = true;
						}
						
						CopyParent(); // copy the parent values
					}
				}
			}
		}

		private int m_Width = 1024;
		[DataMember]
		public int Width
		{
			get
			{
				if (inheritRoomSettings && parentSettings != null)
				{ 
					return parentSettings.Width;
				}
				
				return (int)GetConfigProperty("Width", m_Width);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, Width))
				{
					// The comparison above used the parent's value, so setting an unchanged
					// inherited value does nothing. Otherwise inheritance is switched off first,
					// which copies every parent value locally, and then only Width is overwritten:
					// with a parent at 1366x768, setting Width to 1920 leaves the room 1920 wide
					// and 768 high.
					if (inheritRoomSettings)
					{
						inheritRoomSettings = false;
					}
	
					SetConfigProperty("Width", value, ref m_Width);
					Throw_OnChange("Width");
				}
			}
		}

		private int m_Height = 768;
		[DataMember]
		public int Height
		{
			get
			{
				if (inheritRoomSettings && parentSettings != null)
				{ 
					return parentSettings.Height;
				}
				
				return (int)GetConfigProperty("Height", m_Height);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, Height))
				{
					if (inheritRoomSettings)
					{
						inheritRoomSettings = false;
					}
	
					SetConfigProperty("Height", value, ref m_Height);
					Throw_OnChange("Height");
				}
			}
		}

		private bool m_persistent = false;
		[DataMember]
		public bool persistent
		{
			get
			{
				if (inheritRoomSettings && parentSettings != null)
				{ 
					return parentSettings.persistent;
				}
				
				return (bool)GetConfigProperty("persistent", m_persistent);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, persistent))
				{
					if (inheritRoomSettings)
					{
						inheritRoomSettings = false;
					}
	
					SetConfigProperty("persistent", value, ref m_persistent);
					Throw_OnChange("persistent");
				}
			}
		}



		public GMRoomSettings_Model()
		{
			m_modelName = "GMRoomSettings";
			m_mvcversion = LatestMVCVersion;
		}
		public GMRoomSettings_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMRoomSettings";
			m_mvcversion = LatestMVCVersion;
		}

		
		public GMRoomSettings_Model(Guid _id, ModelManager _pModelManager, GMRoomSettings_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRoomSettings";
		}
		
		  

		/// <summary>
		/// Assigns backing fields straight from the source, bypassing lock checks and inheritance,
		/// and raises events only for fields that differ.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
		
			base.Copy(_copyModel, _sendEvents);
			
			var _tc = _copyModel as GMRoomSettings_Model;
			if (_tc != null)
			{
				if (this.m_inheritRoomSettings != _tc.m_inheritRoomSettings)
				{
					this.m_inheritRoomSettings = _tc.m_inheritRoomSettings;
					if (_sendEvents)
					  Throw_OnChange("inheritRoomSettings");
				}
				if (this.m_Width != _tc.m_Width)
				{
					this.m_Width = _tc.m_Width;
					if (_sendEvents)
					  Throw_OnChange("Width");
				}
				if (this.m_Height != _tc.m_Height)
				{
					this.m_Height = _tc.m_Height;
					if (_sendEvents)
					  Throw_OnChange("Height");
				}
				if (this.m_persistent != _tc.m_persistent)
				{
					this.m_persistent = _tc.m_persistent;
					if (_sendEvents)
					  Throw_OnChange("persistent");
				}
				
			}
		}
		
		/// <summary>
		/// Compares against the parent's effective values through its getters rather than its
		/// fields; does nothing without a parent or when not inheriting.
		/// </summary>
		public override void CopyParent(bool _sendEvents = true)
		{
			
			base.CopyParent(_sendEvents);
			
			var _tc = parentSettings;
			if (_tc != null && inheritRoomSettings)
			{
				if (this.m_Width != _tc.Width)
				{
					this.m_Width = _tc.Width;
					if (_sendEvents)
					  Throw_OnChange("Width");
				}
				if (this.m_Height != _tc.Height)
				{
					this.m_Height = _tc.Height;
					if (_sendEvents)
					  Throw_OnChange("Height");
				}
				if (this.m_persistent != _tc.persistent)
				{
					this.m_persistent = _tc.persistent;
					if (_sendEvents)
					  Throw_OnChange("persistent");
				}
			}
		}

		/// <summary>
		/// Same field transfer as Copy, but each change is recorded in _changeList for the caller
		/// instead of being raised as an event.
		/// </summary>
		internal override void OverwriteWithModel (ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
		
			base.OverwriteWithModel (_copyModel, _changeList);
			
			var _tc = _copyModel as GMRoomSettings_Model;
			if (_tc != null)
			{
				
				if (this.m_inheritRoomSettings != _tc.m_inheritRoomSettings)
				{
					this.m_inheritRoomSettings = _tc.m_inheritRoomSettings;
					_changeList.Add(new ModelPropertyChange(this, "inheritRoomSettings"));
				}
				
				if (this.m_Width != _tc.m_Width)
				{
					this.m_Width = _tc.m_Width;
					_changeList.Add(new ModelPropertyChange(this, "Width"));
				}
				
				if (this.m_Height != _tc.m_Height)
				{
					this.m_Height = _tc.m_Height;
					_changeList.Add(new ModelPropertyChange(this, "Height"));
				}
				
				if (this.m_persistent != _tc.m_persistent)
				{
					this.m_persistent = _tc.m_persistent;
					_changeList.Add(new ModelPropertyChange(this, "persistent"));
				}
				
			}
		}

		/// <summary>
		/// Contributes no nested models beyond those the base class returns.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels ()
		{
			List<ModelBase> list = base.AllSubMVCModels();
			
			
			return list;
		}
		
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMRoomSettings_Controller));
		}
		
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMRoomSettings_View));
		}

		/// <summary>
		/// The model holds no references of its own to release, so these three hooks stay empty.
		/// </summary>
		internal override void DeleteMVCObjectReferences ()
		{
			
		}

		internal override void DestroyMVCObjectReferences ()
		{
			
		}

		internal override void DisposeMVCObjectReferences ()
		{
			
		}

		internal override void PushConfig_Collections (string _configName)
		{
			base.PushConfig_Collections (_configName);
			
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		protected override void MVCConfigsFunction(MethodBase _method, System.Object [] _params){}
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas){}
		

		/// <summary>
		/// Narrows the base clone to this type.
		/// </summary>
		public new GMRoomSettings_Model Clone()
		{
			return (GMRoomSettings_Model)base.Clone();
		}
	}
}
