using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;
using Vector = System.Numerics.Vector2;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    /// <summary>
    /// This container class solely manages the visual layout of the canvas. 
    /// Most features of the canvas are offloaded to a canvas area for niche things
    /// </summary>
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        /// <summary>
        /// <para>
        /// Determines the standard resize thickness for the selection rect, to create a nice border around
        /// the selection that you can use to resize, rotate or scale the object.
        /// </para>
        /// <para>Diff Key: "resize_thickness"</para>
        /// </summary>
        [CSS("resize_thickness", "The thickness of the resize selection area border", eCSSMode.Style)]
        public GUIAlignmentInput ResizeThickness { get; set; }

        /// <summary>
        /// <para>
        /// Determines the standard rotate thickness for the selection rect, to create a nice border around
        /// the selection that you can use to resize, rotate or shear the object.
        /// </para>
        /// <para>Diff Key: "rotate_thickness"</para>
        /// </summary>
        [CSS("rotate_thickness", "The thickness of the rotate selection area border", eCSSMode.Style)]
        public GUIAlignmentInput RotateThickness { get; set; }

        /// <summary>
        /// <para>
        /// Determines the smallest interaction threshold for the grid rendering
        /// </para>
        /// <para>Diff Key: "min_visible_size"</para>
        /// </summary>
        [CSS("min_visible_size", "The minimum actual grid size that still allows the grid to render.", eCSSMode.Style)]
        public int MinVisibleGridSize { get; set; }

        /// <summary>
        /// <para>
        /// Determines the color of the Grid.
        /// </para>
        /// <para>Diff Key: "default_grid_color"</para>
        /// </summary>
        [CSS("default_grid_color", "", eCSSMode.Style)]
        public Colour DefaultGridColour { get; set; }

        /// <summary>
        /// <para>
        /// Determines the size over the X axis that the grid spaces.
        /// </para>
        /// <para>Diff Key: "default_grid_x"</para>
        /// </summary>
        [CSS("default_grid_x", "", eCSSMode.Style)]
        public int DefaultGridX { get; set; }

        /// <summary>
        /// <para>
        /// Determines the size over the Y axis that the grid spaces.
        /// </para>
        /// <para>Diff Key: "default_grid_y"</para>
        /// </summary>
        [CSS("default_grid_y", "", eCSSMode.Style)]
        public int DefaultGridY { get; set; }

        /// <summary>
        /// <para>
        /// Determines whether the grid rendering is turned on when no grid is available (such as when
        /// working with an empty project).
        /// </para>
        /// <para>Diff Key: "default_grid_display"</para>
        /// </summary>
        [CSS("default_grid_display", "", eCSSMode.Style)]
        public bool DefaultDisplayGrid { get; set; }

        /// <summary>
        /// <para>
        /// Determines whether input interactions snap to the grid for the default grid. By default, this
        /// behaviour is turned off, and the grid doesn't need to be displayed for changes to snap to it, but
        /// visually it will often confuse the user.
        /// </para>
        /// <para>Diff Key: "default_grid_snap"</para>
        /// </summary>
        [CSS("default_grid_snap", "", eCSSMode.Style)]
        public bool DefaultSnapToGrid { get; set; }

        /// <summary>
        /// <para>
        /// The cursor to use when moving canvas items around without the transform gizmo.
        /// </para>
        /// <para>Diff Key: "move_cursor"</para>
        /// </summary>
        [CSS("move_cursor", "The cursor to use for moving canvas items", eCSSMode.Style)]
        public string MoveCursor { get; set; }

        /// <summary>
        /// <para>
        /// The cursor to use when scaling canvas items around without the transform gizmo.
        /// </para>
        /// <para>Diff Key: "scale_cursor"</para>
        /// </summary>
        [CSS("scale_cursor", "The cursor to use for scaling canvas items", eCSSMode.Style)]
        public string ScaleCursor { get; set; }

        /// <summary>
        /// <para>
        /// The cursor to use when Rotating canvas items around without the transform gizmo.
        /// </para>
        /// <para>Diff Key: "rotate_cursor"</para>
        /// </summary>
        [CSS("rotate_cursor", "The cursor to use for rotating canvas items", eCSSMode.Style)]
        public string RotateCursor { get; set; }

        /// <summary>
        /// <para>
        /// The cursor to use when moving the sequence origin around.
        /// </para>
        /// <para>Diff Key: "move_origin_cursor"</para>
        /// </summary>
        [CSS("move_origin_cursor", "The cursor to use for moving the sequence origin", eCSSMode.Style)]
        public string MoveOriginCursor { get; set; }

        /// <summary>
        /// <para>
        /// The cursor to use when moving the transform gizmo around.
        /// </para>
        /// <para>Diff Key: "transform_move_cursor"</para>
        /// </summary>
        [CSS("transform_move_cursor", "The cursor to use for moving canvas items via the transform gizmo", eCSSMode.Style)]
        public string TransformMoveCursor { get; set; }

        /// <summary>
        /// <para>
        /// The cursor to use when scaling with the transform gizmo.
        /// </para>
        /// <para>Diff Key: "transform_scale_cursor"</para>
        /// </summary>
        [CSS("transform_scale_cursor", "The cursor to use for scaling canvas items via the transform gizmo", eCSSMode.Style)]
        public string TransformScaleCursor { get; set; }

        /// <summary>
        /// <para>
        /// The cursor to use when rotating with the transform gizmo.
        /// </para>
        /// <para>Diff Key: "transform_rotate_cursor"</para>
        /// </summary>
        [CSS("transform_rotate_cursor", "The cursor to use for rotating canvas items via the transform gizmo", eCSSMode.Style)]
        public string TransformRotateCursor { get; set; }

        /// <summary>
        /// <para>
        /// The color of the selection rectangle.
        /// </para>
        /// <para>Diff Key: "selection_color"</para>
        /// </summary>
        [CSS("selection_color", "The color of the selection rectangle", eCSSMode.Style)]
        public Colour SelectionColor { get; set; }
    }
}
