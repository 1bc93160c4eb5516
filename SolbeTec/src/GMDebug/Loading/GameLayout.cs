/*
 * Builds the debugger's picture of a running game from one binary layout message: object events,
 * scripts, function and variable names, room and UI creation code, and timelines. ParseGameLayout
 * checks a header and then reads fixed chunks in order, each tagged with a chunk id, and delegates
 * each chunk to a Read method. Every Read method fills in shared yyScripts entries in the static
 * ProjectDebugInfo by script index and registers lookup keys through AddScriptKey. Init must run
 * before parsing, and Quit drops the shared state afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GMDebug.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GMDebug.Loading
{
	
	internal class GameLayout
	{
		/// <summary>
		/// Chunk ids that _ParseGameLayout expects in the buffer, in the order VMCODE, OBJ, SCRT,
		/// FUNC, CCOD, an optional UICC, then TMLN.
		/// </summary>
		const uint OBJ_CHUNK = 0x4f424a5f;
		const uint SCRT_CHUNK = 0x53435254;
		const uint VMCODE_CHUNK = 0x434F4445;
		const uint FUNC_CHUNK = 0x46554e43;
		const uint CCOD_CHUNK = 0x43434F44;
		const uint UICC_CHUNK = 0x55494343;
		const uint TMLN_CHUNK = 0x544D4C4E;

		/// <summary>
		/// Version codes for the message format. ReadFunctionNames compares VersionCode against
		/// VC_SEQ_INITIAL, and ReadObjects reuses VC_VAR_NAME_LOOKUP and VC_TEXIDS as event group
		/// bounds.
		/// </summary>
		internal const int VC_LAYER_BUILTIN = 5;
		internal const int VC_LOCALS_CHANGED = 6;
		internal const int VC_FPS_BUFFER = 7;
		internal const int VC_SEQ_INITIAL = 10;
		internal const int VC_MEM_OPT = 11;
		internal const int VC_OBJ_KIND = 12;
		internal const int VC_SELF_STRUCT = 13;
		internal const int VC_TEXIDS = 14;
		internal const int VC_VAR_NAME_LOOKUP = 15;
		internal const int VC_SEQINST_BUILTIN = 16;
		internal const int VC_INST_VARSTRING = 17;
		internal const int VC_GLOBAL_VARSTRING = 18;
		internal const int VC_LOCAL_VARSTRING = 19;
		internal const int VC_FLEXPANEL_STRUCT = 20;
		internal const int VC_LAYER_BUILTIN_RVAL = 21;

		/// <summary>
		/// Accepted versions run from 12 to 21 inclusive; anything outside sets the version error
		/// flag.
		/// </summary>
		const int MAX_VERSION_CODE = VC_LAYER_BUILTIN_RVAL;
		const int MIN_VERSION_CODE = 12;

		public List<yyRoom> Rooms;
		public List<yyTimeline> Timelines;

		/// <summary>
		/// Keyed by object ID and replaced by each call to ReadObjects.
		/// </summary>
		public Dictionary<int, yyObject> Objects { get; set; } = null;
		static GameLayout ms_instance = null;
		public static yyDebug ProjectDebugInfo = null;
		public static Keywords Keywords = null;

		/// <summary>
		/// Stays -1 until a message header has been read.
		/// </summary>
		public static int PlatformCode = -1;
		public static uint VersionCode = 0;
		/// <summary>
		/// Win32 is 0 and each following member is one higher, so Mac is 1 and PSP is 2.
		/// </summary>
		public enum ePlatform
		{
			Win32 = 0,
			Mac,
			PSP,
			IOS,
			Android,
			Symbian,
			Linux,
			Winphone,
			Tizen,
			Win8Native,
			WiiU,
			e3DS,
			PSVita,
			BB10,
			PS4,
			PS5,
			XboxOne,
			XboxSeriesXS,
			PS3,
			Wasm,
			TormeVia
		}
		public static GameLayout Instance
		{
			get
			{
				return ms_instance;
			}
		}

		/// <summary>
		/// Must run before ParseGameLayout, which calls through ms_instance and fills
		/// ProjectDebugInfo and Keywords.
		/// </summary>
		public static void Init()
		{
			ms_instance = new GameLayout();
			ProjectDebugInfo = new yyDebug();
			Keywords = new Keywords();
		}

		/// <summary>
		/// Also clears the debugger's variable name table that ReadFunctionNames filled.
		/// </summary>
		public static void Quit()
		{
			GMDebugger.Instance.VariableNameLookup.Clear();
			ProjectDebugInfo = null;
			Keywords = null;
			ms_instance = null;
		}

		/// <summary>
		/// Returns null when no object has the ID.
		/// </summary>
		public yyObject GetObjectFromID(int _id)
		{
			Objects.TryGetValue(_id, out yyObject rVal);
			return rVal;
		}

		/// <summary>
		/// Linear scan by exact name; returns null if Objects is null or nothing matches.
		/// </summary>
		public yyObject FindObject(string _objname)
		{
			return Objects?.Values?.FirstOrDefault(_obj => _obj.Name == _objname);
		}

		/// <summary>
		/// Returns -1 for a null or empty name as well as for a name with no object.
		/// </summary>
		public int GetObjectIndex(string _objName)
		{
			yyObject obj = null;

			if (!string.IsNullOrEmpty(_objName))
			{
				obj = FindObject(_objName);
			}

			if (obj is null)
			{
				return -1;
			}

			return obj.ID;
		}

		public yyTimeline FindTimeline(string _timelineName)
		{
			if(Timelines != null)
			{
				foreach (yyTimeline t in Timelines)
				{
					if (t.Name.Equals(_timelineName))
					{
						return t;
					}
				}
			}

			return null;
		}

		public yyRoom FindRoom(string _roomName)
		{
			foreach(yyRoom r in Rooms)
			{
				if(r.Name.Equals(_roomName))
				{
					return r;
				}
			}

			return null;
		}

		public string GetObjectNameFromId(int id)
		{
			return GetObjectFromID(id)?.Name;
		}

		/// <summary>
		/// Room ids are positions in Rooms, which follow the order rooms were read in
		/// ReadCreationCode.
		/// </summary>
		public string GetRoomNameFromId(int id)
		{
			if (Rooms != null && id >= 0 && id < Rooms.Count)
			{
				return Rooms[id].Name;
			}

			return null;
		}

		/// <summary>
		/// Each object carries fifteen event groups (indices 0 to 14), each a count followed by
		/// that many event entries. Every entry updates the yyScripts at its script index, so
		/// ProjectDebugInfo.Scripts must already hold that index.
		/// </summary>
		public void ReadObjects(DataBuffer _pBuffer)
		{
			 yyDebug pDebugScripts = ProjectDebugInfo;
		
			int numObjects = (int)_pBuffer.ReadU32();
			Objects = new Dictionary<int, yyObject>();

			for (int iObj = 0; iObj < numObjects; iObj++)
			{
				yyObject object_info = new yyObject();
				object_info.ID = (int)_pBuffer.ReadU32();
				object_info.Flags = _pBuffer.ReadU32();
				object_info.SpriteIndex = (int)_pBuffer.ReadU32();
				object_info.MaskIndex = (int)_pBuffer.ReadU32();
				object_info.Depth = (int)_pBuffer.ReadU32();
				object_info.Parent = (int)_pBuffer.ReadU32();
				object_info.Name = _pBuffer.ReadString();
				object_info.Events = new List<yyEvent>[VC_VAR_NAME_LOOKUP];

				for (int nEventID = 0; nEventID <= VC_TEXIDS; nEventID++)
				{
					var events = object_info.Events[nEventID] = new List<yyEvent>();
					int numSubEvents = (int)_pBuffer.ReadU32();

					for (int nSubEvent = 0; nSubEvent < numSubEvents; nSubEvent++)
					{
						yyEvent eventEntry = new yyEvent();

						eventEntry.SubEvent = (int)_pBuffer.ReadU32();
						eventEntry.ScriptIndex = (int)_pBuffer.ReadU32();
						eventEntry.ScriptBaseAddress = _pBuffer.ReadPtr();
						eventEntry.ScriptName = _pBuffer.ReadString();
						eventEntry.Object = object_info;

						// Indexed without a range check; an out-of-range index throws, and
						// ParseGameLayout then logs the error and returns false.
						yyScripts script = pDebugScripts.Scripts[eventEntry.ScriptIndex];

						script.BaseAddress = eventEntry.ScriptBaseAddress; script.OffsetAddress = script.BaseAddress;
						script.Name = eventEntry.ScriptName;
						script.Type = eScriptType.Object;
						script.ResourceName = object_info.Name;

						const string kObjScriptPrepend = "gml_Object_";
						const string kCollisionSplit = "_Collision_";

						// For a collision event, "gml_Object_oPlayer_Collision_oWall" gives
						// resource name "oPlayer" and collision object "oWall". LastIndexOf is
						// used so an object name containing underscores stays whole.
						if (script.Name.StartsWith(kObjScriptPrepend))
						{
							// Extract resource and display name from script.
							if (nEventID == 4)
							{
								// Collision events.
								int col_end = script.Name.LastIndexOf(kCollisionSplit);
								if (col_end >= 0)
								{
									script.ResourceName = script.Name.Substring(kObjScriptPrepend.Length, (col_end - kObjScriptPrepend.Length));
									int col_off = (col_end + kCollisionSplit.Length);
									script.CollisionObjectName = script.Name.Substring(col_off, script.Name.Length - col_off);
								}
							}
							else
							{
								// Not a collision event 
								int res_end = script.Name.LastIndexOf('_');
								// For "gml_Object_oPlayer_Step_0" the last underscore precedes "0"
								// and the one before it precedes "Step", so the resource name
								// becomes "oPlayer".
								if (res_end > 0)
								{
									res_end = script.Name.LastIndexOf('_', res_end - 1);
									if (res_end >= 0)
									{
										script.ResourceName = script.Name.Substring(kObjScriptPrepend.Length, res_end - kObjScriptPrepend.Length);
									}
								}
							}

							// DisplayName drops the prefix, so "gml_Object_oPlayer_Step_0"
							// displays as "oPlayer_Step_0".
							if (script.m_displayName == null)
							{
								// don't overwrite custom display name!
								script.DisplayName = script.Name.Substring(kObjScriptPrepend.Length);
							}
						}

						script.EventId = nEventID;
						script.SubEventId = eventEntry.SubEvent;

						events.Add(eventEntry);

						{
							// create a script key for script:
							if (nEventID == 4/*Collision*/)
							{
								// Collision key joins resource and collision object, for example
								// "oPlayer_oWall".
								string key = string.Format("{0}_{1}", script.ResourceName, script.CollisionObjectName);
								pDebugScripts.AddScriptKey(key, script);
							}
							else
							{
								// Other events are keyed by object name, event id and sub event,
								// for example "oPlayer_3_0".
								string key = string.Format("{0}_{1}_{2}", object_info.Name, script.EventId, script.SubEventId);
								pDebugScripts.AddScriptKey(key, script);
							}
						}
					}
				}

				Objects[object_info.ID] = object_info;
			}
		}

		/// <summary>
		/// Unlike ReadObjects, script ids outside the Scripts list are read and skipped rather than
		/// indexed.
		/// </summary>
		public void ReadScripts(DataBuffer _pBuffer)
		{
			 yyDebug pDebugScripts = ProjectDebugInfo;

			int numScripts = (int)_pBuffer.ReadU32();

			for (int nScript = 0; nScript < numScripts; ++nScript)
			{
				int scriptId = (int)_pBuffer.ReadU32();

				// An id of -1 is followed only by a name, with no addresses to consume.
				if (scriptId == -1)
				{
					_pBuffer.ReadString();	// Name
					continue;
				}

				ulong baseAddress = _pBuffer.ReadPtr();
				ulong OffsetAddress = _pBuffer.ReadPtr();

				string name = _pBuffer.ReadString();

				if (scriptId >= 0 && scriptId < pDebugScripts.Scripts.Count)
				{
					yyScripts script = pDebugScripts.Scripts[scriptId];
					script.BaseAddress = baseAddress;
					script.OffsetAddress = OffsetAddress;

					if (script.m_displayName == null)
					{
						// don't overwrite the custom display name!
						script.DisplayName = name;
					}

					script.Type = eScriptType.Script;
					script.ResourceName = script.DisplayName;

					// Only scripts whose base and offset addresses match get a key. The entry is
					// also written straight into ScriptLookup under the resource name.
					if (script.BaseAddress == script.OffsetAddress)
					{
						pDebugScripts.AddScriptKey(script.ResourceName, script);

						//work around
						pDebugScripts.ScriptLookup[script.ResourceName] = script;
					}
				}
			}
		}

		/// <summary>
		/// Timelines is only allocated when the count is positive; with zero timelines it keeps its
		/// previous value, which FindTimeline tolerates when null.
		/// </summary>
		void ReadTimelineCode(DataBuffer _pBuffer)
		{
			int numTimelines = (int)_pBuffer.ReadU32();
			if (numTimelines > 0)
			{
				yyDebug pDebugScripts = ProjectDebugInfo;
				Timelines = new List<yyTimeline>(numTimelines);

				for (int nTimeline = 0; nTimeline < numTimelines; ++nTimeline)
				{
					string timelinename = _pBuffer.ReadString();
					int numMoments = (int)_pBuffer.ReadU32();

					yyTimeline timeline = new yyTimeline(nTimeline, numMoments);
					timeline.Name = timelinename;

					Timelines.Add(timeline);

					for (int momentIndex = 0; momentIndex < numMoments; ++momentIndex)
					{
						int moment = (int)_pBuffer.ReadU32();
						int scriptIndex = (int)_pBuffer.ReadU32();
						ulong baseAddress = _pBuffer.ReadPtr();

						// Each moment becomes a script named after its step, so moment 30 in
						// timeline "tlIntro" is named "Step 30" and keyed "tlIntro_30".
						yyScripts action = pDebugScripts.Scripts[scriptIndex];

						action.BaseAddress = baseAddress;
						action.OffsetAddress = action.BaseAddress;
						action.Name = string.Format("Step {0}", moment);
						action.Type = eScriptType.TimelineAction;

						timeline.Scripts.Add(action);

						action.ResourceName = timeline.Name;
						action.MomentIndex = momentIndex;

						{
							// create a script key:
							string key = string.Format("{0}_{1}", timeline.Name, moment);
							pDebugScripts.AddScriptKey(key, action);
						}
					}
				}
			}
		}

		/// <summary>
		/// The UI layer name comes from the first GMRoomUI resource in the current project, or is
		/// empty when there is none.
		/// </summary>
		private void ReadUILayersCreationCode(DataBuffer _pBuffer)
		{
			var gmProject = ProjectInfo.Current;
			var firstRoomUI = gmProject?.GetResourcesByType<GMRoomUI>()?.FirstOrDefault();
			string mainUILayerName = (firstRoomUI as GMRoomUI)?.name ?? string.Empty;
			yyDebug pDebugScripts = ProjectDebugInfo;
			// We expect if a GMRoomUI exists that there will at least one item in this chunk.
			int numScripts = (int)_pBuffer.ReadU32();
			for (int i = 0; i < numScripts; i++)
			{
				uint script_id = _pBuffer.ReadU32();
				ulong script_address = _pBuffer.ReadPtr();
				string script_name = _pBuffer.ReadString();
				uint script_offset = _pBuffer.ReadU32();
				if (script_id >= 0 && script_id < pDebugScripts.Scripts.Count)
				{
					yyScripts script = pDebugScripts.Scripts[(int)script_id];
					script.BaseAddress = script_address;
					script.OffsetAddress = script.BaseAddress;
					script.Name = script_name;
					script.Type = eScriptType.UIInstanceCreation;
					pDebugScripts.AddUIInstCCScript(script_name, script);
					script.ResourceName = mainUILayerName;
					script.InstanceName = script.Name;

					// Keys take the form "GMRoomUI_" followed by the instance name.
					string key = string.Format("{0}_{1}", "GMRoomUI", script.InstanceName);
					pDebugScripts.AddScriptKey(key, script);
				}
			}
		}

		/// <summary>
		/// Each room record holds a name, an optional room creation script, and a list of instance
		/// creation scripts; Rooms is rebuilt from scratch on each call.
		/// </summary>
		private void ReadCreationCode(DataBuffer _pBuffer)
		{
			 yyDebug pDebugScripts = ProjectDebugInfo;

			int num_rooms = (int)_pBuffer.ReadU32();
			Rooms = new List<yyRoom>();
			for (int r = 0; r < num_rooms; ++r)
			{
				string room_name = _pBuffer.ReadString();
				yyRoom room_info = new yyRoom(room_name);
				Rooms.Add(room_info);

				uint script_id = _pBuffer.ReadU32();
				// An id of 0xffffffff means no room creation script, and then no address follows.
				// Otherwise room "rm1" gets the name "gml_Room_rm1_Create", the display
				// "rm1.Creation code", and the key "rm1".
				if (script_id != 0xffffffff)
				{
					yyScripts script = pDebugScripts.Scripts[(int)script_id];
					script.BaseAddress = _pBuffer.ReadPtr();
					script.OffsetAddress = script.BaseAddress;
					script.Name = string.Format("gml_Room_{0}_Create", room_name);
					script.DisplayName = string.Format("{0}.Creation code", room_name);
					script.Type = eScriptType.RoomCreation;
					room_info.CreationScripts.Add(script);
					script.ResourceName = room_name;
					pDebugScripts.AddScriptKey(room_name, script);
				}
				
				// Instance creation scripts are keyed by room and instance name, for example
				// "rm1_inst01".
				int num_scripts = (int)_pBuffer.ReadU32();
				for (int i = 0; i < num_scripts; ++i)
				{
					script_id = _pBuffer.ReadU32();
					yyScripts script = pDebugScripts.Scripts[(int)script_id];
					script.BaseAddress = _pBuffer.ReadPtr();
					script.OffsetAddress = script.BaseAddress;
					script.Name = _pBuffer.ReadString();
					// Read so the buffer moves on to the next entry.
					uint script_pos = _pBuffer.ReadU32();
					script.Type = eScriptType.InstanceCreation;
					room_info.CreationScripts.Add(script);
					script.ResourceName = room_name;
					script.InstanceName = script.Name;

					{
						string key = string.Format("{0}_{1}", room_name, script.InstanceName);
						pDebugScripts.AddScriptKey(key, script);
					}
				}

			}
		}

		/// <summary>
		/// Runs first so that script names exist before the later chunks read or overwrite them.
		/// </summary>
		public void ReadVMCode(DataBuffer _pBuffer)
		{
			 yyDebug pDebugScripts = ProjectDebugInfo;

			int numScripts = (int)_pBuffer.ReadU32();

			for (int nScript = 0; nScript < numScripts; ++nScript)
			{
				int scriptIndex = (int)_pBuffer.ReadU32();

				string codeName = _pBuffer.ReadString();

				if (scriptIndex >= 0 && scriptIndex < pDebugScripts.Scripts.Count)
				{
					yyScripts script = pDebugScripts.Scripts[scriptIndex];
					script.Name = codeName;
				}
			}
		}

		/// <summary>
		/// Reads three blocks in order: function names for code hinting, variable id to name pairs,
		/// and, only for some versions, a string table.
		/// </summary>
		public void ReadFunctionNames(DataBuffer _pBuffer)
		{
			{
				// Read function names
				int numFunctions = (int)_pBuffer.ReadU32();
				for (int nFunction = 0; nFunction < numFunctions; nFunction++)
				{
					string functionName = _pBuffer.ReadString();

					// this is for code hinting
					Keywords.Add_Function(functionName);
				}
			}

			{
				// Read variable names lookup 
				int numValues = (int)_pBuffer.ReadU32();
				for(int nValue = 0; nValue < numValues; nValue++)
				{					
					int valueId = _pBuffer.ReadS32();					
					string value = _pBuffer.ReadString();

					GMDebugger.Instance.VariableNameLookup[valueId] = value;
				}
			}

			// Combined with MIN_VERSION_CODE, the string table is present only for versions 12 to
			// 14.
			if (VersionCode >= VC_SEQ_INITIAL && VersionCode < 15)
			{
				int num_strings = (int)_pBuffer.ReadU32();
				for (int s = 0; s < num_strings; s++)
				{
					string buffer = _pBuffer.ReadString();
					ProjectDebugInfo.Add_String(buffer);
				}
			}
		}

		/// <summary>
		/// Any exception thrown during parsing is logged and turned into a false result, so a short
		/// or malformed buffer never propagates out.
		/// </summary>
		public static bool ParseGameLayout(DataBuffer _pBuffer, int _bytesRec, ref bool _bVersionError)
		{
			bool bRet = false;

			try
			{
				bRet = ms_instance._ParseGameLayout(_pBuffer, _bytesRec, ref _bVersionError);
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Developer, "ParseGameLayout: {0}", e.Message);
			}

			return bRet;
		}

		/// <summary>
		/// Header layout: a marker that must equal 2, a command length, the version code, and the
		/// platform code.
		/// </summary>
		private bool _ParseGameLayout(DataBuffer _pBuffer, int _bytesRec, ref bool _bVersionError)
		{
			Console.WriteLine("ParseGameLayout: size={0}", _bytesRec);
			uint magic_marker = _pBuffer.ReadU32();
			if (magic_marker != 2)
			{
				Log.WriteLine(eLog.Critical, "ParseGameLayout: invalid command");
				return false;
			}

			uint command_length = _pBuffer.ReadU32();
			uint VersionCode = _pBuffer.ReadU32();
			PlatformCode = (int)_pBuffer.ReadU32();

			// The local VersionCode shadows the static field, so it is copied across here before
			// the range check. Callers therefore see the received version even when it is
			// rejected.
			GameLayout.VersionCode = VersionCode;
			if (VersionCode < MIN_VERSION_CODE || VersionCode > MAX_VERSION_CODE)
			{
				Log.WriteLine(eLog.Developer, "ParseGameLayout: unsupported data version:{0}, supported range is {1} - {2}", VersionCode, MIN_VERSION_CODE, MAX_VERSION_CODE);
				_bVersionError = true;
				return false;
			}

			uint chunk_id;
			chunk_id = _pBuffer.ReadU32();
			// Every chunk id is checked before its reader runs; a mismatch logs the id in hex and
			// stops the parse.
			if (chunk_id != VMCODE_CHUNK)
			{
				Log.WriteLine(eLog.Critical, "ParseGameLayout: bad CODE:{0:X}", chunk_id);
				return false;
			}
			// Code has to be before FUNC so we can resolve function ids and so OBJ so we can reslove variable ids
			ReadVMCode(_pBuffer);

			chunk_id = _pBuffer.ReadU32();
			if (chunk_id != OBJ_CHUNK)
			{
				Log.WriteLine(eLog.Critical, "ParseGameLayout: bad OBJ_:{0:X}", chunk_id);
				return false;
			}
			ReadObjects(_pBuffer);

			chunk_id = _pBuffer.ReadU32();
			if (chunk_id != SCRT_CHUNK)
			{
				Log.WriteLine(eLog.Critical, "ParseGameLayout: bad SCRT:{0:X}", chunk_id);
				return false;
			}
			ReadScripts(_pBuffer);

			chunk_id = _pBuffer.ReadU32();
			if (chunk_id != FUNC_CHUNK)
			{
				Log.WriteLine(eLog.Critical, "ParseGameLayout: bad FUNC:{0:X}", chunk_id);
				return false;
			}
			ReadFunctionNames(_pBuffer);

			chunk_id = _pBuffer.ReadU32();
			if (chunk_id != CCOD_CHUNK)
			{
				Log.WriteLine(eLog.Critical, "ParseGameLayout: bad CCOD:{0:X}", chunk_id);
				return false;
			}
			ReadCreationCode(_pBuffer);

			chunk_id = _pBuffer.ReadU32();
			// UICC is optional. When it is absent, the id just read must already be TMLN.
			if (chunk_id == UICC_CHUNK)
			{
				ReadUILayersCreationCode(_pBuffer);
				chunk_id = _pBuffer.ReadU32();
			}

			if (chunk_id != TMLN_CHUNK)
			{
				Log.WriteLine(eLog.Critical, "ParseGameLayout: bad TMLN:{0:X}", chunk_id);
				return false;
			}

			// Keep this last.
			ReadTimelineCode(_pBuffer);

			// Runs only after every chunk has registered its scripts.
			ProjectDebugInfo.OrderScripts();

			return true;
		}
	}

	/// <summary>
	/// Name lists used for code hinting. Duplicates are kept, because Add_ appends without
	/// checking.
	/// </summary>
	class Keywords
	{
		public List<string> Functions;
		public List<string> BuiltIn;
		public List<string> VariableNames;

		public Keywords()
		{
			Functions = new List<string>();
			BuiltIn = new List<string>();
			VariableNames = new List<string>();
		}

		public void Add_Function(string _keyword)
		{
			Functions.Add(_keyword);
		}

		public void Add_BuiltIn(string _keyword)
		{
			BuiltIn.Add(_keyword);
		}

		public void Add_Variable(string _keyword)
		{
			VariableNames.Add(_keyword);
		}
	}

	/// <summary>
	/// Pairs a VM address with a script index.
	/// </summary>
	struct VMDebugInfo
	{
		public uint VMAddress { get; set; }
		public int ScriptIndex { get; set; }

		public VMDebugInfo(uint _vmAddress, int _offset)
		{
			VMAddress = _vmAddress;
			ScriptIndex = _offset;

		}

		public override string ToString()
		{
			// Hex formatting: VMAddress 0x1A and ScriptIndex 255 give "0x001a   0000ff", because
			// the second field is padded to width 8.
			return string.Format("0x{0:x4} {1,8:x6}", VMAddress, ScriptIndex);
		}
	}
}
