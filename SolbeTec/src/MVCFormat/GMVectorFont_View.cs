/*
 * A read-only view of a GMVectorFont_Model that mirrors the controller's properties without
 * setters. Child models in glyphs and kerning come back as their views, and the int tables come
 * back as copies. A new list is built on every read, so no caller can change the model through
 * this class.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat {
    public class GMVectorFont_View : GMResource_View {
        /// <summary>
        /// Uses `as`, so this is null when the wrapped object is not a GMVectorFont_Model.
        /// </summary>
        private GMVectorFont_Model objectModel { get { return m_pObject as GMVectorFont_Model; } }
        internal override Type ModelType { get { return typeof(GMVectorFont_Model); } }
        public System.Type parentType { get { return typeof(GMResource_View); } }
        public GMResource_View parent { get { return this; } }
        public List<GMShape_View> glyphs
        {
            get
            {
                // A null model list returns null rather than an empty list.
                if (objectModel.glyphs == null)
                {
                    return null;
                }
                List<GMShape_View> list = new List<GMShape_View>();
                foreach (GMShape_Model item in objectModel.glyphs)
                {
                    // Null children are skipped, so the view list can be shorter than the model
                    // list and its indexes may not match glyphToChar or advance.
                    if (item != null)
                    {
                        // Reading item.view creates that child's view on first access.
                        list.Add(item.view);
                    }
                }
                return list;
            }
        }
        public List<GMVectorKerning_View> kerning
        {
            get
            {
                if (objectModel.kerning == null)
                {
                    return null;
                }
                List<GMVectorKerning_View> list = new List<GMVectorKerning_View>();
                foreach (GMVectorKerning_Model item in objectModel.kerning)
                {
                    if (item != null)
                    {
                        list.Add(item.view);
                    }
                }
                return list;
            }
        }
        public List<int> glyphToChar
        {
            get
            {
                // Returns a copy, so edits to it never reach the model.
                return (objectModel.glyphToChar != null) ? new List<int>(objectModel.glyphToChar) : null;
            }
        }
        public List<int> advance
        {
            get
            {
                return (objectModel.advance != null) ? new List<int>(objectModel.advance) : null;
            }
        }
        public float ascent
        {
            get
            {
                // Reads pass through the model property, which gives the config-resolved value.
                return objectModel.ascent;
            }
        }
        public float descent
        {
            get
            {
                return objectModel.descent;
            }
        }
        public float leading
        {
            get
            {
                return objectModel.leading;
            }
        }
        public GMVectorFont_View(GMVectorFont_Model _model) : base(_model)
        {
        }
        /// <summary>
        /// Hides the base Clone and only casts its result.
        /// </summary>
        public new GMVectorFont_View Clone()
        {
            return (GMVectorFont_View)base.Clone();
        }
    }
}
