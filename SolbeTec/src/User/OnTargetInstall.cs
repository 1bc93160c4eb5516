namespace SolbeTec.User
{
    /// <summary>
    /// No arguments; handlers must look up the installed target themselves.
    /// </summary>
    public delegate void OnTargetInstall();
}
