/*
 * Shows the workspace's action nodes as a scrollable, reorderable list. The StoryPanel layout
 * supplies the list box and an optional empty-state panel. Each DnDStoryEntry added to Entries is
 * wrapped in a panel with a drag handle and inserted into the list box at the same index, so list
 * item i pairs with Entries[i]. Dragging an item is checked against the insertion rules, then
 * either reverted or passed to the node as a reorder request. The vertical scroll offset is saved
 * to and restored from layout XML.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using YYProject.XMLParsing;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.IDE.Debugging;
using SolbeTec.Plugins.CorePlugins.DnD.Actions;
using SolbeTec.Plugins.CorePlugins.DnD.DataTypes;
using SolbeTec.Plugins.CorePlugins.DnD.GML;
using SolbeTec.Plugins.CorePlugins.DnD.Utils;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Story
{
    public class DnDStory : ScrollPanel
    {
        public DnDWorkspaceGrid WorkspaceGrid
        {
            get;
            private set;
        }

        private ListBox m_listbox;
        private GUIBase m_emptyPanel;
        public readonly IList<DnDStoryEntry> SelectedEntries = new List<DnDStoryEntry>();
        public readonly System.Collections.ObjectModel.ObservableCollection<DnDStoryEntry> Entries = new System.Collections.ObjectModel.ObservableCollection<DnDStoryEntry>();

        /// <summary>
        /// The workspace grid comes from the module, and the layout is built last, after the
        /// collection and render handlers are attached.
        /// </summary>
        public DnDStory(DnDModule _module)
        {
            WorkspaceGrid = _module.WorkspaceArea;

            StyleName = "dnd_story";
            ScrollPanelFlags = eScrollPanelFlags.AutoMove;

            Entries.CollectionChanged += EntriesChanged;
            OnRender += RenderEntries;
            
            CreateLayout(_module.Package.WindowManager);
        }

        /// <summary>
        /// Takes the first layout gadget as the list container, either the list box itself or a
        /// parent holding one named listbox, and an optional second gadget as the empty-state
        /// panel. A null or empty layout is logged and neither gadget is created.
        /// </summary>
        private void CreateLayout(IWindowInterface _win)
        {
            IList<IGadget> gadgets = _win.CreateLayout("StoryPanel");
            if (gadgets == null || gadgets.Any() == false)
            {
                Log.WriteLine(eLog.Default, "Story panel layout is missing!");
                Console.WriteLine(@"################### Story panel layout is missing or wrong! ###################");
                YYDebug.BreakDebugger(null, "CreateLayout", @"D:\a\SolbeTec\SolbeTec\SolbeTec\IDE\Plugins\CorePlugins\DnD\Gadgets\Story\DnDStory.cs", 60);
                return;
            }
            var g = gadgets[0] as GUIBase;
            m_listbox = g as ListBox ?? g.FindGadget<ListBox>("listbox");
            m_listbox.OnGadgetMoved += EntryReordered;
            AddChildGadget(g);
            
            // The empty panel's state is set from Entries before it is added, and layout updates
            // are only tracked when this panel exists.
            m_emptyPanel = gadgets.Count > 1 ? gadgets[1] as GUIBase : null;
            if (m_emptyPanel != null)
            {
                CheckEmptyPanel();
                AddChildGadget(m_emptyPanel);
                OnLayoutUpdate += LayoutUpdated;
            }
        }

        /// <summary>
        /// Called after the list box has moved an item from _oldindex to _newindex. Entries is not
        /// reordered here; the node is asked to reorder instead. For example, moving item 5 to
        /// index 2 clamps to 2 and gives zone Above. Because 2 &gt; 0, the target becomes
        /// Entries[1] with zone Below. Moving item 3 to 0 keeps Entries[0] with zone Above.
        /// </summary>
        private void EntryReordered(int _oldindex, int _newindex)  {
            DnDStoryEntry toMove = Entries[_oldindex];
            DnDStoryEntry dest;

            // An index of -1 is treated as a drop into the last slot.
            if (_newindex == -1)
                _newindex = Entries.Count - 1;
            int _clampedIndex = MathHelper.Clamp(_newindex, 0, Entries.Count - 1);
            dest = Entries[_clampedIndex];
            eDropZone zone = _oldindex > _clampedIndex ? eDropZone.Above : eDropZone.Below;
            if (zone == eDropZone.Above && _clampedIndex > 0) {
                dest = Entries[_clampedIndex - 1];
                zone = eDropZone.Below;
            }

            if (!DnDHelper.IsValidInsertion(toMove.NodeWindow, toMove.NodeWindow.Node.ActionType, dest.NodeWindow, zone)) {
                // When the insertion is rejected, the list item is moved back from its new index
                // to its old one, so the list matches the node chain again.
                m_listbox.MoveListItem(m_listbox.Items[_clampedIndex], _oldindex);
                return;
            }
            WorkspaceGrid.Workspace.DeselectAllNodes(toMove.NodeWindow);
            toMove.NodeWindow.IsSelected = true;
            // The destination chain, index and zone are sent through the node's reorder event,
            // which performs the actual move.
            toMove.NodeWindow.OnNodeCompleteReorder.Throw(toMove.NodeWindow, new object[] { dest.NodeWindow.ParentChain, dest.NodeWindow.ChainIndex, zone });
        }

        /// <summary>
        /// Disables the empty panel while the content area is narrower than 130 pixels. Once it is
        /// wide enough again, the state is recomputed from Entries, but only if the panel is
        /// currently disabled.
        /// </summary>
        private void LayoutUpdated(bool _updated, rect _contentarea, rect _cliparea)
        {
            if (_updated == false) return;
            if (m_emptyPanel != null)
            {
                if (_contentarea.w < 130)
                    m_emptyPanel.RequestDisabled = true;
                else
                {
                    if (m_emptyPanel.RequestDisabled == true)
                        CheckEmptyPanel();
                }
            }
        }

        private void CheckEmptyPanel()
        {
            // Disabled whenever there is at least one entry, so the panel only shows for an empty
            // story.
            m_emptyPanel.RequestDisabled = Entries.Any();
        }

        public void ClearSelection()
        {
            // Iterates over a copy because entries are removed from SelectedEntries inside the
            // loop. Both the entry and its node window are deselected.
            foreach (DnDStoryEntry entry in SelectedEntries.ToArray())
            {
                entry.IsSelected = false;
                entry.NodeWindow.IsSelected = false;
                SelectedEntries.Remove(entry);
            }
        }

        void RenderEntries(TimeSpan _deltatime, rect _contentarea)
        {
            //Don't try to render when the width is 0.
            if (_contentarea.w == 0)
                return;

            // Reserves 16 vertices per entry.
            PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, ((4 * 4)) * Entries.Count, "DnD Story");
            // Skips items outside the visible vertical range. With a scroll of 100 and a height of
            // 200, an item at y=40 with h=50 ends at 90 and is skipped, and an item at y=310
            // starts past 300 and is skipped.
            for (int i = 0; i < m_listbox.Items.Count; i++)
            {
                rect item = m_listbox.Items[i].RenderRect;
                if (item.y + item.h < m_listbox.VerticalScrollValue)
                    continue;
                if (item.y > m_listbox.VerticalScrollValue + _contentarea.h)
                    continue;
                DnDStoryEntry entry = Entries[i];
                // x uses the entry's own horizontal offset minus the horizontal scroll plus one
                // pixel; y uses the list item's position minus the vertical scroll.
                float x = _contentarea.x + entry.RenderRect.x - m_listbox.HorizontalScrollValue + 1;
                float y = _contentarea.y + item.y - m_listbox.VerticalScrollValue;
                entry.RenderUnderlays(builder, new rect(x, y, entry.RenderRect.w, item.h));
            }
            builder.End();
        }

        /// <summary>
        /// Add wraps each new entry in a panel with a drag image and inserts it at
        /// NewStartingIndex; destroying the entry also destroys that panel. Remove destroys the
        /// removed entries, and so their panels. Replace, Move and Reset leave the list box
        /// unchanged.
        /// </summary>
        void EntriesChanged(object _sender, NotifyCollectionChangedEventArgs _e)
        {
            switch (_e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (DnDStoryEntry entry in _e.NewItems)
                    {
                        StackPanel panel = new StackPanel { StyleName = "dnd_story_panel" };
                        Image img = new Image { StyleName = "dnd_story_drag_widget" };
                        panel.AddChildGadget(img);
                        panel.AddChildGadget(entry);
                        entry.OnDestroyed += a =>
                        {
                            if (panel.Destroyed == false) panel.Destroy();
                        };
                        m_listbox.AddListItem(panel, _e.NewStartingIndex);
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    break;
                case NotifyCollectionChangedAction.Move:
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (DnDStoryEntry entry in _e.OldItems)
                    {
                        entry.Destroy();
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    break;
            }
            if (m_emptyPanel != null)
                CheckEmptyPanel();
        }

        #region Load/Save

        /// <summary>
        /// Writes a Story element only when the list is scrolled. A zero offset writes nothing, and
        /// LoadLayout then leaves the scroll unchanged. The invariant culture keeps the decimal
        /// separator the same across locales.
        /// </summary>
        public void SaveLayout(XmlDocument _document, XmlElement _layoutNode)
        {
            if (m_listbox.VerticalScrollValue == 0)
                return;
            XmlElement e = _document.CreateElement("Story");
            _layoutNode.AppendChild(e);
            e.SetAttribute("vertical_scroll", m_listbox.VerticalScrollValue.ToString(CultureInfo.InvariantCulture));
        }

        public void LoadLayout(XmlNode _selectSingleNode)
        {
            if (_selectSingleNode == null) return;
            if (_selectSingleNode.Attributes == null) return;
            XmlAttribute vertAttr = _selectSingleNode.Attributes["vertical_scroll"];
            // Parsed with the invariant culture to match SaveLayout. A missing or unparsable
            // attribute leaves the scroll where it is.
            if (vertAttr != null && float.TryParse(vertAttr.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var scroll))
            {
                m_listbox.Scroll(eGUIDirection.Vertical, scroll);
            }
        }
        
        #endregion
        /// <summary>
        /// Unsubscribing stops later changes to Entries from reaching the destroyed list box.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            Entries.CollectionChanged -= EntriesChanged;
        }
    }
}
