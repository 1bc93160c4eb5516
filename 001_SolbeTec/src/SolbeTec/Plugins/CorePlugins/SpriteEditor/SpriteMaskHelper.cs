/*
 * Builds collision mask textures for a sprite and writes them into a target TextureRef. One method
 * draws a black ellipse or diamond into the target through Scene's render-target stack, sized by a
 * box chosen from the sprite's bbox mode. The other two methods threshold pixel alpha against a
 * tolerance inside a rectangle, using either one texture or several merged together, and upload
 * the result as raw pixel data.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Utils;

#endregion // Using

namespace SolbeTec.Plugins.CorePlugins.SpriteEditor
{
	#region SpriteMaskHelper

	internal static class SpriteMaskHelper
	{
		#region Constants

		/// <summary>
		/// Passed to Scene.DrawEllipse as the smoothness argument when drawing ellipse masks.
		/// </summary>
		public const int MASK_ELLIPSE_SMOOTHNESS = 32;

		#endregion // Constants

		#region Mask methods

		public static void TextureByShapeTolerance(IList<TextureRef> _textures, GMSprite _sprite, TextureRef _textureRef)
		{
			if (_textures == null || !_textures.Any())
			{
				return;
			}

			if (_textureRef == null)
			{
				return;
			}

			irect bbox = null;

			switch (_sprite.bboxMode)
			{
				case eBboxMode.FullImage:
				{
					bbox = TextureHelper.CropSpriteByTolerance(_textures, _sprite.collisionTolerance);
					// The origin is forced to 0,0 and right and bottom each grow by one, so a crop
					// ending at column 9 gives a right edge of 10.
					bbox.top = 0;
					bbox.left = 0;
					bbox.right += 1;
					bbox.bottom += 1;
					break;
				}

				case eBboxMode.BoundingBox:
				case eBboxMode.Manual:
				{
					bbox = new irect(0, 0, _textureRef.width, _textureRef.height);
					break;
				}
			}

			// Draws go into _textureRef until the matching pop below, so the push and pop must
			// stay paired; collision kinds other than Ellipse and Diamond draw nothing.
			Scene.PushRenderTarget(_textureRef);

			switch (_sprite.collisionKind)
			{
				case eSpriteColKind.Ellipse:
				{
					var centre = bbox.Centre();

					// Each radius is half the box side rounded up, so a width of 7 gives a radius
					// of 4.
					Scene.DrawEllipse(
						centre.x,
						centre.y,
						(int)Math.Ceiling(bbox.w * 0.5F),
						(int)Math.Ceiling(bbox.h * 0.5F),
						MASK_ELLIPSE_SMOOTHNESS,
						Colour.Black
					);

					break;
				}

				case eSpriteColKind.Diamond:
				{
					Scene.DrawDiamond(bbox.x, bbox.y, bbox.w, bbox.h, Colour.Black);
					break;
				}
			}

			Scene.PopRenderTarget();
		}

		public static void TextureByAlphaTolerance(Texture _texture, uint _tolerance, TextureRef _textureRef, rect _bbox)
		{
			if (_texture == null)
			{
				return;
			}

			if (_textureRef == null)
			{
				return;
			}

			var texRaw		= _texture.ImageRef.Raw;
			var texNewRaw	= new uint[texRaw.Length];

			// x starts at -1 so the first increment yields 0; the index walks row by row and wraps
			// at the texture width.
			var x = -1;
			var y = 0;

			for (var i = 0; i < texNewRaw.Length; i++)
			{
				if (++x == _texture.width) { x = 0; y++; }

				if (_bbox.Contains(x, y))
				{
					// Alpha is the top byte: alpha at or below the tolerance becomes 0, and
					// anything higher becomes opaque black. Pixels outside the box stay 0.
					texNewRaw[i] = (uint)((byte)(texRaw[i] >> 24) <= _tolerance ? 0x00000000u : 0xFF000000u);
				}
			}

			var textureActual = _textureRef.GetActualTexture();

			textureActual.UpdateTextureData(
				0,
				texNewRaw
			);
		}

		public static void TextureByMergedAlphaTolerance(IList<TextureRef> _textures, uint _tolerance, TextureRef _textureRef, rect _bbox)
		{
			if (_textures == null || !_textures.Any())
			{
				return;
			}

			if (_textureRef == null)
			{
				return;
			}

			uint[] maskTexture			= null;
			var textures				= _textures.Select(_tex => _tex.GetActualTexture());

			foreach (var texture in textures)
			{
				// The mask is sized from the first texture. A pixel turns opaque if any texture's
				// alpha there exceeds the tolerance.
				if (maskTexture == null)
				{
					maskTexture = new uint[texture.ImageRef.Raw.Length];
				}

				var x				= -1;
				var y				= 0;
				
				for (var i = 0; i < texture.ImageRef.Raw.Length; i++)
				{
					if (++x == texture.width) { x = 0; y++; }

					if (_bbox.Contains(x, y) && ((byte)(texture.ImageRef.Raw[i] >> 24) > _tolerance))
					{
						maskTexture[i] = 0xFF000000;
					}
				}
			}

			// This is still null only when the sequence yielded no textures.
			if (maskTexture == null)
			{
				return;
			}

			var textureActual = _textureRef.GetActualTexture();

			textureActual.UpdateTextureData(0, maskTexture);
		}

		#endregion // Mask methods
	}

	#endregion // SpriteMaskHelper
}
