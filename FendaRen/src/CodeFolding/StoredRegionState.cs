/*
 * Keeps a list of collapsed-region positions per document file in a static dictionary, and
 * converts it to and from the serialisable RegionStateList. Keys are normalised paths, relative to
 * the project directory where possible and using forward slashes, and lookups ignore case. A
 * document whose list is empty is removed on store and left out of GetState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;

namespace FendaRen.CodeFolding
{
  [DataContract]
  public class DocumentRegionStates
  {
    [DataMember]
    public string DocumentFilePath { get; set; }
    [DataMember]
    public List<int> Regions { get; set; }

    public DocumentRegionStates()
    {

    }

    public DocumentRegionStates(string _docFilePath, List<int> _regions)
    {
      DocumentFilePath = _docFilePath;
      Regions = _regions;
    }

    /// <summary>
    /// Example: regions 0, 3 and 5 give "0,3,5".
    /// </summary>
    public string RegionsString()
    {
      return string.Join(",", Regions);
    }
  }

  [DataContract]
  public class RegionStateList
  {
    [DataMember]
    public List<DocumentRegionStates> RegionStates { get; set; }

    public RegionStateList()
    {
      RegionStates = new List<DocumentRegionStates>();
    }
  }

  internal class StoredRegionState
  {
    // Want to store this by string rather than doc pointer, as we want to keep the info across sessions
    static Dictionary<string, DocumentRegionStates> ms_regionStates;

    /// <summary>
    /// Replaces any state already held. Null input leaves nothing loaded, and entries without a
    /// Regions list are dropped. Keys are taken from the stored paths unchanged, and a later entry
    /// whose path differs only in case replaces an earlier one.
    /// </summary>
    public static void LoadState(RegionStateList _state)
    {
      ms_regionStates = null;
      if (_state != null && _state.RegionStates != null)
      {
        ms_regionStates = new Dictionary<string, DocumentRegionStates>(StringComparer.OrdinalIgnoreCase);
        foreach (var rs in _state.RegionStates)
        {
          if (rs.Regions != null)
          {
            ms_regionStates[rs.DocumentFilePath] = rs;
          }
        }
      }
    }

    /// <summary>
    /// Returns null when nothing has been loaded or stored.
    /// </summary>
    public static RegionStateList GetState()
    {
      if (ms_regionStates == null)
      {
        return null;
      }

      var rs = new RegionStateList();
      foreach (var kv in ms_regionStates.Values)
      {
        if (kv.Regions.Count > 0)
        {
          rs.RegionStates.Add(kv);
        }
      }

      return rs;
    }

    /// <summary>
    /// An empty list removes the document's entry, so unfolding everything forgets the document.
    /// </summary>
    public static void StoreFoldState(string _docFilePath, List<int> _foldedRegions)
    {
      if (string.IsNullOrEmpty (_docFilePath))
      {
        return;
      }

      if (ms_regionStates == null)
      {
        ms_regionStates = new Dictionary<string, DocumentRegionStates>(StringComparer.OrdinalIgnoreCase);
      }

      string key = FileReferencePath(_docFilePath);
      if (_foldedRegions.Count > 0)
      {
        ms_regionStates[key] = new DocumentRegionStates(key, _foldedRegions);
      }
      else
      {
        ms_regionStates.Remove(key);
      }
    }
    public static DocumentRegionStates GetFoldState(string _docFilePath)
    {
      DocumentRegionStates getRegionStates = null;
      if (ms_regionStates != null && !string.IsNullOrEmpty(_docFilePath))
      {
        ms_regionStates.TryGetValue(FileReferencePath(_docFilePath), out getRegionStates);
      }
      return getRegionStates;
    }

    /// <summary>
    /// Moves the entry to the new key and rewrites its stored path; does nothing when the old path
    /// has no entry.
    /// </summary>
    public static void DocumentRenamed(string _oldPath, string _newPath)
    {
      string key = FileReferencePath(_oldPath);
      DocumentRegionStates drs;
      if (ms_regionStates != null && ms_regionStates.TryGetValue(key, out drs))
      {
        ms_regionStates.Remove(key);
        string newKey = FileReferencePath(_newPath); 
        drs.DocumentFilePath = newKey;
        ms_regionStates[newKey] = drs;
      }
    }

    /// <summary>
    /// When the collapsed path begins with ${project_dir}, that prefix and the separator after it
    /// are cut. For example, ${project_dir}\src\a.txt becomes src/a.txt once backslashes are turned
    /// into forward slashes.
    /// </summary>
    static string FileReferencePath(string _filePath)
    {
      string relativePath = MacroExpansion.Collapse("project_dir", _filePath);
      if (relativePath.StartsWith("${project_dir}"))
      {
        relativePath = relativePath.Substring("${project_dir}".Length + 1);
      }
      relativePath = relativePath.Replace("\\", "/");
      return relativePath;
    }
  }
}
