/*
 * Decodes reply packets from a running game target and feeds the results into the GMDebugger's
 * managers (instances, data structures, textures, buffers, arrays, watches, profiling).
 * ReadResults resets the per-call update flags, reads a leading command code and either loops over
 * a batch of commands or handles a single one; ReadCommandResult then sends each code to a reader
 * that pulls that command's payload from the shared mResultBuffer. Commands carry no length prefix
 * in this code, so each reader must consume exactly its own fields in wire order before the next
 * command code is read. Many layouts depend on GameLayout.VersionCode and on whether the current
 * project is ECMA, so one command can arrive in several shapes. The public flags report which
 * kinds of data changed during the most recent ReadResults call.
 */
using System;
using System.Collections.Generic;

using SolbeTec.GMDebug.Utils;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GMDebug.Loading;
using SolbeTec.Resources;

using eDSType = SolbeTec.GMDebug.Debugger.Types.eDSType;

namespace SolbeTec.GMDebug.Debugger
{
	/// <summary>
	/// Keeps the debugger it fills and the buffer being decoded; mResultBuffer is replaced on each
	/// ReadResults call, so one parser reads one buffer at a time.
	/// </summary>
	class ResponseParser
	{
		GMDebugger m_debugger;
		/// <summary>
		/// The buffer every private reader pulls from; assigned only by ReadResults.
		/// </summary>
		DataBuffer mResultBuffer;

		/// <summary>
		/// Both equal uint.MaxValue, the value the readers below test for missing structure parents
		/// and instance IDs.
		/// </summary>
		public const uint NullStructure = 0xffffffff;
		public const uint NullInstance = 0xffffffff;

		/// <summary>
		/// Reset to false at the start of each ReadResults and only ever OR-ed to true inside that
		/// call, so they describe the last read only.
		/// </summary>
		public bool DataStructuresUpdated { get; private set; }
		public bool TextureDataUpdated { get; private set; }
		public bool WatchesUpdated { get; private set; }
		public bool ProfileDataUpdated { get; private set; }
		public bool InstancesUpdated { get; private set; }
		public bool jsInstancesUpdated { get; private set; }

		public ResponseParser(GMDebugger _debugger)
		{
			m_debugger = _debugger;
		}

		/// <summary>
		/// Returns true if any command in the packet reported data; for a batch of three where only
		/// the ping reports data, the result is still true.
		/// </summary>
		public bool ReadResults(DataBuffer _resultBuffer)
		{
			mResultBuffer = _resultBuffer;
			bool gotData = false;
			DataStructuresUpdated = false;
			TextureDataUpdated = false;
			WatchesUpdated = false;
			ProfileDataUpdated = false;
			InstancesUpdated = false;
			jsInstancesUpdated = false;

			// do we have a batch command or a single command?
			eNetworkCommand cmd = (eNetworkCommand)mResultBuffer.ReadU32();
			// A batch is an S32 count followed by that many command codes, each followed directly
			// by its payload; a count of zero or less reads nothing more.
			if (cmd == eNetworkCommand.eBatchCommand)
			{
				int numCommands = mResultBuffer.ReadS32();
				for (int i = 0; i < numCommands; i++)
				{
					cmd = (eNetworkCommand)mResultBuffer.ReadU32();
					// OR-ing keeps an earlier command's data from being hidden by a later empty
					// reply.
					gotData |= ReadCommandResult(cmd);
				}
			}
			else
			{
				// just a single command
				gotData = ReadCommandResult(cmd);
			}


			return gotData;
		}

		/// <summary>
		/// Each case reads its command's payload and sets the matching update flags; the default
		/// case only logs and reads no payload bytes.
		/// </summary>
		private bool ReadCommandResult(eNetworkCommand _cmd)
		{
			DataBuffer Buff = mResultBuffer;

			bool gotData = false;
			switch (_cmd)
			{
				case eNetworkCommand.eGetFlexPanelInstanceData:
					gotData = ReadFlexPanelInstances();
					DataStructuresUpdated |= gotData;
					break;
				case eNetworkCommand.eGetJSInstanceData:
					gotData = ReadJSInstances();
					DataStructuresUpdated |= gotData;
					jsInstancesUpdated |= gotData;
					break;
				case eNetworkCommand.eGetInstanceData:
					gotData = ReadInstances();
					DataStructuresUpdated |= gotData;
					InstancesUpdated |= gotData;
					break;
				case eNetworkCommand.eGetWatches:
					gotData = ReadWatches();
					DataStructuresUpdated |= gotData;
					WatchesUpdated |= gotData;
					break;
				case eNetworkCommand.eGetArrays:
					gotData = ReadArrays();
					DataStructuresUpdated |= gotData;
					break;
				case eNetworkCommand.eGetStructures:
					gotData = ReadStructures();
					DataStructuresUpdated |= gotData;
					break;
				case eNetworkCommand.eGetTextures:
					// TextureFetchInProgress is cleared whether or not any texture arrived.
					gotData = ReadTextures();
					TextureDataUpdated |= gotData;
					m_debugger.TextureMan.TextureFetchInProgress = false;
					break;
				case eNetworkCommand.eGetBuffers:
					// Buffers, updates and pings set no flags here; ReadPing sets
					// ProfileDataUpdated itself.
					gotData = ReadBuffers();
					break;
				case eNetworkCommand.eGetUpdate:
					gotData = ReadUpdate(Buff);
					break;
				case eNetworkCommand.ePing:
					gotData = ReadPing(Buff);
					break;
				case eNetworkCommand.ePokeStructure:
					gotData = ReadPokeStructureResult();
					DataStructuresUpdated |= gotData;
					break;
				case eNetworkCommand.eGetSelectedInstance:
					gotData = ReadGetSelectedInstance();
					break;
				default:
					System.Console.WriteLine("cmd {0} not implemented", _cmd);
					break;
			}
			return gotData;
		}

		private bool ReadGetSelectedInstance()
		{
			// Payload is one S32 instance ID; the result comes from the debugger accepting it.
			int instance = mResultBuffer.ReadS32();
			return m_debugger.SetSelectedInstanceID(instance);
		}

		private bool ReadPokeStructureResult()
		{
			// One U32 status; only the value 1 counts as success.
			return mResultBuffer.ReadU32() == 1u;
		}

		/// <summary>
		/// Wire order: running flag, ping ID, FPS sample(s), FPS goal, 32- and 64-bit memory use,
		/// tag list, debug output text, then the profile block read by ProfileMan.
		/// </summary>
		bool ReadPing(DataBuffer Buff)
		{
			uint running = Buff.ReadU32();
			uint pingid = Buff.ReadU32();
			// TargetRunning is true when the wire value is 0.
			m_debugger.TargetRunning = running == 0;
			m_debugger.PingReceivedId = pingid;
			// A mismatch is only logged; PingReceivedId has already been updated regardless.
			if (m_debugger.PingSentId != pingid)
			{
				Console.WriteLine("PING ID mismatch: sent:{0}, received:{1}", m_debugger.PingSentId, pingid);
			}

			List<float> fps = new List<float>();
			// From version 7 a U32 count and that many floats are sent, with negatives clamped to
			// zero (samples -1.0 and 59.5 become 0 and 59.5); earlier versions send one integer.
			if (GameLayout.VersionCode >= 7)
			{
				// supply multiple FPS measurements
				uint sampleCount = Buff.ReadU32();
				for (uint i = 0; i < sampleCount; ++i)
				{
					var f = Buff.ReadSingle();
					fps.Add(Math.Max(f, 0.0f));
				}
			}
			else
			{
				// supply a single FPS measurement
				int f = Buff.ReadS32();
				fps.Add(f);
			}
			int fpsGoal = Buff.ReadS32();
			uint MemUsed = Buff.ReadU32();
			UInt64 MemUsed64 = Buff.ReadU64();
			// Both memory figures go to the display, but only the 32-bit one is recorded by the
			// profile manager.
			m_debugger.SetMemDisplay(MemUsed, MemUsed64);
			m_debugger.SetFpsDisplay(fpsGoal, fps);
			m_debugger.ProfileMan.RecordMemoryStats(MemUsed);

			// read tags
			var numTags = Buff.ReadU16();
			// With no tags, SetTagNames receives null rather than an empty array.
			if (numTags > 0)
			{
				var tags = new DebugTag[numTags];
				for (int i = 0; i < numTags; ++i)
				{
					eTagNameType type = (eTagNameType)Buff.ReadU16();
					string name = Buff.ReadStringUTF8();
					tags[i] = new DebugTag(type, name);
				}
				m_debugger.SetTagNames(tags);
			}
			else
			{
				m_debugger.SetTagNames(null);
			}

			string output = Buff.ReadString();
			m_debugger.LogDebugOutput(output);
			// The profile block must be read last since it follows the debug output on the wire.
			bool profileResult = m_debugger.ProfileMan.ReadProfileData(Buff);
			ProfileDataUpdated |= profileResult;

			// The return value ignores profileResult; that result only feeds ProfileDataUpdated.
			return true; // always return true as these messages are sent continuously
		}

		/// <summary>
		/// A nonzero first U32 means the target is stopped; both paths build a new TargetUpdate,
		/// which replaces the debugger's previous one, so this returns true.
		/// </summary>
		private bool ReadUpdate(DataBuffer Buff)
		{
			bool stopped = Buff.ReadU32() != 0;
			TargetUpdate update = null;
			if (stopped)
			{
				update = ReadStoppedUpdate(Buff);
			}
			else
			{
				update = ReadRunningUpdate(Buff);
			}
			m_debugger.TargetUpdate = update;
			return update != null;
		}

		/// <summary>
		/// A running target sends no stack or locals: only globals, data-structure counts and
		/// instance IDs, in that order.
		/// </summary>
		private TargetUpdate ReadRunningUpdate(DataBuffer Buff)
		{
			TargetUpdate Update = new TargetUpdate();
			Update.SetStack(null);
			GetGlobals(Buff, Update);
			GetDSCounts(Buff);
			GetAllInstanceIDs(Buff);
			return Update;
		}

		public yyScripts FindScript(ulong _BaseAddress, ulong _offset)
		{
			return GameLayout.ProjectDebugInfo.FindScript(_BaseAddress, _offset);
		}

		/// <summary>
		/// Wire order: memory use, current script base pointer, then (unless that pointer is
		/// ulong.MaxValue) script offset, self/other, locals, an optional self instance and the
		/// call stack; then globals, debug output, DS counts, instance IDs, render states, surface
		/// IDs and the code error message.
		/// </summary>
		private TargetUpdate ReadStoppedUpdate(DataBuffer Buff)
		{
			TargetUpdate Update = new TargetUpdate();

			// fps/mem info
			UInt32 MemUsed = Buff.ReadU32();
			UInt64 MemUsed64 = Buff.ReadU64();
			m_debugger.SetMemDisplay(MemUsed, MemUsed64);

			ulong ScrBaseAddress = Buff.ReadPtr();
			if (ScrBaseAddress == ulong.MaxValue)
			{
				Update.SetStack(null);
			}
			else
			{
				uint ScrOffsetAddress = Buff.ReadU32();

				// ECMA projects send self and other as full RValues; otherwise each is an instance
				// ID that may be followed by an RValue.
				if (ProjectManager.Current.isEcma)
				{
					Update.Self_RVal = ReadRValueFromBuffer(Buff);
					Update.Other_RVal = ReadRValueFromBuffer(Buff);
				}
				else
				{
					// Getting self/other
					Update.Self = ReadInstanceIDFromBuffer(Buff, ref Update.Self_RVal);
					Update.Other = ReadInstanceIDFromBuffer(Buff, ref Update.Other_RVal);
				}

				// Script and Address must be set before GetLocals, which uses them to fill the
				// .ScriptName and .PC pseudo-locals.
				Update.Script = FindScript(ScrBaseAddress, ScrOffsetAddress);
				Update.Address = ScrOffsetAddress;

				GetLocals(Buff, Update);

				// A nonzero flag means a serialized instance follows, which GetSelf registers
				// under Update.Self.
				uint have_self = Buff.ReadU32();
				if (have_self != 0)
				{
					GetSelf(Buff, Update);
				}

				// Read after the locals because it appends argument locals and passes
				// Update.Locals into the first stack entry.
				GetCallStack(Buff, Update);

			}

			GetGlobals(Buff, Update);
			string debugOutput = Buff.ReadString();
			m_debugger.LogDebugOutput(debugOutput);

			GetDSCounts(Buff);
			GetAllInstanceIDs(Buff);
			GetRenderStates(Buff);
			GetSurfaceIds(Buff);

			// if there's a code error, get the message
			string codeErrorMsg = Buff.ReadString();
			Update.SetCodeErrorMsg(codeErrorMsg);

			return Update;
		}

		private void GetSelf(DataBuffer _Buff, TargetUpdate _Update)
		{
			uint instanceId = _Update.Self;
			// The yyInstance constructor reads its own fields from the buffer, advancing it past
			// the instance.
			yyInstance instance = new yyInstance(_Buff, this);
			m_debugger.InstanceMan.AddInstance(instanceId, instance);
		}

		private void GetGlobals(DataBuffer Buff, TargetUpdate Update)
		{
			// With a zero count no VariableManager is created, so Update.Globals keeps whatever
			// TargetUpdate starts with.
			uint globalCount = Buff.ReadU32();
			if (globalCount > 0)
			{
				Update.Globals = new VariableManager();
				for (int i = 0; i < globalCount; i++)
				{
					string globalVarName;
					RValue rval = ReadGlobalRValue(Buff, out globalVarName);

					var vc = Update.Globals.Add(globalVarName);
					vc.SetValue(rval);
				}
			}
		}

		/// <summary>
		/// Adds four read-only pseudo-locals (.ScriptName, .PC, .Self, .Other) ahead of the
		/// localCount real locals read from the buffer.
		/// </summary>
		private void GetLocals(DataBuffer Buff, TargetUpdate Update)
		{
			uint localCount = Buff.ReadU32();
			Update.Locals = new List<Variable>();

			var scriptNameLocal = Update.AddLocal(".ScriptName");
			scriptNameLocal.userCode = false;
			scriptNameLocal.type = eVariableKind.String;
			scriptNameLocal.ReadOnly = true;
			var logicPointerLocal = Update.AddLocal(".PC");
			logicPointerLocal.userCode = false;
			logicPointerLocal.type = eVariableKind.String;
			logicPointerLocal.ReadOnly = true;
			var selfIdLocal = Update.AddLocal(".Self");
			selfIdLocal.userCode = false;
			selfIdLocal.type = eVariableKind.Real;
			selfIdLocal.ReadOnly = true;
			var otherIdLocal = Update.AddLocal(".Other");
			otherIdLocal.userCode = false;
			otherIdLocal.type = eVariableKind.Real;
			otherIdLocal.ReadOnly = true;

			if (Update.Script == null)
			{
				scriptNameLocal.stringvalue = "<none>";
				logicPointerLocal.stringvalue = "<none>";
				selfIdLocal.stringvalue = "<none>";
				otherIdLocal.stringvalue = "<none>";
			}
			else
			{
				scriptNameLocal.stringvalue = "\"" + Update.Script.DisplayName + "\"";
				// The PC is shown as eight hex digits, e.g. address 0x1A2B becomes "00001A2B".
				logicPointerLocal.stringvalue = string.Format("{0:X8}", Update.Address);
				if (ProjectManager.Current.isEcma)
				{
					selfIdLocal.SetValue(Update.Self_RVal);
					otherIdLocal.SetValue(Update.Other_RVal);
				}
				else if (GameLayout.VersionCode >= 13)
				{
					// Self / Other can be RValues (e.g. struct instance)
					if (Update.Self != uint.MaxValue)
					{
						// A real ID is shown as an instance reference; uint.MaxValue means
						// ReadInstanceIDFromBuffer read an RValue instead, which is shown as that
						// value.
						selfIdLocal.value = Update.Self;
						selfIdLocal.fixedViewType = VarModel.eViewType.VIEW_AS_INSTANCE;
					}
					else
					{
						selfIdLocal.SetValue(Update.Self_RVal);
					}
					if (Update.Other != uint.MaxValue)
					{
						otherIdLocal.value = Update.Other;
						otherIdLocal.fixedViewType = VarModel.eViewType.VIEW_AS_INSTANCE;
					}
					else
					{
						otherIdLocal.SetValue(Update.Other_RVal);
					}
				}
				else
				{
					// Self / Other are instance IDs
					selfIdLocal.value = Update.Self;
					selfIdLocal.fixedViewType = VarModel.eViewType.VIEW_AS_INSTANCE;
					otherIdLocal.value = Update.Other;
					otherIdLocal.fixedViewType = VarModel.eViewType.VIEW_AS_INSTANCE;
				}
			}

			for (int i = 0; i < localCount; i++)
			{
				string name;
				// When the script's BaseAddress differs from its OffsetAddress, the name passed
				// along is "gml_Script_" plus ResourceName instead of Name.
				string scrName = Update.Script != null ? Update.Script.Name : null;
				if (Update.Script != null && Update.Script.BaseAddress != Update.Script.OffsetAddress)
				{
					scrName = "gml_Script_" + Update.Script.ResourceName;
				}
				RValue value = ReadLocalVariableFromBuffer(Buff, scrName, out name);
				// The value is always consumed so the buffer stays in step, but entries with an
				// empty name are not listed.
				if (!string.IsNullOrEmpty(name))
				{
					Variable val = new Variable(name);
					val.SetValue(value);
					Update.Locals.Add(val);
				}
			}
		}

		/// <summary>
		/// Reads the current frame's arguments and then each outer frame; a leading argument count
		/// of uint.MaxValue ends the stack data and leaves the stack untouched.
		/// </summary>
		private void GetCallStack(DataBuffer Buff, TargetUpdate Update)
		{
			uint numArgs = Buff.ReadU32();
			if (numArgs == uint.MaxValue) // this means "no more stack info"
			{
				return;
			}

			List<StackEntry> callStack = new List<StackEntry>();
			List<RValue> args = new List<RValue>();
			List<string> scriptArgumentNames = (Update.Script != null) ? Update.Script.ArgumentNames : null;

			for (int a = 0; a < numArgs; a++)
			{
				RValue rval = ReadRValueFromBuffer(Buff);
				args.Add(rval);

				// add a local var that holds the argument, as the frame we're stepping into won't expose these variables directly
				string argName;
				// Arguments take the script's declared names where available, else "argumentN"; a
				// script declaring only "x" and receiving two arguments yields locals x and
				// argument1.
				if (scriptArgumentNames != null && a < scriptArgumentNames.Count)
				{
					argName = scriptArgumentNames[a];
				}
				else
				{
					argName = "argument" + a;
				}
				var v = Update.AddLocal(argName);
				v.SetValue(rval);
			}

			// The current frame becomes a stack entry only when its script was found.
			if (Update.Script != null)
			{
				StackEntry first = new StackEntry(Update.Script, Update.Address, args, Update.Locals, Update.Self);
				callStack.Add(first);
			}

			// Each outer frame: script pointer and offset, self and other, an argument list, then
			// a local list.
			uint numStack = Buff.ReadU32();
			for (int s = 0; s < numStack; s++)
			{
				// Each frame gets its own four pseudo-variables; name and PC are filled only when
				// the frame's script is found.
				Variable nameVar = new Variable(".ScriptName", eVariableKind.String);
				Variable logicPtrVar = new Variable(".PC", eVariableKind.String);
				Variable selfIdVar = new Variable(".Self", eVariableKind.Real);
				Variable otherIdVar = new Variable(".Other", eVariableKind.Real);

				ulong scrBase = Buff.ReadPtr();
				uint scrOffset = Buff.ReadU32();

				RValue selfRV = new RValue(), otherRV = new RValue();
				uint selfId = ReadInstanceIDFromBuffer(Buff, ref selfRV);
				uint otherId = ReadInstanceIDFromBuffer(Buff, ref otherRV);
				selfIdVar.value = selfId;
				selfIdVar.fixedViewType = VarModel.eViewType.VIEW_AS_INSTANCE;
				otherIdVar.value = otherId;
				otherIdVar.fixedViewType = VarModel.eViewType.VIEW_AS_INSTANCE;
				// From version 13 an ID of uint.MaxValue is replaced by the RValue read after it.
				if (GameLayout.VersionCode >= 13)
				{
					if (selfId == uint.MaxValue)
						selfIdVar.SetValue(selfRV);
					if (otherId == uint.MaxValue)
						otherIdVar.SetValue(otherRV);
				}

				args.Clear();
				numArgs = Buff.ReadU32();
				for (int a = 0; a < numArgs; a++)
				{
					RValue rval = ReadRValueFromBuffer(Buff);
					args.Add(rval);
				}

				uint numLocal = Buff.ReadU32();
				// Capacity reserves room for the four pseudo-variables added ahead of the real
				// locals.
				List<Variable> localVars = new List<Variable>((int)numLocal + 4);
				localVars.Add(nameVar);
				localVars.Add(logicPtrVar);
				localVars.Add(selfIdVar);
				localVars.Add(otherIdVar);

				yyScripts scr = FindScript(scrBase, scrOffset);
				string scriptName = scr != null ? scr.Name : null;
				for (int v = 0; v < numLocal; v++)
				{
					string name;
					RValue value = ReadLocalVariableFromBuffer(Buff, scriptName, out name);
					if (!string.IsNullOrEmpty(name))
					{
						Variable val = new Variable(name);
						val.SetValue(value);
						localVars.Add(val);
					}
				}

				// Frames whose script cannot be found are still fully read but not added to the
				// stack.
				if (scr != null)
				{
					nameVar.stringvalue = "\"" + scr.DisplayName + "\"";
					logicPtrVar.stringvalue = string.Format("{0:X8}", scrOffset);

					StackEntry entry = new StackEntry(scr, scrOffset, args, localVars, selfId);
					callStack.Add(entry);
				}
			}

			// Set even when no frame was added, giving an empty list rather than null.
			Update.SetStack(callStack);
		}

		/// <summary>
		/// Each entry is a pointer-sized key and an exists flag, followed by instance data only
		/// when the flag is nonzero; missing instances are stored as null entries.
		/// </summary>
		private bool ReadJSInstances()
		{
			DataBuffer Buff = mResultBuffer;

			// get the count
			int count = Buff.ReadS32();
			for (int i = 0; i < count; i++)
			{
				UInt64 addr = Buff.ReadPtr();
				uint exists = Buff.ReadU32();
				if (exists != 0)
				{
					yyInstance inst = new yyInstance(Buff, false, this);
					m_debugger.InstanceMan.AddInstance(addr, inst);
				}
				else
				{
					Console.WriteLine("No Instance exists for id:{0}", addr);
					m_debugger.InstanceMan.AddInstance(addr, (yyInstance)null);
				}
			}
			// True whenever entries were present, even if every one was missing.
			return count > 0;
		}

		/// <summary>
		/// Same layout as ReadJSInstances, stored in the flex panel set and without logging missing
		/// entries.
		/// </summary>
		private bool ReadFlexPanelInstances()
		{
			DataBuffer Buff = mResultBuffer;

			// get the count
			int count = Buff.ReadS32();
			for (int i = 0; i < count; i++)
			{
				UInt64 addr = Buff.ReadPtr();
				uint exists = Buff.ReadU32();
				if (exists != 0)
				{
					yyInstance inst = new yyInstance(Buff, false, this);
					m_debugger.InstanceMan.AddFlexPanelInstance(addr, inst);
				}
				else
				{
					m_debugger.InstanceMan.AddFlexPanelInstance(addr, null);
				}
			}
			return count > 0;
		}

		/// <summary>
		/// Entries carry a 32-bit ID; present instances are stored under the ID read from their own
		/// data, missing ones under the header ID.
		/// </summary>
		private bool ReadInstances()
		{
			DataBuffer Buff = mResultBuffer;

			// get the count
			int count = Buff.ReadS32();
			for (int i = 0; i < count; i++)
			{
				uint addr = Buff.ReadU32();
				uint exists = Buff.ReadU32();
				if (exists != 0)
				{
					yyInstance inst = new yyInstance(Buff, this);
					m_debugger.InstanceMan.AddInstance(inst.ID, inst);
				}
				else
				{
					Console.WriteLine("No Instance exists for id:{0}", addr);
					m_debugger.InstanceMan.AddInstance(addr, (yyInstance)null);
				}
			}
			return count > 0;
		}

		/// <summary>
		/// Each entry is a kind, an index and a start index, followed by the kind-specific payload;
		/// a kind not listed in the switch reads nothing more.
		/// </summary>
		private bool ReadStructures()
		{
			DataBuffer Buff = mResultBuffer;

			// get the count
			int count = Buff.ReadS32();
			for (int i = 0; i < count; i++)
			{
				uint kind = Buff.ReadU32();
				int index = (int)Buff.ReadU32();
				int startIndex = (int)Buff.ReadU32();

				switch ((eDSType)kind)
				{
					case eDSType.eDS_List:
						GetDSList(Buff, index, startIndex);
						break;
					case eDSType.eDS_Map:
						GetDSMap(Buff, index, startIndex);
						break;
					case eDSType.eDS_Stack:
						GetDSStack(Buff, index, startIndex);
						break;
					case eDSType.eDS_Queue:
						GetDSQueue(Buff, index, startIndex);
						break;
					case eDSType.eDS_Priority:
						GetDSPriorityQueue(Buff, index, startIndex);
						break;
					case eDSType.eDS_Grid:
						GetDSGrid(Buff, index, startIndex);
						break;
				}
			}
			return count != 0;
		}

		private bool ReadTextures()
		{
			DataBuffer Buff = mResultBuffer;
			// With no buffer set, no count is read and nothing is reported.
			if (Buff == null)
				return false;

			// get the count
			int count = Buff.ReadS32();

			for (int i = 0; i < count; i++)
			{
				int index = Buff.ReadS32();
				// A negative index carries no further fields for that entry.
				if (index >= 0)
				{
					int surfID = Buff.ReadS32();
					uint width = Buff.ReadU32();
					uint height = Buff.ReadU32();

					uint reqSize = Buff.ReadU32();
					yyTexture texture = m_debugger.TextureMan.AddTexture(index, surfID);
					// reqSize bytes of pixel data are read after the texture is registered and
					// then passed to Set with the width and height.
					byte[] bytes = Buff.ReadBytes(reqSize);

					texture.Set(width, height, bytes, false);

					Console.WriteLine("received tex: surf:{0}:tex{1} size:{2}x{3}", surfID, index, width, height);
				}
			}
			return count > 0;
		}

		private bool ReadBuffers()
		{
			DataBuffer Buff = mResultBuffer;

			// get the count
			int count = Buff.ReadS32();
			for (int i = 0; i < count; i++)
			{
				int index = Buff.ReadS32();
				uint type = Buff.ReadU32();
				// A type of 0xFFFFFFFF marks an invalid buffer with no further fields for that
				// entry.
				if (type == 0xFFFFFFFF)
				{
					m_debugger.BufferMan.AddInvalidBuffer(index);
					continue;
				}
				uint alignment = Buff.ReadU32();
				uint size = Buff.ReadU32();
				uint position = Buff.ReadU32();
				uint dataSize = Buff.ReadU32();
				uint reqSize = Buff.ReadU32();

				yyBuffer buffer = m_debugger.BufferMan.AddBuffer(index);
				buffer.Set(type, alignment, size, position);
				// reqSize bytes are read from the stream, while dataSize is passed separately to
				// SetData.
				byte[] bytes = Buff.ReadBytes(reqSize);
				buffer.SetData(bytes, dataSize);
			}
			return count > 0;
		}

		private bool ReadArrays()
		{
			DataBuffer Buff = mResultBuffer;

			// get the count
			int count = Buff.ReadS32();
			for (int i = 0; i < count; i++)
			{
				// Each array is a pointer-sized ID, two S32 fields, an element count and that many
				// RValues.
				ulong id = Buff.ReadPtr();
				int offset = Buff.ReadS32();
				int size = Buff.ReadS32();
				int arraySize = Buff.ReadS32();
				List<RValue> array = new List<RValue>(arraySize);
				for (int j = 0; j < arraySize; j++)
				{
					RValue rval = ReadRValueFromBuffer(Buff);
					array.Add(rval);
				}

				m_debugger.ArrayMan.AddArray(id, array);
			}
			return count != 0;
		}

		private bool ReadWatches()
		{
			DataBuffer Buff = mResultBuffer;
			// get the count
			int count = Buff.ReadS32();
			for (int i = 0; i < count; i++)
			{
				// Each result is a watch key followed by its value, handed to the watch manager.
				uint iUniqueKey = Buff.ReadU32();
				// read value
				RValue val = ReadRValueFromBuffer(Buff);

				m_debugger.m_watchManager.ApplyWatchResult(iUniqueKey, val);
			}
			return count > 0;
		}

		private void GetAllInstanceIDs(DataBuffer Buff)
		{
			InstanceManager instMan = m_debugger.InstanceMan;
			// Pairs of instance ID and object index follow the count.
			uint instanceCount = Buff.ReadU32();
			for (int i = 0; i < instanceCount; i++)
			{
				uint id = Buff.ReadU32();
				uint objIndex = Buff.ReadU32();
				instMan.AddInstanceID(id, objIndex);
			}
		}
		private void GetRenderStates(DataBuffer Buff)
		{
			m_debugger.RenderStateMan.ReadRenderStates(Buff);
		}
		private void GetSurfaceIds(DataBuffer Buff)
		{
			m_debugger.TextureMan.ReadSurfaceIds(Buff);
		}

		private void GetDSCounts(DataBuffer Buff)
		{
			// Counts arrive in the order list, stack, map, queue, priority, grid, which is not the
			// order of the switch in ReadStructures.
			uint list = Buff.ReadU32();
			uint stack = Buff.ReadU32();
			uint map = Buff.ReadU32();
			uint queue = Buff.ReadU32();
			uint priority = Buff.ReadU32();
			uint grid = Buff.ReadU32();

			DSStructureManager mgr = m_debugger.StructureManager;
			mgr.SetCount(eDSType.eDS_List, list);
			mgr.SetCount(eDSType.eDS_Stack, stack);
			mgr.SetCount(eDSType.eDS_Map, map);
			mgr.SetCount(eDSType.eDS_Queue, queue);
			mgr.SetCount(eDSType.eDS_Priority, priority);
			mgr.SetCount(eDSType.eDS_Grid, grid);
		}

		/// <summary>
		/// From version 13 an ID of uint.MaxValue is followed by an RValue written into _rval;
		/// otherwise _rval is left as the caller passed it.
		/// </summary>
		public static uint ReadInstanceIDFromBuffer(DataBuffer _buffer, ref RValue _rval)
		{
			uint id = _buffer.ReadU32();
			if ((GameLayout.VersionCode >= 13) && (id == uint.MaxValue))
			{
				_rval = ReadRValueFromBuffer(_buffer);
			}
			return id;
		}
		public static RValue ReadRValueFromBuffer(DataBuffer Buff)
		{
			RValue rval = new RValue();

			uint kind = Buff.ReadU32();
			// The mask clears the top four bits to choose the case, while rval.kind keeps the full
			// value read.
			eVariableKind vkind = (eVariableKind)(kind & 0x0FFFFFFFu);

			rval.kind = kind;

			switch (vkind)
			{
				case eVariableKind.String:
					rval.str = Buff.ReadStringUTF8();
					break;

				case eVariableKind.Real:
				case eVariableKind.Bool:
					rval.val = Buff.ReadDouble();
					break;
				case eVariableKind.Array:
				case eVariableKind.Pointer:
				case eVariableKind.Int64:
				case eVariableKind.Ref:
					// These kinds carry one pointer-sized value, stored in arrayID.
					rval.arrayID = Buff.ReadPtr();
					break;
				case eVariableKind.Object:
					rval.arrayID = Buff.ReadPtr();
					rval.objKind = Buff.ReadS32();
					break;
				case eVariableKind.Int32:
					// The S32 is sign-extended, so -1 is stored as 0xFFFFFFFFFFFFFFFF.
					rval.arrayID = (ulong)Buff.ReadS32();
					break;
				case eVariableKind.Undefined:
					// Undefined carries no payload; only the display text is set.
					rval.str = "<undefined>";
					break;
				default:
					// Unrecognised kinds read no payload bytes.
					rval.kind = 21; // 21 = unknown
					break;
			}

			return rval;
		}

		/// <summary>
		/// From version 15, an ID of -1 (from version 18) is followed by the name; other IDs below
		/// 100000 are shifted up before lookup, so 42 becomes 100042. Older versions shift down
		/// instead, so 100042 becomes string table index 42. The value follows in every case.
		/// </summary>
		public RValue ReadGlobalRValue(DataBuffer Buff, out string _name)
		{
			int id = (int)Buff.ReadU32();
			if (GameLayout.VersionCode >= 15)
			{
				_name = null;
				if ((id == -1) && (GameLayout.VersionCode >= 18))
				{
					// name is provided
					_name = Buff.ReadString();
				}
				else
				{
					// build-time generated name from lookup table
					if (id < 100000)
					{
						id = id + 100000; // fixup for structure manager usage
					}
					m_debugger.VariableNameLookup.TryGetValue(id, out _name);
				}
				if (string.IsNullOrEmpty(_name))
				{
					_name = "<unknown>"; // required for global variables to be able to be created in the interpreter!
				}
			}
			else
			{
				// strip the high bits to get the string index
				if (id >= 100000)
				{
					id = id - 100000;
				}

				yyDebug db = GameLayout.ProjectDebugInfo;
				_name = null;
				if ((id >= 0) && (id < db.StringTable.Count))
				{
					_name = db.StringTable[id];
				}
				if (string.IsNullOrEmpty(_name))
				{
					_name = "<unknown>"; // required for global variables to be able to be created in the interpreter!
				}
			}

			return ReadRValueFromBuffer(Buff);
		}

		/// <summary>
		/// IDs other than -1 are looked up unchanged; -1 is followed by a name string only from
		/// version 17, otherwise the name stays empty. Only a failed lookup's null becomes
		/// "&lt;unknown&gt;", not an empty string.
		/// </summary>
		public RValue ReadRValueFromBuffer(DataBuffer Buff, out string _name)
		{
			_name = "";
			int id = (int)Buff.ReadU32();
			if (id != -1)
			{
				m_debugger.VariableNameLookup.TryGetValue(id, out _name);
			}
			else if (GameLayout.VersionCode >= 17)
			{
				_name = Buff.ReadString();
			}
			if (_name == null)
			{
				_name = "<unknown>";
			}
			return ReadRValueFromBuffer(Buff);
		}

		/// <summary>
		/// Like ReadGlobalRValue but with a version-19 threshold for inline names and no +100000
		/// shift for lookups from version 15.
		/// </summary>
		public RValue ReadLocalVariableFromBuffer(DataBuffer Buff, string scriptName, out string _name)
		{
			int id = (int)Buff.ReadU32();
			if ((id == -1) && (GameLayout.VersionCode >= 19))
			{
				// name is provided
				_name = Buff.ReadString();
			}
			else if (GameLayout.VersionCode >= 15)
			{
				_name = null;
				m_debugger.VariableNameLookup.TryGetValue(id, out _name);
				if (string.IsNullOrEmpty(_name))
				{
					_name = "<unknown>"; // required for local variables to be able to be created in the interpreter!
				}
			}
			else
			{
				// strip the high bits to get the string index
				if (id >= 100000)
				{
					id = id - 100000;
				}

				yyDebug db = GameLayout.ProjectDebugInfo;
				_name = null;
				if ((id >= 0) && (id < db.StringTable.Count))
				{
					_name = db.StringTable[id];
				}
				if (string.IsNullOrEmpty(_name))
				{
					_name = "<unknown>"; // required for local variables to be able to be created in the interpreter!
				}
			}

			return ReadRValueFromBuffer(Buff);
		}

		private void GetDSList(DataBuffer Buff, int _index, int _startIndex)
		{
			uint parent = Buff.ReadU32();
			// A parent of uint.MaxValue registers the structure with no entries following;
			// otherwise entries are indexed from _startIndex, so a start of 10 and a count of 3
			// fills indices 10, 11 and 12.
			DSStructure LIST = m_debugger.StructureManager.AddStructure(eDSType.eDS_List, _index, parent);
			if (parent != uint.MaxValue)
			{
				int count = (int)Buff.ReadU32();
				for (int j = 0; j < count; j++)
				{
					Variable val = new Variable(null);
					RValue value = ReadRValueFromBuffer(Buff);
					val.SetValue(value);
					int addIndex = _startIndex + j;
					LIST.AddVariable(addIndex, val);
				}
			}
		}

		private void GetDSStack(DataBuffer Buff, int _index, int _startIndex)
		{
			uint parent = Buff.ReadU32();
			DSStructure STACK = m_debugger.StructureManager.AddStructure(eDSType.eDS_Stack, _index, parent);
			if (parent != uint.MaxValue)
			{
				int count = (int)Buff.ReadU32();
				for (int j = 0; j < count; j++)
				{
					Variable val = new Variable(null);
					RValue value = ReadRValueFromBuffer(Buff);
					val.SetValue(value);
					int addIndex = j + _startIndex;
					STACK.AddVariable(addIndex, val);
				}
			}
		}

		private void GetDSMap(DataBuffer Buff, int _index, int _startIndex)
		{
			uint parent = Buff.ReadU32();
			// Each map entry is a key RValue followed by its value RValue.
			DSMap MAP = m_debugger.StructureManager.AddMap(_index, parent);
			if (parent != uint.MaxValue)
			{
				int count = (int)Buff.ReadU32();
				for (int j = 0; j < count; j++)
				{
					Variable keyVal = new Variable(null);
					RValue key = ReadRValueFromBuffer(Buff);
					keyVal.SetValue(key);

					Variable valueVal = new Variable(null);
					RValue value = ReadRValueFromBuffer(Buff);
					valueVal.SetValue(value);

					int addIndex = j + _startIndex;
					MAP.AddVariable(addIndex, keyVal, valueVal);
				}
			}
		}

		private void GetDSQueue(DataBuffer Buff, int _index, int _startIndex)
		{
			uint parent = Buff.ReadU32();
			DSStructure QUEUE = m_debugger.StructureManager.AddStructure(eDSType.eDS_Queue, _index, parent);
			if (parent != uint.MaxValue)
			{
				int count = (int)Buff.ReadU32();
				for (int j = 0; j < count; j++)
				{
					Variable val = new Variable(null);
					RValue value = ReadRValueFromBuffer(Buff);
					val.SetValue(value);
					int addIndex = _startIndex + j;
					QUEUE.AddVariable(addIndex, val);
				}
			}
		}

		private void GetDSPriorityQueue(DataBuffer Buff, int _index, int _startIndex)
		{
			uint parent = Buff.ReadU32();
			DSPriority PRIORITY = m_debugger.StructureManager.AddPriority(_index, parent);
			if (parent != uint.MaxValue)
			{
				int count = (int)Buff.ReadU32();
				for (int j = 0; j < count; j++)
				{
					// read this variable
					Variable val = new Variable(null);
					RValue value = ReadRValueFromBuffer(Buff);
					val.SetValue(value);
					// read the priority for this variable
					double prio = Buff.ReadDouble();

					int addIndex = _startIndex + j;
					PRIORITY.AddVariable(addIndex, val, prio);
				}
			}
		}

		private void GetDSGrid(DataBuffer Buff, int _index, int _startIndex)
		{
			uint parent = Buff.ReadU32();
			DSStructureManager dsMan = m_debugger.StructureManager;
			if (parent == uint.MaxValue)
			{
				// remove any existing grid for this id
				dsMan.AddGrid(_index, parent, parent);
				return;
			}
			uint width = Buff.ReadU32();
			// size is the number of columns and width the values per column; a start of 2, size 2
			// and width 3 fill columns 2 and 3 with six RValues in all.
			int size = (int)Buff.ReadU32();
			DSGrid GRID = dsMan.AddGrid(_index, parent, width);
			for (int c = _startIndex; c < _startIndex + size; c++)
			{
				List<RValue> column = new List<RValue>((int)width);
				// populate the column
				for (int j = 0; j < width; j++)
				{
					RValue val = ReadRValueFromBuffer(Buff);
					column.Add(val);
				}
				GRID.AddColumn(c, column);
			}
		}
	}
}
