using System;
using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Inspector;
#pragma warning disable CS1591


namespace SolbeTec.MVCFormat
{
	[InspectableAttribute("GMTileAnimation", null, 2162, IsLocalised = false)]
	public class GMTileAnimation_Controller : ControllerBase
	{
		GMTileAnimation_Model objectModel {
			get {
				return m_pObject as GMTileAnimation_Model;
			}
		}
		internal override Type ModelType {
			get {
				return typeof(GMTileAnimation_Model);
			}
		}
		public GMTileAnimation_View view {
			get {
				return m_pObject.view as GMTileAnimation_View;
			}
		}
		public new Type parentType {
			get {
				return typeof(ControllerBase);
			}
		}
		public ControllerBase parent {
			get {
				return this;
			}
		}		[LocalisedStringLength(1, 999, LocaliseErrorMessage="Validate_NameLength")]
		[InspectableAttribute("name", "Inspector_Tooltip_name", 2192, IsLocalised = false)]
		public string name {
			get {
				return objectModel.name;
			}
			set {
				// The lock is checked first, then the name must be 1 to 999 characters long, or
				// the edit is dropped.
				if (!objectModel.locked && Validation.Validate<string>(value, GetType().GetProperty("name"), m_pObject, true) == true)
				{
					objectModel.name = value;
				}
			}
		}
		[InspectableAttribute("frames", "Inspector_Tooltip_frames", 2202, IsLocalised = false)]
		public List<uint> frames {
			// Copies in both directions keep callers from changing the model's list without going
			// through its setter.
			get {
				if (objectModel.frames == null)
					return null;
				return new List<uint>(objectModel.frames);
			}
			set {
				if (!objectModel.locked)
				{
					if (value == null) {
						objectModel.frames = null;
						return;
					}
					// The setter always rebuilds the owner's frame data, even when the new list is
					// equal to the old one.
					objectModel.frames = new List<uint>(value);
				}
			}
		}
		[InspectableAttribute("ownerTileSet", "Inspector_Tooltip_ownerTileSet", 2212, IsLocalised = false)]
		public GMTileSet_View ownerTileSet {
			get {
				return objectModel.ownerTileSet;
			}
		}

		public GMTileAnimation_Controller(GMTileAnimation_Model _model) : base(_model)
		{
		}

		#region Methods
		///<summary>
		///<para>Creates a new GMTileAnimation_Controller that is a clone of the model that this controller </para>
		///<para>accesses.This function is here for completeness and to allow both controllers and </para>
		///<para>models to be cloned that will work on controller lists etc etc.</para>
		///</summary>
		public GMTileAnimation_Controller Clone()
		{
			// Named frames from the model. Each read returns a new list.
			return base.Clone() as GMTileAnimation_Controller;
		}
		///<summary>
		///<para>Retrieve the amount of frames for a given layout of the spritesheet.</para>
		///</summary>
		///<returns> The amount of frames for this animation.</para>
		///</returns>
		public int GetFrameCount()
		{
			return objectModel.GetFrameCount();
		}
		#endregion
	}
}
#pragma warning restore CS1591
