/*
 * Handles the user account manager's HTTP calls to the accounts server and to runtime feeds.
 * Sign-out and token refresh first check connectivity and the accounts server, then send the
 * tokens in a form body and a header, and log the failures they catch. Sign-out returns true only
 * when a response body was read. Token refresh returns the deserialized JSON reply, or null. The
 * runtime feed download keeps a cached copy of each feed. It refreshes that copy when the server
 * reports a newer or different-sized file, then parses it and appends the entries to the caller's
 * list under the IDE.Runtimes lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.User;
using GMSCJsonLibrary;
namespace A
{
	internal partial class UserAccountManager
	{
		public async Task<bool> SignOutAsync()
		{
			bool flag = false;
			// With no connection or no accounts server, sign-out returns false without any request
			// or local cleanup.
			bool flag2 = !HttpUtil.CheckForInternetConnection() || !HttpUtil.IsAccountsServerAvailable;
			bool result;
			if (flag2)
			{
				Log.WriteLine(eLog.Developer, fd.aru.Et(), Array.Empty<object>());
				result = flag;
			}
			else
			{
				string text = null;
				string text2 = null;
				// Tokens come from A() when it is not null, and its license file is deleted.
				// Otherwise they are looked up in bov, and a missing key leaves the token null.
				bool flag3 = this.A() != null;
				if (flag3)
				{
					text = this.A().SessionToken;
					text2 = this.A().RefreshToken;
					try
					{
						// A failed delete is swallowed so the server-side sign-out still runs.
						File.Delete(MacroExpansion.Expand(this.A().LicenseFile));
					}
					catch (Exception)
					{
					}
				}
				else
				{
					bool flag4 = this.bov != null;
					if (flag4)
					{
						this.bov.TryGetValue(fd.aru.Bj(), out text);
						this.bov.TryGetValue(fd.aru.BS(), out text2);
					}
				}
				// Both tokens are required. If either is null or empty the method returns false,
				// though the license file may already be deleted.
				bool flag5 = string.IsNullOrEmpty(text) || string.IsNullOrEmpty(text2);
				if (flag5)
				{
					Log.WriteLine(eLog.Developer, fd.aru.EU(), Array.Empty<object>());
					result = flag;
				}
				else
				{
					try
					{
						// The session token is URL-encoded before going into the form body.
						// ContentLength below is the UTF-8 byte count, which must match the bytes
						// written to the request stream.
						string s = string.Format(fd.aru.Eu(), EvdaRenHttpUtility.UrlEncode(text));
						byte[] bytes = Encoding.UTF8.GetBytes(s);
						WebRequest webRequest = HttpUtil.CreateWebRequest(MacroExpansion.Expand(fd.aru.EV()));
						webRequest.Credentials = CredentialCache.DefaultCredentials;
						webRequest.Method = fd.aru.da();
						webRequest.ContentLength = (long)bytes.Length;
						webRequest.ContentType = fd.aru.EL();
						webRequest.Headers.Add(fd.aru.Ev(), text2);
						string text3 = string.Empty;

						using (Stream requestStream = webRequest.GetRequestStream())
						{
							requestStream.Write(bytes, 0, bytes.Length);
						}

						if (bqa)
						{
							HttpUtil.LogWebRequest(webRequest as HttpWebRequest, bytes);
						}

						using (WebResponse response = await webRequest.GetResponseAsync().ConfigureAwait(false))
						{
							var httpWebResponse = (HttpWebResponse)response;
							using (Stream responseStream = httpWebResponse.GetResponseStream())
							{
								using (StreamReader streamReader = new StreamReader(responseStream))
								{
									text3 = await streamReader.ReadToEndAsync().ConfigureAwait(false);
								}
							}

							if (HttpUtil.ms_logging)
							{
								HttpUtil.LogHttpResponse(httpWebResponse, text3);
							}
						}
						// Reached only after the whole response was read. A non-success status
						// throws WebException from GetResponseAsync, so flag stays false.
						flag = true;
						Log.WriteLine(eLog.Developer, fd.aru.EW(), new object[]
						{
						text3
						});
					}
					catch (WebException ex)
					{
						// When the failure carries no HTTP response, for example a connection
						// error, the logged status is 200.
						HttpStatusCode httpStatusCode = (HttpStatusCode)((ex.Response is HttpWebResponse) ? ((int)(ex.Response as HttpWebResponse).StatusCode) : 200);
						Log.WriteLine(eLog.Developer, fd.aru.Ew(), new object[]
						{
						httpStatusCode,
						ex.ToString()
						});
					}
					catch (ProtocolViolationException value)
					{
						Log.WriteLine(eLog.Developer, fd.aru.EX(), new object[]
						{
						value.ToString()
						});
					}
					result = flag;
				}
			}
			return result;
		}

		/// <summary>
		/// Being async void, this cannot be awaited by callers, and exceptions outside its catches
		/// are not returned to them. It changes shared state only through bpx and the runtimes
		/// list, both under the IDE.Runtimes lock.
		/// </summary>
		public async void DownloadRuntimeFeed(string feedUrl, List<RuntimeEntry> runtimes)
		{
			// When offline, it returns before bpx is incremented, so nothing needs decrementing.
			bool flag = !HttpUtil.CheckForInternetConnection();
			if (flag)
			{
				Log.WriteLine(eLog.Developer, fd.aru.Cu(), Array.Empty<object>());
			}
			else
			{
				// bpx counts feed downloads in progress; every path after this increment must
				// decrement it under the same lock, which the cache folder's catch and both the
				// success and the catch branch below do.
				lock (IDE.Runtimes)
				{
					this.bpx++;
				}
				// text is the feed cache folder. Every cache file below lives here.
				string text = RalvoVel.Combine(new string[]
				{
					MacroExpansion.Expand(fd.aru.bU()),
					fd.aru.bv()
				});

				try
				{
					if (!Directory.Exists(text))
					{
						Directory.CreateDirectory(text);
					}
				}
				catch (Exception ex0)
				{
					Log.WriteLine(eLog.Developer, fd.aru.eC(), new object[]
					{
					ex0.ToString()
					});
					lock (IDE.Runtimes)
					{
						this.bpx--;
					}
					return;
				}
				// When C() is true, B(false) is called and files matching the pattern are copied
				// from a folder built from RuntimeEntry.RequestedRuntime into the cache folder.
				bool flag5 = UserAccountManager.C();
				if (flag5)
				{
					string text2 = RalvoVel.Combine(new string[]
					{
						MacroExpansion.Expand(fd.aru.Cx()),
						fd.aru.CY() + RuntimeEntry.RequestedRuntime,
						fd.aru.bv()
					});
					UserAccountManager.B(false);
					bool flag6 = Directory.Exists(text2);
					if (flag6)
					{
						// An unreadable runtime folder only skips the copy; the feed is still fetched.
						try
						{
							foreach (string text3 in Directory.EnumerateFiles(text2, fd.aru.Ex()))
							{
								try
								{
									string text4 = RalvoVel.Combine(new string[]
									{
										text,
										Path.GetFileName(text3)
									});
									Log.WriteLine(eLog.Developer, fd.aru.EY(), new object[]
									{
									text3,
									text4
									});
									// File.Copy without overwrite throws when the target exists.
									// That exception is swallowed, so files already in the cache
									// are kept.
									File.Copy(text3, text4);
								}
								catch (Exception)
								{
								}
							}
						}
						catch (Exception ex1)
						{
							Log.WriteLine(eLog.Developer, fd.aru.eC(), new object[]
							{
							ex1.ToString()
							});
						}
					}
				}
				// The mask -4096 clears the low 12 bits of the Unix seconds. For example,
				// 1700000000 becomes 1699999744, so requests within one 4096-second window share a
				// URL. Internal developers get -1, which leaves a per-second value.
				long num = (IDE.CurrentUser != null && IDE.CurrentUser.InternalDeveloper) ? -1L : -4096L;
				string requestUrl = string.Format(fd.aru.Ey(), feedUrl, (long)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds & num);
				bool needsDownload = true;
				string cacheFile = null;
				try
				{
					// The cache name is the last segment of the feed URL's path with its extension
					// changed. A URL that fails to parse falls back to a fixed name.
					Uri uri = new Uri(feedUrl);
					string fileName = Path.GetFileName(uri.LocalPath);
					fileName = Path.ChangeExtension(fileName, fd.aru.CS());
					cacheFile = Path.Combine(text, fileName);
				}
				catch (Exception ex)
				{
					Log.WriteLine(eLog.Critical, fd.aru.EZ() + feedUrl + fd.aru.Ez() + ex, Array.Empty<object>());
					cacheFile = fd.aru.BH();
				}
				// With an existing cache, a first request is sent to read the server's headers. If
				// no date header comes back, or the request fails, needsDownload stays true.
				bool flag7 = File.Exists(cacheFile);
				if (flag7)
				{
					FileInfo fileInfo = new FileInfo(cacheFile);
					try
					{
						HttpWebRequest httpWebRequest = UserAccountManager.J(requestUrl) as HttpWebRequest;
						httpWebRequest.Credentials = CredentialCache.DefaultCredentials;
						httpWebRequest.Method = fd.aru.eA();
						httpWebRequest.ContentType = fd.aru.ea();
						httpWebRequest.Accept = fd.aru.ea();
						using (WebResponse response = await httpWebRequest.GetResponseAsync().ConfigureAwait(false))
						{
							var httpWebResponse = (HttpWebResponse)response;
							string text5 = httpWebResponse.Headers.Get(fd.aru.eB());
							if (text5 != null)
							{
								DateTime dateTime;
								DateTime.TryParse(text5, out dateTime);
								// A date that fails to parse is DateTime.MinValue, so this is
								// false and the size check decides. For example, a cache written
								// at 10:00 UTC with a header of 11:00 UTC is downloaded again.
								needsDownload = (fileInfo.LastWriteTimeUtc < dateTime.ToUniversalTime());
								if (!needsDownload)
								{
									string text6 = httpWebResponse.Headers.Get(fd.aru.eb());
									bool flag8 = text6 != null;
									if (flag8)
									{
										long num2;
										long.TryParse(text6, out num2);
										// A size that fails to parse is 0, so any non-empty cache
										// is downloaded again.
										needsDownload = (fileInfo.Length != num2);
									}
								}
							}
						}
					}
					catch (Exception ex2)
					{
						Log.WriteLine(eLog.Developer, fd.aru.eC(), new object[]
						{
						ex2.ToString()
						});
					}
				}
				bool flag9 = needsDownload;
				if (flag9)
				{
					try
					{
						HttpWebRequest httpWebRequest2 = null;
						string body = string.Empty;
						int num3 = 0;
						// At most two requests are made. An HTML-looking body after the first
						// request causes one retry, and the second body is kept whatever it
						// contains.
						while (true)
						{
							httpWebRequest2 = (UserAccountManager.J(requestUrl) as HttpWebRequest);
							httpWebRequest2.Credentials = CredentialCache.DefaultCredentials;
							httpWebRequest2.Method = fd.aru.ec();
							httpWebRequest2.ContentType = fd.aru.ea();
							httpWebRequest2.Accept = fd.aru.ea();
							body = string.Empty;
							if (bqa)
							{
								HttpUtil.LogWebRequest(httpWebRequest2, null);
							}
							using (WebResponse response = await httpWebRequest2.GetResponseAsync().ConfigureAwait(false))
							{
								var httpWebResponse2 = (HttpWebResponse)response;
								using (Stream responseStream = httpWebResponse2.GetResponseStream())
								{
									using (StreamReader sr = new StreamReader(responseStream))
									{
										body = await sr.ReadToEndAsync().ConfigureAwait(false);
									}
								}
								if (HttpUtil.ms_logging)
								{
									HttpUtil.LogHttpResponse(httpWebResponse2, body);
								}
								num3 += 1;
								if (num3 >= 2 || !HttpUtil.IsHTMLResponse(body))
								{
									break;
								}
							}
						}
						if (!string.IsNullOrEmpty(cacheFile))
						{
							// The cache is overwritten with the last body fetched, which may still
							// be HTML after two attempts.
							File.WriteAllText(cacheFile, body);
						}
						bool flag10 = UserAccountManager.bpz && !HttpUtil.ms_logging;
						if (flag10)
						{
							Log.WriteLine(eLog.Developer, fd.aru.cj(), Array.Empty<object>());
							StringReader sr2 = new StringReader(body);
							Queue<string> queue = new Queue<string>(50);
							int num4 = 0;
							string text7;
							while ((text7 = sr2.ReadLine()) != null)
							{
								bool flag11 = num4 >= 50;
								if (flag11)
								{
									queue.Dequeue();
								}
								queue.Enqueue(text7);
								num4++;
							}
							foreach (string arg in queue)
							{
								Log.WriteLine(eLog.Developer, arg, Array.Empty<object>());
							}
						}
					}
					catch (Exception ex3)
					{
						Log.WriteLine(eLog.Developer, fd.aru.eC(), new object[]
						{
						ex3.ToString()
						});
					}
				}
				try
				{
					// Whatever cache file exists is parsed, so an older copy is still used when
					// the download failed. A missing file adds no entries.
					bool flag13 = File.Exists(cacheFile);
					if (flag13)
					{
						string text8 = File.ReadAllText(cacheFile);
						using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(text8)))
						{
							List<RuntimeEntry> list = RuntimeEntry.LoadRuntimeRSS(memoryStream, feedUrl);
							// Appending to the list and passing it to RuntimeFeedManager happen
							// under one lock. Another feed download holding the same lock cannot
							// interleave between the two.
							lock (IDE.Runtimes)
							{
								runtimes.AddRange(list);
								RuntimeFeedManager.SetRuntimeList(feedUrl, runtimes);
							}
						}

					}
					lock (IDE.Runtimes)
					{
						this.bpx--;
					}
				}
				catch (Exception ex4)
				{
					// A parse or read failure is logged, and bpx is still decremented so the
					// in-progress count stays balanced.
					Log.WriteLine(eLog.Developer, fd.aru.eC(), new object[]
					{
					ex4.ToString()
					});
					lock (IDE.Runtimes)
					{
						this.bpx--;
					}
				}
			}
		}

		/// <summary>
		/// Returns null when offline, when the accounts server is unavailable, or on any caught
		/// exception. The refresh token travels in the same header the sign-out request uses, with
		/// an empty body.
		/// </summary>
		public static async Task<TokenRefreshResponse> RefreshTokenAsync(string refreshToken)
		{
			TokenRefreshResponse result;
			TokenRefreshResponse tokenRefreshResponse = null;
			bool flag = HttpUtil.CheckForInternetConnection() && HttpUtil.IsAccountsServerAvailable;
			if (flag)
			{
				try
				{
					WebRequest webRequest = HttpUtil.CreateWebRequest(MacroExpansion.Expand(fd.aru.ed()));
					webRequest.Credentials = CredentialCache.DefaultCredentials;
					webRequest.Method = fd.aru.da();
					webRequest.ContentLength = 0L;
					webRequest.ContentType = fd.aru.EL();
					webRequest.Headers.Add(fd.aru.Ev(), refreshToken);
					if (HttpUtil.ms_logging)
					{
						HttpUtil.LogWebRequest(webRequest as HttpWebRequest, null);
					}
					string body = string.Empty;
					using (WebResponse response = await webRequest.GetResponseAsync().ConfigureAwait(false))
					{
						var httpWebResponse = (HttpWebResponse)response;
						using (Stream responseStream = httpWebResponse.GetResponseStream())
						{
							using (StreamReader sr = new StreamReader(responseStream))
							{
								body = await sr.ReadToEndAsync().ConfigureAwait(false);
							}
						}
						if (HttpUtil.ms_logging)
						{
							HttpUtil.LogHttpResponse(httpWebResponse, body);
						}
						// JsonConvert returns null for a body of JSON null, so a successful call
						// can still yield null.
						tokenRefreshResponse = JsonConvert.DeserializeObject<TokenRefreshResponse>(body);
					}

				}
				catch (WebException ex)
				{
					// As in sign-out, a failure without an HTTP response logs the status 200.
					HttpStatusCode httpStatusCode = (HttpStatusCode)((ex.Response is HttpWebResponse) ? ((int)(ex.Response as HttpWebResponse).StatusCode) : 200);
					Log.WriteLine(eLog.Developer, fd.aru.eE(), new object[]
					{
					httpStatusCode,
					ex.ToString()
					});
				}
				catch (Exception ex2)
				{
					Log.WriteLine(eLog.Developer, fd.aru.ee(), new object[]
					{
					ex2.ToString()
					});
				}
				result = tokenRefreshResponse;
			}
			else
			{
				Log.WriteLine(eLog.Developer, fd.aru.eD(), Array.Empty<object>());
				result = tokenRefreshResponse;
			}
			return result;
		}
	}
}
