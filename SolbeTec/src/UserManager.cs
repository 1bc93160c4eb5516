/*
 * Keeps the signed-in user's state for the application: a string-keyed field map that is loaded
 * from and saved to preferences, the current user object, and a table-driven state machine that
 * steps through login, licence checks, update checks and runtime downloads. The constructor builds
 * the state machine from the transition table and loads the stored fields. It creates a device
 * identifier on first run, sets up the Steam user when Steam is initialised, and then subscribes
 * to internet-connection changes. Assigning CurrUser notifies the login and user-changed
 * listeners. A static Steam check requests a build-server token tagged with random nonces, accepts
 * the reply only when the echoed nonce matches, and then moves the shared state machine to
 * EndDialog.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Runtime;
using SolbeTec.Resources;
using SolbeTec.User;
using Windows = SolbeTec.GUI.Gadgets.Window;
using SolbeTec.Core.Mathematics;
using System.Transactions;
using System.Web;
using System.Net.Http;
using Steamworks;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using SolbeTec.User.Steam;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Mathematics.Ranges;
using static SolbeTec.Runtime.RuntimeEntry;
using System.Diagnostics.Contracts;
using System.Xml;
using SolbeTec;
using User = SolbeTec.User;

namespace A
{
    internal partial class UserAccountManager
    {
        private const string POINTER_BUSY = "PointerBusy";
        /// <summary>
        /// Sentinel index; -1 can never be a valid position in a zero-based collection.
        /// </summary>
        private const int INVALID_INDEX = -1;
        /// <summary>
        /// Service addresses are held as ${name} macro placeholders rather than literal addresses;
        /// as CheckIfSteamID2IsManager shows for its constants, such values are passed through
        /// MacroExpansion.Expand before use.
        /// </summary>
        private const string MACRO_LOGIN_URL = "${YYLoginURL}";
        private const string MACRO_LOGOUT_URL = "${YYLogoutURL}";
        private const string MACRO_LICENSE_URL = "${YYLicenseURL}";
        private const string MACRO_TWO_STEP_URL = "${YYTwoStepURL}";
        private const string MACRO_REGISTER_URL = "${YYRegisterURL}";
        internal const string MACRO_PRODUCTS_URL = "${YYProductsURL}";
        private const string MACRO_TOKEN_REFRESH_URL = "${YYTokenRefreshURL}";
        /// <summary>
        /// Keys into m_Fields. deviceID is created by the constructor when it is absent and
        /// replaced by RegenerateDeviceID, and username backs the Email property.
        /// </summary>
        private const string FIELD_DEVICE_ID = "deviceID";
        public const string FIELD_ANON_ID = "anonID";
        private const string FIELD_USERNAME = "username";
        private const string FIELD_LOGIN = "login";
        private const string FIELD_LOGIN_DIALOG_TEXT = "loginDialogText";
        private const string FIELD_SESSION_TOKEN = "sessionToken";
        private const string FIELD_SESSION_TOKEN_STEAM = "sessionTokenSteam";
        private const string FIELD_USER_ID = "userID";
        private const string FIELD_REMEMBER_ME = "rememberMe";
        private const string FIELD_STAR_FLYER = "starFlyer";
        private const string FIELD_VERBOSE_LOG = "verboseLog";
        private const string FIELD_FAR_AWAY = "farAway";
        private const string FIELD_STAFF = "staff";
        private const string FIELD_MARKETPLACE_URI = "marketplaceURI";
        private const string FIELD_LOGIN_URI = "loginURI";
        private const string FIELD_UPDATE_URI = "updateURI";
        private const string FIELD_ROCINANTE = "rocinante";
        private const string FIELD_IDE_FEED = "ideFeed";
        private const string FIELD_RUNTIME_FEED = "runtimeFeed";
        private const string FIELD_ACCESS_TOKEN = "accessToken";
        private const string FIELD_REFRESH_TOKEN = "refreshToken";
        private const string FIELD_USE_OPERA_SSO = "useOperaSSO";
        private const string FIELD_OPERA_USER_CODE = "SSO_userCode";
        private const string FIELD_OPERA_USER_EMAIL = "SSO_userEmail";
        private const string FIELD_OPERA_USER_ACCESS = "SSO_userAccess";
        private const string FIELD_OPERA_USER_REFRESH = "SSO_userRefresh";
        private const string FIELD_SEAT_TYPE = "seatType";
        /// <summary>
        /// Public sentinel strings for a user or user ID that is not known.
        /// </summary>
        public const string UNKNOWN_USER = "unknownUser";
        public const string UNKNOWN_USER_ID = "unknownUserID";

        internal const string sSteamId2Username = "lerxst";
        internal const string sSteamId2Username2 = "dirk";
        internal const string sSteamId2Username3 = "pratt";

        /// <summary>
        /// Weak event holders. OnUserLogin is raised by the CurrUser setter on every assignment,
        /// not only when a real user logs in.
        /// </summary>
        internal WeakEventStruct<Action> OnUserLogin = new WeakEventStruct<Action>();
        internal WeakEventStruct<Action> OnUserLogout = new WeakEventStruct<Action>();
        internal WeakEventStruct<Action> OnLicenseChange = new WeakEventStruct<Action>();
        /// <summary>
        /// Persisted string settings keyed by the FIELD_* constants; LoadPreferenceKeys fills it
        /// and SavePreferenceKeys writes it back, so it must exist before either is called.
        /// </summary>
        private Dictionary<string, string> m_Fields;
        private bool m_bLoggedIn;
        private User.User m_User;
        internal int m_iIDEBootCount;
        private bool m_bStartTimerBootCount;
        private Window m_wRM;
        private Window m_wTwoStepAuth;
        internal WindowManager WindowManagerInstance;
        private string _prompt;
        private string _title;
        private string[] _options;
        private string[] _optionIDs;
        private LoginResponse m_LoginResponse;
        /// <summary>
        /// Instance-level System.Random created in the constructor; the nonces in
        /// CheckIfSteamID2IsManager come from RandomNumberGenerator instead.
        /// </summary>
        private Random Random;
        private int BackInternetCountdown;
        private bool BackInternetHasOccurred;
        private bool BackInternetStart;
        private bool BackInternetPending;
        private string BackInternetSource;
        private bool k_bHasOpenedExternalLogin;
        private XmlNode m_xSubscriptionLicenseXMLHolder;
        private string m_strSubscriptionLicenseHolder;
        private Task<RuntimeEntry.RuntimeInstallStatus> mu_BuildSDKTask;
        private string m_PrevLastAccessedFile;
        private RuntimeEntry m_BuildSDKEntry;
        private int m_iCachedWaitCount;
        private eProcessLoginState k_ProcessLoginStatePrev;
        internal static bool ms_bIsRunningWindows7OrBelow;
        internal static bool ms_bIsRunningWindows10OrAbove;
        internal static bool ms_bIsRunningNET4;
        internal static bool sSSOInstalled;
        private string m_sLoginURL;
        private string m_sLogoutURL;
        private string m_sProductURL;
        private bool m_bComplianceIssue;
        private bool m_bNoticeCrashPopup;
        private List<IGadget> k_Popups;
        private Window m_wCrashReportingWindow;
        private bool m_bIsPushingUserData;
        private ConfirmDialog m_dCrashReportingConfirmDLG;
        private int m_iWaitForCrashHandler;
        private string m_sCrashHashHolder;
        private Dictionary<string, StackPanel> dict_PopupStacks;
        private MessageDialog k_SimpleMessageWindow;
        /// <summary>
        /// Private static backing fields for ms_bStaffToolsVisible and ms_bIsRunningMono, so their
        /// values are shared by every instance.
        /// </summary>
        private static bool IsStaffToolsVisible;
        private static bool IsRunningMono;
        /// <summary>
        /// The login state machine, built from FSMEntries in the constructor;
        /// CheckIfSteamID2IsManager also writes its State directly through
        /// SolbeTec.IDE.UserManager.
        /// </summary>
        private FSM<User.eLoginState> k_FSM;
        private int m_iCurrentTryAutoLoginURI;
        private int m_iCurrentTryRefreshToken;
        private string logInFailString;
        private bool m_bSSOLoginPending;
        private kf m_LoginRequest;
        private DateTime m_dtSSOStart;
        private DateTime m_dtLastRefresh;
        private DateTime m_dtLastSubscriptionCheck;

        /// <summary>
        /// The setter stores the value first and then raises the events, so listeners that read
        /// CurrUser see the new user. Assigning null or the same user raises them too.
        /// </summary>
        internal User.User CurrUser
        {
            get
            {
                return m_User;
            }
            set
            {
                m_User = value;

                // HasListeners is checked before Throw, so an event with no subscribers is not
                // raised.
                if (OnUserLogin.HasListeners)
                {
                    OnUserLogin.Throw();
                }

                if (IDE.OnUserChanged.HasListeners)
                {
                    IDE.OnUserChanged.Throw();
                }
            }
        }

        /// <summary>
        /// Has no storage of its own: it reads and writes FontManager.DebugLogging, so changing
        /// either one changes both.
        /// </summary>
        internal static bool DebugLogging
        {
            get
            {
                return FontManager.DebugLogging;
            }
            set
            {
                FontManager.DebugLogging = value;
            }
        }

        public bool MimicYYPublishing
        {
            get
            {
                // The value comes from IDE.IsFeatureEnabled for the MimicYYPublishing feature, not
                // from any field of this class.
                return IDE.IsFeatureEnabled(IDEFeature.MimicYYPublishing, false);
            }
            set
            {
                this.MimicYYPublishing = value;
            }
        }

        /// <summary>
        /// Static wrapper over IsStaffToolsVisible; a change here is seen by every instance and by
        /// static code.
        /// </summary>
        internal static bool ms_bStaffToolsVisible
        {
            get
            {
                return IsStaffToolsVisible;
            }
            set
            {
                IsStaffToolsVisible = value;
            }
        }

        internal static bool ms_bIsRunningMono
        {
            get
            {
                return IsRunningMono;
            }
            set
            {
                IsRunningMono = value;
            }
        }

        /// <summary>
        /// Replaces the device identifier with a fresh GUID in Constants.GUID_OUTPUT_FORMAT. It
        /// saves at once, so the new ID survives a restart, which is the same step the constructor
        /// takes on first run.
        /// </summary>
        internal void RegenerateDeviceID()
        {
            m_Fields[FIELD_DEVICE_ID] = Guid.NewGuid().ToString(Constants.GUID_OUTPUT_FORMAT);
            SavePreferenceKeys();
        }

        ///////////////////

        private string m_sSearchURI = "{0}/search";
        /// <summary>
        /// Templates for string.Format: the search URI takes a base address as {0}, and this query
        /// string takes the search text as {0} and asks for JSON. The constructor replaces
        /// m_sSearchURI when Steam is initialised.
        /// </summary>
        private string m_sSearchFormat = "q={0}&format=json";

        private int m_iTimesHandleInit = -1;

        /// <summary>
        /// Transition table for k_FSM. Each entry names a state followed by two to four states it
        /// may move to; for example, LoggingIn may go to Success, Failed or TwoStepAuthentication.
        /// The table links four chains: cached or dialog login (CheckLoginCached, BeginDialog,
        /// WaitDialog, EndDialog, LoggingIn); licence handling (CheckLocalLicense, CheckLicense or
        /// DownloadLicense, ValidateLicense, CheckCustomFeeds, UserValidated, CheckForUpdate);
        /// runtime download (RuntimeRSSDownload through RuntimeDownloaded); and SSO (SSOLoginCached
        /// through SSOErrorLicenseWait). ExitIDEWait and Complete list only themselves as targets,
        /// so once reached the table offers no way out.
        /// </summary>
        FSMEntry<User.eLoginState>[] FSMEntries = new FSMEntry<User.eLoginState>[] 
        {
            new FSMEntry<User.eLoginState>(User.eLoginState.CheckLoginCached, User.eLoginState.BeginBackgroundLogin, User.eLoginState.Success, User.eLoginState.SSOLoginCached),
            new FSMEntry<User.eLoginState>(User.eLoginState.SuccessCached, User.eLoginState.CheckLocalLicense, User.eLoginState.None),
            new FSMEntry<User.eLoginState>(User.eLoginState.JWTRefresh, User.eLoginState.BeginBackgroundLogin, User.eLoginState.BeginBackgroundLogin, User.eLoginState.Success),
            new FSMEntry<User.eLoginState>(User.eLoginState.BeginBackgroundLogin, User.eLoginState.BackgroundLoggingIn, User.eLoginState.BackgroundSteamTicketWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.BackgroundSteamTicketWait, User.eLoginState.BackgroundLoggingIn, User.eLoginState.BackgroundFailed),
            new FSMEntry<User.eLoginState>(User.eLoginState.BackgroundLoggingIn, User.eLoginState.SuccessCached, User.eLoginState.BackgroundFailed, User.eLoginState.Success),
            new FSMEntry<User.eLoginState>(User.eLoginState.BeginDialog, User.eLoginState.WaitDialog, User.eLoginState.WaitDialog),
            new FSMEntry<User.eLoginState>(User.eLoginState.WaitDialog, User.eLoginState.EndDialog, User.eLoginState.Failed, User.eLoginState.SSOGetURL),
            new FSMEntry<User.eLoginState>(User.eLoginState.EndDialog, User.eLoginState.LoggingIn, User.eLoginState.Failed, User.eLoginState.SteamSessionTicketWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.SteamSessionTicketWait, User.eLoginState.LoggingIn, User.eLoginState.Failed),
            new FSMEntry<User.eLoginState>(User.eLoginState.LoggingIn, User.eLoginState.Success,  User.eLoginState.Failed, User.eLoginState.TwoStepAuthentication),
            new FSMEntry<User.eLoginState>(User.eLoginState.TwoStepAuthentication, User.eLoginState.TwoStepAuthenticationWait, User.eLoginState.TwoStepAuthenticationWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.TwoStepAuthenticationWait, User.eLoginState.TwoStepAuthenticationEnd, User.eLoginState.BeginDialog),
            new FSMEntry<User.eLoginState>(User.eLoginState.TwoStepAuthenticationEnd, User.eLoginState.TwoStepAuthenticationCheck, User.eLoginState.TwoStepAuthenticationCheck),
            new FSMEntry<User.eLoginState>(User.eLoginState.TwoStepAuthenticationCheck, User.eLoginState.Success,  User.eLoginState.Failed, User.eLoginState.TwoStepAuthentication),
            new FSMEntry<User.eLoginState>(User.eLoginState.BackgroundFailed, User.eLoginState.FailedWait, User.eLoginState.FailedMaxDevices),
            new FSMEntry<User.eLoginState>(User.eLoginState.Failed, User.eLoginState.FailedWait, User.eLoginState.FailedMaxDevices),
            new FSMEntry<User.eLoginState>(User.eLoginState.FailedWait, User.eLoginState.Success, User.eLoginState.BeginDialog),
            new FSMEntry<User.eLoginState>(User.eLoginState.Success, User.eLoginState.CheckLocalLicense, User.eLoginState.None),
            new FSMEntry<User.eLoginState>(User.eLoginState.FailedMaxDevices, User.eLoginState.FailedMaxDevicesWait, User.eLoginState.FailedMaxDevicesWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.FailedMaxDevicesWait, User.eLoginState.FailedMaxDevicesFinished, User.eLoginState.BeginDialog),
            new FSMEntry<User.eLoginState>(User.eLoginState.FailedMaxDevicesFinished, User.eLoginState.Success, User.eLoginState.Success),
            new FSMEntry<User.eLoginState>(User.eLoginState.None, User.eLoginState.NoneWait, User.eLoginState.None),
            new FSMEntry<User.eLoginState>(User.eLoginState.NoneWait, User.eLoginState.Success, User.eLoginState.None),

            new FSMEntry<User.eLoginState>(User.eLoginState.CheckLocalLicense, User.eLoginState.CheckLicense, User.eLoginState.DownloadLicense),
            new FSMEntry<User.eLoginState>(User.eLoginState.CheckLicense, User.eLoginState.ValidateLicense, User.eLoginState.UpdateLicence),
            new FSMEntry<User.eLoginState>(User.eLoginState.ValidateLicense, User.eLoginState.CheckCustomFeeds, User.eLoginState.CheckForUpdate, User.eLoginState.DownloadLicense),
            new FSMEntry<User.eLoginState>(User.eLoginState.DownloadLicense, User.eLoginState.DownloadLicenseWait, User.eLoginState.SSOFetchSubscriptionLicense),
            new FSMEntry<User.eLoginState>(User.eLoginState.DownloadLicenseWait, User.eLoginState.ValidateLicense, User.eLoginState.ErrorLicense),
            new FSMEntry<User.eLoginState>(User.eLoginState.UpdateLicence, User.eLoginState.UpdateLicenceWait, User.eLoginState.UpdateLicenceWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.UpdateLicenceWait, User.eLoginState.ValidateLicense, User.eLoginState.ValidateLicense),
            new FSMEntry<User.eLoginState>(User.eLoginState.ErrorLicense, User.eLoginState.ErrorLicenseWait, User.eLoginState.ErrorLicenseWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.ErrorLicenseWait, User.eLoginState.Success, User.eLoginState.Success),
            new FSMEntry<User.eLoginState>(User.eLoginState.CheckCustomFeeds, User.eLoginState.UserValidated, User.eLoginState.CheckCustomFeedsWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.CheckCustomFeedsWait, User.eLoginState.UserValidated, User.eLoginState.UserValidated),
            new FSMEntry<User.eLoginState>(User.eLoginState.UserValidated, User.eLoginState.CheckForUpdate, User.eLoginState.CheckForUpdate),
            new FSMEntry<User.eLoginState>(User.eLoginState.CheckForUpdate, User.eLoginState.CheckForUpdateWait, User.eLoginState.Complete),
            new FSMEntry<User.eLoginState>(User.eLoginState.CheckForUpdateWait, User.eLoginState.UpdateAvailableDialog, User.eLoginState.Complete),
            new FSMEntry<User.eLoginState>(User.eLoginState.UpdateAvailableDialog, User.eLoginState.UpdateAvailableDialogWait, User.eLoginState.UpdateAvailableDialogWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.UpdateAvailableDialogWait, User.eLoginState.UpdateAvailableDialogEnd, User.eLoginState.Complete, User.eLoginState.UpdateDownloadWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.UpdateAvailableDialogEnd, User.eLoginState.Complete, User.eLoginState.Complete),
            new FSMEntry<User.eLoginState>(User.eLoginState.UpdateDownloadWait, User.eLoginState.UpdateDownloadEnd, User.eLoginState.UpdateDownloadEnd),
            new FSMEntry<User.eLoginState>(User.eLoginState.UpdateDownloadEnd, User.eLoginState.Complete, User.eLoginState.Complete),

            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeRSSDownload, User.eLoginState.RuntimeRSSDownloading, User.eLoginState.RuntimeRSSDownloading),
            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeRSSDownloading, User.eLoginState.RuntimeRSSWaitMessages, User.eLoginState.RuntimeRSSWaitMessages),
            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeRSSWaitMessages, User.eLoginState.RuntimeRSSDownloaded, User.eLoginState.RuntimeRSSDownloaded),
            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeRSSDownloaded, User.eLoginState.RuntimeDownloadCheckSpace, User.eLoginState.Complete, User.eLoginState.ExitIDEWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeDownloadCheckSpace, User.eLoginState.RuntimeDownloading, User.eLoginState.RuntimeDownloadCheckSpaceWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeDownloadCheckSpaceWait, User.eLoginState.RuntimeDownloading, User.eLoginState.None),
            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeDownloading, User.eLoginState.RuntimeDownloaded, User.eLoginState.RuntimeDownloadFail),
            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeDownloaded, User.eLoginState.Complete, User.eLoginState.RuntimeRestartDownload),
            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeDownloadFail, User.eLoginState.RuntimeDownloadFailWait, User.eLoginState.None),
            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeDownloadFailWait, User.eLoginState.RuntimeRestartDownload, User.eLoginState.Complete),
            new FSMEntry<User.eLoginState>(User.eLoginState.RuntimeRestartDownload, User.eLoginState.RuntimeDownloadCheckSpace, User.eLoginState.Complete),

            new FSMEntry<User.eLoginState>(User.eLoginState.SSOLoginCached, User.eLoginState.SuccessCached, User.eLoginState.BackgroundFailed, User.eLoginState.SSOJWTRefresh),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOJWTRefresh, User.eLoginState.SSOTryRefresh, User.eLoginState.SSOTryRefresh, User.eLoginState.BackgroundFailed),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOTryRefresh, User.eLoginState.SSOCheckSubscription, User.eLoginState.BackgroundFailed, User.eLoginState.SSOGetURL, User.eLoginState.SSOCheckLocalLicense),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOGetURL, User.eLoginState.SSOWaitBrowser, User.eLoginState.SSOWaitBrowser, User.eLoginState.SSOCheckLocalLicense),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOWaitBrowser, User.eLoginState.SSOCheckSubscription, User.eLoginState.Failed, User.eLoginState.SSOCheckLocalLicense),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOCheckSubscription, User.eLoginState.SSOSuccess, User.eLoginState.SSOCheckOldLogin, User.eLoginState.SSOCheckLocalLicense, User.eLoginState.Failed),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOCheckOldLogin, User.eLoginState.Success, User.eLoginState.SSOCheckLocalLicense, User.eLoginState.TwoStepAuthentication, User.eLoginState.Failed),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOSuccess, User.eLoginState.SSOFetchSubscriptionLicense, User.eLoginState.Success),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOCheckLocalLicense, User.eLoginState.SSOCheckLicense, User.eLoginState.SSOFetchSubscriptionLicense),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOCheckLicense, User.eLoginState.SSOValidateLicense, User.eLoginState.SSOUpdateLicence),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOValidateLicense, User.eLoginState.CheckCustomFeeds, User.eLoginState.SSOErrorLicense, User.eLoginState.BeginDialog),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOFetchSubscriptionLicense, User.eLoginState.SSOValidateLicense, User.eLoginState.Success, User.eLoginState.SSOCheckSubscription),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOUpdateLicence, User.eLoginState.SSOValidateLicense, User.eLoginState.SSOValidateLicense),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOErrorLicense, User.eLoginState.SSOErrorLicenseWait, User.eLoginState.SSOErrorLicenseWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.SSOErrorLicenseWait, User.eLoginState.Success, User.eLoginState.Success),

            // EXIT IDE
            new FSMEntry<User.eLoginState>(User.eLoginState.ExitIDEWait, User.eLoginState.ExitIDEWait, User.eLoginState.ExitIDEWait),
            new FSMEntry<User.eLoginState>(User.eLoginState.Complete, User.eLoginState.Complete, User.eLoginState.Complete)
        };

        /// <summary>
        /// Identifiers for message strings, not the text itself, covering lost connection, common
        /// internet problems and SSO timeout.
        /// </summary>
        const string STR_NO_CONNECTION = "UserLogin_NoConnection";
        const string STR_COMMON_INTERNET_PROBLEMS = "UserLogin_CommonInternetProblems";
        const string STR_SSO_TIMEOUT = "UserLogin_SSOTimeout";

        /// <summary>
        /// SSO token and user data held as loosely typed object maps.
        /// </summary>
        private Dictionary<string, object> m_SSOTokenData;
        private Dictionary<string, object> m_SSOUserData;

        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real timestamp.
        /// </summary>
        DateTime m_dtLastLoginCheck = DateTime.MinValue;

        /// <summary>
        /// The SSO session strings start empty rather than null, so string operations on them
        /// cannot meet a null.
        /// </summary>
        string m_sOperaSessionAccessTokenLogin = string.Empty;
        string m_sOperaSessionAccessTokenGet = string.Empty;
        string m_sOperaSessionAccessTokenCheck = string.Empty;
        string m_sOperaSessionRefreshTokenRefresh = string.Empty;
        string m_sOperaSessionRefreshTokenCheck = string.Empty;
        string m_sOperaSessionRefreshTokenRevoke = string.Empty;
        string m_sOperaSessionProductID = string.Empty;

        /// <summary>
        /// The order matters: the field map must be created before LoadPreferenceKeys runs, and the
        /// device ID check must follow the load so that a stored ID is kept.
        /// </summary>
        internal UserAccountManager()
        {
            m_iIDEBootCount = 0;
            // Goes through the CurrUser setter. No OnUserLogin handler can be attached yet, but
            // IDE.OnUserChanged is raised if it has listeners.
            CurrUser = null;
            m_LoginResponse = null;
            // FSMEntries is a field initializer, so C# has already filled it before the
            // constructor body runs.
            k_FSM = new FSM<User.eLoginState>(FSMEntries);

            WindowManagerInstance = null;
            Random = new Random();

            m_Fields = new Dictionary<string, string>();
            // With Steam initialised, the search template becomes FIELD_ABSOLUTE_ACCESS_TOKEN
            // instead of the default {0}/search.
            m_sSearchURI = SteamInterface.IsInitialised ? FIELD_ABSOLUTE_ACCESS_TOKEN : "{0}/search";
            m_bLoggedIn = false;
            LoadPreferenceKeys();

            // Runs only when no device ID was loaded, such as on first run or after the
            // preferences were cleared; the new ID is saved immediately.
            if (!m_Fields.ContainsKey(FIELD_DEVICE_ID))
            {
                m_Fields[FIELD_DEVICE_ID] = Guid.NewGuid().ToString(Constants.GUID_OUTPUT_FORMAT);
                SavePreferenceKeys();
            }

            if (SteamInterface.IsInitialised)
            {
                InitialiseSteamUser();
            }

            // HttpUtil's event is reached through the type name, so its handler list holds a
            // reference to this manager for as long as the subscription lasts.
            HttpUtil.OnInternetConnectionChanged += new HttpUtil.InternetConnectionChanged(HttpUtil_OnInternetConnectionChanged);
        }

        /// <summary>
        /// Static Steam check. It expands three constants into static fields, resets bqq, and
        /// requests a build-server token tagged with three random numbers. bqq becomes true only
        /// when the reply echoes the matching nonce and, with Steam initialised, the follow-up
        /// build-data lookup also returns a result. It ends by putting the shared state machine
        /// into EndDialog whatever the outcome.
        /// </summary>
        public static void CheckIfSteamID2IsManager()
        {
            bra = MacroExpansion.Expand(FIELD_LOGIN_CHECK);
            brb = MacroExpansion.Expand(FIELD_VERSION_CHECK);
            brc = MacroExpansion.Expand(FIELD_BrandName);
            bqq = false;

            // RandomNumberGenerator.GetInt32(int.MaxValue) returns a cryptographically random
            // value from 0 to int.MaxValue - 1, so the strings passed on are never negative.
            int intRnd1 = RandomNumberGenerator.GetInt32(int.MaxValue);
            int intRnd2 = RandomNumberGenerator.GetInt32(int.MaxValue);
            int intRnd3 = RandomNumberGenerator.GetInt32(int.MaxValue);

            string strSteamSessionTicket = Str.bHO;

            // The nonces are passed in the order intRnd3, intRnd1, intRnd2; only intRnd3 is
            // compared against the reply.
            brd = GetBuildServerToken(brb + Str.bAh, strSteamSessionTicket, Str.bCB,
                intRnd3.ToString(),
                intRnd1.ToString(),
                intRnd2.ToString());

            // A null reply skips every check, leaving bqq false.
            if (brd != null)
            {
                // The reply's "data" entry is parsed as XML into a dictionary; only its "nonce"
                // key is consulted here.
                var data =  ParseXMLDataFromResponse(brd["data"].ToString());

                // When no nonce is returned, bqq stays false but brd is kept.
                if (data.ContainsKey("nonce"))
                {
                    // The reply must echo intRnd3 exactly. For example, if intRnd3 is 48213, the
                    // parsed nonce must be the string "48213"; any other value logs a message and
                    // discards brd.
                    if (data["nonce"].ToString() != intRnd3.ToString())
                    {
                        Log.Write(eLog.Default, Str.bHP);
                        brd = null;
                        bqq = false;
                    }
                    else if (brd.ContainsKey("marketplaceURI") && brd.ContainsKey("refreshURI"))
                    {
                        // Reached only when the nonce matches and the reply also carries both
                        // marketplaceURI and refreshURI.
                        bqq = true;
                    }
                }

                // The second lookup runs only after the first check passed and while Steam is
                // initialised; otherwise bqq keeps its earlier value.
                if (bqq &&
                    SteamInterface.IsInitialised )
                {
                    // Blocks the calling thread until the async lookup finishes.
                    // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                    // AggregateException.
                    if (GetOtherBuildData(brc + Str.bHQ, brd["marketplaceURI"].ToString()).GetAwaiter().GetResult() != null)
                    {
                        bqq = true;
                    }
                    else
                    {
                        // On a null lookup result, bre receives a message string and the check is
                        // marked as failed.
                        bre = Str.bHR;
                        bqq = false;
                    }
                }
            }

            // Runs on every path, including a null reply or a failed nonce. The next transitions
            // therefore come from EndDialog's targets: LoggingIn, Failed or
            // SteamSessionTicketWait.
            SolbeTec.IDE.UserManager.k_FSM.State = User.eLoginState.EndDialog;
        }

        /// <summary>
        /// Reads the stored username field. Because m_Fields is a Dictionary, this throws
        /// KeyNotFoundException when no username has been stored.
        /// </summary>
        internal string Email
        {
            get
            {
                return m_Fields[FIELD_USERNAME];
            }
        }
    }
}
