namespace SolbeTec.User.TormeViaEnvironments;

// Determines the specific failure case when an environment's data fails to load.
public enum eEnvConfigStatus
{
    /// <summary>
    /// Valid is the first member and so the enum's default value of zero; an unset status reads as
    /// success.
    /// </summary>
    Valid,
    MissingConfigFile,
    InvalidJson,
    InvalidSig,
    MissingEnv
}
