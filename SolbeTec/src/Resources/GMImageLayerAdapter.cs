/*
 * Decides whether an image layer is effectively visible or locked by combining its own flag with
 * the flags of every folder that contains it. The enclosing folders are found by a depth-first
 * search of the owning sprite's flat layer list model. The constructor subscribes to the layer's
 * own property changes, so a change to visible or isLocked raises "hierarchyVisible" or
 * "hierarchyLocked" events; the folder subclass passes these down to all descendants.
 */
namespace SolbeTec.Resources;

using System.Collections.Generic;


public class GMImageLayerAdapter : IDEResourceAdapter
{
  public eLayerBlendType blendMode;
  public float opacity = 100;

  /// <summary>
  /// The setter writes only this layer's own flag, so reading it back can still give false while
  /// any enclosing folder is hidden.
  /// </summary>
  public bool hierarchyVisible
  {
    get => IsHierarchicallyVisible();
    set
    {
      var layer = this.Resource as GMImageLayer;
      if (layer != null)
      {
        layer.visible = value;
      }
    }
  }

  public bool hierarchyLocked
  {
    get => IsHierarchicallyLocked();
    set
    {
      var layer = this.Resource as GMImageLayer;
      if (layer != null)
      {
        layer.isLocked = value;
      }
    }
  }

  public List<GMImageLayer> GetParentFolders()
  {
    var spriteAdapter = this.Resource?.parent?.adapter<GMSpriteAdapter>();
    List<GMImageLayer> parents = new List<GMImageLayer>();
    // With no owning sprite adapter, the layer counts as having no parent folders, so only its own
    // flags decide visibility and locking.
    if (spriteAdapter == null)
    {
      return parents;
    }
    GetParentFolders(spriteAdapter.GetFlatLayerListModel(true), parents, this.Resource as GMImageLayer);
    return parents;
  }

  /// <summary>
  /// Returns true once _layer is found, and each folder on the path adds itself while the recursion
  /// unwinds, so for F1{F2{L}} the list ends as [F2, F1], innermost first. If the layer is not
  /// found the list stays empty.
  /// </summary>
  public bool GetParentFolders(IReadOnlyList<GMImageLayer> _layerList, List<GMImageLayer> _parents, GMImageLayer _layer)
  {
    foreach (GMImageLayer _model in _layerList)
    {
      if (_layer == _model)
      {
        return true;
      }
      
      if (_model is GMImageFolderLayer _folder && _folder.layers != null)
      {
        if (GetParentFolders(_folder.layers, _parents, _layer))
        {
          _parents.Add(_folder);
          return true;
        }
      }
    }
    return false;
  }
  
  public virtual void ThrowLayerHierarchyEvents(string _event)
  {
    this.Resource.Throw_Change(_event);
  }

  public bool IsHierarchicallyVisible()
  {
    if (!(this.Resource as GMImageLayer).visible)
      return false;

    List<GMImageLayer> parents = GetParentFolders();
    // Walks from the outermost folder inward; a single hidden folder anywhere in the chain makes
    // the layer hidden.
    for (int i = parents.Count - 1; i >= 0; i--)
    {
      if (!parents[i].visible)
      {
        return false;
      }
    }
    return true;
  }

  public bool IsHierarchicallyLocked()
  {
    if ((this.Resource as GMImageLayer).isLocked)
      return true;
    
    // A layer counts as locked if it or any enclosing folder is locked.
    List<GMImageLayer> parents = GetParentFolders();
    for (int i = parents.Count - 1; i >= 0; i--)
    {
      if (parents[i].isLocked)
      {
        return true;
      }
    }
    return false;
  }

  public GMImageLayerAdapter(ResourceBase _res) : base(_res)
  {
    if (this.Resource is GMImageLayer _resource)
    {
      // Only these two property names are forwarded; every other property change is ignored here.
      _resource.StartWatchingForChange(((_sender, _propertyName) =>
      {
        switch (_propertyName)
        {
          case "visible":
            this.ThrowLayerHierarchyEvents("hierarchyVisible");
            break;
          case "isLocked":
            this.ThrowLayerHierarchyEvents( "hierarchyLocked");
            break;
        }
      }));
    }
  }
}
