/*
 * Gives read-only access to a path layer's fields. Each getter reads the wrapped model at call
 * time, so values follow later changes made through the controller's setters, while nothing here
 * can change them.
 */
using System;
using SolbeTec.Resources;

using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	#region GMRPathLayer_View
		public class GMRPathLayer_View: GMRLayer_View{
		
		#region internal accessors
		/// <summary>
		/// Null when the wrapped object is not a GMRPathLayer_Model, in which case each getter
		/// below throws NullReferenceException.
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
		public GMRPathLayer_View parentLayer {
			get {
				return this.objectModel.parentLayer;
			}
		}
		public GMPath_Controller Path {
			get {
				return this.objectModel.Path;
			}
		}
		public int kind {
			get {
				return this.objectModel.kind;
			}
		}
		public bool closed {
			get {
				return this.objectModel.closed;
			}
		}
		public int precision {
			get {
				return this.objectModel.precision;
			}
		}
		public Colour colour {
			get {
				return this.objectModel.colour;
			}
		}
		/* end serialised fields*/
		public GMRPathLayer_View(GMRPathLayer_Model _model):base(_model){
		}
		
		// ----- Clone methods ------
		
		public GMRPathLayer_View Clone() {
			// The cast assumes the base clone keeps this runtime type, and throws
			// InvalidCastException otherwise.
			return (GMRPathLayer_View)base.Clone();
		}
	}
	#endregion // Generated View
}
