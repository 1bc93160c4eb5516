/*
 * Read-only counterpart of the glyph controller, exposing the same seven integer fields of a glyph
 * model through getters only. Each getter reads the model on every access, so values stay current
 * without copying, and no locked check is needed since nothing is written.
 */
using SolbeTec.MVC;
using SolbeTec.Core;

namespace SolbeTec.MVCFormat
{
    public class GMGlyph_View : ViewBase
    {
        private GMGlyph_Model objectModel
        {
            get { return m_pObject as GMGlyph_Model; }
        }


        internal override System.Type ModelType
        {
            get { return typeof(GMGlyph_Model); }
        }

        public new System.Type parentType { get { return typeof(SolbeTec.MVC.ViewBase); } }

        public new SolbeTec.MVC.ViewBase parent { get { return this; } }

        public int x
        {
            get { return objectModel.x; }
        }

        public int y
        {
            get { return objectModel.y; }
        }

        public int w
        {
            get { return objectModel.w; }
        }

        public int h
        {
            get { return objectModel.h; }
        }

        public int character
        {
            get { return objectModel.character; }
        }

        public int shift
        {
            get { return objectModel.shift; }
        }

        public int offset
        {
            get { return objectModel.offset; }
        }

        public GMGlyph_View(GMGlyph_Model _model) : base(_model)
        {

        }

        /// <summary>
        /// Returns null when the base clone is not a GMGlyph_View.
        /// </summary>
        public new GMGlyph_View Clone()
        {
            return base.Clone() as GMGlyph_View;
        }
    }
}
