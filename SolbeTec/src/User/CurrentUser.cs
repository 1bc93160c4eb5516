/*
 * Keeps a snapshot of the logged-in user's identity, licence flags and tokens, copied from
 * IDE.UserManager.LoggedInUser at construction and again on each Verify call. Setup fills the
 * snapshot, or resets it to an offline user with empty names when there is no logged-in user, and
 * Verify falls back to Setup in that case. Whenever a live user is found, both also copy its
 * access token into the static HttpUtil.ms_accessToken. IsLoggedIn, the licence checks and
 * RefreshAccessToken skip the snapshot and read the live logged-in user on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using SolbeTec;
using SolbeTec.Core.Utils;

namespace SolbeTec.User
{
    public partial class CurrentUser
    {
        public string Email { get; private set; }
        public string LoginName { get; private set; }
        public string SessionToken { get; private set; }
        public bool Offline { get; private set; }
        public bool InternalDeveloper { get; private set; }
        public bool Enterprise { get; private set; }
        /// <summary>
        /// Read live, unlike the other properties, so it can differ from the snapshot between
        /// Verify calls.
        /// </summary>
        public Boolean IsLoggedIn { get { return IDE.UserManager.LoggedInUser.IsLoggedIn; } }
        public CultureInfo Culture { get; private set; }

        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public string SSOAccessToken { get; private set; } = null;
        public string SSORefreshToken { get; private set; } = null;
        public DateTime LastLoginUTC { get; private set; } = DateTime.MinValue;

        public bool IsNewLocalUser { get; private set; }
        public bool Staff { get; private set; }

        /// <summary>
        /// The doubled braces emit a literal "${carouselSlidesURI}" token ahead of the query, and
        /// the session and device_id values are read each time the property is read.
        /// </summary>
        public string CarouselURI => $"${{carouselSlidesURI}}?session={SessionToken}&device_id={IDE.UserManager.GetLocalUniqueID()}";

        /// <summary>
        /// Hex of the email's UTF-8 bytes with the dashes stripped: an email "ab" has bytes 0x61
        /// and 0x62, BitConverter gives "61-62", and the result is "6162".
        /// </summary>
        public string EncryptionSalt => BitConverter.ToString(Encoding.UTF8.GetBytes(Email)).Replace("-","") ;

        internal CurrentUser()
        {
            Setup();
        }

        internal void SetCulture(CultureInfo _c)
        {
            Culture = _c;
        }

        /// <summary>
        /// Only email, login name and session token are compared before assignment; every other
        /// field is overwritten from the live user on each call.
        /// </summary>
        internal void Verify()
        {
            var info = IDE.UserManager?.LoggedInUser;
            if (info != null)
            {
                if (!Email.Equals(info.Email)) Email = info.Email;
                if (!LoginName.Equals(info.LoginName)) LoginName = info.LoginName;
                if (SessionToken == null || !SessionToken.Equals(info.SessionToken)) SessionToken = info.SessionToken;
                Staff = info.Staff;
                Offline = info.Offline;
                // A missing licence counts as neither internal developer nor enterprise.
                InternalDeveloper = info.License?.CheckFlag("debug.internal") ?? false;
                Enterprise = info.License?.CheckFlag("enterprise") ?? false;
                AccessToken = info.AccessToken;
                // Set right after AccessToken, so the static copy used by HttpUtil tracks the
                // value just taken from the live user.
                HttpUtil.ms_accessToken = AccessToken;
                RefreshToken = info.RefreshToken;
                SSOAccessToken = info.SSOAccessToken;
                SSORefreshToken = info.SSORefreshToken;
                LastLoginUTC = info.LastLoginUTC;
                IsNewLocalUser = info.IsNewLocalUser;
            } else {
                // With no live user, Setup takes its empty branch and marks the snapshot offline.
                Setup();
            }
        }

        private void Setup()
        {
            var info = IDE.UserManager?.LoggedInUser;
            if (info == null)
            {
                // Empty strings, not null, so the Equals calls in Verify and the GetBytes call in
                // EncryptionSalt have an instance to work on.
                Email = string.Empty;
                LoginName = string.Empty;
                SessionToken = null;
                Offline = true;
                Staff = false;
                InternalDeveloper = false;
                Enterprise = false;
            } else {
                Email = info.Email;
                LoginName = info.LoginName;
                SessionToken = info.SessionToken;
                Offline = info.Offline;
                Staff = info.Staff;
                InternalDeveloper = info.License.CheckFlag("debug.internal");
                Enterprise = info.License.CheckFlag("enterprise");
                AccessToken = info.AccessToken;
                RefreshToken = info.RefreshToken;
                SSOAccessToken = info.SSOAccessToken;
                SSORefreshToken = info.SSORefreshToken;
                LastLoginUTC = info.LastLoginUTC;
                IsNewLocalUser = info.IsNewLocalUser;
                HttpUtil.ms_accessToken = AccessToken;
            }
        }

        #region License Check Functions

        /// <summary>
        /// Forwards to the live user's licence, passing a null _platform through unchanged.
        /// </summary>
        public bool IsFeatureAllowed(string _feature, string _platform = null)
        {
            return IDE.UserManager.LoggedInUser.License.IsFeatureAllowed(_feature, _platform);
        }

        public bool IsFeatureExcluded(string _feature)
        {
            // A null excluded-feature list counts as not excluded.
            return IDE.UserManager.LoggedInUser.License.ExcludedFeatures()?.Contains(_feature) ?? false;
        }

        public bool CanCreatePackage(string _platform)
        {
            return IDE.UserManager.LoggedInUser.CanCreatePackage(_platform);
        }

        public bool CanRunPlatform(string _platform)
        {
            return IDE.UserManager.LoggedInUser.CanRunPlatform(_platform);
        }

        public bool IsFreeLicense()
        {
            return IDE.UserManager.LoggedInUser.License.IsFreeLicense();
        }

        public List<string> GetAllRunnablePlatforms()
        {
            // Keeps the order of TargetManager.AllPlatforms and tests each entry with
            // CanRunPlatform.
            return TargetManager.AllPlatforms.Where(CanRunPlatform).ToList();
        }

        public List<string> GetUsersRuntimeModules()
        {
            return IDE.UserManager.LoggedInUser.License.Modules;
        }

        public static bool IsRuntimeModuleAllowed(string _requiredLicenseModule, string _requiredFeature)
        {
            return IDE.UserManager.LoggedInUser.License.CheckFlag( _requiredLicenseModule, _requiredFeature);
        }
        #endregion

        public static void DoRSSDownload(string _rssFeed, List<SolbeTec.Runtime.RuntimeEntry> _runtimes)
        {
            IDE.UserManager.DoRSSDownload(_rssFeed, _runtimes);
        }

        /// <summary>
        /// Plain lookup by target name: returns false and leaves _kvp at its default when the
        /// target has no entry.
        /// </summary>
        public static bool GetRuntimeModuleInfo(string _target, out SupportedRuntimeModuleData _kvp)
        {
            return global::A.RuntimeTargets.GetRuntimeModules().TryGetValue(_target, out _kvp);
        }

        public bool RefreshAccessToken()
        {
            // Blocks the calling thread until the refresh task finishes; a faulted task surfaces
            // from Wait as an AggregateException.
            Task<bool> res = IDE.UserManager.LoggedInUser.RefreshAccessToken();
            res.Wait();
            return res.Result;
        }
    }
}
