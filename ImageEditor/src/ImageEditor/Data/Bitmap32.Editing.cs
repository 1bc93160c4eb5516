using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.ImageEditor.Data
{
	/// <summary>
	/// Bitmap32: blending, masked pasting, the flood-fill pixel test, flip/mirror and rotation,
	/// as the tools, the selection and the line/ellipse/fill code call them.
	/// </summary>
	public partial class Bitmap32
	{
		/// <summary>
		/// Copies the _bounds area of _src; where _mask is given, only the pixels set in it, the
		/// rest stay transparent.
		/// </summary>
		public Bitmap32( Bitmap32 _src, Bitmap8 _mask, irect _bounds )
		{
			irect region = ImageUtils.ClampRegion( _bounds ?? new irect( 0, 0, _src.Width, _src.Height ), _src.Width, _src.Height );
			m_width		= Math.Max( region.w, 0 );
			m_height	= Math.Max( region.h, 0 );
			m_data		= new uint[m_width * m_height];

			bool masked = _mask != null && _mask.Width == _src.Width && _mask.Height == _src.Height;
			for( int y = 0; y < m_height; y++ )
			{
				int srcOffs = region.x + ( region.y + y ) * _src.Width;
				for( int x = 0; x < m_width; x++ )
				{
					if( !masked || _mask.Data[srcOffs + x] != 0 )
						m_data[x + y * m_width] = _src.m_data[srcOffs + x];
				}
			}
		}

		/// <summary>
		/// Blends _src over this bitmap at _pos. _alphaMask (this bitmap's size) keeps the highest
		/// source alpha already laid on each pixel, so a stroke stamping a soft brush many times
		/// reaches the brush's alpha and no more. Where _destMask is given, only its set pixels
		/// change. Returns false when _src does not overlap this bitmap.
		/// </summary>
		public bool BlendBitmap( ipoint _pos, Bitmap32 _src, Bitmap8 _alphaMask = null, Bitmap8 _destMask = null )
		{
			int srcOffs, destOffs;
			irect irect = CalcRegion( _pos.x, _pos.y, _src.Width, _src.Height, out srcOffs, out destOffs );
			if( irect.w <= 0 || irect.h <= 0 )
				return false;

			bool alphaMasked = MaskValid( _alphaMask );
			bool destMasked = MaskValid( _destMask );

			unsafe
			{
				fixed( uint* srcDataP=_src.m_data, destDataP=m_data )
				{
					for( int line = 0; line < irect.h; line++ )
					{
						SPixel* pSrc = (SPixel*)( srcDataP + srcOffs + line * _src.Width );
						SPixel* pDest = (SPixel*)( destDataP + destOffs + line * m_width );
						int maskOffs = destOffs + line * m_width;

						for( int column = 0; column < irect.w; column++, pSrc++, pDest++, maskOffs++ )
						{
							int srcAlpha = pSrc->a;
							if( srcAlpha == 0 )
								continue;
							if( destMasked && _destMask.Data[maskOffs] == 0 )
								continue;

							if( alphaMasked )
							{
								// Lay only what is above the alpha already laid here: blending a
								// second time with (s-m)/(255-m) gives the same as blending once with s.
								int laid = _alphaMask.Data[maskOffs];
								if( laid >= srcAlpha )
									continue;
								_alphaMask.Data[maskOffs] = (byte)srcAlpha;
								if( laid > 0 && srcAlpha <= 253 )
									srcAlpha = ( ( srcAlpha - laid ) * 255 ) / ( 255 - laid );
								if( srcAlpha == 0 )
									continue;
							}

							BlendPixel( pDest, pSrc->r, pSrc->g, pSrc->b, srcAlpha );
						}
					}
				}
			}
			return true;
		}

		// The blend ColourFill uses: opaque replaces, over opaque mixes the colour, else the
		// alphas combine.
		private static unsafe void BlendPixel( SPixel* _pDest, int _r, int _g, int _b, int _srcAlpha )
		{
			int dstAlpha = _pDest->a;
			if( _srcAlpha > 253 )
			{
				_pDest->r = (byte)_r;
				_pDest->g = (byte)_g;
				_pDest->b = (byte)_b;
				_pDest->a = (byte)_srcAlpha;
			}
			else if( dstAlpha > 253 )
			{
				int i = 255 - _srcAlpha;
				_pDest->r = (byte)( ( _srcAlpha * _r + i * _pDest->r ) / 255 );
				_pDest->g = (byte)( ( _srcAlpha * _g + i * _pDest->g ) / 255 );
				_pDest->b = (byte)( ( _srcAlpha * _b + i * _pDest->b ) / 255 );
			}
			else
			{
				int i = ( ( 255 - _srcAlpha ) * dstAlpha ) / 255;
				int combAlpha = _srcAlpha + i;
				_pDest->r = (byte)( ( _srcAlpha * _r + i * _pDest->r ) / combAlpha );
				_pDest->g = (byte)( ( _srcAlpha * _g + i * _pDest->g ) / combAlpha );
				_pDest->b = (byte)( ( _srcAlpha * _b + i * _pDest->b ) / combAlpha );
				_pDest->a = (byte)combAlpha;
			}
		}

		/// <summary>
		/// Pastes _srcImg at _pos through _destMask (only its set pixels change; none given, all
		/// do): blended over the image when _blend is set, else copied.
		/// </summary>
		public bool PasteBitmap( ipoint _pos, Bitmap32 _srcImg, Bitmap8 _destMask, bool _blend )
		{
			if( _blend )
				return BlendBitmap( _pos, _srcImg, null, _destMask );
			if( !MaskValid( _destMask ) )
				return PasteBitmap( _pos, _srcImg );

			int srcOffs, destOffs;
			irect irect = CalcRegion( _pos.x, _pos.y, _srcImg.Width, _srcImg.Height, out srcOffs, out destOffs );
			if( irect.w <= 0 || irect.h <= 0 )
				return false;

			for( int line = 0; line < irect.h; line++ )
			{
				for( int column = 0; column < irect.w; column++ )
				{
					if( _destMask.Data[destOffs + column] != 0 )
						m_data[destOffs + column] = _srcImg.m_data[srcOffs + column];
				}
				srcOffs += _srcImg.Width;
				destOffs += m_width;
			}
			return true;
		}

		/// <summary>
		/// Flood-fill test: does the pixel at _index match _sample? With no settings the colour
		/// must be equal; else the RGB distance squared and the alpha difference squared must each
		/// be within the tolerance squared (alpha not compared in colour-only mode), as the
		/// magic wand's non-contiguous pick does.
		/// </summary>
		internal bool PixelFillTest( Colour _sample, int _index, ToleranceSettings _tolerance )
		{
			uint px = m_data[_index];
			if( _tolerance == null )
				return px == _sample.Value;

			int difR = (int)( px & 0xff ) - _sample.red;
			int difG = (int)( ( px >> 8 ) & 0xff ) - _sample.green;
			int difB = (int)( ( px >> 16 ) & 0xff ) - _sample.blue;
			int difA = (int)( ( px >> 24 ) & 0xff ) - _sample.alpha;

			int tol = _tolerance.Tolerance * _tolerance.Tolerance;
			if( difR * difR + difG * difG + difB * difB > tol )
				return false;
			return _tolerance.bColourOnly || difA * difA <= tol;
		}

		/// <summary> Flips upside down the pixels set in _mask within its bounds (no mask: the whole bitmap); returns the area changed. </summary>
		public irect Flip( Bitmap8 _mask = null )
		{
			return FlipMirror( _mask, true );
		}

		/// <summary> Mirrors left to right the pixels set in _mask within its bounds (no mask: the whole bitmap); returns the area changed. </summary>
		public irect Mirror( Bitmap8 _mask = null )
		{
			return FlipMirror( _mask, false );
		}

		private irect FlipMirror( Bitmap8 _mask, bool _vertical )
		{
			Bitmap8 mask = MaskValid( _mask ) ? _mask : null;
			irect region = SelectionBounds( mask );
			if( region.w <= 0 || region.h <= 0 )
				return region;

			Bitmap32 copy = new Bitmap32( this, mask, region );
			int w = region.w;
			int h = region.h;
			for( int y = 0; y < h; y++ )
			{
				for( int x = 0; x < w; x++ )
				{
					int sx = _vertical ? x : w - 1 - x;
					int sy = _vertical ? h - 1 - y : y;
					int dest = region.x + x + ( region.y + y ) * m_width;
					// Selected pixels move; the ones they leave become transparent.
					if( mask == null || mask.Data[region.x + sx + ( region.y + sy ) * m_width] != 0 )
						m_data[dest] = copy.m_data[sx + sy * w];
					else if( mask.Data[dest] != 0 )
						m_data[dest] = 0;
				}
			}
			return region;
		}

		/// <summary>
		/// Rotates the pixels set in _mask (no mask: the whole bitmap) by _degrees, clockwise, into
		/// _rotated, a new bitmap of the rotated size; this bitmap is left as it is. Returns the
		/// area the pixels were taken from.
		/// </summary>
		public irect Rotate( float _degrees, Bitmap8 _mask, out Bitmap32 _rotated )
		{
			Bitmap8 mask = MaskValid( _mask ) ? _mask : null;
			irect region = SelectionBounds( mask );
			Bitmap32 copy = new Bitmap32( this, mask, region );

			float deg = _degrees % 360.0f;
			if( deg < 0 ) deg += 360.0f;
			int quarter = (int)( deg / 90.0f );
			if( deg != quarter * 90.0f )
			{
				_rotated = FreeRotate( copy, deg );
				return region;
			}

			int w = copy.Width;
			int h = copy.Height;
			_rotated = ( quarter & 1 ) == 0 ? new Bitmap32( w, h ) : new Bitmap32( h, w );
			for( int y = 0; y < h; y++ )
			{
				for( int x = 0; x < w; x++ )
				{
					uint px = copy.m_data[x + y * w];
					switch( quarter )
					{
						case 0: _rotated.m_data[x + y * w] = px; break;
						case 1: _rotated.m_data[( h - 1 - y ) + x * h] = px; break;
						case 2: _rotated.m_data[( w - 1 - x ) + ( h - 1 - y ) * w] = px; break;
						default: _rotated.m_data[y + ( w - 1 - x ) * h] = px; break;
					}
				}
			}
			return region;
		}

		// The bounds of the set pixels of _mask, clamped to the bitmap; no mask: the whole bitmap.
		private irect SelectionBounds( Bitmap8 _mask )
		{
			if( _mask == null )
				return new irect( 0, 0, m_width, m_height, true );
			return ImageUtils.ClampRegion( _mask.CalcMaskRegion(), m_width, m_height );
		}
	}
}
