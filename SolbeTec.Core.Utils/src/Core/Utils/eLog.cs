namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Log levels: a message is written when its level is less than or equal to the logger's
	/// threshold, so lower values are more important.
	/// </summary>
	public enum eLog
	{
		/// <summary>Errors and failures: always logged.</summary>
		Critical = 0,
		/// <summary>Normal messages, warnings and information.</summary>
		Default = 1,
		/// <summary>Debugging detail and the subsystem channels.</summary>
		Developer = 2,
		/// <summary>Plugin development messages.</summary>
		PluginDev = 3,
		/// <summary>User level detail.</summary>
		UserLevel = 4,
		/// <summary>Everything the log writes by default.</summary>
		Verbose = 5,
		/// <summary>Messages sent every frame or every event: off by default.</summary>
		HighFreq = 6,
		/// <summary>Messages nobody normally wants.</summary>
		Spam = 7,
		/// <summary>Never written.</summary>
		nologging = 100,
	}
}
