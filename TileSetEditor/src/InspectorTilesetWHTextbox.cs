/*
 * A numeric inspector box for tile width or height that checks rooms before a size increase. It
 * asks TileSetEditorModule which rooms use each selected tileset at the larger size. If any are
 * affected, it shows a confirmation listing their names and applies the value only on OK; on
 * cancel it reloads the old value. While the dialog is pending, refreshes from the bound property
 * are blocked so the typed value is not overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor
{
	// #tilesizechange
	internal class InspectorTilesetWHTextbox : NumericTextBox
	{
		ConfirmDialog mConfirmDialog;
		
		public override void Destroy()
		{
			((GUIStyle)mConfirmDialog)?.Destroy();
			mConfirmDialog = null;
			base.Destroy();
		}

		protected override bool ShouldUpdateFromBoundInspectable()
		{
			// Without the dialog check, a refresh would replace the pending value before the user
			// answers.
			return base.ShouldUpdateFromBoundInspectable() && mConfirmDialog == null;
		}

		protected override void ApplyUndoableBoundInspectable()
		{
			int newVal = (int)Value;

			// Any property other than "tileWidth" is treated as the height.
			bool isTileW = BoundInspectable.AttachedProperty.Name == "tileWidth";
			// Should not be possible to increase w/h size of a tile if there are room tileset instances
			// like this, without cropping the layer data.
			List<GMRoom> affectedRooms = new List<GMRoom>();
			if (isTileW)
			{
				// Only tilesets whose current width is smaller than the new value are checked:
				// going from 16 to 32 checks the rooms, but going from 32 to 16 never prompts.
				foreach (GMTileSet ts in InspectableInvocationTargets.OfType<GMTileSet>().Where(_ts => newVal > _ts.tileWidth))
				{
					List<GMRoom> rooms = TileSetEditorModule.CheckTileSizeAgainstRooms(ts, newVal, ts.tileHeight);
					affectedRooms.AddRange(rooms);
				}
			}
			else
			{
				foreach (GMTileSet ts in InspectableInvocationTargets.OfType<GMTileSet>().Where(_ts => newVal > _ts.tileHeight))
				{
					List<GMRoom> rooms = TileSetEditorModule.CheckTileSizeAgainstRooms(ts, ts.tileWidth, newVal);
					affectedRooms.AddRange(rooms);
				}
			}

			if (affectedRooms != null && affectedRooms.Any())
			{
				((GUIStyle)mConfirmDialog)?.Destroy();
				// Any earlier dialog is destroyed first. The callback clears the field, restores
				// focus, and then applies the base update on OK or reloads from the bound property
				// otherwise.
				mConfirmDialog = ConfirmDialog.ShowDialog("OKCancelDialog", (result) =>
					{
						mConfirmDialog = null;

						FindOwnerModule()?.Package?.WindowManager?.SetFocus(this);

						if (result == ConfirmDialog.eResult.OK)
						{
							base.ApplyUndoableBoundInspectable();
						}
						else
						{
							UpdateFromBoundInspectable(true);
						}
					},
					"TileSetEditor_WarningRoomTileLayersAffected",
					null,
					TileSetEditor_Settings.ConfirmTileSizeChange);
				if (mConfirmDialog != null)
				{
					// The affected room names are joined with commas and passed as the message's
					// localisation argument.
					String names = String.Join(',', affectedRooms.Select(_room => _room.name));
					mConfirmDialog.SetLocalisationArguments(names);
					mConfirmDialog.StyleName = "tileset_confirm_size";
					// Clears the field if the dialog is destroyed without a result, so that
					// refreshes resume.
					mConfirmDialog.OnDestroyed.DoEveryTime(_g => mConfirmDialog = null);
					return; // skip base call ApplyUndoableBoundInspectable
				}
			}
			else
			{
				// default call!
				base.ApplyUndoableBoundInspectable();
			}
		}
	}
}
