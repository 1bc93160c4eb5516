/*
 * Wraps Steamworks.NET for the user layer. Initialise starts Steam only if the platform's native
 * library file exists, and Tick must be called regularly to pump Steam callbacks. GetSessionTicket
 * requests an auth session ticket and holds the caller's callback until Steam answers for that
 * ticket or 20 seconds pass, whichever OnSessionTicketCallback or Tick sees first. A pending
 * callback runs once, with the base64 ticket or an empty string on failure. Shutdown cancels an
 * outstanding ticket before closing the API.
 */
using System;
using Core.CoreOS;
using Steamworks;
using SolbeTec.Core.Utils;

namespace SolbeTec.User.Steam
{
	internal class SteamInterface
	{
		public delegate void SessionTicketCallback(string _sessionTicket);
		
		private static bool m_bInitialised = false;

		private static Callback<GetAuthSessionTicketResponse_t> m_GetSessionTicketCallback;
		
		private static string m_sessionTicket;
		private static HAuthTicket m_hAuthTicket = HAuthTicket.Invalid;
		private static SessionTicketCallback m_ticketCallback;
		private static DateTime m_ticketRequestTime;
		/// <summary>
		/// Seconds Tick waits for Steam's ticket response. A request made at 0 s is abandoned on
		/// the first Tick after 20 s.
		/// </summary>
		private const double kTicketRequestTimeout = 20f;

		public static bool Online;
		
		public static bool IsInitialised { get { return m_bInitialised; } }

		public static void Initialise()
		{
			m_bInitialised = false;

			try
			{
				// Short-circuits so SteamAPI.Init runs only when the library file exists.
				// LibraryPath throws ArgumentException for an unlisted OS type, which this catch
				// does not handle.
				m_bInitialised = LibraryExists() && SteamAPI.Init();
				Log.WriteLine(eLog.Developer, "SteamAPI Init returned : {0}", m_bInitialised); 
			}
			catch (DllNotFoundException e)
			{
				// Steamworks.NET throws an exception if it can't find the native libs
				Log.WriteLine(eLog.Developer, e.Message); 
				return;
			}
			
			if (m_bInitialised == false)
			{
				return;
			}
			
			if (!Packsize.Test())
			{
				Log.WriteLine(eLog.Developer, "You're using the wrong Steamworks.NET Assembly for this platform!"); 
				return;
			}
			
			if (!DllCheck.Test())
			{
				Log.WriteLine(eLog.Developer, "You're using the wrong dlls for this platform!"); 
				return;
			}

			// The ticket response handler is registered only after every check passes.
			m_GetSessionTicketCallback = Callback<GetAuthSessionTicketResponse_t>.Create(OnSessionTicketCallback);
		}

		private static bool LibraryExists()
		{
			var path = LibraryPath();
			// File.Exists resolves this bare file name against the current working directory.
			return System.IO.File.Exists(path);
		}

		private static void OnSessionTicketCallback(GetAuthSessionTicketResponse_t _callback)
		{
			var result = _callback.m_eResult;
			var ticket = _callback.m_hAuthTicket;
			Log.WriteLine(eLog.Developer, "Got Session Ticket callback result:{0} hTicket :{1}", result, ticket);
			
			// Only the response for the most recently requested handle is delivered; responses for
			// older, cancelled handles are ignored.
			if (m_ticketCallback != null && ticket == m_hAuthTicket)
			{
				string ticket64 = result == EResult.k_EResultOK ? m_sessionTicket : String.Empty;
				m_ticketCallback(ticket64);
				m_ticketCallback = null;
			}
		}

		public static ulong GetUserSteamID()
		{
			if (!m_bInitialised)
			{
				return 0;
			}
        	
			CSteamID steamID = SteamUser.GetSteamID();
			Online = true;
			return steamID.m_SteamID;
		}

		public static uint GetAppID()
		{
			if (!m_bInitialised)
			{
				return 0;
			}

			AppId_t appID = SteamUtils.GetAppID();
			return appID.m_AppId;
		}
		
		public static void GetSessionTicket(SessionTicketCallback _callback)
		{
			if (!m_bInitialised)
			{
				m_sessionTicket = string.Empty;
				_callback(m_sessionTicket);
				return;
			}
			
			// Any previous ticket is cancelled before a new one is issued.
			if (m_hAuthTicket != HAuthTicket.Invalid)
			{
				SteamUser.CancelAuthTicket(m_hAuthTicket);
				m_hAuthTicket = HAuthTicket.Invalid;
			}
        	
			byte[] ticket = new byte[1024];
			uint ticketLength;
			m_hAuthTicket = SteamUser.GetAuthSessionTicket(ticket, 1024, out ticketLength);
			// A non-empty ticket is encoded now but delivered only when Steam reports OK; a zero
			// length reports failure at once.
			if (ticketLength > 0)
			{
				m_ticketRequestTime = DateTime.UtcNow;
				m_ticketCallback = _callback;
				m_sessionTicket = Convert.ToBase64String(ticket, 0, (int)ticketLength);
			}
			else
			{
				Log.WriteLine(eLog.Developer, "Session ticket request failed"); 
				m_sessionTicket = string.Empty;
				_callback(m_sessionTicket);
			}
		}

		public static void Tick()
		{
			if (m_bInitialised)
			{
				SteamAPI.RunCallbacks();

				if (m_ticketCallback != null)
				{
					var period = (DateTime.UtcNow - m_ticketRequestTime).TotalSeconds;
					if (period > kTicketRequestTimeout)
					{
						Log.WriteLine(eLog.Developer, "Steam session ticket request timed out"); 
						m_sessionTicket = string.Empty;
						m_ticketCallback(m_sessionTicket);
						m_ticketCallback = null;
					}
				}
			}
		}

		public static void Shutdown()
		{
			if (m_bInitialised)
			{
				if (m_hAuthTicket != HAuthTicket.Invalid)
				{
					SteamUser.CancelAuthTicket(m_hAuthTicket);
					m_hAuthTicket = HAuthTicket.Invalid;
				}
				
				SteamAPI.Shutdown();
				m_bInitialised = false;
			}
		}
		
		private static string LibraryPath()
		{
			var target = global::Core.CoreOS.System.Platform.OSType;
			
			switch (target)
			{
				case global::Core.CoreOS.System.OSType.Windows:
					return "steam_api64.dll";
				case global::Core.CoreOS.System.OSType.MacOS:
					return "libsteam_api.dylib";
				case global::Core.CoreOS.System.OSType.Linux:
					return "libsteam_api.so";
			}

			throw new ArgumentException();
		}
	}
}
