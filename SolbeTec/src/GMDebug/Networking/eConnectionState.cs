namespace SolbeTec.GMDebug.Networking
{
	/// <summary>
	/// The debugger's connection to a running game, as the IDE and its debugger views see it.
	/// </summary>
	public enum eConnectionState
	{
		Disconnected,
		Connecting,
		LoggingIn,
		LoadingGameData,
		Connected,
		ConnectionError,
		Error,
	}
}
