namespace SolbeTec.User
{
    /// <summary>
    /// No arguments; handlers read the new selection from elsewhere.
    /// </summary>
    public delegate void OnTargetSelectionChanged();
}
