namespace SolbeTec.Plugins
{
    /// <summary>
    /// A menu entry's command: takes and returns nothing.
    /// </summary>
    public delegate void MenuCommand();

    /// <summary>
    /// The try_package_program command: packages with the arguments given when the user is signed in.
    /// </summary>
    public delegate void TryPackageProgramDelegate(params object[] _args);
}
