using System;
using System.Collections.Generic;
using System.Linq;

namespace Licensing
{
	/// <summary>
	/// The licence a user holds: the entries read from the licence file once the login code has
	/// validated it. A user starts with an empty licence (nothing licensed, not validated), so
	/// every module, flag and feature check answers "no" until a validated licence is set.
	/// The module list is read the way the licence checks read it: "Addons" split at '.', else
	/// "components" split at ';', each entry trimmed and compared case-sensitively.
	/// </summary>
	internal class UserLicense
	{
		private readonly Dictionary<string, string> m_Entries;
		private readonly List<string> m_Modules;

		/// <summary>True only for a licence the login code has validated.</summary>
		internal bool Validated { get; private set; }

		internal List<string> Modules { get { return m_Modules; } }

		internal UserLicense()
			: this(new Dictionary<string, string>(), false)
		{
		}

		internal UserLicense(Dictionary<string, string> _entries, bool _validated)
		{
			m_Entries = _entries ?? new Dictionary<string, string>();
			Validated = _validated;

			string key = m_Entries.ContainsKey("Addons") ? "Addons" : "components";
			char split = key == "Addons" ? '.' : ';';
			m_Modules = new List<string>();
			if (m_Entries.TryGetValue(key, out string list))
			{
				m_Modules.AddRange(list.Split(split).Select(e => e.Trim()).Where(e => e.Length > 0));
			}
		}

		internal IEnumerable<string> GetModules()
		{
			return m_Modules;
		}

		/// <summary>A flag holds when the validated licence lists it.</summary>
		internal bool CheckFlag(string _flag)
		{
			return Validated && !string.IsNullOrEmpty(_flag) && m_Modules.Contains(_flag);
		}

		/// <summary>A module's feature needs the module and, when named, the feature too.</summary>
		internal bool CheckFlag(string _module, string _feature)
		{
			return CheckFlag(_module) && (string.IsNullOrEmpty(_feature) || CheckFlag(_feature));
		}

		internal bool HasAnyLicense(string _flag)
		{
			return CheckFlag(_flag);
		}

		internal bool HasFeatures(string _flag)
		{
			return CheckFlag(_flag);
		}

		/// <summary>A feature on a platform needs the feature and, when named, the platform.</summary>
		internal bool IsFeatureAllowed(string _feature, string _platform = null)
		{
			return CheckFlag(_feature) && (string.IsNullOrEmpty(_platform) || CheckFlag(_platform));
		}

		/// <summary>The licence lists no excluded features of its own.</summary>
		internal List<string> ExcludedFeatures()
		{
			return new List<string>();
		}

		/// <summary>A licence that is not validated, or lists nothing, is the free one.</summary>
		internal bool IsFreeLicense()
		{
			return !Validated || m_Modules.Count == 0;
		}

		internal bool UsesAnalytics()
		{
			return Validated;
		}

		/// <summary>The features the validated licence lists, keyed by name.</summary>
		internal Dictionary<string, string> GetSupportedFeatures()
		{
			return Validated ? m_Modules.Distinct().ToDictionary(m => m, m => m) : new Dictionary<string, string>();
		}

		internal Dictionary<string, string> GetDeniedFeatures()
		{
			return new Dictionary<string, string>();
		}

		// ----------------------------------------------------------------------
		// Why the licence is in its state (language keys, for the licence log)
		// ----------------------------------------------------------------------

		internal string LocalisedReason { get; set; } = string.Empty;
		internal string LocalisedDetailedReason { get; set; } = string.Empty;
		internal string[] LocalisedDetailedReasonArgs { get; set; }

		internal bool A() { return Validated; }
		internal string f() { return LocalisedReason; }
		internal string G() { return LocalisedDetailedReason; }
		internal string[] g() { return LocalisedDetailedReasonArgs; }

		/// <summary>A failed validation records its reason (B) and detail (b).</summary>
		internal void B(string _reason) { LocalisedReason = _reason; }
		internal void b(string _detail) { LocalisedDetailedReason = _detail; LocalisedDetailedReasonArgs = null; }

		/// <summary>True when the validated licence lists any of the sections.</summary>
		internal bool blv(string[] _sections)
		{
			return _sections != null && _sections.Any(CheckFlag);
		}

		/// <summary>The modules the validated licence enables.</summary>
		internal IEnumerable<string> blv() { return GetPlatformModules(); }

		/// <summary>The platforms (modules) the validated licence grants.</summary>
		internal List<string> GetPlatformModules() { return GetSupportedFeatures().Keys.ToList(); }
		internal List<string> getTargets() { return GetSupportedFeatures().Keys.ToList(); }

		// ----------------------------------------------------------------------
		// The checks the IDE's gadgets make by their own names
		// ----------------------------------------------------------------------

		internal bool HasFeature(string _feature, string _platform) { return IsFeatureAllowed(_feature, _platform); }

		/// <summary>The platforms a feature is licensed for one by one: the licence lists none.</summary>
		internal List<string> GetFeaturePlatformList(string _feature) { return new List<string>(); }

		/// <summary>A runtime (e.g. "yyc") on a platform needs both listed in the validated licence.</summary>
		internal bool IsLicensedForPlatformRuntime(string _runtime, string _platform) { return CheckFlag(_platform) && CheckFlag(_runtime); }

		/// <summary>True when the validated licence lists every target platform.</summary>
		internal bool AllPlatforms()
		{
			List<string> platforms = global::A.RuntimeTargets.GetTargetPlatforms();
			return Validated && platforms.Count > 0 && platforms.All(CheckFlag);
		}

		/// <summary>The validated licence's modules, lower case.</summary>
		internal List<string> AllowedTargetPlatforms() { return GetPlatformModules().Select(m => m.ToLowerInvariant()).ToList(); }
		internal List<string> GetLicensedModules() { return GetPlatformModules(); }
		internal List<string> K() { return GetPlatformModules(); }

		internal bool hasProduct(string[] _products) { return blv(_products); }
		internal bool isEntitledTo(string[] _products) { return blv(_products); }
		internal bool IsLicensedFor(string _module) { return CheckFlag(_module); }

		/// <summary>The option categories the validated licence unlocks: its modules.</summary>
		internal List<string> GetLicensedCategories() { return GetPlatformModules(); }

		/// <summary>The licence asks for no internal analytics of its own.</summary>
		internal bool UsesInternalAnalytics() { return false; }

		/// <summary>
		/// Expiry dates the validated licence lists: entries whose name holds "expir" and whose
		/// text is a date, by entry name.
		/// </summary>
		internal Dictionary<string, DateTime> F()
		{
			var expiries = new Dictionary<string, DateTime>();
			if (!Validated)
				return expiries;
			foreach (KeyValuePair<string, string> entry in m_Entries)
			{
				if (entry.Key.IndexOf("expir", StringComparison.OrdinalIgnoreCase) >= 0 &&
					DateTime.TryParse(entry.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime date))
				{
					expiries[entry.Key] = date;
				}
			}
			return expiries;
		}

		/// <summary>True when the validated licence lists an expiry.</summary>
		internal bool I() { return F().Count > 0; }

		/// <summary>The feature flags the validated licence turns on, keyed by name.</summary>
		internal Dictionary<string, string> GetFeatureFlagsAndConfigs() { return GetSupportedFeatures(); }

		/// <summary>The licence carries no configurations of its own.</summary>
		internal Dictionary<string, string> GetConfigs() { return new Dictionary<string, string>(); }
	}
}
