/*
 * Read-only mirror of an event model. Each property returns the model's value on every access, so
 * nothing is cached here, and changes made through the controller are seen on the next read.
 */
using System;
using SolbeTec;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.Resources;
using System.Drawing.Imaging;


namespace SolbeTec.MVCFormat
{
// INDIVIDUAL EVENTS
public class GMEvent_View : ViewBase
{
    private GMEvent_Model objectModel { get { return m_pObject as GMEvent_Model; } }

    #region Constructor
    internal override Type ModelType { get { return typeof(GMEvent_Model); } }
    /// <summary>
    /// Declared new to hide the base members; parent is this same instance typed as ViewBase.
    /// </summary>
    public new System.Type parentType { get { return typeof(ViewBase); } }
    public new ViewBase parent { get { return this; } }
    #endregion // Constructor

    #region Properties

    public Boolean IsDnD
    {   
        get
        {
            return objectModel.IsDnD;
        }
    }

    public Int32 enumb
    {   
        get
        {
            return objectModel.enumb;
        }
    }

    public Int32 eventtype
    {   
        get
        {
            return objectModel.eventtype;
        }
    }

    // References

    public GMObject_View collisionObjectView
    {   
        get
        {
            return objectModel.collisionObjectView;
        }
    }
    #endregion //Properties

    #region Constructors
    public GMEvent_View(GMEvent_Model _model) : base(_model)
    {
    }
    #endregion // Constructors

    public new GMEvent_View Clone()
    {
        // The explicit cast throws if the base copy is not a GMEvent_View.
        return (GMEvent_View)base.Clone();
    }

}
}
