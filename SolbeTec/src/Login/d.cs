/*
 * Runs the account login, license and runtime setup as a state machine driven through repeated
 * calls to E, which handles only the current state of bqu and then moves it on with GotoSuccess,
 * GotoFail, GotoTertiary or GotoQuad, or by setting State directly. The states share one string
 * dictionary, bov, which holds saved settings and tokens and is written back through g(). Flags
 * and counters such as bqq, bpn, brh, bpx, bqm and boy carry results from one state to later ones.
 * Waiting states leave the state unchanged until a later call sees their condition met. E returns
 * true once the machine has reached Complete.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.IO;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Globalization;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Runtime;
using SolbeTec.User;
using SolbeTec.User.Steam;

using Core.CoreOS.FileAPI;

namespace A
{
	internal partial class UserAccountManager
	{

		/// <summary>
		/// Handles one step and reports whether the machine is now Complete. When ah is true, a
		/// developer log line with the current state is written before the step and another after
		/// it. States without a case here, such as WaitDialog, fall through the switch unchanged.
		/// </summary>
		internal bool E(bool ah = false)
		{
			if (ah) Log.WriteLine(eLog.Developer, Strings.Table.usermanager_debug_step() + bqu.State.ToString());

			switch (bqu.State)
			{
				case eLoginState.CheckLoginCached:
					{
						// Resets the validation attempt counter that ValidateLicense increments.
						// One failed validation then takes the tertiary path, and the second one
						// fails.
						brh = 0;

						// When b() is true, the cached session path runs here and ends by setting
						// State to Success directly. Otherwise the next step is chosen from the
						// saved SSO, guest and fail settings.
						if (b())
						{
							bra = MacroExpansion.Expand(Strings.Table.usermanager_init_url0());
							brb = MacroExpansion.Expand(Strings.Table.usermanager_session_url0());
							brc = MacroExpansion.Expand(Strings.Table.usermanager_session_url1());

							// The refresh is attempted only when the logged-in value is empty, no
							// license timestamp is stored, and both the hashed data and the
							// refresh token are present in bov.
							if (String.IsNullOrEmpty(a(Strings.Table.usermanager_logged_in(), Strings.Table.ide_empty())) &&
								this.bov.ContainsKey(Strings.Table.usermanager_license_timestamp()) == false &&
								this.bov.TryGetValue(Strings.Table.usermanager_jwt_hasheddata(), out string hashedData) &&
								this.bov.TryGetValue(Strings.Table.usermanager_trkn(), out string refreshToken))
							{
								// With empty hashed data nothing is posted, and bqq keeps the
								// value it already had.
								if (string.IsNullOrEmpty(hashedData) == false)
								{
									// The DateTime from g is compared in UTC with the current UTC
									// time. Only a time that is already past triggers the refresh
									// post.
									DateTime expiry = g(hashedData);

									DateTime expiryUtc = expiry.ToUniversalTime();
									DateTime now = DateTime.UtcNow;
									Dictionary<string, object> sessionToken0 = null;
									if (now > expiryUtc)
									{
										// Log in using the refresh parameters to get new session parameters
										string default_site = Strings.Table.usermanager_site_options();

										// GetAwaiter().GetResult() blocks this call until the post
										// finishes, so E does not return while the request is in
										// flight.
										var refresh_task = PostURL(brb + Strings.Table.usermanager_session_url4(), refreshToken, default_site).GetAwaiter();
										sessionToken0 = refresh_task.GetResult();
										if (sessionToken0 != null)
										{
											// The response's value under this key replaces
											// hashedData, so the cookie request below uses the
											// refreshed value. The dictionary indexer throws if
											// the key is absent.
											hashedData = sessionToken0[Strings.Table.usermanager_response()].ToString();
										}
									}

									// The cookie check runs only when Steam is initialised and
									// online. Without it bqq is left unchanged here.
									if (SteamInterface.IsInitialised && SteamInterface.Online)
									{
										// Use the session parameters to get the cookies for server operations
										var checkjwt_task = PostCookies(brc + Strings.Table.usermanager_checkjwt_url5(), hashedData).GetAwaiter();
										Dictionary<string, object> cookieToken = checkjwt_task.GetResult();
										// Success needs a non-null response that contains the
										// cookies key. Any other result sets bqq false and stores
										// the failure text in bre, which EndDialog passes into its
										// failure dialog.
										if (cookieToken != null && cookieToken.ContainsKey(Strings.Table.usermanager_cookies()))
										{
											bqq = true;
										}
										else
										{
											bre = Strings.Table.marketing_failmsg_jwt();
											bqq = false;
										}
									}

									// Runs whether or not a refresh happened, so it receives null
									// when the session had not expired or the refresh returned
									// nothing.
									A(sessionToken0);
								}
							}
							else
							{
								// Clears any stored license timestamp, so CheckLicense later finds
								// no key and passes.
								this.bov.Remove(Strings.Table.usermanager_license_timestamp());
								bqq = false;
							}

							if (bqq)
							{
								IDE.UserManager.g();
							}

							// Set directly instead of through GotoSuccess, so the next call runs
							// the Success case whatever state a success transition would have
							// chosen.
							IDE.UserManager.bqu.State = eLoginState.Success;
						}
						else
						{
							// Convert.ToBoolean accepts only "True" or "False", ignoring case and
							// surrounding spaces. Any other stored text throws a FormatException
							// here.
							if (IDE.IsFeatureEnabled(Strings.Table.usermanager_sso_featureflag(), false) && this.bov.ContainsKey(box) && Convert.ToBoolean(this.bov[box]))
							{
								bqu.GotoTertiary();
							}
							else if (this.bov.ContainsKey(bow) && this.bov.ContainsKey(Strings.Table.usermanager_ide_guest_login()) && Convert.ToBoolean(this.bov[Strings.Table.usermanager_ide_guest_login()]))
							{
								bqu.GotoSuccess();
							}
							else
							{
								bqu.GotoFail();
							}
						}
						break;
					}
				case eLoginState.BeginBackgroundLogin:
					{
						// When Steam is initialised and J() returns true, this goes to the fail
						// path and no background login is tried.
						if (SteamInterface.IsInitialised && this.J())
						{
							bqu.GotoFail();
						}
						else
						{
							bqu.GotoSuccess();

							// Do the login, try with the email we have saved
							if (this.bov.ContainsKey(bow) && !String.IsNullOrEmpty(this.bov[bow]))
							{
								this.D(this.bov[bow]);
							}
							else
							{
								bqu.GotoTertiary();
							}
						}
						break;
					}
				case eLoginState.BackgroundSteamTicketWait:
					{
						// If we have the ticket we can proceed
						if (bqf != null)
						{
							bqu.GotoSuccess();

							// Do the login, try with the email we have saved
							if (this.bov.ContainsKey(bow))
							{
								this.D(this.bov[bow]);
							}
							else
							{
								bqu.GotoTertiary();
							}
						}
						break;
					}
				case eLoginState.BeginDialog:
					{
						// The state is set to WaitDialog before the task starts. WaitDialog has no
						// case in this switch, so later calls do nothing while BeginSingleSignOn
						// runs on the thread pool.
						if (this.b() == true)
						{
							// Advance to our special state
							bqu.State = eLoginState.WaitDialog;

							Task.Run(BeginSingleSignOn);
						}
						else
						{
							if (bpr == false)
							{
								// Advance to our special state
								bqu.State = eLoginState.WaitDialog;
								bqu.GotoTertiary();

								// J() is scheduled only when Steam is initialised, no ticket is
								// held yet, and bqg is false.
								if (SteamInterface.IsInitialised && String.IsNullOrEmpty(bqf) && !bqg)
								{
									// Schedule the callback for the ticket to arrive via the connect to Steam
									this.J();
								}
							}
							else
							{
								// Only the first gadget from the layout is used. If it is not a
								// Window, bpc is null, no transition happens, and the next call
								// builds the layout again.
								List<IGadget> windowlist = LayoutManager.CreateLayout(Strings.Table.usermanager_splash_screen_settings_visible());
								bpc = windowlist[0] as Window;

								if (bpc != null)
								{
									LoginDialogProperties LoginDialogProperties = new LoginDialogProperties();

									bpa++;

									// Get the gadgets from our layout
									Button login_cancel = bpc.FindGadget<Button>(Strings.Table.usermanager_action_cancel(), true) as Button;
									Button login_ok = bpc.FindGadget<Button>(Strings.Table.usermanager_ide_action_ok(), true) as Button;
									Button ide_action_offline = bpc.FindGadget<Button>(Strings.Table.usermanager_ide_action_offline(), true) as Button;
									CheckBox gadget_checkbox = bpc.FindGadget<CheckBox>(Strings.Table.usermanager_splash_screen_settings_devicelimit(), true) as CheckBox;

									// The checkbox starts from the saved guest login flag.
									// EndDialog later writes the checkbox state back into the same
									// key.
									if (gadget_checkbox != null && bov.ContainsKey(Strings.Table.usermanager_ide_guest_login()))
									{
										gadget_checkbox.Checked = Convert.ToBoolean(this.bov[Strings.Table.usermanager_ide_guest_login()]);
									}

									// Register the click delegates for the buttons
									login_ok.OnButtonClick.DoEveryTime(OnCreateAccountOK);
									ide_action_offline.OnButtonClick.DoEveryTime(OnOfflineClick);
									login_cancel.OnButtonClick.DoEveryTime(OnCancel);

									LoginDialogProperties.login_email = bpc.FindGadget<TextBox>(Strings.Table.usermanager_ide_email_textbox(), true) as TextBox;
									LoginDialogProperties.login_pass = bpc.FindGadget<TextBox>(Strings.Table.usermanager_ide_password_textbox(), true) as TextBox;
									// The email box is filled from the saved email, or left empty
									// when none is stored, and then given focus. It asks for focus
									// again once, after its first layout update.
									if (LoginDialogProperties.login_email != null)
									{
										string email = string.Empty;
										if (this.bov.ContainsKey(Strings.Table.usermanager_email()))
										{
											email = this.bov[Strings.Table.usermanager_email()];
										}

										LoginDialogProperties.login_email.Text = email;

										bpe.SetFocus(LoginDialogProperties.login_email, true);

										LoginDialogProperties.login_email.OnLayoutUpdate.DoOnce(LoginDialogProperties.SetEmailFocus);
									}

									// The password box is always cleared. The show-password
									// checkbox is looked up and wired only when a password box
									// exists.
									if (LoginDialogProperties.login_pass != null)
									{
										LoginDialogParams loginparams = new LoginDialogParams();
										loginparams.dialogProperties = LoginDialogProperties;
										loginparams.dialogProperties.login_pass.Text = string.Empty;

										loginparams.passwordVisibilityCheckBox = bpc.FindGadget<CheckBox>(Strings.Table.usermanager_ide_showpass_checkbox(), true) as CheckBox;
										loginparams.passwordVisibilityCheckBox.OnValueChanged.DoEveryTime(loginparams.OnPassVisableChanged);
									}

									bpc.OnEnter.DoEveryTime(OnWindowEntered);
									bpc.OnLeave.DoEveryTime(OnWindowLeave);
									bpc.OnCloseComplete.DoEveryTime(OnWindowClose);
									bpe.AddWindow(bpc, false, true, -1);
									bpe.SetAllGadgetsSleepState(new List<GUIBase> { bpc }, true);
									bpc.OnDestroyed.DoOnce(OnDialogClosed);

									// Requests the Steam ticket only when Steam is initialised and
									// none has arrived. The ticket wait states depend on bqf being
									// filled in later.
									if (SteamInterface.IsInitialised && String.IsNullOrEmpty(bqf))
									{
										// Schedule the callback for the ticket to arrive via the connect to Steam
										this.J();
									}

									// The dialog is opened and wired before this transition, so a
									// null window leaves the machine in BeginDialog.
									bqu.GotoSuccess();
								}
							}
						}
						break;
					}
				case eLoginState.EndDialog:
					{
						if (this.b() == true)
						{
							brf = false;

							// The stored response in brd is applied only when the cookie check
							// succeeded. On failure the dialog shows the reason held in bre.
							if (bqq && brd != null)
							{
								A(brd);
							}

							if (bqq)
							{
								IDE.UserManager.g();
							}
							else
							{
								ConfirmDialog.ShowDialog(Strings.Table.msg_title_failed(), null, Strings.Table.marketing_failmsg_login(), Strings.Table.marketing_login(), null, true, -1,
									new String[] { bre }, false, null);
							}
							IDE.UserManager.bqu.State = eLoginState.Success;
						}
						else
						{
							// With bqg set, the tertiary path leads on to waiting for the Steam
							// ticket, and the credentials are kept in bqd and bqe for
							// SteamSessionTicketWait.
							if (bqg)
							{
								bqu.GotoTertiary();
							}
							else
							{
								bqu.GotoSuccess();
							}

							// Extract the email and password from the dialog controls
							if (bpc?.Gadgets != null)
							{
								TextBox login_email = bpc.FindGadget(Strings.Table.usermanager_ide_email_textbox(), true) as TextBox;
								TextBox login_pass = bpc.FindGadget(Strings.Table.usermanager_ide_password_textbox(), true) as TextBox;
								CheckBox gadget_checkbox = bpc.FindGadget(Strings.Table.usermanager_splash_screen_settings_devicelimit(), true) as CheckBox;

								// The email is remembered only when the checkbox is ticked.
								// Otherwise an empty string is saved, and the guest flag is stored
								// as the true or false preference text.
								bov[Strings.Table.usermanager_email()] = gadget_checkbox.Checked ? login_email.Text : string.Empty;
								bov[Strings.Table.usermanager_ide_guest_login()] = (gadget_checkbox.Checked ? Strings.Table.pref_true() : Strings.Table.pref_false());

								// and save it
								this.g();

								// Setting bpn makes CheckLocalLicense fail, so a login made
								// through the dialog does not take the existing local license file
								// as enough.
								bpn = true;

								if (bqg)
								{
									bqd = login_email.Text;
									bqe = login_pass.Text;
								}
								else
								{
									this.B(login_email.Text, login_pass.Text);
								}
							}

							// Close the Window
							bpc?.Close(eWindowCloseReason.Confirm);
						}
						break;
					}
				case eLoginState.SteamSessionTicketWait:
					{
						// If we have the ticket we can proceed
						if (bqf != null)
						{
							bqu.GotoSuccess();
							// Uses the credentials stashed by EndDialog once the ticket has
							// arrived.
							this.B(bqd, bqe);
						}
						break;
					}
				case eLoginState.TwoStepAuthentication:
					{
						// Has no transition of its own here; p() is called again on each call
						// while the state stays TwoStepAuthentication.
						this.p();
						break;
					}
				case eLoginState.TwoStepAuthenticationEnd:
					{
						bqu.GotoSuccess();
						// The success transition is requested before i(bpt) runs.
						i(bpt);

						break;
					}
				case eLoginState.SuccessCached:
				case eLoginState.Success:
				case eLoginState.SSOSuccess:
					{
						// Create a User Object based on the retrieved name and ID
						if (!bqq)
						{
							// Takes the value of the first key present in bov, in order, and falls
							// back to the default email when none of the three is present.
							string userEmail = bov.ContainsKey(Strings.Table.usermanager_ide_email_textbox()) ? bov[Strings.Table.usermanager_ide_email_textbox()] : bov.ContainsKey(Strings.Table.usermanager_ide_action_ok()) ? bov[Strings.Table.usermanager_ide_action_ok()] : bov.ContainsKey(Strings.Table.usermanager_earlyversion_hashdata()) ? bov[Strings.Table.usermanager_earlyversion_hashdata()] : Strings.Table.default_email();
							this.A(new SolbeTec.User.User(a(Strings.Table.usermanager_ide_action_ok(), a(Strings.Table.usermanager_earlyversion_hashdata(), Strings.Table.default_email())), userEmail, a(Strings.Table.usermanager_jwt_formatted_data(), a(Strings.Table.usermanager_old_hash_data(), Strings.Table.default_token())), a(bow, string.Empty), bpb, a(Strings.Table.usermanager_jwt_hasheddata(), string.Empty), a(Strings.Table.usermanager_trkn(), string.Empty), a(Strings.Table.usermanager_jwt_sessionid(), string.Empty),
								a(Strings.Table.usermanager_session_cookie_header(), string.Empty), a(Strings.Table.usermanager_cookie_footer1(), string.Empty), a(Strings.Table.usermanager_cookie_footer2(), string.Empty)));
						}

						// bnf is thrown for a new local user before the logged-in handling below.
						if (this.A().IsNewLocalUser)
						{
							bnf.Throw();
						}

						if (this.A().IsLoggedIn)
						{
							if (SplashScreen.SplashScreenDialog == null)
							{
								// Display a succeeded message window
								if (bqp == null)
								{
									bqp = MessageDialog.ShowSuccess(Strings.Table.msg_title_success(), Strings.Table.marketing_success_login(), null, true, null, -1);
									bqp.OnDestroyed.DoOnce(DialogClosed0);
								}
								else
								{
									IDE.WindowManager.BringWindowToFront(bqp, false);
								}
							}

							// The anonymous analytics ID is linked to the user's ID once and then
							// cleared, so the link is not repeated on later successes.
							if (!String.IsNullOrEmpty(IDE.Analytics.AnonID))
							{
								IDE.Analytics.Identity(IDE.Analytics.AnonID, this.A().ID);
								IDE.Analytics.AnonID = String.Empty;
							}

							IDE.Analytics.DistinctID = this.A().ID;
						}
						else
						{
							IDE.Analytics.AnonID = this.a(Strings.Table.usermanager_anon_id(), Guid.NewGuid().ToString(Strings.Table.usermanager_guid_format()));
							IDE.Analytics.DistinctID = IDE.Analytics.AnonID;
						}

						this.bov[Strings.Table.usermanager_anon_id()] = IDE.Analytics.AnonID;

						this.g();

						this.a(this.A());

						RecentProjects.Load();

						// When b() is true, the state jumps straight to ValidateLicense instead of
						// taking the normal success transition.
						if (this.b())
						{
							bqu.State = eLoginState.ValidateLicense;
						}
						else
						{
							bqu.GotoSuccess();
						}

						break;
					}
				case eLoginState.CheckLocalLicense:
				case eLoginState.SSOCheckLocalLicense:
					{
						if (this.A() != null)
						{
							IFileRequest pPathEntry = FileSystem.FileExists(this.A().LicenseFile, null, null);

							// Passes only when no dialog login set bpn and the license file
							// exists. Any other file result, or a null request, fails.
							if (!bpn && pPathEntry != null && pPathEntry.wait() == FileError.NoError)
							{
								bqu.GotoSuccess();
							}
							else
							{
								bqu.GotoFail();
							}
						}
						else
						{
							bqu.GotoFail();
						}

						break;
					}
				case eLoginState.CheckLicense:
				case eLoginState.SSOCheckLicense:
					{
						if (this.bov.ContainsKey(Strings.Table.usermanager_license_timestamp()))
						{
							// The timestamp is parsed with the invariant culture as UTC. A value
							// that does not match the format goes to the fail branch below.
							if (DateTime.TryParseExact(this.bov[Strings.Table.usermanager_license_timestamp()], Strings.Table.usermanager_timestamp_format(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime cachedTimestamp))
							{
								DateTime licenseWriteTime = File.GetLastWriteTimeUtc(MacroExpansion.Expand(this.A().LicenseFile));

								// Fails when the cached timestamp is later than the license file's
								// last write time. For example, a cached 10:00 UTC against a file
								// written at 09:00 UTC gives Compare > 0. A missing file reports
								// the earliest Windows file time, so any cached stamp is later
								// than it.
								if (DateTime.Compare(cachedTimestamp.ToUniversalTime(), licenseWriteTime) > 0)
								{
									Log.WriteLine(eLog.Critical, Strings.Table.usermanager_marketing_failmsg_timestamp());

									// set fail
									bqu.GotoFail();
								}
								else
								{
									// The age limit applies only when online with the accounts
									// server reachable. Offline, a file of any age passes.
									if (HttpUtil.CheckForInternetConnection() && HttpUtil.IsAccountsServerAvailable)
									{
										// TimeSpan of one week
										TimeSpan oneWeek = new TimeSpan(7, 0, 0, 0);

										// With a file written 8 days ago, the difference exceeds 7
										// days and the check fails; at 6 days it passes.
										if (DateTime.UtcNow.Subtract(licenseWriteTime) > oneWeek)
										{
											Log.WriteLine(eLog.Critical, Strings.Table.usermanager_marketing_failmsg_utc());

											// set fail
											bqu.GotoFail();
										}
										else
										{
											// pass
											bqu.GotoSuccess();
										}
									}
									else
									{
										// pass
										bqu.GotoSuccess();
									}
								}
							}
							else
							{
								// set fail
								Log.WriteLine(eLog.Critical, Strings.Table.usermanager_marketing_failmsg_timestamp_loaderror());
								bqu.GotoFail();
							}
						}
						else
						{
							// No stored timestamp means there is nothing to compare, so the check
							// passes.
							bqu.GotoSuccess();
						}
						break;
					}
				case eLoginState.ValidateLicense:
				case eLoginState.SSOValidateLicense:
					{
						// Counts validation attempts since CheckLoginCached reset brh to 0. It
						// decides below between one retry and a final failure.
						brh++;

						// Valid needs a user, a stored JWT token key, and a true result from the
						// user's ValidateLicense, which is given the logged-in value, the token
						// and the license user, each with fallback text.
						bool valid = (this.A() != null) && bov.ContainsKey(Strings.Table.usermanager_jwt_token()) && this.A().ValidateLicense(this.A().LicenseFile, bpm, a(Strings.Table.usermanager_logged_in(), Strings.Table.usermanager_marketing_failmsg_notloggedin()), a(Strings.Table.usermanager_jwt_token(), this.A(f())), a(Strings.Table.usermanager_license_user(), Strings.Table.usermanager_marketing_failmsg_notlicenced()));

						// Only when the entry assembly's major version is 7 does validity also
						// require a non-empty welcome text entry in bov. Without it the result
						// becomes invalid and the license's B and b are called.
						if (valid && Assembly.GetEntryAssembly().GetName().Version.Major == 7)
						{
							if (!bov.ContainsKey(Strings.Table.usermanager_runtime_welcometext()) || string.IsNullOrEmpty(bov[Strings.Table.usermanager_runtime_welcometext()]))
							{
								valid = false;

								A().License.B(Strings.Table.usermanager_license_hash_value());
								A().License.b(Strings.Table.usermanager_license_session_value());
							}
						}

						// Platforms are recalculated and listeners are told about the license
						// change whether or not validation passed.
						TargetManager.CalcUserAllowedPlatforms();
						if (IDE.OnLicenseChanged.HasListeners)
						{
							IDE.OnLicenseChanged.Throw();
						}

						if (valid)
						{
							if (eventAlterMenuBarIcon.HasListeners)
							{
								eventAlterMenuBarIcon.Throw();
							}
							bqu.GotoSuccess();
						}
						else if (brh > 1)
						{
							K();
							bqu.GotoFail();
						}
						else
						{
							bqu.GotoTertiary();
						}

						// The message is shown only while bpo is set. bpo is then cleared, so it
						// appears once. bpp suppresses the success message, and a non-empty bpq
						// selects the expiry warning, with bpq as its argument.
						if (bpo)
						{
							if (valid && !bpp)
							{
								// Confirm to the user that they are logged in
								MessageDialog.ShowSuccess(Strings.Table.msg_login_licenseupdatedtitle(), Strings.Table.msg_login_licenseupdateddetail(), null, true, null, -1);
							}
							else if (!string.IsNullOrEmpty(bpq))
							{
								MessageDialog.ShowWarning(Strings.Table.msg_login_licenseupdatedtitle(), Strings.Table.msg_login_licenseupdatedpassexpiredfull(), new String[1] { bpq }, true, null, -1);
							}
							else
							{
								MessageDialog.ShowWarning(Strings.Table.msg_login_licenseupdatedtitle(), Strings.Table.msg_login_licenseupdatedfull(), null, true, null, -1);
							}
						}
						bpo = false;

						break;
					}
				case eLoginState.DownloadLicense:
				case eLoginState.UpdateLicence:
					{
						// Only a logged-in user goes on to the download or refresh paths.
						// Otherwise two success transitions are requested.
						if (this.A() != null && this.A().IsLoggedIn == true)
						{
							if (b() && bqq)
							{
								E();

								bqu.GotoFail();
								bqu.GotoFail();
							}
							else if (!bpo && IDE.IsFeatureEnabled(Strings.Table.usermanager_sso_featureflag(), false) && X())
							{
								bqu.GotoFail();
								bqu.GotoFail();
							}
							else
							{
								n();
							}
						}
						else
						{
							bqu.GotoSuccess();
							bqu.GotoSuccess();
						}

						break;
					}
				case eLoginState.ErrorLicense:
				case eLoginState.SSOErrorLicense:
					{
						// Passes the stored title and message values, with the message arguments
						// in bpi, which SSOGetURL fills on an exception.
						this.A(bpg, bpi, bph, bpj, null, false);

						// Remove the license file
						if (!string.IsNullOrEmpty(this.A().LicenseFile))
						{
							string key = MacroExpansion.Expand(this.A().LicenseFile);
							if (File.Exists(key))
							{
								File.Delete(key);
							}
						}

						// And reset login state
						K();
						break;
					}
				case eLoginState.BackgroundFailed:
				case eLoginState.Failed:
					{
						// An extra fail transition is requested once when bqh is set. bqh is then
						// cleared, so later calls skip it.
						if (bqh)
						{
							bqu.GotoFail();
						}

						this.A(bpg, bpi, bph, bpj, null, false);

						// Clear login state
						K();

						bqh = false;

						break;
					}
				case eLoginState.FailedMaxDevicesFinished:
					{
						bqu.GotoSuccess();
						break;
					}
				case eLoginState.None:
					{
						// Only sets the splash texts and requests no transition.
						this.A(Strings.Table.marketing_splash_uninitialised(), null, Strings.Table.marketing_splash_initialising(), null, null, false);
						break;
					}
				case eLoginState.CheckCustomFeeds:
					{
						// User preferences are initialised from the user directory with the
						// current user's encryption salt before the feed settings are read.
						SolbeTec.Core.Utils.Preferences.PreferencesManager.InitialiseUser("${user_directory}", IDE.CurrentUser.EncryptionSalt);
						// Both the runtime URL and the welcome text keys must be present. If
						// either is missing, the whole feed step is skipped.
						if (!bov.ContainsKey(Strings.Table.usermanager_runtime_url()) || !bov.ContainsKey(Strings.Table.usermanager_runtime_welcometext()))
						{
							bqu.GotoSuccess();
						}
						else
						{
							// A non-empty URL is stored under the custom feed name only when no
							// feed already has that exact URL. It replaces any entry under that
							// name, and the feed data is saved.
							if (!String.IsNullOrEmpty(bov[Strings.Table.usermanager_runtime_url()]) && !RuntimeFeedManager.RuntimeFeedURLs.ContainsValue(bov[Strings.Table.usermanager_runtime_url()]))
							{
								RuntimeFeedManager.RuntimeFeedURLs[Strings.Table.usermanager_custom_feed_name()] = bov[Strings.Table.usermanager_runtime_url()];
								RuntimeFeedManager.SaveFeedData();
							}

							if (String.IsNullOrEmpty(bov[Strings.Table.usermanager_runtime_welcometext()]))
							{
								// If there is no message but there was one before, remove it
								if (!String.IsNullOrEmpty(bqn))
								{
									y();
								}
								bqu.GotoSuccess();
							}
							else
							{
								if (bov[Strings.Table.usermanager_runtime_welcometext()] != bqn)
								{
									// Null values are replaced with empty text so the '?' searches
									// below cannot throw.
									String strWelcomeOrig = bov[Strings.Table.usermanager_runtime_welcometext()] ?? Strings.Table.ide_empty();
									String strWelcomeCurr = bqn ?? Strings.Table.ide_empty();

									// Compare excluding the page parameter
									int pos0 = strWelcomeOrig.LastIndexOf('?');
									// The part after the last '?' is dropped only when the text
									// before it ends with the welcome page parameter and the '?'
									// is not the first character. For example, with P as that
									// parameter, "urlP?3" and "urlP?5" both become "urlP" and
									// count as the same message.
									if (pos0 > 0)
									{
										String strCheck = strWelcomeOrig.Substring(0, pos0);
										if (strCheck.EndsWith(Strings.Table.welcome_page_parameter()))
										{
											strWelcomeOrig = strCheck;
										}
									}

									int pos1 = strWelcomeCurr.LastIndexOf('?');
									if (pos1 > 0)
									{
										String strCheck = strWelcomeCurr.Substring(0, pos1);
										if (strCheck.EndsWith(Strings.Table.welcome_page_parameter()))
										{
											strWelcomeCurr = strCheck;
										}
									}

									// When only the page part differs, the new text is stored in
									// bqn and Z() runs without asking the user.
									if (strWelcomeCurr == strWelcomeOrig)
									{
										bqn = bov[Strings.Table.usermanager_runtime_welcometext()];
										this.Z();

										bqu.GotoSuccess();
									}
									else
									{
										ConfirmDialog.ShowDialog(Strings.Table.msg_runtime_updated(), onWelcomeMessageDismissed, Strings.Table.marketing_welcomehtml_check(), Strings.Table.marketing_welcomehtml_check_detail(), null, true, -1, null, false, null);

										// Advance to a holding state until dismissed
										bqu.GotoFail();
									}
								}
								else
								{
									bqu.GotoSuccess();
								}
							}
						}
						break;
					}
				case eLoginState.UserValidated:
					{
						// Stores the value from A(f()) under the last cookies key and saves bov.
						bov[Strings.Table.usermanager_last_cookies()] = this.A(f());
						this.g();

						bqu.GotoSuccess();

						break;
					}
				case eLoginState.CheckForUpdate:
					{
						// Under Steam the update check is skipped by taking the fail transition.
						if (SteamInterface.IsInitialised)
						{
							Log.WriteLine(eLog.Developer, Strings.Table.marketing_autoupdate_steam());
							bqu.GotoFail();
						}
						else
						{
							bqu.GotoSuccess();

							// The success transition is requested before O() runs.
							O();
						}

						break;
					}
				case eLoginState.UpdateAvailableDialog:
					{
						// No transition happens in this case, so each call while in this state
						// assigns bpc from A(bps) again.
						bpc = A(bps);
						break;
					}
				case eLoginState.UpdateAvailableDialogEnd:
					{
						bpc?.Close(eWindowCloseReason.Confirm);
						bqu.GotoSuccess();
						break;
					}
				case eLoginState.UpdateDownloadEnd:
					{
						bqu.GotoSuccess();
						break;
					}
				case eLoginState.RuntimeRSSDownload:
					{
						// Get Runtimes from rss, and other feeds
						bpx = 0;

						if (HttpUtil.CheckForInternetConnection() == false)
						{
							Log.WriteLine(eLog.Critical, Strings.Table.marketing_failmsg_requestfailedlocal());
							bqu.GotoFail();
						}
						else
						{
							bqm = 0;

							string runtimeFeedUrl = MacroExpansion.Expand(Strings.Table.usermanager_runtime_feed_url());
							List<RuntimeEntry> ide_currententry = new List<RuntimeEntry>();
							A(runtimeFeedUrl, ide_currententry);

							// Add the custom URLs
							foreach (String feedurl in RuntimeFeedManager.GetRuntimeURLS())
							{
								ide_currententry = new List<RuntimeEntry>();
								if (feedurl != runtimeFeedUrl)
								{
									A(feedurl, ide_currententry);
								}
							}

							bqu.GotoSuccess();
						}

						break;
					}
				case eLoginState.RuntimeRSSDownloading:
					{
						// The lock serialises this append with any other code that locks the same
						// runtime list. Entries are added only once bpx is back at 0; until then
						// the state stays.
						lock (IDE.Runtimes)
						{
							if (bpx == 0)
							{
								// Add available runtimes from the RSS feeds to the runtime list
								foreach (KeyValuePair<String, List<RuntimeEntry>> runtimeFeed in RuntimeFeedManager.RuntimeFeeds)
								{
									IDE.Runtimes.AddRange(runtimeFeed.Value);
								}
								bqu.GotoSuccess();
							}
						}
						break;
					}
				case eLoginState.RuntimeRSSWaitMessages:
					{
						// Waits until bqm is back at 0.
						if (bqm == 0)
						{
							bqu.GotoSuccess();
						}
						break;
					}
				case eLoginState.RuntimeRSSDownloaded:
					{
						// Once boy has been set by the update prompt below, this case does nothing
						// on later calls.
						if (!boy)
						{
							if (IDE.Runtimes != null)
							{
								RuntimeEntry targruntime = null;

								string[] runtimeReqBranch = RuntimeEntry.RequestedRuntime?.Split(new char[] { '.' });

								int runtimeInstalled = 0;

								RuntimeEntry selectedRuntime = null;
								// Each entry is checked, so when several match the last one wins,
								// both for the exact match and for targruntime. runtimeInstalled
								// counts every installed entry.
								foreach (RuntimeEntry entry in IDE.Runtimes)
								{
									// if the exact runtime was requested
									if (entry.Version.ToString() == RuntimeEntry.RequestedRuntime)
									{
										selectedRuntime = entry;
									}

									if (entry.Installed)
									{
										// A requested version with fewer than four parts throws on
										// the index. The empty catch then skips only the branch
										// match, and the entry is still counted as installed.
										try
										{
											if (runtimeReqBranch != null)
											{
												int build_version = 0;
												Int32.TryParse(runtimeReqBranch[3], out build_version);

												if (entry.Version.Major.ToString() == runtimeReqBranch[0])
												{
													if (entry.Version.Minor.ToString() == runtimeReqBranch[1])
													{
														if (entry.Version.Build.ToString() == runtimeReqBranch[2])
														{
															if (entry.Version.Revision > build_version)
															{
																targruntime = entry;
															}
														}
													}
												}
											}
										}
										catch (Exception)
										{
										}
										runtimeInstalled++;
									}
								}

								// Without an exact match, the choice depends on whether any
								// runtime is installed, on the active runtime and on the listed
								// entries.
								if (selectedRuntime == null)
								{
									if (runtimeInstalled > 0)
									{
										if (RuntimeEntry.Active == null)
										{
											RuntimeEntry.Active = FindLatestRuntime(IDE.Runtimes, true);
										}
										else
										{
											if (RuntimeEntry.Active.Version.ToString() != RuntimeEntry.RequestedRuntime)
											{
												RuntimeEntry foundrt = null;
												foreach (RuntimeEntry entry in IDE.Runtimes)
												{
													if (entry.Version.ToString() == RuntimeEntry.RequestedRuntime)
													{
														foundrt = entry;
														break;
													}
												}

												if (foundrt != null)
												{
													if (foundrt.Installed == false)
													{
														selectedRuntime = foundrt;
													}
												}
												else
												{
													Log.WriteLine(eLog.Critical, Strings.Table.ide_runtime_preferred_not_found(), RuntimeEntry.RequestedRuntime);
												}

											}
										}
										// Still nothing chosen: the active runtime is kept if it
										// is installed, otherwise the latest entry is taken.
										if (selectedRuntime == null)
										{
											if (RuntimeEntry.Active != null && RuntimeEntry.Active.Installed)
											{
												selectedRuntime = RuntimeEntry.Active;
											}
											else
											{
												selectedRuntime = FindLatestRuntime(IDE.Runtimes, false);
											}
										}
									}
									else
									{
										// Nothing is installed, so the latest listed runtime is
										// chosen to be downloaded.
										if (IDE.Runtimes.Count > 0)
										{
											selectedRuntime = FindLatestRuntime(IDE.Runtimes, false);
										}
										else
										{
											// Get runtimes from json file
											List<RuntimeEntry> block = RuntimeEntry.LoadRuntimeJSON();
											IDE.Runtimes.AddRange(block);

											selectedRuntime = RuntimeEntry.Active;
											if (selectedRuntime == null || !selectedRuntime.Installed)
											{
												// Search for one that is installed
												foreach (RuntimeEntry entry in IDE.Runtimes)
												{
													if (entry.Installed)
													{
														selectedRuntime = entry;
														RuntimeEntry.Active = entry;
														break;
													}
												}

												// No runtimes installed locally
												if (selectedRuntime == null || !selectedRuntime.Installed)
												{
													string exception_block = Strings.Table.usermanager_ide_runtime_found_cancel();
													Log.WriteLine(eLog.Critical, exception_block);
													SplashScreen.SplashScreenDialog.AddText(exception_block);

													ConfirmDialog confirmResetDialog = ConfirmDialog.ShowDialog(Strings.Table.msg_runtime_found_title(), onCancelRuntimeQuit, null, null, null, true, -1, null, true, null);
													confirmResetDialog.StyleName = Strings.Table.usermanager_ide_runtime_no();

													// The break leaves the switch case at once, so the
													// selection steps below do not run without a
													// runtime.
													bqu.GotoTertiary();
													break;
												}
											}
										}
									}
								}

								// A chosen runtime that is not installed is replaced by the
								// installed newer revision found above, when there is one.
								if (!selectedRuntime.Installed)
								{
									if (targruntime != null)
									{
										selectedRuntime = targruntime;
									}
								}

								// The download target and folder are kept in bpw and bpv for the
								// disk space check and download states. The folder name is the
								// path prefix followed by the version.
								if (!selectedRuntime.Installed)
								{
									// Prepare for download
									bpw = selectedRuntime;
									bpv = RalvoVel.Combine(MacroExpansion.Expand(Strings.Table.usermanager_ide_runtime_path()), Strings.Table.usermanager_ide_runtime_path2() + selectedRuntime.Version.ToString());

									if (RuntimeNotInstalled != null)
									{
										RuntimeNotInstalled(true);
									}

									bqu.GotoSuccess();
								}
								else
								{
									if (RuntimeNotInstalled != null)
									{
										RuntimeNotInstalled(false);
									}

									// Switches only when the chosen installed runtime differs from
									// the active one and was published later.
									if (selectedRuntime != null && RuntimeEntry.Active != null && selectedRuntime != RuntimeEntry.Active && RuntimeEntry.Active.PublicationDate < selectedRuntime.PublicationDate)
									{
										// if major version is newer, then just upgrade
										if (selectedRuntime.Version.Major > RuntimeEntry.Active.Version.Major)
										{
											RuntimeEntry.Activate(selectedRuntime);
											bqu.GotoFail();
										}
										else
										{
											RuntimeActivationState runtimeUpdatePrompt = new RuntimeActivationState();
											runtimeUpdatePrompt.owner = this;
											runtimeUpdatePrompt.runtime = selectedRuntime;
											ConfirmDialog.ShowDialog(Strings.Table.msg_runtime_update(), runtimeUpdatePrompt.OnResult, Strings.Table.marketing_update(), Strings.Table.marketing_update_msg(), null, true, -1, new String[] { selectedRuntime.Version.ToString() }, true, null);
											// The prompt does not move the state. boy stops the
											// prompt being shown again on later calls.
											boy = true;
										}
									}
									else
									{
										bqu.GotoFail();
									}
								}
							}
							else
							{
								Log.WriteLine(eLog.Critical, Strings.Table.ide_runtime_list_not_found());
								bqu.GotoFail();
							}
						}
						break;
					}
				case eLoginState.RuntimeDownloadCheckSpace:
					{
						// Check free space present for runtime download
						if (IDE.ShowFreeDriveSpaceWarning(bpv, bpw.Version.ToString(), false, RetryFreeDiskSpaceCheck) != null)
						{
							bqu.GotoFail();
						}

						break;
					}
				case eLoginState.RuntimeDownloading:
					{
						// bpu holds the install task. Without one, the state fails at once.
						if (bpu == null)
						{
							bqu.GotoFail();
							break;
						}

						// While the task runs, nothing changes, so each call checks again.
						if (bpu.IsCompleted)
						{
							if (bpu.Exception != null)
							{
								Log.WriteLine(eLog.Critical, Strings.Table.ide_exception_updateasyncthrew(), bpu.Exception.ToString());
								// Task.Exception is an AggregateException, and it is rethrown out
								// of E to the caller.
								throw bpu.Exception;
							}
							else
							{
								if (bpu.Result == RuntimeEntry.RuntimeInstallStatus.Success)
								{
									bqu.GotoSuccess();
								}
								else
								{
									bqu.GotoFail();
								}
							}
						}
						break;
					}
				case eLoginState.RuntimeDownloaded:
					{
						RuntimeEntry.Activate(bpw);
						bqu.GotoSuccess();
						break;
					}
				case eLoginState.RuntimeDownloadFail:
					{
						// The last runtime exception text, when present, is passed as the argument
						// of the failure message.
						String licverification = RuntimeModule.LastException;
						if (!string.IsNullOrEmpty(licverification))
						{
							this.A(Strings.Table.msg_runtime_failed_title(), null, Strings.Table.marketing_failmsg_toggle_runtime(), new[] { licverification }, Strings.Table.msg_license_failed(), A().License.blv(new string[] { Strings.Table.payload_marketing_section() }));
						}
						else
						{
							this.A(Strings.Table.msg_runtime_failed_title(), null, null, null, Strings.Table.msg_license_failed(), A().License.blv(new string[] { Strings.Table.payload_marketing_section() }));
						}
						break;
					}
				case eLoginState.RuntimeRestartDownload:
					{
						// Prepares the same bpw and bpv download targets as the runtime selection,
						// using the latest listed runtime.
						RuntimeEntry latestRuntime = FindLatestRuntime(IDE.Runtimes, false);
						if (latestRuntime != null)
						{
							// Prepare for download
							bpw = latestRuntime;
							bpv = RalvoVel.Combine(MacroExpansion.Expand(Strings.Table.usermanager_ide_runtime_path()), Strings.Table.usermanager_ide_runtime_path2() + latestRuntime.Version.ToString());

							bqu.GotoSuccess();
						}
						else
						{
							bqu.GotoFail();
						}

						break;
					}
				case eLoginState.SSOLoginCached:
					{
						// Result 0, 1 and 2 map to success, fail and tertiary. Any other value
						// leaves the state as it is, so the check runs again on the next call.
						int logincheckresult = SSOCheckLoginCached();
						if (logincheckresult == 0)
						{
							bqu.GotoSuccess();
						}
						else if (logincheckresult == 1)
						{
							bqu.GotoFail();
						}
						else if (logincheckresult == 2)
						{
							bqu.GotoTertiary();
						}

						break;
					}
				case eLoginState.SSOTryRefresh:
					{
						int logincheckresult = SSOTryRefresh();
						if (logincheckresult == 0)
						{
							bqu.GotoSuccess();
						}
						else if (logincheckresult == 1)
						{
							bqu.GotoFail();
						}
						else if (logincheckresult == 2)
						{
							// Clearing this flag stops CheckLoginCached from taking the SSO branch
							// on a later run.
							bov[box] = (false).ToString();
							bqu.GotoTertiary();
						}
						else if (logincheckresult == 3)
						{
							bqu.GotoQuad();
						}

						break;
					}
				case eLoginState.SSOGetURL:
					{
						// SSO needs the network, so without a connection SSOFailover runs.
						if (HttpUtil.CheckForInternetConnection() == false)
						{
							// Network required for SSO, failover to old login
							SSOFailover();
						}
						else
						{
							bool urlReady = false;
							try
							{
								// Result blocks until the task ends. Its exceptions arrive wrapped
								// in an AggregateException and are caught below.
								urlReady = SSOGetURL().Result;
							}
							catch (Exception e)
							{
								Log.WriteLine(eLog.Critical, Strings.Table.ide_sso_localhost_failed(), e.ToString());
								// The message goes into bpi, which the failure states pass on as
								// message arguments.
								bpi = new String[1] { e.Message };
								SSOFailover();
								break;
							}

							if (urlReady == true)
							{
								bqu.GotoSuccess();
								// If the URL is ready at 12:00:00, the first poll is due after
								// 12:00:05 and waiting gives up after 12:01:00.
								bri = DateTime.Now;
								brj = bri + new TimeSpan(0, 0, 5);
								brk = bri + new TimeSpan(0, 1, 0);
							}
							else
							{
								bqu.GotoFail();
							}
						}
						break;
					}
				case eLoginState.SSOWaitBrowser:
					{
						// Past the one-minute limit, L() runs instead of polling. Before the
						// five-second mark, a call does nothing.
						if (DateTime.Now > brk)
						{
							L();
						}
						else if (DateTime.Now > brj)
						{
							int browserResult = SSOGetResult().Result;

							if (browserResult == 0)
							{
								// Try again
								brj = DateTime.Now + new TimeSpan(0, 0, 1);
							}
							else if (browserResult == 1)
							{
								DesktopManager.BringToFront(WindowManager.CurrentDesktopID);
								bqu.GotoSuccess();
							}
							else if (browserResult == 2)
							{
								// A result of 2 also closes the dialog window held in bpc.
								DesktopManager.BringToFront(WindowManager.CurrentDesktopID);
								bqu.GotoFail();

								bpc?.Close(eWindowCloseReason.Confirm);
							}
							else if (browserResult == 3)
							{
								DesktopManager.BringToFront(WindowManager.CurrentDesktopID);
								bqu.GotoTertiary();
							}
						}
						break;
					}
				case eLoginState.SSOCheckSubscription:
					{
						// The four result codes map to success, fail, tertiary and quad. Any other
						// value leaves the state for another try.
						int subscriptionResult = SSOCheckSubscription().Result;
						if (subscriptionResult == 0)
						{
							bqu.GotoSuccess();
						}
						else if (subscriptionResult == 1)
						{
							bqu.GotoFail();
						}
						else if (subscriptionResult == 2)
						{
							bqu.GotoTertiary();
						}
						else if (subscriptionResult == 3)
						{
							bqu.GotoQuad();
						}

						break;
					}
				case eLoginState.SSOCheckOldLogin:
					{
						// Runs only when Steam is not initialised, not online, or bqg is false.
						// Otherwise the state is left as it is.
						if (!SteamInterface.IsInitialised || !SteamInterface.Online || !bqg)
						{
							int oldLoginResult = SSOCheckOldLogin().Result;
							if (oldLoginResult == 0)
							{
								bqu.GotoSuccess();
							}
							else if (oldLoginResult == 1)
							{
								bqu.GotoFail();
							}
							else if (oldLoginResult == 2)
							{
								bqu.GotoTertiary();
							}
							else if (oldLoginResult == 3)
							{
								bqu.GotoQuad();
							}
						}

						break;
					}
				case eLoginState.SSOFetchSubscriptionLicense:
				case eLoginState.SSOUpdateLicence:
					{
						// This case has no quad path; results outside 0 to 2 leave the state
						// unchanged.
						int fetchResult = SSOFetchSubscriptionLicense().Result;
						if (fetchResult == 0)
						{
							bqu.GotoSuccess();
						}
						else if (fetchResult == 1)
						{
							bqu.GotoFail();
						}
						else if (fetchResult == 2)
						{
							bqu.GotoTertiary();
						}

						break;
					}
				case eLoginState.JWTRefresh:
				case eLoginState.SSOJWTRefresh:
					{
						int refreshResult = JWTRefresh().Result;
						if (refreshResult == 0)
						{
							bqu.GotoSuccess();
						}
						else if (refreshResult == 1)
						{
							bqu.GotoFail();
						}
						else if (refreshResult == 2)
						{
							// K() runs before the tertiary transition for result 2.
							K();
							bqu.GotoTertiary();
						}
						else if (refreshResult == 3)
						{
							bqu.GotoQuad();
						}
						break;
					}
				case eLoginState.ExitIDEWait:
					{
						// A holding state that changes nothing.
						break;
					}
				case eLoginState.Complete:
					{
						break;
					}
			}

			if (ah)
			{
				Log.WriteLine(eLog.Developer, Strings.Table.usermanager_debug_result());
			}

			// True only when this step left the machine in Complete.
			return (bqu.State == eLoginState.Complete);
		}
	}
}
