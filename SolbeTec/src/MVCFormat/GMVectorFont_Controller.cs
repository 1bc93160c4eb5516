/*
 * Wraps a GMVectorFont_Model as the editable face of a vector font: glyph shapes, kerning entries,
 * glyph-to-char and advance tables, and three float metrics. Each getter builds a fresh list:
 * child models become their controllers, and int lists are copied. So changing a returned list
 * never reaches the model, and an edit only takes effect when a whole list is assigned back. Each
 * setter does nothing while the model is locked. Controller lists are turned back into models by
 * looking up each controller's id in the ModelManager before the model's own setter runs.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat {
    [Inspectable("GMVectorFont", null, 1996, IsLocalised = false)]
    public class GMVectorFont_Controller : GMResource_Controller {
        /// <summary>
        /// The cast uses `as`, so this is null if m_pObject holds some other model type, and every
        /// property below would then throw on access.
        /// </summary>
        private GMVectorFont_Model objectModel { get { return m_pObject as GMVectorFont_Model; } }
        internal override Type ModelType { get { return typeof(GMVectorFont_Model); } }
        public GMVectorFont_View view { get { return m_pObject.view as GMVectorFont_View; } }
        public System.Type parentType { get { return typeof(GMResource_Controller); } }
        /// <summary>
        /// Returns the same instance typed as the base controller, and parentType names that base
        /// type.
        /// </summary>
        public GMResource_Controller parent { get { return this; } }
        [Inspectable("glyphs", "Inspector_Tooltip_glyphs", 2025, IsLocalised = false)]
        public List<GMShape_Controller> glyphs
        {
            get
            {
                // A null model list stays null here rather than becoming an empty list, so callers
                // can tell "unset" from "no glyphs".
                if (objectModel.glyphs == null)
                {
                    return null;
                }
                List<GMShape_Controller> list = new List<GMShape_Controller>();
                foreach (GMShape_Model item in objectModel.glyphs)
                {
                    // Null entries are skipped, so the result can be shorter than the model list.
                    // For example, a model list of [a, null, b] gives [a.controller,
                    // b.controller], and indexes no longer line up with glyphToChar or advance.
                    if (item != null)
                    {
                        list.Add(item.controller);
                    }
                }
                return list;
            }
            set
            {
                // A locked model ignores the assignment silently, with no exception and no change
                // event.
                if (objectModel.locked)
                {
                    return;
                }
                if (value == null)
                {
                    objectModel.glyphs = null;
                    return;
                }
                List<GMShape_Model> list = new List<GMShape_Model>();
                foreach (GMShape_Controller item in value)
                {
                    // The stored model is whatever FindObject returns for the controller's id, not
                    // the controller's own model reference, so the id must already be known to
                    // this ModelManager.
                    list.Add(m_pObject.ModelManager.FindObject<GMShape_Model>(item.id));
                }
                // Assigning a new list, rather than editing the existing one, is what sends the
                // change through the model setter, which applies its own locked and deleted checks
                // and raises the change event.
                objectModel.glyphs = list;
            }
        }
        [Inspectable("kerning", "Inspector_Tooltip_kerning", 2035, IsLocalised = false)]
        public List<GMVectorKerning_Controller> kerning
        {
            get
            {
                if (objectModel.kerning == null)
                {
                    return null;
                }
                List<GMVectorKerning_Controller> list = new List<GMVectorKerning_Controller>();
                foreach (GMVectorKerning_Model item in objectModel.kerning)
                {
                    if (item != null)
                    {
                        list.Add(item.controller);
                    }
                }
                return list;
            }
            set
            {
                if (objectModel.locked)
                {
                    return;
                }
                if (value == null)
                {
                    objectModel.kerning = null;
                    return;
                }
                List<GMVectorKerning_Model> list = new List<GMVectorKerning_Model>();
                foreach (GMVectorKerning_Controller item in value)
                {
                    // Kerning entries are resolved by id just like glyphs, so each controller
                    // passed in must have a registered model behind it.
                    list.Add(m_pObject.ModelManager.FindObject<GMVectorKerning_Model>(item.id));
                }
                objectModel.kerning = list;
            }
        }
        [Inspectable("glyphToChar", "Inspector_Tooltip_glyphToChar", 2045, IsLocalised = false)]
        public List<int> glyphToChar
        {
            get
            {
                // Returns a copy, so callers cannot alter the model's table in place; null passes
                // through unchanged.
                return (objectModel.glyphToChar != null) ? new List<int>(objectModel.glyphToChar) : null;
            }
            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.glyphToChar = null;
                    }
                    else
                    {
                        // Copies the incoming list, so later edits to the caller's list do not
                        // leak into the model unnoticed.
                        objectModel.glyphToChar = new List<int>(value);
                    }
                }
            }
        }
        [Inspectable("advance", "Inspector_Tooltip_advance", 2055, IsLocalised = false)]
        public List<int> advance
        {
            get
            {
                return (objectModel.advance != null) ? new List<int>(objectModel.advance) : null;
            }
            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.advance = null;
                    }
                    else
                    {
                        objectModel.advance = new List<int>(value);
                    }
                }
            }
        }
        [Inspectable("ascent", "Inspector_Tooltip_ascent", 2065, IsLocalised = false)]
        public float ascent
        {
            get
            {
                return objectModel.ascent;
            }
            set
            {
                // Scalar writes get the same lock check here. The model setter then also skips
                // values equal to the current one.
                if (!objectModel.locked)
                {
                    objectModel.ascent = value;
                }
            }
        }
        [Inspectable("descent", "Inspector_Tooltip_descent", 2075, IsLocalised = false)]
        public float descent
        {
            get
            {
                return objectModel.descent;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.descent = value;
                }
            }
        }
        [Inspectable("leading", "Inspector_Tooltip_leading", 2085, IsLocalised = false)]
        public float leading
        {
            get
            {
                return objectModel.leading;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.leading = value;
                }
            }
        }
        public GMVectorFont_Controller(GMVectorFont_Model _model) : base(_model)
        {
        }
        /// <summary>
        /// Hides the base Clone and only casts its result, so the copy semantics are those of the
        /// base controller.
        /// </summary>
        public new GMVectorFont_Controller Clone()
        {
            return (GMVectorFont_Controller)base.Clone();
        }
    }
}
