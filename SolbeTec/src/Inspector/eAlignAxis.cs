namespace SolbeTec.Inspector
{
    /// <summary>
    /// Axis to align to
    /// </summary>
    public enum eAlignAxis
    {
        /// <summary>
        /// Explicit zero: Horizontal is also the default axis.
        /// </summary>
        Horizontal = 0,
        Vertical
    }
}
