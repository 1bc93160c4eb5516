/*
 * Exposes a tile layer's model fields to editing code; each getter reads the wrapped model and
 * each setter writes back only when the model is not locked. The placement, tileset view and tile
 * data setters also call Validation.Validate and store the value only when it returns true. The
 * tileset id, parent layer and previous tile size setters skip validation and go straight to the
 * model after the lock check. The matching view reads the same fields without setters.
 */
using System;
using SolbeTec.Resources;
using System.ComponentModel;

using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	#region GMRTileLayer_Controller
		[SolbeTec.Inspector.Inspectable(name="GMRTileLayer", order=748)]
	public class GMRTileLayer_Controller: GMRLayer_Controller{
		
		#region internal accessors
		/// <summary>
		/// The as cast yields null for a model of another type, and every property here then throws
		/// NullReferenceException.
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
		/// <summary>
		/// Looked up through the model's view member on every call; null when that member is some
		/// other view type.
		/// </summary>
		public GMRTileLayer_View view {
			get {
				return this.m_pObject.view as GMRTileLayer_View;
			}
		}
		public Type parentType {
			get {
				return typeof(GMRLayer_Controller);
			}
		}
		/// <summary>
		/// Returns this same instance typed as the base controller, matching parentType.
		/// </summary>
		public GMRLayer_Controller parent {
			get {
				return this;
			}
		}
		#endregion // ACCESSORS
		
		// --------------------- Serialized working fields
		/* start serialised fields*/
		[SolbeTec.Inspector.Inspectable(displayName="parentLayer", tooltipKey="Inspector_Tooltip_parentLayer", order=777)]
		public GMRTileLayer_View parentLayer {
			get {
				return this.objectModel.parentLayer;
			}
			set {
				// A locked model turns each setter into a silent no-op. The lock is checked before
				// any validation, so locked layers never run it.
				if (this.objectModel.locked) {
					return;
				}
				this.objectModel.parentLayer = value;
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="tilesetView", tooltipKey="Inspector_Tooltip_tilesetView", order=788)]
		[SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		public GMTileSet_View tilesetView {
			get {
				return this.objectModel.tilesetView;
			}
			set {
				if (this.objectModel.locked) {
					return;
				}
				// A false result from Validate leaves the model untouched with no error. The
				// string passed to GetProperty must stay equal to the property name.
				if (SolbeTec.MVC.Validation.Validate<GMTileSet_View>(value, this.GetType().GetProperty("tilesetView"), this.m_pObject, /*expensive*/true))
				{
					this.objectModel.tilesetView = value;
				}
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="tilesetId", tooltipKey="Inspector_Tooltip_tilesetId", order=798)]
		public Guid tilesetId {
			get {
				return this.objectModel.tilesetId;
			}
			// tilesetId is stored on its own; nothing in this setter updates tilesetView, and the
			// tilesetView setter does not touch tilesetId.
			set {
				if (this.objectModel.locked) {
					return;
				}
				this.objectModel.tilesetId = value;
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="x", tooltipKey="Inspector_Tooltip_x", order=809)]
		[SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		public int x {
			get {
				return this.objectModel.x;
			}
			set {
				if (this.objectModel.locked) {
					return;
				}
				// x and y are validated and stored separately, so moving a layer takes two calls,
				// and one can be accepted while the other is refused.
				if (SolbeTec.MVC.Validation.Validate<int>(value, this.GetType().GetProperty("x"), this.m_pObject, /*expensive*/true))
				{
					this.objectModel.x = value;
				}
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="y", tooltipKey="Inspector_Tooltip_y", order=820)]
		[SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		public int y {
			get {
				return this.objectModel.y;
			}
			set {
				if (this.objectModel.locked) {
					return;
				}
				if (SolbeTec.MVC.Validation.Validate<int>(value, this.GetType().GetProperty("y"), this.m_pObject, /*expensive*/true))
				{
					this.objectModel.y = value;
				}
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="tiles", tooltipKey="Inspector_Tooltip_tiles", order=831)]
		[SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		public SolbeTec.MVC.TileMap tiles {
			get {
				return this.objectModel.tiles;
			}
			set {
				if (this.objectModel.locked) {
					return;
				}
				// The whole TileMap value is validated as one unit before the model's tiles are
				// replaced.
				if (SolbeTec.MVC.Validation.Validate<SolbeTec.MVC.TileMap>(value, this.GetType().GetProperty("tiles"), this.m_pObject, /*expensive*/true))
				{
					this.objectModel.tiles = value;
				}
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="prev_tilewidth", tooltipKey="Inspector_Tooltip_prev_tilewidth", order=841)]
		public int prev_tilewidth {
			get {
				return this.objectModel.prev_tilewidth;
			}
			// Like tilesetId, prev_tilewidth and prev_tileheight carry no frozen-check attribute
			// and no validation, so any int, including zero or negative, reaches the model when it
			// is unlocked.
			set {
				if (this.objectModel.locked) {
					return;
				}
				this.objectModel.prev_tilewidth = value;
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="prev_tileheight", tooltipKey="Inspector_Tooltip_prev_tileheight", order=851)]
		public int prev_tileheight {
			get {
				return this.objectModel.prev_tileheight;
			}
			set {
				if (this.objectModel.locked) {
					return;
				}
				this.objectModel.prev_tileheight = value;
			}
		}
		/* end serialised fields*/
		public GMRTileLayer_Controller(GMRTileLayer_Model _model):base(_model){
		}
		
		// ----- Clone methods ------
		
		public GMRTileLayer_Controller Clone() {
			// Depends on the base Clone producing a GMRTileLayer_Controller; the explicit cast
			// throws InvalidCastException otherwise.
			return (GMRTileLayer_Controller)base.Clone();
		}
		
	}
	#endregion // Generated Controller
}
