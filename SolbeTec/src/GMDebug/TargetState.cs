/*
 * Holds what a debugger knows about a running game. ScriptLocation names a point in game code by
 * resource, script type and line, can carry a computed VM address, and compares two locations with
 * rules that depend on the script type. TargetState is a bag of state (connection, profiling,
 * instances, call stack, watches, textures) that code in the same assembly fills and outside
 * callers only read. ProfileStats keeps frame timing totals for that state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SolbeTec.GMDebug.Debugger;
using SolbeTec.GMDebug.Networking;
using SolbeTec.Resources;
using SolbeTec.GMDebug.Debugger.Types;

namespace SolbeTec.GMDebug;

public class ScriptLocation
{
    public eScriptType Type;
    public string Name;
    public string DisplayName;
    public int Line;
    public int EventId;
    /// <summary>
    /// Defaults to -1; only the yyScripts constructor overwrites it, so locations built with the
    /// public constructors match each other on sub-event.
    /// </summary>
    public int SubEventId = -1;
    public string InstanceName;
    public int MomentIndex;
    public string CollisionObjName;

    public ResourceBase Resource;
    public ResourceBase Subresource;

    internal ulong VMAddress;

    public string ScriptName;

    /// <summary>
    /// uint.MaxValue in the line's VMAddress means the line has no address; then false is returned
    /// and VMAddress keeps its old value. Otherwise the address is the line's VMMinAddress offset
    /// from the script's BaseAddress, e.g. base 0x1000 plus 0x20 gives 0x1020.
    /// </summary>
    internal bool SetVMAddress(yyScripts _script, yyLine _line)
    {
        if (_line.VMAddress != uint.MaxValue)
        {
            VMAddress = _line.VMMinAddress + _script.BaseAddress;
            return true;
        }
        return false;
    }

    public string BreakCondition { get; set; }

    public ScriptLocation (string _resourceName, int _line)
    {
        Name = _resourceName;
        Line = _line;
    }

    public ScriptLocation(eScriptType _type, string _resourceName, int _line) : this(_resourceName, _line)
    {
        Type = _type;
    }

    /// <summary>
    /// Leaves Name null, and IsEqual rejects any location whose own Name is null, so such a
    /// location never equals anything.
    /// </summary>
    public ScriptLocation(ResourceBase _owner, ResourceBase _subresource, int _line)
    {
        Resource = _owner;
        Subresource = _subresource;
        Line = _line;
    }

    /// <summary>
    /// Copies every identifying field IsEqual reads from the script record, so locations built here
    /// compare on all of them.
    /// </summary>
    internal ScriptLocation(yyScripts _script, int _line)
    {
        Type = _script.Type;
        Line = _line;
        Name = _script.ResourceName;
        DisplayName = _script.DisplayName;
        EventId = _script.EventId;
        SubEventId = _script.SubEventId;
        MomentIndex = _script.MomentIndex;
        InstanceName = _script.InstanceName;
        CollisionObjName = _script.CollisionObjectName;
        ScriptName = _script.Name;
    }

    public override bool Equals(object obj)
    {
        if (obj is ScriptLocation bp && IsEqual(bp))
            return true;
        return false;
    }

    /// <summary>
    /// Name, Type and Line must match first; a null Name on this side fails at once, even if the
    /// other Name is also null. After that, the script type decides which extra fields must agree.
    /// Types not listed in the switch, and objects whose event ids differ, are never equal.
    /// </summary>
    internal bool IsEqual(ScriptLocation _bp)
    {
        if (Name != null && Name.Equals(_bp.Name) && Type == _bp.Type && Line == _bp.Line)
        {
            switch (Type)
            {
                case eScriptType.Script:
                    return true;
                case eScriptType.Object:
                    if (EventId == _bp.EventId)
                    {
                        // For this event the sub-event id is ignored and both collision object
                        // names must be non-null and equal, so two such locations with null names
                        // are unequal.
                        if (EventId == 4/*EvCollision*/)
                        {
                            if (CollisionObjName != null && _bp.CollisionObjName != null && CollisionObjName.Equals(_bp.CollisionObjName))
                                return true;
                        }
                        else if (SubEventId == _bp.SubEventId)
                            return true;
                    }
                    return false;
                case eScriptType.TimelineAction:
                    // Timeline actions match on the moment index alone, whatever the event fields
                    // hold.
                    return MomentIndex == _bp.MomentIndex;
                case eScriptType.RoomCreation:
                    return true;
                case eScriptType.InstanceCreation:
                    // String == here, so two null instance names count as equal.
                    return InstanceName == _bp.InstanceName;
                case eScriptType.UIInstanceCreation:
                    return InstanceName == _bp.InstanceName;
                default:
                    break;
            }
        }
        return false;
    }
}

/// <summary>
/// Properties can be read by anyone but set only inside this assembly.
/// </summary>
public class TargetState
{
    public ScriptLocation ScriptPosition { get; internal set; }

    public eConnectionState ConnectionState { get; internal set; }
    /// <summary>
    /// Derived from ConnectionState on every read, so it never drifts out of step with it.
    /// </summary>
    public bool Connected { get { return ConnectionState == eConnectionState.Connected; } }

    public bool Running { get; internal set; }
    public uint MemUsed { get; internal set; }
    public ulong MemFree { get; internal set; }
    public int SampledFps { get; internal set; }
    public List<float> FpsPerTick { get; internal set; }
    public int Fps { get; internal set; }
    public DebugTag[] TagNames { get; internal set; }
    public string DebugOutput { get; internal set; }

    /// <summary>
    /// One flag per area of data, each telling whether that area has new content.
    /// </summary>
    public bool DataStructuresUpdated { get; internal set; }
    public bool jsInstancesUpdated { get; internal set; }
    public bool TextureDataUpdated { get; internal set; }
    public bool WatchesUpdated { get; internal set; }
    public bool ProfileDataUpdated { get; internal set; }

    public List<VarModel> Locals { get; internal set; }

    // Current 'other'.
    public int OtherID { get; internal set; }
    /// <summary>
    /// Looked up through DebuggerManager on every access, using OtherID, rather than stored here.
    /// </summary>
    public VarModel Other { get { return DebuggerManager.GetInstance(OtherID); } }

    public List<VarModel> Globals { get; internal set; }

    // Profiling
    #region
    public ProfileStats ProfileStats { get; internal set; }
    public bool ProfileRecording { get; internal set; }
    public List<ProfileNode> ProfileData { get; internal set; }
    #endregion

    // Instances
    // Contains an element for each instance in the game.
    public List<VarModel> AllInstances { get; internal set; }
    public List<VarModel> SelfInstance { get; internal set; }
    public string SelectedInstanceName { get; internal set; }
    public uint SelectedInstanceID { get; internal set; }
    public List<VarModel> SelectedInstance { get; internal set; }

    public List<StackFrame> Callstack { get; internal set; }
    public int StackPos { get; internal set; }

    public StructureCounts StructureCounts { get; internal set; }

    public List<RenderStateModel> RenderStates { get; internal set; }

    public string CodeErrorString { get; internal set; }

    public List<yyTexture> TextureData { get; internal set; }
    public bool LoadingTextures { get; internal set; }

    public List<WatchEntry> Watches { get; internal set; }

    /// <summary>
    /// Builds a new TargetStats from the current memory, frame rate and tag values each time it is
    /// called.
    /// </summary>
    public TargetStats GetStats()
    {
        return new TargetStats()
        {
            MemUsed = MemUsed,
            MemFree = MemFree,
            Fps = Fps,
            SampledFps = SampledFps,
            FpsPerTick = FpsPerTick,
            TagNames = TagNames
        };
    }
}

/// <summary>
/// Running totals of frame and step time, kept next to the number of frames counted.
/// </summary>
public class ProfileStats
{
    public float FrameTimeTotal { get; internal set; }
    public uint FrameCount { get; internal set; }
    public float StepTimeTotal { get; internal set; }
}
