namespace SolbeTec.User.TormeViaEnvironments
{
	/// <summary>
	/// The target environment the IDE works against. Moving off the default one takes values
	/// signed for the IDE (IIdeAdapter.ValidateSignedValues); none are supplied, so the
	/// environment in force from start-up is the default (Prod).
	/// </summary>
	public static class TormeViaEnvironmentsManager
	{
		public static EnvironmentType EnvironmentOnStart { get; private set; }

		public static void Initialize()
		{
			EnvironmentOnStart = default(EnvironmentType);
		}
	}
}
