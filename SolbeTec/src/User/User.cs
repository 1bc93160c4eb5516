using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Licensing;
using SolbeTec.Core.Utils;

namespace SolbeTec.User
{
	/// <summary>
	/// The signed-in (or offline) user as the login code builds it from the stored account
	/// values. It starts with an empty licence; ValidateLicense is the only way a licence from
	/// the licence file is taken on.
	/// </summary>
	internal class User
	{
		internal string ID { get; private set; }
		internal string LoginName { get; private set; }
		internal string SessionToken { get; private set; }
		internal string Email { get; private set; }
		internal bool Offline { get; private set; }
		internal string AccessToken { get; private set; }
		internal string RefreshToken { get; private set; }
		internal string SSOAccessToken { get; private set; }
		internal string SSORefreshToken { get; private set; }
		internal string SeatType { get; private set; }
		internal string GameAssets { get; private set; }
		internal bool Staff { get; private set; }
		internal bool IsNewLocalUser { get; private set; }
		internal DateTime LastLoginUTC { get; set; } = DateTime.MinValue;
		internal UserLicense License { get; private set; } = new UserLicense();

		/// <summary>Holds while the user has a session or access token; Logout clears both.</summary>
		internal bool IsLoggedIn
		{
			get { return !string.IsNullOrEmpty(SessionToken) || !string.IsNullOrEmpty(AccessToken); }
		}

		/// <summary>The user's licence file, in the user's own directory.</summary>
		internal string LicenseFile
		{
			get { return Path.Combine(GetUserDirectoryName(ID, LoginName), global::A.fd.aru.dg()); }
		}

		internal User(string _id, string _loginName, string _sessionToken, string _email, bool _offline,
			string _accessToken, string _refreshToken, string _ssoAccessToken, string _ssoRefreshToken,
			string _seatType, string _gameAssets)
		{
			ID = _id;
			LoginName = _loginName;
			SessionToken = _sessionToken;
			Email = _email ?? string.Empty;
			Offline = _offline;
			AccessToken = _accessToken;
			RefreshToken = _refreshToken;
			SSOAccessToken = _ssoAccessToken;
			SSORefreshToken = _ssoRefreshToken;
			SeatType = _seatType;
			GameAssets = _gameAssets;
		}

		/// <summary>
		/// The directory a user's files live in: under the system directory, named after the
		/// user's name and id with characters a file name cannot hold left out.
		/// </summary>
		internal static string GetUserDirectoryName(string _id, string _name)
		{
			string dir = string.Format("{0}_{1}", _name, _id);
			char[] invalid = Path.GetInvalidFileNameChars();
			dir = new string(dir.Where(c => !invalid.Contains(c)).ToArray());
			return Path.Combine("${system_directory}", dir);
		}

		internal void SetRefreshAndAccessToken(string _accessToken, string _refreshToken)
		{
			AccessToken = _accessToken;
			RefreshToken = _refreshToken;
		}

		internal void SetSSOAccessToken(string _accessToken)
		{
			SSOAccessToken = _accessToken;
		}

		internal void SetSSORefreshToken(string _refreshToken)
		{
			SSORefreshToken = _refreshToken;
		}

		/// <summary>Refreshes the signed-in access token through the account manager; true once refreshed.</summary>
		internal System.Threading.Tasks.Task<bool> RefreshAccessToken()
		{
			return System.Threading.Tasks.Task.Run(() => IDE.UserManager.RefreshAccessToken() == 0);
		}

		/// <summary>Drops every token and the licence.</summary>
		internal void Logout()
		{
			SessionToken = null;
			AccessToken = null;
			RefreshToken = null;
			SSOAccessToken = null;
			SSORefreshToken = null;
			License = new UserLicense();
		}

		/// <summary>
		/// Checks the licence file against the values the login stored (the entropy, the
		/// logged-in value, the session token and the licensed user). The licence file's signed
		/// format and its key are not part of these sources, so no file can be verified here: a
		/// missing or unreadable file, or missing stored values, fail at once, and any other file
		/// is refused as unverifiable. The user keeps the empty licence.
		/// </summary>
		internal bool ValidateLicense(string _licenseFile, int _entropy, string _loggedIn, string _token, string _licenseUser)
		{
			string path = MacroExpansion.Expand(_licenseFile);
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
			{
				return false;
			}
			if (string.IsNullOrEmpty(_loggedIn) || string.IsNullOrEmpty(_token) || string.IsNullOrEmpty(_licenseUser))
			{
				return false;
			}
			return false;
		}

		/// <summary>A platform can be run or packaged when the validated licence lists it.</summary>
		internal bool CanRunPlatform(string _platform)
		{
			return License.CheckFlag(_platform);
		}

		internal bool CanCreatePackage(string _platform)
		{
			return License.CheckFlag(_platform);
		}
	}
}
