/*
 * Wraps a glyph model in a controller and a view, both of which reach it by casting the shared
 * m_pObject to GMVectorGlyph_Model. The controller exposes glyphIndex and matrix for the inspector
 * and passes writes to the model only while it is unlocked. The view offers the same two values as
 * read-only getters.
 */
using System;

using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    [Inspectable("GMVectorGlyph", null, IsLocalised = false)]
    public class GMVectorGlyph_Controller : ControllerBase
    {
        /// <summary>
        /// The 'as' cast yields null when m_pObject is some other model type, so every property
        /// below would then throw NullReferenceException instead of failing at the cast.
        /// </summary>
        private GMVectorGlyph_Model objectModel
        {
            get { return m_pObject as GMVectorGlyph_Model; }
        }
        
        internal override Type ModelType
        {
            get { return typeof(GMVectorGlyph_Model) ; }
        }
        
        public new GMVectorGlyph_View view
        {
            get { return m_pObject.view as GMVectorGlyph_View; }
        }

        public Type parentType
        {
            get { return typeof(ControllerBase); }
        }
        /// <summary>
        /// Returns this same instance, not an enclosing object; parentType likewise names only the
        /// base class.
        /// </summary>
        public ControllerBase parent
        {
            get { return this; }
        }
        
        [Inspectable("glyphIndex", "Inspector_Tooltip_glyphIndex", IsLocalised = false)]
        public int glyphIndex
        {
            get { return objectModel.glyphIndex; }
            // A write to a locked model is dropped silently, with no exception and no change
            // event.
            set { if (!objectModel.locked) { objectModel.glyphIndex = value; } }
        }
        
        [Inspectable("matrix", "Inspector_Tooltip_matrix", IsLocalised = false)]
        public SolbeTec.Core.Utils.Matrix3d matrix
        {
            get { return objectModel.matrix; }
            set { if (!objectModel.locked) { objectModel.matrix = value; } }
        }
        
        public GMVectorGlyph_Controller(GMVectorGlyph_Model _model)
            : base(_model)
        {}

		/// <summary>
		/// The cast assumes base.Clone returns a GMVectorGlyph_Controller; any other runtime type
		/// throws InvalidCastException.
		/// </summary>
		public new GMVectorGlyph_Controller Clone()
        {
            return (GMVectorGlyph_Controller) base.Clone();
        }
	}

    public class GMVectorGlyph_View : ViewBase
    {
        private GMVectorGlyph_Model objectModel
        {
            get { return m_pObject as GMVectorGlyph_Model; }
        }
        
        internal override Type ModelType
        {
            get { return typeof(GMVectorGlyph_Model) ; }
        }
        

        public Type parentType
        {
            get { return typeof(ViewBase); }
        }
        public ViewBase parent
        {
            get { return this; }
        }
        
        /// <summary>
        /// The view has getters only, so edits must go through the controller.
        /// </summary>
        public int glyphIndex
        {
            get { return objectModel.glyphIndex; }
        }
        
        public SolbeTec.Core.Utils.Matrix3d matrix
        {
            get { return objectModel.matrix; }
        }
        
        public GMVectorGlyph_View(GMVectorGlyph_Model _model)
            : base(_model)
        {}

		public new GMVectorGlyph_View Clone()
        {
            return (GMVectorGlyph_View) base.Clone();
        }
	}
}
