using System;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// A controller for a moment resource.
	/// </summary>
    [Inspectable( "GMMoment", null, 335, IsLocalised = false )]
	public class GMMoment_Controller : GMResource_Controller
	{
		private GMMoment_Model objectModel { get { return m_pObject as GMMoment_Model; } }
        internal override Type ModelType { get { return typeof( GMMoment_Model ); } }
    	/// <summary>
    	/// The cast warpper to a view object.
    	/// </summary>
    	/// <return>
    	/// The view object for the corresponding controller.
    	/// </return>
    	public new GMMoment_View view { get { return m_pObject.view as GMMoment_View; } }
        /// <inheritdoc cref="MVC.Controller.parentType" />
        public Type parentType { get { return typeof( GMResource_Controller ); } }
        /// <inheritdoc cref="MVC.Controller.parent" />
        public new GMResource_Controller parent { get { return this; } }

		[Inspectable( "moment", "Inspector_Tooltip_moment", 364, IsLocalised = false )]
		public int moment
		{
			get
			{
				return objectModel.moment;
			}
			set
			{
				// Like the other setters, a locked model ignores the new moment value.
				if ( objectModel.locked == false )
				{
					objectModel.moment = value;
				}
			}
		}

		[Inspectable( "evnt", "Inspector_Tooltip_evnt", 374, IsLocalised = false )]
		public GMEvent_Controller evnt
		{
			get
			{
				// A moment without an event reports null rather than a controller.
				if ( objectModel.evnt == null ) return null;
				else return objectModel.evnt.controller;
			}
			set
			{
				if ( objectModel.locked == false )
				{
					// The model stores the event found by id in its own ModelManager, not the
					// controller passed in, so an id unknown there leaves evnt null; a null value
					// throws before the lookup.
					objectModel.evnt = m_pObject.ModelManager.FindObject<GMEvent_Model>(value.id);
				}
			}
		}

    	/// <summary>
    	/// Instantiate a controller for the underlying model object.
    	/// </summary>
    	/// <param name="_model">The underlying model container for this object.</param>
    	public GMMoment_Controller( GMMoment_Model _model ) : base( _model )
    	{
    	}
    	
    	/// <summary>
    	/// Return a copy of this controller object and its underlying objects.
    	/// </summary>
    	/// <return>
    	/// Another controller (and its underlying objects) which is a copy of this one.
    	/// </return>
    	public new GMMoment_Controller Clone()
    	{
    		return (GMMoment_Controller)base.Clone();
    	}
	}

	/// <summary>
	/// The view for a corresponding moment.
	/// </summary>
	public class GMMoment_View : GMResource_View
	{
    	private GMMoment_Model objectModel { get { return m_pObject as GMMoment_Model; } }
        internal override Type ModelType { get { return typeof( GMMoment_Model ); } }

        /// <inheritdoc cref="MVC.View.parentType" />
        public Type parentType { get { return typeof( GMResource_View ); } }

        /// <inheritdoc cref="MVC.View.parent" />
        public new GMResource_View parent { get { return this; } }

        public int moment
        {
            get
            {
                return objectModel.moment;
            }
        }

        public GMEvent_View evnt
        {
            get
            {
                if ( objectModel.evnt == null ) return null;
                else return objectModel.evnt.view;
            }
        }
    	/// <summary>
    	/// Instantiate a view for the underlying model object.
    	/// </summary>
    	/// <param name="_model">The underlying model container for this object.</param>
    	public GMMoment_View( GMMoment_Model _model ) : base( _model )
    	{
    	}
    	
    	/// <summary>
    	/// Return a copy of this view object and its underlying objects.
    	/// </summary>
    	/// <return>
    	/// Another view (and its underlying objects) which is a copy of this one.
    	/// </return>
    	public new GMMoment_View Clone()
    	{
    		return (GMMoment_View)base.Clone();
    	}
	}
	
	/// <summary>
	/// A controller for a TimeLine resource.
	/// </summary>
    [Inspectable( "GMTimeline", null, 892, IsLocalised = false )]
	public class GMTimeline_Controller : GMResource_Controller
	{
		private GMTimeline_Model objectModel { get { return m_pObject as GMTimeline_Model; } }
        internal override Type ModelType { get { return typeof( GMTimeline_Model ); } }
    	/// <summary>
    	/// The cast warpper to a view object.
    	/// </summary>
    	/// <return>
    	/// The view object for the corresponding controller.
    	/// </return>
    	public new GMTimeline_View view { get { return m_pObject.view as GMTimeline_View; } }
        /// <inheritdoc cref="MVC.Controller.parentType" />
        public Type parentType { get { return typeof( GMResource_Controller ); } }
        /// <inheritdoc cref="MVC.Controller.parent" />
        public new GMResource_Controller parent { get { return this; } }

		[Inspectable( "momentList", "Inspector_Tooltip_momentList", 921, IsLocalised = false )]
		public System.Collections.Generic.List<GMMoment_Controller> momentList
		{
			get
			{
				if ( objectModel.momentList == null ) return null;
				// A fresh list is built on each read, so adding or removing entries in it does not
				// change the timeline.
				var l = new System.Collections.Generic.List<GMMoment_Controller>();
				foreach( var it in objectModel.momentList )
				{
					// Null entries in the model are skipped, so the result can be shorter than the
					// stored list; with one null in three moments the count is 2.
					if ( it != null ) l.Add( it.controller );
				}
				return l;
			}
			set
			{
				if ( objectModel.locked == false )
				{
					// Null clears the list to null, not to an empty list, matching what the getter
					// returns.
					if ( value == null ) objectModel.momentList = null;
					else
					{
						var l = new System.Collections.Generic.List<GMMoment_Model>();
						foreach( var it in value )
						{
					        // Each moment is resolved by id in this model's manager and added even
					        // when not found, so a missing id stores a null entry that the getters
					        // then skip; a null item in value throws.
					        l.Add( m_pObject.ModelManager.FindObject<GMMoment_Model>(it.id) );
						}
						// The whole list is replaced at once, after every lookup has run.
						objectModel.momentList = l;
					}
				}
			}
		}

    	/// <summary>
    	/// Instantiate a controller for the underlying model object.
    	/// </summary>
    	/// <param name="_model">The underlying model container for this object.</param>
    	public GMTimeline_Controller( GMTimeline_Model _model ) : base( _model )
    	{
    	}
    	
    	/// <summary>
    	/// Return a copy of this controller object and its underlying objects.
    	/// </summary>
    	/// <return>
    	/// Another controller (and its underlying objects) which is a copy of this one.
    	/// </return>
    	public new GMTimeline_Controller Clone()
    	{
    		return (GMTimeline_Controller)base.Clone();
    	}
	}

	/// <summary>
	/// The view for a corresponding timeline.
	/// </summary>
	public class GMTimeline_View : GMResource_View
	{
    	private GMTimeline_Model objectModel { get { return m_pObject as GMTimeline_Model; } }
        internal override Type ModelType { get { return typeof( GMTimeline_Model ); } }

        /// <inheritdoc cref="MVC.View.parentType" />
        public Type parentType { get { return typeof( GMResource_View ); } }

        /// <inheritdoc cref="MVC.View.parent" />
        public new GMResource_View parent { get { return this; } }

        public System.Collections.Generic.List<GMMoment_View> momentList
        {
            get
            {
                if ( objectModel.momentList == null ) return null;
                var l = new System.Collections.Generic.List<GMMoment_View>();
                foreach( var it in objectModel.momentList )
                {
                    // Same filtering as the controller, so views and controllers list the same
                    // moments.
                    if ( it != null ) l.Add( it.view );
                }
                return l;
            }
        }
    	/// <summary>
    	/// Instantiate a view for the underlying model object.
    	/// </summary>
    	/// <param name="_model">The underlying model container for this object.</param>
    	public GMTimeline_View( GMTimeline_Model _model ) : base( _model )
    	{
    	}
    	
    	/// <summary>
    	/// Return a copy of this view object and its underlying objects.
    	/// </summary>
    	/// <return>
    	/// Another view (and its underlying objects) which is a copy of this one.
    	/// </return>
    	public new GMTimeline_View Clone()
    	{
    		return (GMTimeline_View)base.Clone();
    	}
	}
}
