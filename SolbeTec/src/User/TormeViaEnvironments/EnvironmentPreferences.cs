/*
 * Immutable record pairing an environment type with that environment's path.
 */
namespace SolbeTec.User.TormeViaEnvironments
{
  public sealed record EnvironmentPreferences(EnvironmentType environmentType, string pathToEnvironment);
}
