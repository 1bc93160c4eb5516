using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User;

namespace A
{
	/// <summary>
	/// The account manager's steps as its pieces call them, each forwarding to the piece that does
	/// the work under its fuller name. Every sign-in, licence and offline check keeps its own
	/// answer; nothing here grants what the piece behind it refuses.
	/// </summary>
	internal partial class UserAccountManager
	{
		// ----------------------------------------------------------------------
		// Sign-in values
		// ----------------------------------------------------------------------

		/// <summary>Raised when the licence is reloaded while the IDE runs, and on the 64-minute reload.</summary>
		internal WeakEventStruct<Action> OnHotReloadSuccess = new WeakEventStruct<Action>();
		internal WeakEventStruct<Action> OnSixtyFourMinuteReload = new WeakEventStruct<Action>();

		/// <summary>Sign-in address and platform handed back by the browser sign-in.</summary>
		private string ad;
		private string ag;

		/// <summary>True while the single sign-on login is in use (the stored flag under box: X).</summary>
		internal bool b() { return X(); }

		/// <summary>Turns the stored single sign-on flag on or off, and saves it.</summary>
		private void c(bool _useSSO)
		{
			bov[box] = _useSSO.ToString();
			g();
		}

		/// <summary>
		/// Set when the runtime is to come from the local runtime folder instead of the feed (C);
		/// the update check is then skipped. Off unless set; B clears it once the copy is done.
		/// </summary>
		private static bool ms_useLocalRuntime;
		internal static bool C() { return ms_useLocalRuntime; }
		internal static void B(bool _useLocalRuntime) { ms_useLocalRuntime = _useLocalRuntime; }

		/// <summary>Logs the user out (Logout).</summary>
		private void C(bool _isRuntimeSwitch) { Logout(_isRuntimeSwitch); }

		/// <summary>Asks Steam for a session ticket (RequestSteamTicket).</summary>
		private bool J() { return RequestSteamTicket(); }

		/// <summary>Opens an address in the browser (I).</summary>
		internal void b(string _url) { I(_url); }

		/// <summary>Applies the result of a browser authentication (HandleAuthenticationResult).</summary>
		private void A(Dictionary<string, object> _userObject) { HandleAuthenticationResult(_userObject); }

		/// <summary>Records the user's login as the last on this machine (UpdateLastLogin).</summary>
		private void a(User _user) { UpdateLastLogin(_user); }

		/// <summary>A setting read by its name (the login's app source).</summary>
		private string A(string _name) { return SolbeTec.GUI.Preferences.GetPreference(_name); }

		/// <summary>Keeps the sign-in request's values with the stored account values.</summary>
		private void A(SolbeTec.Redirects.eNameValue[] _values)
		{
			foreach (SolbeTec.Redirects.eNameValue value in _values)
				bov[value.Name] = value.Value;
		}

		/// <summary>Turns logging of web requests and replies on or off.</summary>
		private static void A(bool _logging) { HttpUtil.ms_logging = _logging; }

		/// <summary>Fetches the licence file text for a nonce (GetWithIdAsync).</summary>
		private Task<string> a(string _url, int _nonce) { return GetWithIdAsync(_nonce, _url); }

		// ----------------------------------------------------------------------
		// This machine
		// ----------------------------------------------------------------------

		/// <summary>The device id sent with each request.</summary>
		internal string a() { return a(FIELD_DEVICE_ID); }
		internal string DeviceID { get { return a(); } }

		/// <summary>The machine fingerprint (GetUserPath) and its bytes (GetUserPathData).</summary>
		internal string F() { return GetUserPath(); }
		internal string GenerateLocalMachineID() { return GetUserPath(); }
		internal byte[] f() { return GetUserPathData(); }
		internal byte[] GetLocalMachineID() { return GetUserPathData(); }

		/// <summary>A hash of the fingerprint (GetMD5Hash) and its bytes for the log (HexDump).</summary>
		internal string A(byte[] _data) { return GetMD5Hash(_data); }
		internal string getMD5String(byte[] _data) { return GetMD5Hash(_data); }
		internal string a(byte[] _data) { return HexDump(_data); }
		internal string DebugOutputByteArray(byte[] _data) { return HexDump(_data); }

		// ----------------------------------------------------------------------
		// Login requests
		// ----------------------------------------------------------------------

		private string AddAuthenticationTicket() { return "&ticket=" + EvdaRenHttpUtility.UrlEncode(bqf ?? m_steam_auth_ticket ?? string.Empty); }
		private string AddSessionID() { return "&session_id=" + EvdaRenHttpUtility.UrlEncode(m_master_session_id_encoded ?? string.Empty); }

		/// <summary>The hash over every parameter before it, appended last.</summary>
		private string AddPHash(string _params) { return "&phash=" + E(_params); }

		/// <summary>An MD5 of the text (E).</summary>
		private string Encrypt(string _text) { return E(_text); }

		/// <summary>The attempt's hash: the attempt number with this machine's device id.</summary>
		private string GetAttemptHash() { return E(m_attempt.ToString() + a()); }

		private string GetLoginParams() { return "device_id=" + EvdaRenHttpUtility.UrlEncode(GetLocalIPAddress()); }

		/// <summary>A stored login holds offline only while the stored check passes (R gives 0).</summary>
		private bool CheckForCachedCredentials() { return R() == 0; }

		/// <summary>Keeps the login reply's values with the stored account values, and saves them.</summary>
		private void Update()
		{
			foreach (KeyValuePair<string, string> entry in m_response_data)
				bov[entry.Key] = entry.Value;
			g();
		}

		// ----------------------------------------------------------------------
		// Account server requests
		// ----------------------------------------------------------------------

		private static async Task<Dictionary<string, object>> PostRequest(string _url, int _entropy = 0)
		{
			string text = await GetWithIdAsync(_entropy, _url).ConfigureAwait(false);
			return string.IsNullOrEmpty(text) ? null : JsonHelper.DeserializeObject(text);
		}

		private static Task<string> PostRequestText(string _url, int _entropy) { return GetWithIdAsync(_entropy, _url); }

		private static Task<Dictionary<string, object>> PostURL(string _url, string _refreshToken, string _site) { return PostGmlRequestAsync(_site, _refreshToken, _url); }

		private static Task<Dictionary<string, object>> PostCookies(string _url, string _hashedData) { return PostGmlRequestAsync(string.Empty, _hashedData, _url); }

		/// <summary>
		/// Exchanges the browser sign-in's code for the tokens: the client id, the code, the PKCE
		/// verifier and the redirect address posted as a form (PostFormAsync); null on failure.
		/// </summary>
		private static Task<Dictionary<string, object>> A(string _url, string _clientId, string _code, string _codeVerifier, string _redirectUri)
		{
			return PostFormAsync(_clientId, _code, _codeVerifier, _redirectUri, _url);
		}

		/// <summary>
		/// Posts the Steam check's values as a form and reads the JSON reply; null when the
		/// server can't be reached or refuses.
		/// </summary>
		private static Dictionary<string, object> GetBuildServerToken(string _url, string _ticket, string _appId, string _nonce, string _value1, string _value2)
		{
			string content = string.Format("ticket={0}&appid={1}&nonce={2}&r1={3}&r2={4}",
				EvdaRenHttpUtility.UrlEncode(_ticket ?? string.Empty), EvdaRenHttpUtility.UrlEncode(_appId ?? string.Empty),
				EvdaRenHttpUtility.UrlEncode(_nonce), EvdaRenHttpUtility.UrlEncode(_value1), EvdaRenHttpUtility.UrlEncode(_value2));
			try
			{
				HttpCallResult result = HttpUtil.HttpCall(_url, false, content, "application/x-www-form-urlencoded").GetAwaiter().GetResult();
				return result.Successful && !string.IsNullOrEmpty(result.Payload) ? JsonHelper.DeserializeObject(result.Payload) : null;
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, e.ToString());
				return null;
			}
		}

		/// <summary>The reply's XML data: each element under the root by name with its text.</summary>
		private static Dictionary<string, object> ParseXMLDataFromResponse(string _xml)
		{
			var data = new Dictionary<string, object>();
			try
			{
				var document = new XmlDocument();
				document.LoadXml(_xml ?? string.Empty);
				foreach (XmlNode node in document.DocumentElement.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
						data[node.Name] = node.InnerText;
				}
			}
			catch (XmlException)
			{
				data.Clear();
			}
			return data;
		}

		/// <summary>Asks the second server for the user's build data with the marketplace address; null when refused.</summary>
		private static async Task<Dictionary<string, object>> GetOtherBuildData(string _url, string _marketplaceURI)
		{
			HttpCallResult result = await HttpUtil.HttpCall(_url, false, "marketplaceURI=" + EvdaRenHttpUtility.UrlEncode(_marketplaceURI), "application/x-www-form-urlencoded").ConfigureAwait(false);
			return result.Successful && !string.IsNullOrEmpty(result.Payload) ? JsonHelper.DeserializeObject(result.Payload) : null;
		}

		/// <summary>A Steam user: asks Steam for the session ticket the login sends.</summary>
		private void InitialiseSteamUser() { J(); }

		/// <summary>Notes that the connection came back, so the login can be retried.</summary>
		private void HttpUtil_OnInternetConnectionChanged(bool _connected)
		{
			if (_connected)
			{
				BackInternetHasOccurred = true;
				BackInternetPending = true;
			}
		}

		/// <summary>Signs out at the account server (SignOutAsync).</summary>
		private Task m() { return SignOutAsync(); }

		// ----------------------------------------------------------------------
		// Single sign-on steps of the login state machine
		// ----------------------------------------------------------------------

		/// <summary>The stored login offline (R): 0 valid, 1 offline failure, 2 needs a refresh.</summary>
		private int SSOCheckLoginCached() { return R(); }

		/// <summary>Refreshes with the stored refresh token (r): 0 done, 1 failed, 3 offline.</summary>
		private int SSOTryRefresh() { return r(); }

		private Task<int> JWTRefresh() { return Task.Run(q); }

		private Task<bool> SSOGetURL() { return RequestSignInAsync(); }

		private Task<int> SSOGetResult() { return PollSignInAsync(); }

		private Task<int> SSOCheckSubscription() { return ValidateLoginAsync(); }

		private Task<int> SSOFetchSubscriptionLicense() { return RequestLicenseFileAsync(); }

		/// <summary>
		/// Logs in with the saved email: 0 signed in, 1 no answer (the local licence is checked),
		/// 2 a second step is needed, 3 refused.
		/// </summary>
		private async Task<int> SSOCheckOldLogin()
		{
			if (!bov.TryGetValue(bow, out string login) || string.IsNullOrEmpty(login))
				return 1;

			eProcessLoginState state = await ProcessLoginRequestAsync(login).ConfigureAwait(false);
			switch (state)
			{
				case eProcessLoginState.OK:
					return 0;
				case eProcessLoginState.Incomplete:
					return 1;
				case eProcessLoginState.TwoStep:
					return 2;
				default:
					return 3;
			}
		}

		/// <summary>Runs the browser sign-in and waits for its answer (the dialog's success branch).</summary>
		private void BeginSingleSignOn()
		{
			bool urlReady = false;
			try
			{
				urlReady = SSOGetURL().Result;
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, Strings.Table.ide_sso_localhost_failed(), e.ToString());
			}
			bqq = urlReady && SSOGetResult().Result == 1;
		}

		/// <summary>Falls back to the older login when single sign-on can't be used.</summary>
		private void SSOFailover()
		{
			c(false);
			bqu.State = eLoginState.BeginDialog;
		}

		/// <summary>Sends the second-step code the user typed (ProcessTwoFactorLogin).</summary>
		private void i(string _code)
		{
			bpt = _code;
			ProcessTwoFactorLogin();
		}

		// ----------------------------------------------------------------------
		// Login dialog handlers
		// ----------------------------------------------------------------------

		private void OnCreateAccountOK() { aA(); }
		private void OnOfflineClick() { aa(); }

		private void OnCancel()
		{
			bpc?.Close(eWindowCloseReason.Cancel);
			if (bqu.State == eLoginState.WaitDialog)
			{
				bqu.GotoFail();
			}
		}

		private void OnWindowEntered(float _x, float _y, eMouseButtons _buttons) { A(_x, _y, _buttons); }
		private void OnWindowLeave(float _x, float _y, eMouseButtons _buttons) { a(_x, _y, _buttons); }
		private void OnWindowClose() { A((GUIBase)null); }
		private void OnDialogClosed(GUIBase _gadget) { aB(); }
		private void DialogClosed0(GUIBase _gadget) { a(_gadget); }
		private void onWelcomeMessageDismissed(ConfirmDialog.eResult _result) { a(_result); }
		private void onCancelRuntimeQuit(ConfirmDialog.eResult _result) { kh.brp.A(_result); }
		private void RetryFreeDiskSpaceCheck() { ab(); }

		/// <summary>Whether the login window has the mouse over it.</summary>
		private bool m_loginWindowHovered;
		private void brn(bool _hovered) { m_loginWindowHovered = _hovered; }

		// ----------------------------------------------------------------------
		// IDE updates
		// ----------------------------------------------------------------------

		/// <summary>The newest IDE version already announced (saved by the update check), or null.</summary>
		private string h()
		{
			return bov.TryGetValue(fd.aru.DK(), out string version) ? version : null;
		}

		/// <summary>An installer already downloaded for the version, or null.</summary>
		private string C(string _version)
		{
			string folder = RalvoVel.Combine(MacroExpansion.Expand(fd.aru.bU()), fd.aru.bv());
			if (string.IsNullOrEmpty(_version) || !Directory.Exists(folder))
				return null;
			return Directory.EnumerateFiles(folder, "*" + _version + "*").FirstOrDefault();
		}

		/// <summary>The stored values were read: apply the logging choice they hold (ValidatePreferenceKeys).</summary>
		private void G() { ValidatePreferenceKeys(); }
	}
}
