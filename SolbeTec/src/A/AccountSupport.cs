using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Redirects
{
	/// <summary>A named value of a sign-in request (name, value).</summary>
	internal struct eNameValue
	{
		internal string Name;
		internal string Value;

		internal eNameValue(string _name, string _value)
		{
			Name = _name;
			Value = _value;
		}
	}

	/// <summary>
	/// The 128-bit cipher the account server's sealed replies use. Its key belongs to the server
	/// and is not in the code, so nothing is deciphered: every reply comes back empty.
	/// </summary>
	internal class Octet128
	{
		internal byte[] Decipher(byte[] _data)
		{
			return new byte[0];
		}
	}
}

namespace SolbeTec
{
	/// <summary>
	/// User-interface analytics events: sent through the IDE's analytics (IDE.Analytics), which
	/// sends nothing while it has no token.
	/// </summary>
	internal static class UIAnalytics
	{
		internal class Event
		{
			internal string Name;
			internal string Value;

			internal Event(string _name, string _value)
			{
				Name = _name;
				Value = _value;
			}
		}

		internal static void SendEvent(string _eventName, Event _first, string _user, Event _second)
		{
			IDE.Analytics?.Send(_eventName, _first?.Name, _first?.Value, "user", _user, _second?.Name, _second?.Value);
		}
	}

	public static partial class IDE
	{
		/// <summary>The maker's web site addresses are not in the code: no text.</summary>
		internal static string YYC_WEBSITE_URL() { return string.Empty; }
		internal static string WEBSITE_DOWNLOAD_URL() { return string.Empty; }
		internal static string WEBSITE_URL() { return string.Empty; }

		/// <summary>Quits the IDE straight away (no restart).</summary>
		internal static void ExitApplication() { Shutdown(false, false, false); }
	}
}

namespace SolbeTec.GUI
{
	/// <summary>A preference read as text by its name (PreferencesManager), empty when unset or nameless.</summary>
	internal static class Preferences
	{
		internal static string GetPreference(string _name)
		{
			if (string.IsNullOrEmpty(_name))
				return string.Empty;
			return PreferencesManager.Get<string>(_name, true) ?? string.Empty;
		}
	}
}

namespace A
{
	/// <summary>Reads the account server's replies.</summary>
	internal static class ResponseHelper
	{
		/// <summary>
		/// True when the reply holds the attempt parameter ("attempt=..." on a line or between
		/// '&amp;'s); otherwise _message gets the reply for the error report.
		/// </summary>
		internal static bool TryGetResponseParam(string _response, out string _message)
		{
			_message = _response ?? string.Empty;
			if (string.IsNullOrEmpty(_response))
				return false;

			foreach (string entry in _response.Split(new char[] { '\r', '\n', '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] pair = entry.Split(new char[] { '=' }, 2);
				if (pair.Length == 2 && pair[0].Trim() == "attempt" && pair[1].Trim().Length > 0)
				{
					_message = pair[1].Trim();
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>The runtime module download's last error text, null when none.</summary>
	internal static class RuntimeModule
	{
		internal static string LastException { get; set; }
	}

	/// <summary>Reads a licence's text into its entries.</summary>
	internal static class a
	{
		/// <summary>Entry name to text (License.ParseLicenseDataFromString).</summary>
		internal static void A(string _source, out Dictionary<string, string> _entries)
		{
			_entries = SolbeTec.User.License.ParseLicenseDataFromString(_source);
		}

		/// <summary>
		/// A single sign-on licence (JSON): entry name to text, a list entry as a string[]. Text
		/// that is not a JSON object gives no entries.
		/// </summary>
		internal static void A(string _source, out Dictionary<string, object> _entries)
		{
			_entries = new Dictionary<string, object>();
			try
			{
				foreach (JProperty property in JObject.Parse(_source ?? string.Empty).Properties())
				{
					if (property.Value is JArray array)
						_entries[property.Name] = array.Select(_item => _item.ToString()).ToArray();
					else
						_entries[property.Name] = property.Value.ToString();
				}
			}
			catch (Exception)
			{
				_entries.Clear();
			}
		}
	}

	/// <summary>Values the seat request carries.</summary>
	internal static class c
	{
		/// <summary>The request's time stamp (UTC, round-trip form).</summary>
		internal static string B()
		{
			return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
		}
	}
}
