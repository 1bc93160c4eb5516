#region --Using Statements--

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.MiscPlugins.DnD.Utils;

#endregion

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Story {
	/// <summary>
	/// A vertical tab like panel that displays nodes that need to be executed during event chains
	/// </summary>
	public class DnDStory : ScrollPanel {
		/// <summary>
		/// Gets the associated workspace grid
		/// </summary>
		public DnDWorkspaceGrid WorkspaceGrid { get; private set; }

        #region --Entries--
        /// <summary>
        /// A convenience property that holds all of the selected entries
        /// </summary>
        public readonly IList<DnDStoryEntry> SelectedEntries = new List<DnDStoryEntry>();


        /// <summary>
        /// A collection of story entries to represent all the actions needed to be done within the currently selected event chain 
        /// </summary>
        public readonly ObservableCollection<DnDStoryEntry> Entries = new ObservableCollection<DnDStoryEntry>();
        #endregion

        /// <summary>
        /// Assigned only in CreateLayout; if the layout is missing it stays null and code using it
        /// will fail.
        /// </summary>
        private ListBox m_listbox;

        private GUIBase m_emptyPanel;


		/// <summary>
		/// Instantiates a new story
		/// </summary>
		/// <param name="_module">The Associated module</param>
		public DnDStory(DnDModule _module) {
			WorkspaceGrid = _module.WorkspaceArea;

			StyleName            = "dnd_story";
			ScrollPanelFlags = eScrollPanelFlags.VerticalScroll;

			Entries.CollectionChanged += EntriesChanged;
			OnRender.DoEveryTime(RenderEntries);

			CreateLayout(_module.Package.WindowManager);
		}

		#region --Layout--

		/// <summary>
		/// Loads the layout for this story
		/// </summary>
		/// <param name="_win"></param>
		private void CreateLayout(IWindowInterface _win) {
			// The layout is expected to contain the list panel first and an optional empty-state
			// panel second.
			IList<IGadget> gadgets = _win.CreateLayout("StoryPanel");

			// if the layout doesn't exist, it is an invalid yip file
			if (gadgets == null || !gadgets.Any()) {
				Core.Utils.Log.WriteLine(eLog.Default, "Story panel layout is missing!");

				System.Console.WriteLine("################### Story panel layout is missing or wrong! ###################");
				YYDebug.BreakDebugger();
				return;
			}

			// The listbox is either the first gadget itself or a child named "listbox" inside it.
			GUIBase panel = gadgets[0] as GUIBase;

			// load our listbox from the layout "listbox" entry
			m_listbox = panel as ListBox ?? panel.FindGadget<ListBox>("listbox");

			// hook up a callback for when entries are reordered in the list
			m_listbox.OnGadgetMoved.DoEveryTime(EntryReordered);

			// add the panel from the layout
			AddChildGadget(panel);

			// grab the empty panel and add it
			m_emptyPanel = gadgets.Count > 1 ? gadgets[1] as GUIBase : null;
			if (m_emptyPanel != null) {
				// Sets the initial visibility before the panel is added.
				CheckEmptyPanel();
				AddChildGadget(m_emptyPanel);

				OnLayoutUpdate.DoEveryTime(LayoutUpdated);
			}
		}

		/// <summary>
		/// Perform reorder logic when an entry has moved
		/// </summary>
		/// <param name="_oldindex"> Old index of the entry</param>
		/// <param name="_newindex"> New index of the entry</param>
		private void EntryReordered(int _oldindex, int _newindex) {
			// Reads the moved entry by its old index, so this relies on Entries still being in the
			// list's pre-move order.
			DnDStoryEntry movedEntry  = Entries[_oldindex];

			// -1 means the entry was dropped past the end, and is treated as a move to the last
			// position.
			if (_newindex == -1) {
				_newindex = Entries.Count - 1;
			}

			// reorder logic
			int lastindex              = MathHelper.Clamp(_newindex, 0, Entries.Count - 1);
			DnDStoryEntry dropLocation = Entries[lastindex];
			// Moving up drops the entry above its target and moving down drops it below, e.g. from
			// 4 to 1 it goes above entry 1.
			eDropZone zone             = _oldindex > lastindex ? eDropZone.Above : eDropZone.Below;

			// An "Above" drop is turned into "Below" the previous entry where possible, e.g. above
			// index 2 becomes below index 1; index 0 keeps Above.
			if (zone == eDropZone.Above && lastindex > 0) {
				dropLocation = Entries[lastindex - 1];
				zone         = eDropZone.Below;
			}

			if (!DnDHelper.IsValidInsertion(movedEntry.NodeWindow, movedEntry.NodeWindow.Node.ActionType, dropLocation.NodeWindow, zone)) {
				// An invalid drop puts the list item back at its old index, since the listbox has
				// already moved it.
				m_listbox.MoveListItem(m_listbox.Items[lastindex], _oldindex);
				return;
			}

			// Selects only the moved node before raising the reorder event.
			WorkspaceGrid.Workspace.DeselectAllNodes(movedEntry.NodeWindow);
			movedEntry.NodeWindow.IsSelected = true;
			movedEntry.NodeWindow.OnNodeCompleteReorder.Throw(movedEntry.NodeWindow, new object[] { dropLocation.NodeWindow.ParentChain, dropLocation.NodeWindow.ChainIndex, zone });
		}

		/// <summary>
		/// Triggered when the layout has updated, checks if parent has space for empty panel
		/// </summary>
		private void LayoutUpdated(bool _updated, rect _contentarea, rect _cliparea) {
			if (!_updated) {
				return;
			}

			if (m_emptyPanel != null) {
				// Below 130 units of width the empty-state panel is always hidden, whatever the
				// entry count.
				if (_contentarea.w < 130) {
					m_emptyPanel.RequestDisabled = true;
				} else if (m_emptyPanel.RequestDisabled) {
					CheckEmptyPanel();
				}
			}
		}

		/// <summary>
		/// Checks if the empty panel needs to be disabled
		/// </summary>
		private void CheckEmptyPanel() => m_emptyPanel.RequestDisabled = Entries.Any();
		#endregion

		#region --Utils--

		/// <summary>
		/// Clears the selected entries
		/// </summary>
		public void ClearSelection() {
			// NOTE: Can't just clear here, the collections get modified and also DnDWorkspace::DeselectAllNodes will modify
			// the selected entries too
			foreach (DnDStoryEntry entry in SelectedEntries.ToArray()) {
				entry.IsSelected = false;
				entry.NodeWindow.IsSelected = false;
				SelectedEntries.Remove(entry);
			}
		}
		#endregion

		#region --Rendering--

		/// <summary>
		/// Renders the entries, drags widget and underlay
		/// This is done manually because GUI.Gadgets.Listboxes don't allow the
		/// rendering of the underlay between the menus. Any entry which is not visible, isn't rendered 
		/// </summary>
		private void RenderEntries(TimeSpan _deltatime, rect _contentarea) {
			if (_contentarea.w == 0) {
				return;
			}

			// Room is reserved for 16 vertices per entry.
			PrimitiveBuilder<VertexFormatXYC> textureBuilder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, Entries.Count * 16, "DnD Story");

			for (int index = 0; index < m_listbox.Items.Count; index++) {
				// Get the area of the listbox item
				rect itemRect = m_listbox.Items[index].RenderRect;

				// This listbox entry isnt visible from the listbox position, so don't render the underlay 
				if (itemRect.y + itemRect.h < m_listbox.VerticalScrollValue || itemRect.y > m_listbox.VerticalScrollValue + _contentarea.h) {
					continue;
				}

				// Relies on Entries and the listbox items sharing the same index order.
				DnDStoryEntry entry   = Entries[index];
				float xpos            = _contentarea.x + entry.RenderRect.x - m_listbox.HorizontalScrollValue + 1;
				float ypos            = _contentarea.y + itemRect.y - m_listbox.VerticalScrollValue;

				entry.RenderUnderlays(textureBuilder, new rect(xpos, ypos, entry.RenderRect.w, itemRect.h));
			}

			textureBuilder.End();
		}
		#endregion

		#region --Data--

		/// <summary>
		/// For when we add or delete entries from the collection, add/remove from the listbox
		/// </summary>
		private void EntriesChanged(object _sender, NotifyCollectionChangedEventArgs _e) {
            switch (_e.Action) {
				// Create a panel for each item, containing a drag widget, and add it to the listbox
				case NotifyCollectionChangedAction.Add: {
					foreach (DnDStoryEntry entry in _e.NewItems) {
						var storyPanel = new StackPanel { StyleName = "dnd_story_panel" };

						Image dragWidget = new Image { StyleName = "dnd_story_drag_widget" };

						storyPanel.AddChildGadget(dragWidget);
						storyPanel.AddChildGadget(entry);

						// hook up to the destroy event of the story entry
						// we want to destroy the wrapping panel in the list box 
						// otherwise it'll end up empty and not gc-able
						entry.OnDestroyed.DoEveryTime(_a => {
							if (!storyPanel.Destroyed) {
                                storyPanel.Destroy();
                            }
						});

						// Each new item is inserted at NewStartingIndex; for a multi-item add they
						// all get that same index.
						m_listbox.AddListItem(storyPanel, _e.NewStartingIndex);
					}

					break;
				}

				// destroy all removed entries
				case NotifyCollectionChangedAction.Remove: {
					foreach (DnDStoryEntry entry in _e.OldItems) {
                        entry.Destroy();
                    }

					break;
				}
			}

			if (m_emptyPanel != null) {
				CheckEmptyPanel();
			}
		}

		/// <summary>
		/// Saves the layout of this story panel (i.e. its scrollvalue) into the xml document
		/// </summary>
		/// <param name="_document">The document where this panel lives</param>
		/// <param name="_layoutNode">The layout node in the document this panel lives under</param>
		public void SaveLayout(XmlDocument _document, XmlElement _layoutNode) {
			// A zero scroll writes no Story node, so loading without one keeps the default
			// position.
			if (m_listbox.VerticalScrollValue != 0) {
				XmlElement storyNode = _document.CreateElement("Story");
				_layoutNode.AppendChild(storyNode);

				// The invariant culture keeps the decimal separator the same on every locale for
				// LoadLayout.
				storyNode.SetAttribute("vertical_scroll", m_listbox.VerticalScrollValue.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// Loads the story panel layout from the .yip
		/// </summary>
		/// <param name="_selectSingleNode">The xml node for this panel</param>
		public void LoadLayout(XmlNode _selectSingleNode) {
			if (_selectSingleNode == null) {
                return;
            }

			if (_selectSingleNode.Attributes == null) {
                return;
            }

			XmlAttribute scrollAttrib = _selectSingleNode.Attributes["vertical_scroll"];

			// A missing or unparsable value leaves the scroll position unchanged.
			if (scrollAttrib != null && float.TryParse(scrollAttrib.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var scroll)) {
                m_listbox.Scroll(eGUIDirection.Vertical, scroll);
            }
		}
		#endregion

		/// <summary>
		/// Destroy this story panel and all of its entries
		/// </summary>
		public override void Destroy() {
			base.Destroy();

			// Detached after base.Destroy, so entry removals raised during destruction are still
			// processed.
			Entries.CollectionChanged -= EntriesChanged;
		}
	}
}
