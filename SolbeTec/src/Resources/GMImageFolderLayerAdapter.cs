/*
 * Flattens a folder layer's tree of image layers, spreads hierarchy change events down through it,
 * and passes requests to add child layers to the owning sprite's adapter. GetLayersRecursive walks
 * the tree depth-first and puts each folder before its contents; GetChildLayers calls it with
 * folders included. ThrowLayerHierarchyEvents raises the event on the folder and then calls each
 * child's adapter, which recurses into nested folders, so a change on a folder reaches every
 * descendant.
 */
namespace SolbeTec.Resources;

using System.Collections.Generic;
using System.Linq;

public class GMImageFolderLayerAdapter : GMImageLayerAdapter
{
  public List<GMImageLayer> GetLayersRecursive(bool _includeFolders)
  {
    GMImageFolderLayer folder = this.Resource as GMImageFolderLayer;
    // A folder with no children yields null rather than an empty list, which is why the recursive
    // call below and GetChildLayers both check for null.
    if (folder.layers == null || !folder.layers.Any())
    {
      return null;
    }
    List<GMImageLayer> layers = new List<GMImageLayer>();
    foreach (GMImageLayer layer in folder.layers)
    {
      if (layer is GMImageFolderLayer _folder)
      {
        if (_includeFolders) {
          layers.Add(_folder);
        }
        // Nested contents come straight after their folder: for [A, F{B, C}, D] the result is [A,
        // F, B, C, D] with folders included and [A, B, C, D] without.
        List<GMImageLayer> childLayers = _folder.adapter<GMImageFolderLayerAdapter>().GetLayersRecursive(_includeFolders);
        if (childLayers != null)
        {
          foreach (GMImageLayer _childLayer in childLayers)
          {
            layers.Add(_childLayer);
          }
        }        
        continue;
      }
      layers.Add(layer);
    }
    return layers;
  }

  public override void ThrowLayerHierarchyEvents(string _event)
  {
    string evt = _event;
    GMImageFolderLayer folder = this.Resource as GMImageFolderLayer;
    folder.Throw_Change(evt);
    if (folder.layers != null)
    {
      foreach (GMImageLayer _layer in folder.layers)
      {
        _layer.adapter<GMImageLayerAdapter>().ThrowLayerHierarchyEvents(_event);
      }
    }
  }

  public GMImageLayer AddLayer()
  {
    GMImageFolderLayer folder = this.Resource as GMImageFolderLayer;
    return folder.parent.adapter<GMSpriteAdapter>().AddLayer(folder);
  }
  
  public GMImageFolderLayer AddLayerFolder()
  {
    GMImageFolderLayer folder = this.Resource as GMImageFolderLayer;
    return folder.parent.adapter<GMSpriteAdapter>().AddLayerFolder(folder);
  }
  
  public List<GMImageLayer> GetChildLayers()
  {
    List<GMImageLayer> layers = GetLayersRecursive(true);
    if (layers == null)
    {
      return null;
    }

    // The identity Select plus ToList hands back a separate list that holds the same layer
    // objects.
    return layers.Select(_model => _model).ToList();
  }

  public GMImageFolderLayerAdapter(ResourceBase _res) : base(_res)
  {
  }
}
