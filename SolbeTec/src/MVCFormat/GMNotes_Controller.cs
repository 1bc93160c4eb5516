/*
 * Exposes a notes resource's name for editing. A new name is accepted only when the model is
 * unlocked and validation of the name property succeeds; otherwise the assignment is ignored
 * without error.
 */
using System;

using SolbeTec.MVC;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;


namespace SolbeTec.MVCFormat
{
    [Inspectable("GMNotes", null, 210, IsLocalised = false)]
    public class GMNotes_Controller : GMResource_Controller
    {
        // Accessors back to the model and view - these will be helpful and avoid constant casting
        private GMNotes_Model objectModel { get { return m_pObject as GMNotes_Model; } }
        internal override Type ModelType { get { return typeof(GMNotes_Model); } }

        public new GMNotes_View view { get { return m_pObject.view as GMNotes_View; } }

        public Type parentType { get { return typeof(GMResource_Controller); } }
        public GMResource_Controller parent { get { return this; } }

        #region Model Properties
        [LocalisedValidFilename(LocaliseErrorMessage = "Validate_InvalidFilename")]
        [LocalisedStringLength(1, 50, LocaliseErrorMessage = "Validate_NameLength")]
        [Inspectable("name", "Inspector_Tooltip_name", 241, IsLocalised = false)]
        public string name
        {
            get { return objectModel.name; }
            set
            {
                // The PropertyInfo passed to Validate is found by reflection on the runtime type,
                // which for this class is the name property carrying the filename and 1-to-50
                // length rules above. The lock check comes first, so a locked model skips
                // validation entirely.
                if (!objectModel.locked && Validation.Validate<string>(value, GetType().GetProperty("name"), m_pObject, true))
                {
                    objectModel.name = value;                 
                }
            }
        }

        #endregion

        #region Read Only Properties
        #endregion

        #region Virtual Properties
        #endregion

        public GMNotes_Controller(GMNotes_Model _model) : base(_model)
        {

        }

        new public GMNotes_Controller Clone()
        {
            return base.Clone() as GMNotes_Controller;
        }
    }
}
