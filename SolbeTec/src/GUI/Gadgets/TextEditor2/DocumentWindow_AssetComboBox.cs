/*
 * A combo box for a text-editor workspace that shows the workspace's current resource as its
 * single item and lets the user switch to another resource or create one. Opening the dropdown
 * shows an asset explorer below the box, limited to types implementing IProvideText plus the
 * project's room UI resources. Choosing a resource sets workspace.Resource, which raises
 * OnResourceChanged; the handler then rebuilds the item and moves the name watch from the old
 * resource to the new one. In a workspace tagged as the debugger, both the dropdown and the create
 * path do nothing.
 */
using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
	public sealed class DocumentWindow_AssetComboBox : ComboBox
	{
		/// <summary>
		/// Filled on first construction from serialisation metadata with every type implementing
		/// IProvideText, and shared by all instances as the match list for every explorer they
		/// open.
		/// </summary>
		private static Type[] types;

		private readonly DocumentWorkspace workspace;

		/// <summary>
		/// The open explorer, if any. ListVisible is derived from its state, so a closed, destroyed
		/// or disabled explorer counts as a hidden list.
		/// </summary>
		private SolbeTec.GUI.Gadgets.Explorer.AssetExplorer assetExplorer;

		public FlowGadget AddFlowGadget { get; }
		public override bool ListVisible { get { return assetExplorer != null && !assetExplorer.Closed && !assetExplorer.Destroyed && !assetExplorer.RequestDisabled; } }
		public DocumentWindow_AssetComboBox(DocumentWorkspace workspace)
		{
			this.workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));

			if (types == null)
				types = SolbeTec.Resources.SerialiseInfo.MetaData().Select(x => x.type).Where(x => x.Implements("IProvideText")).ToArray();

			this.StyleName = "texteditor2_combobox_panel";
			this.DropDownSelectorStyle = "texteditor2_dropdown_selector";
			this.Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage);
			this.Height = new GUIAlignmentInput(22, eGUIAlignmentMode.Pixel);
			this.MarginRight = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixel);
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
				// Clicking the add button creates an asset, while flow-input accept toggles the
				// explorer. Enter creates only when the explorer is closed and the box is not
				// deactivated.
				button.OnMouseDown.DoEveryTime(delegate (float mx, float my, eMouseButtons buttons)
				{
					ShowCreateAsset();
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
								this.ShowCreateAsset();
							}
						}
					}

					return false;
				});
			}
			workspace.OnResourceChanged.DoEveryTime(this.DocumentWindow_OnResourceChanged);
			this.AddGadget(this.AddFlowGadget, -1);

			// Called directly with a null old resource so the item is filled and the name watch
			// starts before any change event arrives.
			this.DocumentWindow_OnResourceChanged(workspace.Resource, null);
			if (workspace.WorkspaceTab.Tag == DocumentWorkspace.DebuggerTag)
			{
				this.AddFlowGadget.RequestDisabled = true;
				this.DropDownSelectorIcon.RequestDisabled = true;
			}
		}

		public override void Destroy()
		{
			// Undoes the subscription and the name watch that the resource-change handler last
			// started on the current resource.
			workspace.OnResourceChanged.Remove(this.DocumentWindow_OnResourceChanged);
			workspace.Resource?.StopWatchingForChange(this.Resource_OnNameChanged, "name");
			base.Destroy();
		}

		private void Resource_OnNameChanged(object sender, string property)
		{
			this.UpdateItems();
		}

		private void DocumentWindow_OnResourceChanged(SolbeTec.Resources.ResourceBase newResource, SolbeTec.Resources.ResourceBase oldResource)
		{
			// The old watch is dropped before the rebuild and the new one is added after it, so
			// renaming the previous resource no longer rebuilds this box.
			if (oldResource != null)
				oldResource.StopWatchingForChange(this.Resource_OnNameChanged, "name");

			this.UpdateItems();

			if (newResource != null)
				newResource.StartWatchingForChange(this.Resource_OnNameChanged, "name");
		}
		#region Dropdown

		protected override void ToggleListBoxVisibility()
		{
			if (workspace.WorkspaceTab.Tag == DocumentWorkspace.DebuggerTag)
				return;

			// When closed and active, the explorer opens at the bottom-left corner of the box's
			// content rect. Otherwise any open explorer is closed and forgotten, so a second
			// toggle closes it.
			if (!this.ListVisible && !this.Deactivated)
			{
				rect bounds = this.Layout.AbsoluteContentRect;
				var param = this.CreateAssetExplorer(this);
				this.assetExplorer = SolbeTec.Resources.ResourcesHelper.ShowResourceAssetExplorer(
					param,
					AssetExplorer_OnSelection
				);
				this.assetExplorer.SetPosition(new point(bounds.left, bounds.bottom));
				this.SelectionListBox.SearchString = string.Empty;
			}
			else
			{
				this.assetExplorer?.Close();
				this.assetExplorer = null;
			}
			this.DirtyLayout();
		}

		public void UpdateItems()
		{
			// The list always holds at most one item, the current resource. With no resource the
			// box is left empty.
			this.RemoveAllItems(true);
			if (workspace.Resource != null)
			{
				var item = this.AddResourceItem(workspace.Resource);
				this.SetDisplayGadget(item);
				this.DirtyLayout();
				this.RequireRender = true;
			}
		}

		IconLabel AddResourceItem(SolbeTec.Resources.ResourceBase resource)
		{
			// Icon lookup prefers the resource's IDE adapter icon path. Without an adapter it
			// falls back to the GMObject asset data, using fontIcon before iconPath, and stays
			// null if neither exists.
			string fontIcon = null;
			{
				var adapter = resource.adapter<SolbeTec.Resources.IDEResourceAdapter>();
				if (adapter != null)
					fontIcon = adapter.iconPath;
				else
				{
					var data = SolbeTec.Resources.IDEAssetData.GetData<SolbeTec.Resources.GMObject>();
					if (data != null)
						fontIcon = data.fontIcon ?? data.iconPath;
				}
			}

			IconLabel item = new IconLabel();

			item.Height = new GUIAlignmentInput(22, eGUIAlignmentMode.Pixel);
			item.Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage);

			item.Caption = resource.name;

			item.FontImagePath = fontIcon;

			item.Tag = resource;

			this.AddItem(item);

			return item;
		}

		/// <summary>
		/// Setting workspace.Resource raises OnResourceChanged, whose handler runs UpdateItems and
		/// replaces the item added here.
		/// </summary>
		void AssetExplorer_OnNewResource(SolbeTec.Resources.ResourceBase resource)
		{
			this.AddResourceItem(resource);
			this.workspace.Resource = resource;
		}

		void AssetExplorer_OnSelection(SolbeTec.Resources.ResourceBase resource)
		{
			// Null selections are ignored, so choosing in the explorer never clears the
			// workspace's resource.
			if (resource == null)
				return;

			this.workspace.Resource = resource;
		}

		public void ToggleDropdown()
		{
			this.ToggleListBoxVisibility();
		}

		public void ShowCreateAsset()
		{
			if (workspace.WorkspaceTab.Tag == DocumentWorkspace.DebuggerTag)
				return;

			// The focus anchor is the box itself while the add button sits directly inside it, and
			// the button otherwise.
			var param = this.CreateAssetExplorer(this.AddFlowGadget.parent == this ? this : (GUIBase)this.AddFlowGadget);
			SolbeTec.Resources.ResourcesHelper.InvokeCreateNewAsset(param, param.FocusParent, newRes =>
			{
				this.UpdateItems();
			});
		}

		public GUIBase CreateTreeView()
		{
			var grid = new Grid();
			// A 24 px search-bar row, with the tree taking the remaining height.
			grid.GridRowLayout = new[] { new GridLayout(24, eGridLayoutMode.Pixel), new GridLayout(1, eGridLayoutMode.RemainderProportion) };

			var treeViewXX = new SolbeTec.GUI.Gadgets.Explorer.AssetExpTree();
			treeViewXX.StyleName = "combobox_dropdown_listbox";
			treeViewXX.ContentColour = Colour.White;

			var searchBar = new SearchBar() { FilterStyle = true };
			grid.AddGadget(searchBar, 0, 0, 1, 1);
			grid.AddChildGadget(treeViewXX, 1, 0, 1, 1);

			searchBar.OnSearchTextUpdated.DoEveryTime(_text => treeViewXX.SearchFilterText = _text);

			// The explorer parameters are built once and reused by every rebuild of the tree.
			var p = this.CreateAssetExplorer(this);

			// Fill the list view.
			void RebuildItems()
			{
				treeViewXX.BuildNodes(p);
			}
			RebuildItems();

			void ResourceChanged(object res, string prop)
			{
				// Rebuilds are queued once on the window manager's next pre-process pass instead
				// of running inside the project event.
				WindowManager.OnPreProcess.DoOnce(_ =>
				{
					RebuildItems();
				});
			}
			void Project_OnResourceChanged(SolbeTec.Resources.ResourceBase res)
			{
				WindowManager.OnPreProcess.DoOnce(_ => RebuildItems());
			}
			void Project_OnResourceRemoved(SolbeTec.Resources.ResourceBase res)
			{
				WindowManager.OnPreProcess.DoOnce(_ => RebuildItems());
			}

			if (SolbeTec.Resources.ProjectInfo.Current != null)
			{
				SolbeTec.Resources.ProjectInfo.Current.StartWatchingForChange(ResourceChanged, "name");
				SolbeTec.Resources.ProjectInfo.Current.OnResourceAdded += Project_OnResourceChanged;
				SolbeTec.Resources.ProjectInfo.Current.OnResourceRemoved += Project_OnResourceRemoved;
			}

			// If there is no current project when the tree is destroyed, no handlers are removed.
			treeViewXX.OnDestroyed.DoEveryTime(delegate (GUIBase _myself)
			{
				if (SolbeTec.Resources.ProjectInfo.Current == null)
					return;

				SolbeTec.Resources.ProjectInfo.Current.StopWatchingForChange(ResourceChanged, "name");
				SolbeTec.Resources.ProjectInfo.Current.OnResourceRemoved -= Project_OnResourceRemoved;
				SolbeTec.Resources.ProjectInfo.Current.OnResourceAdded -= Project_OnResourceChanged;
			});

			treeViewXX.OnSelectionChanged.DoEveryTime(_selected =>
			{
				// Only the first selected node is used; nodes without a resource are ignored.
				var selectedResource = _selected.FirstOrDefault()?.Resource;
				if (selectedResource != null)
				{
					this.AssetExplorer_OnSelection(selectedResource);
				}
			});

			return grid;
		}

		private SolbeTec.Resources.ResourceListViewParams CreateAssetExplorer(GUIBase focusParent)
		{
			Type[] matchTypes = types;
			// Null when there is no current project.
			SolbeTec.Resources.ResourceBase[] extraResources = SolbeTec.Resources.ProjectInfo.Current?.GetResourcesByType<SolbeTec.Resources.GMRoomUI>()?.ToArray();
			return new SolbeTec.Resources.ResourceListViewParams(null, matchTypes, extraResources)
			{
				FocusParent = focusParent,
				AddNone = false,
				AddNew = false,
				AddNewResourceCallback = AssetExplorer_OnNewResource,
				FilterFunction = x =>
				{
					// Included files pass only if at least one of their document links has a file
					// extension known to a TextMate grammar; every other resource passes.
					if (x is SolbeTec.Resources.GMIncludedFile fi && fi is SolbeTec.Resources.IProvideText ipt)
					{
						return ipt.DocumentLinks.Any(y => SolbeTec.TextEditor2.TextMate.TextMateGrammarManager.GetAllViaFileExtension(y.Path).Any());
					}
					return true;
				}
			};
		}
		#endregion
	}
}
