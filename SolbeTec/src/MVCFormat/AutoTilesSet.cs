using System;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    // {@inheritDoc}
    [Inspectable( "GMAutoTileSet", null, 2568, IsLocalised = false )]
    public class GMAutoTileSet_Controller : MVC.ControllerBase
    {
        /// <summary>
        /// Null when m_pObject is not a GMAutoTileSet_Model, in which case every property below
        /// throws.
        /// </summary>
        private GMAutoTileSet_Model objectModel { get { return m_pObject as GMAutoTileSet_Model; } }
        internal override Type ModelType { get { return typeof( GMAutoTileSet_Model ); } }
    	/// <summary>
    	/// The cast warpper to a view object.
    	/// </summary>
    	/// <return>
    	/// The view object for the corresponding controller.
    	/// </return>
    	public GMAutoTileSet_View view { get { return m_pObject.view as GMAutoTileSet_View; } }

        /// <inheritdoc cref="MVC.Controller.parentType" />
        public Type parentType { get { return typeof( MVC.ControllerBase ); } }

        /// <inheritdoc cref="MVC.Controller.parent" />
        public MVC.ControllerBase parent { get { return this; } }

        // {@inheritDoc}
        [MVC.LocalisedStringLength( 1, 999, LocaliseErrorMessage = "Validate_NameLength" )]
        [Inspectable( "name", "Inspector_Tooltip_name", 2598, IsLocalised = false )]
        public string name
        {
            get
            {
                return objectModel.name;
            }
            set
            {
                // The rename only happens when the model is unlocked and the value passes the
                // attributes on this property, so a name of 0 or over 999 characters is dropped
                // silently rather than thrown.
                if ( ( objectModel.locked == false ) && MVC.Validation.Validate(value, GetType().GetProperty("name"), m_pObject, true) )
                {
                    objectModel.name = value;
                }
            }
        }
        
        // {@inheritDoc}
        [Inspectable( "tiles", "Inspector_Tooltip_tiles", 2608, IsLocalised = false )]
        public System.Collections.Generic.List<uint> tiles
        {
            get
            {
                if ( objectModel.tiles == null )
                {
                    return null;
                }
                // The inspector gets a copy, so editing the returned list never changes the model
                // or bypasses the lock check; a caller must assign the list back to store changes.
                return new System.Collections.Generic.List<uint>( objectModel.tiles );
            }
            set
            {
                if ( objectModel.locked == false )
                {
                    // A null list is kept as null instead of becoming empty, and a non-null list
                    // is copied so later edits to the caller's list cannot reach the model.
                    if ( value == null ) objectModel.tiles = null;
                    else objectModel.tiles = new System.Collections.Generic.List<uint>(value);
                }
            }
        }
        
        // {@inheritDoc}
        [Inspectable( "closed_edge", "Inspector_Tooltip_closed_edge", 2618, IsLocalised = false )]
        public bool closed_edge
        {
            get
            {
                return objectModel.closed_edge;
            }
            set
            {
                // Writes to a locked set are ignored without an error, the same as for name and
                // tiles.
                if ( objectModel.locked == false )
                {
                    objectModel.closed_edge = value;
                }
            }
        }
        
        // {@inheritDoc}
        [Inspectable( "ownerTileSet", "Inspector_Tooltip_ownerTileSet", 2628, IsLocalised = false )]
        public GMTileSet_View ownerTileSet { get { return objectModel.ownerTileSet; } }

        /// <summary>
        /// Instantiate a controller for the underlying model object.
        /// </summary>
        /// <param name="_model">The underlying model container for this object.</param>
        public GMAutoTileSet_Controller( GMAutoTileSet_Model _model ) : base( _model )
        {
        }
    	
    	/// <summary>
    	/// Return a copy of this controller object and its underlying objects.
    	/// </summary>
    	/// <return>
    	/// Another controller (and its underlying objects) which is a copy of this one.
    	/// </return>
    	public new GMAutoTileSet_Controller Clone()
    	{
    		return (GMAutoTileSet_Controller)base.Clone();
    	}
    	
    	
/// <summary>
/// Forwards to the model, so the controller and view always agree on the type.
/// </summary>
public eAutoTileType GetAutoTileType()
{
	return objectModel.GetAutoTileType();
}

    }

    /// <summary>
    /// The view for a corresponding auto_tiles_set.
    /// </summary>
    public class GMAutoTileSet_View : MVC.ViewBase
    {
        private GMAutoTileSet_Model objectModel { get { return m_pObject as GMAutoTileSet_Model; } }
        internal override Type ModelType { get { return typeof( GMAutoTileSet_Model ); } }

        /// <inheritdoc cref="MVC.View.parentType" />
        public Type parentType { get { return typeof( MVC.ViewBase ); } }

        /// <inheritdoc cref="MVC.View.parent" />
        public MVC.ViewBase parent { get { return this; } }

        // {@inheritDoc}
        public string name { get { return objectModel.name; } }
        
        // {@inheritDoc}
        public System.Collections.Generic.List<uint> tiles
        {
            get
            {
                if ( objectModel.tiles == null )
                {
                    return null;
                }
                // Copied for the same reason as the controller getter, keeping this wrapper
                // read-only even though List is mutable.
                return new System.Collections.Generic.List<uint>( objectModel.tiles );
            }
        }
        
        // {@inheritDoc}
        public bool closed_edge { get { return objectModel.closed_edge; } }
        
        // {@inheritDoc}
        public GMTileSet_View ownerTileSet { get { return objectModel.ownerTileSet; } }
    	/// <summary>
    	/// Instantiate a view for the underlying model object.
    	/// </summary>
    	/// <param name="_model">The underlying model container for this object.</param>
    	public GMAutoTileSet_View( GMAutoTileSet_Model _model ) : base( _model )
    	{
    	}
    	
    	/// <summary>
    	/// Return a copy of this view object and its underlying objects.
    	/// </summary>
    	/// <return>
    	/// Another view (and its underlying objects) which is a copy of this one.
    	/// </return>
    	public new GMAutoTileSet_View Clone()
    	{
    		return (GMAutoTileSet_View)base.Clone();
    	}
    	
    	
public eAutoTileType GetAutoTileType()
{
	return objectModel.GetAutoTileType();
}

    }
} // end namespace
