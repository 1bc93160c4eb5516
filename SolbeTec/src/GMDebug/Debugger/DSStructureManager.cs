/*
 * Caches data-structure contents reported by the game, with one dictionary per structure type
 * keyed by structure index, and answers requests for their variables. Each cached entry is stamped
 * with GMDebugger.UpdateTick when it is added; a missing entry or an older stamp means the data
 * must be fetched. Such requests go into fetchList, which CmdBuilder drains into an eGetStructures
 * command. StructureCounts holds how many structures of each type exist; SetCount sets it and
 * Invalidate zeroes it. While data is absent, shared marker lists stand in for the real variables.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GMDebug.Loading;
using SolbeTec.GMDebug.Utils;

namespace SolbeTec.GMDebug.Debugger;

internal class DSStructureManager
{
    public DSStructureManager()
    {
        // The arrays are indexed by eDSType value, so every type below eDSLast gets its own map
        // and count.
        StructureMaps = new Dictionary<int, DSStructure>[(int)eDSType.eDSLast];
        for (var i = 0; i < (int)eDSType.eDSLast; i++)
            StructureMaps[i] = new Dictionary<int, DSStructure>();

        StructureCounts = new uint[(int)eDSType.eDSLast];

        fetchList = new FetchList();
        m_nullStructure = new DSStructure(-1, eDSType.eNone, NullStructureSize);
    }

    public List<SFetchData> GetFetchList()
    {
        return fetchList.GetItems();
    }

    public void Invalidate()
    {
        // Only the counts are reset. Cached structures stay in the maps, but DsExists reports
        // false for every index until SetCount runs again.
        Array.Clear(StructureCounts, 0, StructureCounts.Length);
    }

    /// <summary>
    /// IsInvalidStructure and IsEmptyStructure recognise these marker lists by reference identity.
    /// That works because the same Variable objects are returned every time.
    /// </summary>
    static DSStructureManager()
    {
        placeholderStructure = new List<Variable>(1);
        var variable = new Variable("...");
        variable.type = eVariableKind.Invalid;
        variable.stringvalue = "<fetching structure>";
        placeholderStructure.Add(variable);

        invalidStructure = new Variable[1];
        variable             = new Variable("");
        variable.type        = eVariableKind.Invalid;
        variable.stringvalue = "<invalid structure>";
        invalidStructure[0]  = variable;

        emptyStructure = new Variable[1];
        variable = new Variable("");
        variable.type = eVariableKind.Invalid;
        variable.stringvalue = "<empty structure>";
        emptyStructure[0] = variable;
    }

    public static bool IsInvalidStructure(VarModel _model)
    {
        return ReferenceEquals(_model.@var, invalidStructure[0]);
    }

    public static bool IsEmptyStructure(VarModel _model)
    {
        return ReferenceEquals(_model.@var, emptyStructure[0]);
    }

    public void SetCount(eDSType _type, uint _count)
    {
        StructureCounts[(int)_type] = _count;
    }

    public DSStructure AddStructure(eDSType _type, int _index, uint _size)
    {
        var map = StructureMaps[(int)_type];
        map.TryGetValue(_index, out var structure);
        // An entry is reused while its size matches. A size change replaces it with a new
        // structure, discarding what the old one held.
        if (structure is null || structure.structSize != _size)
        {
            structure = new DSStructure(_index, _type, _size);
            map[_index] = structure;
        }

        structure.TimeStamp = GMDebugger.UpdateTick;
        return structure;
    }

    public DSMap AddMap(int _index, uint _size)
    {
        var map = StructureMaps[(int)eDSType.eDS_Map];
        map.TryGetValue(_index, out var structure);
        // The type test also replaces any entry in this map slot that is not a DSMap.
        if (structure is not DSMap dsMap || dsMap.structSize != _size)
        {
            dsMap      = new DSMap(_index, _size);
            map[_index] = dsMap;
        }

        dsMap.TimeStamp = GMDebugger.UpdateTick;
        return dsMap;
    }

    public DSPriority AddPriority(int _index, uint _size)
    {
        var map = StructureMaps[(int)eDSType.eDS_Priority];
        map.TryGetValue(_index, out var structure);
        if (structure is not DSPriority priority || priority.structSize != _size)
        {
            priority      = new DSPriority(_index, _size);
            map[_index] = priority;
        }

        priority.TimeStamp = GMDebugger.UpdateTick;
        return priority;
    }

    public DSGrid AddGrid(int _index, uint _width, uint _height)
    {
        var map = StructureMaps[(int)eDSType.eDS_Grid];
        map.TryGetValue(_index, out var structure);
        if (structure is not DSGrid grid || grid.Width != (int)_width || grid.Height != (int)_height)
        {
            // A width of NullStructureSize selects the null-grid constructor.
            if (_width == NullStructureSize)
                grid = new DSGrid(_index);
            else
                grid = new DSGrid(_width, _height, _index);

            map[_index] = grid;
        }

        grid.TimeStamp = GMDebugger.UpdateTick;
        return grid;
    }

    public bool DsExists(eDSType _type, int _index)
    {
        var count = StructureCounts[(int)_type];
        // Example: with a count of 3, indices 0, 1 and 2 exist, while -1 and 3 do not.
        return _index >= 0 && _index < count;
    }

    public bool GetStructureAtIndex(eDSType dsType, int dsIndex, out DSStructure dsStruct)
    {
        StructureMaps[(int)dsType].TryGetValue(dsIndex, out dsStruct);

        // Returns true when a fetch is needed, meaning there is no entry or the entry was not
        // refreshed this tick. dsStruct is still set to any stale entry.
        return dsStruct is null || dsStruct.TimeStamp != GMDebugger.UpdateTick;
    }

    public void RequestFetchStructure(eDSType dsType, int dsIndex, int _startIndex)
    {
        var fetchData = new SFetchData((uint)dsIndex, (int)dsType, _startIndex);
        fetchList.AddItem(fetchData);
    }

    /// <summary>
    /// A fetch is queued first whenever the data is stale. The result is then chosen in this order:
    /// the placeholder (never received), the invalid marker (null structure), the grid's rows, the
    /// empty marker (size 0), or the cached variables. Stale data is still returned while its
    /// refresh is pending.
    /// </summary>
    public IList<Variable> GetStructVars(VarModel _varModel, eDSType dsType, bool _bRequestFetch)
    {
        var dsIndex = _varModel.GetDSIndex();

        var bNoData = GetStructureAtIndex(dsType, dsIndex, out var structure);

        if (bNoData & _bRequestFetch)
            RequestFetchStructure(dsType, dsIndex, -1);

        if (structure is null)
            return placeholderStructure;

        if (structure.IsNullStructure())
            return invalidStructure;

        if (structure is DSGrid grid)
        {
            var bPartial = false;
            var vars = grid.GetGridVars(_varModel, ref bPartial);
            if ((vars == null | bPartial) & _bRequestFetch)
            {
                // Grids request from the row index itself, whereas other structures scale the row
                // index by 50 below.
                var startIndex = _varModel.@var.array2DRowIndex;
                RequestFetchStructure(dsType, dsIndex, startIndex);
            }

            if (vars is null)
                return placeholderStructure;
            return vars;
        }

        if (structure.structSize == 0)
            return emptyStructure;

        var bPartialFetch = false;
        var variables = structure.GetStructVars(_varModel, ref bPartialFetch);

        if ((variables == null | bPartialFetch) & _bRequestFetch)
        {
            // Example: a row index of 3 requests from item 150.
            var startIndex = _varModel.@var.array2DRowIndex * 50;
            RequestFetchStructure(dsType, dsIndex, startIndex);
        }

        if (variables is null)
            return placeholderStructure;

        return variables;
    }

    private Dictionary<int, DSStructure>[] StructureMaps;
    internal uint[] StructureCounts;
    private FetchList fetchList;
    private static List<Variable> placeholderStructure;
    private static Variable[] invalidStructure;
    private static Variable[] emptyStructure;
    private DSStructure m_nullStructure;
    /// <summary>
    /// uint.MaxValue marks a structure size, or a grid width, that the game reported as null.
    /// </summary>
    public const uint NullStructureSize = uint.MaxValue;
}
