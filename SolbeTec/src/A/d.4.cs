/*
 * Holds the captured state and callbacks that UserAccountManager hands to listeners, dialogs and
 * downloads, so each handler can later read the values it was built with and write results back to
 * owner fields. Browser sign-in runs through a local HttpListener: the callback reads the redirect
 * query, checks the returned state and swaps the code for tokens before it signals a wait handle.
 * Dialog handlers move owner.bqu on with GotoSuccess, GotoFail or GotoTertiary, and lower
 * owner.bpa when they close. The update path downloads a manifest, compares versions, downloads an
 * installer and reports progress through owner.h with state strings that
 * UpdateStateView.ApplyState maps onto control states.
 */
using Core.CoreOS.System;
using GMSProxy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.User;
using Platform = global::Core.CoreOS.System.Platform;

namespace A
{
	internal partial class UserAccountManager
	{
		/// <summary>
		/// Handles one callback from the local sign-in listener. Every branch that reaches the end
		/// sets completed and then stops and closes listener, so no later request is served.
		/// </summary>
		private sealed class BrowserLoginListener
		{
			public bool cancelled;

			public string code;

			public ImmutableDictionary<string, string> queryParameters;

			public string expectedState;

			public string codeVerifier;

			public string redirectUri;

			public Dictionary<string, object> tokenResponse;

			public WaitHandle completed;

			public HttpListener listener;

			internal void OnContext(IAsyncResult result)
			{
				// A cancelled listener returns before EndGetContext, so this call never sets
				// completed.
				if (cancelled)
				{
					return;
				}
				// AsyncState must be the HttpListener itself, or this cast throws.
				HttpListenerContext context = ((HttpListener)result.AsyncState).EndGetContext(result);
				HttpListenerRequest request = context.Request;
				HttpListenerResponse response = context.Response;
				// The query is split on '&' into key/value pairs by the kh.brp selectors.
				// ToDictionary throws ArgumentException if a key repeats, so a query that names
				// one parameter twice stops the handler here.
				Dictionary<string, string> parameters = request.Url.Query.Replace(fd.aru.dU(), fd.aru.BH()).Split('&').ToDictionary<string, string, string>(kh.brp.A, kh.brp.a);
				// The value under this key becomes code. An immutable copy of all parameters is
				// kept in queryParameters for readers after completed is set.
				if (parameters.ContainsKey(fd.aru.Bn()))
				{
					code = parameters[fd.aru.Bn()];
					queryParameters = parameters.ToImmutableDictionary();
					bool redirected = false;
					string state;
					// The token exchange runs only when the returned state matches expectedState.
					// A missing or different state goes straight to the fallback page below.
					if (queryParameters.TryGetValue(fd.aru.du(), out state) && state == expectedState)
					{
						// This blocks the listener callback until the token task finishes. An
						// exception from the task is rethrown by GetResult and leaves OnContext
						// before completed is set.
						Task<Dictionary<string, object>> tokenTask = UserAccountManager.A(brb + fd.aru.CE(), bra, code, codeVerifier, redirectUri);
						tokenResponse = tokenTask.GetAwaiter().GetResult();
						if (tokenResponse != null)
						{
							// The browser is redirected to a URL that is read from a nested
							// dictionary inside the token response. A missing key throws
							// KeyNotFoundException.
							Dictionary<string, object> data = tokenResponse[fd.aru.dV()] as Dictionary<string, object>;
							response.Redirect(data[fd.aru.u()] as string);
							response.Close();
							redirected = true;
						}
					}
					// This runs when the state check fails or the token response is null. It
					// clears bqq and answers the browser with a fixed page instead of a redirect.
					if (!redirected)
					{
						bqq = false;
						Log.Write(eLog.Verbose, fd.aru.dv(), Array.Empty<object>());
						string page = fd.aru.dW();
						byte[] bytes = Encoding.UTF8.GetBytes(page);
						// HttpListenerResponse needs ContentLength64 before the body is written,
						// and it must equal the encoded byte count, not the character count.
						response.ContentLength64 = bytes.Length;
						response.OutputStream.Write(bytes, 0, bytes.Length);
						response.OutputStream.Close();
					}
				}
				else if (parameters.ContainsKey(fd.aru.dw()) && parameters.ContainsKey(fd.aru.dX()))
				{
					// This branch runs when the query has no code key but carries both of these
					// other keys. Only their values are logged.
					Log.Write(eLog.Verbose, fd.aru.dx(), new object[] { parameters[fd.aru.dw()], parameters[fd.aru.dX()] });
				}
				else
				{
					// Any other query is logged whole. Each pair is formatted with fd.aru.dy()
					// between a fixed prefix and a fixed suffix.
					StringBuilder builder = new StringBuilder();
					builder.Append(fd.aru.dY());
					foreach (KeyValuePair<string, string> pair in parameters)
					{
						builder.AppendFormat(fd.aru.dy(), pair.Key, pair.Value);
					}
					builder.Append(fd.aru.dZ());
					Log.Write(eLog.Verbose, fd.aru.dz(), new object[] { builder.ToString() });
				}
				((AutoResetEvent)completed).Set();
				Log.WriteLine(eLog.Developer, fd.aru.EA(), Array.Empty<object>());
				DesktopManager.BringToFront(WindowManager.CurrentDesktopID);
				Log.WriteLine(eLog.Developer, fd.aru.Ea(), Array.Empty<object>());
				listener.Stop();
				listener.Close();
			}
		}

		/// <summary>
		/// The (new, old) signature suits a value-change callback. Only newValue is kept, and a
		/// non-string value is stored as null.
		/// </summary>
		private sealed class ValueCapture
		{
			public string value;

			internal void Store(object newValue, object oldValue)
			{
				value = newValue as string;
			}
		}

		/// <summary>
		/// Sets user.LastLoginUTC from a changed string value.
		/// </summary>
		private sealed class LastLoginParser
		{
			public User user;

			internal void Apply(object newValue, object oldValue)
			{
				try
				{
					// AssumeUniversal reads a string without an offset as UTC. Parse still returns
					// local time, so ToUniversalTime converts it back. A null or unparsable value
					// throws here, the exception is swallowed, and LastLoginUTC stays as it was.
					DateTime lastLogin = DateTime.Parse((string)newValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
					user.LastLoginUTC = lastLogin.ToUniversalTime();
				}
				catch (Exception)
				{
				}
			}
		}

		private sealed class ProxyDialogState
		{
			public TextBox proxyBox;

			public TextBox userBox;

			public TextBox passwordBox;

			public TextBox domainBox;

			public NetworkProxy proxy;

			public UserAccountManager owner;

			/// <summary>
			/// Clears owner.bqi first. The four text fields are saved only when bqj closed with
			/// Confirm, and text equal to fd.aru.BH() is stored as null. After saving, the internet
			/// check timer is reset.
			/// </summary>
			internal void OnClosed()
			{
				owner.bqi = null;
				if (owner.bqj.CloseReason == eWindowCloseReason.Confirm)
				{
					string proxyText = proxyBox.Text;
					string userName = userBox.Text;
					string password = passwordBox.Text;
					string domain = domainBox.Text;
					if (proxyText == fd.aru.BH())
					{
						proxyText = null;
					}
					if (userName == fd.aru.BH())
					{
						userName = null;
					}
					if (password == fd.aru.BH())
					{
						password = null;
					}
					if (domain == fd.aru.BH())
					{
						domain = null;
					}
					proxy.proxy_text = proxyText;
					proxy.username = userName;
					proxy.password = password;
					proxy.domain = domain;
					proxy.SaveProxySettings();
					HttpUtil.ResetInternetCheckTimer();
				}
				// bqj is read above before it is cleared here. The follow-up dialog in bql is
				// closed and dropped whatever the close reason was.
				owner.bqj = null;
				if (owner.bql != null)
				{
					owner.bql.Close();
					owner.bql = null;
				}
			}

			internal void OnConfirmClicked()
			{
				// bqk blocks a second click while the follow-up dialog is pending.
				if (owner.bqk)
				{
					return;
				}
				string proxyText = proxyBox.Text;
				// Proxy text that is not the fd.aru.BH() value and does not start with fd.aru.EB()
				// (case-insensitively, through ToLower) opens a ConfirmDialog answered by owner.A
				// instead of closing, and the dialog is kept in bql. Any other text closes bqj
				// with Confirm, which OnClosed needs before it saves.
				if (proxyText != fd.aru.BH() && !proxyText.ToLower().StartsWith(fd.aru.EB()))
				{
					owner.bqk = true;
					owner.bql = ConfirmDialog.ShowDialog(fd.aru.Eb(), new ConfirmDialog.ConfirmDialogResult(owner.A), fd.aru.EC(), fd.aru.Ec(), null, true, -1, null, true, null);
					return;
				}
				owner.bqj.Close(eWindowCloseReason.Confirm);
			}
		}

		private sealed class PasswordFieldState
		{
			public TextBox focusBox;

			public TextBox passwordBox;

			/// <summary>
			/// The focus flag and both rects are ignored, so the text is selected on every call,
			/// whether focus was gained or lost.
			/// </summary>
			internal void SelectAllOnFocus(bool focused, rect oldRect, rect newRect)
			{
				focusBox.SelectAll();
			}
		}

		private sealed class ShowPasswordState
		{
			public CheckBox showPasswordBox;

			public PasswordFieldState fields;

			/// <summary>
			/// The string argument is ignored. Only the checkbox's Checked state decides whether
			/// the password is shown.
			/// </summary>
			internal void OnToggled(string value)
			{
				if (showPasswordBox.Checked)
				{
					fields.passwordBox.ObscureText = false;
					return;
				}
				fields.passwordBox.ObscureText = true;
			}
		}

		private sealed class RuntimeActivationState
		{
			public RuntimeEntry runtime;

			public UserAccountManager owner;

			internal void OnResult(ConfirmDialog.eResult result)
			{
				// The runtime is activated only on Yes, but bqu still goes to GotoFail after
				// either answer.
				if (result == ConfirmDialog.eResult.Yes)
				{
					RuntimeEntry.Activate(runtime);
				}
				owner.bqu.GotoFail();
			}
		}

		private sealed class UrlFetcher
		{
			public string url;

			/// <summary>
			/// Fetches the macro-expanded url with a GET-style request built by HttpUtil. It
			/// retries once when the body looks like HTML. For example, HTML on the first try makes
			/// attempts 1 and the loop runs again, but HTML on the second try makes attempts 2 and
			/// that HTML body is returned.
			/// </summary>
			internal async Task<string> FetchAsync()
			{
				string text = string.Empty;
				int attempts = 0;
				do
				{
					WebRequest request = HttpUtil.CreateWebRequest(MacroExpansion.Expand(url));
					request.Credentials = CredentialCache.DefaultCredentials;
					request.Method = fd.aru.ec();
					// Request logging depends on bqa, while response logging below depends on
					// HttpUtil.ms_logging on its own.
					if (bqa)
					{
						HttpUtil.LogWebRequest(request as HttpWebRequest, null);
					}
					// A non-success HTTP status makes GetResponseAsync throw WebException, which
					// ends the loop and faults the returned task.
					HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
					using (Stream stream = response.GetResponseStream())
					{
						using (StreamReader reader = new StreamReader(stream))
						{
							text = await reader.ReadToEndAsync().ConfigureAwait(false);
						}
					}
					if (HttpUtil.ms_logging)
					{
						HttpUtil.LogHttpResponse(response, text);
					}
					attempts++;
				}
				while (attempts < 2 && HttpUtil.IsHTMLResponse(text));
				return text;
			}
		}

		private sealed class InstallDialogState
		{
			public UserAccountManager owner;

			public string link;

			public Window dialog;

			public string installerPath;

			public string installOptions;

			internal void OnClosed()
			{
				// Only lowers owner.bpa by one. The dialog's buttons move bqu on by themselves.
				owner.bpa = owner.bpa - 1;
			}

			internal void OnContinue()
			{
				owner.bqu.GotoSuccess();
			}

			internal void OnOpenLink()
			{
				owner.b(link);
				owner.bqu.GotoSuccess();
			}

			internal void OnInstall()
			{
				// On Windows with the fd.aru.De() feature enabled, the installer goes through
				// owner.A after the dialog closes. Otherwise owner.I gets an expanded path and
				// then installerPath.
				if (Platform.OSType == global::Core.CoreOS.System.OSType.Windows && IDE.IsFeatureEnabled(fd.aru.De(), false))
				{
					owner.bqu.GotoTertiary();
					dialog.Close(eWindowCloseReason.Cancel);
					owner.A(installerPath, false);
					return;
				}
				owner.I(MacroExpansion.Expand(fd.aru.DE()));
				owner.I(installerPath);
				// When installOptions lacks fd.aru.co(), the IDE shuts down and this returns
				// without GotoSuccess or closing the dialog.
				if (!installOptions.Contains(fd.aru.co()))
				{
					IDE.Shutdown(false, false, true);
					return;
				}
				owner.bqu.GotoSuccess();
				dialog.Close(eWindowCloseReason.Cancel);
			}
		}

		private sealed class UpdateDialogState
		{
			public UserAccountManager owner;

			public string releaseNotesUrl;

			public string installerPath;

			internal void OnViewReleaseNotes()
			{
				owner.b(releaseNotesUrl);
				// bpd is cleared by OnClosed, so every handler closes it through ?. and does
				// nothing when it is already gone.
				owner.bpd?.Close(eWindowCloseReason.Cancel);
			}

			internal void OnLater()
			{
				owner.bpd?.Close(eWindowCloseReason.Cancel);
			}

			internal void OnRestartNow()
			{
				// The installer path in bqx is registered before shutdown when it has been set. If
				// the project needs saving, a command runs with true instead of shutting down
				// directly.
				if (owner.bqx != null)
				{
					IDE.UpdateIDEOnExit(owner.bqx);
				}
				if (ProjectManager.NeedsSave())
				{
					Command.execute(fd.aru.ED(), new object[] { true });
				}
				else
				{
					IDE.Shutdown(true, false, true);
				}
				owner.bpd?.Close(eWindowCloseReason.Cancel);
			}

			internal void OnUpdateOnExit()
			{
				if (owner.bqx != null)
				{
					IDE.UpdateIDEOnExit(owner.bqx);
				}
				owner.bpd?.Close(eWindowCloseReason.Cancel);
			}

			internal void OnDownload()
			{
				// Off Linux, the state becomes fd.aru.Dj() and the download through owner.A starts
				// while the dialog stays open. On Linux the dialog is only closed.
				if (Platform.OSType != global::Core.CoreOS.System.OSType.Linux)
				{
					owner.h(fd.aru.Dj());
					owner.A(installerPath, true);
					return;
				}
				owner.bpd?.Close(eWindowCloseReason.Cancel);
			}

			internal void OnClosed()
			{
				// Clearing bpd is what InstallerDownloadState checks to decide whether a silent
				// download should call owner.o().
				owner.bpa = owner.bpa - 1;
				owner.bpd = null;
			}
		}

		private sealed class UpdateStateView
		{
			public string state;

			public Grid grid;

			public Button primaryButton;

			public Button secondaryButton;

			public Button actionButton;

			public Button closeButton;

			public LinkLabel notesLink;

			public LinkLabel helpLink;

			/// <summary>
			/// Maps the current state string onto control states. A value that matches none of the
			/// five leaves every control unchanged. The fd.aru.Dj() and fd.aru.DL() branches touch
			/// only the grid and links, so the buttons keep their earlier states. DJ and Dk differ
			/// only in the action button label.
			/// </summary>
			internal void ApplyState()
			{
				string current = state;
				if (current == fd.aru.DJ())
				{
					grid.RequestDisabled = false;
					primaryButton.RequestDisabled = true;
					secondaryButton.RequestDisabled = true;
					actionButton.RequestDisabled = false;
					actionButton.Label = fd.aru.Ed();
					closeButton.RequestDisabled = false;
					notesLink.RequestDisabled = false;
					helpLink.RequestDisabled = false;
				}
				else if (current == fd.aru.Dj())
				{
					grid.RequestDisabled = true;
					notesLink.RequestDisabled = true;
					helpLink.RequestDisabled = false;
				}
				else if (current == fd.aru.DK())
				{
					grid.RequestDisabled = false;
					primaryButton.RequestDisabled = false;
					secondaryButton.RequestDisabled = false;
					actionButton.RequestDisabled = true;
					closeButton.RequestDisabled = true;
					notesLink.RequestDisabled = true;
					helpLink.RequestDisabled = false;
				}
				else if (current == fd.aru.Dk())
				{
					grid.RequestDisabled = false;
					primaryButton.RequestDisabled = true;
					secondaryButton.RequestDisabled = true;
					actionButton.RequestDisabled = false;
					actionButton.Label = fd.aru.EE();
					closeButton.RequestDisabled = false;
					notesLink.RequestDisabled = false;
					helpLink.RequestDisabled = false;
				}
				else if (current == fd.aru.DL())
				{
					grid.RequestDisabled = true;
					notesLink.RequestDisabled = true;
					helpLink.RequestDisabled = true;
				}
			}
		}

		private sealed class UpdateCheckState
		{
			public UserAccountManager owner;

			public bool showOnlyWhenNewer;

			internal void OnDownloaded(bool success, string url, byte[] data)
			{
				// The progress bar is completed in every case and marked failed when data is null.
				WindowManager.OnPostLayout.DoOnce(() => IDE.WindowManager.CompleteProgressBar(fd.aru.EH(), data == null));
				// A null download of this particular url returns early, so neither o() call below
				// runs.
				if (data == null && url == fd.aru.Ee())
				{
					return;
				}
				if (success && data != null)
				{
					string text = Encoding.UTF8.GetString(data);
					// The UTF-8 preamble is the byte-order mark, which decodes to U+FEFF. It is
					// removed so that owner.A gets the text without it.
					string preamble = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
					if (text.StartsWith(preamble, StringComparison.Ordinal))
					{
						text = text.Remove(0, preamble.Length);
					}
					Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
					Log.WriteLine(eLog.Developer, fd.aru.EF(), new object[] { currentVersion.ToString() });
					Version latestVersion = null;
					XmlNode releaseNode = null;
					bool flag = false;
					owner.A(url, text, currentVersion, ref latestVersion, ref releaseNode, ref flag);
					if (latestVersion != null)
					{
						Log.WriteLine(eLog.Developer, fd.aru.Ef(), new object[] { latestVersion.ToString() });
						// Only a strictly greater version counts. If both versions are equal, bps
						// stays unchanged and no newer-only dialog is shown.
						if (latestVersion > currentVersion)
						{
							Log.WriteLine(eLog.Developer, fd.aru.EG(), Array.Empty<object>());
							owner.bps = releaseNode;
							// The child element of the release node gets one of two fixed values,
							// chosen by the flag that owner.A returns.
							owner.bps[fd.aru.cO()].InnerText = flag ? fd.aru.cp() : fd.aru.co();
							if (showOnlyWhenNewer)
							{
								owner.o();
							}
						}
					}
				}
				else
				{
					Log.WriteLine(eLog.Critical, fd.aru.Eg() + url, Array.Empty<object>());
				}
				// With showOnlyWhenNewer false, o() runs here after success or failure. With it
				// true, o() runs only in the newer branch above, so each path calls it at most
				// once.
				if (!showOnlyWhenNewer)
				{
					owner.o();
				}
			}
		}

		private sealed class ProgressUpdate
		{
			public int percent;

			internal void Update()
			{
				// Turns a percentage into a fraction, for example 50 becomes 0.5f.
				IDE.WindowManager.UpdateProgressBar(fd.aru.EH(), percent / 100f, true, Array.Empty<string>());
			}
		}

		private sealed class InstallerDownloadState
		{
			public UserAccountManager owner;

			public string state;

			public bool silent;

			internal void OnDownloaded(bool success, string message, byte[] data)
			{
				// Data is written over the file at owner.bqx and the state becomes DK. A success
				// without data, or any failure, sets Dk, logs the message and moves bqu to
				// GotoTertiary unless silent.
				if (success)
				{
					if (data != null)
					{
						File.WriteAllBytes(owner.bqx, data);
						state = fd.aru.DK();
					}
					else
					{
						state = fd.aru.Dk();
						if (!silent)
						{
							owner.bqu.GotoTertiary();
						}
						Log.WriteLine(eLog.Critical, fd.aru.Eh(), Array.Empty<object>());
						Log.WriteLine(eLog.Critical, message, Array.Empty<object>());
					}
				}
				else
				{
					state = fd.aru.Dk();
					if (!silent)
					{
						owner.bqu.GotoTertiary();
					}
					Log.WriteLine(eLog.Critical, fd.aru.EI(), Array.Empty<object>());
					Log.WriteLine(eLog.Critical, message, Array.Empty<object>());
				}
				WindowManager.OnPostLayout.DoOnce(kh.brp.B);
				// A silent download with no update dialog open calls owner.o() before the state is
				// published through owner.h.
				if (silent && owner.bpd == null)
				{
					owner.o();
				}
				owner.h(state);
			}

			internal void OnProgress(int progress)
			{
				// Every progress tick sets the state to fd.aru.Dj() again and queues an update to
				// the fd.aru.dt() bar, for example 25 becomes 0.25.
				owner.h(fd.aru.Dj());
				WindowManager.OnPostLayout.DoOnce(() => IDE.WindowManager.UpdateProgressBar(fd.aru.dt(), progress / 100f, false, Array.Empty<string>()));
			}
		}

		private sealed class RuntimeTreeDialogState
		{
			public TreeView tree;

			public Window dialog;

			public bool firstChanged;

			public bool secondChanged;

			public UserAccountManager owner;

			public PostLayoutEvent expandLayout;

			public PostLayoutEvent collapseLayout;

			internal void OnNodeExpanded(TreeViewNode node)
			{
				// The delegate is created once and cached, so every expand passes the same
				// instance to DoOnce.
				WindowManager.OnPostLayout.DoOnce(expandLayout ?? (expandLayout = ResizeAfterExpand));
			}

			internal void ResizeAfterExpand()
			{
				// After layout the tree is resized to the full height of its scroll area in native
				// pixels, so every visible row fits without scrolling.
				tree.Height = GUIMeasurement.NativePixels(tree.TotalScrollAreaRect.h);
			}

			internal void OnNodeCollapsed(TreeViewNode node)
			{
				WindowManager.OnPostLayout.DoOnce(collapseLayout ?? (collapseLayout = ResizeAfterCollapse));
			}

			internal void ResizeAfterCollapse()
			{
				tree.Height = GUIMeasurement.NativePixels(tree.TotalScrollAreaRect.h);
			}

			internal void OnConfirm()
			{
				dialog.Close(eWindowCloseReason.Cancel);
				// The non-short-circuit | reads both flags. Either change makes owner.I run with
				// the expanded path before GotoSuccess.
				if (firstChanged | secondChanged)
				{
					owner.I(MacroExpansion.Expand(fd.aru.cV()));
				}
				owner.bqu.GotoSuccess();
			}

			internal void OnCancel()
			{
				dialog.Close(eWindowCloseReason.Cancel);
				owner.bqu.GotoFail();
			}

			internal void OnClosed()
			{
				owner.bpa = owner.bpa - 1;
			}
		}

		private sealed class PromptDialogState
		{
			public Window dialog;

			public UserAccountManager owner;

			internal void OnCancel()
			{
				dialog.Close(eWindowCloseReason.Cancel);
				owner.bqu.GotoFail();
			}

			internal void OnConfirm()
			{
				dialog.Close(eWindowCloseReason.Cancel);
				// On confirm, owner.I always runs with this expanded path, and the dialog has
				// already closed with Cancel.
				string path = MacroExpansion.Expand(fd.aru.Ei());
				owner.I(path);
				owner.bqu.GotoSuccess();
			}

			internal void OnClosed()
			{
				owner.bpa = owner.bpa - 1;
			}
		}

		private sealed class TextInputDialogState
		{
			public UserAccountManager owner;

			public TextBox input;

			public Window dialog;

			internal void OnConfirm()
			{
				// GotoSuccess runs before the dialog closes with Confirm. bpt is set only when an
				// input box exists.
				owner.bqu.GotoSuccess();
				if (input != null)
				{
					owner.bpt = input.Text;
				}
				dialog.Close(eWindowCloseReason.Confirm);
			}

			internal void OnCancel()
			{
				dialog.Close(eWindowCloseReason.Cancel);
			}

			internal void OnClosed()
			{
				// Only a Cancel close, the reason that OnCancel passes, leads to GotoFail, so
				// confirming does not undo the success. bpa drops by one for every close reason.
				if (dialog.CloseReason == eWindowCloseReason.Cancel)
				{
					owner.bqu.GotoFail();
				}
				owner.bpa = owner.bpa - 1;
			}
		}

		private sealed class ServerErrorMessage
		{
			public ServerErrorResponse error;

			internal void Show()
			{
				// The error code and message are passed as format arguments to the warning. The
				// style is applied only when a dialog was returned.
				string[] arguments = new string[] { error.code.ToString(), error.message };
				MessageDialog dialog = MessageDialog.ShowWarning(fd.aru.EJ(), fd.aru.cz(), arguments, true, null, -1);
				if (dialog != null)
				{
					dialog.StyleName = fd.aru.Ej();
				}
			}
		}

		private sealed class DeferredCall
		{
			public string argument;

			internal void Run()
			{
				// Passes the captured argument to j when this runs later.
				j(argument);
			}
		}

		private sealed class SettingsCollector
		{
			public UserAccountManager owner;

			public Dictionary<string, string> collected;

			internal void Add(string key)
			{
				// Keys missing from owner.bov are skipped. Adding the same key twice throws,
				// because Dictionary.Add rejects duplicates.
				if (owner.bov.ContainsKey(key))
				{
					collected.Add(key, owner.bov[key]);
				}
			}
		}
	}
}
