using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.Tools;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor
{
	/// <summary>
	/// _bDo is true to apply the action and false to revert it.
	/// </summary>
	public delegate void UndoRedoAction(bool _bDo);

	public interface IImageEditor
	{
		int id { get; }
		IWindowInterface EditorWindowManager { get; }

		Colour GetDrawColour(int _index);

		List<Bitmap32> TargetImages { get; }
		Bitmap32 TargetImage { get; }
		Bitmap32 PreviewImage { get; }

		/// <summary>
		/// Preview calls pair as Begin, any number of UpdateBegin/UpdateEnd rounds, then End, where
		/// bApply decides whether the preview is kept.
		/// </summary>
		void PreviewBegin(bool bMultiFrame = false);
		void PreviewUpdateBegin(bool bClearPreview = true);
		// This will be called by the Effect window when passing over preive image etc.
		void PreviewUpdateEnd(irect _dirtyRect);
		void PreviewEnd(bool bApply = true);

		irect BeginLayerPastePreview();
		irect PanLayerPastePreview(int _px, int _py);
		/// <summary>
		/// Ends a paste started by BeginLayerPastePreview, and _apply decides whether it is
		/// committed.
		/// </summary>
		void EndPasteLayerPreview(bool _apply, bool _switchTool = false);

		void ShowInfoAlert(string _locMessage);

		bool TargetLayerHidden { get; }
		void DeleteLayer(GMImageLayer _guid);
		void SelectLayer(GMImageLayer _id);

		IImageEditorTool ActiveTool { get; }
		void SelectDefaultTool();

		BitmapBrush GetBrush(int _colourIndex);
		TextureRef GetBrushTexture();
		// Should the Brush Texture be interpolated (Linear filtering) or Pixelated (Nearest filtering)
		bool SmoothBrush { get; }
		void SetBrushDisplayColourIndex(int _colourIndex);
		void SetBrushDrawPosition(int _px, int _py);
		void MakeBrushFromSelection();
		void CommitBitmapEdit(irect _region);
		Toolbox ToolBox { get; }
		ImageRef SetBrush(BitmapBrush _brush, bool _bNewBrushSelected = false);
		void AddCustomBrush();
		/// <summary>
		/// Set _bRecordHistory false for intermediate changes that should not create undo entries.
		/// </summary>
		void SetDrawColour(Colour _colour, int _index, bool _bThrowEvent = true, bool _bRecordHistory = true);
		void PickColourAt(int _px, int _py, int _colourIndex, bool _bCompositeImage = true, bool _bRecordHistory = true);
		GUIBase GUIContainer {get;}

		// Used only in cases where the default layer selection context menu event should be stopped by the editor as we've Right button changed the default tool
		void ShowContextMenu(ContextMenu _menu);
		void EnableEraseMode(int _buttonIndex, bool _bEnable);

		Bitmap8 SelectionMask { get; }
		irect SelectionMaskRegion { get; }
		bool PointInSelection(int _px, int _py);
		/// <summary>
		/// bClear requests that the returned mask be emptied first.
		/// </summary>
		Bitmap8 RequestSelectionMask(bool bClear);
		void UpdateSelectionMask(irect _changedRect, bool _bRecordHistory = true);
		void CancelCurrentSelection();
		TextureRef SelectionLineTexture { get; }

		void EffectUpdated();
		void EffectCancel();
		void EffectApply();

		ipoint GetSnapInterval();

		GMSprite SpriteResource { get; }

		void RequestCursor(string _cursorName);

		// tools which use the selection to modify
		void PickupSelection(float _posx, float _posy);

		void MoveSelection(float _posx, float _pos);

		void DropSelection();

		void ToolSplitModeChanged(int _mode);

		bool IsAnimating { get; }

		void SetFocusGadget(GUIBase _gadget);
	}
}
