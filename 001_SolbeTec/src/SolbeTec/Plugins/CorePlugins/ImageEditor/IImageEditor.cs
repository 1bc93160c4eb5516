using System;
using System.Collections.Generic;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Tools;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor {
    /// <summary>
    /// _bDo is true to redo the action and false to undo it.
    /// </summary>
    public delegate void UndoRedoAction(bool _bDo);

    /// <summary>
    /// What the image editor offers to its tools, effects and panels.
    /// </summary>
    public interface IImageEditor
    {
        IWindowInterface EditorWindowManager { get; }

        /// <summary>
        /// Gets the appropriate colour for drawing to the target image(s). Index value of zero is the standard primary colour, other values are other colours configured to be used for drawing.
        /// </summary>
        /// <param name="_index"></param>
        /// <returns></returns>
        Colour GetDrawColour(int _index);

        List<Bitmap32> TargetImages { get; }
        Bitmap32 TargetImage { get; }
        Bitmap32 PreviewImage { get; }

        /// <summary>
        /// Preview calls go in pairs. PreviewBegin is closed by PreviewEnd, and PreviewUpdateBegin
        /// is closed by PreviewUpdateEnd with the area that changed.
        /// </summary>
        void PreviewBegin(bool bMultiFrame = false);
        void PreviewUpdateBegin(bool bClearPreview = true);
        void PreviewUpdateEnd(irect _dirtyRect);
        /// <summary>
        /// bApply decides whether the preview is written to the target or thrown away.
        /// </summary>
        void PreviewEnd(bool bApply = true);

        void ShowInfoAlert(string _locMessage);

        bool TargetLayerHidden { get; }

        void DeleteLayer(IdReference _guid);
        void SelectLayer(IdReference _id);

        /// <summary>
        /// Gets the active image editor tool
        /// </summary>
        ImageEditor.Tools.IImageEditorTool ActiveTool { get; }

        /// <summary>
        /// Selects the default drawing tool.
        /// </summary>
        void SelectDefaultTool();

        /// <summary>
        /// Gets the editable brush of the specified index.
        /// </summary>
        /// <param name="_colourIndex">The colour index associated with the brush.</param>
        /// <returns></returns>
        BitmapBrush GetBrush(int _colourIndex);

        TextureRef GetBrushTexture();

        bool SmoothBrush { get; }

        void SetBrushDisplayColourIndex(int _colourIndex);

        void SetBrushDrawPosition(int _px, int _py);

        void MakeBrushFromSelection();

        void CommitBitmapEdit(irect _region);

        /// <summary>
        /// Returns the image reference of the brush that is now set.
        /// </summary>
        ImageRef SetBrush(BitmapBrush _brush, bool _bNewBrushSelected = false);
        void AddCustomBrush();

        /// <summary>
        /// Index 0 is the primary colour. The flags control whether listeners are notified and
        /// whether the change goes into the undo history.
        /// </summary>
        void SetDrawColour(Colour _colour, int _index, bool _bThrowEvent = true, bool _bRecordHistory = true);

        void PickColourAt(int _px, int _py, int _colourIndex, bool _bCompositeImage = true, bool _bRecordHistory = true);

        GUIBase GUIContainer { get; }
        
        void ShowContextMenu(SolbeTec.GUI.Gadgets.ContextMenu _menu);

        void EnableEraseMode(int _buttonIndex, bool _bEnable);
        
        Bitmap8 SelectionMask { get; }
        irect SelectionMaskRegion { get; }
        bool PointInSelection(int _px, int _py);
        /// <summary>
        /// bClear asks for the mask to be cleared before it is handed back.
        /// </summary>
        Bitmap8 RequestSelectionMask(bool bClear);
        void UpdateSelectionMask(irect _changedRect, bool _bRecordHistory = true);
        void CancelCurrentSelection();

        TextureRef SelectionLineTexture { get; }

        // Effect Processing
        void EffectUpdated();
        void EffectCancel();
        void EffectApply();

        ipoint GetSnapInterval();

        GMSprite SpriteResource { get; }

        void RequestCursor(string _cursorName);

        // Move selection handling - provided by active selection tool
        void PickupSelection(float _posx, float _posy);
        void MoveSelection(float _posx, float _pos);
        void DropSelection();

        // Notification - provided by active editing tool
        void ToolSplitModeChanged(int _mode);

        bool IsAnimating { get; }

        /// <summary>
        /// Gives focus to the specified GUI gadget
        /// </summary>
        /// <param name="_gadget"></param>
        void SetFocusGadget(GUIBase _gadget);
    }
}
