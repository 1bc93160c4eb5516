/*
 * Stores a one-byte-per-pixel image in a row-major array where pixel (x, y) sits at index
 * y*Width+x. It can be built empty, around a caller's array, or from the alpha byte of each
 * Bitmap32 pixel, and supports clearing, region copy and paste, saturating add and subtract of
 * another bitmap, inversion and the bounding box of non-zero bytes. DrawLine walks a Bresenham
 * line and stamps a brush bitmap at each step through DrawBrushMask, which relies on CalcRegion to
 * clip the stamp and find matching start offsets in both buffers.
 */
using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.ImageEditor.Data;

public class Bitmap8
{
	
	public int Width => m_width;

	public int Height => m_height;

	public byte[] Data => m_data;

	public Bitmap8( int _width, int _height )
	{
		m_width = _width;
		m_height = _height;
		m_data = new byte[_width * _height];
	}

	public Bitmap8( int _width, int _height, byte [] _data )
	{
		m_width = _width;
		m_height = _height;
		// The caller's array is kept and shared, not copied, when its length matches; otherwise it
		// is ignored and a zeroed buffer of the right size is used.
		if ( (_width * _height) == _data.Length )
			m_data = _data;
		else
			m_data = new byte[_width * _height];
	}

	public unsafe Bitmap8( Bitmap32 _bm )
	{
		m_width = _bm.Width;
		m_height = _bm.Height;
		m_data = new byte[m_width * m_height];

		// Reads the source as the same Width*Height run of pixels and keeps only each pixel's
		// alpha byte.
		fixed ( uint *srcP_ = _bm.Data )
		fixed ( byte *dstP_ = m_data )
		{
			uint *srcP = srcP_;
			byte *dstP = dstP_;

			for ( int i=0; i<m_data.Length; ++i )
			{
				var pix = (Bitmap32.SPixel*)srcP;
				*dstP = pix->a;

				++srcP;
				++dstP;
			}
		}
	}

	public void Clear()
	{
		Array.Clear( m_data, 0, m_data.Length );
	}

	//
	// Set a pixel to the specified value
	//
	public void SetPixel( byte _val, int _px, int _py )
	{
		// Out-of-range coordinates are silently ignored rather than thrown on.
		if ( _py >= Height || _px >= Width || 0 > _px || 0 > _py )
			return;

		m_data[_py * Width + _px] = _val;
	}

	//
	// Helpers
	//
	public unsafe void ClearRegion( byte _value, irect _region = null )
	{
		// A null region means the whole image.
		if ( null == _region ) 
			_region = new irect( 0, 0, m_width, m_height );

		irect actRegion = ImageUtils.ClampRegion( _region, m_width, m_height, false );
		if ( actRegion.w <= 0 || actRegion.h <= 0 )
			return;

		int h = actRegion.h;
		int w = actRegion.w;
		
		fixed ( byte *cur = m_data )
		{
			byte *dest = cur + actRegion.x + actRegion.y * m_width;

			for ( int y = 0; y < h; ++y )
			{
				for ( int x = 0; x < w; ++x )
				{
					*dest++ = _value;
				}
				// Skips from just past the region's right edge to its left edge on the next row;
				// with width 10, x=2 and w=3, the pointer is at column 5 and moves 7 to reach
				// column 2 of the next row.
				dest += (m_width - w);
			}
		}
		
		return;
	}

	public unsafe void CopyRegion( Bitmap8 _src, irect _region = null )
	{
		// Without a region the whole buffer is copied, so _src must hold at least as many bytes as
		// this bitmap.
		if ( null == _region )
		{
			Array.Copy( _src.Data, this.Data, this.Data.Length );
			return;
		}

		irect actRegion = ImageUtils.ClampRegion( _region, m_width, m_height, false );
		if ( actRegion.w <= 0 || actRegion.h <= 0 )
			return;

		int h = actRegion.h;
		int w = actRegion.w;

		// Data flows from _src into this bitmap; both pointers start at the same (x, y) and step
		// by this bitmap's width, so _src is read with this bitmap's row length.
		fixed ( byte *srcP_ = this.Data )
		fixed ( byte *dstP_ = _src.Data )
		{
			byte *dest = srcP_ + actRegion.x + actRegion.y*m_width;
			byte *src = dstP_ + actRegion.x + actRegion.y*m_width;

			for ( int y = 0; y < h; ++y )
			{
				for ( int x = 0; x < w; ++x )
				{
					*dest = *src;
					++dest;
					++src;
				}
				dest += (m_width - w);
				src += (m_width - w);
			}
		}
		
		return;
	}

	public Bitmap8 CopyRegion( irect _region )
	{
		// The region is not clamped, so it must lie inside the image; an empty region returns
		// null.
		if ( _region.w <= 0 || _region.h <= 0 )
			return null;

		byte []data = new byte[_region.w * _region.h];

		int srcIdx = _region.y * m_width + _region.x;
		int dstIdx = 0;
		for ( int y=0; y<_region.h; ++y )
		{
			Buffer.BlockCopy( m_data, srcIdx, data, dstIdx, _region.w );
			srcIdx += m_width;
			dstIdx += _region.w;
		}

		return new Bitmap8( _region.w, _region.h, data );
	}

	public bool PasteBitmap( ipoint _pos, Bitmap8 _srcImg )
	{
		// Clamp it to our bounds
		irect inRect = new irect( _pos.x, _pos.y, _srcImg.Width, _srcImg.Height );

		int srcIdx = 0;
		int dstIdx = _pos.x + m_width*(_pos.y);
		// Pastes only when the whole source fits; any overhang returns false and writes nothing.
		if ( inRect.x < 0 || inRect.x + inRect.w > m_width )
			return false;
		if ( inRect.y < 0 || inRect.y + inRect.h > m_height )
			return false;
		if ( inRect.w <= 0 || inRect.h <= 0 )
			return false;

		for ( int yy=0; yy<inRect.h; ++yy )
		{
			Buffer.BlockCopy( _srcImg.m_data, srcIdx, this.m_data, dstIdx, inRect.w );
			srcIdx += _srcImg.Width;
			dstIdx += m_width;
		}

		return true;
	}

	public unsafe void AddMask( Bitmap8 _mask )
	{
		fixed ( byte *srcP_ = this.Data )
		fixed ( byte *addP_ = _mask.Data )
		{
			byte *src = srcP_;
			byte *add = addP_;

			for ( int y=0; y<m_height; ++y )
			{
				for ( int x=0; x<m_width; ++x )
				{
					// Saturating add per byte, for example 200 + 100 gives 255; both buffers are
					// walked over this bitmap's size.
					int val = *src + *add;
					if ( val > 0xff )
						val = 0xff;

					*src = (byte)val;

					++src;
					++add;
				}
			}
		}
	}

	public unsafe void SubtractMask( Bitmap8 _mask )
	{
		fixed( byte *srcP_ = this.Data )
		fixed( byte *subtractP_ = _mask.Data )
		{
			byte *src = srcP_;
			byte *subtract = subtractP_;

			for ( int y=0; y<m_height; ++y )
			{
				for ( int x=0; x<m_width; ++x )
				{
					// Saturating subtract, for example 50 - 80 gives 0.
					int val = *src - *subtract;
					if ( val < 0 )
						val = 0;

					*src = (byte)val;

					++src;
					++subtract;
				}
			}
		}
	}

	public unsafe irect CalcMaskRegion()
	{
		// Right and bottom start at 0 and grow while left and top start from this rectangle and
		// shrink, so with no non-zero byte right and bottom stay 0.
		irect outRegion = new irect( m_width, m_height, 0, 0 );
		int right = 0;
		int bottom = 0;
		int left = outRegion.left;
		int top = outRegion.top;
		fixed ( byte *maskP_ = Data )
		{
			byte *mask = maskP_;
			for ( int yy=0; yy<Height; ++yy )
			{
				for ( int xx=0; xx<Width; ++xx )
				{
					if ( 0 != *mask )
					{
						left = Math.Min( left, xx );
						// Right and bottom are exclusive: a single set byte at (3, 5) gives left
						// 3, top 5, right 4, bottom 6.
						right = Math.Max( right, xx+1 );

						top = Math.Min( top, yy );
						bottom = Math.Max( bottom, 1+yy );
					}

					++mask;
				}
			}
		}

		outRegion.left = left;
		outRegion.top = top;
		outRegion.right = right;
		outRegion.bottom = bottom;

		return outRegion;
	}

	public unsafe void Invert()
	{
		fixed( byte *srcP_ = this.Data )
		{
			byte *src = srcP_;

			for ( int i=0; i<this.Data.Length; ++i )
			{
				*src = (byte)(0xff - *src);
				
				++src;
			}
		}
	}

	public Bitmap8 Clone()
	{
		// The buffer is copied, so the clone and this bitmap change independently.
		byte []clone = (byte[])m_data.Clone();
		return new Bitmap8( Width, Height, clone );
	}

	public bool DrawLine( ipoint _startPos, ipoint _endPos, Bitmap8 _lineBrush, byte _writeVal )
	{
		bool bRet = false;

		ipoint dist = new ipoint( _endPos.x - _startPos.x, _endPos.y - _startPos.y );
		// incX and incY are the sign of each delta: -1, 0 or 1.
		int incX = (dist.x>0?1:0) - (dist.x<0?1:0);
		int incY = (dist.y>0?1:0) - (dist.y<0?1:0);
		
		// Distances are doubled so the half-step start of the error term stays an integer.
		dist.x = Math.Abs(dist.x)<<1;
		dist.y = Math.Abs(dist.y)<<1;

		ipoint cur = new ipoint( _startPos );
		// The brush is centred on each line point by offsetting half its size; the start point is
		// stamped before the loop.
		ipoint brushOffset = new ipoint( _lineBrush.Width/2, _lineBrush.Height/2 );
		bRet |= DrawBrushMask( new ipoint( _startPos.x - brushOffset.x, _startPos.y - brushOffset.y ), _lineBrush, _writeVal );

		// main loop
		if ( dist.x >= dist.y ) 
		{
			// for slopes smaller than 1
			int err = dist.y - (dist.x>>1);			// assumes >> will get us floor(dist.x/2)
			// Trace for (0,0) to (4,2): dist becomes (8,4) and err starts at 0, and the stamps
			// land at (1,1), (2,1), (3,2) and (4,2).
			while ( cur.x != _endPos.x ) 
			{
				// check error term
				if ( err >= 0 ) 
				{
					// move in x and y
					if ( err > 0 || incX > 0 ) 
					{
						// On a tie, with err equal to 0, the minor axis moves only when the major
						// axis moves in the positive direction.
						err -= dist.x;
						cur.y += incY;
					}
				}
							
				// update error term
				err += dist.y;
				
				// and move in x
				cur.x += incX;

				bRet |= DrawBrushMask( new ipoint( cur.x - brushOffset.x, cur.y - brushOffset.y ), _lineBrush, _writeVal );
			}
		}
		else 
		{
			// for slopes greater than 1
			int err = dist.x - (dist.y>>1);		// assumes >> will get floor(something/2)

			while ( cur.y != _endPos.y ) 
			{
				// check error term
				if ( err >= 0 ) 
				{
					// move in x and y
					if ( err > 0 || incY > 0 ) 
					{
						err -= dist.y;
						cur.x += incX;
					}
				}
							
				// update error term
				err += dist.x;
					
				// and move in y
				cur.y += incY;

				bRet |= DrawBrushMask( new ipoint( cur.x - brushOffset.x, cur.y - brushOffset.y ), _lineBrush, _writeVal );
			}
		}

		// True when at least one stamp overlapped the image.
		return bRet;
	}

	private unsafe bool DrawBrushMask( ipoint _pos, Bitmap8 _srcImg, byte _writeVal )
	{
		// Determine the regions we'll be working on - clipped to the destination image
		int srcIdx, dstIdx;
		// Stamps that fall entirely off the image produce an empty region and are skipped.
		irect inRect = CalcRegion( _pos.x, _pos.y, _srcImg.Width, _srcImg.Height, out srcIdx, out dstIdx );
		if ( inRect.w <= 0 || inRect.h <= 0 )
			return false;

		fixed ( byte *src_ = _srcImg.Data )
		fixed ( byte *dst_ = m_data )
		{
			int yCt = inRect.h;
			int xCt = inRect.w;
			byte *src = src_ + srcIdx;
			byte *dst = dst_ + dstIdx;

			for ( int y=0; y<yCt; ++y )
			{
				for ( int x=0; x<xCt; ++x )
				{
					// Only non-zero brush bytes write, and they write _writeVal rather than the
					// brush value.
					if ( *src != 0 )
					{
						*dst = _writeVal;
					}

					++src;
					++dst;
				}

				dst+=(m_width-xCt);
				// Each pointer advances by its own row length, because the brush and the image
				// differ in width.
				src+=(_srcImg.Width-xCt);
			}
		}

		return true;
	}

	private irect CalcRegion( int _x, int _y, int _w, int _h, out int srcOffs, out int destOffs )
	{
		int left = _x;
		int top = _y;
		int right = left + _w;
		int bottom = top + _h;

		srcOffs = 0;
		if ( left < 0 )
		{
			// Clipping on the left or top moves the source start forward; for _x = -2, _y = -1 and
			// _w = 5 the offset becomes 2 + 5 = 7 and the destination starts at index 0.
			srcOffs -= left;
			left = 0;
		}
		if ( top < 0 )
		{
			srcOffs -= top*_w;
			top = 0;
		}
		destOffs = left + m_width*top;

		// Right and bottom overhang only shortens the copy and needs no source offset.
		if ( right > m_width )
			right = m_width;
		if ( bottom > m_height )
			bottom = m_height;

		return new irect( left, top, right, bottom, false );
	}

	private int m_width;
	private int m_height;
	private byte[] m_data;
}
