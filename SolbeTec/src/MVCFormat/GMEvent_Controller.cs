/*
 * Exposes an event model's fields as editable inspector properties. Each getter reads straight
 * from the model. Each setter writes through only while the model is unlocked and silently keeps
 * the old value otherwise. The collision reference is stored as the given view object itself, with
 * no id lookup through the model manager.
 */
using System;
using SolbeTec;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.Resources;
using System.Drawing.Imaging;
using GMSProxy;


namespace SolbeTec.MVCFormat
{
//Inspector info

[Inspectable( "GMEvent", null, 417, IsLocalised=false)]


public class GMEvent_Controller : ControllerBase
{
	private GMEvent_Model objectModel{ get { return m_pObject as GMEvent_Model; } }

#region Constructor
	internal override Type ModelType { get { return typeof( GMEvent_Model); } }
	public new GMEvent_View view{ get { return m_pObject.view as GMEvent_View; } }
	public System.Type parentType { get { return typeof( ControllerBase ); } }
	public ControllerBase parent { get { return this; } }
#endregion // Constructor

#region Properties

	[Inspectable( "IsDnD", "Inspector_Tooltip_IsDnD", 446, IsLocalised=false)]
    public Boolean IsDnD
    {
		get
		{
			return objectModel.IsDnD;
		}   
		set
		{
			// When the model is locked, the old value stays and no exception or notice reaches the
			// caller.
			if ( !objectModel.locked )
			{
				objectModel.IsDnD = value;
			}
        }
    }

	[Inspectable( "enumb", "Inspector_Tooltip_enumb", 456, IsLocalised=false)]
    public Int32 enumb
    {
		get
		{
			return objectModel.enumb;
		}   
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.enumb = value;
			}
        }
    }

	[Inspectable( "eventtype", "Inspector_Tooltip_eventtype", 466, IsLocalised=false)]
    public Int32 eventtype
    {
		get
		{
			return objectModel.eventtype;
		}   
		set
		{
			if ( !objectModel.locked )
			{
				objectModel.eventtype = value;
			}
        }
    }

	// References

	[Inspectable( "collisionObjectView", "Inspector_Tooltip_collisionObjectView", 476, IsLocalised=false)]
    public GMObject_View collisionObjectView
    {
		get
		{
			return objectModel.collisionObjectView;
		}   
		set
		{
			if ( !objectModel.locked )
			{
				// The view object is handed to the model as given, with no lookup or null check
				// here.
				objectModel.collisionObjectView = value;
			}
        }
    }

#endregion //Properties

#region Constructors
	public GMEvent_Controller( GMEvent_Model _model ) : base(_model)
	{
	}
#endregion // Constructors

	public new GMEvent_Controller Clone()
	{
		// The explicit cast throws if the base copy is not a GMEvent_Controller.
		return (GMEvent_Controller)base.Clone();
	}

}
}
