using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.ToolPanels
{
	/// <summary>
	/// Brush selection and sizing as driven by the editor.
	/// </summary>
	internal interface IBrushToolPanel
	{
		void SetCustomBrush(ImageRef _brushImg, BitmapBrush _brush);
		void AdjustBrushSize(int _sizeIncrement, bool _bSmooth);
		void SetBrushSize(int _pixelWidth, bool _bSmooth);

		// WARNING!! only call on stack pop for the custom brush
		void SelectPixelBrush();
		void ToggleSelectionBrush();

		bool RemoveCustomBrush(GUIBase _gadget);
	}
}
