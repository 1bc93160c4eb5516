namespace SolbeTec.User.TormeViaEnvironments;

/// <summary>The settings of one target environment, as a configuration creator builds them.</summary>
public class EnvironmentConfiguration
{
}

/// <summary>Passed to observers when the environment chosen at start-up could not be switched to.</summary>
public class EnvironmentSwitchFailEventData
{
}
