/*
 * Exposes a shape model to the editor through two thin wrappers: GMShape_Controller, whose members
 * carry Inspectable attributes and which can also write the style group list, and GMShape_View,
 * which is read-only. Both reach the same GMShape_Model through m_pObject. Both pass bounds, state
 * flags and the matrix, triangulation and bake calls straight to that model and keep no state of
 * their own. Style groups cross the boundary as lists: the model stores GMStyleGroup_Model
 * objects, and each wrapper builds a fresh list of the matching controller or view objects on
 * every read.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Sequences;

namespace SolbeTec.MVCFormat
{
  [Inspectable("GMShape", null, 2236, IsLocalised = false)]
  public class GMShape_Controller : ControllerBase
  {
    /// <summary>
    /// Every forwarding member relies on m_pObject being a GMShape_Model; the as cast gives null
    /// for any other object, and member access on that null would then throw.
    /// </summary>
    private GMShape_Model objectModel
    {
      get
      {
        return m_pObject as GMShape_Model;
      }
    }
    internal override Type ModelType
    {
      get
      {
        return typeof(GMShape_Model);
      }
    }
    /// <summary>
    /// The view is obtained through the model's own view property, so it comes from the model and
    /// is not built by this controller.
    /// </summary>
    public GMShape_View view
    {
      get
      {
        return m_pObject.view as GMShape_View;
      }
    }
    public Type parentType
    {
      get
      {
        return typeof(ControllerBase);
      }
    }
    /// <summary>
    /// Returns this same object typed as the base class, paired with parentType, which names that
    /// base type.
    /// </summary>
    public ControllerBase parent
    {
      get
      {
        return this;
      }
    }
    [Inspectable("minX", "Inspector_Tooltip_minX", 2265, IsLocalised = false)]
    public float minX
    {
      get
      {
        return objectModel.minX;
      }
    }
    [Inspectable("minY", "Inspector_Tooltip_minY", 2274, IsLocalised = false)]
    public float minY
    {
      get
      {
        return objectModel.minY;
      }
    }
    [Inspectable("maxX", "Inspector_Tooltip_maxX", 2283, IsLocalised = false)]
    public float maxX
    {
      get
      {
        return objectModel.maxX;
      }
    }
    [Inspectable("maxY", "Inspector_Tooltip_maxY", 2292, IsLocalised = false)]
    public float maxY
    {
      get
      {
        return objectModel.maxY;
      }
    }
    [Inspectable("triangulated", "Inspector_Tooltip_triangulated", 2301, IsLocalised = false)]
    public bool triangulated
    {
      get
      {
        return objectModel.triangulated;
      }
    }
    [Inspectable("baked", "Inspector_Tooltip_baked", 2310, IsLocalised = false)]
    public bool baked
    {
      get
      {
        return objectModel.baked;
      }
    }
    [Inspectable("styleGroups", "Inspector_Tooltip_styleGroups", 2319, IsLocalised = false)]
    public List<GMStyleGroup_Controller> styleGroups
    {
      get
      {
        // A null model list stays null rather than becoming empty, so callers can tell an unset
        // list from an empty one.
        if (objectModel.styleGroups == null)
          return (List<GMStyleGroup_Controller>) null;
        List<GMStyleGroup_Controller> gmStyleGroupControllerList = new List<GMStyleGroup_Controller>();
        // Null entries are dropped and the rest keep their order; a model list [A, null, B] yields
        // [A.controller, B.controller], two items.
        foreach (GMStyleGroup_Model styleGroup in objectModel.styleGroups)
        {
          if (styleGroup != null)
            gmStyleGroupControllerList.Add(styleGroup.controller);
        }
        return gmStyleGroupControllerList;
      }
      set
      {
        // Assigning while the model is locked is silently ignored: no exception is thrown and
        // nothing changes.
        if (objectModel.locked)
          return;
        if (value == null)
        {
          objectModel.styleGroups = (List<GMStyleGroup_Model>) null;
        }
        else
        {
          List<GMStyleGroup_Model> gmStyleGroupModelList = new List<GMStyleGroup_Model>();
          // Each incoming controller is turned back into its model by looking up its id in the
          // model manager, so the stored list holds models, not the controllers passed in. The new
          // list replaces the model's list as a whole.
          foreach (GMStyleGroup_Controller styleGroup in value)
            gmStyleGroupModelList.Add(m_pObject.ModelManager.FindObject<GMStyleGroup_Model>(styleGroup.id));
          objectModel.styleGroups = gmStyleGroupModelList;
        }
      }
    }
    public GMShape_Controller(GMShape_Model _model)
      : base((ModelBase) _model)
    {
    }
    public GMShape_Controller Clone()
    {
      return (GMShape_Controller) base.Clone();
    }
    public Matrix3d GetViewMatrix(float _x, float _y, float _w, float _h)
    {
      return objectModel.GetViewMatrix(_x, _y, _w, _h);
    }
    public Matrix3d GetUniformViewMatrix(float _x, float _y, float _w, float _h)
    {
      return objectModel.GetUniformViewMatrix(_x, _y, _w, _h);
    }
    /// <summary>
    /// Triangulate and Bake hand the triangulator to the model and return its bool result
    /// unchanged; the triangulated and baked properties above read the flags the model keeps.
    /// </summary>
    public bool Triangulate(ITriangulator _triangulator)
    {
      return objectModel.Triangulate(_triangulator);
    }
    public bool Bake(ITriangulator _triangulator)
    {
      return objectModel.Bake(_triangulator);
    }
  }
  /// <summary>
  /// Read-only counterpart of the controller, with the same bounds, flags and model calls, but
  /// styleGroups has no setter and yields view objects instead of controllers.
  /// </summary>
  public class GMShape_View : ViewBase
  {
    private GMShape_Model objectModel
    {
      get
      {
        return m_pObject as GMShape_Model;
      }
    }
    internal override Type ModelType
    {
      get
      {
        return typeof(GMShape_Model);
      }
    }
    public Type parentType
    {
      get
      {
        return typeof(ViewBase);
      }
    }
    public ViewBase parent
    {
      get
      {
        return this;
      }
    }
    public float minX
    {
      get
      {
        return objectModel.minX;
      }
    }
    public float minY
    {
      get
      {
        return objectModel.minY;
      }
    }
    public float maxX
    {
      get
      {
        return objectModel.maxX;
      }
    }
    public float maxY
    {
      get
      {
        return objectModel.maxY;
      }
    }
    public bool triangulated
    {
      get
      {
        return objectModel.triangulated;
      }
    }
    public bool baked
    {
      get
      {
        return objectModel.baked;
      }
    }
    public List<GMStyleGroup_View> styleGroups
    {
      get
      {
        // As in the controller, a null list stays null and null entries are skipped, so the result
        // can be shorter than the model's list.
        if (objectModel.styleGroups == null)
          return (List<GMStyleGroup_View>) null;
        List<GMStyleGroup_View> gmStyleGroupViewList = new List<GMStyleGroup_View>();
        foreach (GMStyleGroup_Model styleGroup in objectModel.styleGroups)
        {
          if (styleGroup != null)
            gmStyleGroupViewList.Add(styleGroup.view);
        }
        return gmStyleGroupViewList;
      }
    }
    public GMShape_View(GMShape_Model _model)
      : base((ModelBase) _model)
    {
    }
    public GMShape_View Clone()
    {
      return (GMShape_View) base.Clone();
    }
    public Matrix3d GetViewMatrix(float _x, float _y, float _w, float _h)
    {
      return objectModel.GetViewMatrix(_x, _y, _w, _h);
    }
    public Matrix3d GetUniformViewMatrix(float _x, float _y, float _w, float _h)
    {
      return objectModel.GetUniformViewMatrix(_x, _y, _w, _h);
    }
    public bool Triangulate(ITriangulator _triangulator)
    {
      return objectModel.Triangulate(_triangulator);
    }
    public bool Bake(ITriangulator _triangulator)
    {
      return objectModel.Bake(_triangulator);
    }
  }
}
