/*
 * Gives a typed view onto a GMRoomPhysicsSettings_Model, with the same read-through and
 * locked-guarded setters as the controller but without inspector attributes. Parent links between
 * room settings are held as views of this type. Writes go to the model's setters, so its
 * inheritance and event rules still apply.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	public class GMRoomPhysicsSettings_View : ViewBase
	{
		internal override Type ModelType { get { return typeof(GMRoomPhysicsSettings_Model); } }
		
		/// <summary>
		/// The cast yields null if the wrapped object is not a GMRoomPhysicsSettings_Model.
		/// </summary>
		private GMRoomPhysicsSettings_Model objectModel { get {return m_pObject as GMRoomPhysicsSettings_Model;} }
		
		#region parentSettings
		
		/// <summary>
		/// Setting a parent makes the model listen to that parent's events and copy its values
		/// while inheriting.
		/// </summary>
		public GMRoomPhysicsSettings_View parentSettings {get{ return objectModel.parentSettings;}
					set{ if(!objectModel.locked)
										objectModel.parentSettings = value;}}
		#endregion
		#region inheritPhysicsSettings
		
		public bool inheritPhysicsSettings {get{ return objectModel.inheritPhysicsSettings;}
					set{ if(!objectModel.locked)
										objectModel.inheritPhysicsSettings = value;}} 
		#endregion
		#region PhysicsWorld
		
		public bool PhysicsWorld {get{ return objectModel.PhysicsWorld;}
					set{ if(!objectModel.locked)
										objectModel.PhysicsWorld = value;}} 
		#endregion
		#region PhysicsWorldGravityX
		
		public float PhysicsWorldGravityX {get{ return objectModel.PhysicsWorldGravityX;}
					set{ if(!objectModel.locked)
										objectModel.PhysicsWorldGravityX = value;}} 
		#endregion
		#region PhysicsWorldGravityY
		
		public float PhysicsWorldGravityY {get{ return objectModel.PhysicsWorldGravityY;}
					set{ if(!objectModel.locked)
										objectModel.PhysicsWorldGravityY = value;}} 
		#endregion
        #region PhysicsWorldPixToMeters
		
		public float PhysicsWorldPixToMeters {get{ return objectModel.PhysicsWorldPixToMeters;}
					set{ if(!objectModel.locked)
										objectModel.PhysicsWorldPixToMeters = value;}} 
		#endregion
				/// <summary>
				/// Returns this typed as ViewBase.
				/// </summary>
				public System.Type parentType {  get {  return typeof(ViewBase);  }  }
        public ViewBase parent {  get {  return this;  }  }
		/// <summary>
		/// The model passed in backs every property.
		/// </summary>
		public GMRoomPhysicsSettings_View(GMRoomPhysicsSettings_Model _model) : base(_model)
		{

		}

		/// <summary>
		/// Narrows the base clone to this view type.
		/// </summary>
		public new GMRoomPhysicsSettings_View Clone()
		{
			return (GMRoomPhysicsSettings_View)base.Clone();
		}
		
	}
}
