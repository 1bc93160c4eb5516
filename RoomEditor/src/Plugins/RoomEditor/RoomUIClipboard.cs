using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.RoomEditor;

internal static class RoomUIClipboard
{
	private static Dictionary<string, RoomEditor_Room.CopyClipboardData> ClipboardDetails => RoomEditor_Room.SelectionClipboardDetails;
	private static Dictionary<IResourceContainer, List<ResourceBase>> SelectionClipboard => RoomEditor_Room.SelectionClipboard;

	private static List<int> m_expandIndices = null;

	public static List<ResourceBase> Items
	{
		// Only the first clipboard entry is read; CopyItems stores under ProjectRoomUI, so that
		// entry is the latest copy.
		get { return SelectionClipboard.FirstOrDefault().Value ?? new List<ResourceBase>(); }
	}

	public static void SetCopyExpandIndices(List<int> _expandIndices)
	{
		m_expandIndices = _expandIndices;
	}

	public static List<ResourceBase> CopyItems(IEnumerable<ResourceBase> items)
	{
		//release the current clipboard selection
		RoomEditor_Room.ReleaseClipboardSelection();

		HashSet<ResourceBase> allSelected = new HashSet<ResourceBase>();
		List<ResourceBase> clipboard = new List<ResourceBase>();
		List<ResourceBase> copied = new List<ResourceBase>();
		foreach (var item in items)
		{
			// Children of a copied container are added to allSelected, so selecting a container
			// and also one of its children copies the child only once, inside the container.
			if (!allSelected.Contains(item))
			{
				allSelected.Add(item);
				copied.Add(item);
			} 
			else 
			{
				continue;
			} 

			List<ResourceBase> containerChildren = null;
			if (item is GMRUIContainer container)
			{
				containerChildren = container.GetResources(ContainerSorting.None, false).ToList(); 
                allSelected.UnionWith(containerChildren);
				copied.AddRange(containerChildren);
			}

			// Duplicated at copy time so later edits to the source do not change what gets pasted.
			clipboard.Add(item.Duplicate(false, item.name));

			GMRItem[] roomItems = null;
			if (containerChildren != null)
			{
				roomItems = containerChildren.OfType<GMRItem>().ToArray();
			}
			else if (item is GMRItem singleItem)
			{
				roomItems = new GMRItem[] { singleItem };
			}

			//register ui instance creation code
			if (roomItems != null)
			{
				foreach (var roomItem in roomItems)
				{
					if (roomItem is GMRInstance instance)
					{
						// The constructor takes the shared details dictionary, so creating this
						// object appears to register it there under the instance name.
						var data = new RoomEditor_Room.CopyClipboardData(roomItem.name, ClipboardDetails);

						//try and get creation code
						string creationCodePath = instance.GetFullCreationCodePath();
						if (!string.IsNullOrEmpty(creationCodePath))
						{
							//get open doc if available <- this is optional to check just in case it is in use (it is saved before a project save)
							string creatinCode = DocumentHelper.GetDocumentText(creationCodePath);
							if (creatinCode != null)
							{
								data.CreationCode = creatinCode;
							} else {
								//read from file
								creatinCode = FileIO.ReadTextFile(creationCodePath);
								data.CreationCode = creatinCode;
							}
						}
					}
				}
			}

			if (item is GMRItem itemitem)
			{
				// Reuses the entry made for an instance above, so creation code and original
				// parent end up in one record.
				var data = ClipboardDetails.TryGetValue(itemitem.name, out var existingData) ? existingData : new RoomEditor_Room.CopyClipboardData(itemitem.name, ClipboardDetails);
				data.OriginalParent = itemitem.parent;
			}
		}

		// The clipboard is replaced, not merged, so each copy overrides the previous one.
		var mRoomUI = RoomUIMan.ProjectRoomUI;
		SelectionClipboard[mRoomUI] = clipboard;

		return copied;
	}

	public static List<ResourceBase> PasteTo(GMRUIContainer targetCon, out List<ResourceBase> _toExpand, int _insertIndex = -1, bool _viewspace = false)
	{
		var items = Items;
		var mRoomUI = RoomUIMan.ProjectRoomUI;
		_toExpand = null;

		if (items == null || ClipboardDetails == null || mRoomUI is null) return new List<ResourceBase>();

		var pastedItems = new List<ResourceBase>();

		GMProject project = targetCon.project;

		// Clipboard items whose type the target cannot hold are dropped silently; if none remain,
		// nothing is pasted and _toExpand stays null.
		var pasteableItems = items.Where(_item => targetCon.AcceptsChildType(_item.GetType()));

		if (!pasteableItems.Any())
		{
            return pastedItems;
        }

        List<ResourceBase> allPasted = new List<ResourceBase>();
		HashSet<string> uiInstanceNames = null;

		//paste on both viewspace and preview at the same time
    	ProjectInfo.Current.Watcher.IgnoreResource(mRoomUI); //saving room ui from viewspace kicks off a ui reload for both line editors seems to take a moment so it is more efficient to ignor it
    	
    	// Opens a new undoable action only when none is running; inside an existing action the
    	// paste joins it so one undo reverts everything.
    	if (UndoManager.CurrentAction is null)
    	{
    		UndoManager.SetContext(RoomUIMan.UndoContextObject);
    		UndoManager.DoUndoableAction("RoomEditor_UIPanel PasteClipboard", targetCon, Paste_Inner, RoomUIMan.UndoContextObject);
    	} else {
    		Paste_Inner();
    	}

        void Paste_Inner()
        {
            foreach (var item in pasteableItems)
            {
                #region "1. Validate Item"
                item.project = project;
                ResourceBase dupe = null;
                try
                {
                    // Item needs its project set only for this duplicate call; the finally block
                    // clears it again on the item and all its children so clipboard entries stay
                    // detached whether the duplicate succeeds or throws.
                    dupe = item.Duplicate(false, item.name); //we need to keep mommy else resources construction breakdown
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Developer, $"RoomUIClipboard::PasteTo Duplicate failed for {item.GetType().Name} '{item.name}' :\n{e}");
                }
                finally
                {
                    item.project = null;
                    if (item is IResourceContainer itemContainer)
                    {
                        foreach (var child in itemContainer.GetResources(ContainerSorting.None, false))
                        {
                            child.project = null;
                        }
                    }
                }

                if (dupe is not null)
                {
                    //register duplicated item
                    var resources = new List<ResourceBase>() { dupe };
                    if (dupe is IResourceContainer dupeContainer)
                    {
                        var subResources = dupeContainer.GetResources(ContainerSorting.None, false);
                        resources.AddRange(subResources);
                    }
                    allPasted.AddRange(resources);

					HashSet<string> newNames = new HashSet<string>();

					#region "2. Name Items"
					foreach (var resource in resources)
					{
						if (resource is GMRUIContainer resourceContainer)
						{
							// newNames gathers layer names made in this paste so sibling layers
							// from the same dupe do not receive the same unique name.
							resource.name = RoomEditor_UIPanel.MakeUniqueUILayerName(resource, resource.name, newNames);
							newNames.Add(resource.name);
						} 
						else if (resource is GMRItem resourceItem)
						{
							var instance = resource as GMRInstance;
							var previousName = resource.name;
							if (instance is not null)
							{
								// uiInstanceNames is passed by ref so it is filled on first use
								// and reused for every later instance in this paste.
								if (!RoomEditor_UIPanel.ValidateInstanceNameIsUniqueForRoomUI(resource.name, ref uiInstanceNames))
								{
									resource.name = GMRoomHelper.CreateUniqueInstanceName(instance);
								}
							}
							else if (!ResourcesHelper.ValidateResourceNameIsUnique(resource.name, resource))
							{
								resource.name = GMRoomHelper.CreateUniqueAssetName(resourceItem);
							}

							//if instance is in Registered clipboard then create and move creation code to folder
							//try and get creation code
							if (instance is not null && RoomUIClipboard.ClipboardDetails.TryGetValue(previousName, out var data)) 
							{
								string creationCode = data.CreationCode;
								if (!string.IsNullOrEmpty(creationCode))
								{
									string creationCodePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(project.pathToYYP), RalvoVel.GetDirectoryName(mRoomUI.GetHostedFilePath()), instance.GetCodePath());
									//save creation code
									FileIO.WriteTextFile(creationCodePath, creationCode);
								}
							}
						}
					}
					#endregion

					if (dupe is GMRItem dupeItem)
					{
						// Only items without flex properties get a default anchor and have their
						// room position converted to an offset inside the target's layout rect; if
						// no rect is found the raw x, y are kept.
						if (dupeItem.flexProperties is null)
						{
							//this is a CLASSIC item setup flex-properties for robustness
							dupeItem.CreateItemFlexProperties();
							dupeItem.flexProperties.anchor = RoomEditorModule.RoomEditorSettings.UIDefaultAnchor;

							//place item in a valid position relative to it's container
							var parentOwnerLayer = YogaNodeManager.GetOwnerUILayer(targetCon);
							var parentRect = YogaNodeManager.Instance.GetNodeRect(targetCon, parentOwnerLayer, WindowManager.CurrentDesktopID);
							if (parentRect is not null)
							{
								var pos = RoomItemHelper.RoomPosToParentOffset(dupeItem.x, dupeItem.y, dupeItem.flexProperties.anchor, parentRect);
								dupeItem.x = pos.x;
								dupeItem.y = pos.y;
							}
						}
						else
						{
							//check if is dragged outside its parent
							var data = RoomUIClipboard.ClipboardDetails.TryGetValue(item.name, out var storedData) ? storedData : null;
							// A missing clipboard entry gives null, which never equals targetCon,
							// so such flex items are also reset to 0,0.
							if (data?.OriginalParent != targetCon)
							{
								//move to 0,0 in order to remove resize issues
								dupeItem.x = 0f;
								dupeItem.y = 0f;
							}
						}
					}

					//add item to target container
					dupe.parent = targetCon;
					((ResourceBase)dupe).PostDeserialise(project);
					//add to list
					if (_viewspace && targetCon == mRoomUI)
					{
						// The bound is checked against viewspaceChildren, the list being inserted
						// into. The index is post-incremented so several pasted items
						// keep their clipboard order, e.g. index 2 gives items at 2, 3, 4.
						if (_insertIndex >= 0 && _insertIndex <= mRoomUI.viewspaceChildren.Count)
                        {
                            mRoomUI.viewspaceChildren.Insert(_insertIndex++, dupe);
                        }
                        else
                        {
                            mRoomUI.viewspaceChildren.Add(dupe);
                        }
						mRoomUI.Throw_Change("viewspaceChildren");
					}
					else
					{
                        if (_insertIndex >= 0 && _insertIndex <= targetCon.children.Count)
                        {
                            targetCon.children.Insert(_insertIndex++, dupe);
                        }
                        else
                        {
                            targetCon.children.Add(dupe);
                        }
						targetCon.Throw_Change("children");
					}
					pastedItems.Add(dupe);
				}
			}
		}
		#endregion

		// Paired with the IgnoreResource call above; both must run for every path past the early
		// returns, or the room UI stays ignored by the watcher.
		ProjectInfo.Current.Watcher.UnignoreResource(mRoomUI); //saving room ui from viewspace kicks off a ui reload for both line editors seems to take a moment so it is more efficient to ignor it

		// set pasted 
		targetCon.Throw_Change("children");

		if (m_expandIndices is not null && m_expandIndices.Any())
		{
			_toExpand = new List<ResourceBase>();
			foreach (var index in m_expandIndices)
			{
				// Indices point into allPasted, which holds each dupe followed by all its nested
				// resources, so they count flattened entries, not top-level pasted items.
				// Out-of-range indices are skipped.
				if (index < 0 || index >= allPasted.Count()) continue;
				_toExpand.Add(allPasted[index]);
            }
		}

		return pastedItems;
	}


}
