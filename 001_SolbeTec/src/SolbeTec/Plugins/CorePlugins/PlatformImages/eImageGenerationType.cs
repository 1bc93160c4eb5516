namespace SolbeTec.Plugins.CorePlugins.PlatformImages;

/// <summary>
/// How the image should be generated from a non-square image
/// </summary>
public enum eImageGenerationType
{
	/// <summary>
	/// KeepAspectRatio is zero and so is the default value.
	/// </summary>
	KeepAspectRatio,
	CropToFit,
	Stretch
}
