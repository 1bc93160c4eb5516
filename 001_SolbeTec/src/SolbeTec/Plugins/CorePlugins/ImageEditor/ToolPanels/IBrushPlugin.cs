/*
 * Contracts between image editor tool panels and brush sources. IBrushPlugin loads its brushes,
 * reports completion through a callback, and then serves brushes either by preset index and scale
 * or by size. IBrushToolPanel and IColourSelectToolPanel let other code change the brush and
 * erase-mode indicator shown on those panels.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.ToolPanels
{
	internal delegate void BrushPluginLoadCallback();

	/// <summary>
	/// Interface for plugins that provide custom and automatically generated brushes
	/// for the image editor
	/// </summary>
	interface IBrushPlugin
	{
        int Priority { get; }
		void LoadBrushes(BrushPluginLoadCallback _completeDel);

		BitmapBrush GetBrush(int _nPreset, int _scale, bool _bSmooth);
		BitmapBrush GetBrush(int _size, bool _bSmooth);

        int BrushCount { get; }
	}

	interface IBrushToolPanel
	{
		void SetCustomBrush(ImageRef _brushImg, BitmapBrush _brush);
		void AdjustBrushSize(int _sizeIncrement, bool _bSmooth);
		void SetBrushSize(int _pixelWidth, bool _bSmooth);

		void SelectPixelBrush();

		void ToggleSelectionBrush();

		bool RemoveCustomBrush(GUIBase _gadget);
	}

	interface IColourSelectToolPanel
	{
		void SetEraseModeIndicator(int _buttonIndex, bool _bEnable);
	}
}
