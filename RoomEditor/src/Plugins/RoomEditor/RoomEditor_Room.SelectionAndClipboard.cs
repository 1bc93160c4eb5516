using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.FileAPI;
using SolbeTec.DnD;

namespace SolbeTec.Plugins.RoomEditor
{
	public partial class RoomEditor_Room : PanArea, ISmartGuideClient
	{
		#region Selection
		public void ClearSelectedItems(bool _sendCommand = true)
		{
			// A snapshot is taken before clearing because Destroy fires OnDestroyed handlers that
			// remove from m_selections. Clearing first also stops each handler from sending its
			// own selection update.
			var selectedItems = new List<GUIBase>(m_selections);
			m_selections.Clear();

			foreach (GUIStyle item in selectedItems)
				item.Destroy();

			if (_sendCommand)
				SelectionUpdatedCommand(null, false);
			OwnerModule.ActionConfirmDialog = null;
		}

		// Returns true if newly selected false if just removed
		public bool SelectItem(ResourceBase _item, bool _toggleSelected = false)
		{
			bool rtn = true;

			// An item counts as selected when a wrapper's Tag references it. Selecting an
			// already-selected item without toggling leaves it selected and returns true.
			int index = m_selections.FindIndex(x => x.Tag == _item);
			if (index < 0)
			{
				// CreateSelectedItem may return null. The method still returns true and clears the
				// confirm dialog.
				RoomEditor_SelectedItem selected = CreateSelectedItem(_item, OwnerModule);
				if (selected != null)
				{
					selected.EditableColour = RoomEditorModule.RoomEditorSettings.SelectColour;
					selected.FrozenColour = RoomEditorModule.RoomEditorSettings.SelectLockedColour;
					// Destroying a selected item from anywhere also removes it from the selection
					// and refreshes it. Remove returning false prevents a second update once the
					// list has already been cleared.
					selected.OnDestroyed.DoEveryTime((GUIBase _sender) => { if (m_selections.Remove(selected)) SelectionUpdatedCommand(null, true); });
					m_selections.Add(selected);
				}

				OwnerModule.ActionConfirmDialog = null;
			}
			else if (_toggleSelected)
			{
				rtn = false;
				RoomEditor_SelectedItem remove = m_selections[index];
				m_selections.RemoveAt(index);
				remove.Destroy();
				OwnerModule.ActionConfirmDialog = null;
			}

			return rtn;
		}

		public void SelectItems(IEnumerable<ResourceBase> _items, bool _suppressInspect = false)
		{
			// Selection updates are suppressed during the rebuild, so only the single update at
			// the end is sent.
			ClearSelectedItems(false);
			foreach (ResourceBase item in _items)
				SelectItem(item);
			SelectionUpdatedCommand(null, _suppressInspect);
		}

		public void CalculateSnapPosition(ref float _posX, ref float _posY, ResourceBase _item = null)
		{
			if (SnapToGrid == true && Hotkey.IsPressed("Paint With Resource Precise Item Placement") == false)
			{
				point itemAnchor = new point(0, 0);
				if (_item != null)
				{
					GMObject item_object = _item as GMObject;
					GMSprite item_sprite = _item as GMSprite;
					if (item_object != null) item_sprite = item_object.spriteId;
					if (item_sprite != null)
					{
						itemAnchor.x = (float)item_sprite.xorigin / (float)item_sprite.width;
						itemAnchor.y = (float)item_sprite.yorigin / (float)item_sprite.height;
					}
				}
				if (GridSnapY > 0)
				{
					// Add a tiny amount to hack round a floating point issue when _posY is exactly on boundary of grid
					_posY += 0.0001f;
					_posY = _posY + (GridSnapY * itemAnchor.y);
					// Offsetting by GridSnap * anchor fraction snaps the sprite origin, not the
					// top-left, to the grid. Example: grid 32, origin 16 of height 32 gives +16
					// before the modulo.
					float m = _posY % GridSnapY;
					// C# % keeps the sign of the dividend, so a negative position yields a
					// negative remainder. Subtracting GridSnap + m then moves it down to the grid
					// line below. Example: -10 % 32 = -10, and -10 - (32 - 10) = -42? No: -10 - 22
					// = -32.
					if (m != 0) _posY -= (_posY > 0) ? (m): (GridSnapY + m);
				}
				if (GridSnapX > 0)
				{
					// Add a tiny amount to hack round a floating point issue when _posX is exactly on boundary of grid
					_posX += 0.0001f;
					_posX = _posX + (GridSnapX * itemAnchor.x);
					float m = _posX % GridSnapX;
					if (m != 0) _posX -= (_posX > 0) ? (m) : (GridSnapX + m);
				}
			}

			// Flooring always runs, even with snapping off or the precise-placement hotkey held,
			// so positions end up on whole pixels.
			_posX = (float)Math.Floor(_posX);
			_posY = (float)Math.Floor(_posY);

			return;
		}

		public void CutSelection()
		{
			if (RoomEditorModule.IsUIFolderSelected)
			{
				OwnerModule?.RoomUIMan.RoomUIPanel.CutSelected();
			}
			else
			{
				// The clipboard copy is made before deletion, without the paste offset, so a cut
				// pastes back in place.
				CopySelection(false);
				DeleteSelectedItems();
			}
		}

		public void CutRoomItems(List<GMRItem> selections)
		{
			CopyRoomItems(selections, false);
			DeleteRoomItems(selections);
		}

		public void CopySelection(bool _addOffset = true)
        {
            if (RoomEditorModule.IsUIFolderSelected)
            {
                OwnerModule?.RoomUIMan.RoomUIPanel?.CopySelected();
            }
            else
            {
                List<GMRItem> selections = m_selections.ConvertAll(x => x.Tag as GMRItem);
                CopyRoomItems(selections, _addOffset);
            }
        }

        public void CopyRoomItems(List<GMRItem> selections, bool _addOffset = true)
		{
			// If selections is empty, the existing clipboard is left untouched.
			if (m_selections == null || selections.Any() == false)
				return;

			GMRoom room = BoundRoom;
			if (room != null)
			{
				var instances = selections.OfType<GMRInstance>().ToList();
				var notInstances = selections.OfType<GMRItem>().Except(instances).ToList();
				Dictionary<GMRLayer, List<GMRItem>> layerLinks = RetrieveOwnerLayers(room, instances, notInstances, false);

				lock (ms_copyLock)
				{
					ReleaseClipboardSelection();
					// The id is captured so async file callbacks can tell whether a newer copy has
					// replaced the clipboard. Only a matching id may write into data.
					int copyLock = ms_copyId;
					foreach (KeyValuePair<GMRLayer, List<GMRItem>> kvp in layerLinks)
					{
						List<ResourceBase> entries = new List<ResourceBase>();
						foreach (GMRInstance instance in kvp.Value.OfType<GMRInstance>())
						{
							// The duplicate keeps the original name, which also keys the
							// CopyClipboardData entry for its creation code.
							GMRInstance duplicate = instance.DuplicateSimple() as GMRInstance;
							duplicate.name = instance.name;

							CopyClipboardData data = new CopyClipboardData(instance.name, ms_selectionClipboardDetails);

							// Handle Creation Code:
							string fullpath = null;
							if (instance.hasCreationCode)
								fullpath = instance.GetFullCreationCodePath("${project_dir}", null);
							// The DnD layout lookup shares the creation-code path. An instance
							// without creation code gets neither a CreationCode nor a HasNoLayout
							// call.
							if (string.IsNullOrEmpty(fullpath) == false)
							{
								string text = DocumentHelper.GetDocumentText(fullpath);
								if (text != null)
								{
									data.CreationCode = text;
								}
								else
								{
									var fileRequest = FileSystem.ReadText(fullpath, (object _result, object _userData) =>
									{
										lock (ms_copyLock)
										{
											// Results arriving after ms_copyId has changed are
											// discarded, so a stale read cannot overwrite creation
											// code from a later copy.
											if (ms_copyId == copyLock)
												data.CreationCode = (string)_result;
										}
									},
									(FileError _result, string _error, object _userData) =>
									{
										Log.WriteLine(eLog.Critical, _error);
										data.HasNoCreationCode();
									});
									// Pending reads are tracked so WaitForCopyToComplete can block
									// on them before a paste reads the clipboard data.
									ms_copying.Add(fileRequest);
								}

								// Handle DnD Objects:
								if (instance.isDnd == false)
								{
									data.HasNoLayout();
								}
								else
								{
									string sync = null;
									// A null request means the layout was available synchronously
									// in sync. Otherwise it arrives later through done.
									IFileRequest request = DnDManager.LoadDocumentLayoutAsText(fullpath, out sync);
									if (request == null)
									{
										data.DndLayout = sync;
									}
									else
									{
										request.done((object _result, object _userData) =>
										{
											lock (ms_copyLock)
											{
												if (ms_copyId == copyLock)
													data.DndLayout = (string)_result;
											}
										},
										(FileError _result, string _error, object _userData) =>
										{
											data.HasNoLayout();
										});
										ms_copying.Add(request);
									}
								}
							}
							
							entries.Add(duplicate);
						}

						foreach (GMRItem item in kvp.Value.Where(_item => (_item is GMRInstance) == false))
						{
							GMRItem duplicate = item.DuplicateSimple() as GMRItem;
							duplicate.name = item.name;
							entries.Add(duplicate);
						}

						if (entries.Count > 0)
							ms_selectionClipboard.Add(kvp.Key, entries);
					}

					if (ms_selectionClipboard.Count > 0)
					{
						point offset = _addOffset ? new point(GridSnapX, GridSnapY) : new point(0, 0);
						// The offset is stored per editor, so pasting back into this room is
						// shifted by one grid cell unless it was a cut.
						ms_pasteOffsets.Add(this, offset);
					}
				}
			}
		}

		public static bool IsPasteAvailable(GMRLayer _targetLayer)
		{
			// An instance layer accepts only instances, and an asset layer accepts only
			// non-instance items. Other layer types never accept a paste.
			if (_targetLayer is GMRInstanceLayer)
				return ms_selectionClipboard.Any(_kvp => _kvp.Value.Any(_item => _item is GMRInstance));
			else if (_targetLayer is GMRAssetLayer)
				return ms_selectionClipboard.Any(_kvp => _kvp.Value.Any(_item => (_item is GMRInstance) == false));
			return false;
		}

		public void PasteSelection(GMRLayer _targetLayer = null, int _insertIndex = -1)
		{
			if (ms_selectionClipboard.Any())
			{
				if (RoomEditorModule.IsUIFolderSelected && _targetLayer is null)
				{
					OwnerModule?.RoomUIMan.RoomUIPanel.PasteClipboard();
				}
				else
				{
					PasteSelectionTo(_targetLayer, _insertIndex);
				}
			}
		}

		// This should only ever be called from main thread and code shouldn't be exiting without releasing this
		// copy lock before context switches so it should be safe to lock inside main thread only...
		internal static void WaitForCopyToComplete()
		{
			// Entries are processed from the front one at a time. Finished or failed requests are
			// dropped without waiting.
			while (ms_copying.Count > 0)
			{
				if (ms_copying[0].Result == FileError.Pending || ms_copying[0].Result == FileError.Processing)
					ms_copying[0].wait();
				ms_copying.RemoveAt(0);
			}
		}

		private void PasteSelectionTo(GMRLayer _targetLayer = null, int _insertIndex = -1)
		{
			// This must run before taking ms_copyLock, because the completion callbacks take the
			// same lock to store their results.
			WaitForCopyToComplete();

			try
			{
				lock (ms_copyLock)
				{
					if (ms_selectionClipboard.Count > 0)
					{
						GMRoom room = BoundRoom;
						if (room != null)
						{
							Dictionary<GMRLayer, List<GMRItem>> pastedItemList = new Dictionary<GMRLayer, List<GMRItem>>();

							// Retrieve list of all layers so we can sort the SelectedLayers list which will let us aim
							// multiple pasted items into the right layer if possible.
							List<GMRLayer> allLayers = null;
							List<GMRLayer> sortedSelects = null;
							if (_targetLayer == null)
							{
								allLayers = GMRoom.RetrieveAllSubLayers(room.layers);
								sortedSelects = new List<GMRLayer>(SelectedLayers);
								// The layers are ordered by their position in the room's flattened
								// layer list. This lets the nth clipboard layer of a type map to
								// the nth selected layer of that type.
								sortedSelects.Sort((_a, _b) => allLayers.IndexOf(_a) - allLayers.IndexOf(_b));
							}

							int inst = 0;
							int asset = 0;

							foreach (KeyValuePair<IResourceContainer, List<ResourceBase>> select in ms_selectionClipboard)
							{
								// Has target layer been set?
								GMRLayer layer = null;

								GMRInstanceLayer inslayer = select.Key as GMRInstanceLayer;
								GMRAssetLayer asslayer = select.Key as GMRAssetLayer;
								GMRLayer selectLayer = select.Key as GMRLayer;

								// Targetted paste - if they right-click a layer to paste into, give them what they ask for:
								if (_targetLayer != null)
								{
									layer = _targetLayer;
								}
								else if (selectLayer == null)
								{
									// If this was a root item (a GMRItem) then we're going to paste into the selected layer.
									layer = SelectedLayers.FirstOrDefault();
								}
								else
								{
									// Try retrieving links to the layers involved in the paste.  This will help us
									// paste things in the right tree by reference so we don't end up with scenarios like pasting
									// into 'Instances+1' when we wanted 'Instances'.  The fallback is a name and type match.
									if (inslayer != null) ++inst;
									if (asslayer != null) ++asset;

									if (SelectedLayers.Contains(selectLayer))
									{
										layer = selectLayer;
									}
									else
									{
										// When the clipboard layer is not itself selected, a
										// selected layer is matched by name and by exact runtime
										// type name.
										layer = SelectedLayers.Find(_x => _x.name == selectLayer.name && _x.GetType().Name == select.Key.GetType().Name);
									}

									// If we didn't come across the right type and name match, try replacement by type only up to the
									// quantity of selected layers.  This is still going to paste them in the wrong place but it'll be
									// the right kind of place at least.  If we don't do this then for example cutting and pasting a
									// single instance will paste a new instances layer each time and they'll incrementally step up in
									// depth each copy.  Using this solution they'll be inserted into the selected layers like
									// expectations dictate.
									if (layer == null)
									{
										// The walk stops at the selected layer whose ordinal among
										// same-typed layers equals the running inst or asset
										// count. If there are fewer, the last same-typed layer
										// wins.
										int count = 0;
										foreach (GMRLayer ins in sortedSelects)
											if (ins.GetType().Name == select.Key.GetType().Name)
											{
												++count;
												layer = ins;
												if ((inslayer != null && count == inst) ||
													(asslayer != null && count == asset))
													break;
											}
									}
								}

								if (layer != null)
								{
									List<GMRItem> values = null;
									// Only the items the destination layer can hold are kept.
									// Other layer types, and items of the wrong kind, are skipped
									// silently.
									if (layer is GMRAssetLayer)
										values = select.Value.OfType<GMRItem>().Where(_ritem => (_ritem is GMRInstance) == false).ToList();
									else if (layer is GMRInstanceLayer)
										values = select.Value.OfType<GMRItem>().Where(_ritem => _ritem is GMRInstance).ToList();

									if (values != null && values.Any())
									{
										// Several clipboard layers can resolve to the same
										// destination, so their items are merged into one list.
										if (pastedItemList.ContainsKey(layer))
											pastedItemList[layer].AddRange(values);
										else
											pastedItemList.Add(layer, values);
									}
								}
							}

							PasteLayerMappings(pastedItemList, ms_selectionClipboardDetails, _insertIndex);
						}
					}
				}
			}
			catch (Exception _ex)
			{
				Log.WriteLine(eLog.Critical, _ex.ToString());
			}
		}
		#endregion
	}
}
