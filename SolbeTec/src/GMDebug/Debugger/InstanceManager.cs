/*
 * Caches game instances and queues fetches for those that are missing or stale. It keeps three
 * parallel sets, each a dictionary plus a FetchList: regular instances keyed by a uint id, and JS
 * instances and flex panel nodes keyed by ulong ids. CmdBuilder drains each list into its own
 * command. Entries are stamped with GMDebugger.UpdateTick, and a missing entry or an older stamp
 * counts as no data. Separately, InstIDList and m_instIdMap record instance ids with their object
 * names and object ids.
 */
using System.Collections.Generic;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GMDebug.Loading;

namespace SolbeTec.GMDebug.Debugger;

internal class InstanceManager
{
    /// <summary>
    /// The placeholder and invalid lists are shared statics, and IsInvalidInstance relies on
    /// comparing against that very same Variable.
    /// </summary>
    static InstanceManager()
    {
        PlaceholderInstance = new List<Variable>(1);
        var fetchingVar = new Variable("...");
        fetchingVar.type        = eVariableKind.String;
        fetchingVar.stringvalue = "<fetching instance>";
        PlaceholderInstance.Add(fetchingVar);

        InvalidInstance = new List<Variable>(1);
        var invalidVar = new Variable("");
        invalidVar.type        = eVariableKind.String;
        invalidVar.stringvalue = "<invalid instance>";
        InvalidInstance.Add(invalidVar);
    }

    public static bool IsInvalidInstance(VarModel _model)
    {
        return ReferenceEquals(_model.@var, InvalidInstance[0]);
    }

    public InstanceManager()
    {
        Instances   = new Dictionary<uint, yyInstance>();
        jsInstances = new Dictionary<ulong, yyInstance>();
        fetchList   = new FetchList();
        jsFetchList = new FetchList();
        InstIDList  = new List<Variable>();
        NullInstance = new yyInstance();
        m_instIdMap = new Dictionary<uint, uint>();

        flexPanelInstances = new Dictionary<ulong, yyInstance>();
        flexPanelFetchList = new FetchList();
    }

    public List<SFetchData> GetJSFetchList()
    {
        return jsFetchList.GetItems();
    }
    
    public List<SFetchData> GetFlexPanelFetchList()
    {
        return flexPanelFetchList.GetItems();
    }

    public List<SFetchData> GetFetchList()
    {
        return fetchList.GetItems();
    }

    /// <summary>
    /// Only the id list and the id map are cleared; cached instances and pending fetches are kept.
    /// </summary>
    public void Clear()
    {
        InstIDList.Clear();
        m_instIdMap.Clear();
    }

    /// <summary>
    /// The overload is chosen by the id's static type: a uint id goes to Instances, and a ulong id
    /// goes to jsInstances.
    /// </summary>
    public void AddInstance(uint _instanceID, yyInstance _inst)
    {
        // A null instance is stored as the shared NullInstance, which the Get*Vars methods report
        // as the invalid marker. Because NullInstance is a single shared object, stamping it
        // refreshes every id that maps to it.
        if (_inst is null)
            _inst = NullInstance;

        _inst.TimeStamp              = GMDebugger.UpdateTick;
        Instances[_instanceID] = _inst;
    }

    public void AddInstance(ulong _instanceID, yyInstance _inst)
    {
        if (_inst is null)
            _inst = NullInstance;

        _inst.TimeStamp                = GMDebugger.UpdateTick;
        jsInstances[_instanceID] = _inst;
    }

    /// <summary>
    /// Returns true when there is no current data, meaning the instance was never received or was
    /// stamped in an earlier tick. Any stale instance is still handed back in _inst.
    /// </summary>
    public bool GetInstance(uint instID, out yyInstance _inst)
    {
        _inst = null;
        Instances.TryGetValue(instID, out _inst);

        var bNoData = false;
        if (_inst is null || _inst.TimeStamp != GMDebugger.UpdateTick)
            bNoData = true;

        return bNoData;
    }

    public bool GetJsInstance(ulong instID, out yyInstance _inst)
    {
        _inst = null;
        jsInstances.TryGetValue(instID, out _inst);

        var bNoData = false;
        if (_inst is null || _inst.TimeStamp != GMDebugger.UpdateTick)
            bNoData = true;

        return bNoData;
    }
    
    public bool GetFlexPanelInstance(ulong flexNodeId, out yyInstance _inst)
    {
        _inst = null;
        flexPanelInstances.TryGetValue(flexNodeId, out _inst);

        var bNoData = false;
        if (_inst is null || _inst.TimeStamp != GMDebugger.UpdateTick)
            bNoData = true;

        return bNoData;
    }
    
    public void AddFlexPanelInstance(ulong _flexNodeId, yyInstance _inst)
    {
        if (_inst is null)
            _inst = NullInstance;

        _inst.TimeStamp                = GMDebugger.UpdateTick;
        flexPanelInstances[_flexNodeId] = _inst;
    }

    /// <summary>
    /// Queues a fetch when the data is missing or stale, and returns whatever is cached, which may
    /// be null or stale.
    /// </summary>
    public yyInstance GetOrFetchInstance(uint _instID)
    {
        yyInstance inst = null;
        if (GetInstance(_instID, out inst))
        {
            var fetchData = new SFetchData(_instID);
            fetchList.AddItem(fetchData);
        }

        return inst;
    }

    public yyInstance GetOrFetchJsInstance(ulong _instID)
    {
        yyInstance inst = null;
        if (GetJsInstance(_instID, out inst))
        {
            // The ulong argument selects the SFetchData constructor that fills jsID, the field
            // CmdBuilder writes for JS instance fetches.
            var fetchData = new SFetchData(_instID);
            jsFetchList.AddItem(fetchData);
        }

        return inst;
    }

    /// <summary>
    /// Queues a refetch of every JS instance seen so far; FetchList skips requests that are already
    /// pending.
    /// </summary>
    public void Refresh()
    {
        foreach (var instID in jsInstances.Keys)
        {
            var fetchData = new SFetchData(instID);
            jsFetchList.AddItem(fetchData);
        }
    }

    /// <summary>
    /// Result order: the placeholder when nothing was ever received, the invalid marker when the
    /// game reported the instance as null, otherwise the cached variables. Cached variables are
    /// returned even when stale and already queued for refetch.
    /// </summary>
    public List<Variable> GetInstanceVars(uint instID, VarModel _varModel, bool _bRequestFetch)
    {
        yyInstance inst = null;
        var        bNoData = GetInstance(instID, out inst);

        if (bNoData & _bRequestFetch)
        {
            var fetchData = new SFetchData(instID);
            fetchList.AddItem(fetchData);
        }

        if (inst is null)
            return PlaceholderInstance;
        if (inst == NullInstance)
            return InvalidInstance;

        return inst.GetInstanceVars(_varModel);
    }

    public List<Variable> GetJsInstanceVars(ulong instID, VarModel _varModel, bool _bRequestFetch)
    {
        yyInstance inst = null;
        var bNoData = GetJsInstance(instID, out inst);

        if (bNoData & _bRequestFetch)
        {
            var fetchData = new SFetchData(instID);
            jsFetchList.AddItem(fetchData);
        }

        if (inst is null)
            return PlaceholderInstance;
        if (inst == NullInstance)
            return InvalidInstance;

        return inst.GetInstanceVars(_varModel);
    }
    
    public List<Variable> GetFlexPanelVars(ulong flexNodeId, VarModel _varModel, bool _bRequestFetch)
    {
        yyInstance inst = null;
        var        bNoData = GetFlexPanelInstance(flexNodeId, out inst);

        if (bNoData & _bRequestFetch)
        {
            var fetchData = new SFetchData(flexNodeId);
            flexPanelFetchList.AddItem(fetchData);
        }

        if (inst is null)
            return PlaceholderInstance;
        if (inst == NullInstance)
            return InvalidInstance;

        return inst.GetInstanceVars(_varModel);
    }

    /// <summary>
    /// Unlike GetJsInstanceVars, this queues a fetch without any request flag, returns null instead
    /// of the placeholder, and does not map NullInstance to the invalid list.
    /// </summary>
    public List<Variable> GetOrFetchJsInstanceVars(ulong instID, VarModel _varModel)
    {
        yyInstance inst = null;
        var bNoData = GetJsInstance(instID, out inst);

        if (bNoData)
        {
            var fetchData = new SFetchData(instID);
            jsFetchList.AddItem(fetchData);
        }

        if (inst is null)
            return null;

        return inst.GetInstanceVars(_varModel);
    }

    public void AddInstanceID(uint _instID, uint _objID)
    {
        // The object name is looked up here and stored as the variable's display string. A
        // fallback text is used when the object id is unknown.
        var obj = GameLayout.Instance.GetObjectFromID((int)_objID);
        var sObjName = obj is not null ? obj.Name : "<unknown instance>";

        var instIdVar = new Variable(_instID.ToString());
        instIdVar.type = eVariableKind.InstanceID;
        instIdVar.stringvalue = sObjName;
        instIdVar.arrayID = _instID;
        instIdVar.fixedViewType = VarModel.eViewType.VIEW_AS_INSTANCE;

        InstIDList.Add(instIdVar);

        // A repeated instance id overwrites its map entry but adds a second variable to
        // InstIDList.
        m_instIdMap[_instID] = _objID;
    }

    /// <summary>
    /// Prefers the name of the recorded object id. Otherwise it falls back to the cached instance's
    /// objectName, or returns null when that instance is not cached.
    /// </summary>
    internal string GetInstanceObjectName(uint _instId)
    {
        if (m_instIdMap.TryGetValue(_instId, out var objId))
        {
            var obj = GameLayout.Instance.GetObjectFromID((int)objId);
            if (obj is not null)
                return obj.Name;
        }

        GetInstance(_instId, out var inst);
        return inst?.objectName;
    }

    public Dictionary<ulong, yyInstance> jsInstances;
    private FetchList                    jsFetchList;
    public Dictionary<ulong, yyInstance> flexPanelInstances;
    private FetchList                    flexPanelFetchList;
    public Dictionary<uint, yyInstance>  Instances;
    public static List<Variable>         PlaceholderInstance;
    public static List<Variable>         InvalidInstance;
    public List<Variable>                InstIDList;
    private Dictionary<uint, uint>       m_instIdMap;
    private FetchList                    fetchList;
    public yyInstance                    NullInstance;
}
