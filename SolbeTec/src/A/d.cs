/*
 * Signs the user in and keeps their account state across IDE sessions. A browser login follows the
 * PKCE pattern: a loopback HttpListener waits for the redirect, and the token dictionary it
 * returns is passed to HandleAuthenticationResult. That method stores the tokens, fetches
 * entitlement and account details, builds the user and downloads a licence file. Values gathered
 * along the way live in the shared UserManager.bov map. SoftReset, ValidatePreferenceKeys and
 * SavePreferenceKeys persist that map as JSON, and LoadPreferenceKeys reads it back. An MD5 hash
 * of a machine fingerprint built by GetUserPath is stored alongside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using A;
using Core.CoreOS.Graphics;
using GMSProxy;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.User;
using SolbeTec.User.Steam;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Library;
using Core.CoreOS.System;
using Microsoft.IdentityModel.Tokens;
using System.Net;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using static SolbeTec.IDE;
using Platform = global::Core.CoreOS.System.Platform;

namespace A
{
    internal partial class UserAccountManager
    {
        /// Restores the stored tokens when no payload is given,
        /// otherwise applies the tokens of a successful authentication and fetches the user's details.
        public static void HandleAuthenticationResult(Dictionary<string,object> userObject) 
        {
            // A null payload means there is no fresh login, so the stored preference file is
            // reloaded and the tokens saved in it are reused.
            if (userObject == null)
            {
					UserManager.LoadPreferenceKeys();
					string accessKey = UserManager.a(fd.aru.Br(), fd.aru.BH());
					string refreshkey = UserManager.a(fd.aru.BS(), fd.aru.BH());

					// Both stored tokens must be non-empty; if either is missing, bqq is cleared
					// and no user is set up.
					if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(refreshkey))
					{
						bqq = false;
					}
					else
					{
						bqq = true;
						UserManager.SetupUser();
						UserManager.A()?.SetRefreshAndAccessToken(accessKey, refreshkey);
					}
            }
            else
            {
	            // This random value is sent only with the account request further down; the
	            // licence request draws its own.
	            int entropy = RandomNumberGenerator.GetInt32(int.MaxValue);
	            
				//payload is not null, so this is coming back from successfull authentication, so set the properties
				object _accessToken = userObject[fd.aru.Bp()];
				object _refreshToken = userObject[fd.aru.BQ()];
				// The tokens go into bov and HttpUtil before any request is made, so they are
				// still there even if a later request fails and the method returns early.
				UserManager.bov[fd.aru.Br()] = _accessToken.ToString();
				UserManager.bov[fd.aru.BS()] = _refreshToken.ToString();
				HttpUtil.ms_accessToken = _accessToken.ToString();
				
				bqq = true;

				// The request runs synchronously, blocking the caller until the response arrives.
				// A null result aborts the whole login with bqq cleared.
				var game_assets = PostRequest(brb + fd.aru.Bs()).GetAwaiter()
					.GetResult();
				
				if (game_assets != null)
				{
					Object user_entitlements;
					game_assets.TryGetValue(fd.aru.BT(), out user_entitlements);
					if (user_entitlements != null)
					{
						// The entitlement object must be a dictionary that holds this key; any key
						// read with the indexer here raises KeyNotFoundException if it is absent.
						string user_entitlement_key = (user_entitlements as Dictionary<string,object>)[fd.aru.Bt()].ToString();
						UserManager.bov[fd.aru.BU()] = user_entitlement_key;
						HttpUtil.AddCensorship(UserManager.bov[fd.aru.BU()]);
					}

					bool value;
					// If the value cannot be parsed, TryParse leaves value false, so the second of
					// the two strings is stored.
					bool.TryParse(game_assets[fd.aru.Bu()].ToString(), out value);
					UserManager.bov[fd.aru.BV()] = value ? fd.aru.Bv() : fd.aru.BT();
					if (game_assets.ContainsKey(fd.aru.BW()))
						UserManager.bov[fd.aru.BW()] = game_assets[fd.aru.BW()].ToString();
					
					// Make sure SSO is not null 
					if (!UserManager.bov.ContainsKey(fd.aru.BK()))
					{
						UserManager.bov[fd.aru.BK()] = false.ToString();
					}
					
					// SSO
					game_assets.TryGetValue(fd.aru.Bw(), out var _sso);
					if (_sso != null)
					{
						Dictionary<string, object> sso = _sso as Dictionary<string, object>;
						var accessKey = sso[fd.aru.BX()].ToString();
						var refreshKey = sso[fd.aru.Bx()].ToString();
						UserManager.bov[fd.aru.BY()] = accessKey;
						UserManager.bov[fd.aru.By()] = refreshKey;
						UserManager.A()?.SetSSOAccessToken(accessKey);
						UserManager.A()?.SetSSORefreshToken(refreshKey);

						// The flag becomes true only when a non-null SSO access key was read.
						UserManager.bov[fd.aru.BK()] = accessKey != null ? true.ToString() : false.ToString();
                    }
				}
				else
				{
					bqq = false;
					return;
				}

				// This second request is made only after the first one succeeded.
				var account_assets = PostRequest(brc + fd.aru.BZ(), entropy)
					.GetAwaiter()
					.GetResult();

				if (account_assets != null)
				{
					// The user record sits two dictionaries deep in the response; both levels are
					// cast with as, so a wrong shape fails here.
					Dictionary<string, object> user = (account_assets[fd.aru.Bz()] as Dictionary<string, object>)[fd.aru.bA()] as Dictionary<string, object>;

					// The extra bB entry is written only when the stored flag string matches this
					// value.
					if (UserManager.bov[fd.aru.BK()] == fd.aru.ba())
					{
						UserManager.bov[fd.aru.bB()] = user[fd.aru.bb()].ToString();
						HttpUtil.AddCensorship(UserManager.bov[fd.aru.bB()]);
					}

					UserManager.bov[fd.aru.bC()] = user[fd.aru.bb()].ToString();
					UserManager.bov[fd.aru.bc()] = user[fd.aru.bD()].ToString();
					
					HttpUtil.AddCensorship(UserManager.bov[fd.aru.bC()]);
					HttpUtil.AddCensorship(UserManager.bov[fd.aru.bc()]);
				}
				else
				{
					bqq = false;
					return;
				}

				// The user is built only after both responses have filled bov, because SetupUser
				// reads its fields from there.
				UserManager.SetupUser();
				
				UserManager.A()?.SetRefreshAndAccessToken(_accessToken.ToString(), _refreshToken.ToString());

            	// The licence download comes last and can still clear bqq after the user has been
            	// set up.
            	GetLicenceFile();
            }
        }

		/// <summary>
		/// Fetches licence text, writes it to the account's LicenseFile and waits for the write.
		/// The entropy value is kept in bpm and bov only when the write reports FileError.OK. An
		/// empty response, a null request or a failed write each clear bqq; the last two also show
		/// a dialog and write a critical log entry.
		/// </summary>
		private static void GetLicenceFile()
		{
			// Try and get a licence file. 
			var entropy = RandomNumberGenerator.GetInt32(int.MaxValue);
			var file_string = PostRequestText(brc + fd.aru.bd(), entropy).GetAwaiter().GetResult();

			// An empty or null response clears bqq with no dialog or log entry.
			if (!string.IsNullOrEmpty(file_string))
			{
				IFileRequest _file_request = FileSystem.WriteText(UserManager.A().LicenseFile, file_string.ToString());
				
				if (_file_request != null)
				{
					_file_request.wait();
							
					if (_file_request.Result == FileError.OK)
					{
						UserManager.bpm = entropy;
						UserManager.bov[fd.aru.bE()] = entropy.ToString();
					}
					else
					{
						// The dialog gets the path, the error name and its numeric code, and the
						// log entry records the same three values.
						ConfirmDialog.ShowDialog(fd.aru.be(), null, fd.aru.bF(), fd.aru.bf(), null, true, -1,
							new string[]{UserManager.A().LicenseFile, _file_request.Result.ToString(), ((int)_file_request.Result).ToString()});
						Log.WriteLine(eLog.Critical, fd.aru.bG(), UserManager.A().LicenseFile, _file_request.Result, (int)_file_request.Result);
						bqq = false;
						return;
					}
				}
				else
				{
					ConfirmDialog.ShowDialog(fd.aru.be(), null, fd.aru.bg(), fd.aru.bf(), null, true, -1,
						new string[]{UserManager.A().LicenseFile});
					Log.WriteLine(eLog.Critical, fd.aru.bH(), UserManager.A().LicenseFile);
					bqq = false;
					return;
				}
			}
			else
			{
				bqq = false;
				return;
			}
		}
		
		/// <summary>
		/// Decode the JWT token.
		/// </summary>
		/// <param name="jwtToken"></param>
		/// <returns></returns>
		public static Dictionary<string, object> DecodeJwtToken(string jwtToken)
		{
			// Takes the text between the first and second dots, e.g. "aaa.bbbbb.ccc" gives
			// startIndex 3 and endIndex 9, so Substring(4, 5) returns "bbbbb". Without a second
			// dot, endIndex is -1 and Substring throws.
			int startIndex = jwtToken.IndexOf('.');
			int endIndex = jwtToken.IndexOf('.', startIndex + 1);
			string enc = jwtToken.Substring(startIndex + 1, endIndex - 1 - startIndex);
			enc = enc.Replace('-', '+').Replace('_', '/');

			// Convert.FromBase64String needs a length that is a multiple of four, so the
			// five-character example grows until it reaches eight.
			while (enc.Length % 4 != 0)
				enc += fd.aru.bh();

			// The URL-safe '-' and '_' were already mapped back to '+' and '/', so standard base64
			// decoding applies.
			byte[] data = Convert.FromBase64String(enc);
			var jWarr = JsonHelper.DeserializeObject(Encoding.UTF8.GetString(data));
			
			return jWarr;
		}
		
		/// <summary>
		/// ToString for both immutable & non-immutable dictionaries. Useful for debug output.
		/// </summary>
		public static string DictionaryToString(Dictionary<string, object> dict)
		{
			// The bI line is written both before and after the entries, and each entry is
			// formatted with bi.
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(fd.aru.bI());
			foreach (var kvp in dict)
			{
				sb.AppendFormat(fd.aru.bi(), kvp.Key, kvp.Value);
				sb.AppendLine();
			}

			sb.AppendLine(fd.aru.bI());
			return sb.ToString();
		}

		/// <summary>
		/// Same output as the overload above, for immutable string dictionaries.
		/// </summary>
		public static string DictionaryToString(System.Collections.Immutable.ImmutableDictionary<string, string> dict)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(fd.aru.bI());
			foreach (var kvp in dict)
			{
				sb.AppendFormat(fd.aru.bi(), kvp.Key, kvp.Value);
				sb.AppendLine();
			}

			sb.AppendLine(fd.aru.bI());
			return sb.ToString();
		}

		/// <summary>
		/// Returns the token dictionary from the browser callback, or null if the listener cannot
		/// start, the wait times out or the IDE is closing.
		/// </summary>
		public static Dictionary<string, object> AuthenticateInBrowser(string url, string redirect_uri, string client_id, string state, string scope, string codeVerifier)
		{
			// We don't need much data, but it does need to be nested
			var callBackData = new { codeVerifier, redirect_uri };

			// Encode the code_verifier as a uri string
			using var sha256 = SHA256.Create();
			// The code challenge is the base64url form of the SHA-256 digest of the verifier; the
			// verifier itself goes only to BrowserLoginListener.
			byte[] digest = sha256.ComputeHash(Encoding.UTF8.GetBytes(callBackData.codeVerifier));
			var code_challenge = Base64UrlEncoder.Encode(digest);

			// Get the URI that we should open in the users Web browser
			var authUrl = string.Format(fd.aru.bJ(), url, client_id, bra, Uri.EscapeDataString(callBackData.redirect_uri), scope, code_challenge, state);

			// A fresh unsignalled event is created for each login; the listener signals it once
			// tokenResponse has been filled.
			_callbackContext_WaitHandle = new System.Threading.AutoResetEvent(false);
			_callbackCancel = false;

			// Create a HTTP Listener so we can intercept the call back
			HttpListener LocalhostListener = new();
			
			try
			{
				// The redirect URI is used as the listener prefix, so it must be a valid
				// HttpListener prefix, ending in a slash.
				LocalhostListener.Prefixes.Add(callBackData.redirect_uri);
				LocalhostListener.Start();
			}
			catch (Exception ex)
			{
				Log.Write(eLog.Default, fd.aru.Q(), ex.ToString());
				return null;
			}


			// Initialize the callback
			_callbackEvent = null;
			_callbackContent = null;
			BrowserLoginListener browserLogin = new BrowserLoginListener { expectedState = state, codeVerifier = codeVerifier, redirectUri = redirect_uri, completed = _callbackContext_WaitHandle, listener = LocalhostListener };
			// The listener is passed as the async state, and BrowserLoginListener gets the
			// expected state value to check against the callback.
			IAsyncResult getContextResult = LocalhostListener.BeginGetContext(new AsyncCallback(browserLogin.OnContext), LocalhostListener);

			// launch the request from the user's Web browser
			IDE.OpenBrowser(authUrl, true);

			// Log
			Log.WriteLine(eLog.Developer, fd.aru.bj());
			
			// Wait for the request to come back
			bool exitIDE = false;
			// With 1000 ms taken off on each pass, the loop gives up after about 60 one-second
			// waits.
			int timeout = 60000; // 60 seconds

			// Waiting one second at a time lets the loop react to the IDE closing and to brf
			// instead of blocking the full minute.
			while (getContextResult.AsyncWaitHandle.WaitOne(1000) == false)
			{
				System.Threading.Thread.Sleep(1);

				// Catch us clicking x, preventing the IDE locking up
				if (IDE.Exiting || IDE.ProjectClosing)
				{
					Log.WriteLine(eLog.Developer, fd.aru.bK());
					exitIDE = true;
					break;
				}

				timeout -= 1000;
				if (timeout <= 0)
				{
					Log.WriteLine(eLog.Developer, fd.aru.bk());
					break;
				}
				
				// Setting brf elsewhere makes the loop open the same URL in the browser again,
				// once per setting.
				if (brf)
				{
					IDE.OpenBrowser(authUrl, true);
					brf = false;
				}
			}

			Log.WriteLine(eLog.Developer, fd.aru.bL());
			
			// On cancel the listener is stopped, and _callbackContent keeps the null set before
			// the wait, so null is returned.
			if (exitIDE || timeout <= 0)
			{
				_callbackCancel = browserLogin.cancelled = true;
				LocalhostListener.Stop();
				LocalhostListener.Close();
			}
			else
			{
				Log.WriteLine(eLog.Developer, fd.aru.bl());
				// A request has arrived, but the tokens are ready only once OnContext signals the
				// event, so this wait has no timeout.
				_callbackContext_WaitHandle.WaitOne();
				_callbackContent = browserLogin.tokenResponse;
				Log.WriteLine(eLog.Developer, fd.aru.bM());
			}

			return _callbackContent;
		}

		/// <summary>
		/// Picks a display name from the bc, bC and bB entries in that order, then records the
		/// machine hash under Bh before building the User from bov entries.
		/// </summary>
		private void SetupUser()
		{
			// Try and get the username 
			bov.TryGetValue(fd.aru.bc(), out string user);

			// Everything has failed, use GUID
			if (string.IsNullOrEmpty(user))
			{
				bov.TryGetValue(fd.aru.bC(), out user);
			}

			// No username of any kind, use our custom GUID here
			if (string.IsNullOrEmpty(user))
			{
				bov.TryGetValue(fd.aru.bB(), out user);
			}
			
			// Written before the User is built, so the fingerprint hash is current for this
			// session.
			bov[fd.aru.Bh()] = GetMD5Hash(GetUserPathData());

			A(
				new User(a(fd.aru.bC(), a(fd.aru.bB(), fd.aru.bm())), user,
					a(fd.aru.BU(), a(fd.aru.bN(), fd.aru.bn())),
					a(bow, string.Empty), bpb, a(fd.aru.Br(), string.Empty),
					a(fd.aru.BS(), string.Empty), a(fd.aru.BY(), string.Empty),
					a(fd.aru.By(), string.Empty), a(fd.aru.BV(), string.Empty),
					a(fd.aru.BW(), string.Empty)
				)
			);
		}

		internal void Logout(bool isRuntimeSwitch = false)
		{
			Log.WriteLine(eLog.Default,fd.aru.bO(), isRuntimeSwitch);
			if (b() == false)
				m().Wait();

			UserManager.A()?.Logout();

			UserManager.A(UserManager.A());

			// SoftReset runs after the account logout, so the preference file saved next holds no
			// session data.
			SoftReset(isRuntimeSwitch);
		}
		
		/// <summary>
		/// Formats each of the 16 MD5 bytes with the aP format and concatenates the results.
		/// </summary>
		internal string GetMD5Hash(byte[] data)
		{
			byte[] hash = MD5.Create().ComputeHash(data);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < hash.Length; ++i)
				sb.AppendFormat(fd.aru.aP(), hash[i]);
			
			return sb.ToString();
		}
		
		/// <summary>
		/// Clears bov but keeps the machine IDs and the bP entry. Name, login type and login ID
		/// survive only on a runtime switch with the matching login type, and a Steam ID is always
		/// kept. Defaults are then refilled and the result saved.
		/// </summary>
		private void SoftReset(bool isRuntimeSwitch = false)
		{
			// Save this off so we can compare it later
			string CurrentPath = bov.ContainsKey(fd.aru.Bh()) ? bov[fd.aru.Bh()] : string.Empty;

			string pass = bov.ContainsKey(fd.aru.bo()) ? bov[fd.aru.bo()] : string.Empty;
			string password = bov.ContainsKey(fd.aru.bP()) ? bov[fd.aru.bP()] : string.Empty;
			string login_type = bov.ContainsKey(fd.aru.bp()) ? bov[fd.aru.bp()] : string.Empty;
			string user_name = bov.ContainsKey(fd.aru.bc()) ? bov[fd.aru.bc()] : string.Empty;
			string steam_id = bov.ContainsKey(fd.aru.Bi()) ? bov[fd.aru.Bi()] : string.Empty;
			string login_id = bov.ContainsKey(fd.aru.bQ()) ? bov[fd.aru.bQ()] : string.Empty;

			// Invalidate Machine ID
			if (CurrentPath != pass)
				CurrentPath = string.Empty;

			// Bh is restored only when it matched the bo entry, and then as a freshly computed
			// hash rather than the old string.
			bov.Clear();

			if(string.IsNullOrEmpty(CurrentPath) == false)
				bov[fd.aru.Bh()] = GetMD5Hash(GetUserPathData());
			
			if(string.IsNullOrEmpty(pass) == false)
				bov[fd.aru.bo()] = pass;
			if(string.IsNullOrEmpty(password) == false)
				bov[fd.aru.bP()] = password;

			// Login type is compared case-insensitively here.
			if (isRuntimeSwitch == true && login_type.Equals(fd.aru.bq(), StringComparison.OrdinalIgnoreCase))
			{
				bov[fd.aru.bc()] = user_name;
				bov[fd.aru.bp()] = login_type;
				bov[fd.aru.bQ()] = login_id;
			}

			// Needed for some OS
			if(string.IsNullOrEmpty(steam_id) == false)
				bov[fd.aru.Bi()] = steam_id;

			// Validation runs before saving so that the default entries it adds are written to the
			// file as well.
			ValidatePreferenceKeys();
			SavePreferenceKeys();
		}
		
		private static void LogError(string message)
		{
			Log.WriteLine(eLog.Critical, message);
		}

		/// Whether to log all HTTP Traffic.
		internal void SetHttpLogging(bool value)
		{
			// One switch sets HttpUtil logging, four static flags, the value passed to A and
			// weak-handle tracing together.
			HttpUtil.ms_logging = value;
			global::A.UserAccountManager.bpz = value;
			global::A.UserAccountManager.bqa = value;
			global::A.UserAccountManager.bqb = value;
			global::A.UserAccountManager.bqc = value;

			A(value);

			// Tracing output from WeakRefHandleManager is routed to LogError, which logs it at
			// Critical level.
			WeakRefHandleManager.WriteLog = LogError;
			WeakRefHandleManager.EnableDiagnosticTracing = value;
		}
		
		/// <summary>
		/// Builds the machine fingerprint by joining UI language, region, machine name, processor
		/// count and CPU info, e.g. "en" + "US" + name + "8" + CPU text. A change in any part
		/// changes the MD5 stored under Bh and bo.
		/// </summary>
		internal string GetUserPath()
		{
			StringBuilder sb = new StringBuilder();
			var osLanguage = System.Globalization.CultureInfo.InstalledUICulture;
			sb.Append(osLanguage.TwoLetterISOLanguageName);
			var osRegion = RegionInfo.CurrentRegion;
			sb.Append(osRegion.TwoLetterISORegionName);
			// The machine name is left out on Linux, so there the fingerprint has only language,
			// region, core count and CPU info.
			if(Platform.OSType != global::Core.CoreOS.System.OSType.Linux)
				sb.Append(Environment.MachineName);
			sb.Append(Environment.ProcessorCount.ToString());
			sb.Append(SolbeTec.Core.Utils.Analytics.GetCPUInfo());
			
			return sb.ToString();
		}
		
		/// Gets the machine fingerprint as UTF-8 bytes
		internal byte[] GetUserPathData()
		{
			return Encoding.UTF8.GetBytes(GetUserPath());
		}
		
		/// <summary>
		/// Writes 16 bytes per row: the offset formatted with bR, each byte with br, an aW
		/// separator, then a character column. 20 bytes give rows at offsets 0 and 16, the second
		/// row holding four bytes.
		/// </summary>
		internal string HexDump(byte[] data)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < data.Length; i += 16)
			{
				sb.AppendFormat(fd.aru.bR(), i);

				for (int j = i; j < i + 16 && j < data.Length ; j++)
				{
					sb.AppendFormat(fd.aru.br(), data[j]);
				}
				
				sb.Append(fd.aru.aW());
				
				for (int j = i; j < i + 16 && j < data.Length; j++)
				{
					// Only codes 33 to 126 are shown as characters, so a space (32) gets the bS
					// placeholder like any control byte.
					int b = (int)data[j];
					if (b > 32 && b < 127)
						sb.AppendFormat(fd.aru.Q(), (char)b);
					else
						sb.AppendFormat(fd.aru.bS());
				}
				
				sb.AppendLine();
			}
			
			sb.AppendLine();
			return sb.ToString();
		}
		
		/// <summary>
		/// Fills the defaults that the rest of the class reads: the Bh hash, bpm from the bE entry,
		/// and bP set to bs() when it is missing or empty. HTTP logging is switched on when bP
		/// equals bT().
		/// </summary>
		private void ValidatePreferenceKeys()
		{
			if (!bov.ContainsKey(fd.aru.Bh()))
			{
				bov[fd.aru.Bh()] = GetMD5Hash(GetUserPathData());
			}
			
			if (bov.ContainsKey(fd.aru.bE()))
			{
				int entropy = bpl.Next();
				int.TryParse(bov[fd.aru.bE()], out entropy);
				bpm = entropy;
			}
			
			// A present but empty bP entry is treated the same as a missing one.
			if (bov.ContainsKey(fd.aru.bP()))
			{
				if (string.IsNullOrEmpty(bov[fd.aru.bP()]))
				{
					bov[fd.aru.bP()] = fd.aru.bs();
				}
			}
			else
			{
				bov[fd.aru.bP()] = fd.aru.bs();
			}
			
			// Before the IDE has loaded, preferences are not read and logging defaults to on.
			if (bov[fd.aru.bP()] == fd.aru.bT())
			{
				bool loggingEnabled;
				if (SolbeTec.GUI.WindowManager.IDELoaded)
				{
					loggingEnabled = PreferencesManager.Get<bool>(fd.aru.bt(), true);
				}
				else
				{
					loggingEnabled = true;
				}
				SetHttpLogging(loggingEnabled);
			}
		}
		
		/// <summary>
		/// Writes bov as JSON to the preference file and waits for the write. Bj and Bk are left
		/// out unless the login type, lower-cased, equals bq(). The bC value is then added to
		/// HttpUtil censorship.
		/// </summary>
		private void SavePreferenceKeys()
		{
			string key = RalvoVel.Combine(fd.aru.bU(), fd.aru.bu());
			var _preferenceKeys = new Dictionary<string, object>();

			bool useTempUser = bov.TryGetValue(fd.aru.bp(), out string _loginType) &&
			                   _loginType.ToLower() == fd.aru.bq();

			// Remove the cached _username and _password if they are not needed
			foreach (var kv in bov)
			{
				// Only these two keys are filtered; every other entry is saved as it is.
				if (useTempUser || (kv.Key != fd.aru.Bj() && kv.Key != fd.aru.Bk()))
					_preferenceKeys.Add(kv.Key, kv.Value);
			}

			// A null request means nothing was started, so there is nothing to wait on.
			var request = FileSystem.WriteJSON(key, _preferenceKeys);

			if (request != null)
				request.wait();

			// We don't want to expose user creds on screen
			if (bov.ContainsKey(fd.aru.bC()))
			{
				HttpUtil.AddCensorship(bov[fd.aru.bC()]);
			}
		}

		/// <summary>
		/// Reads the preference file that SavePreferenceKeys writes, handing the result to the A
		/// callbacks, and waits so the data is in place when this returns.
		/// </summary>
		public void LoadPreferenceKeys()
		{
			string key = RalvoVel.Combine(MacroExpansion.Expand(fd.aru.bU()), fd.aru.bu());
			
			try
			{
				// The file's last write time is kept in brg, which UpdateLastLogin later uses; an
				// error reading it is ignored and leaves brg unchanged.
				var fileInfo = new FileInfo(key);
				if(fileInfo.Exists)
					brg = fileInfo.LastWriteTimeUtc;
			}
			catch (Exception)
			{
			}
			
			var request = FileSystem.ReadJSON(key, new FileOpCompleteCallback(A), new FileOpErrorCallback(A));
			
			if(request != null)
				request.wait();
		}

		/// <summary>
		/// The callback stores into the captured local, so the value is read only after the wait.
		/// The result is null if no request was made or the content is not a string.
		/// </summary>
		private string ReadLastAuthorisedUser()
		{
			string username = null;
			var directory = RalvoVel.Combine(MacroExpansion.Expand(fd.aru.bU()), fd.aru.bV());
			var request = FileSystem.ReadText(directory, (reader, eFileError) =>
			{
				username = reader as string;
			});

			if (request != null)
				request.wait();
				
			return username;
		}

		private void SetLastAuthorisedUser(string newUsername){
			var directory = RalvoVel.Combine(MacroExpansion.Expand(fd.aru.bU()), fd.aru.bV());

			FileSystem.WriteText(directory, newUsername);
		}
		/// <summary>
		/// Builds a per-user file path for macOS and Linux only and returns it only if that file
		/// exists.
		/// </summary>
		private string UserListPath(string user) {
			string filename = null;

			switch (Platform.OSType)
			{
				case global::Core.CoreOS.System.OSType.MacOS:
					filename = RalvoVel.Combine(MacroExpansion.Expand(fd.aru.bU()), fd.aru.bv(), fd.aru.bW() + user + fd.aru.bw());
					break;
				case global::Core.CoreOS.System.OSType.Linux:
					filename = RalvoVel.Combine(MacroExpansion.Expand(fd.aru.bU()), fd.aru.bv(), fd.aru.bX() + user + fd.aru.bx());
					break;
			}

			// On any other OS the filename stays null, File.Exists(null) returns false, and null
			// is returned.
			if (File.Exists(filename))
			{
				return filename;
			}

			return null;
		}

		/// Records the user's last login time
		private void UpdateLastLogin(User newUser)
		{
			// The new user's last login is taken from the preference file's write time, then the
			// current UTC time is written to this file.
			string lastLoginPath = RalvoVel.Combine(fd.aru.bY(), fd.aru.by());

			newUser.LastLoginUTC = brg; // Get from JSON
				
			var fileContents = FileSystem.ReadText(lastLoginPath);
					
			if(fileContents != null)
				fileContents.wait();
				
			// Invariant culture keeps the written time independent of the user's locale settings.
			string utcnow = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
				
			FileSystem.WriteText(lastLoginPath, utcnow);
		}

		/// <summary>
		/// Sets the bo machine ID once, from the same fingerprint hash as Bh, and saves at once;
		/// SoftReset later keeps Bh only if the two match.
		/// </summary>
		internal void EnsureMachineId()
		{
			if (!bov.ContainsKey(fd.aru.bo()))
			{
				bov[fd.aru.bo()] = GetMD5Hash(GetUserPathData());
				SavePreferenceKeys();
			}
		}

		/// <summary>
		/// -1 marks that no wait cursor is pushed, so repeated removes do nothing.
		/// </summary>
		private void RemoveWaitCursor()
		{
			if (bpf != -1)
			{
				bpe.RemoveCursor(bpf);
				bpf = -1;
			}
		}

		private void ShowWaitCursor(bool showWaitCursor)
		{
			if (!showWaitCursor)
			{
				RemoveWaitCursor();
				return;
			}

			// The handle from PushCursor is kept in bpf so RemoveWaitCursor can pop this exact
			// cursor.
			bpf = bpe.PushCursor(MouseCursor.Wait);
		}


		/// <summary>
		/// Stores the optional handler in bqz, then sets the login state to RuntimeRSSDownload;
		/// this method performs no download itself.
		/// </summary>
		internal void FetchRuntimeRSS(kf delegateUpdatedHandler = null)
		{
			// Kick off the state machine
			bqz = delegateUpdatedHandler;
			bqu.State = eLoginState.RuntimeRSSDownload;
		}


		/// <summary>
		/// Returns true once a ticket request has been started, not when a ticket has arrived.
		/// Without an internet connection it returns false with bqf cleared and bqg unchanged.
		/// </summary>
		private bool RequestSteamTicket()
		{
			bqf = null;
			if (HttpUtil.CheckForInternetConnection())
			{
				Log.WriteLine(eLog.Default,fd.aru.bZ());
				bqg = true;
				// bqg is set before the request so that it is already true when k is called back.
				SteamInterface.GetSessionTicket(k);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Opens the proxy settings window and fills each box from the current proxy settings
		/// wherever a value is set.
		/// </summary>
		private void ShowProxyWindow()
		{
			bqk = false;

			bqi = LayoutManager.CreateLayout(fd.aru.bz());
			
			// Nothing is shown if the first layout element is not a Window.
			bqj = bqi[0] as Window;
			if (bqj != null)
			{
				var proxy = NetworkProxy.ProxyClass;
				
				Button closeButton = bqj.FindGadget<Button>(fd.aru.CA());
				Button okButton = bqj.FindGadget<Button>(fd.aru.Ca());
				proxyAddressEditGadget = bqj.FindGadget<TextBox>(fd.aru.CB());
				proxyUserNameEditBox = bqj.FindGadget<TextBox>(fd.aru.Cb());
				proxyPasswordEditGadget = bqj.FindGadget<TextBox>(fd.aru.CC());
				proxyDomainEditGadget = bqj.FindGadget<TextBox>(fd.aru.Cc());

				if(proxy.proxy_text != null)
					proxyAddressEditGadget.Text = proxy.proxy_text;
				
				if(proxy.username != null)
					proxyUserNameEditBox.Text = proxy.username;
				
				if(proxy.password != null)
					proxyPasswordEditGadget.Text = proxy.password;

				if(proxy.domain != null)
					proxyDomainEditGadget.Text = proxy.domain;
					

				// The dialog state holds the four boxes and the proxy object, so closing and OK
				// are handled there; the close button goes to z instead.
				ProxyDialogState proxyDialog = new ProxyDialogState { proxyBox = proxyAddressEditGadget, userBox = proxyUserNameEditBox, passwordBox = proxyPasswordEditGadget, domainBox = proxyDomainEditGadget, proxy = proxy, owner = this };
				bqj.OnCloseComplete.DoEveryTime(proxyDialog.OnClosed);
				closeButton.OnButtonClick.DoEveryTime(z);
				okButton.OnButtonClick.DoEveryTime(proxyDialog.OnConfirmClicked);

				bpe.AddWindow(bqj, false, true);
				bpe.SetFocus(proxyAddressEditGadget, true);
			}
		}
	}    
}
