/*
 * Gives read-only access to a notes resource's name, reading it from the wrapped GMNotes_Model on
 * every call, with no setter and no lock or validation checks.
 */
using System;

using SolbeTec.MVC;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;


namespace SolbeTec.MVCFormat
{
    public class GMNotes_View : GMResource_View
    {
        // Accessors back to the model and view - these will be helpful and avoid constant casting
        private GMNotes_Model objectModel { get { return m_pObject as GMNotes_Model; } }

        internal override Type ModelType { get { return typeof(GMNotes_Model); } }

        public Type parentType { get { return typeof(GMResource_View); } }
        public GMResource_View parent { get { return this; } }
   
        public string name { get { return objectModel.name; } }

        public GMNotes_View(GMNotes_Model _model) : base(_model)
        {
        }

        /// <summary>
        /// Hides the base Clone with a typed result; it is null if the clone is not a GMNotes_View.
        /// </summary>
        new public GMNotes_View Clone()
        {
            return base.Clone() as GMNotes_View;
        }

    }
}
