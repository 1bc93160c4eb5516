/*
 * Provides the dockable panel for the room editor: a scroll panel implementing ISnappableWidget
 * that hosts a search bar, snap controls and one swappable content gadget. The constructor builds
 * these from a named layout. ShowContent swaps the hosted gadget in the content cell and drives
 * Hidden, whose changes are raised through weak events, as orientation changes are. On destruction
 * the chosen orientation is saved to preferences after layout if it differs from the default, and
 * the content gadget is detached.
 */
using SolbeTec.Core.Utils;
using System.Linq;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
  /// <summary>
  /// The actual panel we embed in the UISnap framework. This is the content gadget for the snappable. Will be plug into a new container every time we snap
  /// </summary>
  internal class RoomEditor_SnapContainer : ScrollPanel, ISnappableWidget
  {
    #region fields
    private SnappableControls? m_snappableControls;
    private GUIBase m_snappableControlsContainer;
    private RoomEditorModule RoomEditorModule;
    private SearchBar m_searchBar;
    private GUIBase m_contentCell;
    private GUIBase m_contentGadget;
    private bool mbHidden;

    private Resources.GMRoom Room => RoomEditorModule.RoomId;
    #endregion

    #region properties

    public SearchBar SearchBar => m_searchBar;
    /// <summary>
    /// Raises OnSnappableToggleDisplay with the visible state, the inverse of Hidden, only when the
    /// value actually changes.
    /// </summary>
    public bool Hidden
    {
      get { return mbHidden; }
      set
      {
        if (value != mbHidden)
        {
          mbHidden = value;
          OnSnappableToggleDisplay.Throw(new object[] { !mbHidden, false });
        }
      }
    }

    #endregion

    // SnappableWidget Implementation
    #region SnappableWidget Implementation

    [EvdaRenBinding]
    private eSnappableWidgetOrientation m_snappableOrientation = eSnappableWidgetOrientation.Right;
    public eSnappableWidgetOrientation SnappableOrientationDefault { get; set; } = eSnappableWidgetOrientation.Right;
    /// <summary>
    /// Setting the same orientation is a no-op, so listeners only hear real changes.
    /// </summary>
    public eSnappableWidgetOrientation SnappableOrientation
    {
      get { return m_snappableOrientation; }
      set
      {
        if (m_snappableOrientation == value)
          return;

        m_snappableOrientation = value;
        OnSnappableOrientationChanged.Throw(new object[] { m_snappableOrientation });
      }
    }

    /// <summary>
    /// Setting detaches any previous controls from their parent. The new controls are attached here
    /// only when m_snappableControlsContainer is set; the constructor instead adds them to the
    /// snapcon holder itself.
    /// </summary>
    public SnappableControls SnappableControls
    {
      get { return m_snappableControls; }
      set
      {
        if (m_snappableControls != null)
          m_snappableControls.RemoveFromParent();

        m_snappableControls = value;

        if (m_snappableControls != null && m_snappableControlsContainer != null)
          m_snappableControlsContainer.AddChildGadget(m_snappableControls);
      }
    }
    public SnappableWidgetContainer? SnappableContainer { get; set; }
    [EvdaRenBinding]
    public int SnappableDesktopId { get; set; } = -1;

    private WeakEventStruct<SnappableOrientationChanged> m_OnSnappableOrientationChanged = new WeakEventStruct<SnappableOrientationChanged>();
    public ref WeakEventStruct<SnappableOrientationChanged> OnSnappableOrientationChanged => ref m_OnSnappableOrientationChanged;

    private WeakEventStruct<SnappableToggleDisplay> m_OnSnappableToggleDisplay = new WeakEventStruct<SnappableToggleDisplay>();
    public ref WeakEventStruct<SnappableToggleDisplay> OnSnappableToggleDisplay => ref m_OnSnappableToggleDisplay;

    /// <summary>
    /// The title follows the current room's name and is empty when there is no room; assigned
    /// values are ignored.
    /// </summary>
    [EvdaRenBinding]
    public string SnappableDesktopTitle
    {
      get
      {
        return Room?.name ?? "";
      }
      set { }
    }

    public GridLayout SnappableGridLayout { get; set; }

    #endregion

    // Initialisation
    #region Initialisation

    public RoomEditor_SnapContainer(RoomEditorModule _roomEditor)
    {
      RoomEditorModule = _roomEditor;

      var layout = _roomEditor.Package.WindowManager.CreateLayout(@"RoomEd_SnapPanel");
      var baseGadget = layout?.FirstOrDefault() as GUIBase;

      // If the layout is missing, the constructor stops after logging, so the search bar, content
      // cell and snap controls stay null.
      if (baseGadget == null)
      {
        YYDebug.MissingLayout("RoomEd_SnapPanel");
        return;
      }

      AddChildGadget(baseGadget);

      m_searchBar = baseGadget.FindGadget<SearchBar>("search_bar");
      m_contentCell = baseGadget.FindGadget("content_cell");

      var snapConHolder = baseGadget.FindGadget("snapcon_container");
      SnappableGridLayout = GridLayout.DpiPixels(200f);
      // Snap controls are created only when the layout provides a snapcon holder.
      if (snapConHolder != null)
      {
        SnappableControls = new SnappableControls(this);
        snapConHolder.AddChildGadget(SnappableControls);
      }
    }

    /// <summary>
    /// The save runs in a post-layout callback, so it reads SnappableOrientation at that later
    /// point; it writes the instancePanelOrientation key and then saves the user preferences.
    /// </summary>
    public override void Destroy()
    {
      WindowManager.OnPostLayout.DoOnce(() =>
      {
        // post layout as we only want to save if this is the last one.
        if (SnappableOrientation != SnappableOrientationDefault)
        {
          PreferencesManager.Set("cloud.Room Editor.instancePanelOrientation", SnappableOrientation);
          PreferencesManager.Save("${user_directory}", true);
        }
      });
      // Detaching first means the hosted gadget is no longer a child of this panel when
      // base.Destroy runs.
      m_contentGadget?.RemoveFromParent();
      base.Destroy();
    }

    #endregion

    /// <summary>
    /// Showing unhides the panel and swaps in the gadget when it differs from the current one or
    /// has been moved out of the content cell; passing null while showing clears the cell. Hiding
    /// always detaches and forgets the gadget.
    /// </summary>
    public void ShowContent(bool _show, GUIBase _contentGadget = null)
    {

      if (_show)
      {
        Hidden = false;
        // The parent check re-adds the same gadget if something else has reparented it.
        if (_contentGadget != m_contentGadget || _contentGadget?.parent != m_contentCell)
        {
          m_contentGadget?.RemoveFromParent();
          if (_contentGadget != null)
            m_contentCell.AddChildGadget(_contentGadget);
          m_contentGadget = _contentGadget;
        }
      }
      else
      {
        Hidden = true;
        m_contentGadget?.RemoveFromParent();
        m_contentGadget = null;
      }
    }
  }
}
