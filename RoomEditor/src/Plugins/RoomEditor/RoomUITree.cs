/*
 * Shows a room's UI layers, containers and items as a data-bound tree, where each row is a
 * reusable NodeGadget that DataTree creates once and refreshes through Update. A row switches
 * between two layouts: GMRItem rows get an ignore checkbox and two stacked name labels, and other
 * rows get visibility, lock and colour controls. Checkbox and colour edits are written to the
 * row's object and then to every selected object of a matching type. The tree supplies the search
 * filter, the drag-and-drop acceptance rules and the drop handling. Drop handling either moves
 * existing resources inside one undoable action, first duplicating prefab UI layers into the user
 * project, or creates new instances, optionally wrapped in a new flex panel, for asset types
 * dragged in from outside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using static SolbeTec.IDE;
using SolbeTec.Resources;

using Gadgets = SolbeTec.GUI.Gadgets;
namespace SolbeTec.Plugins.RoomEditor
{
	/// <summary>
	/// Data-bound tree for the layer panel
	/// </summary>
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	internal class RoomUITree : DataTree<object>
	{
	#region --- Data ---

		/// <summary>
		/// Set only through the SearchBar property, which moves the text-changed handler from the
		/// old bar to the new one.
		/// </summary>
		private						SearchBar						mSearchBar;
		/// <summary>
		/// Starts empty, so filtering is off until a non-empty term arrives.
		/// </summary>
		private						string							mSearchTerm						= string.Empty;

		/// <summary>
		/// Asset types that are turned into new instances when dropped rather than moved. They are
		/// also accepted by any container that accepts GMRItem children. ReceiveDroppedItems checks
		/// only the first dropped resource against this list.
		/// </summary>
		public static Type[] AcceptedExternalTypes = new Type[]
		{
			typeof(GMObject),
			typeof(GMSprite),
			typeof(GMSequence),
			typeof(GMFont)
		};

		/// <summary>
		/// One tree row, reused for different nodes. DataTree builds it through CreateNodeGadget
		/// and rebinds it through UpdateNodeGadget.
		/// </summary>
		private class NodeGadget :
			Grid
		{
		#region --- Data ---

			private Gadgets.CheckBox			mExportCheck;
			public Gadgets.Image				mIcon;
			public Gadgets.Label				mLabel;
			public Gadgets.Label				mLabel2;
			public Gadgets.CheckBox				mVisCheck;
			public Gadgets.CheckBox				mLockCheck;
			public Gadgets.ColourSelectButton	mColourIndicator;
			private Gadgets.StackPanel			mLabelStack;
			private Gadgets.Image				mPrefabOverrideIcon;

			/// <summary>
			/// The object currently bound to the row. Every handler reads it when its event fires,
			/// so a handler acts on whatever the row shows at that moment, and does nothing once
			/// Destroy has cleared it.
			/// </summary>
			internal object						mItem;
			private	RoomUITree					mRoomUITreeOwner;
			/// <summary>
			/// Records which layout is built, so Update rebuilds only when a row moves between a
			/// GMRItem and any other node.
			/// </summary>
			private bool						mGadgetIsItemStyle;

			/// <summary>
			/// Exists only while an item row is being renamed. EndEditName destroys it.
			/// </summary>
			private Gadgets.Label				mTempEditLabel;

		#endregion

		#region --- Construction ---

			/// <summary>
			/// Creates the icon and label that both layouts share, then picks a layout from the
			/// first item's type. mItem stays null here and is set by Update.
			/// </summary>
			public NodeGadget(RoomUITree _owner, object _item)
			{
				mRoomUITreeOwner = _owner;
				Left = GUIMeasurement.ZeroNativePixels;

				mLabel = new Gadgets.Label
				{
					Left = GUIMeasurement.ZeroNativePixels
				};

				mIcon = new Gadgets.Image
				{
					Width = GUIMeasurement.DpiPixels(22),
					Left = GUIMeasurement.ZeroNativePixels,
					MarginRight = GUIMeasurement.NativePixels(4f),
					StyleName = "room_uitree_icon"
				};

				// Also records the style, so the first Update rebuilds only if the bound object's
				// kind differs.
				SetupGadget(_item is GMRItem);

				// Runs on every render so the viewspace row can draw its separator line.
				this.OnRender.DoEveryTime(NodeRender);
			}

			/// <summary>
			/// Detaches all row gadgets, then re-adds the ones the chosen layout needs. Child
			/// gadgets are created lazily and kept across switches, so switching back reuses them.
			/// The visibility and lock boxes are not re-added here; Update puts them back when
			/// their parent is null.
			/// </summary>
			private void SetupGadget(bool _itemStyle)
			{
				mGadgetIsItemStyle = _itemStyle;

				// Detaching first is needed because the icon and label sit in different columns in
				// each layout. RemoveStackedGadgets(false) empties the stack so the labels can be
				// stacked again without duplicates.
				mExportCheck?.RemoveFromParent();
				mIcon.RemoveFromParent();
				mVisCheck?.RemoveFromParent();
				mLockCheck?.RemoveFromParent();
				mLabelStack?.RemoveFromParent();
				mLabelStack?.RemoveStackedGadgets(false);
				mLabel.RemoveFromParent();
				mColourIndicator?.RemoveFromParent();

				if (_itemStyle)
				{
					// Item layout: ignore checkbox, icon, then the label stack taking the
					// remaining width.
					GridColumnLayout = new GridLayout[]
					{
						GridLayout.DpiPixels(22),					// mExportCheck
						GridLayout.DpiPixels(22),					// mIcon
						GridLayout.RemainderProportion(1f),			// Label text
					};

					// Stack for the label and label2
					if (mLabelStack == null)
					{
						mLabelStack = new Gadgets.StackPanel { StackFlags = eStackFlags.None };
					}

					if (mExportCheck == null)
					{
						MakeExportCheckbox();
					}

					// Building the label stack
					if (mLabel2 == null)
					{
						mLabel2 = new Gadgets.Label {Left = GUIMeasurement.ZeroNativePixels};
					}

					// Both item labels autosize so the two names sit side by side in the stack.
					mLabel.AutoSize = mLabel2.AutoSize = true;
					mLabel.AutoSize = mLabel2.AutoSize = true;
					mLabel.MarginRight = GUIMeasurement.DpiPixels(8f);
					mLabel2.MarginRight = GUIMeasurement.DpiPixels(8f);

					AddChildGadget(mExportCheck, 0, 0);
					AddChildGadget(mIcon, 0, 1);
					AddChildGadget(mLabelStack, 0, 2);
					mLabelStack.AddChildGadget(mLabel, 0);
					mLabelStack.AddChildGadget(mLabel2, 1);
				}
				else
				{
					// Container layout. The column indices used below are: icon 0, label 1,
					// visibility 3, lock 4, colour 5.
					GridColumnLayout = new GridLayout[]
					{
						new GridLayout(1f, eGridLayoutMode.Auto),										// mIcon
						new GridLayout(1f, eGridLayoutMode.RemainderProportion),		// mLabel
						new GridLayout(0f, eGridLayoutMode.Auto),	// Unused
						new GridLayout(1f, eGridLayoutMode.Auto),										// mVisCheck
						new GridLayout(1f, eGridLayoutMode.Auto),										// mLockCheck
						new GridLayout(8f, eGridLayoutMode.DpiPixel),			// mColourIndicator
					};

					// The label is fixed-size here; Update turns AutoSize back on for the
					// viewspace node.
					mLabel.AutoSize = false;
					mLabel.AutoEllipsis = false;
					mLabel.StyleName = "label_default_colour";
					AddChildGadget(mIcon, 0, 0);
					AddChildGadget(mLabel, 0, 1);

					if (mColourIndicator == null)
					{
						// Built once per row and kept, so its handlers are registered only once
						// however often the layout switches.
						mColourIndicator = new Gadgets.ColourSelectButton
						{
							Width = null,
							Height = null,
							AllowAlphaChannel = false
						};

						// Runs only when the row shows a GMRUIContainer. It writes the colour to
						// that container, then to every selected container except folders.
						mColourIndicator.OnValueChanged.DoEveryTime(_strVal =>
						{
							GMRUIContainer node = mItem as GMRUIContainer;
							if (node != null)
							{
								uint noteColour = mColourIndicator.SelectedColour.Value;
								node.nodeColour = noteColour;

								foreach (GMRUIContainer nodeItem in mRoomUITreeOwner.SelectedItems.OfType<GMRUIContainer>())
								{
									if (nodeItem is GMRUIFolder) continue;
									nodeItem.nodeColour = noteColour;
								}
							}
						});

						// Pressing the button on an unselected row selects that row first, so the
						// colour change that follows spreads to the intended selection.
						mColourIndicator.OnMouseDown.DoEveryTime(delegate
						{
							if (mItem is GMRUIContainer && !mRoomUITreeOwner.SelectedItems.Contains(mItem))
							{
								mRoomUITreeOwner.SelectAndScrollToNode(mItem);
								WindowManager.SetFocus(this);
							}
						});
					}

					AddChildGadget(mColourIndicator, 0, 5);
				}
			}

			/// <summary>
			/// Destroys the optional child gadgets and clears mItem, so any late handler finds no
			/// object and does nothing.
			/// </summary>
			public override void Destroy()
			{
				mExportCheck?.Destroy();
				mLabel2?.Destroy();
				mVisCheck?.Destroy();
				mLockCheck?.Destroy();
				mLabelStack?.Destroy();
				mColourIndicator?.Destroy();
				mPrefabOverrideIcon?.Destroy();

				mItem = null;

				base.Destroy();
			}

		#endregion

		#region --- Updating ---

			/// <summary>
			/// Places the lock box in column 4. A toggle writes locked to the row's object, then to
			/// every selected IUILayerLockVis.
			/// </summary>
			private void MakeLockCheckbox()
			{
				mLockCheck = new Gadgets.CheckBox { StyleName = "lock_checkbox_stack", CheckBoxStyle = "lock_checkbox" };
				mLockCheck.Width = GUIMeasurement.DpiPixels(16);
				mLockCheck.Height = GUIMeasurement.DpiPixels(16);
				AddChildGadget(mLockCheck, 0, 4);

				// Pressing the box on an unselected row selects that row first, so the toggle
				// spreads to the right set.
				mLockCheck.OnMouseDown.DoEveryTime(delegate
				{
					if (mItem is IUILayerLockVis && !mRoomUITreeOwner.SelectedItems.Contains(mItem))
					{
						mRoomUITreeOwner.SelectAndScrollToNode(mItem);
						WindowManager.SetFocus(this);
					}
				});

				mLockCheck.OnUpdated.DoEveryTime(_checked =>
				{
					IUILayerLockVis layerOrNode = mItem as IUILayerLockVis;
					if (layerOrNode != null)
					{
						layerOrNode.locked = _checked;

						foreach(IUILayerLockVis nodeItem in mRoomUITreeOwner.SelectedItems.OfType<IUILayerLockVis>()) nodeItem.locked = _checked;
					}
				});
			}

			/// <summary>
			/// Same pattern as the lock box, but in column 3 and writing visible.
			/// </summary>
			private void MakeVisibilityCheckbox()
			{
				mVisCheck = new Gadgets.CheckBox { StyleName = "visible_checkbox_stack", CheckBoxStyle = "visible_checkbox" };
				mVisCheck.Width = GUIMeasurement.DpiPixels(16);
				mVisCheck.Height = GUIMeasurement.DpiPixels(16);
				AddChildGadget(mVisCheck, 0, 3);

				mVisCheck.OnMouseDown.DoEveryTime(delegate
				{
					if (mItem is IUILayerLockVis && !mRoomUITreeOwner.SelectedItems.Contains(mItem))
					{
						mRoomUITreeOwner.SelectAndScrollToNode(mItem);
						WindowManager.SetFocus(this);
					}
				});

				mVisCheck.OnUpdated.DoEveryTime(_checked =>
				{
					IUILayerLockVis layerOrNode = mItem as IUILayerLockVis;
					if (layerOrNode != null)
					{
						layerOrNode.visible = _checked;

						foreach(IUILayerLockVis nodeItem in mRoomUITreeOwner.SelectedItems.OfType<IUILayerLockVis>()) nodeItem.visible = _checked;
					}
				});
			}

			/// <summary>
			/// Created but not placed here; SetupGadget adds it at column 0 of the item layout.
			/// Toggling writes ignore on the row's GMRItem, then on every selected GMRItem.
			/// </summary>
			private void MakeExportCheckbox()
			{
				mExportCheck = new Gadgets.CheckBox
				{
					StyleName = "ignore_checkbox_stack",
					ToolTipLocalisationCaption = "RoomEditor_IgnoreItem",
					CheckBoxStyle = "ignore_checkbox",
					Left = GUIMeasurement.ZeroNativePixels
				};

				mExportCheck.OnMouseDown.DoEveryTime(delegate
				{
					if (mItem is GMRItem gmrItem && !mRoomUITreeOwner.SelectedItems.Contains(gmrItem))
					{
						mRoomUITreeOwner.SelectAndScrollToNode(mItem);
						WindowManager.SetFocus(this);
					}
				});

				mExportCheck.OnUpdated.DoEveryTime(_checked =>
				{
					if (mItem is GMRItem item)
					{
						item.ignore = _checked;

						foreach (GMRItem nodeItem in mRoomUITreeOwner.SelectedItems.OfType<GMRItem>()) nodeItem.ignore = _checked;
					}
				});
			}

			/// <summary>
			/// Rebinds the row. Order matters: any rename of the previous object is aborted first,
			/// then the layout is switched if needed, and only then is mItem replaced. This is why
			/// a stale rename's completion check (mItem == res) fails.
			/// </summary>
			public void Update(object _node)
			{
				if (mItem != null && _node != mItem) AbortEditName();

				bool itemStyle = _node is GMRItem;
				if (itemStyle != mGadgetIsItemStyle) SetupGadget(itemStyle);

				mItem = _node;

				// Basic node data
				ResourceBase resource = _node as ResourceBase;
				if (resource != null)
				{
					// Clearing RequestDisabled undoes the disabled icon left by an earlier
					// viewspace binding.
					string icon = ResourcesHelper.GetResourceIcon(resource);
					mIcon.FontImagePath = icon;
					mIcon.RequestDisabled = false;

					if (resource is GMRItem item)
					{
						// A reference counts as a main-project resource when it is null or belongs
						// to the current project. Otherwise its label uses the prefab colour
						// style.
						ResourceBase referencedResource = item.GetReferencedResource();
						bool mainProjectResource = referencedResource == null || referencedResource.project == ProjectInfo.Current;
						bool prefabOverride = !mainProjectResource && false;

						// Swaps which label shows the asset. For example, an instance "inst_A"
						// referencing "obj_B" reads "obj_B inst_A" when ShowAssetNamesFirst is
						// true, and "inst_A obj_B" when it is false.
						if (RoomEditorModule.ShowAssetNamesFirst)
						{
							mLabel.Caption = referencedResource?.name;
							mLabel2.Caption = resource.name;
							mLabel.StyleName = mainProjectResource ? "label_default_colour" : "prefab_label_colour";
							mLabel2.StyleName = "label_default_colour";
						}
						else
						{
							mLabel.Caption = resource.name;
							mLabel2.Caption = referencedResource?.name;
							mLabel.StyleName = "label_default_colour";
							mLabel2.StyleName = mainProjectResource ? "label_default_colour" : "prefab_label_colour";
						}

						mExportCheck.SetChecked(item.ignore);

						if (prefabOverride)
						{
							if (mPrefabOverrideIcon == null)
							{
								mPrefabOverrideIcon = new Gadgets.Image {StyleName = "ghost_customised_icon"};
							}

							mPrefabOverrideIcon.RemoveFromParent();
							mLabelStack.AddChildGadget(mPrefabOverrideIcon, 1); // Put this directly after label, separate from label2, so there is less padding between the prefab name and this icon when new name is after it.

							if (RoomEditorModule.ShowAssetNamesFirst)
							{
								mPrefabOverrideIcon.MarginLeft = GUIMeasurement.DpiPixels(-5f);
								mPrefabOverrideIcon.MarginRight = GUIMeasurement.DpiPixels(8f);
							}
							else
							{
								mPrefabOverrideIcon.MarginLeft = null;
								mPrefabOverrideIcon.MarginRight = GUIMeasurement.DpiPixels(3f);
							}
						}
						else
						{
							mPrefabOverrideIcon?.RemoveFromParent();	// Icon no longer applies to selected node
						}
					}
					else mLabel.Caption = resource.name;
				}
				else if (_node is ViewspaceNode)
				{
					// The viewspace node has no resource name, so it shows a localised caption and
					// a disabled icon.
					mLabel.LocalisationCaption = "RoomUI_Viewspace";
					mIcon.RequestDisabled = true;
				}

				// Handle view node autosize
				bool viewNode = _node is ViewspaceNode || mGadgetIsItemStyle;
				// AutoSize is on for the viewspace and item rows and off otherwise. The viewspace
				// label must fit its text, because NodeRender starts the separator at the label's
				// right edge.
				if (mLabel.AutoSize != viewNode) mLabel.AutoSize = viewNode;

				// Handle lock/vis/colour checkboxes
				IUILayerLockVis lvCheck = _node as IUILayerLockVis;
				// Only lockable nodes get the two boxes. They are re-added when detached by a
				// layout switch or by an earlier binding to a node without them.
				if (lvCheck != null)
				{
					if (mVisCheck == null) MakeVisibilityCheckbox();
					if (mVisCheck.parent == null) AddChildGadget(mVisCheck, 0, 3);

					if (mLockCheck == null) MakeLockCheckbox();
					if (mLockCheck.parent == null) AddChildGadget(mLockCheck, 0, 4);

					// The out flag reports whether the box should be shown deactivated, separately
					// from its checked state.
					bool visible = lvCheck.GetVisibleState(out bool vVIsDeactivated);
					mVisCheck.SetChecked(visible);
					mVisCheck.Deactivated = vVIsDeactivated;

					bool locked = lvCheck.GetLockedState(out bool vLIsDeactivated);
					mLockCheck.SetChecked(locked);
					mLockCheck.Deactivated = vLIsDeactivated;
				}
				else
				{
					mVisCheck?.RemoveFromParent();
					mLockCheck?.RemoveFromParent();
				}

				// The colour button is enabled only when indicators are on and the node is a
				// non-folder container. A stored colour of 0 counts as unset and is replaced in
				// the data by the next random colour. The early return skips the disabling below.
				if (mRoomUITreeOwner.ShowColourIndicators)
				{
					GMRUIContainer container = _node as GMRUIContainer;
					if (container != null && !(_node is GMRUIFolder))
					{
						if (mColourIndicator != null)
						{
							mColourIndicator.RequestDisabled = false;
							if (container.nodeColour == 0)
							{
								container.nodeColour = RoomUIMan.NodeColourRandomizer.NextColour().Value;
							}
							mColourIndicator.SelectedColour = new Colour(container.nodeColour);
						}

						return; // Don't allow folders to access this.
					}
				}

				// Every other case disables the button, including when it is detached in the item
				// layout.
				if (mColourIndicator != null)
				{
					mColourIndicator.RequestDisabled = true;
				}
			}

		#endregion

		#region --- Text editing ---

			/// <summary>
			/// Renames rows bound to a ResourceBase. Item rows overlay a temporary label and
			/// disable the label stack; other rows edit mLabel in place. On completion the name is
			/// written only if the text changed and the row still shows the same object.
			/// EndEditName runs either way.
			/// </summary>
			public void EditNameInPlace()
			{
				ResourceBase res = mItem as ResourceBase;
				if (res == null) return;

				Gadgets.Label editLabel = null;
				if (mGadgetIsItemStyle)
				{
					mTempEditLabel = new Gadgets.Label { AutoSize = false, Caption = res.name };
					editLabel = mTempEditLabel;

					mLabelStack.RequestDisabled = true;

					// Picks the grid position for the temporary label from the resource type.
					int row = res is GMRItem ? 2 : 1;
					AddChildGadget(editLabel, 0, row);
				}
				else editLabel = mLabel;

				if (editLabel != null)
				{
					editLabel.AllowEditInPlace = true;
					editLabel.EditLabelInPlace();

					// DoOnce keeps completion handlers from piling up across repeated renames.
					editLabel.OnEditComplete.DoOnce((_newCaption, _oldCaption) =>
					{
						if (_oldCaption != _newCaption && mItem == res)
						{
							res.name = _newCaption;
							editLabel.Caption = res.name;   // Force a caption refresh because for items we only update it when a new resource is selected, and to make sure we've got any unique name checks made in the data model, e.g. instance names.
						}

						EndEditName();
					});
				}
			}

			/// <summary>
			/// Acts only while mLabel or mLabel2 is in edit mode. It aborts both and then removes
			/// the temporary label.
			/// </summary>
			private void AbortEditName()
			{
				if (mLabel.Editing || (mLabel2?.Editing).GetValueOrDefault())
				{
					mLabel.AbortEditLabel();
					mLabel2?.AbortEditLabel();

					EndEditName();
				}
			}

			/// <summary>
			/// Also works with no rename active, since each step tolerates a missing label or
			/// stack.
			/// </summary>
			private void EndEditName()
			{
				mTempEditLabel?.Destroy();
				mTempEditLabel = null;

				if (mLabelStack != null)
				{
					mLabelStack.RequestDisabled = false;
				}
			}

			/// Draws a separator line for the viewspace node.
			private void NodeRender(TimeSpan _deltatime, rect _contentArea)
			{
				// The line runs from 4 DPI pixels past the label's right edge to the row width
				// minus that padding, 1 pixel below the vertical middle. For example, with a
				// conversion of 1, row left 0, width 200, top 0, height 20 and label right 60, it
				// runs from x 64 to 196 at y 11.
				if (mItem is ViewspaceNode)
				{
					rect rct = RelativeContentRect;
					float padding = 4 * DPIPixelToScreenConversion;
					float l = rct.left + mLabel.RelativeContentRect.right + padding;
					float midY = rct.top + rct.h * 0.5f + 1;	/// 1 pixel offset to consolidate this with box edges.
					float r = rct.w - padding;

					Scene.DrawLine(l, midY, r, midY, 1f, Colour.Gray);
				}
			}

		#endregion
		}


	#endregion

	#region --- Properties ---

		/// <summary>
		/// Moves the search handler to the new bar and adopts that bar's current text as the term.
		/// With no bar the term becomes null, which differs from the empty start value and turns
		/// filtering off.
		/// </summary>
		public SearchBar SearchBar
		{
			get => mSearchBar;
			set
			{
				if (value != mSearchBar)
				{
					if (mSearchBar != null)
					{
						mSearchBar.OnSearchTextUpdated.Remove(OnSearchTextChanged);
					}

					mSearchBar = value;

					if (mSearchBar != null)
					{
						mSearchBar.OnSearchTextUpdated.DoEveryTime(OnSearchTextChanged);
					}

					SearchTerm = mSearchBar?.SearchBox?.Text;
				}
			}
		}

		/// <summary>
		/// UpdateFilter runs only on a real change, and filtering is active only for a non-empty
		/// term.
		/// </summary>
		private string SearchTerm
		{
			get => mSearchTerm;
			set
			{
				if (value != mSearchTerm)
				{
					mSearchTerm = value;
					UpdateFilter(!string.IsNullOrEmpty(mSearchTerm));
				}
			}
		}

		/// <summary>
		/// Read by every row in Update. The initial value comes from the room editor settings.
		/// </summary>
		public bool ShowColourIndicators { get; set; }

	#endregion

	#region --- Construction ---

		/// <summary>
		/// Wires DataTree's callbacks: per-node row creation and rebinding, children lookup, drop
		/// acceptance and drop handling, and filtering.
		/// </summary>
		public RoomUITree()
		{
			Left = GUIMeasurement.NativePixels(0);
			Right = GUIMeasurement.NativePixels(1);

			AllowReorder = true;
			MultiSelect = true;

			CreateNodeGadget = _node => new NodeGadget(this, _node);
			UpdateNodeGadget = (_g, _node) => ((NodeGadget)_g).Update(_node);
			GetNodeChildren = GetChildrenForNode;
			NodeAcceptsChildren = Tree_NodeAcceptsChildren;
			NodeAcceptsSiblings = Tree_NodeAcceptsSiblings;
			NodeReceiveDraggedItems = ReceiveDroppedItems;

			StyleName = "room_ui_tree_style";

			FilterFunction = UITreeFilterFunc;
			ScrollPanelFlags |= eScrollPanelFlags.None;

			// A mouse-up inspects all selected resources together, while keyboard selection
			// inspects only the newly selected resource.
			OnNodeMouseUp.DoEveryTime((item, buttons) =>
			{
				var resources = SelectedItems.Where(_obj => _obj is ResourceBase);
				if (resources.Any())
				{
					InspectorManager.InspectMultiple(resources);
				}
			});

			OnSelectedByKey.DoEveryTime(item =>
			{
				if (item is ResourceBase obj)
				{
					InspectorManager.InspectSingle(obj);
				}
			});

			ShowColourIndicators = RoomEditorModule.RoomEditorSettings.UIShowNodeOutlines;
			// Subscribes to a module-wide event, so Destroy must remove this handler.
			RoomEditorModule.OnShowAssetNamesFirstChanged.DoEveryTime(ShowAssetNamesFirstChange);
		}

		protected override void OnPreProcess(TimeSpan _delta)
		{
			base.OnPreProcess(_delta);
		}

		/// <summary>
		/// Rebuilding the rows reruns Update, which swaps the label order.
		/// </summary>
		private void ShowAssetNamesFirstChange(bool _showAssetNamesFirst)
		{
			// Redraw any visible instance labels.
			RefreshGadgets();
		}

		public override void Destroy()
		{
			RoomEditorModule.OnShowAssetNamesFirstChanged.Remove(ShowAssetNamesFirstChange);
			base.Destroy();
		}

	#endregion

	#region --- UI Methods ---

		void OnSearchTextChanged(string _searchTerm)
		{
			SearchTerm = _searchTerm;
		}

		/// <summary>
		/// A resource matches when its name contains the term, ignoring case, or when it is a
		/// GMRItem whose referenced resource's name does. For example, "btn" matches "Btn_Play".
		/// Non-resource nodes such as the viewspace never match. The flags argument is left
		/// untouched.
		/// </summary>
		private bool UITreeFilterFunc(object userNotesObject, object _item, ref uint _parentFlags)
		{
			bool isMatching = false;

			var resourceObj = _item as ResourceBase;
			if (resourceObj != null)
			{
				isMatching = resourceObj.name.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase);
				if (!isMatching)
				{
					// Check references.
					if (_item is GMRItem item)
					{
						ResourceBase refRes = item.GetReferencedResource();
						if (refRes != null)
						{
							isMatching = refRes.name.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase);
						}
					}
				}
			}

			return isMatching;
		}

		/// <summary>
		/// Expands each ancestor, stopping at GMRoomUI or at a null parent. A null argument does
		/// nothing.
		/// </summary>
		public void ExpandNodeParents(ResourceBase _nodeItem)
		{
			if (_nodeItem == null)
			{
				return;
			}

			ResourceBase parentItem = _nodeItem.parent;
			while (parentItem != null && !(parentItem is GMRoomUI)) // GMRoomUI is the root of the tree. No point expanding it.
			{
				ExpandNode(parentItem);

				parentItem = parentItem.parent;
			}
		}

		public void RenameNode(ResourceBase _nodeItem)
		{
			// Renames only when the item's content gadget is a NodeGadget.
			if (GetContentGadgetForItem(_nodeItem) is NodeGadget nodeGadget)
			{
				nodeGadget.EditNameInPlace();
			}
		}

	#endregion

	#region --- Tree Logic ---

		/// <summary>
		/// Viewspace and container nodes yield their children. Every other node yields null and is
		/// shown as a leaf.
		/// </summary>
		private IEnumerable<object> GetChildrenForNode(object _node)
		{
			var viewspace = _node as ViewspaceNode;
			if (viewspace != null) return viewspace.children;

			return (_node as GMRUIContainer)?.children;
		}

		/// <summary>
		/// Walks from the target up through its parents and rejects the drop if the target or any
		/// ancestor is itself being dragged, which blocks drops into an item's own subtree. A
		/// non-resource target is always allowed.
		/// </summary>
		private bool AllowDragTo(object _target, IEnumerable<object> _draggedItems)
		{
			// Check tree hierarchy to see if the drop is into its own children/self.
			ResourceBase t = _target as ResourceBase;
			while (t != null)
			{
				if (_draggedItems.Contains(t)) return false;
				t = t.parent;
			}

			return true;
		}

		/// <summary>
		/// Every dragged item's type must be acceptable; an empty drag list is accepted.
		/// </summary>
		private bool Tree_NodeAcceptsChildren(object _target, IEnumerable<object> _draggedItems)
		{
			if (!AllowDragTo(_target, _draggedItems)) return false;
			foreach (object draggedItem in _draggedItems)
			{
				if (!NodeAcceptsChildType(_target, draggedItem.GetType()))
				{
					return false;
				}
			}

			return true;
		}

		private bool Tree_NodeAcceptsSiblings(object _target, IEnumerable<object> _draggedItems)
		{
			if (!AllowDragTo(_target, _draggedItems)) return false;
			foreach (object draggedItem in _draggedItems)
			{
				if (!WillNodeAcceptSibling(_target, draggedItem)) return false;
			}

			return true;
		}

		/// <summary>
		/// A null or viewspace target stands for the top level, so layer rules apply. A container
		/// accepts a type it allows directly, or an external asset type when it allows GMRItem
		/// children.
		/// </summary>
		public bool NodeAcceptsChildType(object _node, Type _childType)
		{
			if (_node == null || _node is ViewspaceNode)
			{
				return GMRoomUI.CanAddLayerType(_childType);
			}

			var vResContainer = _node as GMRUIContainer;
			if (vResContainer != null && vResContainer.AcceptsChildType(_childType)) return true;

			/// External project types treated as GMRItems, even if groups don't normally take them.
			if (vResContainer != null && vResContainer.AcceptsChildType(typeof(GMRItem)) &&
				AcceptedExternalTypes.Contains(_childType))
				return true;

			return false;
		}

		/// <summary>
		/// Same rules as NodeAcceptsChildType, applied to the target's parent container, since a
		/// sibling goes there.
		/// </summary>
		private bool WillNodeAcceptSibling(object _node, object _sibling)
		{
			if (_node == null || _node is ViewspaceNode)
			{
				return GMRoomUI.CanAddLayerType(_sibling.GetType());
			}

			var vResContainer = (_node as ResourceBase)?.parent as GMRUIContainer;
			if (vResContainer != null && vResContainer.AcceptsChildType(_sibling.GetType())) return true;

			if (vResContainer != null && vResContainer.AcceptsChildType(typeof(GMRItem)) &&
				AcceptedExternalTypes.Contains(_sibling.GetType()))
				return true;

			return false;
		}

		/// Only necessary for Prefab layers being dragged INTO user layers (not a problem when editing the prefab project.)
		private void DuplicatePrefabLayers(List<ResourceBase> _items)
		{
			/// Need to replace Prefab UILayers with a modifiable copy.
			var prefabLayers = _items.OfType<GMRUILayer>().Where(_res => _res.project.IsPrefabProject()).ToArray();

			// Tracks whether the file watcher has been told to ignore the user room UI while
			// creation code is copied.
			bool isUserProjectOpen = false;
			GMRoomUI userRoomUI = RoomUIMan.ProjectRoomUI;

			// Starts null and is passed by ref for every instance of every layer.
			HashSet<string> existingInstanceNames = null;
			foreach (GMRUILayer prefabLayer in prefabLayers)
			{
				// The prefab layer leaves the list here and is replaced only if duplication
				// succeeds, so a failed duplicate drops that layer from the move.
				_items.Remove(prefabLayer);

				GMRUILayer newLayer = null;
				try
				{
					// A failure is logged and leaves newLayer null.
					newLayer = prefabLayer.Duplicate(true) as GMRUILayer;
				}
				catch (Exception e)
				{
					Log.WriteLine(eLog.Critical, $"Duplicate failed for Prefab UILayer '{prefabLayer.name}' from {prefabLayer.project.pathToYYP} :\n{e.ToString()}");
				}

				if (newLayer != null)
				{
					newLayer.name = RoomEditor_UIPanel.MakeUniqueUILayerName(newLayer, prefabLayer.name);	/// Check project name duplication

					// Replace item names with unique ones, and copy any instance creation code into the user project.
					foreach (GMRItem layerItem in newLayer.GetResources(ContainerSorting.None, true).OfType<GMRItem>())
					{
						// Instances keep their name if it is unique in the room UI, otherwise they
						// get a generated one. Other items always get a unique asset name.
						if (layerItem is GMRInstance instance)
						{
							string name = instance.name;
							if (!RoomEditor_UIPanel.ValidateInstanceNameIsUniqueForRoomUI(name, ref existingInstanceNames))
							{
								// Assign a more unique instance name
								name = GMRoomHelper.CreateUniqueInstanceName(instance);
							}

							if (instance.hasCreationCode)
							{
								// Copy the prefab instance creation code into the user project
								if (!isUserProjectOpen)
								{
									// The ignore is set once, before the first creation-code copy.
									ProjectInfo.Current.Watcher.IgnoreResource(userRoomUI);
									isUserProjectOpen = true;
								}

								// The source is under the prefab project's folder. The destination
								// is under the user project folder and uses the code path for the
								// final name, so the copied file follows any rename.
								string sourcePath = FileIO.PathCombine(
									FileIO.FolderName(prefabLayer.project.pathToYYP),
									FileIO.FolderName(prefabLayer.GetHostedFilePath()),
									instance.GetCodePath());
								string destPath = FileIO.PathCombine(
									"${project_dir}",
									FileIO.FolderName(userRoomUI.GetHostedFilePath()),
									instance.GetCodePath(name));

								if (!FileIO.CopyFile(sourcePath, destPath))
								{
									Log.WriteLine(eLog.Critical, "Failed to copy Prefab UILayer instance creation code: " + sourcePath + " => " + destPath);
								}
							}

							// Assigned after the copy, which used the new name explicitly.
							instance.name = name;
						}
						else
						{
							layerItem.name = GMRoomHelper.CreateUniqueAssetName(layerItem);
						}
					}

					newLayer.PostDeserialise(ProjectInfo.UserProject);	// Since the layer's in a new "User" project.

					// Appended to the end, so duplicated layers are moved after the other dragged
					// items.
					_items.Add(newLayer);
				}

				if (isUserProjectOpen)
				{
					ProjectInfo.Current.Watcher.UnignoreResource(userRoomUI);
				}
			}
		}

		/// <summary>
		/// Ignores drops with no resources. External asset types go to CreateAndAddDraggedItems.
		/// Otherwise a null target means the room UI, frozen layers block the drop, prefab layers
		/// are duplicated, and all moves run inside one undoable action.
		/// </summary>
		public void ReceiveDroppedItems(object _targetNode, List<object> _items, eDropLocation _dropLocation)
		{
			var resItems = _items.OfType<ResourceBase>();
			if (!resItems.Any())
			{
				return;
			}

			ResourceBase targetRes = _targetNode as ResourceBase;

			/// External types bring with them a creation/duplication process
			if (AcceptedExternalTypes.Contains(resItems.First().GetType()))
			{
				// Only the first resource's type is tested; the whole drop goes down this path.
				CreateAndAddDraggedItems(targetRes, resItems, null, _dropLocation);
				return;
			}
			/// For now when moving a prefab UILayer to the user project, we need to make a duplicate of the prefab UILayer in the user project, so we can add and edit instance creation code properly
			List<ResourceBase> resourcesToMove = RoomEditor_UIPanel.StripChildResources(resItems);
			GMRoomUI roomUI = RoomUIMan.ProjectRoomUI;
			if (roomUI == null)
			{
				return;
			}

			if (targetRes == null)
			{
				targetRes = roomUI;
			}

			// Validation - prevent any movement if the move will affect a frozen layer
			GMRUILayer targetLayer = YogaNodeManager.GetOwnerUILayer(_dropLocation == eDropLocation.Into ? targetRes : targetRes.parent);
			if (targetLayer != null && targetLayer.IsLocked)
			{
				ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error",
													"Validation_SelectedItemsFrozen",
													_allowCopyToClipboard: true,
													_pref: "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm"
													);
				return;
			}

			DuplicatePrefabLayers(resourcesToMove);

			// Covers the target, its parent, the room UI, each moved resource and its old parent;
			// the HashSet drops repeats.
			var undoItems = new HashSet<object> { targetRes, targetRes.parent, roomUI };
			foreach (var res in resourcesToMove)
			{
				undoItems.Add(res);
				undoItems.Add(res.parent);
			}

			UndoManager.SetContext(RoomUIMan.UndoContextObject);
			UndoManager.DoUndoableAction("RoomUIPanel:Reorder", undoItems.ToList(), () =>
			{
				try
				{
					// Suspends instance-list updates for the whole move; finally restores them
					// even after an exception.
					roomUI.SuspendInstanceListUpdates = true;

					// Move dragged items
					foreach (ResourceBase resItem in resourcesToMove)
					{
						bool hasReset = false;
						ResourceBase originalParent = null;
						originalParent = resItem.parent;

						// Each item is first removed from its current parent; if removal fails the
						// item is skipped.
						if ((resItem.parent as IResourceContainer).RemoveResource(resItem))		// Needs to be removeresource in case gmr is being moved into UI layer.
						{
							bool addedResource = false;

							// A viewspace target adds to the room UI's viewspace, and any other
							// target must be a container. On success the target is expanded, the
							// item selected, and a change of parent is noted.
							if (_dropLocation == eDropLocation.Into)
							{
								if (_targetNode is ViewspaceNode)
								{
									addedResource = roomUI.AddResourceToViewspace(resItem);
								}
								else
								{
									addedResource = (targetRes as IResourceContainer).AddResource(resItem);
								}

								if (addedResource)
								{
									ExpandNode(_targetNode);
									SelectAndScrollToNode(resItem);
									if (originalParent != null && resItem.parent != originalParent) hasReset = true; // Move node to new parent.
								}
							}
							else	//strictly "on" vs "Above/Below
							{
								// tl is the list to insert into, flc names the changed field for
								// Throw_Change, and insertIndex stays -1 until a slot is found.
								ResourceList<ResourceBase> tl = null;
								string flc = null;
								int insertIndex = -1;

								GMRUIContainer newParent = targetRes.parent as GMRUIContainer;

								// Above the viewspace node means the end of roomUI.children. Below
								// means the start of viewspaceChildren.
								if (_targetNode is ViewspaceNode)
								{
									newParent = roomUI;
									if (_dropLocation == eDropLocation.Above)
									{
										tl = roomUI.children;
										flc = "children";
										insertIndex = roomUI.children.Count;
									}
									else
									{
										tl = roomUI.viewspaceChildren;
										flc = "viewspaceChildren";
										insertIndex = 0;
									}
								}
								else if (newParent != null)
								{
									tl = newParent.children;
									flc = "children";
									// A room UI child not in children is looked up in
									// viewspaceChildren. For example, a target at index 3 gives 3
									// for Above and 4 for Below.
									int index = tl.IndexOf(targetRes);
									if (index == -1 && newParent == roomUI)
									{
										// special case check for viewspace, might be nice to encapsulate this functionality in GMRoomUI
										tl = roomUI.viewspaceChildren;
										flc = "viewspaceChildren";
										index = tl.IndexOf(targetRes);
									}
									if (index != -1)
									{
										insertIndex = (_dropLocation == eDropLocation.Above ? index : index + 1);
									}
								}

								// Inserts only when a list and an in-range index were found.
								if (tl != null && insertIndex >= 0 && insertIndex <= tl.Count)
								{
									tl.Insert(insertIndex, resItem);
									resItem.parent = newParent; // IMPORTANT because CheckIfLayerCanBeAdded() check in GMRoomUI uses parent references

									// Raises a change for the edited list field so listeners
									// refresh.
									newParent.Throw_Change(flc);
									addedResource = true;

									if (originalParent != resItem.parent)
									{
										hasReset = true;
									}
								}
							}

							// Reset instance position if going into a different parent.
							if (hasReset)
							{
								// A GMRItem that changed parent has its position reset to 0,0.
								if (resItem is GMRItem movedItem)
								{
									movedItem.x = 0;
									movedItem.y = 0;
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					// Logs the message; items after the failing one are not moved.
					Log.WriteLine(eLog.Critical, "RoomUITree:ReceiveDroppedItems Exception: {0}", e.Message);
				}
				finally
				{
					roomUI.SuspendInstanceListUpdates = false;
				}
			}, RoomUIMan.UndoContextObject);
		}

		/// <summary>
		/// Creates an instance for each dropped asset in the target container, optionally wrapping
		/// each in a new flex panel, all within one undoable action. It does nothing for a null
		/// target or an empty list.
		/// </summary>
		internal void CreateAndAddDraggedItems(ResourceBase _target, IEnumerable<ResourceBase> resItems, point _offsetPos = null,
			eDropLocation _dropLocation = eDropLocation.Into, int _insertIx = -1, point _textFrame = null)
		{
			if (_target == null || !resItems.Any())
			{
				return;
			}

			/// Determines drop location & index (and GMRUIContainer that owns item being hovered over)
			GMRUIContainer container;
			// A negative insert index becomes 0. For Above or Below, the container is the target's
			// parent and the index follows the target's position; for example, a target at 2
			// dropped Below gives 3. For Into, the target is the container.
			int index = _insertIx < 0 ? 0 : _insertIx;
			if (_dropLocation == eDropLocation.Above || _dropLocation == eDropLocation.Below)
			{
				// Determine correct insert index
				container = _target.parent as GMRUIContainer;
				int hoverNodeIndex = container.children.IndexOf(_target);
				if (hoverNodeIndex != -1)
				{
					index = _dropLocation == eDropLocation.Above ? hoverNodeIndex : hoverNodeIndex + 1;
				}
			}
			else /// on
			{
				container = _target as GMRUIContainer;
			}

			// Validation - prevent any movement if the move will affect a frozen layer
			GMRUILayer targetLayer = YogaNodeManager.GetOwnerUILayer(container);
			if (targetLayer != null && targetLayer.IsLocked)
			{
				ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error",
													"Validation_SelectedItemsFrozen",
													_allowCopyToClipboard: true,
													_pref: "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm"
													);
				return;
			}

			List<UIConAdd_UndoAction.ItemData> dataToAdd = new List<UIConAdd_UndoAction.ItemData>();
			// Settings are read once, so every item in this drop uses the same values.
			bool autosize = RoomEditorModule.RoomEditorSettings.UIAutoSizeFlexPanel;
			bool stretch = RoomEditorModule.RoomEditorSettings.UIAutoStretch;
			bool createFlex = RoomUIMan.DragCreateFlexPanel;
			GMRUIContainer flexPanelGroup = container;

			UndoManager.SetContext(RoomUIMan.UndoContextObject);
			UIConAdd_UndoAction undoAction = new UIConAdd_UndoAction();
			// Bracketed by EndUndoableAction below, so the whole drop undoes as one step.
			Guid undoActionID = UndoManager.StartUndoableAction("Add ui items", undoAction, RoomUIMan.UndoContextObject);

			GMRFlexPanel flexPanel = null;
			GMRItem flexPanelInstance = null;
			ResourceBase lastListItemSelect = null;

			foreach (ResourceBase res in resItems)
			{
				// The drop offset is used only when no flex panel is created; otherwise the
				// instance starts at 0,0.
				float relX = 0;
				float relY = 0;

				/// If a flex panel's being created, we'll position the newly created instance at 0,0 of the panel
				if (!createFlex && _offsetPos != null)
				{
					relX = _offsetPos.x;
					relY = _offsetPos.y;
				}

				// Assets for which no instance is created are skipped.
				flexPanelInstance = RoomHelper.CreateInstanceForAsset(res, container, relX, relY);
				if (flexPanelInstance != null)
				{
					// We WANT to make sure we're dealing with proper flexProperties for these items.
					//  Also at this stage we can set the anchoring of the item to the user preference.
					flexPanelInstance.CreateItemFlexProperties();
					// Fresh flex properties take the default anchor from the settings.
					flexPanelInstance.flexProperties.anchor = RoomEditorModule.RoomEditorSettings.UIDefaultAnchor;

					GMRTextItem textInstance = flexPanelInstance as GMRTextItem;
					// A text frame makes the text wrap within that frame size.
					if (_textFrame != null && textInstance != null)
					{
						textInstance.wrap = true;
						textInstance.frameW = _textFrame.x;
						textInstance.frameH = _textFrame.y;
					}

					// Builds a new panel per asset. The instance is first placed at the centre of
					// its computed bounds, then shifted by the anchor point within the panel rect.
					// For example, a 100x40 item at location 0,0 starts at 50,20 before that
					// shift.
					if (createFlex)
					{
						// CREATE A NEW GMRFLEXPANEL
						flexPanel = new GMRFlexPanel();

						// Calculate instance size and location to center it in the flexpanel
						point instanceLoc = new point();
						point instanceSize = RoomItemHelper.CalculateItemSize(flexPanelInstance, instanceLoc);

						// A text frame, when given, sizes the panel instead of the item.
						point sizeToUse = (_textFrame == null) ? instanceSize : _textFrame;

						flexPanelInstance.x = (instanceSize.x * 0.5f) + instanceLoc.x;
						flexPanelInstance.y = (instanceSize.y * 0.5f) + instanceLoc.y;

						point alignedPosition = RoomItemHelper.GetAnchorPos(RoomEditorModule.RoomEditorSettings.UIDefaultAnchor, new rect(0, 0, sizeToUse.x, sizeToUse.y));

						// Actually move the instance to its new position.
						flexPanelInstance.x -= alignedPosition.x;
						flexPanelInstance.y -= alignedPosition.y;
						
						// Autosize gives Auto units; otherwise the size is fixed in points.
						if (autosize)
						{
							flexPanel.width = new FlexValue(sizeToUse.x, eYGUnit.Auto);
							flexPanel.height = new FlexValue(sizeToUse.y, eYGUnit.Auto);
						}
						else
						{
							flexPanel.width = new FlexValue(sizeToUse.x, eYGUnit.Point);
							flexPanel.height = new FlexValue(sizeToUse.y, eYGUnit.Point);
						}

						/// Certains texture types need to be allowed to fill the container
						if (stretch)
						{
							flexPanelInstance.flexProperties.stretchWidth = true;
							flexPanelInstance.flexProperties.stretchHeight = true;
							flexPanelInstance.flexProperties.keepAspect = true;
						}

						flexPanel.nodeColour = RoomUIMan.NodeColourRandomizer.NextColour().Value;
						flexPanel.AddResource(flexPanelInstance);
						// Named after being filled, then inserted at the drop index.
						flexPanel.name = RoomEditor_UIPanel.MakeUniqueUILayerName(flexPanel, "FlexPanel"); // Make sure the name is unique.
						container.InsertResource(flexPanel, index);

						// Select the text if it's text, else select the created flexpanel (which it's in)
						lastListItemSelect = (textInstance != null) ? (ResourceBase)textInstance : (ResourceBase)flexPanel;

						// The undo data records the panel, not the instance inside it.
						dataToAdd.Add(new UIConAdd_UndoAction.ItemData(flexPanel, index, false));
					}
					else
					{
						// otherwise, just drop it in
						container.InsertResource((ResourceBase)flexPanelInstance, index);
						lastListItemSelect = flexPanelInstance;
						dataToAdd.Add(new UIConAdd_UndoAction.ItemData(flexPanelInstance, index, false));
					}

					// Makes the new node's row reachable before it is selected.
					ExpandNodeParents(flexPanelInstance);
				}
			}

			// Records every added item and the container they went into before the action is
			// closed.
			undoAction.CompleteUndoableAction(dataToAdd, flexPanelGroup);

			UndoManager.EndUndoableAction(undoActionID);

			// Selects and inspects the last created node. A text item also opens its inspector on
			// the text editor.
			if (lastListItemSelect != null)
			{
				SelectAndScrollToNode(lastListItemSelect);
				InspectorManager.InspectSingle(lastListItemSelect);

				// For new texts, we want to make sure the inspector is open and focused on the text editor.
				if (lastListItemSelect is GMRTextItem)
				{
					InspectorManager.OpenInspector(lastListItemSelect, true, "text");
				}
			}
		}

	#endregion

	}
}
