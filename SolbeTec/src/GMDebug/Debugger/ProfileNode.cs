using System.Collections.Generic;

namespace SolbeTec.GMDebug.Debugger;

/// <summary>
/// Which part of the profile the views show: only the game's own code, only the engine, or both.
/// </summary>
public enum eProfileFilterType
{
    eGameMaker,
    eEngine,
    eCombined,
}

/// <summary>
/// The profile shown as the call tree from the top, or bottom-up from each callee.
/// </summary>
public enum eProfileViewType
{
    eTree,
    eBottomUp,
}

/// <summary>
/// Kind of a tag the runner sends with its ping reply.
/// </summary>
public enum eTagNameType : ushort
{
    eTagUserEvent,
    eTagGameEvent,
    eTagGraphicsEvent,
}

/// <summary>
/// One entry of the profile: a type id with its call count and total time (microseconds), and the
/// entries it called. The type id's top bit marks an engine tag (its low bits index the engine tag
/// names); below that, bit 30 marks event (step) code, anything else is a function.
/// </summary>
public class ProfileNode
{
    public enum eType
    {
        eFunction,
        eStep,
        eEngine,
    }

    public const uint ENGINE_FLAG = 0x80000000;
    public const uint STEP_FLAG = 0x40000000;

    public uint typeId;
    public string key;
    public GraphData graphData;
    public List<ProfileNode> children;

    public uint CallCount { get; private set; }
    public uint Time { get; private set; }

    public float TimeMilliseconds
    {
        get { return Time / 1000.0f; }
    }

    public string KeyName
    {
        get { return key; }
    }

    public string Name
    {
        get
        {
            if (GetNodeType() == eType.eEngine)
                return ProfileManager.GetEngineTagName((int)(typeId & ~ENGINE_FLAG));
            return string.Format("{0:x}", typeId & ~STEP_FLAG);
        }
    }

    public ProfileNode(uint _typeId, uint _callCount, uint _time)
    {
        typeId = _typeId;
        CallCount = _callCount;
        Time = _time;
    }

    public eType GetNodeType()
    {
        if ((typeId & ENGINE_FLAG) != 0)
            return eType.eEngine;
        if ((typeId & STEP_FLAG) != 0)
            return eType.eStep;
        return eType.eFunction;
    }

    public void AccumulateCounts(uint _callCount, uint _time)
    {
        CallCount += _callCount;
        Time += _time;
    }

    /// <summary>
    /// Where the function this node times is, found by its runner name in the game's debug info;
    /// null for engine and step nodes and for names the debug info does not hold.
    /// </summary>
    public ScriptLocation GetScriptLocation()
    {
        if (GetNodeType() != eType.eFunction || SolbeTec.GMDebug.Loading.GameLayout.ProjectDebugInfo == null)
            return null;
        return SolbeTec.GMDebug.Loading.GameLayout.ProjectDebugInfo.ScriptKeyMap.TryGetValue(Name, out var script) ? new ScriptLocation(script, 0) : null;
    }

    public void AddChild(ProfileNode _node)
    {
        if (children == null)
            children = new List<ProfileNode>();
        children.Add(_node);
    }
}
