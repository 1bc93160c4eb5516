/*
 * Exposes a path layer's model fields to editing code. Each getter reads straight from the wrapped
 * model, and each setter writes back to it only after checks. Most setters drop the write if the
 * model is locked, then pass the new value to Validation.Validate and store it only when that
 * returns true. The paired view reads the same model fields but has no setters.
 */
using System;
using SolbeTec.Resources;
using System.ComponentModel;

using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	#region GMRPathLayer_Controller
		[SolbeTec.Inspector.Inspectable(name="GMRPathLayer", order=396)]
	public class GMRPathLayer_Controller: GMRLayer_Controller{
		
		#region internal accessors
		/// <summary>
		/// Reinterprets the shared model reference as the path-layer model. The as cast yields null
		/// for any other model type, and every property below would then throw
		/// NullReferenceException.
		/// </summary>
		private GMRPathLayer_Model objectModel {
			get {
				return this.m_pObject as GMRPathLayer_Model;
			}
		}		
		internal override Type ModelType {
			get {
				return typeof(GMRPathLayer_Model);
			}
		}
		/// <summary>
		/// Fetched from the model's own view member on each call; null when that member is not a
		/// GMRPathLayer_View.
		/// </summary>
		public GMRPathLayer_View view {
			get {
				return this.m_pObject.view as GMRPathLayer_View;
			}
		}
		/// <summary>
		/// Reports the base controller type rather than this class, matching parent, which hands
		/// back this same instance typed as the base.
		/// </summary>
		public Type parentType {
			get {
				return typeof(GMRLayer_Controller);
			}
		}
		public GMRLayer_Controller parent {
			get {
				return this;
			}
		}
		#endregion // ACCESSORS
		
		// --------------------- Serialized working fields
		/* start serialised fields*/
		[SolbeTec.Inspector.Inspectable(displayName="parentLayer", tooltipKey="Inspector_Tooltip_parentLayer", order=425)]
		public GMRPathLayer_View parentLayer {
			get {
				return this.objectModel.parentLayer;
			}
			// Unlike the other setters here, this one runs no validation and carries no
			// frozen-check attribute, so only the lock can block it.
			set {
				// A locked model makes each setter a silent no-op: no exception is thrown,
				// validation is not called, and the old value stays.
				if (this.objectModel.locked) {
					return;
				}
				this.objectModel.parentLayer = value;
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="Path", tooltipKey="Inspector_Tooltip_Path", order=436)]
		[SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		public GMPath_Controller Path {
			get {
				return this.objectModel.Path;
			}
			set {
				if (this.objectModel.locked) {
					return;
				}
				// The property name string must match the declared property, or GetProperty
				// returns null; the true argument is passed as the expensive flag. A false result
				// leaves the model unchanged without any error.
				if (SolbeTec.MVC.Validation.Validate<GMPath_Controller>(value, this.GetType().GetProperty("Path"), this.m_pObject, /*expensive*/true))
				{
					this.objectModel.Path = value;
				}
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="kind", tooltipKey="Inspector_Tooltip_kind", order=447)]
		[SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		public int kind {
			get {
				return this.objectModel.kind;
			}
			set {
				if (this.objectModel.locked) {
					return;
				}
				// Same lock-then-validate order as Path, so a value the validator refuses is
				// dropped with no signal to the caller.
				if (SolbeTec.MVC.Validation.Validate<int>(value, this.GetType().GetProperty("kind"), this.m_pObject, /*expensive*/true))
				{
					this.objectModel.kind = value;
				}
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="closed", tooltipKey="Inspector_Tooltip_closed", order=458)]
		[SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		public bool closed {
			get {
				return this.objectModel.closed;
			}
			set {
				if (this.objectModel.locked) {
					return;
				}
				// Both true and false pass through validation, so even toggling closed can be
				// refused.
				if (SolbeTec.MVC.Validation.Validate<bool>(value, this.GetType().GetProperty("closed"), this.m_pObject, /*expensive*/true))
				{
					this.objectModel.closed = value;
				}
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="precision", tooltipKey="Inspector_Tooltip_precision", order=469)]
		[SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		public int precision {
			get {
				return this.objectModel.precision;
			}
			set {
				if (this.objectModel.locked) {
					return;
				}
				if (SolbeTec.MVC.Validation.Validate<int>(value, this.GetType().GetProperty("precision"), this.m_pObject, /*expensive*/true))
				{
					this.objectModel.precision = value;
				}
			}
		}
		[SolbeTec.Inspector.Inspectable(displayName="colour", tooltipKey="Inspector_Tooltip_colour", order=480)]
		[SolbeTec.MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		public Colour colour {
			get {
				return this.objectModel.colour;
			}
			set {
				if (this.objectModel.locked) {
					return;
				}
				// Because the lock is checked before validating, a locked model never triggers the
				// expensive validation call.
				if (SolbeTec.MVC.Validation.Validate<Colour>(value, this.GetType().GetProperty("colour"), this.m_pObject, /*expensive*/true))
				{
					this.objectModel.colour = value;
				}
			}
		}
		/* end serialised fields*/
		public GMRPathLayer_Controller(GMRPathLayer_Model _model):base(_model){
		}
		
		// ----- Clone methods ------
		
		public GMRPathLayer_Controller Clone() {
			// Relies on the base Clone returning an object of this runtime type; the explicit cast
			// throws InvalidCastException if it does not.
			return (GMRPathLayer_Controller)base.Clone();
		}
		
	}
	#endregion // Generated Controller
}
