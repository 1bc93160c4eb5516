namespace SolbeTec.GUI.Gadgets.Inspector
{
    /// <summary>
    /// Inspectable data can implement this interface so that the inspector can display an alternative name for
    /// array elements in the inspector
    /// </summary>
    public interface IInspectorArrayListElementName
    {
        /// <summary>
        /// Get-only, so the element itself decides the label shown.
        /// </summary>
        string DisplayName { get; }
    }

}
