/*
 * Login, token handling and update checks for the account manager, with all settings kept in the
 * bov dictionary. D drives a login: c posts to the login endpoint and hands the reply to A(string,
 * int, string), which maps the reply code to an eProcessLoginState, stores account fields in bov
 * on success, and sets the bqh flag that lets D retry once with seat data from M. Update checks
 * start in e(bool), which downloads a feed, picks its highest entry with A(source, content, ...),
 * keeps it in bps and opens the dialog built by o; h(string) then shows one panel of that dialog.
 * A(string, bool) downloads an installer, starts it and usually exits the program.
 */
namespace A;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System.Xml;
using System.Linq;
using Core.CoreOS;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.User;
using SolbeTec.Runtime;
using SolbeTec.User.Steam;
using static SolbeTec.Core.Utils.HttpUtil;
using SolbeTec.Redirects;
using SolbeTec.Graphics;

internal partial class UserAccountManager
{
	private void K()
	{
		// Listeners are notified only after the login state has been cleared, so they observe the
		// logged-out state.
		this.A()?.Logout();
		this.c(false);
		UserAccountManager.bqq = false;
		if (this.bnd.HasListeners)
		{
			this.bnd.Throw();
		}
		if (SolbeTec.IDE.OnUserChanged.HasListeners)
		{
			SolbeTec.IDE.OnUserChanged.Throw();
		}
	}

	/// <summary>
	/// A missing key yields defaultValue, which is an empty string unless the caller gives one.
	/// </summary>
	public string a(string key, string defaultValue = "")
	{
		if (!this.bov.ContainsKey(key))
		{
			return defaultValue;
		}
		return this.bov[key];
	}

	private void k()
	{
		// Closing step after any login reply that is not an expiry; bpg and bph take fixed strings
		// before the bpc window, if open, is closed.
		this.bqu.GotoTertiary();
		this.bpg = fd.aru.cd();
		this.bph = fd.aru.cE();
		Window window = this.bpc;
		if (window != null)
		{
			window.Close(eWindowCloseReason.Confirm);
		}
	}

	private void L()
	{
		// Closing step for expiry replies; unlike k, bph is not touched.
		this.bqu.GotoFail();
		this.bpg = fd.aru.ce();
		Window window = this.bpc;
		if (window != null)
		{
			window.Close(eWindowCloseReason.Confirm);
		}
	}

	/// <summary>
	/// Picks the entry with the latest PublicationDate; with installedOnly only installed entries
	/// count. Ties keep the earlier entry because the test is strict, and an empty list or no
	/// installed entry gives null.
	/// </summary>
	private static RuntimeEntry A(List<RuntimeEntry> runtimes, bool installedOnly = false)
	{
		RuntimeEntry latest = null;
		foreach (RuntimeEntry entry in runtimes)
		{
			if ((!installedOnly || entry.Installed) && (latest == null || latest.PublicationDate < entry.PublicationDate))
			{
				latest = entry;
			}
		}
		return latest;
	}

	private bool l()
	{
		// The comparison value is the same one c sends as machineId; bpb is only ever set to true
		// here, never back to false.
		if (this.bov.ContainsKey(fd.aru.bo()) && this.A(this.f()) == this.bov[fd.aru.bo()])
		{
			this.bpb = true;
		}
		return this.bpb;
	}

	private async Task<eProcessLoginState> c(string loginData)
	{
		// Changes bqu's state before the request so the UI reflects an attempt in progress.
		this.bqu.GotoSecondary();
		string machineId = this.A(this.f());
		string url = MacroExpansion.Expand(SolbeTec.GUI.Preferences.GetPreference(fd.aru.bz())) + "/api/login";
		// The three developer log lines are each written only when bpz is set; loginData is passed
		// through HttpUtil.Censor before it is logged.
		if (UserAccountManager.bpz)
		{
			Log.WriteLine(eLog.Developer, fd.aru.bx(), new object[] { HttpUtil.Censor(loginData) });
		}
		if (UserAccountManager.bpz)
		{
			Log.WriteLine(eLog.Developer, fd.aru.bt(), new object[] { url, machineId });
		}
		if (UserAccountManager.bpz)
		{
			Log.WriteLine(eLog.Developer, fd.aru.by(), new object[] { url });
		}
		HttpCallResult callResult = await HttpUtil.HttpCall(url, false);
		if (UserAccountManager.bpz)
		{
			Log.WriteLine(eLog.Developer, fd.aru.ca(), new object[] { callResult.Payload });
		}
		// The HTTP status code goes in as the second argument; expiry states close through L,
		// while every other state, failures included, closes through k.
		eProcessLoginState state = this.A(callResult.Payload, callResult.Code, machineId);
		if (state == eProcessLoginState.TrialExpired || state == eProcessLoginState.LicenseExpired)
		{
			this.L();
		}
		else
		{
			this.k();
		}
		return state;
	}

	private string M()
	{
		// Without the entry under fd.aru.Bd() in bov, the result is empty.
		string seatData = string.Empty;
		if (this.bov.ContainsKey(fd.aru.Bd()))
		{
			seatData = string.Format(fd.aru.cF(), this.bov[fd.aru.Bd()]);
			// Five random bytes, each formatted with the fd.aru.Be() format string and appended in
			// order.
			byte[] nonce = new byte[5];
			RandomNumberGenerator.Fill(nonce);
			string nonceText = string.Empty;
			foreach (byte value in nonce)
			{
				nonceText += value.ToString(fd.aru.Be());
			}
			seatData += string.Format(fd.aru.cf(), nonceText);
			seatData += string.Format(fd.aru.cG(), global::A.c.B());
			string prefix = seatData;
			string format = fd.aru.cg();
			// GetInt32(65536) gives a value from 0 to 65535 inclusive.
			int challenge = RandomNumberGenerator.GetInt32(65536);
			seatData = prefix + string.Format(format, challenge.ToString());
		}
		return seatData;
	}

	/// <summary>
	/// async void, so callers cannot await it and exceptions are not returned to them.
	/// </summary>
	private async void D(string loginData)
	{
		this.bov[fd.aru.Za()] = this.A("Login.AppSource");
		eProcessLoginState state = await this.c(loginData);
		if (state != eProcessLoginState.OK)
		{
			// bqh is set only when the previous reply had code 29, so at most one retry with seat
			// data is made per call.
			if (this.bqh)
			{
				this.bov[fd.aru.Za()] = this.A("Login.AppSource");
				string seatData = this.M();
				state = await this.c(seatData);
			}
			// The bov entry is removed on failure but kept after expiry replies.
			if (state != eProcessLoginState.OK && state != eProcessLoginState.TrialExpired && state != eProcessLoginState.LicenseExpired)
			{
				this.bov.Remove(fd.aru.bb());
			}
		}
		if (state == eProcessLoginState.LicenseExpired)
		{
			Log.WriteLine(eLog.Developer, fd.aru.bD());
		}
		if (state == eProcessLoginState.OK)
		{
			// Runs only after a successful first or retried attempt.
			await this.m();
		}
	}

	internal async Task<TokenRefreshResponse> brn(string refreshToken)
	{
		// Null, empty or whitespace input gives null; every other input gives a non-null response
		// object.
		if (string.IsNullOrWhiteSpace(refreshToken))
		{
			return null;
		}
		string content = "{\"refresh_token\":\"" + refreshToken + "\"}";
		TokenRefreshResponse trr = new TokenRefreshResponse();
		string requestFailReason = fd.aru.bE();
		string url = MacroExpansion.Expand(SolbeTec.GUI.Preferences.GetPreference(fd.aru.bz())) + fd.aru.bF();
		// A POST with a JSON body containing the refresh token.
		HttpCallResult callResult = await HttpUtil.HttpCall(url, capture_data: false, content, fd.aru.bG(), 30000, eLog.Developer);
		int code = callResult.Code;
		string payload = callResult.Payload ?? "";
		if (code == 200)
		{
			TokenRefreshResponse tokenRefreshResponse = null;
			try
			{
				using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
				{
					// A body that does not deserialize is treated like a missing response rather
					// than thrown.
					tokenRefreshResponse = new DataContractJsonSerializer(typeof(TokenRefreshResponse)).ReadObject(stream) as TokenRefreshResponse;
				}
			}
			catch (SerializationException)
			{
				tokenRefreshResponse = null;
			}
			if (tokenRefreshResponse != null)
			{
				if (tokenRefreshResponse.ValidateResponse(out string error))
				{
					trr = tokenRefreshResponse;
				}
				else
				{
					// The reason combines the server's message and detail with the validator's
					// error text.
					requestFailReason = string.Format(fd.aru.bI(), tokenRefreshResponse.message, tokenRefreshResponse.detail, error);
				}
			}
			else
			{
				requestFailReason = fd.aru.bH();
			}
		}
		else
		{
			// Non-200 replies keep both the status code and the raw payload in the reason.
			requestFailReason = string.Format(fd.aru.bJ(), code) + Environment.NewLine + payload;
		}
		// When the response is not valid, its message carries the reason built above, so callers
		// read failures from message.
		if (!trr.ValidResponse)
		{
			trr.message = requestFailReason;
		}
		return trr;
	}

	private string N()
	{
		// The Steam user ID is read before the online check; when offline, a fixed string is
		// returned instead.
		ulong userSteamID = SteamInterface.GetUserSteamID();
		if (!SteamInterface.Online)
		{
			return fd.aru.BH();
		}
		uint appId = SteamInterface.GetAppID();
		string prefix = this.bqf ?? string.Empty;
		// bqf is used as the prefix, with null treated as empty; the app ID and user ID are
		// URL-encoded.
		return string.Format(fd.aru.cH(), prefix, EvdaRenHttpUtility.UrlEncode(appId.ToString()), EvdaRenHttpUtility.UrlEncode(userSteamID.ToString()));
	}

	private string B(byte[] data)
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (byte value in data)
		{
			// Every byte goes through the same fd.aru.ch() format, in order; an empty array gives
			// an empty string.
			stringBuilder.AppendFormat(fd.aru.ch(), value);
		}
		return stringBuilder.ToString();
	}

	private string E(string text)
	{
		// MD5 over the UTF-8 bytes of the text, formatted through B.
		MD5 hashAlgorithm = MD5.Create();
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		hashAlgorithm.TransformFinalBlock(bytes, 0, bytes.Length);
		return this.B(hashAlgorithm.Hash);
	}

	private string e(string password)
	{
		// The password is wrapped between two fixed strings before hashing.
		string text = this.E(fd.aru.cI() + password + fd.aru.ci());
		int length = text.Length;
		int num = 10;
		// The start index comes from bpl.Next, so each call picks a different 10-character slice
		// of the hash text.
		int startIndex = this.bpl.Next(0, length - 1 - num);
		return string.Format(fd.aru.cJ(), text.ToString().Substring(startIndex, num));
	}

	private async void B(string email, string password)
	{
		this.A(new eNameValue[2]
		{
			new eNameValue(fd.aru.bM(), email),
			new eNameValue(fd.aru.bN(), this.e(password))
		});
		// bqy is also set by e(bool) and read by o, so this request shares that flag with the
		// update check.
		this.bqy = true;
		HttpCallResult callResult = await HttpUtil.HttpCall(MacroExpansion.Expand(SolbeTec.GUI.Preferences.GetPreference(fd.aru.bz())) + fd.aru.bO(), capture_data: false, fd.aru.bP(), fd.aru.bQ());
		this.bqy = false;
		if (!callResult.Successful)
		{
			Log.WriteLine(eLog.Developer, fd.aru.ab(), SolbeTec.IDE.YYC_WEBSITE_URL());
		}
	}

	internal bool F(string hash)
	{
		// True only when hash matches the value c sends as machineId.
		return hash == this.A(this.f());
	}

	private async void n()
	{
		try
		{
			// O is async void, so this catch only sees exceptions raised before O's first await.
			this.O();
		}
		catch (Exception ex)
		{
			Log.WriteLine(eLog.Developer, fd.aru.bZ(), ex.Message);
		}
		string text = this.bpk.id ?? "";
		// The username is reported when present; otherwise the id is used, with null treated as
		// empty.
		SolbeTec.UIAnalytics.SendEvent(fd.aru.Ca(), new SolbeTec.UIAnalytics.Event(fd.aru.Cb(), fd.aru.Cc()), string.IsNullOrEmpty(this.bpk.username) ? text : this.bpk.username, new SolbeTec.UIAnalytics.Event("Id", text));
	}

	private async void O()
	{
		// The result is not read; the call is fire-and-forget.
		HttpCallResult callResult = await HttpUtil.HttpCall(MacroExpansion.Expand(SolbeTec.GUI.Preferences.GetPreference(fd.aru.bz())) + fd.aru.Cg(), false, fd.aru.Ch(), fd.aru.Ci());
	}

	private Task<string> f(string data)
	{
		// Runs on the thread pool; bad base64 or deciphered data shorter than four bytes makes the
		// task fault instead of throwing here.
		return Task.Run(delegate
		{
			Octet128 key = new Octet128();
			byte[] decipheredData = key.Decipher(Convert.FromBase64String(data));
			byte[] payload = new byte[decipheredData.Length - 4];
			// The last four deciphered bytes are dropped before formatting.
			Buffer.BlockCopy(decipheredData, 0, payload, 0, decipheredData.Length - 4);
			return this.B(payload);
		});
	}

	private void A(string source, string content, Version currentVersion, ref Version latestVersion, ref XmlNode latestNode, ref bool hasRequiredUpdate)
	{
		if (UserAccountManager.bpz && !HttpUtil.ms_logging)
		{
			Log.WriteLine(eLog.Developer, fd.aru.cj());
			StringReader stringReader = new StringReader(content);
			Queue<string> queue = new Queue<string>(50);
			for (int i = 0; stringReader.ReadLine() is string line; i++)
			{
				if (i >= 50)
				{
					queue.Dequeue();
				}
				queue.Enqueue(line);
			}
			foreach (string queuedLine in queue)
			{
				Log.WriteLine(eLog.Developer, queuedLine);
			}
		}
		XmlReader xmlReader = XmlReader.Create(new StringReader(content));
		XmlDocument xmlDocument = new XmlDocument();
		// No resolver, so the document loads without fetching external resources.
		xmlDocument.XmlResolver = null;
		try
		{
			xmlDocument.Load(xmlReader);
		}
		catch (Exception ex)
		{
			YYDebug.PrintException(fd.aru.cK() + ex.Message + Environment.NewLine + fd.aru.ck() + source + Environment.NewLine + content, ex);
			// On a parse failure the ref values are left as the caller passed them.
			return;
		}
		XmlNodeList xmlNodeList = xmlDocument.SelectNodes(fd.aru.cM());
		Log.WriteLine(eLog.Developer, fd.aru.cm(), xmlNodeList.Count);
		foreach (XmlNode item in xmlNodeList)
		{
			XmlNode xmlNode = item[fd.aru.cN()];
			if (xmlNode == null || !xmlNode.InnerText.StartsWith(fd.aru.cn()))
			{
				continue;
			}
			// Only the text after the first eight characters is parsed; text that is not a version
			// throws out of this method.
			Version version = new Version(xmlNode.InnerText.Substring(8));
			if (version > currentVersion)
			{
				bool flag = !item[fd.aru.cO()].InnerText.Contains(fd.aru.co());
				// Once set, hasRequiredUpdate stays true for the rest of the loop.
				hasRequiredUpdate |= flag;
				Log.WriteLine(eLog.Developer, fd.aru.cP(), version.ToString(), flag ? fd.aru.cp() : fd.aru.co(), hasRequiredUpdate ? fd.aru.cp() : fd.aru.co());
			}
			// The highest version in the feed is tracked whether or not it is newer than
			// currentVersion.
			if (latestVersion == null || version > latestVersion)
			{
				latestVersion = version;
				latestNode = item;
			}
		}
	}

	private bool A(string content, Version version)
	{
		// Null, empty or whitespace content gives false; malformed XML throws from Load.
		if (string.IsNullOrWhiteSpace(content))
		{
			return false;
		}
		XmlReader xmlReader = XmlReader.Create(new StringReader(content));
		XmlDocument xmlDocument = new XmlDocument();
		xmlDocument.XmlResolver = null;
		xmlDocument.Load(xmlReader);
		XmlNodeList xmlNodeList = xmlDocument.SelectNodes(fd.aru.cM());
		foreach (XmlNode item in xmlNodeList)
		{
			XmlNode xmlNode = item[fd.aru.cN()];
			if (xmlNode != null && xmlNode.InnerText.StartsWith(fd.aru.cn()))
			{
				string text = xmlNode.InnerText.Substring(8);
				// System.Version equality compares every component, so "2.3" does not equal
				// "2.3.0".
				if (new Version(text) == version)
				{
					return true;
				}
			}
		}
		return false;
	}

	private static byte[] G(string hex)
	{
		// Two characters per byte, e.g. "0aFF" becomes { 0x0A, 0xFF }; an odd length makes the
		// final Substring throw.
		int length = hex.Length;
		byte[] array = new byte[length / 2];
		for (int i = 0; i < length; i += 2)
		{
			array[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
		}
		return array;
	}

	private bool A(LoginResponse response, int challenge, string machineId)
	{
		bool result = false;
		try
		{
			// The signed message is email, token, machineId and challenge joined by the
			// fd.aru.cQ() separator in this order; any change to the order breaks verification.
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(response.email);
			stringBuilder.Append(fd.aru.cQ());
			stringBuilder.Append(response.token);
			stringBuilder.Append(fd.aru.cQ());
			stringBuilder.Append(machineId);
			stringBuilder.Append(fd.aru.cQ());
			stringBuilder.Append(challenge.ToString());
			string s = stringBuilder.ToString();
			byte[] bytes = Encoding.UTF8.GetBytes(s);
			byte[] array = Convert.FromBase64String(response.signature);
			// The public key is stored as hex-encoded PEM text and decoded here.
			byte[] bytes2 = G(MacroExpansion.Expand(fd.aru.cq()));
			string @string = Encoding.UTF8.GetString(bytes2);
			AsymmetricKeyParameter key = null;
			using (StringReader textReader = new StringReader(@string))
			{
				key = (AsymmetricKeyParameter)new PemReader(textReader).ReadObject();
			}
			ISigner signer = SignerUtilities.GetSigner(fd.aru.d());
			signer.Init(false, key);
			signer.BlockUpdate(bytes, 0, bytes.Length);
			// Both the signature and response.answer must match; any exception, such as bad base64
			// or a non-numeric answer, gives false.
			result = signer.VerifySignature(array) && challenge == Convert.ToInt32(response.answer);
		}
		catch (Exception)
		{
			result = false;
		}
		return result;
	}

	private static DateTime g(string token)
	{
		DateTime result = DateTime.UtcNow;
		try
		{
			// The second dot-separated segment is decoded; tokens with fewer than two dots throw
			// inside and fall back to the current time.
			int num = token.IndexOf('.');
			int num2 = token.IndexOf('.', num + 1);
			string text = token.Substring(num + 1, num2 - 1 - num);
			// Appends fd.aru.bh() until the length is a multiple of four, which
			// Convert.FromBase64String requires.
			while (text.Length % 4 != 0)
			{
				text += fd.aru.bh();
			}
			byte[] bytes = Convert.FromBase64String(text);
			string json = Encoding.UTF8.GetString(bytes);
			Dictionary<string, object> dictionary = JsonHelper.DeserializeObject(json);
			if (dictionary.ContainsKey(fd.aru.cR()))
			{
				double value = Convert.ToDouble(dictionary[fd.aru.cR()].ToString());
				DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				// The claim is read as seconds after the Unix epoch: 86400 gives one day after it.
				result = epoch.AddSeconds(value);
			}
		}
		catch (Exception ex)
		{
			Log.WriteLine(eLog.Developer, fd.aru.cr(), token, ex.Message);
		}
		return result;
	}

	private void H(string refreshToken)
	{
		if (this.bov.ContainsKey(fd.aru.BS()))
		{
			DateTime dateTime = UserAccountManager.g(this.bov[fd.aru.BS()]);
			// An older replacement is only logged; the new token is stored in both branches.
			if (UserAccountManager.g(refreshToken) < dateTime)
			{
				Log.WriteLine(eLog.Default, fd.aru.cS());
			}
			this.bov[fd.aru.BS()] = refreshToken;
		}
		else
		{
			this.bov[fd.aru.BS()] = refreshToken;
		}
	}

	private eProcessLoginState A(string response, int challenge, string machineId)
	{
		eProcessLoginState result = eProcessLoginState.Incomplete;
		if (UserAccountManager.bqa)
		{
			Log.WriteLine(eLog.Developer, fd.aru.cs(), HttpUtil.Censor(response));
		}
		MemoryStream memoryStream = new MemoryStream();
		StreamWriter streamWriter = new StreamWriter(memoryStream);
		streamWriter.Write(response);
		streamWriter.Flush();
		memoryStream.Seek(0L, SeekOrigin.Begin);
		bool flag = false;
		// bqh and bph are reset before parsing so values from an earlier reply cannot leak into
		// this one.
		this.bqh = false;
		this.bph = string.Empty;
		try
		{
			this.bpk = new DataContractJsonSerializer(typeof(LoginResponse)).ReadObject(memoryStream) as LoginResponse;
			switch (this.bpk.code)
			{
			case 67:
			{
				result = eProcessLoginState.TrialExpired;
				Log.WriteLine(eLog.Developer, fd.aru.cT());
				break;
			}
			case 68:
			{
				result = eProcessLoginState.LicenseExpired;
				Log.WriteLine(eLog.Developer, fd.aru.ct());
				break;
			}
			case 69:
			{
				Log.WriteLine(eLog.Developer, fd.aru.cU());
				break;
			}
			case 48:
			{
				flag = true;
				// Code 48 is the only code that stores the account fields and yields OK.
				this.bov[this.bow] = this.bpk.token;
				this.bov[fd.aru.BU()] = this.bpk.id;
				this.bov[fd.aru.Cd()] = this.bpk.licence_update;
				this.bov[fd.aru.BW()] = this.bpk.staff.ToString();
				this.bov[fd.aru.bc()] = (string.IsNullOrEmpty(this.bpk.username) ? this.bpk.email : this.bpk.username);
				this.bov[fd.aru.bC()] = this.bpk.email;
				this.bov[fd.aru.CN()] = this.bpk.ide_feed;
				this.bov[fd.aru.CR()] = this.bpk.runtime_feed;
				this.bov[fd.aru.Br()] = this.bpk.access;
				this.bov[fd.aru.BV()] = this.bpk.seat_type;
				this.H(this.bpk.refresh);
				this.g();
				// Adds the email to HttpUtil's censor list so later logged payloads hide it.
				HttpUtil.AddCensorship(this.bpk.email);
				result = eProcessLoginState.OK;
				break;
			}
			case 29:
			{
				flag = true;
				// Lets D retry once with seat data.
				this.bqh = true;
				result = eProcessLoginState.Fail_MaxDevice;
				this.bpg = fd.aru.cu();
				string stringToEscape = MacroExpansion.Expand(fd.aru.cV());
				UserAccountManager d2 = this;
				string[] obj = new string[1]
				{
					string.Format(fd.aru.cv() + stringToEscape + fd.aru.cW() + stringToEscape + fd.aru.cw(), Array.Empty<object>())
				};
				string[] array = obj;
				d2.bpi = array;
				Log.WriteLine(eLog.Developer, fd.aru.cX(), this.bpk.status, this.bpk.code);
				break;
			}
			case 36:
			{
				flag = true;
				// Code 36 stores only the user id and returns TwoStep.
				this.bov[fd.aru.BU()] = this.bpk.user_id;
				this.g();
				result = eProcessLoginState.TwoStep;
				break;
			}
			case 47:
			{
				// Code 47 logs the user out, and the result later becomes Fail.
				this.K();
				break;
			}
			default:
			{
				Log.WriteLine(eLog.Developer, fd.aru.cx(), this.bpk.status, this.bpk.code);
				break;
			}
			}
		}
		catch (SerializationException ex)
		{
			Log.WriteLine(eLog.Developer, fd.aru.cY(), ex.ToString());
		}
		// flag marks the codes that set their own message; the rest use a per-code localisation
		// string when Language has one, otherwise a generic string with the code and message as
		// arguments.
		if (!flag)
		{
			if (this.bpk == null)
			{
				this.bpg = fd.aru.cy();
			}
			else
			{
				string text = string.Format(fd.aru.cZ(), this.bpk.code);
				if (!Language.HasString(text))
				{
					this.bpg = fd.aru.cz();
					this.bpi = new string[2]
					{
						this.bpk.code.ToString(),
						this.bpk.message
					};
				}
				else
				{
					this.bpg = text;
				}
			}
			// Codes 69, 47 and unknown codes, as well as unreadable replies, end as Fail, while
			// the expiry states keep their values.
			if (result != eProcessLoginState.TrialExpired && result != eProcessLoginState.LicenseExpired)
			{
				result = eProcessLoginState.Fail;
			}
		}
		return result;
	}

	private Window A(XmlNode updateNode)
	{
		Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
		string latestVersion = updateNode[fd.aru.DA()].InnerText;
		// The same eight-character skip as in the feed parsers.
		string newVersion = updateNode[fd.aru.cN()].InnerText.Substring(8);
		string text = updateNode[fd.aru.cO()].InnerText.ToLowerInvariant();
		// The same child element is read here as a lowercase type text and, in the first button's
		// handler, as a link.
		if (text.Contains(fd.aru.co()))
		{
			string text2 = this.h();
			// An optional update whose version equals h() produces no window and returns null.
			if (text2 != null && text2 == newVersion)
			{
				this.bqu.GotoSuccess();
				this.bqu.GotoSuccess();
				return null;
			}
		}
		List<IGadget> list = null;
		if (text.Contains(fd.aru.co()))
		{
			list = LayoutManager.CreateLayout(fd.aru.Da());
		}
		else
		{
			list = LayoutManager.CreateLayout(fd.aru.DB());
			(list[0] as Window).OnCloseBegin.DoOnce((Window.OnCloseDelegate)delegate
			{
				return;
			});
		}
		Window window = list[0] as Window;
		// bpa is incremented once for every dialog created here or in o.
		this.bpa++;
		window.OnCloseComplete.DoEveryTime((Window.OnCloseDelegate)delegate
		{
			return;
		});
		Label label = window.FindGadget<Label>(fd.aru.Db());
		if (label != null)
		{
			label.LocalisationArguments = new string[2] { currentVersion.ToString(), newVersion };
			label.HAlignment = eFontAlign.Centre;
		}
		Button button = window.FindGadget<Button>(fd.aru.DC());
		Button button2 = window.FindGadget<Button>(fd.aru.Dc());
		Button button3 = window.FindGadget<Button>(fd.aru.DD());
		LinkLabel linkLabel = window.FindGadget<LinkLabel>(fd.aru.Dd());
		if (linkLabel != null)
		{
			linkLabel.Url = MacroExpansion.Expand(fd.aru.DE());
		}
		if (button != null)
		{
			button.OnButtonClick.DoEveryTime((ButtonClick)delegate
			{
				string text3 = MacroExpansion.Expand(updateNode[fd.aru.cO()].InnerText);
				SolbeTec.IDE.OpenBrowser(text3, true);
				bqu.GotoTertiary();
				window.Close(eWindowCloseReason.Confirm);
			});
		}
		if (button3 != null)
		{
			button3.OnButtonClick.DoEveryTime((ButtonClick)delegate
			{
				XmlNode xmlNode = updateNode[fd.aru.DD()];
				// The entry's own child element takes priority over a URL built from the
				// preference and latestVersion.
				string url = ((xmlNode != null) ? MacroExpansion.Expand(xmlNode.InnerText) : (MacroExpansion.Expand(SolbeTec.GUI.Preferences.GetPreference(fd.aru.DE())) + fd.aru.DF() + latestVersion + fd.aru.CZ()));
				// Starts the installer download, which exits the program once the installer has
				// started.
				this.A(url, false);
				bqu.GotoTertiary();
				window.Close(eWindowCloseReason.Confirm);
			});
		}
		if (button2 != null)
		{
			button2.OnButtonClick.DoEveryTime((ButtonClick)delegate
			{
				bqu.GotoTertiary();
				SolbeTec.IDE.OpenBrowser(SolbeTec.IDE.WEBSITE_URL(), true);
				window.Close(eWindowCloseReason.Confirm);
			});
		}
		this.bqu.GotoSuccess();
		this.bpe.AddWindow(window);
		this.bpe.SetFocus(window);
		window.CloseAnimation = null;
		return window;
	}

	private void o()
	{
		// Only one dialog at a time: nothing happens while bpd is set.
		if (!SolbeTec.IDE.IsFeatureEnabled(fd.aru.De()) || this.bpd != null)
		{
			return;
		}
		_ = Assembly.GetExecutingAssembly().GetName().Version;
		string latestVersion = fd.aru.DF();
		string text = fd.aru.Df();
		string text2 = fd.aru.DG();
		bool flag = false;
		if (this.bps != null)
		{
			latestVersion = this.bps[fd.aru.DA()].InnerText;
			text = this.bps[fd.aru.cN()].InnerText.Substring(8);
			this.bps[fd.aru.cO()].InnerText.ToLowerInvariant();
			// Version "2.3.1" contributes "2" and "3" to the link; text with no dot makes array[1]
			// throw.
			string[] array = text.Split('.');
			text2 = text2 + fd.aru.Dg() + array[0] + fd.aru.cQ() + array[1];
			flag = true;
		}
		// When bqy asks to respect the skipped version, an entry equal to h() opens no dialog.
		if (this.bqy)
		{
			string text3 = this.h();
			if (text3 != null && text3 == text)
			{
				return;
			}
		}
		Window window = LayoutManager.CreateLayout(fd.aru.DH())[0] as Window;
		this.bpa++;
		this.bpd = window;
		LinkLabel linkLabel = window.FindGadget<LinkLabel>(fd.aru.Dd());
		LinkLabel linkLabel2 = window.FindGadget<LinkLabel>(fd.aru.DD());
		Label label = window.FindGadget<Label>(fd.aru.Dh());
		Button button = window.FindGadget<Button>(fd.aru.DC());
		Button button2 = window.FindGadget<Button>(fd.aru.DI());
		Button button3 = window.FindGadget<Button>(fd.aru.Di());
		Button button4 = window.FindGadget<Button>(fd.aru.Dc());
		if (this.bqo == null)
		{
			this.bqo = new Dictionary<string, StackPanel>();
		}
		else
		{
			this.bqo.Clear();
		}
		this.bqo.Add(fd.aru.DJ(), window.FindGadget<StackPanel>(fd.aru.DJ()));
		this.bqo.Add(fd.aru.Dj(), window.FindGadget<StackPanel>(fd.aru.Dj()));
		this.bqo.Add(fd.aru.DK(), window.FindGadget<StackPanel>(fd.aru.DK()));
		this.bqo.Add(fd.aru.Dk(), window.FindGadget<StackPanel>(fd.aru.Dk()));
		this.bqo.Add(fd.aru.DL(), window.FindGadget<StackPanel>(fd.aru.DL()));
		if (this.bps != null)
		{
			this.bqx = this.C(text);
		}
		// Panel choice: a non-empty bqx selects the DK panel, otherwise feed data selects DJ, and
		// DL is used when there is none.
		if (!string.IsNullOrEmpty(this.bqx))
		{
			this.h(fd.aru.DK());
		}
		else if (flag)
		{
			this.h(fd.aru.DJ());
		}
		else
		{
			this.h(fd.aru.DL());
		}
		if (linkLabel != null)
		{
			linkLabel.Url = text2;
		}
		if (linkLabel2 != null)
		{
			linkLabel2.OnClick = delegate
			{
				if (bps != null)
				{
					XmlNode xmlNode = bps[fd.aru.DD()];
					string url = ((xmlNode != null) ? MacroExpansion.Expand(xmlNode.InnerText) : (MacroExpansion.Expand(SolbeTec.GUI.Preferences.GetPreference(fd.aru.DE())) + fd.aru.DF() + latestVersion + fd.aru.CZ()));
					this.A(url, false);
				}
				else
				{
					SolbeTec.IDE.OpenBrowser(SolbeTec.IDE.WEBSITE_DOWNLOAD_URL(), true);
				}
				bqu.GotoTertiary();
				window.Close(eWindowCloseReason.Confirm);
			};
		}
		if (label != null)
		{
			label.Caption = text;
		}
		if (button != null)
		{
			button.OnButtonClick.DoEveryTime((ButtonClick)delegate
			{
				this.h(fd.aru.DJ());
			});
		}
		if (button2 != null)
		{
			button2.OnButtonClick.DoEveryTime((ButtonClick)delegate
			{
				this.h(fd.aru.Dj());
			});
		}
		if (button3 != null)
		{
			button3.OnButtonClick.DoEveryTime((ButtonClick)delegate
			{
				string text3 = MacroExpansion.Expand(bps[fd.aru.cO()].InnerText);
				SolbeTec.IDE.OpenBrowser(text3, true);
				window.Close(eWindowCloseReason.Confirm);
			});
		}
		if (button4 != null)
		{
			button4.OnButtonClick.DoEveryTime((ButtonClick)delegate
			{
				bqu.GotoSuccess();
				window.Close(eWindowCloseReason.Confirm);
			});
		}
		this.bpe.AddWindow(window);
		this.bpe.SetFocus(window);
		window.OnCloseComplete.DoEveryTime((Window.OnCloseDelegate)delegate
		{
			// The pending pre-release question is answered once with false and then cleared, so it
			// cannot be answered twice.
			if (SolbeTec.IDE.OnUsePreReleaseBuildAsked != null)
			{
				SolbeTec.IDE.OnUsePreReleaseBuildAsked(proceed: false, has_pre_release_build: false);
				SolbeTec.IDE.OnUsePreReleaseBuildAsked = null;
			}
			return;
		});
		window.CloseAnimation = null;
	}

	private void h(string panelName)
	{
		if (this.bpd != null && SolbeTec.IDE.IsFeatureEnabled(fd.aru.De()))
		{
			foreach (KeyValuePair<string, StackPanel> kv in this.bqo)
			{
				// Every panel except panelName is flagged, and the flags are acted on after the
				// next layout pass.
				kv.Value.RequestDisabled = kv.Key != panelName;
			}
			Grid grid = this.bpd.FindGadget<Grid>(fd.aru.Dl());
			Button downloadButton = this.bpd.FindGadget<Button>(fd.aru.Di());
			Button okButton = this.bpd.FindGadget<Button>(fd.aru.DI());
			Button skipButton = this.bpd.FindGadget<Button>(fd.aru.Dc());
			Button noticeButton = this.bpd.FindGadget<Button>(fd.aru.DC());
			LinkLabel homepageButton = this.bpd.FindGadget<LinkLabel>(fd.aru.DD());
			LinkLabel downloadLink = this.bpd.FindGadget<LinkLabel>(fd.aru.Dd());
			WindowManager.OnPostLayout.DoOnce(delegate
			{
				// ToList takes a snapshot, so destroying cells does not disturb the loop;
				// destroyed panels stay referenced in bqo.
				foreach (GUIBase cell in grid.GridCells.ToList())
				{
					StackPanel stackPanel = cell as StackPanel;
					if (stackPanel.RequestDisabled)
					{
						stackPanel.Destroy();
					}
				}
				GUIBase child = grid.RetrieveGridCell(1, 1);
				if (child != null)
				{
					double width = child.Width.value;
					double height = child.Height.value;
					// Spacing is set only when cell (1, 1) is at least 9 by 9 after layout.
					if (width >= 9.0 && height >= 9.0)
					{
						grid.ColumnSpacing = new GUIMeasurement(2f);
						grid.RowSpacing = new GUIMeasurement(2f);
					}
				}
			});
		}
	}

	public void e(bool respectSkippedVersion = false)
	{
		// No check is made when the feature is off, under Steam, or on Linux.
		if (!SolbeTec.IDE.IsFeatureEnabled(fd.aru.De()) || SolbeTec.IDE.SteamInitialised || global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.Linux)
		{
			return;
		}
		this.bqy = respectSkippedVersion;
		if (this.bqw != 0)
		{
			// Cancels any earlier feed download before starting another.
			HttpUtil.CancelHttpDownload(this.bqw);
		}
		this.bqw = HttpUtil.HttpDownloadFile(MacroExpansion.Expand(fd.aru.DM()), delegate(int id, int code, string filename)
		{
			if (code == 200)
			{
				string newestVersion = null;
				Version latestVersion = null;
				XmlNode latestNode = null;
				bool hasRequiredUpdate = false;
				this.A(filename, File.ReadAllText(filename), Assembly.GetExecutingAssembly().GetName().Version, ref latestVersion, ref latestNode, ref hasRequiredUpdate);
				if (latestNode != null)
				{
					XmlNode xmlNode = latestNode[fd.aru.cN()];
					newestVersion = xmlNode.InnerText.Substring(8);
				}
				// bps is replaced on every successful download, and becomes null when the feed has
				// no usable entry.
				bps = latestNode;
				if (bps != null)
				{
					bpe.GetWindowByName(fd.aru.Dm())?.Close(eWindowCloseReason.Confirm);
					o();
				}
				else
				{
					Window window = bpd;
					if (window != null)
					{
						window.Close(eWindowCloseReason.Confirm);
					}
				}
				File.Delete(filename);
				bqy = false;
				// -1 marks that no feed download is running.
				bqw = -1;
				if (newestVersion != null)
				{
					bov[fd.aru.DK()] = newestVersion;
					g();
				}
			}
			else if (code >= 400)
			{
				bqy = false;
				bov.Remove(fd.aru.DK());
			}
		}, delegate
		{
		}, 20);
	}

	private void A(string url, bool keepRunning = false)
	{
		string dirSource = RalvoVel.Combine(MacroExpansion.Expand(fd.aru.bU()), fd.aru.bv());
		Uri uri = new Uri(url);
		// The file name is taken from the URL path and placed in the directory built from the two
		// expanded strings.
		string text = RalvoVel.Combine(dirSource, RalvoVel.GetFileName(uri.LocalPath));
		// bqx holds the target path while the download runs; o reads it to choose the panel.
		this.bqx = text;
		this.bqv = HttpUtil.HttpDownloadFile(url, delegate(int id, int code, string downloadedFile)
		{
			if (code == 200)
			{
				try
				{
					if (!Directory.Exists(dirSource))
					{
						Directory.CreateDirectory(dirSource);
					}
					if (File.Exists(text))
					{
						FileAttributes attributes = File.GetAttributes(text);
						// Clears a read-only flag on an existing target so it can be overwritten.
						if ((attributes & FileAttributes.ReadOnly) != 0)
						{
							File.SetAttributes(text, attributes & ~FileAttributes.ReadOnly);
						}
					}
					File.WriteAllBytes(text, File.ReadAllBytes(downloadedFile));
					File.Delete(downloadedFile);
					using (Process process = Process.Start(MacroExpansion.Expand(fd.aru.bV()), fd.aru.DP() + text + fd.aru.DQ()))
					{
						// Unless keepRunning is set, the application exits right after the
						// installer process starts.
						if (!keepRunning)
						{
							SolbeTec.IDE.ExitApplication();
						}
					}
				}
				catch (Exception error)
				{
					YYDebug.PrintException(fd.aru.DR(), error);
				}
			}
			// Reset after every completion, whatever the status code.
			bqx = null;
			bqv = -1;
		}, delegate
		{
		}, 0);
	}

	private void I(string url)
	{
		// Opens the URL in the browser.
		SolbeTec.IDE.OpenBrowser(url, true);
	}
}
