/*
 * Creates debugger instances, defines the event data raised for connection changes and received
 * target state, and saves and loads a cache of watches as JSON. The factory passes creation
 * straight to GMDebugger.CreateInstance. DebuggerCache.Load and Save work as a pair on the same
 * path. Both expand macros in the path before touching the file system, so a path stored with
 * macros resolves the same way in each direction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.GMDebug.Networking;
using SolbeTec.GMDebug.Utils;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;

namespace SolbeTec.GMDebug
{
	internal static class GMDebuggerFactory
	{
		public static IGMDebugger CreateInstance()
		{
			return GMDebugger.CreateInstance();
		}
	}

	// ==========================================================================================================
	// ============================================ Event Args Classes ==========================================
	// ==========================================================================================================

	/// <summary>
	/// Event Args passed for connection events.
	/// </summary>
	internal class ConnectionEventArgs : EventArgs
	{
		public eConnectionState ConnState { get; private set; }
		public bool VersionError { get; private set; }

		/// <summary>
		/// VersionError defaults to false, so only a caller reporting a version problem needs to
		/// pass the second argument.
		/// </summary>
		public ConnectionEventArgs(eConnectionState _connState, bool _bVersionError = false)
		{
			ConnState = _connState;
			VersionError = _bVersionError;
		}
	}

	/// <summary>
	/// Event Args passed when data is received. Holds the state of the target.
	/// </summary>
	internal class ReceivedDataEventArgs : EventArgs
	{
		public TargetState TargetState;

		public ReceivedDataEventArgs(TargetState _state)
		{
			TargetState = _state;
		}
	}
}


namespace SolbeTec.GMDebug.Utils
{
	#region Structs

	#region Settings Data

	[DataContract]
	internal class DebuggerCache
	{
		[DataMember(Name = "watches")]
		public List<WatchCache> Watches { get; set; }

		/// <summary>
		/// Returns null when the existence check reports anything but OK. It also returns null when
		/// the JSON root does not cast to DebuggerCache, since the cast uses 'as'.
		/// </summary>
		public static DebuggerCache Load(string _filename)
		{
			_filename = MacroExpansion.Expand(_filename);
			if (FileSystem.FileExists(_filename, null, null).wait() != FileError.OK)
			{
				return null;
			}

			DebuggerCache retCache = null;
			using (var reader = new System.IO.StreamReader(_filename))
			{
				var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(DebuggerCache), new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings());
				retCache = (serializer.ReadObject(reader.BaseStream) as DebuggerCache);
			}
			return retCache;
		}

		public void Save(string _filename)
		{
			string strData;
			using (var ms = new System.IO.MemoryStream())
			{
				var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(DebuggerCache), new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings());
				serializer.WriteObject(ms, this);

				using (var reader = new System.IO.StreamReader(ms))
				{
					// WriteObject leaves the stream position at its end, so without this seek
					// ReadToEnd would read nothing.
					ms.Seek(0, System.IO.SeekOrigin.Begin);
					strData = reader.ReadToEnd();
				}
			}

			strData = JsonHelper.FormatJson(strData, false);

			_filename = MacroExpansion.Expand(_filename);
			var folder = RalvoVel.GetDirectoryName(_filename);
			// The file is written inside the callback, after the folder check. A missing folder is
			// created and waited on first, so WriteText never targets a folder that the check
			// reported absent.
			FileSystem.DirectoryExists(folder, (_result, _meh) =>
			{
				if ((FileError)_result != FileError.OK)
				{
					FileSystem.CreateDirectory(folder, null, null).wait();
				}
				FileSystem.WriteText(_filename, strData, null, null, eFileMode.Create);
			}, null);
		}
	}

	#endregion
	#endregion
}
