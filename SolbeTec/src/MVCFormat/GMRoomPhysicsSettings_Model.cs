/*
 * Stores room physics settings: a world flag, X and Y gravity, and a pixel-to-metres scale. The
 * values can be inherited from a parent settings view. While inheriting with a parent set, each
 * getter returns the parent's value; setting any value locally switches inheritance off.
 * CopyParent copies the parent's current values into the local fields, so values stay the same
 * when inheritance ends or the parent is removed. Events from the parent are relayed as this
 * model's own. Turning inheritance on or off during an undo action registers a callback that
 * restores inheritance once that action's undo (on) or redo (off) completes.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMRoomPhysicsSettings_Model : ModelBase
	{
		#region Versioning
		/// <summary>
		/// Version stamped into m_mvcversion by the two non-clone constructors.
		/// </summary>
		internal new static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
		#endregion

		#region Constructor

		public GMRoomPhysicsSettings_Model()
			: base()
		{
			m_modelName = "GMRoomPhysicsSettings";

			m_mvcversion = LatestMVCVersion;
		}

		public GMRoomPhysicsSettings_Model(Guid _id, ModelManager _pModelManager)
			: base(_id, _pModelManager)
		{
			m_modelName = "GMRoomPhysicsSettings";

			m_mvcversion = LatestMVCVersion;
		}

		/// <param name="_cloneModel">- Model who's properties will be copied over</param>
		public GMRoomPhysicsSettings_Model(Guid _id, ModelManager _pModelManager, GMRoomPhysicsSettings_Model _cloneModel)
			: base(_id, _pModelManager, _cloneModel)
		{
			// The clone constructor sets only the model name.
			m_modelName = "GMRoomPhysicsSettings";
		}

		/// <summary>
		/// Copies the inherit flag and the four local values, but not parentSettings. Each field
		/// raises its event only when it differs and _sendEvents is true.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);

			GMRoomPhysicsSettings_Model copyModel = _copyModel as GMRoomPhysicsSettings_Model;
			if (copyModel != null)
			{
								if (this.m_inheritPhysicsSettings != copyModel.m_inheritPhysicsSettings)
				{
					this.m_inheritPhysicsSettings = copyModel.m_inheritPhysicsSettings;
					if (_sendEvents)
						Throw_OnChange("inheritPhysicsSettings");
				}
								if (this.m_PhysicsWorld != copyModel.m_PhysicsWorld)
				{
					this.m_PhysicsWorld = copyModel.m_PhysicsWorld;
					if (_sendEvents)
						Throw_OnChange("PhysicsWorld");
				}
								if (this.m_PhysicsWorldGravityX != copyModel.m_PhysicsWorldGravityX)
				{
					this.m_PhysicsWorldGravityX = copyModel.m_PhysicsWorldGravityX;
					if (_sendEvents)
						Throw_OnChange("PhysicsWorldGravityX");
				}
								if (this.m_PhysicsWorldGravityY != copyModel.m_PhysicsWorldGravityY)
				{
					this.m_PhysicsWorldGravityY = copyModel.m_PhysicsWorldGravityY;
					if (_sendEvents)
						Throw_OnChange("PhysicsWorldGravityY");
				}
								if (this.m_PhysicsWorldPixToMeters != copyModel.m_PhysicsWorldPixToMeters)
				{
					this.m_PhysicsWorldPixToMeters = copyModel.m_PhysicsWorldPixToMeters;
					if (_sendEvents)
						Throw_OnChange("PhysicsWorldPixToMeters");
				}
							}
		}

		/// <summary>
		/// Copies the parent's values into the local fields while inheriting; the flag itself is
		/// not touched. Example: parent gravity Y is 9.8 and the field holds 10; the field becomes
		/// 9.8 and a "PhysicsWorldGravityY" event fires.
		/// </summary>
		public override void CopyParent(bool _sendEvents = true)
		{
			base.CopyParent(_sendEvents);

			if (this.parentSettings != null)
			{
				if (this.inheritPhysicsSettings)
				{
										if (this.m_PhysicsWorld != this.parentSettings.PhysicsWorld)
					{
						this.m_PhysicsWorld = this.parentSettings.PhysicsWorld;
						if (_sendEvents)
							Throw_OnChange("PhysicsWorld");
					}
										if (this.m_PhysicsWorldGravityX != this.parentSettings.PhysicsWorldGravityX)
					{
						this.m_PhysicsWorldGravityX = this.parentSettings.PhysicsWorldGravityX;
						if (_sendEvents)
							Throw_OnChange("PhysicsWorldGravityX");
					}
										if (this.m_PhysicsWorldGravityY != this.parentSettings.PhysicsWorldGravityY)
					{
						this.m_PhysicsWorldGravityY = this.parentSettings.PhysicsWorldGravityY;
						if (_sendEvents)
							Throw_OnChange("PhysicsWorldGravityY");
					}
										if (this.m_PhysicsWorldPixToMeters != this.parentSettings.PhysicsWorldPixToMeters)
					{
						this.m_PhysicsWorldPixToMeters = this.parentSettings.PhysicsWorldPixToMeters;
						if (_sendEvents)
							Throw_OnChange("PhysicsWorldPixToMeters");
					}
									}
			}
		}

		/// <summary>
		/// Same fields as Copy, but changes are collected in _changeList instead of raising events.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);

			GMRoomPhysicsSettings_Model copyModel = _copyModel as GMRoomPhysicsSettings_Model;
			if (copyModel != null)
			{
								if (this.m_inheritPhysicsSettings != copyModel.m_inheritPhysicsSettings)
				{
					this.m_inheritPhysicsSettings = copyModel.m_inheritPhysicsSettings;
					_changeList.Add(new ModelPropertyChange(this, "inheritPhysicsSettings"));
				}
								if (this.m_PhysicsWorld != copyModel.m_PhysicsWorld)
				{
					this.m_PhysicsWorld = copyModel.m_PhysicsWorld;
					_changeList.Add(new ModelPropertyChange(this, "PhysicsWorld"));
				}
								if (this.m_PhysicsWorldGravityX != copyModel.m_PhysicsWorldGravityX)
				{
					this.m_PhysicsWorldGravityX = copyModel.m_PhysicsWorldGravityX;
					_changeList.Add(new ModelPropertyChange(this, "PhysicsWorldGravityX"));
				}
								if (this.m_PhysicsWorldGravityY != copyModel.m_PhysicsWorldGravityY)
				{
					this.m_PhysicsWorldGravityY = copyModel.m_PhysicsWorldGravityY;
					_changeList.Add(new ModelPropertyChange(this, "PhysicsWorldGravityY"));
				}
								if (this.m_PhysicsWorldPixToMeters != copyModel.m_PhysicsWorldPixToMeters)
				{
					this.m_PhysicsWorldPixToMeters = copyModel.m_PhysicsWorldPixToMeters;
					_changeList.Add(new ModelPropertyChange(this, "PhysicsWorldPixToMeters"));
				}
							}
		}

		/// <summary>
		/// Gets a list of models that are owned by this model.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			// The base list is returned with nothing added.
			List<ModelBase> ownedModels = base.AllSubMVCModels();


			return ownedModels;
		}

        #endregion

        #region Properties

        #region parentSettings

        /// <summary>
        /// A null value means no parent, and inheritPhysicsSettings then reads false.
        /// </summary>
        private GMRoomPhysicsSettings_View m_parentSettings = null;

				public GMRoomPhysicsSettings_View parentSettings { get { return this.m_parentSettings; } set {
						if (!m_locked && !m_deleted)
						{
														if (!(ComparePropertyValue(value, this.parentSettings)))
							{
								// When an existing parent is cleared, its values are copied while
								// it is still reachable, then inheritance is turned off. This must
								// come before m_parentSettings is replaced, because CopyParent
								// reads parentSettings.
								if (value == null && this.parentSettings != null)
								{
										if (this.inheritPhysicsSettings)
											CopyParent(true);
										this.inheritPhysicsSettings = false;
								}
								
									// Moves the event subscriptions so only the current parent can
									// reach this model.
									if(m_parentSettings != null)
									{
										m_parentSettings.OnChange -= parentSettingsChanged;
										m_parentSettings.OnDelete -= parentSettingsDeleted;
									}

									m_parentSettings = value;

									if(m_parentSettings != null)
									{
										m_parentSettings.OnChange += parentSettingsChanged;
										m_parentSettings.OnDelete += parentSettingsDeleted;
									}

									Dirty = true;
								Throw_OnChange("parentSettings");
									// With a new parent and inheritance on, the local fields take
									// the parent's values right away.
									if (this.inheritPhysicsSettings)
										CopyParent(true);
									
							}
						}
					}
				}

				/// <summary>
				/// While inheriting, a parent change is also this model's change, so it is
				/// re-raised under the same name and marks the model dirty. The "parentSettings."
				/// form is raised either way.
				/// </summary>
				private void parentSettingsChanged(object _sender, string _property)
				{
					if(!m_deleted)
					{
												if(inheritPhysicsSettings){
						Throw_OnChange(_property);
						Dirty = true;
					}
					Throw_OnChange("parentSettings."+_property);
				}
				}
				/// <summary>
				/// Clearing through the setter copies the deleted parent's values before the link
				/// is dropped.
				/// </summary>
				private void parentSettingsDeleted(object _sender)
				{
					parentSettings = null;
				}
			#endregion
		#region inheritPhysicsSettings

		private bool m_inheritPhysicsSettings = true;

		[DataMember]
		public bool inheritPhysicsSettings {get{
			// The stored flag counts only while a parent exists; with no parent this reads false
			// even if the field is true.
			if(this.parentSettings != null)
				return (bool)GetConfigProperty("inheritPhysicsSettings", m_inheritPhysicsSettings);
				return false;
		}set{ 
			if (!m_locked && !m_deleted)
			{
				if (!(ComparePropertyValue(value, this.inheritPhysicsSettings)))
				{
										// Both flags are taken from the current getter before the
										// new value is stored.
										bool fromInherit = this.inheritPhysicsSettings == true && value == false;
					bool toInherit = this.inheritPhysicsSettings == false && value == true;

					if (fromInherit)
					{
						// If an undo action is being recorded, a callback is registered that sets
						// inheritance back to true once that action's undo completes.
						UndoAction action = UndoManager.CurrentAction;
						if (action != null && action.ActionState == eUndoActionState.Creating)
						{
							action.OnUndoActionComplete += delegate {
								inheritPhysicsSettings = true;
							};
						}
											// Runs while the flag is still true, so CopyParent
											// copies the parent's values into the fields before
											// inheritance ends; after the store it would copy
											// nothing.
											CopyParent();
					}

					this.SetConfigProperty<bool>("inheritPhysicsSettings", value, ref m_inheritPhysicsSettings);
				Throw_OnChange("inheritPhysicsSettings");

					// Runs after the flag is stored, so CopyParent sees inheritance on and fills
					// the fields from the parent.
					if (toInherit)
					{
						UndoAction action = UndoManager.CurrentAction;
						if (action != null && action.ActionState == eUndoActionState.Creating)
						{
							action.OnRedoActionComplete += delegate {
								inheritPhysicsSettings = true;
							};
						}
											CopyParent();
					}

				}
			}
		}}
		#endregion
		#region PhysicsWorld

		private bool m_PhysicsWorld = false;

		[DataMember]
		public bool PhysicsWorld {get{
			if(inheritPhysicsSettings && this.parentSettings != null)
				return this.parentSettings.PhysicsWorld;
				return (bool)GetConfigProperty("PhysicsWorld", m_PhysicsWorld);
		}set{ 
			if (!m_locked && !m_deleted)
			{
				if (!(ComparePropertyValue(value, this.PhysicsWorld)))
				{
										// Compares against the effective value. Example: while
										// inheriting a parent gravity Y of 9.8, setting 5 turns
										// inheritance off (the field becomes 9.8), then the field
										// is set to 5.
										if (inheritPhysicsSettings)
						inheritPhysicsSettings = false;
					this.SetConfigProperty<bool>("PhysicsWorld", value, ref m_PhysicsWorld);
				Throw_OnChange("PhysicsWorld");
				}
			}
		}}
		#endregion
		#region PhysicsWorldGravityX

		/// <summary>
		/// Local value used when not inheriting or when no parent is set.
		/// </summary>
		private float m_PhysicsWorldGravityX = 0.0f;

		[DataMember]
		public float PhysicsWorldGravityX {get{
			if(inheritPhysicsSettings && this.parentSettings != null)
				return this.parentSettings.PhysicsWorldGravityX;
				return (float)GetConfigProperty("PhysicsWorldGravityX", m_PhysicsWorldGravityX);
		}set{ 
			if (!m_locked && !m_deleted)
			{
				if (!(ComparePropertyValue(value, this.PhysicsWorldGravityX)))
				{
										if (inheritPhysicsSettings)
						inheritPhysicsSettings = false;
					this.SetConfigProperty<float>("PhysicsWorldGravityX", value, ref m_PhysicsWorldGravityX);
				Throw_OnChange("PhysicsWorldGravityX");
				}
			}
		}}
		#endregion
		#region PhysicsWorldGravityY

		private float m_PhysicsWorldGravityY = 10.0f;

		[DataMember]
		public float PhysicsWorldGravityY {get{
			if(inheritPhysicsSettings && this.parentSettings != null)
				return this.parentSettings.PhysicsWorldGravityY;
				return (float)GetConfigProperty("PhysicsWorldGravityY", m_PhysicsWorldGravityY);
		}set{ 
			if (!m_locked && !m_deleted)
			{
				if (!(ComparePropertyValue(value, this.PhysicsWorldGravityY)))
				{
										if (inheritPhysicsSettings)
						inheritPhysicsSettings = false;
					this.SetConfigProperty<float>("PhysicsWorldGravityY", value, ref m_PhysicsWorldGravityY);
				Throw_OnChange("PhysicsWorldGravityY");
				}
			}
		}}
		#endregion
		#region PhysicsWorldPixToMeters

		private float m_PhysicsWorldPixToMeters = 0.1f;

		[DataMember]
		public float PhysicsWorldPixToMeters {get{
			if(inheritPhysicsSettings && this.parentSettings != null)
				return this.parentSettings.PhysicsWorldPixToMeters;
				return (float)GetConfigProperty("PhysicsWorldPixToMeters", m_PhysicsWorldPixToMeters);
		}set{ 
			if (!m_locked && !m_deleted)
			{
				if (!(ComparePropertyValue(value, this.PhysicsWorldPixToMeters)))
				{
										if (inheritPhysicsSettings)
						inheritPhysicsSettings = false;
					this.SetConfigProperty<float>("PhysicsWorldPixToMeters", value, ref m_PhysicsWorldPixToMeters);
				Throw_OnChange("PhysicsWorldPixToMeters");
				}
			}
		}}
		#endregion
		/// <summary>
		/// Created on first access through CreateAccess.
		/// </summary>
		public new GMRoomPhysicsSettings_Controller controller { get
			  			{ 
				if (m_controller == null)
					CreateController();
				return m_controller as GMRoomPhysicsSettings_Controller;
			}
		}
        public new GMRoomPhysicsSettings_View view { get
					{ 
				if (m_view == null)
					CreateView();
				return m_view as GMRoomPhysicsSettings_View;
			}
		}
                        public System.Type parentType {  get {  return typeof(ModelBase);  }  }
        public ModelBase parent {  get {  return this;  }  }
        #endregion

        #region Construction

        protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMRoomPhysicsSettings_Controller));
		}

		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMRoomPhysicsSettings_View));
		}

        #endregion

        #region Destruction

        /// <summary>
        /// The three destruction overrides have empty bodies.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
		{
	    }

		internal override void DestroyMVCObjectReferences()
		{
		}

		internal override void DisposeMVCObjectReferences()
		{
		}
        #endregion

        #region Config System
        
                /// <summary>
                /// Config push and pop defer to the base.
                /// </summary>
                internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

        internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}
		
        /// <summary>
        /// Both config hooks have empty bodies.
        /// </summary>
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
		{
		}
		
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// Narrows the base clone to this model type.
		/// </summary>
		public new GMRoomPhysicsSettings_Model Clone()
		{
			return (GMRoomPhysicsSettings_Model)base.Clone();
		}

        #endregion
    }
}
