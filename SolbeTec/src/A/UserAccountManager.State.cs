using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SolbeTec;
using SolbeTec.Core.Mathematics.Ranges;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Runtime;
using SolbeTec.User;
using SolbeTec.User.Steam;

namespace A
{
	/// <summary>
	/// The account manager's state that its pieces (the login state machine, the licence
	/// checks, the update and runtime checks, the sign-in dialogs) share, declared once. Where
	/// one piece names a value the others already hold under a fuller name, the short name
	/// reads that value.
	/// </summary>
	internal partial class UserAccountManager
	{
		// ----------------------------------------------------------------------
		// Values held under another name
		// ----------------------------------------------------------------------

		/// <summary>The stored account values (m_Fields).</summary>
		internal Dictionary<string, string> bov => m_Fields;

		/// <summary>The login state machine (k_FSM).</summary>
		internal FSM<eLoginState> bqu => k_FSM;
		private FSM<eLoginState> m_state => k_FSM;

		/// <summary>The window manager the dialogs open in (WindowManagerInstance).</summary>
		internal WindowManager bpe => WindowManagerInstance;

		/// <summary>Raised when the user is logged out (OnUserLogout).</summary>
		internal ref WeakEventStruct<Action> bnd => ref OnUserLogout;

		private Random bpl => Random;
		private Dictionary<string, StackPanel> bqo { get { return dict_PopupStacks; } set { dict_PopupStacks = value; } }
		private MessageDialog bqp { get { return k_SimpleMessageWindow; } set { k_SimpleMessageWindow = value; } }
		private Task<RuntimeEntry.RuntimeInstallStatus> bpu { get { return mu_BuildSDKTask; } set { mu_BuildSDKTask = value; } }
		private RuntimeEntry bpw { get { return m_BuildSDKEntry; } set { m_BuildSDKEntry = value; } }

		// ----------------------------------------------------------------------
		// The signed-in user (CurrUser)
		// ----------------------------------------------------------------------

		internal User GetCurrentUser() { return CurrUser; }
		internal User GetUser() { return CurrUser; }
		internal User LoggedInUser { get { return CurrUser; } }
		internal User GetLoginSession() { return CurrUser; }
		internal User A() { return CurrUser; }
		internal User CurrentUser() { return CurrUser; }
		internal UserAccountManager Instance { get { return this; } }
		internal Licensing.UserLicense License { get { return CurrUser?.License; } }

		/// <summary>This machine's address as the login requests report it.</summary>
		internal string GetLocalIPAddress() { return IDE.GetLocalIP(); }

		/// <summary>True while the manager holds no user id.</summary>
		internal bool HasEmptyIdentity() { return string.IsNullOrEmpty(GetUserId()); }

		/// <summary>Signs in as another user: the login dialog (F).</summary>
		internal void ChangeUser(bool _force) { F(_force); }

		/// <summary>Sets the user; CurrUser raises the user events every time.</summary>
		internal void A(User _user) { CurrUser = _user; }

		// ----------------------------------------------------------------------
		// The IDE's names for the manager's steps
		// ----------------------------------------------------------------------

		/// <summary>The window manager the manager's dialogs open in.</summary>
		internal WindowManager UI { get { return WindowManagerInstance; } set { WindowManagerInstance = value; } }

		/// <summary>Opens the login dialog (F).</summary>
		internal void ShowLogin(bool _force) { F(_force); }

		/// <summary>Fetches a new licence for the user (u).</summary>
		internal void UpdateLicense() { u(); }

		/// <summary>Checks the update feed for a newer IDE (e).</summary>
		internal void CheckForIDEUpdates(bool _respectSkippedVersion) { e(_respectSkippedVersion); }
		internal void NotifyUserIfIDEUpdateAvailable(bool _respectSkippedVersion) { e(_respectSkippedVersion); }
		internal void CheckForIDEUpdate(bool _respectSkippedVersion) { e(_respectSkippedVersion); }

		/// <summary>Refreshes the single sign-on access token (q): 0 done, 1 failed, 3 offline.</summary>
		internal int RefreshAccessToken() { return q(); }

		internal void Logout(CurrentUser _user) { A(_user); }
		internal void LogoutCurrentUser(bool _isRuntimeSwitch) { Logout(_isRuntimeSwitch); }

		/// <summary>A stored account value, or the default when none is stored (a).</summary>
		internal string GetConfig(string _key) { return a(_key); }

		/// <summary>Saves the stored account values ("and save it": SavePreferenceKeys).</summary>
		internal void g() { SavePreferenceKeys(); }

		/// <summary>The account's user id as stored at login; the store's encryption salts with it.</summary>
		internal string GetUserId() { return a(FIELD_USER_ID); }
		internal string GetAccountId() { return GetUserId(); }
		internal string TokenSalt() { return GetUserId(); }

		/// <summary>The licence checks' values (A(Func) and x()).</summary>
		internal void SetLicenseValueCallback(Func<string, string> _getValue) { A(_getValue); }
		internal IReadOnlyDictionary<string, string> GetLicenseValues() { return x(); }

		internal void DoRSSDownload(string _feedUrl, List<RuntimeEntry> _runtimes) { DownloadRuntimeFeed(_feedUrl, _runtimes); }

		/// <summary>The newest runtime of the list, or of the installed ones only (A(list, bool)).</summary>
		private static RuntimeEntry FindLatestRuntime(List<RuntimeEntry> _runtimes, bool _installedOnly) { return A(_runtimes, _installedOnly); }

		/// <summary>Raised with true when a runtime the login needs is missing, false once found.</summary>
		internal event Action<bool> RuntimeNotInstalled;

		/// <summary>This machine's device id, made on first run.</summary>
		internal string GetLocalUniqueID() { return m_Fields[FIELD_DEVICE_ID]; }

		// The Steam account check's addresses: kept in the hidden string table, so no text here.
		private static readonly string FIELD_LOGIN_CHECK = string.Empty;
		private static readonly string FIELD_VERSION_CHECK = string.Empty;
		private static readonly string FIELD_BrandName = string.Empty;
		private static readonly string FIELD_ABSOLUTE_ACCESS_TOKEN = string.Empty;
		private static readonly string KEY_MASTER_ATTEMPT_VALUE = string.Empty;

		/// <summary>Stored-value keys: the saved login and the single sign-on flag.</summary>
		private string bow = FIELD_LOGIN;
		private string box = FIELD_USE_OPERA_SSO;

		// ----------------------------------------------------------------------
		// Shared by every instance (flags)
		// ----------------------------------------------------------------------

		internal static bool bqa;
		internal static bool bqb;
		internal static bool bpz;
		internal static bool bqc;
		private static bool ms_log_session;
		private static bool ms_log_login_details;

		// The browser sign-in hand-over.
		private static AutoResetEvent _callbackContext_WaitHandle;
		private static bool _callbackCancel;
		private static Dictionary<string, object> _callbackContent;
		private static object _callbackEvent;

		// ----------------------------------------------------------------------
		// Events
		// ----------------------------------------------------------------------

		/// <summary>Raised when a user new to this machine has logged in.</summary>
		internal WeakEventStruct<Action> bnf = new WeakEventStruct<Action>();
		internal WeakEventStruct<Action> eventAlterMenuBarIcon = new WeakEventStruct<Action>();

		// ----------------------------------------------------------------------
		// Login
		// ----------------------------------------------------------------------

		/// <summary>Set once the stored offline check has passed.</summary>
		private bool bpb;
		internal int bpm;
		private bool bpn;
		private bool bpo;
		private bool bpp;
		private string bpq;
		private bool bpr;
		private string bpt;
		private eProcessLoginState bpy;
		private string bqd;
		private string bqe;
		private string bqf;
		private bool bqg;
		private bool bqh;
		private LoginResponse bpk;
		private DateTime brg;
		private DateTime bri;
		private DateTime brj;
		private DateTime brk;
		private Dictionary<string, object> brl;
		private Dictionary<string, object> brm;
		private string aE;
		private string ae;
		private string aF;
		private string af;
		private string aG;

		// The login messages shown to the user: caption, its arguments, detail, its arguments.
		internal string bpg;
		internal string[] bpi;
		private string bph;
		private string[] bpj;

		private string m_tag;
		private string m_action_tag;
		private string[] m_user_message;
		private string m_error_message;
		private bool m_has_error;
		private bool m_capture_errors;
		private bool m_steam_offline;
		private string m_steam_auth_ticket;
		private string m_master_session_id_encoded;
		private Dictionary<string, string> m_response_data = new Dictionary<string, string>();
		private eProcessLoginState m_login_result;
		private int m_attempt;

		// ----------------------------------------------------------------------
		// Dialogs
		// ----------------------------------------------------------------------

		private int bpa;
		private Window bpc;
		private Window bpd;
		private int bpf = -1;
		private List<IGadget> bqi;
		private Window bqj;
		private bool bqk;
		private Window bql;
		private TextBox proxyAddressEditGadget;
		private TextBox proxyUserNameEditBox;
		private TextBox proxyPasswordEditGadget;
		private TextBox proxyDomainEditGadget;

		// ----------------------------------------------------------------------
		// IDE updates and runtimes
		// ----------------------------------------------------------------------

		/// <summary>Called once a runtime feed has been fetched (FetchRuntimeRSS).</summary>
		internal delegate void kf();

		private XmlNode bps;
		private string bpv;
		private int bpx;
		private int bqm;
		private string bqn;
		private int bqv;
		private int bqw;
		private string bqx;
		private bool bqy;
		private kf bqz;
		private bool boy;
	}
}
