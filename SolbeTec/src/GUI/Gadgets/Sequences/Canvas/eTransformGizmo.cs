namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    /// <summary>
    /// Type of gizmos available for modifying elements
    /// </summary>
    public enum eTransformGizmo
    {
        Translate,
        Scale,
        Rotate,
        Origin,
        /// <summary>
        /// Number of gizmo kinds (4); it stays correct only while kept last.
        /// </summary>
        Count
    }

    //---------------------------------------------------------------------

    /// <summary>
    /// Flags that can be set to control the rotational constraints of the
    /// track element transform gizmo.
    /// </summary>
    [System.Flags]
    public enum eTransformGizmoAxis
    {
        None = 0,
        X = 1 << 0,
        Y = 1 << 1,
        Z = 1 << 2,
        /// <summary>
        /// X | Y = 3: rotation limited to the X and Y axes.
        /// </summary>
        XY = X | Y,
        /// <summary>
        /// All three axis bits, value 7.
        /// </summary>
        AllAxes = X | Y | Z,
    }

    //---------------------------------------------------------------------

    /// <summary>
    /// Which coordinate space we're interacting in
    /// </summary>
    public enum eViewportSpace
    {
        /// <summary>
        /// Editing relative to local transform (of the element)
        /// </summary>
        Local,
        /// <summary>
        /// Editing in global space. No transform.
        /// </summary>
        Global,
    }
}
