/*
 * Shows a room item list box inside a scroll panel, with labels for the total and selected item
 * counts. The constructor loads a named layout, places the list box in its list cell, forwards
 * search text to it and hooks rendering. On every render the counts are compared with cached
 * values, and the labels are rewritten only when one of them changed. Layer assignments are
 * applied after input handling rather than at once.
 */
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.RoomEditor;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
  /// <summary>
  /// Contents of the RoomEditor_SnapContainer. The widget we actually attach the snapcon to:
  /// </summary>
  internal class RoomEditor_InstancePanel : ScrollPanel
  {
    #region fields

    private GMRLayer mLayerToSet;
    private bool mPendingLayerSet;
    private int m_selectedCount = -1;
    private int m_itemCount = -1;
    private RoomEditorModule RoomEditorModule;
    private Label m_itemCountLabel;
    private Label m_selectedCountLabel;
    private RoomItemListBox m_itemsListBox;
    #endregion

    #region properties

    /// <summary>
    /// The getter reads the list box directly, so after a set it can still return the old layer
    /// until the queued post-input callback runs. That callback applies whatever mLayerToSet holds
    /// at that moment and does nothing once the panel is destroyed.
    /// </summary>
    public GMRLayer SourceLayer
    {
      get
      {
        return m_itemsListBox.Layer;
      }
      set
      {
        mLayerToSet = value;
        if (!mPendingLayerSet)
        {
          WindowManager.OnPostInput.DoOnce(() =>
          {
            if (Destroyed)
              return;
            mPendingLayerSet = false;
            var toSet = mLayerToSet;
            m_itemsListBox.Layer = toSet;
          });
        }
      }
    }
    private Resources.GMRoom Room => RoomEditorModule.RoomId;

    #endregion

    #region Initialisation

    public RoomEditor_InstancePanel(RoomEditorModule _roomEditor, SearchBar _searchBar)
    {
      RoomEditorModule = _roomEditor;

      var layout = _roomEditor.Package.WindowManager.CreateLayout(@"RoomEd_InstancePanel");
      var baseGadget = layout?.FirstOrDefault() as GUIBase;

      // With no layout the constructor returns early, leaving the labels and the list box null.
      if (baseGadget == null)
      {
        YYDebug.MissingLayout("RoomEd_InstancePanel");
        return;
      }

      AddChildGadget(baseGadget);

      m_itemCountLabel = baseGadget.FindGadget<Label>("asset_count_label", true);
      m_itemCountLabel.HandleMouseEvents = true;
      m_selectedCountLabel = baseGadget.FindGadget<Label>("select_count_label", true);
      var container = baseGadget.FindGadget("list_cell", true);
      m_itemsListBox = new RoomItemListBox(_roomEditor);
      container.AddChildGadget(m_itemsListBox);

      _searchBar.OnSearchTextUpdated.DoEveryTime(_searchText => m_itemsListBox.SearchTerm = _searchText);

      OnRender.DoEveryTime((_deltaTime, _contentArea) =>
      {

        UpdateAssetCountLabels();
      });
    }

    public override void Destroy()
    {

      base.Destroy();
    }

    #endregion

    #region helpers

    private void UpdateAssetCountLabels()
    {
      int itemCount = m_itemsListBox.ItemCount;
      int selectedCount = m_itemsListBox.SelectedItems.Count;

      // The cached counts start at -1, so the first render always writes the labels.
      if (m_itemCount != itemCount || m_selectedCount != selectedCount)
      {
        m_itemCount = itemCount;
        m_selectedCount = selectedCount;

        // Only a count of exactly one uses the singular key, e.g. 1 gives the single key with
        // argument "1"; zero uses the plural.
        string itemCountKey = (itemCount == 1) ? "AssetBrowser_ItemCountSingle" : "AssetBrowser_ItemCountPlural";
        m_itemCountLabel.LocalisationCaption = itemCountKey;
        m_itemCountLabel.LocalisationArguments = new string[]
        {
        itemCount.ToString()
        };

        // With no selection the selected label is only disabled, and its arguments keep the last
        // non-zero count.
        if (selectedCount > 0)
        {
          m_selectedCountLabel.RequestDisabled = false;
          m_selectedCountLabel.LocalisationArguments = new string[]
          {
            selectedCount.ToString(),
          };
        }
        else
        {
          m_selectedCountLabel.RequestDisabled = true;
        }
      }
    }
    #endregion
  }

}
