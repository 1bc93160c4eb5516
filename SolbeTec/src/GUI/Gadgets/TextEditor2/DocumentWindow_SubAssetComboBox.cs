/*
 * A combo box listing the documents of the workspace's current IProvideText resource, one
 * ItemControl per DocumentLink, with the displayed item following the workspace's active panel.
 * Choosing an item focuses the panel that shows that document. In multi-document mode it also
 * scrolls that panel's folding panel into view; otherwise it saves and restores a vertical scroll
 * offset for each document resource. The list is rebuilt when the workspace resource changes, when
 * its document-links property changes, and for GMObject resources when parent-object properties
 * change. IgnoreSelectionEvents keeps the selection handler from reacting while the code changes
 * the selection itself.
 */
using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
	public sealed class DocumentWindow_SubAssetComboBox : ComboBox
	{
		/// <summary>
		/// Created on the first single-document switch. It maps each document resource to the
		/// scroll value it had when the user last left it.
		/// </summary>
		private Dictionary<SolbeTec.Resources.ResourceBase, float> vscrollOffsets;

		/// <summary>
		/// Set only around selection changes made by this class, so they do not trigger panel
		/// focusing.
		/// </summary>
		private bool IgnoreSelectionEvents;

		public FlowGadget AddFlowGadget { get; }
		public DocumentWorkspace Workspace { get; }

		public DocumentWindow_SubAssetComboBox(DocumentWorkspace workspace)
		{
			this.Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));

			this.StyleName = "texteditor2_combobox_panel";
			this.DropDownSelectorStyle = "texteditor2_dropdown_selector";

			this.SelectionListBox.HighlightColour = Colour.Transparent;

			this.Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage);
			this.Height = new GUIAlignmentInput(22, eGUIAlignmentMode.Pixel);
			{
				FlowGadget button = this.AddFlowGadget = new FlowGadget("dropDownAddButton");
				button.StyleName = "disable_mouse_on_deactivate";
				button.StyleName = "dropdown_add_button";
				{
					Image img = new Image();
					img.StyleName = "dropdown_add_button_icon";
					img.HandleMouseEvents = false;
					button.AddChildGadget(img, -1);
				}
				button.OnMouseDown.DoEveryTime(delegate (float mx, float my, eMouseButtons buttons)
				{
					// The disabled flag is checked here because it is set whenever the resource
					// has no create command or the workspace is the debugger.
					if (!button.RequestDisabled)
						OnAddButtonInvoked(null);
				});
				button.OnFlowInputAccept.DoEveryTime(this.ToggleListBoxVisibility);
				button.OnKeyDown.DoEveryTime(delegate (Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
				{
					if (_key == Key.Enter)
					{
						if (!this.ListVisible)
						{
							if (!this.Deactivated)
							{
								this.OnAddButtonInvoked(null);
							}
						}
					}

					return false;
				});
			}
			this.AddGadget(this.AddFlowGadget, -1);

			// The initial calls that follow, made with null old values, set the displayed item to
			// the active panel's document and start the property watches on the current resource.
			this.UpdateItems();

			Workspace.OnResourceChanged.DoEveryTime(this.DocumentWindow_OnResourceChanged);
			Workspace.OnActivePanelChanged.DoEveryTime(this.DocumentWindow_OnActivePanelChanged);
			this.OnSelectionChange.DoEveryTime(this.SubAssetComboBox_OnSelectionChanged);

			this.DocumentWindow_OnActivePanelChanged(this.Workspace.ActivePanel, null);
			this.DocumentWindow_OnResourceChanged(this.Workspace.Resource, null);
		}

		public override void Destroy()
		{
			Workspace.OnResourceChanged.Remove(this.DocumentWindow_OnResourceChanged);
			Workspace.OnActivePanelChanged.Remove(this.DocumentWindow_OnActivePanelChanged);
			this.OnSelectionChange.Remove(this.SubAssetComboBox_OnSelectionChanged);

			// Stops the same watches the resource-change handler started, using the resource's own
			// document-links property name.
			if (Workspace.Resource is SolbeTec.Resources.IProvideText ipt)
			{
				Workspace.Resource.StopWatchingForChange(this.Resource_OnPropertyChanged, ipt.DocumentLinksSourceProperty);
				if (Workspace.Resource is SolbeTec.Resources.GMObject go)
					go.StopWatchingForChange(this.HACK_OnGMObjectChanged, null);
			}
			base.Destroy();
		}
		public void ShowCreateDocument(GUIBase focusParent = null)
		{
			this.OnAddButtonInvoked(focusParent);
		}
		#region Dropdown

		public void UpdateItems()
		{
			// Read before clearing so the rebuilt list can reselect the item for the same document
			// resource. If that document is gone, the first item is selected, or nothing when
			// there are no links.
			var currentDocLink = this.DisplayGadget?.Tag as SolbeTec.Resources.DocumentLink;

			this.RemoveAllItems(true);
			if (Workspace.Resource is SolbeTec.Resources.IProvideText ipt)
			{
				// For resources that do not provide text the button is re-enabled, but
				// OnAddButtonInvoked returns early for them.
				AddFlowGadget.RequestDisabled = ipt.CreateNewDocumentCommand == null || Workspace.WorkspaceTab.Tag == DocumentWorkspace.DebuggerTag;
				GUIBase selectedItem = null;
				foreach (var dl in ipt.DocumentLinks)
				{
					var item = new ItemControl(Workspace, dl) { Tag = dl };
					this.AddItem(item);

					if (currentDocLink != null && dl.Resource == currentDocLink.Resource)
						selectedItem = item;
				}

				if (selectedItem == null)
				{
					selectedItem = this.SelectionListBox.Items.FirstOrDefault();
				}
				
				IgnoreSelectionEvents = true;
				this.SelectionListBox.SelectSingleGadget(selectedItem);
				IgnoreSelectionEvents = false;

				this.DirtyLayout();
				this.RequireRender = true;
			}
			else
			{
				AddFlowGadget.RequestDisabled = false;
			}
		}

		#region Adding A New Document

		void OnAddButtonInvoked(GUIBase focusParent = null)
		{
			var ipt = Workspace.Resource as SolbeTec.Resources.IProvideText;
			if (ipt == null || ipt.CreateNewDocumentCommand == null)
				return;

			if (focusParent == null)
				focusParent = this.AddFlowGadget.parent == this ? this : (GUIBase)this.AddFlowGadget;

			Plugins.Command.execute(ipt.CreateNewDocumentCommand, Workspace.Resource, focusParent);
		}

		#endregion
		#region Event Handling

		void Resource_OnPropertyChanged(object sender, string property)
		{
			UpdateItems();
		}

		void DocumentWindow_OnResourceChanged(SolbeTec.Resources.ResourceBase newResource, SolbeTec.Resources.ResourceBase oldResource)
		{
			// The old watches are removed before the rebuild and the new ones are added after it,
			// matching the order the destructor relies on.
			if (oldResource is SolbeTec.Resources.IProvideText oldProvider)
			{
				oldResource.StopWatchingForChange(Resource_OnPropertyChanged, oldProvider.DocumentLinksSourceProperty);
				if (oldResource is SolbeTec.Resources.GMObject go)
					go.StopWatchingForChange(this.HACK_OnGMObjectChanged, null);
			}
			UpdateItems();
			if (newResource is SolbeTec.Resources.IProvideText newProvider)
			{
				newResource.StartWatchingForChange(Resource_OnPropertyChanged, newProvider.DocumentLinksSourceProperty);
				if (newResource is SolbeTec.Resources.GMObject go)
					go.StartWatchingForChange(this.HACK_OnGMObjectChanged, null);
			}
		}

		/// <summary>
		/// Rebuilds for "parentObjectId" itself, or for names that start with it and end in
		/// ".eventList" or ".parentObjectId". For example, "parentObjectId.eventList" rebuilds,
		/// while "parentObjectId.name" does not.
		/// </summary>
		private void HACK_OnGMObjectChanged(object _sender, string _propertyName)
		{
			if (_propertyName == "parentObjectId")
			{
				UpdateItems();
				return;
			}
			if (_propertyName.StartsWith("parentObjectId"))
			{
				if (_propertyName.EndsWith(".eventList") || _propertyName.EndsWith(".parentObjectId"))
				{
					UpdateItems();
				}
			}

		}

		private void DocumentWindow_OnActivePanelChanged(GUIBase newFocus, GUIBase oldFocus)
		{
			if (newFocus == null)
				return;

			var wasActiveGadget = IDE.WindowManager.ActiveGadget;
			IgnoreSelectionEvents = true;
			// Picks the item whose link resource equals the new panel's Tag, or null when none
			// matches.
			this.SetDisplayGadget(this.SelectionListBox.Items.FirstOrDefault(x => ((x.Tag as SolbeTec.Resources.DocumentLink)?.Resource) == newFocus.Tag));
			this.DirtyLayout();
			this.RequireRender = true;

			IDE.WindowManager.SetFocus(wasActiveGadget, true); // The above line causes focus to drop to Null.
			IgnoreSelectionEvents = false;
		}

		private void SubAssetComboBox_OnSelectionChanged(GUIBase selection)
		{
			if (IgnoreSelectionEvents) // Prevent repeated or unexpected behaviour.
				return;

			var docLink = selection?.Tag as SolbeTec.Resources.DocumentLink;
			if (docLink == null)
				return;

			// Using OR is rather dramatic, but this is how it's been done and keeps the single document code minimal.

			foreach (var window in Workspace.Windows)
			{
				// If the resource is already open
				if (!TextEditorPanel.Options.MultiDocumentMode || window == Workspace.ActiveWindow)
				{
					var panel = window.GetPanelForAsset<GUIBase>(docLink.Resource /* Contains this.Resource */);
					if (panel != null)
					{
						// Read before SetFocus so it refers to the panel that was active when the
						// selection was made, whose scroll offset is saved below.
						var oldActivePanel = Workspace.ActivePanel;
						// This makes things blink :(
						IDE.WindowManager.SetFocus(panel, true);
						if (TextEditorPanel.Options.MultiDocumentMode)
						{
							// The ScrollPanel is no longer the folding editor, and so we need a way to navigate from the text editor to the scroll panel.
							var folding = panel;
							while (folding != null && !(folding is DocumentWindow_FoldingPanel)) folding = folding.parent;
							if (folding != null)
								Workspace.ActiveWindow.ScrollTo(folding);

							return; // Already instructed the panel underneath to gain keyboard control.
						}
						else
						{
							// For example, leaving document A at scroll 120 stores A→120, and a
							// document not seen before starts at 0. Returning to A later restores
							// 120.
							vscrollOffsets ??= new Dictionary<SolbeTec.Resources.ResourceBase, float>();
							if(oldActivePanel is TextEditorPanel tep)
								vscrollOffsets[tep.Document.Link.Resource] = Workspace.ActiveWindow.ScrollPanel.VerticalScrollValue;

							if (!vscrollOffsets.TryGetValue(docLink.Resource, out float scrollVal))
								scrollVal = 0;

							Workspace.ActiveWindow.ScrollPanel.VerticalScrollValue = scrollVal;
						}
					}
				}
				else
				{
					continue;
				}
			}
		}

		#endregion
		#endregion

		public void ToggleDropdown()
		{
			this.ToggleListBoxVisibility();
		}

		/// <summary>
		/// Removes every child gadget, including the add button and display gadget, and embeds the
		/// list box directly at full height, so the box becomes a list that is always visible.
		/// </summary>
		public void SetListBoxMode()
		{
			while (this.Gadgets.Count > 0)
				this.RemoveGadget(this.Gadgets[0]);
			this.AddGadget(this.SelectionListBox, -1);
			this.Height = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage);
		}

		/// <summary>
		/// A row with three columns: an auto-width label, a filler, and a 32 px right column that
		/// holds the inherited marker and a delete button that appears on hover. The right column
		/// widens to 64 px when the marker is shown.
		/// </summary>
		public sealed class ItemControl : Grid
		{
			private readonly DocumentWorkspace workspace;
			private readonly SolbeTec.Resources.DocumentLink documentLink;

			private readonly Button btnDelete;
			private readonly Image imgInherited;

			public ItemControl(DocumentWorkspace workspace, SolbeTec.Resources.DocumentLink documentLink) : base(3, 1, "grid_container")
			{
				this.workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
				this.documentLink = documentLink ?? throw new ArgumentNullException(nameof(documentLink));

				this.Height = new GUIAlignmentInput(19, eGUIAlignmentMode.Pixel);
				this.GridResizeMode = eGridResizeMode.ResizeGrid;
				this.GridColumnLayout[0] = new GridLayout(1, eGridLayoutMode.Auto);
				this.GridColumnLayout[1] = new GridLayout(1, eGridLayoutMode.RemainderProportion);
				this.GridColumnLayout[2] = new GridLayout(32, eGridLayoutMode.Pixel);
				this.GridRowLayout[0] = new GridLayout(19, eGridLayoutMode.Pixel);
				{
					string localisedName = Language.GetString(documentLink.Name, documentLink.NameArguments);
					this[0, 0].AddChildGadget(
						new IconLabel()
						{
							Caption = localisedName,
							FontImagePath = documentLink.IconPath,
							Height = new GUIAlignmentInput(19, eGUIAlignmentMode.Pixel),
							Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage),
							MarginLeft = new GUIAlignmentInput(5, eGUIAlignmentMode.Pixel),
							Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel)
						}, -1);

					// The marker appears only for a GMEvent in a GMObject workspace that has an
					// inherited version of that event. It uses a white "overridden" icon when the
					// event belongs to this object, and a gray "parent" icon otherwise.
					if (documentLink.Resource is SolbeTec.Resources.GMEvent theEvent &&
						workspace.Resource is SolbeTec.Resources.GMObject thisObject &&
						thisObject.FindInheritedEvent(theEvent, out _) != null)
					{
						// this object is not null and so we are using a GMEvent in the selector so it must come from a parent
						// we need to get the colours for the icon...
						bool overridden = theEvent.parent == workspace.Resource;
						imgInherited = new Image()
						{
							ImagePath = RalvoVel.Combine("Images", "MenuIcons", overridden ? "icon_IDE_overridden.png" : "icon_IDE_parent.png"),
							ImageFlags = eImageFlags.Stretch | eImageFlags.Centre | eImageFlags.KeepAspectRatio,
							Height = new GUIAlignmentInput(13, eGUIAlignmentMode.Pixel),
							Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, true),
							Right = new GUIAlignmentInput(-16, eGUIAlignmentMode.Pixel),
							ContentColour = overridden ? Colour.White : Colour.Gray,
							HandleMouseEvents = false,
						};
						this[2, 0].AddChildGadget(imgInherited, -1);
						GridColumnLayout[2] = GridColumnLayout[2].WithValue(64);
					}
				}

				// The delete button is not placed in the grid here; the mouse-enter handler adds
				// it.
				btnDelete = new Button(eButtonFlags.None, "te2_close_button");
				btnDelete.StyleName = "tab_close_" + btnDelete.StyleName;
				btnDelete.StyleName = "te2_item_close_button";
				btnDelete.Width = new GUIAlignmentInput(20, eGUIAlignmentMode.Pixel);
				btnDelete.OnButtonClick.DoEveryTime(DeleteButton_OnClick);

				this.OnEnter.DoEveryTime(ItemControl_OnMouseEnter);
				this.OnLeave.DoEveryTime(ItemControl_OnMouseLeave);
				btnDelete.OnEnter.DoEveryTime(ItemControl_OnMouseEnter);
				btnDelete.OnLeave.DoEveryTime(ItemControl_OnMouseLeave);

				this.GUIFlags |= eGUIFlags.HandleMouseEvents;

				// The cast requires the workspace resource to be IProvideText, which UpdateItems
				// ensures before it creates items. Delete is disabled when there is no delete
				// command, when a GMObject's document belongs to another object, or in the
				// debugger.
				if (string.IsNullOrEmpty(((SolbeTec.Resources.IProvideText)workspace.Resource).DeleteDocumentCommand) ||
					(workspace.Resource is SolbeTec.Resources.GMObject && documentLink.Resource.parent != workspace.Resource) ||
					workspace.WorkspaceTab.Tag == DocumentWorkspace.DebuggerTag)
				{
					btnDelete.RequestDisabled = true;
				}
			}

			private void ItemControl_OnMouseEnter(float _mousex, float _mousey, eMouseButtons _buttons)
			{
				// Adds the button only if it is not already shown. The marker is shifted from -16
				// px to 0 to make room for it.
				if (btnDelete.parent == null && !btnDelete.RequestDisabled)
				{
					if (imgInherited != null)
						imgInherited.Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);

					this[2, 0].AddChildGadget(btnDelete, -1);
				}
			}

			private void ItemControl_OnMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons)
			{
				var gadget = IDE.WindowManager.GetMouseOverGadget();
				// The button stays while the mouse moves from the row onto the button itself, and
				// is removed only when the mouse is over neither.
				if (gadget != btnDelete && gadget != (GUIBase)this && !btnDelete.RequestDisabled)
				{
					btnDelete.RemoveFromParent();
					if (imgInherited != null)
						imgInherited.Right = new GUIAlignmentInput(-16, eGUIAlignmentMode.Pixel);
				}
			}

			private void DeleteButton_OnClick()
			{
				var ipt = (SolbeTec.Resources.IProvideText)workspace.Resource;
				// The command is checked again here, since the button's disabled state is the only
				// other guard.
				if (string.IsNullOrEmpty(ipt.DeleteDocumentCommand))
					return;

				Plugins.Command.execute(ipt.DeleteDocumentCommand, documentLink.Resource);
			}
		}
	}
}
