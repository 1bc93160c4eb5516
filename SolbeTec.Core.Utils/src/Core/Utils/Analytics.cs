/*
 * Builds analytics payloads as hand-assembled JSON and sends them over HTTP: events go to the
 * track endpoint, and profile operations go to the engage endpoint. Each event or profile JSON is
 * Base64-encoded, URL-encoded, and placed in the query of a fire-and-forget GET issued from
 * Task.Run. While DistinctID is null or empty, those encoded requests are parked in two locked
 * lists instead of being sent. The first assignment to DistinctID dispatches and clears both
 * lists. Identity is the exception: it POSTs its JSON directly and retries until the body reads
 * "1". The static CPU helpers feed GetMachineInfo, which returns alternating key and value
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Core.CoreOS.System;
namespace SolbeTec.Core.Utils
{
	public class Analytics
	{
		/// <summary>
		/// Backing store for DistinctID; its setter must compare against the old value before
		/// overwriting it.
		/// </summary>
		private string m_distinctID;

		public string Token
		{
			get;
			private set;
		}

		public bool Logging
		{
			get;
			set;
		}

		/// <summary>
		/// Send and DoSendProfile read this to decide whether to send now or queue.
		/// </summary>
		public string DistinctID
		{
			get
			{
				return m_distinctID;
			}
			set
			{
				// Captured before the assignment, so the flush runs whenever the previous ID was
				// null or empty. Assigning any value, even another empty one, at that point sends
				// and clears both queues.
				bool bAssociate = string.IsNullOrEmpty( DistinctID );
				m_distinctID = value;
				if ( bAssociate )
				{
					lock ( QueueEvents )
					{
						foreach ( KeyValuePair<string, string> kvp in QueueEvents )
						{
							// Each queued request gets its own task and is not awaited. Queued
							// payloads were encoded when they were built, so they keep the
							// distinct_id they had then.
							System.Threading.Tasks.Task.Run( () =>
							{
								Http_Get( kvp.Key, kvp.Value );
							} );
						}
						QueueEvents.Clear();
					}

					lock ( QueueProfile )
					{
						foreach ( KeyValuePair<string, string> kvp in QueueProfile )
						{
							System.Threading.Tasks.Task.Run( () =>
							{
								Http_Get( kvp.Key, kvp.Value );
							} );
						}
						QueueProfile.Clear();
					}
				}
			}
		}

		public string AnonID
		{
			get;
			set;
		}

		public string MachineID
		{
			get;
			private set;
		}

		public string ProjectID
		{
			get;
			set;
		}

		public string RuntimeVersion
		{
			get;
			set;
		}

		/// <summary>
		/// Pairs of (endpoint URI, URL-encoded Base64 data) waiting for a DistinctID. The lists
		/// double as their own lock objects, and both are guarded in the setter and when adding.
		/// </summary>
		List<KeyValuePair<string, string>> QueueEvents;
		List<KeyValuePair<string, string>> QueueProfile;

		public Analytics() : this( null, null, null )
		{
		}

		/// <summary>
		/// Token is written into every event and profile payload. The parameterless constructor
		/// passes null for all three values.
		/// </summary>
		public Analytics( string _mixPanelToken, string _machineID, string _anonID )
		{
			Token = _mixPanelToken;
			MachineID = _machineID;
			QueueEvents = new List<KeyValuePair<string, string>>();
			QueueProfile = new List<KeyValuePair<string, string>>();
			AnonID = _anonID;
		}

		// START OF CPU STUFF: COPY PASTA FROM https://stackoverflow.com/questions/850727/how-to-find-cpu-model-on-macos
		[DllImport( "libc", CharSet = CharSet.Ansi )]
		internal static extern int sysctlbyname( [MarshalAs( UnmanagedType.LPStr )] string property, byte[] output, ref long oldLen, IntPtr newp, uint newlen );

		/// <summary>
		/// Uses the usual two-call sysctlbyname pattern. The first call passes a null buffer so
		/// that len receives the required size, and the second fills a buffer of that size. Returns
		/// null if either call returns nonzero. The decoded string keeps the trailing NUL
		/// terminator.
		/// </summary>
		public static string SystemStringInfo( string property )
		{
			long len = 0;
			// Pre-flight call to get the length
			if ( sysctlbyname( property, null, ref len, IntPtr.Zero, 0 ) == 0 )
			{
				// put the data in a buffer
				byte[] output = new byte[len];
				if ( sysctlbyname( property, output, ref len, IntPtr.Zero, 0 ) == 0 )
				{
					return Encoding.UTF8.GetString( output );
				}
			}
			return null;
		}

		/// <summary>
		/// Scans the whole of /proc/cpuinfo, so on multi-core machines the result comes from the
		/// last "model name" line. Returns "" if no such line exists.
		/// </summary>
		private static string GetLinuxCPUInfo()
		{
			string strCPUName = "";
			using ( System.IO.StreamReader r = System.IO.File.OpenText( "/proc/cpuinfo" ) )
			{
				string line;
				while ( ( line = r.ReadLine() ) != null )
				{
					if ( line.Contains( "model name" ) )
					{
						// Takes the text after the first colon, including its leading space; for
						// example "model name : X" gives " X".
						strCPUName = line.Split( ':' )[1];
					}
				}
			}

			return strCPUName;
		}

		private static string GetMacCPUInfo()
		{
			// Strips the NUL terminator that SystemStringInfo leaves in the decoded bytes.
			return SystemStringInfo( "machdep.cpu.brand_string" ).Replace( "\0", "" );
		}

		/// <summary>
		/// Environment.OSVersion.Platform only says Unix or MacOSX, so Platform.OSType separates
		/// macOS from Linux. Any other Unix-like type falls through and returns string.Empty.
		/// </summary>
		public static string GetCPUInfo()
		{
			string theName = string.Empty;

			// cf. https://msdn.microsoft.com/en-us/library/system.environment.osversion(v=vs.110).aspx
			switch ( Environment.OSVersion.Platform )
			{
				case PlatformID.Unix:
				case PlatformID.MacOSX:
					// Well, there are other ways you can do this
					if ( Platform.OSType == Platform.OSTypes.OSX )
					{
						theName = GetMacCPUInfo();
					}
					else if ( Platform.OSType == Platform.OSTypes.Linux )
					{
						theName = GetLinuxCPUInfo();
					}
					break;
				// Otherwise, pull it from the environment...
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.Win32NT:
				case PlatformID.WinCE:
				case PlatformID.Xbox:
					// Can be null if the variable is not set.
					theName = Environment.GetEnvironmentVariable( "PROCESSOR_IDENTIFIER" );
					break;
			}
			return theName;
		}
		// END OF CPU STUFF
		////////////////

		////////////////
		// START OF PVM HTTP STUFF
		private async Task<string> Http_Post( string _uri, string _data )
		{
			// Sends _data as a UTF-8 form-urlencoded POST body. The body is written to the request
			// stream before the response is awaited. Returns the response body on 200, the status
			// code's name for other statuses, and null after logging any exception. Identity
			// relies on these three outcomes in its retry loop.
			try
			{
				byte[] post_bytes = Encoding.UTF8.GetBytes( _data );

				// Create HttpWebRequest
				var webRequest = HttpUtil.CreateWebRequest( string.Format( "{0}", _uri ) );
				webRequest.Credentials = CredentialCache.DefaultCredentials;

				// turn our request string into a byte stream
				webRequest.ContentLength = post_bytes.Length;
				webRequest.ContentType = "application/x-www-form-urlencoded";
				webRequest.Headers.Add( HttpRequestHeader.Accept, "text/plain" );
				webRequest.Method = "POST";

				// now, write that request to the stream
				using ( Stream postStream = webRequest.GetRequestStream() )
				{
					postStream.Write( post_bytes, 0, (int)post_bytes.Length );
				}

				if ( HttpUtil.ms_logging )
				{
					HttpUtil.LogWebRequest( webRequest as HttpWebRequest, post_bytes );
				}

				// grab the response
				HttpWebResponse response = (HttpWebResponse)await webRequest.GetResponseAsync().ConfigureAwait( false );
				string strBody = string.Empty;
				using ( Stream respStream = response.GetResponseStream() )
				{
					using ( StreamReader reader = new StreamReader( respStream ) )
					{
						strBody = await reader.ReadToEndAsync().ConfigureAwait( false );
					}

					if ( HttpUtil.ms_logging )
					{
						HttpUtil.LogHttpResponse( response, strBody );
					}
				}

				if ( response.StatusCode == HttpStatusCode.OK )
				{
					return strBody;
				}

				return response.StatusCode.ToString();
			}
			catch ( Exception e )
			{
				Log.WriteLine( eLog.Developer, "analytics post: {0}", e.ToString() );
				Log.WriteLine( eLog.Developer, "Analytics Exception: {0}", e.ToString() );
			}

			return null;
		}

		private async Task<string> Http_Get( string _uri, string _data )
		{
			try
			{
				// https://api.mixpanel.com/track/?ip=1&data={BASE64}
				var webRequest = HttpUtil.CreateWebRequest( string.Format( "{0}/?data={1}&ip=1", _uri, _data ) );

				HttpWebResponse response = (HttpWebResponse)( await webRequest.GetResponseAsync().ConfigureAwait( false ) );
				string strBody = string.Empty;
				using ( Stream respStream = response.GetResponseStream() )
				{
					using ( StreamReader reader = new StreamReader( respStream ) )
					{
						strBody = await reader.ReadToEndAsync().ConfigureAwait( false );
					}

					if ( HttpUtil.ms_logging )
					{
						HttpUtil.LogHttpResponse( response, strBody );
					}
				}

				if ( response.StatusCode == HttpStatusCode.OK )
				{
					return strBody;
				}

				return response.StatusCode.ToString();
			}
			catch ( Exception e )
			{
				Log.WriteLine( eLog.Developer, "analytics post: {0}", e.ToString() );
				Log.WriteLine( eLog.Developer, "Analytics Exception: {0}", e.ToString() );
			}

			return null;
		}
		// END OF PVM HTTP STUFF
		/////////////////////////

		public List<string> GetMachineInfo()
		{
			List<string> _params = new List<string>();

			// version
			_params.Add( "client_version" );
			System.Version version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
			_params.Add( string.Format( "{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision ) );

			// os
			_params.Add( "os_type" );

			string strOS = string.Empty;

			switch ( Platform.OSType )
			{
				case Platform.OSTypes.OSX:
					strOS = "mac";
					break;
				case Platform.OSTypes.Windows:
					strOS = "windows";
					break;
				case Platform.OSTypes.Linux:
					strOS = "linux";
					break;
				default:
					strOS = "unknown";
					break;
			}

			// A non-empty WINE version replaces the OS name outright.
			string wineVersion = Platform.CheckIfRunningOnWINE();

			if ( !string.IsNullOrEmpty( wineVersion ) )
			{
				strOS = wineVersion;
			}

			_params.Add( strOS );

			// cpu count
			_params.Add( "num_cpu" );
			_params.Add( Environment.ProcessorCount.ToString() );

			// cpu type
			_params.Add( "cpu_type" );
			_params.Add( GetCPUInfo() );

			// culture
			System.Globalization.CultureInfo thisCulture = System.Globalization.CultureInfo.InstalledUICulture;

			// language
			_params.Add( "language" );
			_params.Add( thisCulture.TwoLetterISOLanguageName );

			// country
			string country = "unknown";

			try
			{
				// in mono this call will throw if your LCID is invalid.
				country = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
			}
			catch ( System.ArgumentException )
			{
				// Falls back to a value built from the LCID; an LCID of 1033, for example, gives
				// "unk-1033".
				country = string.Format( "unk-{0}", thisCulture.LCID );
			}

			_params.Add( "country" );
			_params.Add( country );

			// culture
			_params.Add( "culture" );
			_params.Add( thisCulture.ToString() );

			return _params;
		}

		/// <summary>
		/// Returns base64 encoded data also sets json string in _json.
		/// </summary>
		public string ConstructData( string _event, out string json, bool includeTime, params string[] _paramsKeyValue )
		{
			// Returns "" and sets json to "" when there is no connection; Send treats "" as the
			// signal to stop. Otherwise it emits one JSON object with "event" and a "properties"
			// object. Token, distinct_id, machine_id, the entry assembly version and
			// RuntimeVersion are always included, and project_uid only when it is set.
			if ( HttpUtil.CheckForInternetConnection() == false )
			{
				Log.WriteLine( eLog.Verbose, "Analytics :: No Internet connection so bailing." );
				json = "";
				return "";
			}

			StringBuilder sb = new StringBuilder();
			sb.Append( "{" );
			sb.AppendFormat( "\"event\" : \"{0}\",", _event );
			sb.Append( "\"properties\" : {" );
			sb.AppendFormat( "\"token\" : \"{0}\",", Token );
			sb.AppendFormat( "\"distinct_id\" : \"{0}\",", DistinctID );
			sb.AppendFormat( "\"machine_id\" : \"{0}\",", MachineID );
			if ( !string.IsNullOrEmpty( ProjectID ) )
			{
				sb.AppendFormat( "\"project_uid\" : \"{0}\",", ProjectID );
			}
			System.Version version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
			sb.AppendFormat( string.Format( "\"ide_version\" : \"{0}.{1}.{2}.{3}\",", version.Major, version.Minor, version.Build, version.Revision ) );
			sb.AppendFormat( string.Format( "\"runtime_version\" : \"{0}\"", RuntimeVersion ) );
			if ( includeTime )
			{
				sb.AppendFormat( "," );
				// Seconds since the Unix epoch as a double, formatted with the invariant culture
				// so the decimal separator is always a dot.
				sb.AppendFormat( System.Globalization.CultureInfo.InvariantCulture, "\"time\" : \"{0}\"", ( DateTime.UtcNow - new DateTime( 1970, 1, 1 ) ).TotalSeconds );
			}

			if ( _paramsKeyValue != null && _paramsKeyValue.Length > 0 )
			{
				// Reads arguments as key/value pairs. An unpaired last key is dropped, and so is
				// any pair with a null or empty key or value. Each kept pair is preceded by a
				// comma, because runtime_version or time always comes before it.
				for ( int i = 0; i < _paramsKeyValue.Length; i += 2 )
				{
					if ( ( i + 1 ) >= _paramsKeyValue.Length )
						continue;
					if ( string.IsNullOrEmpty( _paramsKeyValue[i] ) )
						continue;
					if ( string.IsNullOrEmpty( _paramsKeyValue[i + 1] ) )
						continue;
					sb.AppendFormat( "," );

					string strValue = _paramsKeyValue[i + 1].Trim();
					// A trimmed value starting with "[" or "{" is inserted as raw JSON. For
					// example ("tags","[1,2]","n","5") yields ,"tags" : [1,2],"n" : "5".
					if ( strValue.StartsWith( "[" ) || strValue.StartsWith( "{" ) )
					{
						sb.AppendFormat( "\"{0}\" : {1}", _paramsKeyValue[i], strValue );
					}
					else
					{
						sb.AppendFormat( "\"{0}\" : \"{1}\"", _paramsKeyValue[i], strValue );
					}
				}
			}

			sb.Append( "}" );
			sb.Append( "}" );

			string stringData = sb.ToString().Replace( "\0", "" );
			json = stringData;

			// Base64 output can contain '+', '/' and '=', which are URL-encoded so they survive as
			// a query value.
			string urlEncodedData = WebUtility.UrlEncode( Convert.ToBase64String( Encoding.UTF8.GetBytes( stringData ) ) );

			return urlEncodedData;
		}

		/// <summary>
		/// Unlike the other senders, this neither checks nor queues on DistinctID. It sends an
		/// $identify event linking _anonID to _distinctID as a POST body.
		/// </summary>
		public void Identity( string _anonID, string _distinctID )
		{
			if ( HttpUtil.CheckForInternetConnection() == false )
				return;

			string uri = "https://api.mixpanel.com/track#create-identity";

			StringBuilder sb = new StringBuilder();
			// The body is "data=" followed by the raw JSON, not Base64.
			sb.Append( "data={" );
			sb.Append( "\"event\" : \"$identify\"," );
			sb.Append( "\"properties\" : {" );
			sb.AppendFormat( "\"$identified_id\" : \"{0}\",", _distinctID );
			sb.AppendFormat( "\"$anon_id\" : \"{0}\",", _anonID );
			sb.AppendFormat( "\"token\" : \"{0}\"", Token );
			sb.Append( "}" );
			sb.Append( "}" );

			string json = sb.ToString().Replace( "\0", "" );
			Task.Run( () =>
			{
				if ( Logging )
				{
					Log.WriteLine( eLog.Verbose, "Analytics :: sending _uri={0} with json={1}", uri, json );
				}

				Task<string> res = null;

				// Up to 10 blocking attempts on a pool thread. A null result from an exception, or
				// a non-OK status name, both differ from "1", so either one triggers another
				// attempt.
				int max_tries = 10;
				do
				{
					res = Http_Post( uri, json );
					res.Wait();
					max_tries--;
				} while ( ( max_tries > 0 ) && res.Result != "1" );
			} );
		}

		/// <summary>
		/// Builds the payload with a timestamp. It queues the payload if DistinctID is still empty;
		/// otherwise it fires the GET without awaiting it.
		/// </summary>
		public void Send( string _event, params string[] _paramsKeyValue )
		{
			string json;
			string uri = "https://api.mixpanel.com/track";

			string urlEncodedData = ConstructData( _event, out json, true, _paramsKeyValue );
			if ( urlEncodedData == "" )
			{
				return;
			}

			// The URI and encoded data are stored, so the later flush in the DistinctID setter can
			// send them unchanged.
			if ( string.IsNullOrEmpty( DistinctID ) )
			{
				lock ( QueueEvents )
				{
					QueueEvents.Add( new KeyValuePair<string, string>( uri, urlEncodedData ) );
				}
			}
			else
			{
				Task.Run( () =>
				{
					if ( Logging )
					{
						Log.WriteLine( eLog.Verbose, "Analytics :: sending _uri={0} with json={1}", uri, json );
					}

					Http_Get( uri, urlEncodedData );

				} );
			}
		}

		/// <summary>
		/// Produces {"$token":...,"$distinct_id":...,"$ip":"1","$&lt;type&gt;" : {...}} and hands
		/// it to DoSendProfile. For example, ProfileSet("name","x") gives "$set" : {"name" : "x"}.
		/// </summary>
		void SendProfileObject( string _type, params string[] _paramsKeyValue )
		{
			if ( HttpUtil.CheckForInternetConnection() == false )
			{
				Log.WriteLine( eLog.Verbose, "Analytics :: No Internet connection so bailing." );
				return;
			}

			StringBuilder sb = new StringBuilder();
			sb.Append( "{" );
			sb.AppendFormat( "\"$token\" : \"{0}\",", Token );
			sb.AppendFormat( "\"$distinct_id\" : \"{0}\",", DistinctID );
			sb.AppendFormat( "\"$ip\" : \"{0}\",", "1" );
			// The doubled brace in the format string emits a single literal "{", which opens the
			// object of operation properties.
			sb.AppendFormat( "\"${0}\" : {{", _type );

			if ( _paramsKeyValue.Length > 0 )
			{
				for ( int i = 0; i < _paramsKeyValue.Length; i += 2 )
				{
					if ( i != 0 )
					{
						sb.AppendFormat( "," );
					}
					if ( ( i + 1 ) >= _paramsKeyValue.Length )
						continue;

					// A null value becomes "". Only a leading "[" is treated as raw JSON here; "{"
					// is not, unlike ConstructData.
					string strValue = ( _paramsKeyValue[i + 1] ?? "" ).Trim();
					if ( strValue.Length > 0 && strValue[0] == '[' )
					{
						sb.AppendFormat( "\"{0}\" : {1}", _paramsKeyValue[i], strValue );
					}
					else
					{
						sb.AppendFormat( "\"{0}\" : \"{1}\"", _paramsKeyValue[i], strValue );
					}
				}
			}

			sb.Append( "}" );
			sb.Append( "}" );

			string json = sb.ToString().Replace( "\0", "" );

			DoSendProfile( json );

		}

		/// <summary>
		/// Writes the keys as a JSON string array; for example, ProfileUnset("a","b") gives
		/// "$unset" : ["a","b"].
		/// </summary>
		void SendProfileList( string _type, params string[] _paramsKey )
		{
			if ( HttpUtil.CheckForInternetConnection() == false )
			{
				Log.WriteLine( eLog.Verbose, "Analytics :: No Internet connection so bailing." );
				return;
			}

			StringBuilder sb = new StringBuilder();
			sb.Append( "{" );
			sb.AppendFormat( "\"$token\" : \"{0}\",", Token );
			sb.AppendFormat( "\"$distinct_id\" : \"{0}\",", DistinctID );
			sb.AppendFormat( "\"$ip\" : \"{0}\",", "1" );
			sb.AppendFormat( "\"${0}\" : [", _type );

			if ( _paramsKey.Length > 0 )
			{
				for ( int i = 0; i < _paramsKey.Length; i++ )
				{
					if ( i != 0 )
					{
						sb.AppendFormat( "," );
					}

					sb.AppendFormat( "\"{0}\"", _paramsKey[i] );
				}
			}

			sb.Append( "]" );
			sb.Append( "}" );

			string json = sb.ToString().Replace( "\0", "" );

			DoSendProfile( json );
		}

		/// <summary>
		/// Encodes the same way as ConstructData, so the queueing and the flush in the DistinctID
		/// setter treat profile and event requests alike.
		/// </summary>
		void DoSendProfile( string _json )
		{
			byte[] bytes = Encoding.UTF8.GetBytes( _json );
			string data = WebUtility.UrlEncode( Convert.ToBase64String( bytes ) );

			string uri = "https://api.mixpanel.com/engage";

			// Profile updates wait in QueueProfile until a DistinctID exists.
			if ( string.IsNullOrEmpty( DistinctID ) )
			{
				lock ( QueueProfile )
				{
					QueueProfile.Add( new KeyValuePair<string, string>( uri, data ) );
				}
			}
			else
			{
				Task.Run( () =>
				{
					if ( Logging )
					{
						Log.WriteLine( eLog.Verbose, "Analytics :: sending profile _event={0} with args={1}", uri, _json );
					}

					Http_Get( uri, data );
				} );
			}
		}

		/// <summary>
		/// Each Profile* wrapper only selects the operation name that SendProfileObject places
		/// after "$".
		/// </summary>
		public void ProfileSet( params string[] _paramsKeyValue )
		{
			SendProfileObject( "set", _paramsKeyValue );
		}

		public void ProfileSetOnce( params string[] _paramsKeyValue )
		{
			SendProfileObject( "set_once", _paramsKeyValue );
		}

		public void ProfileAdd( params string[] _paramsKeyValue )
		{
			SendProfileObject( "add", _paramsKeyValue );
		}

		public void ProfileAppend( params string[] _paramsKeyValue )
		{
			SendProfileObject( "append", _paramsKeyValue );
		}

		public void ProfileUnion( params string[] _paramsKeyValue )
		{
			SendProfileObject( "union", _paramsKeyValue );
		}

		public void ProfileRemove( params string[] _paramsKeyValue )
		{
			SendProfileObject( "remove", _paramsKeyValue );
		}

		public void ProfileUnset( params string[] _paramsKey )
		{
			SendProfileList( "unset", _paramsKey );
		}

		/// <summary>
		/// Passes no arguments, so the payload ends with "$delete" : {}.
		/// </summary>
		public void ProfileDelete()
		{
			SendProfileObject( "delete" );
		}

	}
}
