using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using System.Linq;
using SolbeTec.Inspector;


namespace SolbeTec.GUI.Gadgets.Inspector.Path
{
  /// <summary>
  /// Lists a path's points, deletes them with undo, and opens the full path editor.
  /// </summary>
  class Inspector_PathPoints
    : Grid
    , IInspectorRootGadget
  {
    private Button m_btnOpenEditor;
    private GUIBase m_pointsCell;
    private PointsListBox m_pointsListbox;
    private IProvideIDE m_ownerModule;
    private GMPath m_path;

    [SolbeTec.GUI.Styles.CSS("bg_colour", "points list bg colour", SolbeTec.GUI.Styles.eCSSMode.Style)]
    public SolbeTec.Core.Utils.Colour BGColour { get; set; } = new Core.Utils.Colour(0xff222222);

    [SolbeTec.GUI.Styles.CSS("stripe_colour", "points list stripe colour", SolbeTec.GUI.Styles.eCSSMode.Style)]
    public SolbeTec.Core.Utils.Colour StripeColour { get; set; } = new Core.Utils.Colour(0xff2b2b2b);


    /// <summary>
    /// Constructor
    /// </summary>
    public Inspector_PathPoints()
    {
      // The style is applied before the layout loads, so BGColour already holds its styled value
      // when it is used.
      StyleManager.Set(this, "ins_pathpoints_style");

      OnLayoutCreated.DoOnce(ThisLayoutCreated);
    }


    /// <summary>
    /// Instance XML has now been loaded.
    /// </summary>
    private void ThisLayoutCreated()
    {
      m_btnOpenEditor = this.FindGadget<Button>("btn_open_editor");
      // The open-editor button is optional. Without it, the Deactivated setter leaves the button
      // alone.
      if (m_btnOpenEditor != null)
      {
        m_btnOpenEditor.RequestDisabled = m_deactivated;
        m_btnOpenEditor.OnButtonClick.DoEveryTime(() =>
        {
          if (PathRes != null)
          {
            ResourcesHelper.OpenResourceEditor(PathRes, null, null);
          }
        });
      }

      m_pointsListbox = new PointsListBox(this);
      m_pointsListbox.Top = GUIMeasurement.DpiPixels(1);
      m_pointsListbox.Bottom = GUIMeasurement.DpiPixels(1);
      m_pointsListbox.Left = GUIMeasurement.DpiPixels(1);
      m_pointsListbox.Right = GUIMeasurement.DpiPixels(1);
      // The list box takes the colour at layout time, so later style changes to BGColour do not
      // reach it.
      m_pointsListbox.ContentColour = BGColour;

      m_pointsCell = FindGadget("points_cell");
      if (m_pointsCell != null)
      {
        m_pointsCell.AddChildGadget(m_pointsListbox);
      }
    }


    public override void Destroy()
    {
      base.Destroy();
      // The path is cleared after the base teardown, which drops the change listener.
      PathRes = null;
    }


    /// <summary>
    /// Deletes path points.
    /// </summary>
    /// <param name="_deleteList"></param>
    internal void DeletePathPoints(IList<PathPoint> _deleteList)
    {
      var module = OwnerModule;
      // Nothing is deleted without a path and an owner module, since the undo action needs both.
      if (PathRes == null || module == null)
      {
        // Ignore it...
        return;
      }
      
      UndoManager.DoUndoableAction("Inspector:Delete path points", PathRes, () =>
      {
        // Except uses PathPoint equality and also removes repeats among the remaining points. An
        // empty delete list still builds a new list as one undo step.
        var newPoints = PathRes.points.Except(_deleteList);
        PathRes.points = new ResourceList<PathPoint>(newPoints);
      },
      module);
    }


    public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
    {
      PathRes = _inspectable.InvocationTarget as GMPath;
    }


    public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
    {
      // With several targets only the first path is shown. A null sequence throws.
      PathRes = _objects.FirstOrDefault() as GMPath;
    }


    public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
    {
      PathRes = null;
    }
    public bool IsExpanded { get; set; }

    /// <summary>
    /// The (not bound) caption of the name textbox.
    /// </summary>
    public void SetNameAndTooltip(string _name, string _tooltip)
    {

    }


    /// <summary>
    /// The (not bound) caption of the name textbox.
    /// </summary>
    public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
    {

    }


    /// <summary>
    /// Is this gadget a name gadget, default is false, only a label
    /// based IInspectorNames can return true.
    /// 
    /// This should only return true in the case where the current string
    /// in the Name label matches that passed in.
    /// </summary>
    public bool IsNameGadget(GUIBase _gadget)
    {
      return false;
    }


    /// <summary>
    /// The path resource whos points we are inspecting.
    /// </summary>
    internal GMPath PathRes
    {
      get
      {
        return m_path;
      }
      private set
      {
        // Setting null only stops watching. The list box keeps its last list.
        if (value != m_path)
        {
          if (m_path != null)
          {
            m_path.StopWatchingForChange(OnPathChanged);
          }

          m_path = value;

          if (m_path != null)
          {
            m_path.StartWatchingForChange(OnPathChanged);
            m_pointsListbox.SourceList = m_path.points;
          }
        }
      }
    }


    /// <summary>
    /// Listener to path changes.
    /// </summary>
    /// <param name="_sender"></param>
    /// <param name="_property"></param>
    private void OnPathChanged(object _sender, string _property)
    {
      if (_sender is GMPath) // If the path has changed then listen out for the additions or removal of points
      {
        if (_property == "points")
        {
          // A new points list is swapped into the list box. Changes to single points only request
          // a refresh.
          m_pointsListbox.SourceList = m_path.points;
        }
      }
      else if (_sender is PathPoint) // If a path's points change, we'll want to refresh the listbox as well
      {
        m_pointsListbox.RequestRefresh();
      }
    }


    /// <summary>
    /// The provide IDE.
    /// </summary>
    public IProvideIDE OwnerModule
    {
      get
      {
        // The owner module is looked up once and cached. A null result is looked up again on the
        // next call.
        if (m_ownerModule == null)
        {
          m_ownerModule = FindOwnerModule();
        }

        return m_ownerModule;
      }
    }


    /// <summary>
    /// Gets/sets the deactivated flag.  If changed, it'll also notify any inputs
    /// within..
    /// </summary>
    public override bool Deactivated
    {
      get
      {
        return base.Deactivated;
      }
      set
      {
        if (value != m_deactivated)
        {
          base.Deactivated = value;
          // This uses m_deactivated after the base set, so it reflects the flag the base actually
          // stored.
          if (m_btnOpenEditor != null)
          {
            m_btnOpenEditor.RequestDisabled = m_deactivated;
          }
        }
      }
    }
  } // class Inspector_PathPoints
}
