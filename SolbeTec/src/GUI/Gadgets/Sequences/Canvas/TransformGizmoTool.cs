/*
 * A gizmo handle style whose geometry (origin, size, axis flags, angle, area) comes from CSS. Its
 * two child styles, Highlight and Idle, are created when their CSS names are first set.
 * GetAxisStyle chooses between the tool and those children by hover state, and Destroy tears all
 * three down.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public class TransformGizmoTool : GUIStyle
    {
        #region --> Accessors

        // Tool properties
        [CSS("origin", "")]
        public ipoint Origin { get; set; }
        [CSS("gizmo_width", "")]
        public int Width { get; set; }
        [CSS("gizmo_height", "")]
        public int Height { get; set; }
        [CSS("axes", "")]
        public eTransformGizmoAxis Axis { get; set; }
        [CSS("angle", "")]
        public int Angle { get; set; }
        [CSS("area", "")]
        public rect Area { get; set; }

        // States
        [CSS("highlight", "")]
        public string Style_Highlight { get { return Highlight?.StyleName; } set { if (Highlight == null) Highlight = new GUIStyle(value); else Highlight.StyleName = value; } }
        /// <summary>
        /// Setting a name again renames the existing child style rather than replacing it; the same
        /// holds for Style_Highlight.
        /// </summary>
        [CSS("idle", "")]
        public string Style_Idle { get { return Idle?.StyleName; } set { if (Idle == null) Idle = new GUIStyle(value); else Idle.StyleName = value; } }


        #endregion --> Accessors

        #region --> Member Variables

        public GUIStyle Highlight { get; set; }
        public GUIStyle Idle { get; set; }
        
        #endregion --> Member Variables

        #region --> Constructor

        public TransformGizmoTool(string _stylename)
        {
            StyleName = _stylename;
        }

        #endregion --> Constructor

        #region --> Public API

        /// <summary>
        /// None means nothing is hovered and gives Idle. Hovered axes sharing a flag with Axis give
        /// Highlight, and hovered axes elsewhere give this base style.
        /// </summary>
        public GUIStyle GetAxisStyle(eTransformGizmoAxis _axes)
        {
            if (_axes == eTransformGizmoAxis.None)
                return Idle;

            return ((_axes & Axis) == eTransformGizmoAxis.None ? this : Highlight);
        }
        
        public override void Destroy()
        {
            base.Destroy();
            Highlight?.Destroy();
            Idle?.Destroy();
        }

        #endregion --> Public API
    }
}
