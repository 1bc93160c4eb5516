using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.User.Survey;

namespace SolbeTec.Compiler
{
	/// <summary>
	/// Start-up step for the install check: registers the licence checks that compare the
	/// program's assemblies and the licence file with the signed-in user's licence. They run on
	/// the first project load and stay in force from then on.
	/// </summary>
	internal static class SecurityChecks
	{
		internal static void VerifyDLLs()
		{
			global::A.LicenseValidation.Register();
		}
	}

	/// <summary>
	/// Start-up step for the licence renewal notice: the notice's buttons run the
	/// "open_renewal_notification" command, which opens the products page the products URL
	/// macro names.
	/// </summary>
	internal static class RenewalNotifications
	{
		internal static void Initialise()
		{
			SolbeTec.Plugins.Command.add(new SolbeTec.Plugins.CommandCall_NoReturn(() => IDE.OpenBrowser(MacroExpansion.Expand(global::A.UserAccountManager.MACRO_PRODUCTS_URL), true)), "open_renewal_notification", "", "Open the licence renewal page", "function");
		}
	}
}

namespace SolbeTec
{
	/// <summary>
	/// Start-up step run once the user manager exists, before the plugins load. These sources
	/// hold no work of its own for it.
	/// </summary>
	internal static class EarlyStartup
	{
		internal static void Run()
		{
		}
	}

	/// <summary>
	/// Start-up step run after the device editors: fills the table of target platforms and
	/// runtime modules, which must be set before anything asks for it.
	/// </summary>
	internal static class ModuleStartup
	{
		internal static void Run()
		{
			global::A.RuntimeTargets.Initialize();
		}
	}
}

namespace SolbeTec.Utils
{
	/// <summary>
	/// The log of this run, created at start-up: how many times each platform/runtime was run
	/// (and debugged), the manual opened, and each editor or feature used. GetRunCounts gives the
	/// counts as key/value pairs for the end-of-session analytics.
	/// </summary>
	internal class RunLogger
	{
		private readonly Dictionary<string, int> m_counts = new Dictionary<string, int>();

		private void Count(string _key)
		{
			lock (m_counts)
			{
				m_counts.TryGetValue(_key, out int n);
				m_counts[_key] = n + 1;
			}
		}

		internal void LogRun(string _platform, string _runtime, bool _debug)
		{
			Count((_debug ? "debug " : "run ") + _platform + " " + _runtime);
		}

		internal void LogManualHelpOpened()
		{
			Count("manual opened");
		}

		internal void LogEditorUsage(string _name, bool _isEditor)
		{
			Count((_isEditor ? "editor " : "window ") + _name);
		}

		internal void LogUsage(string _name)
		{
			Count(_name);
		}

		internal List<string> GetRunCounts()
		{
			var data = new List<string>();
			lock (m_counts)
			{
				foreach (var pair in m_counts)
				{
					data.Add(pair.Key);
					data.Add(pair.Value.ToString());
				}
			}
			return data;
		}

		internal void Shutdown()
		{
			lock (m_counts)
			{
				foreach (var pair in m_counts)
					Log.WriteLine(eLog.Developer, "Run log: {0} = {1}", pair.Key, pair.Value);
				m_counts.Clear();
			}
		}
	}
}

namespace SolbeTec.User.Survey
{
	/// <summary>
	/// Holds the surveys offered to the user and sends the answers. No survey service is part
	/// of these sources, so no survey arrives and no answer is sent.
	/// </summary>
	internal class SurveyManager
	{
		internal event Action<Survey> OnSurveyAdded;

		/// <summary>True when the answers were sent; without a survey service they are not.</summary>
		internal bool Response(Survey _survey, Dictionary<SurveyQuestion, object> _answers)
		{
			return false;
		}
	}
}
