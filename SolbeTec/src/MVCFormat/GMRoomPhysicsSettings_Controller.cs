/*
 * Exposes room physics settings to the inspector. Each property reads from the wrapped
 * GMRoomPhysicsSettings_Model, and its setter passes a value on only when the model is not locked.
 * The model's own setters then apply their lock, delete and inheritance rules. A value set here
 * therefore behaves like one set directly on the model: changing any physics value while
 * inheriting turns inheritance off.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMRoomPhysicsSettings", IsLocalised = false)]
	public class GMRoomPhysicsSettings_Controller : ControllerBase
	{
		internal override Type ModelType { get { return typeof(GMRoomPhysicsSettings_Model); } }

		/// <summary>
		/// The cast yields null if the wrapped object is not a GMRoomPhysicsSettings_Model.
		/// </summary>
		private GMRoomPhysicsSettings_Model objectModel { get {return m_pObject as GMRoomPhysicsSettings_Model;} }

		public new GMRoomPhysicsSettings_View view { get { return m_pObject.view as GMRoomPhysicsSettings_View; } }

		#region parentSettings
		
		[Inspectable("parentSettings", "Inspector_Tooltip_parentSettings", IsLocalised = false)]
		public GMRoomPhysicsSettings_View parentSettings {get{ return objectModel.parentSettings;}
					// The model setter subscribes to the new parent's events and copies its values
					// if inheriting.
					set{ if(!objectModel.locked)
							objectModel.parentSettings = value;}
		}

		#endregion
		#region inheritPhysicsSettings

		[Inspectable("inheritPhysicsSettings", "Inspector_Tooltip_inheritPhysicsSettings", IsLocalised = false)]
		public bool inheritPhysicsSettings {get{ return objectModel.inheritPhysicsSettings;}
					// Turning this off snapshots the parent's values into the model first; turning
					// it on pulls them in.
					set{ if(!objectModel.locked)
							objectModel.inheritPhysicsSettings = value;} 
		}
		#endregion
		#region PhysicsWorld

		[Inspectable("PhysicsWorld", "Inspector_Tooltip_PhysicsWorld", IsLocalised = false)]
		public bool PhysicsWorld {get{ return objectModel.PhysicsWorld;}
					// While inheriting, a differing value first turns inheritance off and then
					// stores the value.
					set{ if(!objectModel.locked)
							objectModel.PhysicsWorld = value;} 
		}
		#endregion
		#region PhysicsWorldGravityX

		[Inspectable("PhysicsWorldGravityX", "Inspector_Tooltip_PhysicsWorldGravityX", IsLocalised = false)]
		public float PhysicsWorldGravityX {get{ return objectModel.PhysicsWorldGravityX;}
					set{ if(!objectModel.locked)
							objectModel.PhysicsWorldGravityX = value;} 
		}
		#endregion
		#region PhysicsWorldGravityY

		[Inspectable("PhysicsWorldGravityY", "Inspector_Tooltip_PhysicsWorldGravityY", IsLocalised = false)]
		public float PhysicsWorldGravityY {get{ return objectModel.PhysicsWorldGravityY;}
					set{ if(!objectModel.locked)
							objectModel.PhysicsWorldGravityY = value;} 
		}
		#endregion
		#region PhysicsWorldPixToMeters

		[Inspectable("PhysicsWorldPixToMeters", "Inspector_Tooltip_PhysicsWorldPixToMeters", IsLocalised = false)]
		public float PhysicsWorldPixToMeters {get{ return objectModel.PhysicsWorldPixToMeters;}
					set{ if(!objectModel.locked)
							objectModel.PhysicsWorldPixToMeters = value;} 
		}
		#endregion
		/// <summary>
		/// The model passed in is the object every property reads and writes.
		/// </summary>
		public GMRoomPhysicsSettings_Controller(GMRoomPhysicsSettings_Model _model) : base(_model)
		{

		}
				/// <summary>
				/// Returns this typed as ControllerBase, giving a base-typed handle to the same
				/// instance.
				/// </summary>
				public System.Type parentType {  get {  return typeof(ControllerBase);  }  }
        public ControllerBase parent {  get {  return this;  }  }

		/// <summary>
		/// Narrows the base clone to this controller type.
		/// </summary>
		public new GMRoomPhysicsSettings_Controller Clone()
		{
			return (GMRoomPhysicsSettings_Controller)base.Clone();
		}
		
	}
}
