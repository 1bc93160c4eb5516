/*
 * Supplies brushes that load asynchronously and signal completion through a callback, fetched by
 * preset and scale or by size.
 */
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.ToolPanels
{
	internal delegate void BrushPluginLoadCallback();

	interface IBrushPlugin
	{
		int Priority { get; }
		void LoadBrushes(BrushPluginLoadCallback _completeDel );	//async brush loader
		BitmapBrush GetBrush(int _nPreset, int _scale, bool _bSmooth);
		BitmapBrush GetBrush(int _size, bool _bSmooth);
		int BrushCount { get; }
	}
}
