using System;

using SolbeTec.Resources;
using SolbeTec.Core;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    #region ViewClass

    /// <summary>
    /// Read-only mirror of the controller's properties with no setters, so edits must go through
    /// GMRItem_Controller.
    /// </summary>
    public class GMRItem_View : ViewBase
    {
        #region PrivateVariables

        /// <summary>
        /// Null when m_pObject is not a GMRItem_Model, in which case every getter throws.
        /// </summary>
        private GMRItem_Model objectModel
        {
            // set up the local objectModel to point to the one in the ModelBase class with the correct conversion
            get { return m_pObject as GMRItem_Model; }
        }

        #endregion

        #region ConstructorDestructor

        /// <param name="_model">Pass in a new'ed up model which this view will take ownership of</param>
        public GMRItem_View(GMRItem_Model _model) : base(_model)
        {
            
        }

        #endregion

        #region Properties

        internal override Type ModelType
        {
            get
            {
                return typeof(GMRItem_Model);
            }
        }

        // get the parent type from the ModelVariableListView
        public Type parentType
        {
            get { return typeof(ViewBase); }
        }

        // get the parent object from the ModelVariableListView
        public ViewBase parent
        {
            // Returns this view itself, so parent and self are the same instance.
            get { return this; } // just return self until we get the correct base type
        }
        #endregion
        #region IsSerializable
        
	    public bool frozen
        {
            get { return objectModel.frozen;}
        }

	    public bool ignore
        {
            get { return objectModel.ignore;}
        }

	    public string name
	    {
            get { return objectModel.name;}
        }

	    /// <summary>
	    /// Returns the model's stored view reference directly, so the parent is shared, not copied
	    /// by this getter.
	    /// </summary>
	    public GMRItem_View parentItem
	    {
            get { return objectModel.parentItem;}
        }

	    public bool inheritItemSettings
        {
            get { return objectModel.inheritItemSettings;}
        }

        public float x
        {
            get { return objectModel.x;}
        }

        public float y
        {
            get { return objectModel.y;}
        }
	    #endregion

        #region PublicMethods

        // override of the Clone method to explicitly cast the clone returned
        public new GMRItem_View Clone()
        {
            return (GMRItem_View)base.Clone();
        }

        public string RootParentItemInfo()
        {
            return objectModel.RootParentItemInfo();
        }

        public GMRLayer_View OwnerLayer()
        {
            return objectModel.OwnerLayer();
        }

        /// <summary>
        /// Mirrors the model's rule; this view cannot change state regardless of the result.
        /// </summary>
        public bool CanEdit()
        {
            return objectModel.CanEdit();
        }


        #endregion
    }

    #endregion
}
