/*
 * Gives read-only access to a tile layer's fields by reading the wrapped model on every call, so
 * values follow changes made through the controller's setters. No setters exist here, so the lock
 * and validation rules never apply to this class.
 */
using System;
using SolbeTec.Resources;

using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	#region GMRTileLayer_View
		public class GMRTileLayer_View: GMRLayer_View{
		
		#region internal accessors
		/// <summary>
		/// Null when the wrapped object is not a GMRTileLayer_Model, and each getter below then
		/// throws NullReferenceException.
		/// </summary>
		private GMRTileLayer_Model objectModel {
			get {
				return this.m_pObject as GMRTileLayer_Model;
			}
		}		
		internal override Type ModelType {
			get {
				return typeof(GMRTileLayer_Model);
			}
		}
		public Type parentType {
			get {
				return typeof(GMRLayer_View);
			}
		}
		public GMRLayer_View parent {
			get {
				return this;
			}
		}
		#endregion // ACCESSORS
		
		// --------------------- Serialized working fields
		/* start serialised fields*/
		public GMRTileLayer_View parentLayer {
			get {
				return this.objectModel.parentLayer;
			}
		}
		public GMTileSet_View tilesetView {
			get {
				return this.objectModel.tilesetView;
			}
		}
		/// <summary>
		/// Read independently of tilesetView; this view does not check that the two refer to the
		/// same tileset.
		/// </summary>
		public Guid tilesetId {
			get {
				return this.objectModel.tilesetId;
			}
		}
		public int x {
			get {
				return this.objectModel.x;
			}
		}
		public int y {
			get {
				return this.objectModel.y;
			}
		}
		/// <summary>
		/// Like every getter here, reads the model's current tiles on each call without caching.
		/// </summary>
		public SolbeTec.MVC.TileMap tiles {
			get {
				return this.objectModel.tiles;
			}
		}
		public int prev_tilewidth {
			get {
				return this.objectModel.prev_tilewidth;
			}
		}
		public int prev_tileheight {
			get {
				return this.objectModel.prev_tileheight;
			}
		}
		/* end serialised fields*/
		public GMRTileLayer_View(GMRTileLayer_Model _model):base(_model){
		}
		
		// ----- Clone methods ------
		
		public GMRTileLayer_View Clone() {
			// The cast assumes the base clone keeps this runtime type and throws
			// InvalidCastException if it does not.
			return (GMRTileLayer_View)base.Clone();
		}
	}
	#endregion // Generated View
}
