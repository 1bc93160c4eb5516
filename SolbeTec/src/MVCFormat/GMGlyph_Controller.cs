/*
 * Exposes seven integer fields of a glyph model as inspector-tagged properties that read straight
 * from the model on every access. Every setter checks the model's locked flag first, so writes to
 * a locked model are dropped without error. The model is reached through the base class's
 * m_pObject, and the matching view is fetched through that model rather than stored here.
 */
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    [Inspectable("GMGlyph", null, 729, IsLocalised = false)]
    public class GMGlyph_Controller : ControllerBase
    {
        /// <summary>
        /// Casts the base class's stored object with as, so if it is not a GMGlyph_Model this
        /// yields null and every property below throws NullReferenceException on access.
        /// </summary>
        private GMGlyph_Model objectModel
        {
            get { return m_pObject as GMGlyph_Model; }
        }


        internal override System.Type ModelType
        {
            get { return typeof(GMGlyph_Model); }
        }

        public new GMGlyph_View view
        {
            // Looked up through the model on each call, and null if the model's view is not a
            // GMGlyph_View.
            get { return m_pObject.view as GMGlyph_View; }
        }

        public new System.Type parentType { get { return typeof(SolbeTec.MVC.ControllerBase); } }

        public new SolbeTec.MVC.ControllerBase parent { get { return this; } }

        [Inspectable("x", "Inspector_Tooltip_x", 758, IsLocalised = false)]
        public int x
        {
            get { return objectModel.x; }
            // Assignment is silently ignored while the model is locked, and the same guard applies
            // to every setter here; no range check is made, so any int, negatives included, is
            // stored as given.
            set { if (!objectModel.locked) objectModel.x = value; }
        }

        [Inspectable("y", "Inspector_Tooltip_y", 768, IsLocalised = false)]
        public int y
        {
            get { return objectModel.y; }
            set { if (!objectModel.locked) objectModel.y = value; }
        }

        [Inspectable("w", "Inspector_Tooltip_w", 778, IsLocalised = false)]
        public int w
        {
            get { return objectModel.w; }
            set { if (!objectModel.locked) objectModel.w = value; }
        }

        [Inspectable("h", "Inspector_Tooltip_h", 788, IsLocalised = false)]
        public int h
        {
            get { return objectModel.h; }
            set { if (!objectModel.locked) objectModel.h = value; }
        }

        [Inspectable("character", "Inspector_Tooltip_character", 798, IsLocalised = false)]
        public int character
        {
            get { return objectModel.character; }
            set { if (!objectModel.locked) objectModel.character = value; }
        }

        [Inspectable("shift", "Inspector_Tooltip_shift", 808, IsLocalised = false)]
        public int shift
        {
            get { return objectModel.shift; }
            set { if (!objectModel.locked) objectModel.shift = value; }
        }

        [Inspectable("offset", "Inspector_Tooltip_offset", 818, IsLocalised = false)]
        public int offset
        {
            get { return objectModel.offset; }
            set { if (!objectModel.locked) objectModel.offset = value; }
        }

        public GMGlyph_Controller(GMGlyph_Model _model) : base(_model)
        {

        }

        /// <summary>
        /// Narrows the base clone to this type; the result is null if the base returns an object of
        /// another type.
        /// </summary>
        public new GMGlyph_Controller Clone()
        {
            return base.Clone() as GMGlyph_Controller;
        }
    }
}
