/*
 * Holds the data the debugger keeps about a running game and the models its views bind to.
 * Variable decodes the game's RValues, and VarModel wraps one for display, pulling its children
 * from the GMDebugger caches and queuing a fetch when a cache has no entry yet. BreakpointMan maps
 * IDE locations to VM addresses through the loaded yyDebug. WatchManager compiles watch
 * expressions with VMCompiler and matches returned values back to their watches by key. The array,
 * texture, buffer and structure classes store what the game sends until the views read it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GMDebug.Loading;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug.Utils;

namespace SolbeTec
{
	/// <summary>
	/// Kind of code a debug script belongs to.
	/// </summary>
	public enum eScriptType
	{
		Unknown,
		Script,
		Object,
		TimelineAction,
		/// <summary>
		/// RoomCreation and Script fall to the default case of BreakpointMan.ScriptKey, which keys
		/// them by name alone.
		/// </summary>
		RoomCreation,
		InstanceCreation,
		UIInstanceCreation,
	}

	/// <summary>
	/// Event numbers of an object's events, as the game and the project files number them.
	/// </summary>
	public enum eEventType
	{
		Create = 0,
		Destroy = 1,
		Alarm = 2,
		Step = 3,
		/// <summary>
		/// BreakpointMan.ScriptKey tests for event id 4 and keys collision events by the other
		/// object's name instead of the sub-event.
		/// </summary>
		Collision = 4,
		Keyboard = 5,
		Mouse = 6,
		Other = 7,
		Draw = 8,
		KeyPress = 9,
		KeyRelease = 10,
	}
}

namespace SolbeTec.GMDebug.Debugger
{
	/// <summary>
	/// Kind of a value sent by the game; the low 28 bits of an RValue kind. The debugger adds its own
	/// kinds (instance ids, the built-in node, invalid entries) after the game's.
	/// </summary>
	public enum eVariableKind
	{
		Real = 0,
		String = 1,
		Array = 2,
		Pointer = 3,
		Undefined = 5,
		Object = 6,
		Int32 = 7,
		Int64 = 10,
		Bool = 13,
		Ref = 15,
		Unknown = 21,
		/// <summary>
		/// Kinds from 100 up are assigned by the debugger itself; the array placeholder built by
		/// ArrayManager, for example, is Invalid.
		/// </summary>
		InstanceID = 100,
		InstanceNode = 101,
		Invalid = 102,

	}

	/// <summary>
	/// One named value from the game: a local, global, instance variable or structure entry.
	/// </summary>
	public class Variable
	{
		public string Name;
		/// <summary>
		/// Stays Invalid until SetValue runs or the two-argument constructor sets it.
		/// </summary>
		public eVariableKind type = eVariableKind.Invalid;
		public double value;
		/// <summary>
		/// When null, ToString and most DisplayValue cases fall back to the numeric value; once
		/// set, it takes precedence in ToString even if empty.
		/// </summary>
		public string stringvalue;
		/// <summary>
		/// Holds an array or struct id, a pointer, an instance id or the raw payload, depending on
		/// type.
		/// </summary>
		public ulong arrayID;
		/// <summary>
		/// The high four bits of the RValue kind, except for Ref, where it holds the reference id.
		/// </summary>
		public uint refKind;
		public int objKind;
		public VarModel.eViewType fixedViewType = VarModel.eViewType.VIEW_AS_NONE;
		/// <summary>
		/// False shows strings without quotes and makes the variable neither watchable nor
		/// editable.
		/// </summary>
		public bool userCode = true;
		public bool ReadOnly;
		public int array2DRowIndex;

		public Variable(string _name)
		{
			Name = _name;
		}

		public Variable(string _name, eVariableKind _type) : this(_name)
		{
			type = _type;
		}

		/// <summary>
		/// Only the fields that belong to the new kind are written; the others keep their earlier
		/// values, which matters when one Variable is updated repeatedly, as watches are.
		/// </summary>
		internal void SetValue(RValue _rval)
		{
			// For a kind of 0x1000000F this keeps 0x10000000 here and leaves type Ref (15); the
			// Ref case then replaces refKind.
			refKind = _rval.kind & ~0x0FFFFFFFu;
			type = (eVariableKind)(_rval.kind & 0x0FFFFFFFu);
			switch (type)
			{
				case eVariableKind.String:
				case eVariableKind.Undefined:
					stringvalue = _rval.str;
					break;
				case eVariableKind.Real:
				case eVariableKind.Bool:
					value = _rval.val;
					break;
				case eVariableKind.Object:
					arrayID = _rval.arrayID;
					objKind = _rval.objKind;
					break;
				case eVariableKind.Ref:
					// A reference packs its reference id in the high half and the index in the low half.
					refKind = (uint)(_rval.arrayID >> 32);
					// For an arrayID of 0x0000000500000007 this gives refKind 5, arrayID 7 and
					// value 7.
					arrayID = _rval.arrayID & 0xffffffffUL;
					value = arrayID;
					break;
				default:
					// Pointer, Int32, Int64 and any unlisted kind keep the raw payload in arrayID
					// and a signed copy in value; 0xFFFFFFFFFFFFFFFF becomes -1.
					arrayID = _rval.arrayID;
					value = (long)_rval.arrayID;
					break;
			}
		}

		public override string ToString()
		{
			return Name + " = " + (stringvalue ?? value.ToString(CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// The view of one variable shown in the debugger grids: its name, value text and children.
	/// </summary>
	public class VarModel
	{
		public enum eViewType
		{
			VIEW_AS_NONE = -1,
			VIEW_AS_REAL = 0,
			VIEW_AS_DS_LIST,
			VIEW_AS_DS_MAP,
			VIEW_AS_DS_STACK,
			VIEW_AS_DS_QUEUE,
			VIEW_AS_DS_PRIORITY_QUEUE,
			VIEW_AS_DS_GRID,
			VIEW_AS_INSTANCE,
		}

		public Variable @var;
		public eScopeDistance Scope;
		public VarModel Parent;

		public VarModel(Variable _var, eScopeDistance _scope, VarModel _parent)
		{
			@var = _var;
			Scope = _scope;
			Parent = _parent;
		}

		public eVariableKind VarType => @var.type;
		public eViewType FixedViewType => @var.fixedViewType;
		/// <summary>
		/// The high kind bits or reference id taken from the variable by SetValue.
		/// </summary>
		public uint RefMask => @var.refKind;
		public virtual string DisplayName => @var.Name;
		/// <summary>
		/// Builds a dotted path from the root, for example "player" then "hp" gives "player.hp".
		/// This text becomes the expression for AddWatch and the target of EditValue.
		/// </summary>
		public string FullName => Parent != null ? Parent.FullName + "." + DisplayName : DisplayName;

		public static List<VarModel> MakeModelList(IList<Variable> _vars, eScopeDistance _scope)
		{
			return MakeModelList(_vars, _scope, null);
		}

		/// <summary>
		/// A null list gives an empty list; every model receives the same scope and parent.
		/// </summary>
		static List<VarModel> MakeModelList(IList<Variable> _vars, eScopeDistance _scope, VarModel _parent)
		{
			var list = new List<VarModel>();
			if (_vars != null)
			{
				foreach (Variable v in _vars)
					list.Add(new VarModel(v, _scope, _parent));
			}
			return list;
		}

		/// <summary>
		/// An InstanceID keeps its id in arrayID, not in value; any other kind truncates value, so
		/// 3.9 gives 3.
		/// </summary>
		public int GetIntValue()
		{
			if (VarType == eVariableKind.InstanceID)
				return (int)@var.arrayID;
			return (int)@var.value;
		}

		public int GetDSIndex()
		{
			return (int)@var.value;
		}

		public string DisplayValue()
		{
			// A variable with no fixed view is shown as a plain real.
			return DisplayValue(FixedViewType == eViewType.VIEW_AS_NONE ? eViewType.VIEW_AS_REAL : FixedViewType);
		}

		public virtual string DisplayValue(eViewType _viewType)
		{
			switch (VarType)
			{
				case eVariableKind.String:
					// Quotes are added only for values from user code, so watch placeholders and
					// other debugger strings show bare text.
					return @var.userCode ? "\"" + @var.stringvalue + "\"" : @var.stringvalue;
				case eVariableKind.Undefined:
				case eVariableKind.Invalid:
				case eVariableKind.InstanceNode:
					return @var.stringvalue ?? string.Empty;
				case eVariableKind.InstanceID:
					return @var.stringvalue;
				case eVariableKind.Bool:
					return @var.value != 0 ? "true" : "false";
				case eVariableKind.Array:
					return "[array]";
				case eVariableKind.Object:
					return "{struct}";
				case eVariableKind.Pointer:
					return string.Format("0x{0:X}", @var.arrayID);
				case eVariableKind.Int32:
				case eVariableKind.Int64:
				case eVariableKind.Ref:
				case eVariableKind.Real:
					// A Real that carries text, such as a value the game formatted itself, is
					// shown as given.
					if (@var.stringvalue != null && VarType == eVariableKind.Real)
						return @var.stringvalue;
					if (_viewType == eViewType.VIEW_AS_INSTANCE)
					{
						// Shown as "id (object name)"; with no debugger or no known name, only the
						// number appears.
						string name = GMDebugger.Instance?.InstanceMan.GetInstanceObjectName((uint)GetIntValue());
						return name != null ? string.Format("{0} ({1})", GetIntValue(), name) : GetIntValue().ToString();
					}
					// A data-structure view shows the index and the structure kind, for example "3
					// (eDS_List)".
					if (_viewType.ToDSType() != eDSType.eNone)
						return string.Format("{0} ({1})", GetDSIndex(), _viewType.ToDSType());
					// Reals use round-trip invariant formatting, so 0.1 prints as "0.1"; integer
					// kinds truncate to a long.
					return VarType == eVariableKind.Real ? @var.value.ToString("R", CultureInfo.InvariantCulture) : ((long)@var.value).ToString();
				default:
					return @var.stringvalue ?? string.Empty;
			}
		}

		/// <summary>
		/// Container kinds always expand. Other kinds expand only under a data-structure or
		/// instance view, and VIEW_AS_NONE first takes the variable's fixed view, so a value fixed
		/// to a list view expands too.
		/// </summary>
		public bool HasChildren(eViewType _viewType)
		{
			if (_viewType == eViewType.VIEW_AS_NONE)
				_viewType = FixedViewType;
			switch (VarType)
			{
				case eVariableKind.Array:
				case eVariableKind.Object:
				case eVariableKind.InstanceID:
				case eVariableKind.InstanceNode:
					return true;
			}
			return _viewType != eViewType.VIEW_AS_NONE && _viewType != eViewType.VIEW_AS_REAL;
		}

		public List<VarModel> GetChildren(eViewType _viewType)
		{
			return GetChildren(_viewType, true);
		}

		/// <summary>
		/// Children come from the debugger's caches; a missing entry queues a fetch when asked to.
		/// </summary>
		public List<VarModel> GetChildren(eViewType _viewType, bool _bRequestFetch)
		{
			// With no debugger instance there is nothing to read from, so the view receives an
			// empty list.
			GMDebugger debugger = GMDebugger.Instance;
			if (debugger == null)
				return new List<VarModel>();
			if (_viewType == eViewType.VIEW_AS_NONE)
				_viewType = FixedViewType;

			IList<Variable> vars = null;
			switch (VarType)
			{
				case eVariableKind.Array:
					vars = debugger.ArrayMan.GetArrayVars(this, _bRequestFetch);
					break;
				case eVariableKind.Object:
					vars = debugger.InstanceMan.GetJsInstanceVars(@var.arrayID, this, _bRequestFetch);
					break;
				case eVariableKind.InstanceID:
				case eVariableKind.InstanceNode:
					// The instance id comes from arrayID here, while under an instance view of a
					// plain number it comes from value through GetIntValue.
					vars = debugger.InstanceMan.GetInstanceVars((uint)@var.arrayID, this, _bRequestFetch);
					break;
				default:
					if (_viewType == eViewType.VIEW_AS_INSTANCE)
						vars = debugger.InstanceMan.GetInstanceVars((uint)GetIntValue(), this, _bRequestFetch);
					else if (_viewType.ToDSType() != eDSType.eNone)
						vars = debugger.StructureManager.GetStructVars(this, _viewType.ToDSType(), _bRequestFetch);
					break;
			}
			// Children of a global stay global; children of anything else are given instance
			// scope.
			eScopeDistance scope = Scope == eScopeDistance.Global ? Scope : eScopeDistance.Instance;
			return MakeModelList(vars, scope, this);
		}

		public List<VarModel> GetObjectVars()
		{
			// Uses the fixed view type and always queues a fetch for missing data.
			return GetChildren(eViewType.VIEW_AS_NONE, true);
		}

		public bool IsWatchable()
		{
			// Placeholder rows and instance nodes cannot be watched, and neither can debugger-made
			// values whose userCode is false.
			return @var.userCode && VarType != eVariableKind.Invalid && VarType != eVariableKind.InstanceNode;
		}

		/// <summary>
		/// Only scalar kinds can be edited; arrays, structs, refs and pointers cannot.
		/// WatchManager.EditValue checks this before compiling an assignment.
		/// </summary>
		public bool IsEditable()
		{
			if (@var.ReadOnly || !@var.userCode)
				return false;
			switch (VarType)
			{
				case eVariableKind.Real:
				case eVariableKind.String:
				case eVariableKind.Bool:
				case eVariableKind.Int32:
				case eVariableKind.Int64:
					return true;
			}
			return false;
		}
	}

	public static class eViewTypeExtensions
	{
		/// <summary>
		/// VIEW_AS_NONE, VIEW_AS_REAL and VIEW_AS_INSTANCE all map to eNone, which callers use to
		/// tell data-structure views from the rest.
		/// </summary>
		public static eDSType ToDSType(this VarModel.eViewType _viewType)
		{
			switch (_viewType)
			{
				case VarModel.eViewType.VIEW_AS_DS_LIST: return eDSType.eDS_List;
				case VarModel.eViewType.VIEW_AS_DS_MAP: return eDSType.eDS_Map;
				case VarModel.eViewType.VIEW_AS_DS_STACK: return eDSType.eDS_Stack;
				case VarModel.eViewType.VIEW_AS_DS_QUEUE: return eDSType.eDS_Queue;
				case VarModel.eViewType.VIEW_AS_DS_PRIORITY_QUEUE: return eDSType.eDS_Priority;
				case VarModel.eViewType.VIEW_AS_DS_GRID: return eDSType.eDS_Grid;
				default: return eDSType.eNone;
			}
		}
	}

	/// <summary>
	/// A watched expression; an empty watch is the placeholder row the user types into.
	/// </summary>
	public class WatchEntry : VarModel
	{
		public string Expression;
		/// <summary>
		/// Matches values sent back by the game to this watch. Real watches get keys from 1 upward;
		/// 0 marks only the empty placeholder row.
		/// </summary>
		internal uint Key;
		/// <summary>
		/// Set by WatchManager.Compile; stays null when compilation fails.
		/// </summary>
		internal byte[] VMBytes;

		public WatchEntry(string _expression, uint _key) : base(new Variable(_expression, eVariableKind.String), eScopeDistance.Unknown, null)
		{
			Expression = _expression;
			Key = _key;
			// Until ApplyWatchResult sets userCode back to true, the watch shows an empty value
			// without quotes and cannot be watched or edited itself.
			@var.userCode = false;
			@var.stringvalue = string.Empty;
		}

		public bool IsEmptyWatch => string.IsNullOrEmpty(Expression);
		public override string DisplayName => Expression ?? string.Empty;
	}

	/// <summary>
	/// One frame of the call stack, shown in the call stack view.
	/// </summary>
	public class StackFrame
	{
		public ScriptLocation ScriptPos { get; }
		public int Depth { get; }

		/// <summary>
		/// ScriptPos stays null when the entry has no script; otherwise the VM address is turned
		/// into a debug line of that script.
		/// </summary>
		internal StackFrame(StackEntry _entry, int _depth)
		{
			Depth = _depth;
			if (_entry.script != null)
				ScriptPos = new ScriptLocation(_entry.script, _entry.script.GetDebugLineNumber((uint)_entry.address));
		}
	}

	/// <summary>
	/// One render state value read from the game.
	/// </summary>
	public class RenderStateModel
	{
		public uint Type;
		public uint value;

		public RenderStateModel(uint _type)
		{
			Type = _type;
		}

		/// <summary>
		/// Falls back to the numeric type when RenderStateManager has no info for it.
		/// </summary>
		public string Name => RenderStateManager.GetStateInfo(Type)?.Name ?? Type.ToString();
		public string DisplayValue => RenderStateManager.GetStateInfo(Type)?.Format(value) ?? value.ToString();
	}

	/// <summary>
	/// Everything the game reported at one stop: script, address, self/other, locals, globals, stack.
	/// </summary>
	internal class TargetUpdate
	{
		public yyScripts Script;
		public uint Address;
		public uint Self;
		public uint Other;
		public RValue Self_RVal;
		public RValue Other_RVal;
		public List<Variable> Locals = new List<Variable>();
		public VariableManager Globals = new VariableManager();
		/// <summary>
		/// Null until SetStack is called.
		/// </summary>
		public List<StackEntry> StackList { get; private set; }
		public int StackPos;
		public string m_errorMsg;

		public Variable AddLocal(string _name)
		{
			var v = new Variable(_name);
			Locals.Add(v);
			return v;
		}

		public void SetStack(List<StackEntry> _stack)
		{
			StackList = _stack;
		}

		public void SetCodeErrorMsg(string _msg)
		{
			m_errorMsg = _msg;
		}

		/// <summary>
		/// Returns a new list so callers can add to it; it is empty when no script is set.
		/// </summary>
		public List<string> GetLocalNames()
		{
			var names = new List<string>();
			if (Script?.LocalNames != null)
				names.AddRange(Script.LocalNames);
			return names;
		}

		public List<string> GetArgNames()
		{
			return Script?.ArgumentNames != null ? new List<string>(Script.ArgumentNames) : new List<string>();
		}

		public List<string> GetGlobalNames()
		{
			var names = new List<string>();
			foreach (var v in Globals.AllVariables)
				names.Add(v.Name);
			return names;
		}
	}

	/// <summary>
	/// The global variables of one update.
	/// </summary>
	internal class VariableManager
	{
		public List<Variable> AllVariables { get; } = new List<Variable>();

		public Variable Add(string _name)
		{
			var v = new Variable(_name);
			AllVariables.Add(v);
			return v;
		}
	}

	/// <summary>
	/// One stack frame as read from the game.
	/// </summary>
	internal class StackEntry
	{
		public yyScripts script;
		public ulong address;
		public List<RValue> args;
		public List<Variable> varList;
		public uint selfID;

		public StackEntry(yyScripts _script, ulong _address, List<RValue> _args, List<Variable> _vars, uint _selfID)
		{
			script = _script;
			address = _address;
			// The caller reuses its argument list for every frame, so it is copied.
			args = new List<RValue>(_args);
			// Stored as given, not copied, unlike the argument list.
			varList = _vars;
			selfID = _selfID;
		}
	}

	/// <summary>
	/// A breakpoint as sent to the game: address, on/off and the compiled condition.
	/// </summary>
	internal class SBreakpoint
	{
		public ulong address;
		public uint on;
		public byte[] vmBuffer;

		public SBreakpoint(ulong _address, bool _on, string _condition, List<string> _locals)
		{
			address = _address;
			// The game receives 1 for enabled and 0 for disabled.
			on = _on ? 1u : 0u;
			// A condition is compiled only for an enabled breakpoint with non-blank text; a
			// compile failure leaves vmBuffer null, which sends the breakpoint without a
			// condition.
			if (_on && !string.IsNullOrWhiteSpace(_condition))
			{
				// Globals come from the running debugger when there is one, otherwise from an
				// empty list.
				var res = VMCompiler.CompileExpression("breakpoint_condition", _condition, _locals, GMDebugger.Instance?.GetGlobalNames() ?? new List<string>());
				if (res.Key != null)
					vmBuffer = res.Key.ToArray();
			}
		}
	}

	/// <summary>
	/// The breakpoints the IDE has set, with the VM address each one resolved to.
	/// </summary>
	internal class BreakpointMan
	{
		List<ScriptLocation> m_breakpoints = new List<ScriptLocation>();

		/// <summary>
		/// Must produce the same keys that yyDebug.AddScriptKey stores. An object's Step event (3)
		/// with sub-event 0 gives "name_3_0", a collision gives "name_other", and a timeline gives
		/// "name_moment".
		/// </summary>
		static string ScriptKey(ScriptLocation _loc)
		{
			switch (_loc.Type)
			{
				case eScriptType.Object:
					return _loc.EventId == 4 ? string.Format("{0}_{1}", _loc.Name, _loc.CollisionObjName) : string.Format("{0}_{1}_{2}", _loc.Name, _loc.EventId, _loc.SubEventId);
				case eScriptType.TimelineAction:
					return string.Format("{0}_{1}", _loc.Name, _loc.MomentIndex);
				case eScriptType.InstanceCreation:
					return string.Format("{0}_{1}", _loc.Name, _loc.InstanceName);
				case eScriptType.UIInstanceCreation:
					return string.Format("{0}_{1}", "GMRoomUI", _loc.InstanceName);
				default:
					return _loc.Name;
			}
		}

		/// <summary>
		/// Returns false when no debug info is loaded, the location has no name, no script matches
		/// its key, or the script has no VM address table.
		/// </summary>
		static bool Resolve(ScriptLocation _loc)
		{
			var debugInfo = GameLayout.ProjectDebugInfo;
			if (debugInfo == null || _loc.Name == null || !debugInfo.ScriptKeyMap.TryGetValue(ScriptKey(_loc), out yyScripts script))
				return false;
			CodeDebugInfo info = script.DebugInfo;
			if (info == null || info.VMAddress == null)
				return false;
			// Lines are split on first use from the debug text, falling back to the script text
			// and then to an empty string.
			if (info.Lines == null)
			{
				info.Text ??= script.Text ?? string.Empty;
				info.GenerateLines();
			}
			// The line-to-address map is built once and reused by later breakpoints in the same
			// script.
			if (!info.LineVMAddressesCalculated)
				info.GenerateLineToVMLocations();
			// The first line holding code at or after the requested one takes the breakpoint.
			for (int l = Math.Max(_loc.Line, 0); l < info.Lines.Count; l++)
			{
				// A negative line starts at 0; a line past the last one finds nothing and the
				// breakpoint is refused.
				if (_loc.SetVMAddress(script, info.Lines[l]))
					return true;
			}
			return false;
		}

		public bool AddBreakpoint(ScriptLocation _loc)
		{
			// A duplicate location is rejected before any resolving; an unresolved one is not
			// stored.
			if (m_breakpoints.Exists(_b => _b.IsEqual(_loc)) || !Resolve(_loc))
				return false;
			m_breakpoints.Add(_loc);
			return true;
		}

		public bool RemoveBreakpoint(ScriptLocation _loc, ref ulong _address)
		{
			int index = m_breakpoints.FindIndex(_b => _b.IsEqual(_loc));
			if (index < 0)
				return false;
			// The address is left unchanged when no matching breakpoint exists.
			_address = m_breakpoints[index].VMAddress;
			m_breakpoints.RemoveAt(index);
			return true;
		}

		public List<SBreakpoint> SetInitialBreakpoints(List<ScriptLocation> _locations, GMDebugger _debugger)
		{
			// The previous set is dropped first, so only the resolved locations from this list
			// remain.
			m_breakpoints.Clear();
			var list = new List<SBreakpoint>();
			foreach (var loc in _locations)
			{
				if (AddBreakpoint(loc) == true)
					list.Add(new SBreakpoint(loc.VMAddress, true, loc.BreakCondition, _debugger.GetLocalNames()));
			}
			return list;
		}
	}

	/// <summary>
	/// Arrays read from the game, by array id; the view pages through them 50 entries at a time.
	/// </summary>
	internal class ArrayManager
	{
		/// <summary>
		/// One list of values per array id; AddArray replaces any earlier list for the same id.
		/// </summary>
		Dictionary<ulong, List<RValue>> m_arrays = new Dictionary<ulong, List<RValue>>();
		FetchList m_fetchList = new FetchList();

		public List<SFetchData> GetFetchList()
		{
			return m_fetchList.GetItems();
		}

		public void AddArray(ulong _id, List<RValue> _values)
		{
			m_arrays[_id] = _values;
		}

		public IList<Variable> GetArrayVars(VarModel _model, bool _bRequestFetch)
		{
			// While the array is missing, a fetch for its id starting at 0 is queued and a single
			// Invalid placeholder is returned. Because it is Invalid, the placeholder cannot be
			// watched or expanded.
			ulong id = _model.@var.arrayID;
			if (!m_arrays.TryGetValue(id, out var values))
			{
				if (_bRequestFetch)
					m_fetchList.AddItem(new SFetchData(id, 0));
				var fetching = new Variable("...", eVariableKind.Invalid);
				fetching.stringvalue = "<fetching array>";
				return new List<Variable> { fetching };
			}
			var vars = new List<Variable>(values.Count);
			for (int i = 0; i < values.Count; i++)
			{
				// Entries are named by index, "[0]", "[1]" and so on.
				var v = new Variable("[" + i + "]");
				v.SetValue(values[i]);
				vars.Add(v);
			}
			return vars;
		}

		public void Clear()
		{
			// Forces every array to be fetched again on its next view; queued fetches are kept.
			m_arrays.Clear();
		}
	}

	/// <summary>
	/// The watched expressions: each is compiled to VM code, sent with a key and answered by value.
	/// </summary>
	internal class WatchManager
	{
		GMDebugger m_debugger;
		internal List<WatchEntry> m_watches = new List<WatchEntry>();
		List<WatchEntry> m_tooltipWatches = new List<WatchEntry>();
		FetchList m_fetchList = new FetchList();
		/// <summary>
		/// Keys only ever increase, so a replaced watch gets a new key and a late result for its
		/// old key matches nothing.
		/// </summary>
		uint m_nextKey = 1;

		public WatchManager(GMDebugger _debugger)
		{
			m_debugger = _debugger;
		}

		public List<WatchEntry> GetWatches()
		{
			// A copy with the empty placeholder row (key 0) appended for the user to type into.
			var list = new List<WatchEntry>(m_watches);
			list.Add(new WatchEntry(string.Empty, 0));
			return list;
		}

		public List<SFetchData> GetFetchList()
		{
			return m_fetchList.GetItems();
		}

		public void SetInitialWatches(List<string> _watches)
		{
			m_watches.Clear();
			if (_watches == null)
				return;
			foreach (var w in _watches)
				m_watches.Add(new WatchEntry(w, m_nextKey++));
		}

		public void ClearWatches()
		{
			m_watches.Clear();
			m_fetchList.Clear();
		}

		public void ClearTooltipResults()
		{
			m_tooltipWatches.Clear();
		}

		/// <summary>
		/// Blank text removes the watch. Changed text replaces it with a new entry and key, and a
		/// watch that is not in the list, such as the placeholder, is added as a new one.
		/// </summary>
		public void UpdateWatch(WatchEntry _watch, string _name)
		{
			int index = m_watches.IndexOf(_watch);
			if (string.IsNullOrWhiteSpace(_name))
			{
				if (index >= 0)
					m_watches.RemoveAt(index);
			}
			else if (index >= 0)
				m_watches[index] = new WatchEntry(_name, m_nextKey++);
			else
				m_watches.Add(new WatchEntry(_name, m_nextKey++));
		}

		public bool AddWatch(VarModel _model, VarContext _context, bool _bAddWatch)
		{
			string name = _model.FullName;
			// Watches are compared by expression text, so the same variable cannot be added twice.
			// With _bAddWatch false the method only reports whether it could be added.
			if (string.IsNullOrEmpty(name) || m_watches.Exists(_w => _w.Expression == name))
				return false;
			if (_bAddWatch)
				m_watches.Add(new WatchEntry(name, m_nextKey++));
			return true;
		}

		public bool EditValue(VarModel _var, string _value, VarContext _context)
		{
			if (_var.IsEditable() != true || _value == null)
				return false;
			// The edit is compiled as an assignment, for example "player.hp = 10", and queued with
			// its own key.
			var res = VMCompiler.CompileStatement("edit_value", _var.FullName + " = " + _value, m_debugger.GetLocalNames(), m_debugger.GetGlobalNames());
			if (res.Key == null)
				return false;
			m_fetchList.AddItem(new SFetchData(_var, res.Key.ToArray(), m_nextKey++));
			return true;
		}

		public bool EvaluateExpression(string _expression, out VarModel _model)
		{
			var watch = new WatchEntry(_expression, m_nextKey++);
			_model = watch;
			// The model is returned even when compilation fails; only a compiled expression joins
			// the tooltip list, where it stays until ClearTooltipResults.
			if (!Compile(watch, m_debugger.GetLocalNames(), m_debugger.GetGlobalNames(), null))
				return false;
			m_tooltipWatches.Add(watch);
			return true;
		}

		bool Compile(WatchEntry _watch, List<string> _locals, List<string> _globals, List<string> _args)
		{
			// Arguments are appended to a copy, so the caller's list is left unchanged.
			var locals = new List<string>(_locals ?? new List<string>());
			if (_args != null)
				locals.AddRange(_args);
			var res = VMCompiler.CompileExpression("watch_" + _watch.Key, _watch.Expression, locals, _globals ?? new List<string>());
			if (res.Key == null)
				return false;
			_watch.VMBytes = res.Key.ToArray();
			return true;
		}

		public void RequestTooltipWatches(TargetUpdate _update)
		{
			foreach (var w in m_tooltipWatches)
			{
				if (w.VMBytes != null)
					m_fetchList.AddItem(new SFetchData(w, w.VMBytes, w.Key));
			}
		}

		public void BuildFetchList(List<WatchEntry> _watches, List<string> _locals, List<string> _globals, List<string> _args)
		{
			// The placeholder is skipped, and every other watch is recompiled against the current
			// locals, globals and arguments before it is queued.
			foreach (var w in _watches)
			{
				if (!w.IsEmptyWatch && Compile(w, _locals, _globals, _args))
					m_fetchList.AddItem(new SFetchData(w, w.VMBytes, w.Key));
			}
		}

		public void ApplyWatchResult(uint _key, RValue _value)
		{
			// Regular watches are searched before tooltip ones; an unknown key is dropped.
			WatchEntry watch = m_watches.Find(_w => _w.Key == _key) ?? m_tooltipWatches.Find(_w => _w.Key == _key);
			if (watch != null)
			{
				// Setting userCode marks the watch as holding a real result, so strings now show
				// quotes.
				watch.@var.userCode = true;
				watch.@var.SetValue(_value);
			}
		}
	}

	/// <summary>
	/// Textures and surfaces of the game, fetched one at a time.
	/// </summary>
	internal class TextureManager
	{
		public enum eViewType
		{
			eTexture,
			eSurface,
		}

		public List<yyTexture> TextureList { get; } = new List<yyTexture>();
		public bool TextureFetchInProgress;
		FetchList m_fetchList = new FetchList();
		List<int> m_surfaceIds = new List<int>();

		public yyTexture AddTexture(int _index, int _surfId)
		{
			// One entry per texture and surface pair, so a repeated report reuses the same object.
			yyTexture tex = TextureList.Find(_t => _t.texId == _index && _t.surfId == _surfId);
			if (tex == null)
			{
				tex = new yyTexture(_index, _surfId);
				TextureList.Add(tex);
			}
			return tex;
		}

		public void ReadSurfaceIds(DataBuffer _buff)
		{
			m_surfaceIds.Clear();
			// A count followed by that many signed ids; the earlier list is discarded first.
			uint count = _buff.ReadU32();
			for (int i = 0; i < count; i++)
				m_surfaceIds.Add(_buff.ReadS32());
		}

		public void RequestFetchTexture(uint _id, eViewType _type)
		{
			m_fetchList.AddItem(new SFetchData(_id, (int)_type, 0));
		}

		/// <summary>
		/// Hands out one fetch at a time. It sets TextureFetchInProgress and never clears it, so no
		/// further fetch is returned until that flag is reset.
		/// </summary>
		public bool GetNextFetch(ref SFetchData _fetchData)
		{
			if (TextureFetchInProgress)
				return false;
			if (m_fetchList.RemoveFirstItem(ref _fetchData))
			{
				TextureFetchInProgress = true;
				return true;
			}
			return false;
		}

		public bool LoadingTextures()
		{
			// True while a fetch is out or any request is still queued.
			return TextureFetchInProgress || m_fetchList.Count > 0;
		}
	}
}

namespace SolbeTec.GMDebug.Debugger.Types
{
	/// <summary>
	/// A game buffer as read by the debugger: type, alignment, size, seek position and its bytes.
	/// </summary>
	public class yyBuffer
	{
		public int Index;
		public uint BufferType;
		public uint Alignment;
		public uint Size;
		public uint SeekPos;
		public int TimeStamp;
		byte[] m_data = Array.Empty<byte>();
		bool m_bNull;

		public yyBuffer(int _index)
		{
			Index = _index;
		}

		public static yyBuffer MakeNullBuffer(int _index)
		{
			// Marks an index the game reported without a buffer.
			return new yyBuffer(_index) { m_bNull = true };
		}

		public bool IsNullBuffer()
		{
			return m_bNull;
		}

		public uint GetBufferType()
		{
			return BufferType;
		}

		public void Set(uint _type, uint _alignment, uint _size, uint _seekPos)
		{
			BufferType = _type;
			Alignment = _alignment;
			Size = _size;
			SeekPos = _seekPos;
		}

		public void SetData(byte[] _data, uint _dataSize)
		{
			// Keeps at most _dataSize bytes, so a size of 100 with 64 bytes of data stores 64.
			m_data = new byte[Math.Min(_dataSize, (uint)_data.Length)];
			Array.Copy(_data, m_data, m_data.Length);
		}

		/// <summary>
		/// The bytes of one 64k block, or null when the block has not been received.
		/// </summary>
		public byte[] GetData(int _block)
		{
			const int kBlockSize = 65536;
			// With 100000 bytes, block 1 covers bytes 65536 to 99999 (34464 bytes) and block 2
			// returns null.
			int start = _block * kBlockSize;
			if (start >= m_data.Length)
				return null;
			var block = new byte[Math.Min(kBlockSize, m_data.Length - start)];
			Array.Copy(m_data, start, block, 0, block.Length);
			return block;
		}
	}

	/// <summary>
	/// A texture or surface of the game with its pixels.
	/// </summary>
	public class yyTexture
	{
		public int texId;
		public int surfId;
		public float width;
		public float height;
		public byte[] pTexData;
		/// <summary>
		/// A negative surface id marks a plain texture.
		/// </summary>
		public bool IsSurface => surfId >= 0;

		public yyTexture(int _texId, int _surfId)
		{
			texId = _texId;
			surfId = _surfId;
		}

		public void Set(uint _width, uint _height, byte[] _data, bool _unused)
		{
			width = _width;
			height = _height;
			pTexData = _data;
		}
	}
}

namespace SolbeTec.GMDebug.Utils
{
	/// <summary>
	/// Name and value text of one render state: a table of names for enum values, or a format.
	/// </summary>
	public class RenderStateInfo
	{
		public static readonly Func<uint, string> hexFormat = _v => string.Format("0x{0:X8}", _v);
		/// <summary>
		/// Reads the bits as an IEEE float, so 0x3F800000 prints as "1".
		/// </summary>
		public static readonly Func<uint, string> floatFormat = _v => BitConverter.Int32BitsToSingle((int)_v).ToString(CultureInfo.InvariantCulture);
		/// <summary>
		/// Scales a byte to 0..1; 255 gives 1.
		/// </summary>
		public static readonly Func<uint, string> alphaFormat = _v => (_v / 255.0f).ToString(CultureInfo.InvariantCulture);
		/// <summary>
		/// Bits 0 to 3 are R, G, B and A, so 0xF shows every channel as True.
		/// </summary>
		public static readonly Func<uint, string> colorWriteFormat = _v => string.Format("R:{0} G:{1} B:{2} A:{3}", (_v & 1) != 0, (_v & 2) != 0, (_v & 4) != 0, (_v & 8) != 0);

		public string Name;
		string[] m_values;
		Func<uint, string> m_format;

		public RenderStateInfo(string _name, string[] _values = null, Func<uint, string> _format = null)
		{
			Name = _name;
			m_values = _values;
			m_format = _format;
		}

		public string Format(uint _value)
		{
			// A format function takes precedence; otherwise a name table is used, with "<invalid>"
			// past its end, and otherwise plain decimal.
			if (m_format != null)
				return m_format(_value);
			if (m_values != null)
				return _value < m_values.Length ? m_values[_value] : "<invalid>";
			return _value.ToString();
		}
	}
}

namespace SolbeTec.GMDebug.Loading
{
	/// <summary>
	/// One event of an object in the game layout, with the script that runs it.
	/// </summary>
	internal class yyEvent
	{
		public int SubEvent;
		public int ScriptIndex;
		public ulong ScriptBaseAddress;
		public string ScriptName;
		public yyObject Object;
	}

	/// <summary>
	/// The debug information of a game: every script with its code text and VM address table, the
	/// string table, and the keys the IDE uses to find a script.
	/// </summary>
	internal class yyDebug
	{
		public List<yyScripts> Scripts = new List<yyScripts>();
		public List<string> StringTable = new List<string>();
		/// <summary>
		/// Keyed by the strings built in BreakpointMan.ScriptKey.
		/// </summary>
		public Dictionary<string, yyScripts> ScriptKeyMap = new Dictionary<string, yyScripts>();
		public Dictionary<string, yyScripts> ScriptLookup = new Dictionary<string, yyScripts>();
		public Dictionary<string, yyScripts> UIInstCCScripts = new Dictionary<string, yyScripts>();
		/// <summary>
		/// Empty until OrderScripts runs; FindScript then scans Scripts as loaded.
		/// </summary>
		List<yyScripts> m_ordered = new List<yyScripts>();

		public bool Load(string _file)
		{
			if (!File.Exists(_file))
				return false;
			byte[] bytes = File.ReadAllBytes(_file);
			return Load(new DataBuffer(bytes), bytes.Length);
		}

		/// <summary>
		/// Reads the debug chunk: a count of code entries, each with its text and its list of
		/// (VM address, text offset) pairs, then the string table.
		/// </summary>
		public bool Load(DataBuffer _buff, int _size)
		{
			try
			{
				// Only Scripts is cleared, so loading a second time appends to StringTable and
				// keeps the key maps.
				Scripts.Clear();
				uint count = _buff.ReadU32();
				for (int i = 0; i < count; i++)
				{
					var info = new CodeDebugInfo();
					// The position in the chunk is the code index.
					info.CodeIndex = i;
					info.Text = _buff.ReadString();
					info.VMAddress = new List<VMDebugInfo>();
					uint num = _buff.ReadU32();
					for (int n = 0; n < num; n++)
					{
						var vm = new VMDebugInfo();
						vm.VMAddress = _buff.ReadU32();
						vm.ScriptIndex = _buff.ReadS32();
						info.VMAddress.Add(vm);
					}
					// Lines are split at load time, so BreakpointMan.Resolve normally finds them
					// ready.
					info.GenerateLines();
					Scripts.Add(new yyScripts { ScriptIndex = i, Text = info.Text, DebugInfo = info });
				}
				// The string table is optional and is read only when bytes remain after the code
				// entries.
				if (_buff.Tell < _size)
				{
					uint numStrings = _buff.ReadU32();
					for (int s = 0; s < numStrings; s++)
						Add_String(_buff.ReadString());
				}
				return true;
			}
			catch (Exception e)
			{
				// Any read error stops the load and returns false, leaving the scripts read so far
				// in place.
				Log.WriteLine(eLog.Developer, "yyDebug.Load: {0}", e.Message);
				return false;
			}
		}

		public void Add_String(string _s)
		{
			StringTable.Add(_s);
		}

		public void AddScriptKey(string _key, yyScripts _script)
		{
			ScriptKeyMap[_key] = _script;
		}

		public void AddUIInstCCScript(string _name, yyScripts _script)
		{
			UIInstCCScripts[_name] = _script;
		}

		public void OrderScripts()
		{
			m_ordered = new List<yyScripts>(Scripts);
			// Sorted by absolute start address.
			m_ordered.Sort((_a, _b) => (_a.BaseAddress + _a.OffsetAddress).CompareTo(_b.BaseAddress + _b.OffsetAddress));
		}

		/// <summary>
		/// The script whose code holds the given address.
		/// </summary>
		public yyScripts FindScript(ulong _baseAddress, ulong _offset)
		{
			// Linear scan; the first script with the same base whose range [OffsetAddress,
			// EndAddress) holds the offset wins.
			foreach (var s in m_ordered.Count > 0 ? m_ordered : Scripts)
			{
				if (s.BaseAddress == _baseAddress && _offset >= s.OffsetAddress && _offset < s.EndAddress)
					return s;
			}
			return null;
		}
	}

	/// <summary>
	/// A data structure (list, stack, queue) read from the game, by entry index.
	/// </summary>
	internal class DSStructure
	{
		public int Index;
		public eDSType Type;
		public uint structSize;
		public int TimeStamp;
		protected SortedDictionary<int, Variable> m_vars = new SortedDictionary<int, Variable>();

		public DSStructure(int _index, eDSType _type, uint _size)
		{
			Index = _index;
			Type = _type;
			structSize = _size;
		}

		public bool IsNullStructure()
		{
			// A size equal to NullStructureSize marks a structure the game reported as absent.
			return structSize == DSStructureManager.NullStructureSize;
		}

		public void AddVariable(int _index, Variable _var)
		{
			// A missing name defaults to the index, for example "[2]"; a second entry at the same
			// index replaces the first.
			_var.Name ??= "[" + _index + "]";
			m_vars[_index] = _var;
		}

		/// <summary>
		/// The received entries; partial when fewer than the structure's size arrived.
		/// </summary>
		public virtual IList<Variable> GetStructVars(VarModel _model, ref bool _bPartial)
		{
			// Null means nothing has arrived yet. Otherwise the entries come back in index order,
			// and receiving 3 of 10 sets the partial flag.
			if (m_vars.Count == 0)
				return null;
			_bPartial = m_vars.Count < structSize;
			return new List<Variable>(m_vars.Values);
		}
	}

	internal class DSMap : DSStructure
	{
		public DSMap(int _index, uint _size) : base(_index, eDSType.eDS_Map, _size)
		{
		}

		public void AddVariable(int _index, Variable _key, Variable _value)
		{
			// The entry is named by the key's display text, and keys default to user code, so a
			// string key hp appears as "hp" with its quotes.
			_value.Name = new VarModel(_key, eScopeDistance.Unknown, null).DisplayValue(VarModel.eViewType.VIEW_AS_REAL);
			m_vars[_index] = _value;
		}
	}

	internal class DSPriority : DSStructure
	{
		public DSPriority(int _index, uint _size) : base(_index, eDSType.eDS_Priority, _size)
		{
		}

		public void AddVariable(int _index, Variable _value, double _priority)
		{
			// Named by its priority as invariant text, so 2.5 appears as "2.5".
			_value.Name = _priority.ToString(CultureInfo.InvariantCulture);
			m_vars[_index] = _value;
		}
	}

	/// <summary>
	/// A grid read column by column; each column is a row of the view.
	/// </summary>
	internal class DSGrid : DSStructure
	{
		public int Width;
		public int Height;
		Dictionary<int, List<RValue>> m_columns = new Dictionary<int, List<RValue>>();

		/// <summary>
		/// A grid built without dimensions takes the null size, so IsNullStructure is true for it.
		/// </summary>
		public DSGrid(int _index) : base(_index, eDSType.eDS_Grid, DSStructureManager.NullStructureSize)
		{
		}

		/// <summary>
		/// The size is width times height, so a 4 by 3 grid expects 12 cells.
		/// </summary>
		public DSGrid(uint _width, uint _height, int _index) : base(_index, eDSType.eDS_Grid, _width * _height)
		{
			Width = (int)_width;
			Height = (int)_height;
		}

		public void AddColumn(int _column, List<RValue> _values)
		{
			m_columns[_column] = _values;
		}

		public IList<Variable> GetGridVars(VarModel _model, ref bool _bPartial)
		{
			if (m_columns.Count == 0)
				return null;
			// The grid counts as partial until as many columns have arrived as its Height.
			_bPartial = m_columns.Count < Height;
			var vars = new List<Variable>();
			foreach (var pair in m_columns)
			{
				for (int x = 0; x < pair.Value.Count; x++)
				{
					// Cells are named "[x,column]", so column 2 with three values gives "[0,2]",
					// "[1,2]" and "[2,2]".
					var v = new Variable(string.Format("[{0},{1}]", x, pair.Key));
					v.SetValue(pair.Value[x]);
					vars.Add(v);
				}
			}
			return vars;
		}
	}
}
