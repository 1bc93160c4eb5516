/*
 * Gives read-only access to a particle-system item's model fields, mirroring the controller's
 * properties without setters or validation. It also exposes particleSystemId, which the controller
 * does not.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using System.Xml.Serialization;

namespace SolbeTec.MVCFormat
{
    public class GMRParticleSystem_View : GMRItem_View
    {
        #region Properties
        /// <summary>
        /// The `as` cast returns null for any other model type, and every getter below would then
        /// throw NullReferenceException.
        /// </summary>
        private GMRParticleSystem_Model objectModel { get { return m_pObject as GMRParticleSystem_Model; } }
        internal override Type ModelType { get { return typeof(GMRParticleSystem_Model); } }
        public Type parentType { get { return typeof(GMRItem_View); } }
        public GMRItem_View parent { get { return this; } }
        public GMRParticleSystem_View parentItem { get { return objectModel.parentItem; } }
        /// <summary>
        /// particleSystemId is the one field readable here but not exposed by the controller.
        /// </summary>
        public Guid particleSystemId { get { return objectModel.particleSystemId; } }
        public float timeOffset { get { return objectModel.timeOffset; } }
        public bool automaticUpdate { get { return objectModel.automaticUpdate; } }
        public bool automaticDraw { get { return objectModel.automaticDraw; } }
        public Colour colour { get { return objectModel.colour; } }
        public float rotation { get { return objectModel.rotation; } }
        public float scaleX { get { return objectModel.scaleX; } }
        public float scaleY { get { return objectModel.scaleY; } }
        public bool flipX { get { return objectModel.flipX; } }
        public bool flipY { get { return objectModel.flipY; } }
        public float animationFPS { get { return objectModel.animationFPS; } }
        public bool userdefined_animFPS { get { return objectModel.userdefined_animFPS; } }
        #endregion

        public GMRParticleSystem_View(GMRParticleSystem_Model _model) : base(_model)
        {
        }

        /// <summary>
        /// The `new` modifier hides the base Clone. The cast throws InvalidCastException if
        /// base.Clone returns another type.
        /// </summary>
        public new GMRParticleSystem_View Clone()
        {
            return (GMRParticleSystem_View)base.Clone();
        }
    }
}
