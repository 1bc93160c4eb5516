/*
 * Records UI items added to a UI container so they can be undone and redone. The constructor marks
 * the action as still being created. CompleteUndoableAction then stores a copy of the added items
 * and the target container and marks the action inactive. Undo removes and deletes each item, and
 * Redo restores each item and inserts it again at its recorded index.
 */
using System.Collections.Generic;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
	internal class UIConAdd_UndoAction : SolbeTec.Core.Utils.UserUndoAction
	{
		private SolbeTec.Resources.GMRUIContainer TargetCon;
		private List<ItemData> AddedItems = new List<ItemData>();

		public UIConAdd_UndoAction()
		{
			ActionState = SolbeTec.Core.Utils.eUndoActionState.Creating;
			UndoAction = Undo;
			RedoAction = Redo;
		}

		private void Undo()
		{
			foreach (var item in AddedItems)
			{
				TargetCon.RemoveResource(item.resource);
				item.resource.Delete();
			}
		}

		private void Redo()
		{
			// Items are inserted again in list order, so each stored index counts the items
			// already put back before it.
			foreach (var (resource, insertIndex, addToViewspace) in AddedItems)
			{
				// Handle GMRoomUI
				var roomUI = TargetCon as SolbeTec.Resources.GMRoomUI;
				if (roomUI is not null)
				{
					// Room UI items flagged for the viewspace go into the viewspace. All other
					// items fall through to the container's normal insert.
					if (addToViewspace)
					{
						resource.Restore();
						roomUI.InsertResourceToViewspace(resource, insertIndex);
						continue;
					}
				}

				// All other types of UI containers
				var container = TargetCon;
				if (container is not null)
				{
					resource.Restore();
					container.InsertResource(resource, insertIndex);
				}
			}
		}

		public void CompleteUndoableAction(List<ItemData> _addedItems, SolbeTec.Resources.GMRUIContainer _targetContainer)
		{
			ActionState = SolbeTec.Core.Utils.eUndoActionState.Inactive;
			AddedItems = new List<ItemData>(_addedItems);
			TargetCon = _targetContainer;
		}

		public override void DiscardChanges()
		{
			// After the list is cleared, Undo and Redo have nothing to process.
			AddedItems.Clear();
		}

		public record ItemData(ResourceBase resource, int insertIndex, bool addToViewspace);
	}
}
