/*
 * Lets the inspector read and replace a graphics-options model's texture groups as controllers
 * rather than models. Reading converts the model's list of texture-group models into a fresh list
 * of their controllers. Writing maps each controller back to its model by id through the model
 * manager and stores the resulting list. The class extends the shared options controller and
 * reaches its view through the model.
 */
using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{

    [Inspectable("GMGraphicsOptions", null, 430, IsLocalised = false)]
    public class GMGraphicsOptions_Controller : GMOptionsBase_Controller
    {
        private GMGraphicsOptions_Model objectModel
        {
            get { return m_pObject as GMGraphicsOptions_Model; }
        }


        internal override System.Type ModelType
        {
            get { return typeof(GMGraphicsOptions_Model); }
        }

        public new GMGraphicsOptions_View view
        {
            get { return m_pObject.view as GMGraphicsOptions_View; }
        }

        public new System.Type parentType { get { return typeof(GMOptionsBase_Controller); } }

        public new GMOptionsBase_Controller parent { get { return this; } }

        [Inspectable("textureGroups", "Inspector_Tooltip_textureGroups", 459, IsLocalised = false)]
        public System.Collections.Generic.List<GMTextureGroup_Controller> textureGroups
        {
            get
            {
                // A null model list is passed on as null, which is distinct from an empty list.
                if (objectModel.textureGroups == null)
                    return null;

                // A new list is built on each read, so adding or removing items in it leaves the
                // model unchanged; assign the property instead. Null entries are skipped, so a
                // model list [A, null, B] gives [A.controller, B.controller] with a count of 2.
                System.Collections.Generic.List<GMTextureGroup_Controller> ret = new System.Collections.Generic.List<GMTextureGroup_Controller>();

                foreach (GMTextureGroup_Model target in objectModel.textureGroups)
                {
                    if (target != null)
                        ret.Add(target.controller);
                }
                return ret;
            }
            set
            {
                // A locked model ignores the whole assignment, including a null one.
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.textureGroups = null;
                        return;
                    }

                    List<GMTextureGroup_Model> modelValue = new List<GMTextureGroup_Model>();

                    // Each element must be non-null because its id is read; each lookup result is
                    // stored as returned, and the new list replaces the old one outright.
                    foreach (GMTextureGroup_Controller interfaceValue in value)
                        modelValue.Add(m_pObject.ModelManager.FindObject<GMTextureGroup_Model>(interfaceValue.id));

                    objectModel.textureGroups = modelValue;
                }
            }
        }

        public GMGraphicsOptions_Controller(GMGraphicsOptions_Model _model) : base(_model)
        {

        }

        public new GMGraphicsOptions_Controller Clone()
        {
            return base.Clone() as GMGraphicsOptions_Controller;
        }
    }
}
