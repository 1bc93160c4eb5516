/*
 * Constructs the resource info controller over its model, narrows Clone to this type, and hands
 * deserialization to the model.
 */
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    public partial class GMResourceInfo_Controller : ControllerBase
    {

        #region Construction
        public GMResourceInfo_Controller(GMResourceInfo_Model _model) : base(_model)
        {
        }
        #endregion


        #region Cloning
        public new GMResourceInfo_Controller Clone()
        {
            return (GMResourceInfo_Controller)base.Clone();
        }
        #endregion
        #region Deserialize
        /// <summary>
        /// The result is whatever the model's OnDeserialize reports.
        /// </summary>
        public override bool OnDeserialize()
        {
            return objectModel.OnDeserialize();
        }
        #endregion
    }
}
