namespace SolbeTec.User
{
	/// <summary>
	/// Start-up switches of the user service that the command line sets: with a runtime given on
	/// the command line the IDE neither downloads nor updates runtimes itself.
	/// </summary>
	public static class UserManagerService
	{
		public static bool SkipRuntimeDownload { get; private set; }
		public static bool SkipRuntimeUpdate { get; private set; }

		public static void SetSkipRuntimeDownload(bool _skip) { SkipRuntimeDownload = _skip; }
		public static void SetSkipRuntimeUpdate(bool _skip) { SkipRuntimeUpdate = _skip; }
	}
}
