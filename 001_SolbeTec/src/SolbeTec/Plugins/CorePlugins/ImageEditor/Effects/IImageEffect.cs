/*
 * Contract for image editor effects. It covers menu metadata, which layers are targeted, an
 * optional settings panel, activation state, and ApplyEffect, which writes a source image to a
 * destination given a Bitmap8 mask.
 */
using SolbeTec.GUI;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Effects
{
	internal enum eLayerTargetType
	{
		Selected,
		Visible,
		All
	}
	interface IImageEffect
	{
		string EffectName { get; }
		string MenuPath { get; }

		eLayerTargetType LayerTargetType { get; }

		GUIBase CreateSettingsPanel();

		bool ShowPreview { get; }
		bool ApplyToAllFrames { get; }

		void ApplyEffect(Bitmap32 _srcImage, Bitmap32 _destImage, Bitmap8 _mask);

		void Initialise(IImageEditor _hostEditor, ModulePackage _package);

		void Activate();
		void Deactivate();

		void SetInProgress(bool _bInProgress, bool _bPreview = false);
	}
}
