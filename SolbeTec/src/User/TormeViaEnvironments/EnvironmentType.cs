namespace SolbeTec.User.TormeViaEnvironments
{
    /// <summary>
    /// Recognised systems for supported runtimes and other purposes
    /// </summary>
    public enum EnvironmentType
    {
        /// <summary>
        /// Zero value: an unset environment field defaults to Prod.
        /// </summary>
        Prod,
        Sandbox,
        Stage,
        Test,
        Local
    }
}
