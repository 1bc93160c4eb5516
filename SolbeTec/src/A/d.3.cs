/*
 * Builds the account and licence dialogs, refreshes sign-in tokens over HTTP, and checks the
 * licence. Most values live in the string dictionary bov, which file and HTTP results fill and
 * which later checks read. Each dialog builder creates a layout, wires its buttons and close event
 * to a small per-dialog state object, and adds the window with focus. It then increments bpa and
 * calls bqu.GotoSuccess, so the login state machine moves on while the dialog waits for the user.
 * Failures set bpg and bpi to a caption key and its arguments, and return numeric status codes to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Runtime;
using static SolbeTec.SplashScreen;
using SolbeTec.User;
using SolbeTec.User.Steam;

namespace A
{
	internal partial class UserAccountManager
	{
		/// <summary>
		/// Shows a message dialog and picks its layout from the caption. Two special captions share
		/// one layout and a third has its own. After those, an empty message picks one layout,
		/// alternativeLayout picks another, and anything else gets the default. When bpy is
		/// TrialExpired or LicenseExpired, the caption and message are only logged, and the expiry
		/// prompt from P is shown instead.
		/// </summary>
		private void A(string caption, string[] captionArguments, string message, string[] messageArguments, string title = null, bool alternativeLayout = false)
		{
			UserAccountManager.RuntimeTreeDialogState state = new UserAccountManager.RuntimeTreeDialogState();
			state.owner = this;
			Log.WriteLine(eLog.Critical, fd.aru.Dm(), new object[] { caption, message });
			if (this.bpy == eProcessLoginState.TrialExpired || this.bpy == eProcessLoginState.LicenseExpired)
			{
				this.P();
				return;
			}
			List<IGadget> layout;
			// Records which of the two special captions matched. The flags are kept on the state
			// object whose handlers are wired below.
			state.firstChanged = caption == fd.aru.DN();
			state.secondChanged = caption == fd.aru.Dn();
			if (state.firstChanged || state.secondChanged)
			{
				layout = LayoutManager.CreateLayout(fd.aru.DO());
			}
			else if (caption == fd.aru.cu())
			{
				layout = LayoutManager.CreateLayout(fd.aru.Do());
			}
			else if (string.IsNullOrEmpty(message))
			{
				layout = LayoutManager.CreateLayout(fd.aru.DP());
			}
			else if (alternativeLayout)
			{
				layout = LayoutManager.CreateLayout(fd.aru.Dp());
			}
			else
			{
				layout = LayoutManager.CreateLayout(fd.aru.DQ());
			}
			state.dialog = (layout[0] as Window);
			// bpa goes up once per dialog shown here; aB decrements it.
			this.bpa++;
			Label captionLabel = state.dialog.FindGadget<Label>(fd.aru.Dq(), true);
			Label messageLabel = state.dialog.FindGadget<Label>(fd.aru.DR(), true);
			Button primaryButton = state.dialog.FindGadget<Button>(fd.aru.Dr(), true);
			Button secondaryButton = state.dialog.FindGadget<Button>(fd.aru.DS(), true);
			state.tree = state.dialog.FindGadget<TreeView>(fd.aru.Ds(), true);
			TreeViewNode panelNode = state.dialog.FindGadget<TreeViewNode>(fd.aru.DT(), true);
			TreeViewNode toggleNode = state.dialog.FindGadget<TreeViewNode>(fd.aru.Dt(), true);
			// Expand and collapse handlers are wired only when the tree and both nodes exist. The
			// panel then resizes by height with its content.
			if (panelNode != null && state.tree != null && toggleNode != null)
			{
				panelNode.NodePanel.ResizeMode = eStackPanelResizeMode.ResizeHeight;
				panelNode.NodePanel.StackFlags |= eStackFlags.FullSizeInternalPanel;
				toggleNode.OnExpand.DoEveryTime(new TreeViewNodeChanged(state.OnNodeExpanded));
				toggleNode.OnCollapse.DoEveryTime(new TreeViewNodeChanged(state.OnNodeCollapsed));
			}
			// Every gadget lookup may return null. A missing label or button is skipped, and the
			// dialog still shows.
			if (captionLabel != null)
			{
				captionLabel.LocalisationCaption = caption;
				captionLabel.LocalisationArguments = captionArguments;
			}
			if (messageLabel != null)
			{
				messageLabel.LocalisationCaption = message;
				messageLabel.LocalisationArguments = messageArguments;
			}
			// The layout's own title stays unless a non-empty title is given.
			if (!string.IsNullOrEmpty(title))
			{
				state.dialog.LocaliseTitle = title;
			}
			if (primaryButton != null)
			{
				primaryButton.OnButtonClick.DoEveryTime(new ButtonClick(state.OnConfirm));
			}
			if (secondaryButton != null)
			{
				secondaryButton.OnButtonClick.DoEveryTime(new ButtonClick(state.OnCancel));
			}
			state.dialog.OnCloseComplete.DoEveryTime(new Window.OnCloseDelegate(state.OnClosed));
			// The window is added and focused before GotoSuccess, so the dialog is on screen when
			// bqu advances.
			this.bpe.AddWindow(state.dialog, false, true, -1);
			this.bpe.SetFocus(state.dialog, true);
			this.bqu.GotoSuccess();
		}

		/// <summary>
		/// Expiry prompt. If the layout is missing or its first gadget is not a Window, it reports
		/// through YYDebug.MissingLayout and returns without advancing bqu. The title and label use
		/// one key pair for TrialExpired and another for every other state.
		/// </summary>
		private void P()
		{
			UserAccountManager.PromptDialogState state = new UserAccountManager.PromptDialogState();
			state.owner = this;
			List<IGadget> layout = LayoutManager.CreateLayout(fd.aru.DU());
			if (layout == null || layout.Count == 0 || !(layout[0] is Window))
			{
				YYDebug.MissingLayout(fd.aru.DU(), fd.aru.Du(), fd.aru.cl(), 5131);
				return;
			}
			state.dialog = (layout[0] as Window);
			state.dialog.LocaliseTitle = ((this.bpy == eProcessLoginState.TrialExpired) ? fd.aru.Dv() : fd.aru.DV());
			this.bpa++;
			Label label = state.dialog.FindGadget<Label>(fd.aru.Dq(), true);
			Button primaryButton = state.dialog.FindGadget<Button>(fd.aru.DW(), true);
			Button secondaryButton = state.dialog.FindGadget<Button>(fd.aru.Dw(), true);
			if (label != null)
			{
				if (this.bpy == eProcessLoginState.TrialExpired)
				{
					label.LocalisationCaption = fd.aru.DX();
				}
				else
				{
					// The non-trial label uses the same key that was passed to CreateLayout above.
					label.LocalisationCaption = fd.aru.DU();
				}
			}
			if (primaryButton != null)
			{
				primaryButton.OnButtonClick.DoEveryTime(new ButtonClick(state.OnConfirm));
			}
			if (secondaryButton != null)
			{
				secondaryButton.OnButtonClick.DoEveryTime(new ButtonClick(state.OnCancel));
			}
			state.dialog.OnCloseComplete.DoEveryTime(new Window.OnCloseDelegate(state.OnClosed));
			this.bpe.AddWindow(state.dialog, false, true, -1);
			this.bpe.SetFocus(state.dialog, true);
			this.bqu.GotoSuccess();
		}

		/// <summary>
		/// Text-input dialog. Focus goes to the TextBox rather than the window, so typing lands in
		/// the input straight away.
		/// </summary>
		private void p()
		{
			UserAccountManager.TextInputDialogState state = new UserAccountManager.TextInputDialogState();
			state.owner = this;
			List<IGadget> layout = LayoutManager.CreateLayout(fd.aru.Dx());
			state.dialog = (layout[0] as Window);
			this.bpa++;
			Button confirmButton = state.dialog.FindGadget<Button>(fd.aru.DY(), true);
			Button cancelButton = state.dialog.FindGadget<Button>(fd.aru.CA(), true);
			state.input = state.dialog.FindGadget<TextBox>(fd.aru.Dy(), true);
			if (confirmButton != null)
			{
				confirmButton.OnButtonClick.DoEveryTime(new ButtonClick(state.OnConfirm));
			}
			if (cancelButton != null)
			{
				cancelButton.OnButtonClick.DoEveryTime(new ButtonClick(state.OnCancel));
			}
			state.dialog.OnCloseComplete.DoEveryTime(new Window.OnCloseDelegate(state.OnClosed));
			this.bpe.AddWindow(state.dialog, false, true, -1);
			this.bpe.SetFocus(state.input, true);
			this.bqu.GotoSuccess();
		}

		/// <summary>
		/// Token refresh. It returns 3 when offline, when the accounts server is unavailable, or
		/// when the response lacks the expected keys. It returns 0 when the response data holds the
		/// access-token key and 1 on any exception. A data entry whose token value is empty still
		/// returns 0 but stores nothing.
		/// </summary>
		internal int q()
		{
			int status = 3;
			if (!HttpUtil.CheckForInternetConnection() || !HttpUtil.IsAccountsServerAvailable)
			{
				Log.WriteLine(eLog.Critical, fd.aru.DZ(), Array.Empty<object>());
			}
			else
			{
				try
				{
					string url = MacroExpansion.Expand(fd.aru.Dz());
					// The body template receives the stored refresh token (key By). The body is
					// encoded as UTF-8 so that ContentLength counts bytes; for example, "é" is one
					// char but two bytes.
					string body = string.Format(fd.aru.dA(), this.bov[fd.aru.By()]);
					byte[] bytes = Encoding.UTF8.GetBytes(body);
					// This static on HttpUtil is set before the request is created, and it stays
					// set for later requests too.
					HttpUtil.ms_accessToken = this.bov[fd.aru.Br()];
					WebRequest webRequest = HttpUtil.CreateWebRequest(url);
					webRequest.Credentials = CredentialCache.DefaultCredentials;
					webRequest.Method = fd.aru.da();
					webRequest.ContentLength = (long)bytes.Length;
					webRequest.ContentType = fd.aru.dB();
					// The body is written and its stream disposed before GetResponse sends the
					// request.
					using (Stream requestStream = webRequest.GetRequestStream())
					{
						requestStream.Write(bytes, 0, bytes.Length);
					}
					if (HttpUtil.ms_logging)
					{
						HttpUtil.LogWebRequest(webRequest as HttpWebRequest, bytes);
					}
					string responseText = string.Empty;
					HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.GetResponse();
					using (Stream responseStream = httpWebResponse.GetResponseStream())
					{
						using (StreamReader streamReader = new StreamReader(responseStream))
						{
							responseText = streamReader.ReadToEnd();
						}
					}
					if (HttpUtil.ms_logging)
					{
						HttpUtil.LogHttpResponse(httpWebResponse, responseText);
					}
					if (!string.IsNullOrEmpty(responseText))
					{
						// Expected shape: the top-level Bz object holds the access token under db,
						// plus an optional nested bA object with the refresh token under BQ.
						Dictionary<string, object> response = JsonHelper.DeserializeObject(responseText);
						string accessToken = string.Empty;
						if (response.ContainsKey(fd.aru.Bz()))
						{
							Dictionary<string, object> data = response[fd.aru.Bz()] as Dictionary<string, object>;
							if (data != null && data.ContainsKey(fd.aru.db()))
							{
								status = 0;
								accessToken = data[fd.aru.db()].ToString();
								if (!string.IsNullOrEmpty(accessToken))
								{
									// The new access token goes under key BY. A new refresh token
									// overwrites key By, the same key the request body read, so
									// the next refresh sends the newer token.
									this.bov[fd.aru.BY()] = accessToken;
									this.A()?.SetSSOAccessToken(accessToken);
									if (data?.ContainsKey(fd.aru.bA()) == true)
									{
										Dictionary<string, object> tokens = data[fd.aru.bA()] as Dictionary<string, object>;
										if (tokens?.ContainsKey(fd.aru.BQ()) == true)
										{
											string refreshToken = tokens[fd.aru.BQ()].ToString();
											if (!string.IsNullOrEmpty(refreshToken))
											{
												this.bov[fd.aru.By()] = refreshToken;
												this.A()?.SetSSORefreshToken(refreshToken);
											}
										}
									}
									// g runs only after a non-empty access token has been stored.
									this.g();
								}
							}
						}
					}
				}
				catch (WebException ex)
				{
					// With no HTTP response attached, as on a connection failure, the logged
					// status falls back to HttpStatusCode.OK.
					HttpStatusCode httpStatusCode = (ex.Response is HttpWebResponse) ? (ex.Response as HttpWebResponse).StatusCode : HttpStatusCode.OK;
					Log.WriteLine(eLog.Critical, fd.aru.dC(), new object[] { httpStatusCode, ex.ToString() });
					// bpg and bpi receive a caption key and the exception message, and status 1
					// reports the failure.
					this.bpg = fd.aru.cb();
					this.bpi = new string[] { ex.Message };
					status = 1;
				}
				catch (Exception ex)
				{
					Log.WriteLine(eLog.Critical, fd.aru.dc(), new object[] { ex.ToString() });
					this.bpg = fd.aru.cb();
					this.bpi = new string[] { ex.Message };
					status = 1;
				}
			}
			return status;
		}

		/// <summary>
		/// Licence check with two paths. Offline, it returns 0 when the bo entry matches A(f()) and
		/// the BS token expires after now; otherwise it returns 1 with bpg set. Online, it returns
		/// 0 when the licence file was written after the issued time in Cd; it is demoted to 2 if
		/// the Br token is missing or expired. The online path never returns 1.
		/// </summary>
		private int R()
		{
			int status = 2;
			if (!HttpUtil.CheckForInternetConnection() || !HttpUtil.IsAccountsServerAvailable)
			{
				bool licenceValid = false;
				if (this.bov.ContainsKey(fd.aru.bo()))
				{
					// The stored bo value must equal what A derives from f(); a mismatch sets bph
					// and fails the check.
					if (this.A(this.f()) == this.bov[fd.aru.bo()])
					{
						string token;
						this.bov.TryGetValue(fd.aru.BS(), out token);
						if (!string.IsNullOrEmpty(token))
						{
							// g turns the token into an expiry time, which is compared in UTC; an
							// expiry equal to now counts as expired.
							DateTime expiryTime = g(token).ToUniversalTime();
							DateTime utcNow = DateTime.UtcNow;
							if (DateTime.Compare(expiryTime, utcNow) > 0)
							{
								licenceValid = true;
							}
							else
							{
								Log.WriteLine(eLog.Developer, fd.aru.dD(), new object[]
								{
									expiryTime.ToString(),
									utcNow.ToString()
								});
							}
						}
						else
						{
							Log.WriteLine(eLog.Developer, fd.aru.dd(), Array.Empty<object>());
						}
					}
					else
					{
						// The detailed mismatch log, showing both compared values, is written only
						// when the static bqb is set.
						if (UserAccountManager.bqb)
						{
							string details = this.F();
							Log.WriteLine(eLog.Critical, fd.aru.dE(), new object[]
							{
								this.bov[fd.aru.bo()],
								this.A(this.f()),
								details
							});
						}
						this.bph = fd.aru.de();
					}
				}
				else
				{
					Log.WriteLine(eLog.Critical, fd.aru.dF(), Array.Empty<object>());
					this.bph = fd.aru.df();
				}
				if (licenceValid)
				{
					this.bpb = true;
					status = 0;
				}
				else
				{
					this.bpg = fd.aru.dG();
					status = 1;
				}
			}
			else
			{
				// The licence path is the user directory returned by User.GetUserDirectoryName,
				// plus the file name dg.
				string licencePath = Path.Combine(User.GetUserDirectoryName(this.a(fd.aru.bC(), this.a(fd.aru.bB(), fd.aru.bm())), this.a(fd.aru.BU(), this.a(fd.aru.bN(), fd.aru.bn()))), fd.aru.dg());
				DateTime issuedTime;
				if (FileSystem.FileExists(licencePath, null, null).wait() == FileError.NoError && this.bov.ContainsKey(fd.aru.Cd()) && DateTime.TryParseExact(this.bov[fd.aru.Cd()], fd.aru.Z(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out issuedTime))
				{
					DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(MacroExpansion.Expand(licencePath));
					// Strictly earlier only. For example, issued at t and written at t plus five
					// minutes gives 0, while equal times leave status at 2.
					if (DateTime.Compare(issuedTime.ToUniversalTime(), lastWriteTimeUtc) < 0)
					{
						status = 0;
					}
				}
				if (status == 0)
				{
					bool tokenValid = false;
					string accessToken;
					this.bov.TryGetValue(fd.aru.Br(), out accessToken);
					if (!string.IsNullOrEmpty(accessToken))
					{
						DateTime tokenExpiry = g(accessToken).ToUniversalTime();
						if (DateTime.UtcNow < tokenExpiry)
						{
							tokenValid = true;
						}
					}
					if (!tokenValid)
					{
						status = 2;
					}
				}
			}
			return status;
		}

		/// <summary>
		/// Returns 3 when the BS key is absent. When its value is empty, K() is called, the event
		/// is logged and 0 is returned. Otherwise the result comes from the token refresh q.
		/// </summary>
		public int r()
		{
			int status = 3;
			if (this.bov.ContainsKey(fd.aru.BS()))
			{
				if (!string.IsNullOrEmpty(this.bov[fd.aru.BS()]))
				{
					status = this.q();
				}
				else
				{
					status = 0;
					this.K();
					Log.WriteLine(eLog.Critical, fd.aru.dH(), Array.Empty<object>());
				}
			}
			return status;
		}

		/// <summary>
		/// DeferredCall holds the url so that its Run method, passed as a callback to the
		/// alternative-DNS factory, works on the same address.
		/// </summary>
		private static WebRequest J(string url)
		{
			UserAccountManager.DeferredCall state = new UserAccountManager.DeferredCall();
			state.argument = url;
			WebRequest result;
			if (DnsResolver.Instance.UseAlternativeDns)
			{
				result = HttpUtil.CreateWebRequestWithAlternativeDns(state.argument, new Action(state.Run));
			}
			else
			{
				result = HttpUtil.CreateWebRequest(state.argument);
			}
			return result;
		}

		private static void j(string message)
		{
			MessageDialog.ShowWarning(fd.aru.dh(), fd.aru.dI(), new string[] { message }, true, null, -1);
		}

		internal void A(CurrentUser user)
		{
			this.C(false);
		}

		/// <summary>
		/// If b() holds and bqu is waiting on a dialog, the request is only flagged in the static
		/// brf. bpr and the state stay unchanged.
		/// </summary>
		internal void F(bool force = false)
		{
			if (this.b() && this.bqu.State == eLoginState.WaitDialog)
			{
				brf = true;
				return;
			}
			this.bpr = force;
			this.bqu.State = eLoginState.BeginDialog;
		}

		/// <summary>
		/// Clears bpo, bpp and bpq before either downloading the licence at once through V or
		/// handing off to the UpdateLicence state.
		/// </summary>
		internal void u()
		{
			this.bpo = true;
			this.bpp = false;
			this.bpq = null;
			if (this.b())
			{
				this.V();
				return;
			}
			this.bqu.State = eLoginState.UpdateLicence;
		}

		/// <summary>
		/// Downloads and saves the licence, doing nothing unless the access-token refresh succeeds.
		/// A random nonce in 0 to int.MaxValue - 1 goes with the request, and the call blocks on
		/// the async result. Empty licence text leaves every state unchanged.
		/// </summary>
		internal void V()
		{
			if (SolbeTec.IDE.CurrentUser.RefreshAccessToken())
			{
				int nonce = RandomNumberGenerator.GetInt32(int.MaxValue);
				string licenceText = this.a(UserAccountManager.brc + fd.aru.bd(), nonce).GetAwaiter().GetResult();
				if (!string.IsNullOrEmpty(licenceText))
				{
					Log.Write(eLog.Developer, fd.aru.Q(), new object[] { licenceText });
					IFileRequest fileRequest = FileSystem.WriteText(SolbeTec.IDE.UserManager.A().LicenseFile, licenceText, eFileMode.Create);
					if (fileRequest != null)
					{
						fileRequest.wait();
						if (fileRequest.Result == FileError.NoError)
						{
							// On a successful write, the nonce is kept both as bpm and as its
							// decimal string in bov; for example, 12345 becomes "12345". Only then
							// does the state move to ValidateLicense.
							SolbeTec.IDE.UserManager.bpm = nonce;
							SolbeTec.IDE.UserManager.bov[fd.aru.bE()] = nonce.ToString();
							this.bqu.State = eLoginState.ValidateLicense;
						}
						else
						{
							SolbeTec.IDE.UserManager.bpg = fd.aru.bF();
							// The error arguments are the file path, the error's name and its
							// numeric code.
							SolbeTec.IDE.UserManager.bpi = new string[]
							{
								SolbeTec.IDE.UserManager.A().LicenseFile,
								fileRequest.Result.ToString(),
								((int)fileRequest.Result).ToString()
							};
							Log.WriteLine(eLog.Critical, fd.aru.di(), new object[]
							{
								SolbeTec.IDE.UserManager.A().LicenseFile,
								fileRequest.Result,
								(int)fileRequest.Result
							});
						}
					}
					else
					{
						// A null write request gets its own caption key, with only the path as its
						// argument.
						SolbeTec.IDE.UserManager.bpg = fd.aru.bg();
						SolbeTec.IDE.UserManager.bpi = new string[] { SolbeTec.IDE.UserManager.A().LicenseFile };
						Log.WriteLine(eLog.Critical, fd.aru.dJ(), new object[] { SolbeTec.IDE.UserManager.A().LicenseFile });
					}
				}
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal bool v()
		{
			// Stays true until bqu reaches Complete.
			return this.bqu.State != eLoginState.Complete;
		}

		internal void W()
		{
			this.C(false);
			SolbeTec.IDE.Shutdown(true, false, true);
		}

		internal void w()
		{
			if (this.X())
			{
				this.c(false);
			}
		}

		internal bool X()
		{
			// The key is held in box. The value must parse with Convert.ToBoolean, such as "True"
			// or "false"; a null value gives false, and other text throws FormatException.
			return this.bov.ContainsKey(this.box) && Convert.ToBoolean(this.bov[this.box]);
		}

		/// <summary>
		/// Copies the same three keys that x collects from getValue into bov, then calls g.
		/// </summary>
		internal void A(Func<string, string> getValue)
		{
			this.bov[fd.aru.BE()] = getValue(fd.aru.BE());
			this.bov[fd.aru.BD()] = getValue(fd.aru.BD());
			this.bov[fd.aru.Bd()] = getValue(fd.aru.Bd());
			this.g();
		}

		internal IReadOnlyDictionary<string, string> x()
		{
			// Add runs once for each of the three keys, and the returned dictionary is whatever it
			// puts into collected.
			UserAccountManager.SettingsCollector state = new UserAccountManager.SettingsCollector();
			state.owner = this;
			state.collected = new Dictionary<string, string>();
			Action<string> addValue = new Action<string>(state.Add);
			addValue(fd.aru.BE());
			addValue(fd.aru.BD());
			addValue(fd.aru.Bd());
			return state.collected;
		}

		private void Y()
		{
			// Y, y and Z all build the same expanded, platform-safe path. Each one blocks with
			// wait until its file operation finishes.
			FileSystem.ReadText(FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine(fd.aru.dj(), fd.aru.dK()))), new FileOpCompleteCallback(this.a), null).wait();
		}

		private void y()
		{
			FileSystem.DeleteFile(FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine(fd.aru.dj(), fd.aru.dK()))), null, null, 0, null).wait();
		}

		private void Z()
		{
			// Create mode replaces any existing file with the current bqn.
			FileSystem.WriteText(FileSystem.PlatformSafePath(MacroExpansion.Expand(RalvoVel.Combine(fd.aru.dj(), fd.aru.dK()))), this.bqn, eFileMode.Create).wait();
		}

		internal static bool bqq = false;

		public static string bra = fd.aru.BH();

		public static string brb = fd.aru.BH();

		/// <summary>
		/// Prefix of the licence request address used in V; bra, brb and brc start from the same
		/// value.
		/// </summary>
		public static string brc = fd.aru.BH();

		private static Dictionary<string, object> brd = null;

		private static string bre = fd.aru.dk();

		/// <summary>
		/// Set by F when a dialog request arrives while one is already awaited.
		/// </summary>
		private static bool brf = false;

		private static int brh = 0;

		/// <summary>
		/// The force flag is not read. A ticket is requested only when Steam is initialised, and K
		/// stores the result in bqf.
		/// </summary>
		private void f(bool force)
		{
			if (SteamInterface.IsInitialised)
			{
				SteamInterface.GetSessionTicket(new SteamInterface.SessionTicketCallback(this.K));
			}
		}

		private void K(string ticket)
		{
			this.bqf = ticket;
		}

		/// <summary>
		/// Replaces the whole of bov with the string forms of the loaded values, keeping null
		/// values as null. A non-dictionary result goes to c(false) instead.
		/// </summary>
		private void A(object data, object userData)
		{
			Dictionary<string, object> dictionary = data as Dictionary<string, object>;
			if (dictionary != null)
			{
				this.bov.Clear();
				foreach (KeyValuePair<string, object> keyValuePair in dictionary)
				{
					this.bov[keyValuePair.Key] = ((keyValuePair.Value == null) ? null : keyValuePair.Value.ToString());
				}
				if (this.bov.ContainsKey(fd.aru.bC()))
				{
					// Registers the bC value with HttpUtil.AddCensorship as soon as it is loaded.
					HttpUtil.AddCensorship(this.bov[fd.aru.bC()]);
				}
				this.G();
			}
			else
			{
				this.c(false);
			}
		}

		private void A(FileError error, string path, object userData)
		{
			this.c(false);
		}

		private void k(string ticket)
		{
			this.bqg = false;
			this.bqf = ticket;
		}

		/// <summary>
		/// While bqk is set, the bqj window is left open; A(eResult) clears bqk and bql.
		/// </summary>
		private void z()
		{
			if (this.bqk)
			{
				return;
			}
			this.bqj.Close(eWindowCloseReason.Cancel);
		}

		private void A(ConfirmDialog.eResult result)
		{
			this.bqk = false;
			this.bql = null;
		}

		private void aA()
		{
			// Advances only from WaitDialog, so calls in any other state do nothing.
			if (this.bqu.State == eLoginState.WaitDialog)
			{
				this.bqu.GotoSuccess();
			}
		}

		private void aa()
		{
			Command.execute(fd.aru.dL(), new object[] { fd.aru.dl() });
			this.bpc.Close(eWindowCloseReason.Cancel);
		}

		private void A(float x, float y, eMouseButtons buttons)
		{
			this.brn(true);
		}

		private void a(float x, float y, eMouseButtons buttons)
		{
			this.brn(false);
		}

		private void aB()
		{
			this.bpc = null;
			this.bpa--;
		}

		private void A(GUIBase gadget)
		{
			this.bpe.SetAllGadgetsSleepState(null, false);
			this.brn(false);
		}

		private void a(GUIBase gadget)
		{
			this.bqp = null;
		}

		/// <summary>
		/// On Yes, the CN value is saved to the file through Z and the IDE shuts down. Otherwise
		/// the file is deleted only when bqn holds text, and the login continues.
		/// </summary>
		private void a(ConfirmDialog.eResult result)
		{
			if (result == ConfirmDialog.eResult.Yes)
			{
				this.bqn = this.bov[fd.aru.CN()];
				this.Z();
				SolbeTec.IDE.Shutdown(true, true, true);
			}
			else
			{
				if (!string.IsNullOrEmpty(this.bqn))
				{
					this.y();
				}
				this.bqu.GotoSuccess();
			}
		}

		private void ab()
		{
			// Stores the Install result in bpu and shows the installed version on the splash
			// screen before advancing.
			this.bpu = this.bpw.Install(this.bpv, null, false, false);
			SplashScreenDialog.AddText(Language.GetString(fd.aru.dM(), new object[] { this.bpw.Version }), Array.Empty<object>());
			this.bqu.GotoSuccess();
		}

		private void a(object data, object userData)
		{
			this.bqn = (string)data;
		}

		/// <summary>
		/// Holds cached delegates and a singleton instance. The entry helpers split on '=': A
		/// returns the first piece and a returns the last. For example, "k=v=w" gives "k" and "w",
		/// and text without '=' comes back whole from both.
		/// </summary>
		[Serializable]
		private sealed class kh
		{
			public static readonly UserAccountManager.kh brp = new UserAccountManager.kh();

			public static Func<string, string> brq;

			public static Func<string, string> brr;

			public static ButtonClick brs;

			public static ConfirmDialog.ConfirmDialogResult brt;

			public static OnCloseDelegate bru;

			public static HttpUtil.ProgressCallback brv;

			public static PostLayoutEvent brw;

			internal string A(string entry)
			{
				return entry.Split(new char[] { '=' }).First<string>();
			}

			internal string a(string entry)
			{
				return entry.Split(new char[] { '=' }).Last<string>();
			}

			internal void A()
			{
				SolbeTec.IDE.OpenBrowser(MacroExpansion.Expand(fd.aru.dT()), true);
			}

			internal void A(ConfirmDialog.eResult result)
			{
				SolbeTec.IDE.Shutdown(false, false, false);
			}

			internal void a()
			{
				SolbeTec.IDE.Shutdown(false, false, true);
			}

			/// <summary>
			/// The percentage is applied once, after the next layout pass, through
			/// ProgressUpdate.Update.
			/// </summary>
			internal void A(int status)
			{
				UserAccountManager.ProgressUpdate state = new UserAccountManager.ProgressUpdate();
				state.percent = status;
				WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(state.Update));
			}

			internal void B()
			{
				SolbeTec.IDE.WindowManager.CompleteProgressBar(fd.aru.dt(), false);
			}
		}
	}
}
