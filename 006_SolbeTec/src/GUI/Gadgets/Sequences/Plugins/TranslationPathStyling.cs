/*
 * Holds style values as plain properties, each tagged with a CSS key name: cursor names, anchor
 * and line texture names, anchor sizes, colours and dash settings. The class has no logic of its
 * own. TextToolPlugin reads a "path_color" key the same way, through its own CSS-tagged property
 * and StyleManager.Set.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Sequences.Plugins
{
    internal class TranslationPathStyling : GUIStyle
    {
        //-------------------------------------------
        #region Properties
        [CSS(name = "cursor")]
        public string Cursor { get; set; }

        [CSS(name = "add_cursor")]
        public string AddCursor { get; set; }

        [CSS(name = "anchor_texture")]
        public string AnchorTextureName { get; set; }

        [CSS(name = "line_texture")]
        public string LineTextureName { get; set; }

        /// <summary>
        /// The sizes are stored as point values, so each carries separate x and y components.
        /// </summary>
        [CSS(name = "anchor_size")]
        public point AnchorSize { get; set; }

        [CSS(name = "parent_anchor_size")]
        public point ParentAnchorSize { get; set; }

        [CSS(name = "anchor_preview_size")]
        public point AnchorPreviewSize { get; set; }

        [CSS(name = "anchor_color")]
        public Colour AnchorColor { get; set; }

        [CSS(name = "parent_anchor_color")]
        public Colour ParentAnchorColor { get; set; }

        [CSS(name = "anchor_preview_color")]
        public Colour AnchorPreviewColor { get; set; }

        [CSS(name = "path_color")]
        public Colour PathColor { get; set; }

        /// <summary>
        /// The dash length is a whole number, while the dash thickness is a float.
        /// </summary>
        [CSS(name = "dash_length")]
        public int DashLength { get; set; }

        [CSS(name = "dash_thickness")]
        public float DashThickness { get; set; }
        #endregion
        //-------------------------------------------
    }
}
