using SolbeTec.GUI;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Effects
{
	internal enum eLayerTargetType
	{
		Selected = 0,
		Visible = 1,
		All = 2
	}
	internal interface IImageEffect
	{
		string EffectName { get; }

		// Used to decide where in the menu list, the menu option should appear in the Image Editor - e.g. "Layer"
		string MenuPath { get; }

		// Used to decide where we will apply to or what composite bitmap we need for source display in the effect - e.g. "Background"
		eLayerTargetType LayerTargetType { get; }

		// create a gui dialog with all the necessary setup info
		// Must destroy the gadget itself and you must keep the tab control alive until you call destroy
		GUIBase CreateSettingsPanel();

		// Used to decide whether we should take a copy of the SOURCE composite and allow Image editor to
		// do a preview, for effects that take a long time we should disable this flag and handle 
		bool ShowPreview { get; }		// this is allowed to be set to false

		// Used to decide whether we will apply to all frames
		// If false an effect will only be applied to a single frame
		// if true, some code must set it via info
		bool ApplyToAllFrames { get; }

		// intitial submission of images to whatever effect needs at 
		// the setting up point, may have up to 3 images
		// 0 is the base sprite composite image
		// 1 is the layer source image (if applicable)
		// 2 is an optional mask (if applicable)
		void ApplyEffect(Bitmap32 _srcImage, Bitmap32 _destImage, Bitmap8 _mask);

		void Initialise(IImageEditor _hostEditor, ModulePackage _package);
		void Activate();
		void Deactivate();

		// Shows to the effect whether we are processing the bulk of the image
		// this allows the effect to display a busy indicator etc. We can then revert
		// when false is called.
		// Expects to be blocking turning on/off the flag with no window message
		// handling etc giving a staged process of X percent of the image until
		// done. Where the progress window code manages these exchanges at intervals.
		void SetInProgress(bool _bInProgress, bool _bPreview = false);
	}
}
