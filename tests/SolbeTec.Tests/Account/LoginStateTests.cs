using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Mathematics.Ranges;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.User;
using Xunit;

namespace SolbeTec.Tests.Account
{
	/// <summary>
	/// The program's account manager (SolbeTec.IDE.UserManager) driven one login step at a time (E), as
	/// the splash phase would. The hidden string tables give the code no names: its account
	/// values file has none (so the file system is kept down while the manager saves), its login
	/// address preference has none, and so on. Nothing here signs in or makes a licence. (One manager:
	/// the other tests that drive its steps are in the same collection.)
	/// </summary>
	[Collection("CoreOS SDL")]
	public class LoginStateTests : IDisposable
	{
		private readonly string m_dir = Path.Combine(Path.GetTempPath(), "account-" + Path.GetRandomFileName());

		public LoginStateTests()
		{
			Directory.CreateDirectory(m_dir);
			MacroExpansion.Initialise();
			MacroExpansion.Add("system_directory", m_dir);
			StartFileSystem();
			PreferencesManager.Initialise(m_dir);
			StopFileSystem();
		}

		private static void StartFileSystem()
		{
			FileSystem.Initialise(new FileSystem_Local_NonAsync(new ThreadedAsyncQueue(maximumActiveFileTasks: 1), new NativeFileAPI()));
		}

		public void Dispose()
		{
			StopFileSystem();
			Directory.Delete(m_dir, true);
		}

		private static void StopFileSystem()
		{
			try { FileSystem.Quit(); } catch (NullReferenceException) { }
		}

		/// <summary>The program's manager, signed out, at the given login step.</summary>
		private static global::A.UserAccountManager Manager(eLoginState _state, User.User _user = null)
		{
			global::A.UserAccountManager man = SolbeTec.IDE.UserManager;
			man.A(_user);
			man.bpg = null;
			man.bpi = null;
			man.bqu.State = _state;
			return man;
		}

		private static User.User OfflineUser(string _session = null)
		{
			return new User.User("42", "someone", _session, "someone@example.invalid", true, null, null, null, null, null, null);
		}

		[Fact]
		public async Task LoginAgainstTheRefusingServerEndsFailedWithNoLicence()
		{
			await using var server = new Stubs.AccountServer.AccountServer();
			await server.StartAsync();
			foreach (string macro in new[] { "YYLoginURL", "YYLicenseURL", "YYTokenRefreshURL", "accountsURI" })
				MacroExpansion.Add(macro, server.BaseUrl);
			int licenceChanges = 0;
			Action changed = () => licenceChanges++;
			SolbeTec.IDE.OnLicenseChanged.DoEveryTime(changed);

			global::A.UserAccountManager man = Manager(eLoginState.BeginBackgroundLogin);
			man.bov["login"] = "someone";
			man.E();
			// The background login runs on: wait until it has read the answer and cleaned up.
			for (int i = 0; i < 100 && (man.bpg == null || man.bov.ContainsKey(global::A.fd.aru.bb())); i++)
				Thread.Sleep(50);

			Assert.NotNull(man.bpg);
			Assert.Equal(eLoginState.BackgroundFailed, man.bqu.State);
			Assert.Null(man.GetCurrentUser());
			Assert.Equal(0, licenceChanges);
			GC.KeepAlive(changed);
		}

		[Fact]
		public void MissingStaleOrTamperedLocalLicenceIsRejected()
		{
			User.User user = OfflineUser();
			global::A.UserAccountManager man = Manager(eLoginState.CheckLocalLicense, user);
			StartFileSystem();
			man.E();
			Assert.Equal(eLoginState.DownloadLicense, man.bqu.State);
			StopFileSystem();

			// A cached licence time stamp (later than the file, and in a form the hidden table does
			// not name): the check fails and asks for an update.
			File.WriteAllText(MacroExpansion.Expand(user.LicenseFile), "not a licence");
			man.bov[global::A.Strings.Table.usermanager_license_timestamp()] = DateTime.UtcNow.AddDays(1).ToString("o");
			man.bqu.State = eLoginState.CheckLicense;
			man.E();
			Assert.Equal(eLoginState.UpdateLicence, man.bqu.State);

			// The same file offered for validation is refused; the user keeps the empty licence.
			man.bov[global::A.Strings.Table.usermanager_jwt_token()] = "token";
			man.bqu.State = eLoginState.ValidateLicense;
			man.E();
			Assert.Contains(man.bqu.State, new[] { eLoginState.DownloadLicense, eLoginState.CheckForUpdate });
			Assert.False(user.License.Validated);
		}

		[Fact]
		public void FeatureBehindALicenceFlagStaysOff()
		{
			User.User user = OfflineUser("session");
			Manager(eLoginState.Complete, user);
			TargetManager.CalcUserAllowedPlatforms();

			Assert.False(SolbeTec.IDE.IsFeatureEnabled(IDEFeature.MimicYYPublishing));
			Assert.False(user.CanRunPlatform("ios"));
			Assert.Empty(TargetManager.UserAllowedPlatforms);
		}

		[Fact]
		public void LogoutClearsTheUser()
		{
			User.User user = OfflineUser("session");
			global::A.UserAccountManager man = Manager(eLoginState.Complete, user);
			man.bov["login"] = "someone";
			Assert.True(man.GetCurrentUser().IsLoggedIn);

			man.Logout(false);

			Assert.False(user.IsLoggedIn);
			Assert.Null(user.SessionToken);
			Assert.False(man.bov.ContainsKey("login"));
		}
	}
}
