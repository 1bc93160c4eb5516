using System.Collections.Generic;

namespace GMSCLibrary
{
	/// <summary>
	/// The platform modules a runtime can carry function names for: every target platform the
	/// IDE knows (the licence decides which of them are used).
	/// </summary>
	public static class Module
	{
		public static List<string> Available => SolbeTec.Application.AppConstants.AllPlatforms;
	}
}
