/*
 * Runs the account login steps against the accounts server: a login with parameters the caller has
 * already prepared, a login with a username and password, and a two-factor step that rewrites the
 * license file. Each step builds a URL-encoded form body, POSTs it and reads the whole reply as
 * text. If HttpUtil.IsHTMLResponse flags the reply, the request is sent once more, so at most two
 * requests go out. Outcomes go to the shared m_state as success, fail or tertiary, with m_tag,
 * m_action_tag, m_user_message and m_login_result holding the reason. Server errors 500, 502 and
 * 503 can fall back to CheckForCachedCredentials.
 */
using SolbeTec.Core.Utils;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using SolbeTec.FileAPI;
using SolbeTec.User.Steam;
using System.Threading.Tasks;

namespace A
{
	partial class UserAccountManager
	{
		//------------------------------------------------------------------
		// Semi-private : Functions called by the Login functions to process the results of a login
		private async Task<SolbeTec.User.eProcessLoginState> ProcessLoginRequestAsync( string params_in )
		{
			// GetInt32 treats its bound as exclusive, so pass_id runs from 0 to Int32.MaxValue -
			// 1. The same value goes into the body and is later handed to A together with the
			// reply.
			Int32 pass_id = RandomNumberGenerator.GetInt32( Int32.MaxValue );
			string plugin_version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
			params_in = string.Format( "{0}&LoginPasstc{1}&client_version={2}&os_platform={3}",
				SolbeTec.Core.Utils.EvdaRenHttpUtility.UrlEncode( params_in ),
				SolbeTec.Core.Utils.EvdaRenHttpUtility.UrlEncode( GetLocalIPAddress() ),
				pass_id,
				SolbeTec.Core.Utils.EvdaRenHttpUtility.UrlEncode( plugin_version ),
				SolbeTec.Core.Utils.EvdaRenHttpUtility.UrlEncode( global::Core.CoreOS.System.Platform.OSTypeName ) );

			// A Steam authentication ticket is added only when the Steam interface is up; without
			// Steam the body carries no ticket.
			if( SteamInterface.IsInitialised )
			{
				params_in += AddAuthenticationTicket();
			}

			params_in += AddSessionID();
			// AddPHash is given the whole body built so far, including the ticket and session ID,
			// so it must stay last; anything appended after it would not be part of what it
			// received.
			params_in += AddPHash( params_in );
			// ContentLength must count bytes, not characters: a password containing "é" adds two
			// bytes to byte_data but only one character to params_in.
			byte[] byte_data = System.Text.Encoding.UTF8.GetBytes( params_in );

			// Loading state
			SolbeTec.User.eProcessLoginState login_state = SolbeTec.User.eProcessLoginState.Incomplete;

			string response = null;

			try
			{
				//add a retry loop for local page resposes which fail with InternalServerError
				int tryCount = 0;
				System.Net.WebRequest req = null;
				// Each pass builds a new request, because a WebRequest that has already been sent
				// cannot be reused.
				while ( true )
				{
					//Create the login web request
					req = HttpUtil.CreateWebRequest( MacroExpansion.Expand( "https://accounts.example/api/user/login/" ) );
					req.Credentials = CredentialCache.DefaultCredentials;
					req.ContentLength = byte_data.Length;
					req.ContentType = "application/x-www-form-urlencoded";
					req.Method = "POST";

					//Write the login params to the web request
					response = string.Empty;
					using( var stream = req.GetRequestStream() )
					{
						stream.Write( byte_data, 0, byte_data.Length );
					}

					if( ms_log_session )
					{
						HttpUtil.LogWebRequest( req as HttpWebRequest, byte_data );
					}

					// GetResponseAsync throws WebException for error statuses, so only successful
					// replies get past this line; failures go to the catch blocks. After
					// ConfigureAwait(false), the rest of the method may run on a thread-pool
					// thread.
					WebResponse rsp = await req.GetResponseAsync().ConfigureAwait(false);

					HttpWebResponse httpResponse = (HttpWebResponse)rsp;
					using( var sr = new StreamReader( httpResponse.GetResponseStream() ) )
					{
						response = await sr.ReadToEndAsync().ConfigureAwait( false );
					}

					if( HttpUtil.ms_logging )
					{
						HttpUtil.LogHttpResponse( httpResponse, response );
					}

					tryCount++;
					httpResponse = null; //make sure it doesn't hang around anymore

					// Example: the first reply is HTML, so tryCount becomes 1 and the loop
					// repeats. The second reply ends the loop at tryCount 2 whether it is HTML or
					// not.
					if ( tryCount >= 2 || !HttpUtil.IsHTMLResponse(response) )
						break; //stop trying
				}

				// Process the response
				login_state = A( response, pass_id, GetLocalIPAddress() );
			}
			catch( WebException ex )
			{
				// With no HTTP response at all, such as a DNS or connection failure, status
				// defaults to OK. That lands in the else branch and is handled as a request
				// problem.
				HttpStatusCode status = ( ex.Response is HttpWebResponse ) ? ( ex.Response as HttpWebResponse ).StatusCode : HttpStatusCode.OK;
				// The range check covers 502 and 503, so together with 500 these three statuses
				// are treated as the server being down; 504 and other codes take the else branch.
				if( ( status == HttpStatusCode.InternalServerError )
				|| ( ( status >= HttpStatusCode.BadGateway ) && ( status <= HttpStatusCode.ServiceUnavailable ) ) )
				{
					//are we already logged in using a cached password?
					if ( m_response_data.ContainsKey( Login.KEY_MASTER_USER ) && m_response_data.ContainsKey( Login.KEY_MASTER_BUILD_VERSION ) && m_response_data.ContainsKey( m_master_session_id_encoded ) )
					{
						//this means that our accounts server is down
						if ( CheckForCachedCredentials() )
						{
							// The cached-credential path is tried only when m_response_data holds
							// the master user, build version and encoded session ID keys.
							login_state = SolbeTec.User.eProcessLoginState.OK;
						}
					}

					// When m_steam_offline is false, this block sets the state to Fail, replacing
					// any OK set above. A cached OK survives only while m_steam_offline is true.
					if ( !m_steam_offline )
					{
						Log.WriteLine( eLog.Critical, "WebException as a result of request to EvdaRen Games server. {0}", ex.ToString() );
						login_state = SolbeTec.User.eProcessLoginState.Fail;

						m_tag = "HTTP_CONNECTION_PROBLEM";
						m_user_message = new String[] { ex.Message };
					}
				}
				else
				{
					// Problem with the request
					Log.WriteLine( eLog.Critical, "WebException as a result of request to EvdaRen Games server. {0}", ex.ToString() );
					login_state = SolbeTec.User.eProcessLoginState.Fail;

					m_tag = "HTTP_CONNECTION_PROBLEM";
					m_user_message = new String[] { ex.Message };
				}
			}
			catch( ProtocolViolationException ex )
			{
				Log.WriteLine( eLog.Critical, "WebException as a result of request to EvdaRen Games server. {0}", ex.ToString() );
				login_state = SolbeTec.User.eProcessLoginState.Fail;
				m_tag = "HTTP_CONNECTION_PROBLEM";
				m_user_message = new String[] { ex.Message };
			}

			// Incomplete is returned only when a 5xx error occurs, m_steam_offline is true and no
			// cached credentials are found.
			return login_state;
		}

		//------------------------------------------------------------------
		private async void ProcessLoginResponseAsync( string params_in )
		{
			// With no internet connection or no accounts server, no request is sent and only
			// cached credentials can complete the login.
			if( HttpUtil.CheckForInternetConnection() && SolbeTec.Core.Utils.HttpUtil.IsAccountsServerAvailable )
			{
				SolbeTec.User.eProcessLoginState result = await ProcessLoginRequestAsync( params_in );
				// The fail-type results store the result in m_login_result before calling
				// GotoFail, so the failure reason can be read later. OK and TwoStep leave
				// m_login_result unchanged.
				switch( result )
				{
					case SolbeTec.User.eProcessLoginState.Fail_MaxDevice:
						m_login_result = result;
						m_state.GotoFail();
						break;
					case SolbeTec.User.eProcessLoginState.Fail:
						m_login_result = result;
						m_state.GotoFail();
						break;
					case SolbeTec.User.eProcessLoginState.OK:
						m_state.GotoSuccess();
						break;
					case SolbeTec.User.eProcessLoginState.TwoStep:
						m_state.GotoTertiary();
						break;
					case SolbeTec.User.eProcessLoginState.TrialExpired:
						m_login_result = result;
						m_state.GotoFail();
						break;
					case SolbeTec.User.eProcessLoginState.LicenseExpired:
						m_login_result = result;
						m_state.GotoFail();
						break;
					// Any other result, including Incomplete, is only logged and m_state is not
					// moved, so the login stays in its current state.
					default:
						Log.WriteLine( eLog.Critical, "Login state not handled {0}", result );
						break;
				}
			}
			else
			{
				// Server unavailable - no point trying again
				if( CheckForCachedCredentials() )
				{
					m_state.GotoSuccess();
				}
				else
				{
					// The same tag is used whether the internet or the accounts server is missing.
					// The action tag depends on whether a master user is already stored.
					m_tag = "ACCOUNTS_SERVER_UNAVAILABLE";
					if( m_response_data.ContainsKey( Login.KEY_MASTER_USER ) )
					{
						string login_params = GetLoginParams();
						if( ms_log_login_details )
						{
							Log.WriteLine( eLog.Critical, "Creating redirect link: {0}", m_response_data[ Login.KEY_MASTER_USER ], Encrypt( GetAttemptHash() ), login_params );
						}
						m_action_tag = "OAUTH_LOGIN";
					}
					else
					{
						Log.WriteLine( eLog.Critical, "Login failed." );
						m_action_tag = "RETRY_LOGIN";
					}
					m_state.GotoFail();
				}
			}
		}

		//------------------------------------------------------------------
		private async void ProcessTwoFactorLogin()
		{
			// The attempt number is kept in a local variable and stored in m_attempt only once the
			// license file has been written.
			Int32 attempt = RandomNumberGenerator.GetInt32( Int32.MaxValue );
			// The attempt field is sent as "number:encrypted hash", for example "12345:" followed
			// by the output of Encrypt(GetAttemptHash()).
			string params_in = string.Format( "session_token={0}&device_id={1}&attempt={2}",
				EvdaRenHttpUtility.UrlEncode( GetCurrentUser().SessionToken ),
				EvdaRenHttpUtility.UrlEncode( GetLocalIPAddress() ),
				string.Format( "{0}:{1}", attempt, Encrypt( GetAttemptHash() ) ) );
			byte[] tbytes = System.Text.Encoding.UTF8.GetBytes( params_in );
			// The state is set to success before the request is sent; every later failure path
			// calls GotoFail to move it out again.
			m_state.GotoSuccess();

			string response = null;

			try
			{
				int tryCount = 0;
				System.Net.WebRequest req = null;
				while ( true )
				{
					//create the login web request
					string url = MacroExpansion.Expand( "https://accounts.example/api/user/subscription/" );
					Log.WriteLine( eLog.Default, "Sending two factor login: " + url );
					req = HttpUtil.CreateWebRequest( url );
					req.Credentials = CredentialCache.DefaultCredentials;
					req.Method = "POST";
					req.ContentLength = tbytes.Length;
					req.ContentType = "application/x-www-form-urlencoded";

					//write the login params to the web request
					response = string.Empty;
					using( var stream = req.GetRequestStream() )
					{
						stream.Write( tbytes, 0, tbytes.Length );
					}

					if( ms_log_session )
					{
						HttpUtil.LogWebRequest( req as HttpWebRequest, tbytes );
					}

					WebResponse rsp = await req.GetResponseAsync().ConfigureAwait(false);

					HttpWebResponse httpResponse = (HttpWebResponse)rsp;
					using( var sr = new StreamReader( httpResponse.GetResponseStream() ) )
					{
						response = await sr.ReadToEndAsync().ConfigureAwait( false );
					}

					if( HttpUtil.ms_logging )
					{
						HttpUtil.LogHttpResponse( httpResponse, response );
					}

					tryCount++;
					httpResponse = null;

					if ( tryCount >= 2 || !HttpUtil.IsHTMLResponse(response) )
						break;
				}

				// Process response
				string message;
				// A reply without the expected parameter ends the step before the license file is
				// touched, so the file on disk is left unchanged.
				if( !ResponseHelper.TryGetResponseParam( response, out message ) )
				{
					if( m_capture_errors )
					{
						m_has_error = true;
						m_error_message = message;
					}
					// No attempt param, probably the update of the subscription failed.
					Log.WriteLine( eLog.Critical, "Failed to update subscription. {0}", response );
					m_state.GotoFail();
					return;
				}

				// The entire reply text becomes the license file, in Create mode. A null request
				// means the write could not even be started.
				IFileRequest file_request = FileSystem.WriteText( GetCurrentUser().LicenseFile, response, eFileMode.Create );
				if( file_request != null )
				{
					// wait() blocks this thread until the write finishes, so Result can be read
					// right after it.
					file_request.wait();
					if( file_request.Result == global::Core.CoreOS.FileAPI.FileError.NoError )
					{
						// Store new hash on success.
						m_attempt = attempt;
						// Storing the attempt only after a successful write keeps m_attempt and
						// the stored value matching the license file now on disk. Update then
						// saves the info file.
						m_response_data[ KEY_MASTER_ATTEMPT_VALUE ] = attempt.ToString();

						// Update stored info file
						Update();

						m_state.GotoSuccess();
					}
					else
					{
						m_tag = "LICENSE_FILE_WRITE_FAILED";
						// The user message carries three parts: the file path, the error name and
						// its numeric code.
						m_user_message = new String[] { GetCurrentUser().LicenseFile, file_request.Result.ToString(), ( (int)file_request.Result ).ToString() };
						Log.WriteLine( eLog.Critical, "Failed to write licence file {0}: {1} ({2})", GetCurrentUser().LicenseFile, file_request.Result, (int)file_request.Result );
						m_state.GotoFail();
					}
				}
				else
				{
					m_tag = "LICENSE_FILE_CREATE_FAILED";
					m_user_message = new String[] { GetCurrentUser().LicenseFile };
					Log.WriteLine( eLog.Critical, "Failed to create licence file {0}", GetCurrentUser().LicenseFile );
					m_state.GotoFail();
				}
			}
			catch( WebException ex )
			{
				// Problem with the request
				Log.WriteLine( eLog.Critical, "WebException as a result of request to EvdaRen Games server. {0}", ex.ToString() );
				m_state.GotoFail();

				m_tag = "HTTP_CONNECTION_PROBLEM";
				m_user_message = new String[] { ex.Message };
			}
			catch( ProtocolViolationException ex )
			{
				Log.WriteLine( eLog.Critical, "WebException as a result of request to EvdaRen Games server. {0}", ex.ToString() );
				m_state.GotoFail();

				m_tag = "HTTP_CONNECTION_PROBLEM";
				m_user_message = new String[] { ex.Message };
			}
		}

		//------------------------------------------------------------------
		private async void ProcessCredentialsLogin( string username, string password )
		{
			// This path never uses cached credentials to succeed: when offline,
			// CheckForCachedCredentials runs but its result is ignored and the state always goes
			// to fail with the OFFLINE_LOGIN action tag.
			bool online = HttpUtil.CheckForInternetConnection();
			if( !online || !HttpUtil.IsAccountsServerAvailable )
			{
				CheckForCachedCredentials();
				m_state.GotoFail();
				if( online )
				{
					m_tag = "ACCOUNTS_SERVER_UNAVAILABLE";
				}
				else
				{
					m_tag = "NO_INTERNET_CONNECTION";
				}
				m_action_tag = "OFFLINE_LOGIN";
				return;
			}

			// With Steam running, a login without an auth ticket is refused before any request is
			// made.
			if( SteamInterface.IsInitialised && string.IsNullOrEmpty( m_steam_auth_ticket ) )
			{
				m_state.GotoFail();
				m_tag = "STEAM_NOT_AUTHENTICATED";
				return;
			}

			Int32 pass_id = RandomNumberGenerator.GetInt32( Int32.MaxValue );
			string plugin_version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
			string encoded_username = EvdaRenHttpUtility.UrlEncode( username );
			string encoded_password = EvdaRenHttpUtility.UrlEncode( password );
			// The encoded username and password are passed to AddCensorship before the body is
			// built or logged.
			HttpUtil.AddCensorship( encoded_username );
			HttpUtil.AddCensorship( encoded_password );
			string params_in = string.Format( "username={0}&password={1}&device_id={2}&machine_name={3}&LoginPass={4}&client_version={5}&os_platform={6}&user={7}",
				encoded_username,
				encoded_password,
				EvdaRenHttpUtility.UrlEncode( GetLocalIPAddress() ),
				EvdaRenHttpUtility.UrlEncode( Environment.MachineName ),
				pass_id,
				EvdaRenHttpUtility.UrlEncode( plugin_version ),
				EvdaRenHttpUtility.UrlEncode( global::Core.CoreOS.System.Platform.OSTypeName ),
				EvdaRenHttpUtility.UrlEncode( m_response_data[ Login.KEY_MASTER_USER ] ) );

			if( SteamInterface.IsInitialised )
			{
				params_in += AddAuthenticationTicket();
			}

			// Unlike ProcessLoginRequestAsync, no session ID is added here. AddPHash still comes
			// last and sees every field before it.
			params_in += AddPHash( params_in );
			byte[] byte_data = System.Text.Encoding.UTF8.GetBytes( params_in );

			try
			{
				int tryCount = 0;
				System.Net.WebRequest req = null;
				while ( true )
				{
					//Create the login web request
					req = HttpUtil.CreateWebRequest( MacroExpansion.Expand( "https://accounts.example/api/user/login/" ) );
					req.Credentials = CredentialCache.DefaultCredentials;
					req.Method = "POST";
					req.ContentLength = byte_data.Length;
					req.ContentType = "application/x-www-form-urlencoded";

					//Write the login params to the web request
					string response = string.Empty;
					using( var stream = req.GetRequestStream() )
					{
						stream.Write( byte_data, 0, byte_data.Length );
					}

					if( ms_log_session )
					{
						// A fresh UTF-8 encoding of params_in is logged; it has the same content
						// as byte_data.
						HttpUtil.LogWebRequest( req as HttpWebRequest, System.Text.Encoding.UTF8.GetBytes( params_in ) );
					}

					WebResponse rsp = await req.GetResponseAsync().ConfigureAwait(false);

					HttpWebResponse httpResponse = (HttpWebResponse)rsp;
					using( var sr = new StreamReader( httpResponse.GetResponseStream() ) )
					{
						response = await sr.ReadToEndAsync().ConfigureAwait( false );
					}

					if( HttpUtil.ms_logging )
					{
						HttpUtil.LogHttpResponse( httpResponse, response );
					}

					tryCount++;
					httpResponse = null;

					// This is the same two-attempt rule written the other way round: only a first
					// HTML reply leads to another request.
					if ( tryCount < 2 && HttpUtil.IsHTMLResponse(response) )
						continue;

					// Process the response
					SolbeTec.User.eProcessLoginState login_state = A( response, pass_id, GetLocalIPAddress() );
					// The fail-type results store the result in m_login_result, as in
					// ProcessLoginResponseAsync. Fail and Fail_MaxDevice share one branch.
					switch( login_state )
					{
						case SolbeTec.User.eProcessLoginState.OK:
							m_state.GotoSuccess();
							break;
						case SolbeTec.User.eProcessLoginState.Fail:
						case SolbeTec.User.eProcessLoginState.Fail_MaxDevice:
							m_login_result = login_state;
							m_state.GotoFail();
							break;
						case SolbeTec.User.eProcessLoginState.TwoStep:
							m_state.GotoTertiary();
							break;
						case SolbeTec.User.eProcessLoginState.TrialExpired:
							m_login_result = login_state;
							m_state.GotoFail();
							break;
						case SolbeTec.User.eProcessLoginState.LicenseExpired:
							m_login_result = login_state;
							m_state.GotoFail();
							break;
						default:
							Log.WriteLine( eLog.Critical, "Login state not handled {0}", login_state );
							break;
					}
					// The loop always ends here once a reply has been handled, so a reply is never
					// processed twice.
					break;
				}
			}
			catch( WebException ex )
			{
				HttpStatusCode status = ( ex.Response is HttpWebResponse ) ? ( ex.Response as HttpWebResponse ).StatusCode : HttpStatusCode.OK;
				if( ( status == HttpStatusCode.InternalServerError )
				|| ( ( status >= HttpStatusCode.BadGateway ) && ( status <= HttpStatusCode.ServiceUnavailable ) ) )
				{
					//are we already logged in using a cached password?
					if ( m_response_data.ContainsKey( Login.KEY_MASTER_USER ) && m_response_data.ContainsKey( Login.KEY_MASTER_BUILD_VERSION ) && m_response_data.ContainsKey( m_master_session_id_encoded ) && CheckForCachedCredentials() )
					{
						// Cached credentials move the state to success with an offline tag. If the
						// block below then runs, it replaces this with fail and a connection tag.
						m_state.GotoSuccess();
						m_tag = "USING_CACHED_CREDENTIALS";
						m_action_tag = "OFFLINE_LOGIN";
					}

					// When m_steam_offline is true, a 5xx error without cached credentials leaves
					// m_state where it was.
					if ( !m_steam_offline )
					{
						Log.WriteLine( eLog.Critical, "WebException as a result of request to EvdaRen Games server. {0}", ex.ToString() );
						m_state.GotoFail();

						m_tag = "HTTP_CONNECTION_PROBLEM";
						m_user_message = new String[] { ex.Message };
					}
				}
				else
				{
					// Problem with the request
					Log.WriteLine( eLog.Critical, "WebException as a result of request to EvdaRen Games server. {0}", ex.ToString() );
					m_state.GotoFail();

					m_tag = "HTTP_CONNECTION_PROBLEM";
					m_user_message = new String[] { ex.Message };
				}
			}
			catch( ProtocolViolationException ex )
			{
				Log.WriteLine( eLog.Critical, "WebException as a result of request to EvdaRen Games server. {0}", ex.ToString() );
				m_state.GotoFail();

				m_tag = "HTTP_CONNECTION_PROBLEM";
				m_user_message = new String[] { ex.Message };
			}
		}
	}
}
