using System;
using System.Collections.Generic;
using SolbeTec.MVC;
#pragma warning disable CS1591


namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Read only access to a tile animation.
	/// </summary>
	public class GMTileAnimation_View : ViewBase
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
		public new Type parentType {
			get {
				return typeof(ViewBase);
			}
		}
		public ViewBase parent {
			get {
				return this;
			}
		}
		public string name {
			get {
				return objectModel.name;
			}
		}
		/// <summary>
		/// A copy is returned, so changes to it never reach the model. A null list is returned as
		/// null.
		/// </summary>
		public List<uint> frames {
			get {
				if (objectModel.frames == null)
					return null;
				return new List<uint>(objectModel.frames);
			}
		}
		public GMTileSet_View ownerTileSet {
			get {
				return objectModel.ownerTileSet;
			}
		}

		public GMTileAnimation_View(GMTileAnimation_Model _model) : base(_model)
		{
		}

		#region Methods
		///<summary>
		///<para>Creates a new GMTileAnimation_View that is a clone of the model that this view </para>
		///<para>accesses.This function is here for completeness and to allow both viewers and </para>
		///<para>models to be cloned that will work on view lists etc etc.</para>
		///</summary>
		public GMTileAnimation_View Clone()
		{
			return base.Clone() as GMTileAnimation_View;
		}
		///<summary>
		///<para>Retrieve the amount of frames for a given layout of the spritesheet.</para>
		///</summary>
		///<returns> The amount of frames for this animation.</para>
		///</returns>
		public int GetFrameCount()
		{
			// Counts the model field, not this view's frames, so configuration overrides are not
			// reflected.
			return objectModel.GetFrameCount();
		}
		#endregion
	}
}
#pragma warning restore CS1591
