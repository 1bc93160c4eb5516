/*
 * Gives read-only access to the same track model for display code. Scalar properties read straight
 * through, list properties build a new list from the view of each non-null entry, and tags come
 * back as a shallow copy; no property has a setter. The only methods offered are Clone and the
 * four value lookups, each passing its arguments to the model.
 */
using MVC = SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.MVC.Sequences;
using System;
using System.Collections.Generic;

namespace SolbeTec.MVCFormat
{
	public class GMBaseTrack_View : SolbeTec.MVC.ViewBase
	{
		#region Types, Models and Views

		/// <summary>
		/// Cast with 'as': if the wrapped object is not a GMBaseTrack_Model, every member below
		/// throws NullReferenceException.
		/// </summary>
		private GMBaseTrack_Model objectModel
		{
			get { return m_pObject as GMBaseTrack_Model; }
		}

		override internal System.Type ModelType
		{
			get { return typeof(GMBaseTrack_Model); }
		}

		new public System.Type parentType
		{
			get { return typeof(MVC.ViewBase); }
		}

		/// <summary>
		/// Returns this same instance typed as ViewBase, hiding the base member.
		/// </summary>
		new public MVC.ViewBase parent
		{
			get { return this; }
		}

		#endregion
		
		#region Inspector Properties

		new public System.Collections.Generic.List<SolbeTec.MVC.IModelAccess> ownedResourceModels
		{
			get {
				// A null model list gives null; otherwise the result is a new list of views with
				// null model entries skipped, so [A, null] yields [A.view].
				if(objectModel.ownedResourceModels==null)
				{
					return null;
				}
				List<SolbeTec.MVC.IModelAccess> view = new List<SolbeTec.MVC.IModelAccess>();
				foreach(SolbeTec.MVC.ModelBase model in objectModel.ownedResourceModels)
				{
					if(model != null)
					{
						view.Add(model.view);
					}
				}
				return view;
			}
		}
		new public System.String displayName
		{
			get { return objectModel.displayName; }
		}
		new public System.String name
		{
			get { return objectModel.name; }
		}
		new public System.Int32 nameHashCode
		{
			get { return objectModel.nameHashCode; }
		}
		new public SolbeTec.MVC.Sequences.eBuiltinTrack builtinName
		{
			get { return objectModel.builtinName; }
		}
		new public SolbeTec.MVC.Sequences.eTrackTraits traits
		{
			get { return objectModel.traits; }
		}
		new public SolbeTec.MVC.Sequences.eInterpolationMode interpolation
		{
			get { return objectModel.interpolation; }
		}
		new public System.Collections.Generic.List<SolbeTec.MVC.Sequences.ITag> tags
		{
			get {
				if(objectModel.tags==null)
				{
					return null;
				}
				// Shallow copy: the list is new, but the ITag objects in it are the model's.
				return new System.Collections.Generic.List<ITag>(objectModel.tags);
			}
		}
		new public System.Boolean allowChildren
		{
			get { return objectModel.allowChildren; }
		}
		new public System.Boolean allowParameters
		{
			get { return objectModel.allowParameters; }
		}
		new public System.Boolean allowReorder
		{
			get { return objectModel.allowReorder; }
		}
		/// <summary>
		/// Unlike the other track-typed members of this class, this returns the parent's
		/// controller, not its view.
		/// </summary>
		new public SolbeTec.MVCFormat.GMBaseTrack_Controller parentTrack
		{
			get { return objectModel.parentTrack; }
		}
		new public System.Collections.Generic.List<SolbeTec.MVCFormat.GMBaseTrack_View> tracks
		{
			get {
				if(objectModel.tracks==null)
				{
					return null;
				}
				List<SolbeTec.MVCFormat.GMBaseTrack_View> view = new List<SolbeTec.MVCFormat.GMBaseTrack_View>();
				// Child track models are mapped to their views in order, and null entries are
				// skipped.
				foreach(SolbeTec.MVCFormat.GMBaseTrack_Model model in objectModel.tracks)
				{
					if(model != null)
					{
						view.Add(model.view);
					}
				}
				return view;
			}
		}
		new public System.Collections.Generic.List<SolbeTec.MVCFormat.GMEvent_View> events
		{
			get {
				if(objectModel.events==null)
				{
					return null;
				}
				List<SolbeTec.MVCFormat.GMEvent_View> view = new List<SolbeTec.MVCFormat.GMEvent_View>();
				// Event models are mapped to event views the same way, and null entries are
				// dropped.
				foreach(SolbeTec.MVCFormat.GMEvent_Model model in objectModel.events)
				{
					if(model != null)
					{
						view.Add(model.view);
					}
				}
				return view;
			}
		}
		new public System.Boolean hasCanvasElement
		{
			get { return objectModel.hasCanvasElement; }
		}
		new public System.Boolean isCanvasElementPersistent
		{
			get { return objectModel.isCanvasElementPersistent; }
		}
		new public System.Boolean isCanvasElementActive
		{
			get { return objectModel.isCanvasElementActive; }
		}
		#endregion
		#region Constructor

		public GMBaseTrack_View(GMBaseTrack_Model _model) : base(_model)
		{
		}

		#endregion

		#region Functions
      
	    /// <summary>
	    /// Explicit cast of the result of base Clone; it throws InvalidCastException if that result
	    /// is another type.
	    /// </summary>
	    public GMBaseTrack_View Clone()
	    {
		    return (GMBaseTrack_View) base.Clone(); 
	    }

        /// <summary>
        /// The same value lookups as the controller offers, passed to the model unchanged.
        /// </summary>
        public virtual System.Object getValue(System.Int32 _channel, System.Single _key, System.Single _length, System.Object _default)
		{
			return objectModel.getValue(_channel, _key, _length, _default);			
		}

        public virtual System.Object getValueWithoutBaseValue(System.Int32 _channel, System.Single _key, System.Single _length, System.Object _default)
		{
			return objectModel.getValueWithoutBaseValue(_channel, _key, _length, _default);			
		}

        public T evalValue<T>(System.Int32 _channel, System.Single _key, System.Single _length, T _default)
		{
			return objectModel.evalValue<T>(_channel, _key, _length, _default);			
		}

        public T evalValueWithoutBaseValue<T>(System.Int32 _channel, System.Single _key, System.Single _length, System.Object _default)
		{
			return objectModel.evalValueWithoutBaseValue<T>(_channel, _key, _length, _default);			
		}


		#endregion
	}
}
