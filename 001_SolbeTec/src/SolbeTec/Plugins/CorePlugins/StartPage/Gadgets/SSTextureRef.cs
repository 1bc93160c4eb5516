/*
 * Holds a TextureRef together with its width and height, copied at construction, plus an SSTexture
 * slot and the Supersampled and UseSupersampled flags, which start false.
 */
using SolbeTec.Resources;
using SolbeTec.Graphics;

using SolbeTec.Core.OS;
using SolbeTec.Core.Utils;


using Color = SolbeTec.Core.Utils.Color;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
	/* Actual supersampled texture sheet. */
	class SSTextureRef
	{

		public int width, height;
		public TextureRef Texture;
		public TextureRef SSTexture;
		public bool Supersampled = false;
		public bool UseSupersampled = false;

		public SSTextureRef(TextureRef _texture)
		{
			width = _texture.width;
			height = _texture.height;		
			Texture = _texture;
		}

	};
}
