/*
 * Stores a width-by-height image as a row-major array of packed 32-bit pixels, which SPixel
 * overlays as r, g, b and a bytes, and provides the editing operations on it: copying and pasting
 * regions, alpha erasing, fills, line and ellipse drawing, per-pixel operations,
 * premultiplication, scaling, trimming and rotation. Pixel (x, y) is at index y*Width + x, and the
 * rectangular operations walk rows by moving an offset or pointer forward by the bitmap width, the
 * pitch. Clipping is done either by ImageUtils.ClampRegion or by CalcRegion, which also returns
 * the start offsets into source and destination. Colour and brush fills first build a bitmap-sized
 * Bitmap8 mask with the scanline flood fill in GetFillMask and GetEndPoints, then call themselves
 * again with that mask as the selection. Several methods check that an optional Bitmap8 mask has
 * the bitmap's size and skip or ignore it otherwise.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.ImageEditor.Data
{		
	/// <summary>
	/// 32-bit bitmap format
	/// </summary>
	public partial class Bitmap32
	{		
		private int		m_width;
		private int		m_height;
		/// <summary>
		/// Row-major pixel storage of length m_width*m_height; it can be the caller's own array
		/// (see the constructor) and UpdatePixels replaces it with a new array.
		/// </summary>
		private uint[]	m_data;
		public int Width { get { return m_width; } }
		public int Height { get { return m_height; } }
		public int Area { get { return m_width * m_height; } }
		public uint[] Data { get { return m_data; } }
		
		/// <summary>
		/// Without data a zeroed (fully transparent) array is allocated. A supplied array of the
		/// right length is kept by reference, so later writes through either the caller's array or
		/// this bitmap show up in both.
		/// </summary>
		public Bitmap32 ( int _width, int _height, uint[] _data = null )
		{
			m_width		= _width;
			m_height	= _height;

            if (_data == null)
            {
                m_data = new uint[_width * _height];
            }
            else
            {
                // Example: 4x3 with a 10-element array gives 12 != 10, so the supplied array is
                // dropped and the bitmap starts zeroed after the assert.
                if (_width * _height != _data.Length)
                {
                    m_data = new uint[_width * _height];
                    SolbeTec.Core.Utils.YYDebug.Assert(false, "Bitmap32:data size dimension mismatch");
                }
                else
                {
                    m_data = _data;
                }
            }
		}
	
		/// <summary>
		/// Fills every pixel with the packed value of _colour.
		/// </summary>
		public Bitmap32 ( Colour _colour, int _width, int _height )
		{
			m_width		= _width;
			m_height	= _height;

			m_data = new uint[_width*_height];
			for( int i = 0; i < m_data.Length; i++ )
					m_data[i] = _colour.Value;
		}

        /// <summary>
        /// Allocates a fresh zeroed array of the current size rather than writing into the old one,
        /// so anyone still holding the previous Data array no longer sees this bitmap's pixels.
        /// </summary>
        public void UpdatePixels(uint[] _data)
        {
            m_data = new uint[m_data.Length];

            // Copies min(_data.Length, area) values: extra source values are ignored and a short
            // source leaves the remaining pixels zero.
            for (int i = 0; i < _data.Length; i++)
            {
                if (i >= m_data.Length)
                    break;

                m_data[i] = _data[i];
            }
        }

		public void Clear()
		{
			YYDebug.Assert( m_data != null, "Bitmap32:Data is null" );
			Array.Clear( m_data, 0, m_data.Length );
		}
		
		/// <summary>
		/// The region is clamped to the bitmap before clearing, so a rectangle partly outside only
		/// clears its visible part.
		/// </summary>
		public void ClearRegion( irect _region )
		{
			irect irect = ImageUtils.ClampRegion( _region, m_width, m_height );
			
			// Example: width 10 and a clamped region at (2,3) of 4x2 give start 32; entries 32..35
			// are cleared, then 42..45 after adding the pitch.
			int start = irect.x + irect.y * m_width;
			int width = irect.w;
			
			for( int line = 0; line < irect.h; line++ )
			{
				Array.Clear( m_data, start, width );
				start += m_width;
			}
		}
		
		public Bitmap32 Clone()
		{
			// Array.Clone copies the uint values, so the clone and this bitmap do not share pixel
			// storage.
			uint[] dataCopy = (uint[])m_data.Clone();
			return new Bitmap32( Width, Height, dataCopy );
		}
		
		/// <summary>
		/// Precondition: both bitmaps have the same size; the copy length is this bitmap's array
		/// length in bytes, four per pixel.
		/// </summary>
		public void CopyFrom( Bitmap32 _bitmap )
		{
			YYDebug.Assert( Width == _bitmap.Width && Height == _bitmap.Height );
			
			Buffer.BlockCopy( _bitmap.Data, 0, this.Data, 0, this.Data.Length * 4 );
		}
		
		/// <summary>
		/// Writes each channel of _srcImg scaled by the matching channel of _colour into this
		/// bitmap: dest = src*channel/255, truncated. Example: src red 200 with colour red 128
		/// gives 25600/255 = 100; a colour channel of 255 leaves the source channel unchanged.
		/// </summary>
		public void ColourModulateFrom( Bitmap32 _srcImg, Colour _colour )
		{
			YYDebug.Assert( _srcImg.Width == Width && _srcImg.Height == Height );
			
			// The assert is only diagnostic; a size mismatch returns here before any pointer walk.
			if( _srcImg.Data.Length != m_data.Length )
				return;

			unsafe
			{
				int red = _colour.red;
				int green = _colour.green;
				int blue = _colour.blue;
				int alpha = _colour.alpha;
				
				fixed( uint* srcDataP=_srcImg.Data, destDataP=m_data )
				{
					uint* pSrcD = srcDataP;
					uint* pDestD = destDataP;
					
					// Both arrays are walked as one continuous run of pixels, since source and
					// destination have the same pitch.
					for( int line = 0; line < m_height; line++ )
					{
						for( int column = 0; column < m_width; column++ )
						{
							SPixel* pixelSrc = (SPixel*)pSrcD;
							SPixel* pixelDest = (SPixel*)pDestD;

							pixelDest->r = (byte)( (pixelSrc->r * red)		/ 255);
							pixelDest->g = (byte)( (pixelSrc->g * green)	/ 255);
							pixelDest->b = (byte)( (pixelSrc->b * blue)		/ 255);
							pixelDest->a = (byte)( (pixelSrc->a * alpha)	/ 255);

							pSrcD++;
							pDestD++;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Returns a new bitmap holding a tightly packed copy of the region. A region that sticks
		/// out of the bitmap is clamped after the asserts, so the result can be smaller than
		/// requested.
		/// </summary>
		public Bitmap32 CopyRegion( irect _region )
		{
			// Assert: Region is within bitmap
			YYDebug.Assert( _region.x >= 0 && _region.x + _region.w <= m_width );
			YYDebug.Assert( _region.y >= 0 && _region.y + _region.h <= m_height );
			
			if( _region.x < 0 || _region.x + _region.w > m_width ||
					_region.y < 0 || _region.y + _region.h > m_height )
				_region = ImageUtils.ClampRegion( _region, m_width, m_height );

			uint[] pData = new uint[_region.w*_region.h];
			
			// Example: width 100 and region (10,5) of 20x3 start at 510; each row copies 80 bytes
			// and the source moves 100 pixels on while the destination moves 20.
			int srcStartOffs = _region.y*m_width + _region.x;	// Taking PITCH into account
			int destStartOffs = 0;
			
			for( int line = 0; line < _region.h; line++ )
			{
				Buffer.BlockCopy( m_data, srcStartOffs*4, pData, destStartOffs*4, _region.w*4 );
				srcStartOffs+=m_width;
				destStartOffs+=_region.w;
			}
			
			return new Bitmap32( _region.w, _region.h, pData );
		}

		// Just copies - doesn't really need to be a function...
		private static uint[] MakeArrayFromRegion( Bitmap32 _srcBitmap, irect _region )
		{
			// Assert: Region is within bitmap
			YYDebug.Assert( _region.x >= 0 && _region.x + _region.w <= _srcBitmap.Width );
			YYDebug.Assert( _region.y >= 0 && _region.y + _region.h <= _srcBitmap.Height );
			
			// Same row-by-row copy as CopyRegion but with no clamping, so the region must already
			// lie inside _srcBitmap.
			uint[] pData = new uint[_region.w*_region.h];
			
			int srcStartOffs = _region.y*_srcBitmap.Width + _region.x;	// Taking PITCH into account
			int destStartOffs = 0;
			
			for( int line = 0; line < _region.h; line++ )
			{
				Buffer.BlockCopy( _srcBitmap.Data, srcStartOffs*4, pData, destStartOffs*4, _region.w*4 );
				srcStartOffs += _srcBitmap.Width;
				destStartOffs += _region.w;
			}
			
			return pData;
		}
		
		/// <summary>
		/// Copies _srcImg with its top-left corner at _pos, clipped to this bitmap; pixels are
		/// overwritten, not blended. Returns false when nothing overlaps.
		/// </summary>
		public bool PasteBitmap( ipoint _pos, Bitmap32 _srcImg )
		{
			// Calc Intersecting rectangle
			int srcOffs=0;
			int destOffs=0;
			// CalcRegion returns the clipped rectangle plus srcOffs, the start inside _srcImg, and
			// destOffs, the start inside this bitmap.
			irect irect = CalcRegion( _pos.x, _pos.y, _srcImg.Width, _srcImg.Height, out srcOffs, out destOffs );
			
			if( irect.w <= 0 || irect.h <= 0 )
				return false;

			int w = irect.w;
			int h = irect.h;
			// Paste it...
			for( int line = 0; line < h; line++ )
			{
				Buffer.BlockCopy( _srcImg.m_data, srcOffs*4, m_data, destOffs*4, w*4 );
				// Rows advance by each bitmap's own width, since source and destination pitches
				// differ.
				srcOffs += _srcImg.Width;
				destOffs+= m_width;
			}
			
			return true;		
		}

		/// <summary>
		/// Copies a sub-rectangle of _srcImg to _destPos without clipping at the destination: if
		/// the clamped region does not fit completely, nothing is copied and false is returned.
		/// </summary>
		public bool PasteBitmapRegion( Bitmap32 _srcImg, irect _srcRegion, ipoint _destPos )
		{
			// clamp the incoming dimensions (no assert when pasting, I'm afraid)
			_srcRegion = ImageUtils.ClampRegion( _srcRegion, _srcImg.Width, _srcImg.Height );
			
			if( _destPos.x < 0 || _destPos.y < 0 || _destPos.x+_srcRegion.w > Width || _destPos.y+_srcRegion.h > Height )
				return false;
			
			// Start offsets in each bitmap's own row-major layout; example: region (3,2) in a
			// 50-wide source starts at 103.
			int srcOffs = _srcRegion.x + _srcRegion.y*_srcImg.Width;
			int destOffs = _destPos.x+_destPos.y*m_width;
			
			// Copy it
			int h = _srcRegion.h;
			int w = _srcRegion.w;
			for( int line = 0; line < h; line++ )
			{
				Buffer.BlockCopy( _srcImg.m_data, srcOffs*4, m_data, destOffs*4, w*4 );
				srcOffs+=_srcImg.Width;
				destOffs+= m_width;
			}
			
			return true;		
		}
		
		/// <summary>
		/// Sets the alpha byte of every pixel whose alpha is at least threshold; with the default
		/// threshold 0 every pixel gets the new alpha. Colour bytes are not changed.
		/// </summary>
		public void SetAlpha( int alpha, int threshold = 0 )
		{
			unsafe
			{
				fixed( uint* pdata=this.Data )
				{
					SPixel* ppix = (SPixel*) pdata;

					for( int i = 0; i < Height*Width; ++i )
					{
                        if(ppix->a>= threshold)
						    ppix->a=(byte)alpha;
                        ++ppix;
					}
				}
			}
		}
		
		/// <summary>
		/// A mask is usable only when present and exactly the bitmap's size; callers fall back to
		/// unmasked behaviour otherwise.
		/// </summary>
		private bool MaskValid( Bitmap8 _mask )
		{
			return _mask != null && (_mask.Width==m_width && _mask.Height==m_height);
		}
		
		// Removes the alpha of _src from the bitmap. _mask keeps the highest source alpha already
		// applied to each pixel, so only the part above it is taken away again.
		// A nearly opaque source pixel clears the destination alpha completely.
		public bool SubAlphaWithMask( ipoint _pos, Bitmap32 _src, Bitmap8 _mask, Bitmap8 _destMask )
		{
			// _mask must be bitmap-sized because it is indexed with the destination offsets; a
			// wrong size returns false before any pixel changes.
			YYDebug.Assert( (_mask.Width==Width && _mask.Height==Height) );
			
			if( _mask.Width != Width || _mask.Height != Height )
				return false;
			
			// Any intersection ??
			int srcOffs, destOffs;
			
			// Only the part of _src that overlaps this bitmap is processed; srcOffs and destOffs
			// point at the first overlapping pixel in each.
			irect irect = CalcRegion( _pos.x, _pos.y, _src.Width, _src.Height, out srcOffs, out destOffs );
			if( irect.w <= 0 || irect.h <= 0 )
				return false;
			
			// Without _destMask every overlapping pixel can be erased; with it, only pixels whose
			// _destMask byte is non-zero.
			if( _destMask == null )
			{
				unsafe
				{
					fixed( uint* srcDataP=_src.Data, destDataP=m_data )
					{
						uint* pSrcD = srcDataP+srcOffs;
						uint* pDestD = destDataP+destOffs;
						fixed( byte* maskDataP=_mask.Data )
						{
							byte* pMask = maskDataP+destOffs;
							
							for( int line = 0; line < irect.h; line++ )
							{
								for( int column = 0; column < irect.w; column++ )
								{
									SPixel* pixelSrc = (SPixel*)pSrcD;
									
									// No point if src fully transparent
									if( pixelSrc->a > 0 )
									{
										SPixel* pixelDest = (SPixel*)pDestD;

										if( 253 < pixelSrc->a )
										{
											pixelDest->a = 0;
											*pMask = 255;
										}
										else if( *pMask < pixelSrc->a )
										{
											// Only the increase over the alpha already applied
											// (*pMask) is subtracted. Example: dest alpha 200, src
											// alpha 100, mask 40: 200 > 100, so 60 is removed
											// giving 140, and the mask becomes 100, so stamping
											// the same src alpha again removes nothing.
											if( pixelDest->a > pixelSrc->a )
												pixelDest->a -= (byte)(pixelSrc->a - *pMask);
											else if( pixelDest->a < pixelSrc->a )
											{
												// Dest alpha below src alpha: the difference is
												// removed but the result is floored at 0. Example:
												// dest 50, src 120, mask 0 gives 50 - 120 < 0, so
												// alpha becomes 0. When dest equals src, alpha is
												// left alone but the mask is still raised.
												if( 0 < pixelDest->a - (byte)(pixelSrc->a - *pMask) )
													pixelDest->a -= (byte)(pixelSrc->a - *pMask);
												else
													pixelDest->a = 0;
											}
											*pMask = pixelSrc->a;
										}

										// Pixels erased to zero alpha also get black colour, so
										// fully transparent pixels are stored as 0.
										if( pixelDest->a == 0 )
											pixelDest->r = pixelDest->g = pixelDest->b = 0;
									}

									pSrcD++;
									pDestD++;
									pMask++;
								}
								
								// After each overlap row, skip the rest of the row: each pointer
								// moves by its own bitmap's width minus the overlap width.
								pDestD+=m_width-irect.w;
								pMask+=m_width-irect.w;
								pSrcD+=_src.Width-irect.w;
							}
						}
					}
				}
			}
			else	// If _destMask is set up, we need to use it differently
			{
				// _destMask is read with the same offsets as the bitmap, so it also has to match
				// the bitmap's size.
				YYDebug.Assert( _destMask.Width==Width && _destMask.Height==Height );
			
				if( _destMask.Width != Width || _destMask.Height != Height )
					return false;

					unsafe
					{
						fixed( uint* pSrcStart=_src.Data, pDestStart=m_data )
						{
							uint* pSrcD = pSrcStart+srcOffs;
							uint* pDestD = pDestStart+destOffs;
							fixed( byte* pDestMaskStart=_destMask.Data, pMaskStart=_mask.Data )
							{
								byte* pDestMask = pDestMaskStart+destOffs;
								byte* pMask = pMaskStart+destOffs;

								for( int line = 0; line < irect.h; line++ )
								{
									for( int column = 0; column < irect.w; column++ )
									{
										SPixel* pixelSrc = (SPixel*)pSrcD;
										SPixel* pixelDest = (SPixel*)pDestD;

										// Same alpha arithmetic as the unmasked branch, limited to
										// pixels inside _destMask; unlike that branch, colour
										// channels are left as they are when alpha reaches zero.
										if( *pDestMask != 0 /*área incluida en el mask*/ )
										{
											if( 253 < pixelSrc->a )
											{
												pixelDest->a = 0;
												*pMask = 255;
											}
											else if( *pMask < pixelSrc->a )
											{
												if( pixelDest->a > pixelSrc->a )
													pixelDest->a -= (byte)(pixelSrc->a - *pMask);
												else if( pixelDest->a < pixelSrc->a )
												{
													if( 0 < pixelDest->a - (byte)(pixelSrc->a - *pMask) )
														pixelDest->a -= (byte)(pixelSrc->a - *pMask);
													else
														pixelDest->a = 0;
												}
												// Update mask
												*pMask = pixelSrc->a;
											}
										}

										pSrcD++;
										pDestD++;
										pMask++;
										pDestMask++;
									}
									
									pDestD+=m_width-irect.w;
									pMask+=m_width-irect.w;
									pSrcD+=_src.Width-irect.w;
									pDestMask+=m_width-irect.w;
								}
							}
						}
					}
				}
				
			return true;
		}

		/// <summary> Turns every pixel with colour, or with alpha above the threshold, into the given colour
		/// and clears all other pixels.</summary>
		public void CreateMask( int _alphaThreshold = 0, Colour _colour = null )
		{
			// A null colour falls back to Colour.White.
			if( _colour == null ) _colour = Colour.White;
			unsafe
			{
				for( int i = 0; i < Height*Width; i++ ){
					fixed( uint* pdata=this.Data )
					{
						SPixel* ppix = (SPixel*) pdata + i;
						// A pixel with any non-zero colour channel is always kept, whatever its
						// alpha; only black pixels depend on the threshold. The alpha test is
						// strict, so the default threshold 0 keeps any alpha of 1 or more.
						if ( ppix->r > 0 || ppix->g > 0 || ppix->b > 0 )
						{
							ppix->r = (byte) _colour.red;
							ppix->g = (byte) _colour.green;
							ppix->b = (byte) _colour.blue;
							ppix->a = (byte) _colour.alpha;
						}
						else if ( ppix->a > _alphaThreshold ){
							ppix->r = (byte) _colour.red;
							ppix->g = (byte) _colour.green;
							ppix->b = (byte) _colour.blue;
							ppix->a = (byte) _colour.alpha;
						}
						else{
							ppix->r = ppix->g = ppix->b = ppix->a = 0;
						}
					}
				}
			}
		}

		/// <summary>
		/// Replaces each colour channel c with 255 - c, for example 30 becomes 225; alpha is
		/// inverted the same way only when invertAlpha is true.
		/// </summary>
		public void Invert( bool invertAlpha = false )
		{
			unsafe
			{
				if ( !invertAlpha )
				{
					for( int i = 0; i < Height*Width; i++ ){
						fixed( uint* pdata=this.Data )
						{
							SPixel* ppix = (SPixel*) pdata + i;
							ppix->r = (byte)(255 - ppix->r);
							ppix->g = (byte)(255 - ppix->g);
							ppix->b = (byte)(255 - ppix->b);
						}
					}
					return;
				}

				for( int i = 0; i < Height*Width; i++ ){
					fixed( uint* pdata=this.Data )
					{
						SPixel* ppix = (SPixel*) pdata + i;
						ppix->r = (byte)(255 - ppix->r);
						ppix->g = (byte)(255 - ppix->g);
						ppix->b = (byte)(255 - ppix->b);
						ppix->a = (byte)(255 - ppix->a);
					}
				}
			}
		}
		
		/// <summary>
		/// Writes one pixel; positions outside the bitmap are ignored silently.
		/// </summary>
		public void SetPixel( Colour _colour, ipoint pos, Bitmap8 _destMask )
		{
            if(pos.x>= Width || pos.y >= Height || 0 > pos.x || 0 > pos.y)
                return;
			
			// A usable mask blocks the write where its byte is zero; a null or wrongly sized mask
			// blocks nothing.
			bool isMasked = false;
			if( MaskValid( _destMask ) )
				isMasked |= _destMask.Data[pos.y*Width+pos.x] == 0;
			
			if( ! isMasked )
			{
				Colour destColour = new Colour( _colour );
				m_data[pos.y*Width+pos.x] = destColour.Value;
			}
		}
		
		/// <summary> Clear to a colour. </summary>
		public void ClearToColour( Colour _colour, irect _region = null, Bitmap8 _destMask = null )
		{
			// A valid mask hands the whole operation to ClearToColourMasked; with no mask, a null
			// region fills the entire bitmap.
			Colour col = new Colour( _colour );
			
			if( MaskValid(_destMask) )
			{
				ClearToColourMasked( col, _region, _destMask );
				return;
			}
			
			if( _region == null )
			{
				for( int i = 0; i < Height*Width; i++ )
					this.Data[i] = col.Value;
			}
			else
			{
				// Clamp to bitmap first...
				int srcOffs, destOffs;
				// The region goes through CalcRegion like a pasted bitmap, so negative left or top
				// is clipped and destOffs is the first visible pixel; srcOffs is not needed here.
				irect irect = CalcRegion( _region.left, _region.top, _region.w, _region.h, out srcOffs, out destOffs );
				if( irect.w <= 0 || irect.h <= 0 )
					return;
			
				unsafe
				{
					// There is an overlap - need to work out the affected rectangle
					fixed( uint* destDataP=m_data )
					{
						uint* pDest = destDataP+destOffs;
						
						int h = irect.h;
						int w = irect.w;
						for( int line = 0; line < h; line++ )
						{
							for( int column = 0; column < w; column++ )
									pDest[column] = col.Value;
				
							// Moves down one row using the bitmap pitch; only the first w pixels
							// of each row are written.
							pDest+=m_width;
						}
					}
				}
			}
		}
		
		// Same as above but only writes the pixels where the mask is set
		private void ClearToColourMasked( Colour _colour, irect _region, Bitmap8 _mask )
		{
			// Only called after MaskValid, so _mask has the bitmap's size and shares its indexing.
			if( _region == null )
			{
				for( int i = 0; i < Height*Width; i++ )
				{
					if( _mask.Data[i]!=0 )
						this.Data[i] = _colour.Value;
				}
			}
			else
			{
				// Clamp to bitmap first...
				int srcOffs, destOffs;
				irect irect = CalcRegion( _region.left, _region.top, _region.w, _region.h, out srcOffs, out destOffs );
				if( irect.w <= 0 || irect.h <= 0 )
					return;
			
				unsafe
				{
					// There is an overlap - need to work out the affected rectangle
					fixed( uint* destDataP=m_data )
					{
						fixed( byte* maskDataP=_mask.Data )
						{
							uint* pDest = destDataP+destOffs;
							byte* pMask = maskDataP+destOffs;
							
							int h = irect.h;
							int w = irect.w;
							for( int line = 0; line < h; line++ )
							{
								for( int column = 0; column < w; column++ )
									if( pMask[column] > 0 /*área a modificar del mask*/ )
										pDest[column] = _colour.Value;
							
								pDest+=m_width;
								pMask+=m_width;
							}
						}
					}
				}
			}
		}
	
		// Return clamped X,Y,Width,Height of area, and srcoffs is offset to from within _x/_y/_w/_h to start of overlapping rectangle,
		// and destOffs is start offset for blit in target bitmap.
		private irect CalcRegion( int _x, int _y, int _w, int _h, out int srcOffs, out int destOffs )
		{
			// Clips the rectangle (_x, _y, _w, _h) against this bitmap. Example on a 20x20 bitmap
			// with _x=-3, _y=-2, _w=10, _h=8: srcOffs = 3 + 2*10 = 23, dx and dy become 0,
			// destOffs = 0, and the right and bottom edges are 7 and 6.
			int dx = _x;
			int dy = _y;
			int xw = dx+_w;
			int xh = dy+_h;

			srcOffs = 0;
			if( dx < 0 )
			{
				srcOffs-=dx;
				dx=0;
			}
			
			if( dy < 0 )
			{
				// Skipped source rows are counted with _w, the width of the source being placed,
				// not this bitmap's width.
				srcOffs-=dy*_w;
				dy=0;
			}
			
			destOffs = dx+m_width*dy;
			
			// Right and bottom edges are limited to the bitmap; they are passed to irect as edges,
			// together with the clipped left and top.
			if( xw > m_width )
				xw = m_width;
			
			if( xh > m_height )
				xh = m_height;
			
			irect m_rRegion = new irect( dx, dy, xw, xh, false );
			
			return m_rRegion;
		}

		// Colour fill function
		// _startPos marks the start position
		// _fillColour is the colour to fill with
		// _tolerance is where/how we should be checking for edges
		// Returns the bounds of the area filled
		public irect ColourFill( ipoint _startPos, Colour _fillColour, ToleranceSettings _tolerance, bool _toSelection, Bitmap8 _selectionMask )
		{
			// A fully transparent fill colour changes nothing and reports an empty area.
			if( _fillColour.alpha==0 )
				return new irect(0,0,0,0);

			// Area touched may be anywhere!
			irect fillArea = new irect(0,0,m_width,m_height);

			// Two paths: with a selection, blend the colour into every selected pixel and return
			// the mask's extent; without one, flood fill from _startPos to get a bitmap-sized mask
			// and call this method again with that mask as the selection, so the second pass
			// always takes this branch.
			if( _toSelection && _selectionMask != null )
			{
				int srcOffs, destOffs;
				// A mask larger than the bitmap is clipped here; the pointer walk below steps mask
				// and bitmap with the same pitch.
				irect irect = CalcRegion( 0, 0, _selectionMask.Width, _selectionMask.Height, out srcOffs, out destOffs );
				// Clipped source area (to clamp incorrect masks in)
				if( irect.w <= 0 || irect.h <= 0 )
					return fillArea;
				// just apply partial alpha to all areas where selection mask isn't 0
				unsafe
				{
					fixed( uint* destDataP=m_data )
					{
						fixed( byte* maskDataP=_selectionMask.Data )
						{
							SPixel* pDest = (SPixel*) (destDataP+destOffs);
							byte* pMask = maskDataP+destOffs;

							int h = irect.h;
							int w = irect.w;
							for( int line = 0; line < h; line++ )
							{
								for( int column = 0; column < w; column++ )
								{
									if( *pMask!=0 )
									{
										// destalpha = 1-d(1-a), assuming transparency removes only the colour (ie. add)
										int	srcAlpha = _fillColour.alpha, dstAlpha = pDest->a;
										// Fill alpha 254 or 255 overwrites the pixel completely,
										// including alpha.
										if( srcAlpha>253 )	// Opaque
										{
											pDest->r=(byte)_fillColour.red;
											pDest->g=(byte)_fillColour.green;
											pDest->b=(byte)_fillColour.blue;
											pDest->a=(byte)_fillColour.alpha;
										}
										else if( dstAlpha>253 )	// Over opaque area
										{
											// Over an opaque pixel only colour is mixed, weighted
											// by the fill alpha, and alpha stays as it was.
											// Example: fill alpha 128 and red 255 over red 0 gives
											// (128*255)/255 = 128.
											int i = 255-srcAlpha;
											pDest->r = (byte)((srcAlpha*_fillColour.red + i*pDest->r)/255);
											pDest->g = (byte)((srcAlpha*_fillColour.green + i*pDest->g)/255);
											pDest->b = (byte)((srcAlpha*_fillColour.blue + i*pDest->b)/255);
										}
										else
										{
											// General case: combined alpha = src + (255 -
											// src)*dst/255, and colour is the weighted average of
											// fill and old colour. Example: src 128, dst 100, fill
											// red 255 over red 0: i = 127*100/255 = 49, combAlpha
											// = 177, red = 128*255/177 = 184. combAlpha is at
											// least srcAlpha, which is non-zero here, so the
											// division is defined.
											int i = ((255-srcAlpha)*dstAlpha)/255;
											int combAlpha = srcAlpha + i;
											pDest->r = (byte)((srcAlpha*_fillColour.red + i*pDest->r)/combAlpha);
											pDest->g = (byte)((srcAlpha*_fillColour.green + i*pDest->g)/combAlpha);
											pDest->b = (byte)((srcAlpha*_fillColour.blue + i*pDest->b)/combAlpha);
											pDest->a = (byte)combAlpha;
										}
									}
									pDest++;
									pMask++;
								}
							
								pDest+=m_width-irect.w;
								pMask+=m_width-irect.w;
							}
						}
					}
				}
				// The reported area is the full extent of the selection mask, not the tight bounds
				// of the selected pixels.
				fillArea.left = 0;
				fillArea.right = _selectionMask.Width;
				fillArea.top = 0;
				fillArea.bottom = _selectionMask.Height;

				return fillArea;
			}
		
			// Get the Fill mask...
			Bitmap8 mask = GetFillMask( fillArea, _startPos, _tolerance, _selectionMask );
			
			// ...and fill it...
			return ColourFill( _startPos, _fillColour, _tolerance, true, mask );
		}


		// Fill mask functions for Colour Fill/Magic wand/Brush Fill
		// _startPos must be inside the bitmap!!!!!!!!!!!!
		public bool PointInBounds( ipoint _pt )
		{
			// True only for coordinates inside the bitmap; GetFillMask uses it to reject a
			// starting point outside.
			return (_pt.x >= 0 && _pt.x < m_width && _pt.y >= 0 && _pt.y < m_height);	
		}
		
		// Scanline flood fill: pushes fill "blocks" (line spans) rather than pixel points
		internal Bitmap8 GetFillMask( irect _area, ipoint _startPos, ToleranceSettings _tolerance, Bitmap8 _selectionMask = null )
		{
			// The mask starts all zero and has the bitmap's size; 255 marks filled pixels. An
			// out-of-range start returns it still empty.
			Bitmap8 mask = new Bitmap8( m_width, m_height );

			if( !PointInBounds( _startPos ) )
			{
				string error = string.Format( "GetFillMask: invalid starting position ({0},{1})", _startPos.x, _startPos.y );
				YYDebug.Assert( false, error );
				return mask;
			}

			// Get the number we need to match
			Colour sample = new Colour(m_data[_startPos.y*m_width + _startPos.x]);
			int line = _startPos.y;
			// Please do not objectify this into structs and stuff, this is a bit quicker
			Stack<KeyValuePair<int,LineData>> lineFillStack = new Stack<KeyValuePair<int,LineData>>();
			// Per row, the span most recently pushed for it; each push creates a new list,
			// replacing any earlier span recorded for that row. It stops the same span being found
			// again from neighbouring rows.
			Dictionary<int,List<LineData>> filledLines = new Dictionary<int, List<LineData>>();
			LineData inLine;
			// Push the first asking point.
			if( GetEndPoints( _startPos, sample, _tolerance, _selectionMask, out inLine ) )
			{
				lineFillStack.Push( new KeyValuePair<int,LineData>( line, inLine ) );
				filledLines[line] = new List<LineData>();
				filledLines[line].Add( inLine );
			}
			// Work the stack of blocks down until none are left...
			while( lineFillStack.Count > 0 )
			{
				// Each entry is a row and a span whose start is inclusive and end exclusive; stack
				// order makes the fill depth-first.
				KeyValuePair<int,LineData> line_And_LineData = lineFillStack.Pop();

				line = line_And_LineData.Key;
				int start = line_And_LineData.Value.start;
				int end = line_And_LineData.Value.end;

				// Don't want them to fill to this area as well
				int prevLine = line-1;
				int nextLine = line+1;

				// Fill the mask
				unsafe
				{
					fixed( byte* maskDataP=mask.Data )
					{
						// Marks the whole span in the mask with one pointer run.
						byte* filledLinePixel = maskDataP+(line*m_width+start);
						for( int x = start; x < end; x++ )
							*filledLinePixel++ = 255;
					}
				}
				for( int x = start; x < end; x++ )
				{
                    // For every pixel of the span, the row above is searched only where the mask
                    // is still empty there and x is not within the recorded span of that row; the
                    // end test is inclusive, one pixel wider than the span itself.
                    if( -1 < prevLine && mask.Data[prevLine*m_width + x] == 0 )
					{
						bool gotPointAlready = false;

						List<LineData> valueList;
						if( filledLines.TryGetValue( prevLine, out valueList ) )
							foreach( LineData xCoord in valueList )
								if( x >= xCoord.start && x <= xCoord.end )
								{
									gotPointAlready = true;
									break;
								}

						// A new seed on the neighbouring row expands to its full matching span at
						// once, so each span is pushed rather than each pixel.
						if( !gotPointAlready && GetEndPoints( new ipoint(x,prevLine), sample, _tolerance, _selectionMask, out inLine ) )
						{
							lineFillStack.Push( new KeyValuePair<int,LineData>(prevLine, inLine) );
							filledLines[prevLine] = new List<LineData>();
							filledLines[prevLine].Add( inLine );
						}
					}

					// Same test for the row below, bounded by the bitmap height.
					if( m_height > nextLine && mask.Data[nextLine*m_width + x] == 0 )
					{
						bool gotPointAlready = false;

						List<LineData> valueList;
						if( filledLines.TryGetValue( nextLine, out valueList ) )
							foreach( LineData xCoord in valueList )
								if( x >= xCoord.start && x <= xCoord.end )
								{
									gotPointAlready = true;
									break;
								}

						if( !gotPointAlready && GetEndPoints( new ipoint(x, nextLine), sample, _tolerance, _selectionMask, out inLine ) )
						{
							lineFillStack.Push( new KeyValuePair<int,LineData>(nextLine, inLine) );
							filledLines[nextLine] = new List<LineData>();
							filledLines[nextLine].Add( inLine );
						}
					}
				}
				
				// Widens _area to cover each processed span; since irect is a reference type, this
				// changes the caller's rectangle.
				_area.left = Math.Min( _area.left, start );
				_area.right = Math.Max( _area.right, end );
				_area.top = Math.Min( _area.top, line );
				_area.bottom = Math.Max( _area.bottom, line );
			}
			return mask;
		}


		// Pass it a sample point in the dest image and the colour to match; the start and end
		// points of the matching span are returned in _endpoint: the return value is true if valid.
		internal bool GetEndPoints( ipoint _pos, Colour _bgrToCheck, ToleranceSettings _tolerance, Bitmap8 _mask, out LineData _endpoint )
		{
			// Starts both ends at -1, which is the marker for not found.
			_endpoint.start = -1;
			_endpoint.end = -1;

			// Positions outside the bitmap return false with the span still at -1.
			if( 0 > _pos.x || 0 > _pos.y || m_width <= _pos.x ||	m_height <= _pos.y )
				return false;

			int start = -1;
			int end = -1;
 
			int xPos = _pos.x;
			int yPos = _pos.y;
 
			// If tolerance is nil, we're only checking for pixel colour match
			if( _tolerance == null )
			{
				// Scans left until the first pixel that stops the fill; start is the pixel after
				// it. Example on a row A A B A A A B A with x = 4: the scan stops at x = 2, so
				// start = 3.
				for( int x = xPos; x > -1; x-- )
				{
					// With no tolerance, a pixel stops the scan when _mask is given and its byte
					// there is non-zero, or when its packed value differs from the sample.
					if( _mask != null && _mask.Data[yPos * m_width + x] != 0 || ( _bgrToCheck.Value != m_data[yPos * m_width + x] ) )
					{
						start = x + 1;
						break;
					}
				}
				// Special case that catches the _bgrToCheck match at the start of the line.
				if( start == -1 ) if( _mask != null && _mask.Data[yPos * m_width] != 0 || _bgrToCheck.Value == m_data[yPos * m_width] ) start = 0;
 
				// Scans right the same way; end is the stopping pixel itself, so it is exclusive.
				// In the example row the scan stops at x = 6, giving the span [3, 6). If the pixel
				// at _pos itself stops both scans, start is x+1 and end is x, which gives an empty
				// span.
				for( int x = xPos; x < m_width; x++ )
				{
					if( _mask != null && _mask.Data[yPos * m_width + x] != 0 || ( _bgrToCheck.Value != m_data[yPos * m_width + x] ) )
					{
						end = x;
						break;
					}
				}
				// And at the end of the line.
				if( end == -1 && ( _mask != null && _mask.Data[yPos * m_width + m_width - 1] != 0 || ( _bgrToCheck.Value == m_data[yPos * m_width + m_width - 1] ) ) ) end = m_width;
			}
			else
			{
				// Tolerance 0 without colour-only matching is passed on as null to PixelFillTest.
				// This branch never reads _mask.
				ToleranceSettings tolSet = _tolerance;

				if (tolSet != null)
					if (tolSet.Tolerance == 0 && !tolSet.bColourOnly)
						tolSet = null;
 
				for( int x = xPos; x > -1; x-- )
				{
					if( !PixelFillTest( _bgrToCheck, (yPos * m_width + x), tolSet ) )
					{
						start = x + 1;
						break;
					}
				}
				// Special case that catches the true at the start of the line.
				if( start == -1 && PixelFillTest( _bgrToCheck, yPos * m_width, tolSet ) )
					start = 0;
 
				for( int x = xPos; x < m_width; x++ )
				{
					if( !PixelFillTest( _bgrToCheck, (yPos * m_width + x), tolSet ) )
					{
						end = x;
						break;
					}
				}
				// And at the end of the line.
				if( end == -1 && PixelFillTest( _bgrToCheck, yPos * m_width + m_width - 1, tolSet ) )
					end = m_width;
			}
 
			// Only a span with both ends found is reported; otherwise the out values stay at -1.
			if( start != -1 && end != -1 )
			{
				_endpoint.start = start;
				_endpoint.end = end;
				return true;
			}
			return false;
		}
		// endof GetEndPoints()
		
		// Brush fill
		public irect BrushFill( ipoint _startPos, Bitmap32 _fillBrush, ToleranceSettings _tolerance, bool _toSelection, Bitmap8 _selectionMask )
		{
			// Used as the area argument for GetFillMask in the flood path; the selection path
			// builds its own result.
			irect imgArea = new irect();

			// With a selection, the brush is tiled across the whole bitmap from (0,0) in steps of
			// its own size, and BlendBitmap limits each tile to the selection mask.
			if( _toSelection && _selectionMask != null )
			{
				for( int y = 0; y < m_height; y+=_fillBrush.Height )
					for( int x = 0; x < m_width; x+=_fillBrush.Width )
						BlendBitmap( new ipoint(x,y), _fillBrush, null, _selectionMask );
				
				imgArea.left = 0;
				imgArea.right = _selectionMask.Width;
				imgArea.top = 0;
				imgArea.bottom = _selectionMask.Height;

				return imgArea;
			}

			// Without a selection, flood fill from _startPos and then recurse with the resulting
			// mask, which always takes the tiling branch above.
			Bitmap8 mask = GetFillMask( imgArea,  _startPos, _tolerance, _selectionMask );

			return BrushFill( _startPos, _fillBrush, _tolerance, true,  mask );
		}

		/// <summary>
		/// Stamps _lineBrush, centred on each point of a Bresenham line from _startPos to _endPos
		/// inclusive. isBlend picks BlendBitmap; otherwise SubAlphaWithMask erases with _alphaMask
		/// as its running mask and _selectionMask as its destination mask. Returns true when any
		/// stamp returned true.
		/// </summary>
		public bool DrawLine( ipoint _startPos, ipoint _endPos, Bitmap32 _lineBrush, Bitmap8 _alphaMask, Bitmap8 _selectionMask, bool isBlend = true)
		{
			bool result = false;

			// Bresenham everywhere in *some form* in drawing tool...

			ipoint delta = new ipoint( _endPos.x - _startPos.x, _endPos.y - _startPos.y );

			// Step direction on each axis: -1, 0 or 1.
			int stepX = ( ( delta.x > 0 ) ? 1 : 0 ) - ( ( delta.x < 0 ) ? 1 : 0 );
			int stepY = ( ( delta.y > 0 ) ? 1 : 0 ) - ( ( delta.y < 0 ) ? 1 : 0 );

			// Deltas are doubled so the half-pixel decision stays in integers.
			delta.x = Math.Abs(delta.x) << 1;
			delta.y = Math.Abs(delta.y) << 1;

			ipoint _head = new ipoint(_startPos);
			// Half the brush size, rounded down, so the brush centre sits on the line; a 5x5 brush
			// is shifted by (2,2).
			ipoint offset = new ipoint( _lineBrush.Width>>1, _lineBrush.Height>>1 );
			if (isBlend)
				 result |= BlendBitmap( new ipoint(_startPos.x-offset.x, _startPos.y-offset.y), _lineBrush, _alphaMask, _selectionMask );
			else
				result |= SubAlphaWithMask( new ipoint( _startPos.x - offset.x, _startPos.y - offset.y ), _lineBrush, _alphaMask, _selectionMask );
			// A single point is stamped once and the loop is skipped.
			if( _startPos == _endPos )
				return result;

			if( delta.x >= delta.y )
			{
				// X-major case. Example from (0,0) to (4,2): delta (8,4), deltaQ starts at 0, and
				// the stamps fall on (0,0), (1,1), (2,1), (3,2), (4,2).
				int deltaQ = delta.y - (delta.x>>1);
				while( _head.x != _endPos.x )
				{
					// On an exact tie (deltaQ == 0) the minor axis steps only when the major step
					// is positive.
					if( deltaQ >= 0 && ( deltaQ > 0 || stepX > 0 ) )
					{
						deltaQ-=delta.x;
						_head.y+=stepY;
					}
	
					deltaQ+=delta.y;
					_head.x+=stepX;
					if (isBlend)
						result |= BlendBitmap( new ipoint(_head.x-offset.x, _head.y-offset.y), _lineBrush, _alphaMask, _selectionMask );
					else
						result |= SubAlphaWithMask( new ipoint( _head.x - offset.x, _head.y - offset.y ), _lineBrush, _alphaMask, _selectionMask );
				}
			}
			else
			{
				int deltaQ = delta.x - (delta.y>>1);
				while( _head.y != _endPos.y )
				{
					if( deltaQ >= 0 && ( deltaQ > 0 || stepY > 0 ) )
					{
						deltaQ-=delta.y;
						_head.x+=stepX;
					}
   
					deltaQ+=delta.x;
					_head.y+=stepY;
					if (isBlend)
						result |= BlendBitmap( new ipoint(_head.x-offset.x, _head.y-offset.y), _lineBrush, _alphaMask, _selectionMask );
					else
						result |= SubAlphaWithMask( new ipoint( _head.x - offset.x, _head.y - offset.y ), _lineBrush, _alphaMask, _selectionMask );
				}
			}
			return result;
		}

		/// <summary>
		/// Traces the ellipse inside the box with corners _a and _b, and stamps _brush at four
		/// mirrored points per step through PasteBitmap with _destMask. 64-bit integers and doubles
		/// hold the error terms for large boxes. Returns true when any stamp returned true.
		/// </summary>
		public bool DrawEllipse( ipoint _a, ipoint _b, Bitmap32 _brush, Bitmap8 _alphaMask, Bitmap8 _destMask)
		{
			// Base the drawing on the position of the pen, not its top left corner.
			Int64 _x0 = _a.x;
			Int64 _x1 = _b.x;
			Int64 _y0 = _a.y;
			Int64 _y1 = _b.y;

			// Based directly on FillEllipse
			// Differs only in PasteBitmap instead of FillLine
			// Allows a floating point brush to overlay on neighbouring pixels to get anti-aliasing.
			// It also means arbritrary sized brushes can be used.

			Int64 w = Math.Abs(_x1-_x0);
			// w and h are the box's width and height in pixels; h1 is 1 when h is odd.
			Int64 h = Math.Abs(_y1-_y0);
			Int64 h1 = h&1;
			// Starting error terms of the integer ellipse stepping; dx is zero or negative.
			double dx = 4*(1-w)*h*h;
			double dy = 4*(h1+1)*w*w;
			double err = dx+dy+h1*w*w;
 
			// Normalises so _x0 is the left edge and _x1 the right edge, and _y0 is the top.
			if (_x0 > _x1) { _x0 = _x1; _x1 += w; }
			if (_y0 > _y1) { _y0 = _y1; }
			// _y0 and _y1 become the two middle rows, equal when h is even. After this, w and h1
			// hold 8*w*w and 8*h*h, the constant increments added to dy and dx on each step.
			_y0 += (h+1)/2; _y1 = _y0-h1; w *= 8*w; h1 = 8*h*h;
 
			bool result = false;

			// Each pass stamps the four quadrants, then steps towards the middle column in x,
			// towards the top and bottom rows in y, or both, according to the error.
			do
			{
				result |=PasteBitmap( new ipoint((float)_x1,(float)_y0), _brush, _destMask, true );	/*   I. Quadrant */
				result |=PasteBitmap( new ipoint((float)_x0,(float)_y0), _brush, _destMask, true );	/*  II. Quadrant */
				result |=PasteBitmap( new ipoint((float)_x0,(float)_y1), _brush, _destMask, true );	/* III. Quadrant */
				result |=PasteBitmap( new ipoint((float)_x1,(float)_y1), _brush, _destMask, true );	/*  IV. Quadrant */

				double e2 = 2*err;

				if (e2 <= dy) { _y0++; _y1--; err += dy += w; }										/* y step */
				if (e2 >= dx || 2*err > dy) { _x0++; _x1--; err += dx += h1; }						/* x step */
			}while (_x0 <= _x1);
			// A very flat ellipse can end the x loop before all rows are covered; this loop adds
			// the remaining tip rows one pixel outside the final columns.
			while (_y0-_y1 < h)																	/* too early stop of flat ellipses a=1 */
			{										
				result |= PasteBitmap( new ipoint((float)(_x0-1),(float)_y0), _brush, _destMask, true );/* -> finish tip of ellipse */
				result |= PasteBitmap( new ipoint((float)(_x1+1),(float)_y0++), _brush, _destMask, true );
				result |= PasteBitmap( new ipoint((float)(_x0-1),(float)_y1), _brush, _destMask, true );
				result |= PasteBitmap( new ipoint((float)(_x1+1),(float)_y1--), _brush, _destMask, true );
			}
						
			return result;
		}

		/// <summary>
		/// Fills a line, optionally masked - borrowed from Bitmap8.PlotLine.
		/// Doesn't preblend, so proper caution should be taken on edges.
		/// </summary>
		private unsafe void FillLine( long x, long x2, long y, Bitmap32 _brush, Bitmap8 _destMask)
		{
			// Endpoints are swapped so x <= x2, and the span is inclusive of both ends.
			if (x > x2) { long t = x; x = x2; x2 = t; }

			// Rows outside the bitmap and spans entirely left or right of it are dropped; the rest
			// are clamped to columns 0..Width-1.
			if (y < 0 || y >= Height) return;
			if (x >= Width) return;
			if (x2 < 0) return;
			if (x < 0) x = 0;
			if (x2 >= Width) x2 = Width - 1;

			// A mask of a different width is ignored and the span is filled unmasked.
			if( _destMask != null && _destMask.Width!=Width )
				_destMask = null;
			
			if( _destMask != null )
			{
				fixed( uint* destDataP=m_data, brushDataP=_brush.Data )
				{
					// Only the brush's first pixel is used, as one solid colour for the whole
					// span.
					uint rgba = *brushDataP;
					// Pointer arithmetic in bytes: row y times the pitch in bytes plus x pixels of
					// 4 bytes each.
					uint* pDest = (uint*)((long)destDataP+Width*y*4+x*4);
					uint* pDestEnd = (uint*)((long)pDest + (x2-x+1)*4);
					fixed( byte* destMaskDataP=_destMask.Data )
					{
						byte* pMask = (byte*)((long)destMaskDataP + _destMask.Width*y + x);
						
						while( pDest != pDestEnd )
						{
							if( *pMask++ != 0 )
								*pDest++ = rgba;
							else pDest++;
						}
					}
				}
			}
			else
			{
				fixed( uint* destDataP=m_data, brushDataP=_brush.Data )
				{
					uint rgba = *brushDataP;
					uint* pDest = (uint*)((long)destDataP+Width*y*4+x*4);
					// End pointer one past x2, so x2 itself is written, as in the masked branch.
					uint* pDestEnd = (uint*)((byte*)((long)pDest + (x2-x)*4) + 4);
					
					while( pDest != pDestEnd )
						*pDest++ = rgba;
				}
			}
		}
		
		/// <summary>
		/// Fills the ellipse in the box with corners _a and _b using the same stepping as
		/// DrawEllipse, but writes horizontal spans with FillLine instead of stamping the brush, so
		/// only the brush's first pixel colour is used.
		/// </summary>
		public bool FillEllipse( ipoint _a, ipoint _b, Bitmap32 _brush, Bitmap8 _alphaMask, Bitmap8 _destMask)
		{
			// Base the drawing on the position of the pen, not its top left corner.
			Int64 _x0 = _a.x;
			Int64 _x1 = _b.x;
			Int64 _y0 = _a.y;
			Int64 _y1 = _b.y;

			Int64 w = Math.Abs(_x1-_x0);
			Int64 h = Math.Abs(_y1-_y0);
			Int64 h1 = h&1;
			double diff;
			double dx = 4*(1-w)*h*h;
			double dy = 4*(h1+1)*w*w;
			double err = dx+dy+h1*w*w;
 
			if (_x0 > _x1) { _x0 = _x1; _x1 += w; }
			if (_y0 > _y1) { _y0 = _y1; }
			_y0 += (h+1)/2; _y1 = _y0-h1; w *= 8*w; h1 = 8*h*h;
 
			// Remember the last filled rows and columns so spans already written can be skipped.
			Int64 lastY0 = _y0, lastY1 = _y1, lastX0 = _x0, lastX1 = _x1;
			bool lastWasX = true;

			bool result = false;

			do
			{
				// After a row step the whole span from _x0 to _x1 is filled; the second FillLine
				// is skipped when both middle rows are the same row.
				if (lastWasX)
				{
					FillLine( _x0, _x1, _y0, _brush, _destMask );
					if (_y0 != _y1) FillLine( _x0, _x1, _y1, _brush, _destMask );
					lastX0 = _x0; lastX1 = _x1;
				}
				else
				{
					// Without a row step, only the pieces between the previous and the current
					// span ends are refilled, on both rows.
					if (lastX0 < _x0) { FillLine( lastX0, _x0, _y0, _brush, _destMask ); if (_y0 != _y1) FillLine( lastX0, _x0, _y1, _brush, _destMask ); }
					if (lastX1 > _x1) { FillLine( _x1, lastX1, _y0, _brush, _destMask ); if (_y0 != _y1) FillLine( _x1, lastX1, _y1, _brush, _destMask ); }
					lastX0 = _x0; lastX1 = _x1;
				}
				lastWasX = false;
				lastY0 = _y0; lastY1 = _y1;

				diff=2*err;
				if (2*err <= dy) { lastWasX = true; _y0++; _y1--; err += dy += w; }									/* y step */
				if (diff >= dx || 2*err > dy) { _x0++; _x1--; err += dx += h1; }						/* x step */
				// The do loop runs at least once, so the method always returns true.
				result = true;
			}while (_x0 <= _x1);
			// Finishes flat ellipses row by row, one pixel wider on each side, skipping rows
			// already filled in the last step.
			while (_y0-_y1 < h)											/* too early stop of flat ellipses a=1 */
			{										
				if (_y0!=lastY0 && _y0!=lastY1) FillLine( _x0-1, _x1+1, _y0, _brush, _destMask);
				if (_y1!=lastY1 && _y1!=lastY0 && _y0!=_y1) FillLine( _x0-1, _x1+1, _y1, _brush, _destMask);
				lastY0 = _y0; lastY1 = _y1;
				_y0++; _y1--;
			}
						
			return result;
		}
		
		/// <summary>
		/// Without a mask, returns the whole bitmap. With one, grows the mask's region by one pixel
		/// on each side that has room: left and top only above 0, right and bottom only below the
		/// bitmap's width and height.
		/// </summary>
		private irect CalcSelectionRegion( Bitmap8 _selectionMask )
		{
			if( _selectionMask == null )
				return new irect(0, 0, m_width, m_height, true);

			irect mask = _selectionMask.CalcMaskRegion();
			// Add +1 on all sides
			if( 0 < mask.left ) mask.left-=1;	// Yes, I know it's clamped, but I wrote CalcItersection along those lines
			if( 0 < mask.top ) mask.top-=1;
			if( m_height > mask.bottom ) mask.bottom+=1;
			if( m_width > mask.right ) mask.right+=1;

			return mask;	// Should be clamped to Width and Height anyway
		}

		// Maybe this function should live somewhere else but it's shared between two functions so somewhere in Bitmap32
		internal void ApplyPixelOp( Bitmap8 _destMask, PixelOp _pixelOp )
		{
			// A mask that is null or the wrong size falls back to changing every pixel.
			if( MaskValid( _destMask ) )
				ApplyPixelOpMask( _destMask, _pixelOp );
			else
				ApplyPixelOpNoMask( _pixelOp );
		}

		// Applies a func to every value of a bitmap, having input value SPixel x32 and returning the new value.
		private unsafe void ApplyPixelOpNoMask( PixelOp _pixelOp )
		{
			// Calls _pixelOp once per pixel in row order and writes its result back in place.
			fixed( uint* destDataP=m_data )
			{
				uint* pD = (uint*)destDataP;
				for( int j = 0; j < m_height; j++ )
				{
					for( int i = 0; i < m_width; i++ )
					{
						SPixel* pD2 = (SPixel*) pD;

						*pD2 = _pixelOp( *pD2 );

						pD++;
					}
				}
			}
		}

		// Applies a func to every value of a bitmap where there is a matching 1's on the mask of a bitmap, having input value SPixel x32 and returning the new value.
		private unsafe void ApplyPixelOpMask( Bitmap8 _destMask, PixelOp _pixelOp )
		{
			// Calls _pixelOp only where the mask byte is non-zero; other pixels are not read or
			// written.
			fixed( uint* destDataP=m_data )
			{
				fixed( byte* maskDataP=_destMask.Data )
				{
					uint* pD = (uint*)destDataP;
					byte* pM = maskDataP;
					for( int j = 0; j < m_height; j++ )
					{
						for( int i = 0; i < m_width; i++ )
						{
							SPixel* pD2 = (SPixel*) pD;

							if( *pM > 0 )
							{
								SPixel spix = _pixelOp( *pD2 );
								*pD2 = spix;
							}

							pD++;
							pM++;
						}
					}
				}
			}
		}

		/// <summary>
		/// The same size returns a clone, never this instance, so the caller always gets a bitmap
		/// it can change. Otherwise _interp fills a new zeroed bitmap of the requested size.
		/// </summary>
		internal Bitmap32 ScaleBitmap( int _newWidth, int _newHeight, IInterpolator _interp)
		{
			if( _newWidth == Width && _newHeight == Height )
				return Clone();
			
			// Create output bitmap
			Bitmap32 _scaled = new Bitmap32( _newWidth, _newHeight );

			// Let the interpolator scale it into the output bitmap
			_interp.Apply( this, _scaled );

			return _scaled;
		}

		/// <summary>/// Premultiplies every pixel in the bitmap, creates a new bitmap and returns it for you./// </summary>
		/// <returns>/// A premultiplied-alpha bitmap version./// </returns>
		internal Bitmap32 PremultiplyAlpha()
		{
			// The source is not changed; alpha is copied and each colour is scaled by alpha/255
			// and truncated. Example: red 200 at alpha 128 becomes 100.
			Bitmap32 premult				= new Bitmap32(Width,Height);	
			
			unsafe
			{
				fixed( uint* srcDataP=this.Data, destDataP=premult.Data )
				{
					uint* pSrcD = srcDataP;
					uint* pDestD = destDataP;
					
					for( int j = 0; j < m_width*m_height; j++ )
					{
						SPixel* pixelSrc = (SPixel*)pSrcD;
						SPixel* pixelDest = (SPixel*)pDestD;

						float a = (float)pixelSrc->a/255.0f;
						pixelDest->r = (byte)((float)pixelSrc->r*a);
						pixelDest->g = (byte)((float)pixelSrc->g*a);
						pixelDest->b = (byte)((float)pixelSrc->b*a);
						pixelDest->a = pixelSrc->a;
	                
						pSrcD++;
						pDestD++;
					}
				}
	        }
	        
			return premult;
		}		
		
		/// <summary>/// Premultiplies every pixel in the bitmap premultiplied in place./// </summary>
		internal void PremultiplyAlphaInPlace()
		{
			// Same arithmetic as PremultiplyAlpha, but it overwrites this bitmap's colour
			// channels.
			unsafe
			{
				fixed( uint* srcDataP=this.Data )
				{
					uint* pSrcD = srcDataP;
					
					for( int j = 0; j < m_width*m_height; j++ )
					{
						SPixel* pixelSrc = (SPixel*)pSrcD;
	
						float a = (float)pixelSrc->a/255.0f;
						pixelSrc->r = (byte)((float)pixelSrc->r*a);
						pixelSrc->g = (byte)((float)pixelSrc->g*a);
						pixelSrc->b = (byte)((float)pixelSrc->b*a);
	                
						pSrcD++;
					}
				}
	        }
	        
		}		

		/// <summary>
		/// Divides colour by alpha/255 in place; pixels with alpha 0 get black colour. Truncation
		/// means a round trip can lose a step: red 100 at alpha 128 becomes 199, not 200.
		/// </summary>
		internal void UnPremultiplyAlpha()
		{
			unsafe
			{
				fixed( uint* srcDataP=this.Data )
				{
					uint* pSrcD = srcDataP;
					
					for( int j = 0; j < m_width*m_height; j++ )
					{
						SPixel* pixelSrc = (SPixel*)pSrcD;
					
						float a = pixelSrc->a == 0 ? 0.0f : 255.0f/(float)pixelSrc->a; // yay int->float->int latency
						pixelSrc->r = (byte)((float)pixelSrc->r*a);
						pixelSrc->g = (byte)((float)pixelSrc->g*a);
						pixelSrc->b = (byte)((float)pixelSrc->b*a);
	                
						pSrcD++;
					}
				}
	        }
		}

		/// <summary>
		/// Returns the tight bounds of all pixels with non-zero alpha, with right and bottom one
		/// past the last such column and row, or null when the built rectangle has no positive
		/// size, as with a fully transparent bitmap.
		/// </summary>
		public irect CalculateNonEmptyBounds()
		{
			// tight fit rectangle, works out the bounds of anything with alpha > 0
			int xLeft = m_width, xRight = 0, yTop = m_height, yBottom = 0;
			unsafe
			{
				fixed( uint* pSrc = this.Data )
				{
					uint* pSrcD = pSrc;
					for( int j = 0; j < Height; j ++ )
						for( int i = 0; i < Width; i ++ )
						{
							// The top byte of each packed value is the byte SPixel maps to alpha
							// on little-endian layout.
							if( ( *pSrcD >> 24 ) > 0 )
							{
								xLeft = Math.Min( xLeft, i );
								xRight = Math.Max( xRight, i+1);
								yTop = Math.Min( yTop, j );
								yBottom = Math.Max( yBottom, j+1);
							}
							pSrcD++;
						}
				}
			}
			irect iRet = new irect( xLeft, yTop, xRight, yBottom );
			if( iRet.w > 0 && iRet.h > 0 ) return iRet;
			else return null;
		}
		

		/// <summary>
		/// A fully transparent bitmap gives a 1x1 transparent black bitmap rather than an empty
		/// one.
		/// </summary>
		internal Bitmap32 TrimBitmap()
		{
			Bitmap32 toRet;

			// If there's something there, return the trimmed version - if there's nothing, return 1x1 transparent black.
			irect iRet = CalculateNonEmptyBounds();
			if( iRet != null ) toRet = CopyRegion( iRet );
			else toRet = new Bitmap32( 1, 1 );

			return toRet;
		}

		// partially based on DevIL ils rotate function (image.c)
		internal static Bitmap32 FreeRotate( Bitmap32 _srcBitmap, float _degrees, bool _bInterpolate = true )
		{
			// Exactly zero degrees returns a copy with no resampling.
			if( _degrees == 0 ) return _srcBitmap.Clone();

			// find new dimensions
			double angle = _degrees * 0.017453292519943295; // degrees->rad
			double heightComp = Math.Sin( angle );
			double widthComp = Math.Cos( angle );

			// The new size is the bounding box of the rotated rectangle. The -0.001 before
			// Math.Ceiling absorbs rounding noise: a 100x50 bitmap at 90 degrees gives a width
			// just above 50, which would otherwise become 51.
			int newWidth = (int) Math.Ceiling( Math.Abs( widthComp * (double) _srcBitmap.Width )
				+ Math.Abs( heightComp * (double) _srcBitmap.Height )
				- 0.001 ); // ceil then -0.001 for perfect rotations of a scale (i.e. 90, 180, 270)
			int newHeight = (int) Math.Ceiling( Math.Abs( heightComp * (double) _srcBitmap.Width )
				+ Math.Abs( widthComp * (double) _srcBitmap.Height )
				- 0.001 );
			int oldWidth = _srcBitmap.m_width;
			int oldHeight = _srcBitmap.m_height;

			// create rotated bitmap
			Bitmap32 rotBitmap = new Bitmap32( newWidth, newHeight );

			// vecDX and vecDY are the source-space steps for one destination column and one
			// destination row, that is, the inverse rotation.
			Vector2	vecDX = new Vector2( (float)widthComp, (float)-heightComp );
			Vector2	vecDY = new Vector2( (float)heightComp, (float)widthComp );

			// Source position of destination pixel (0,0): both images' centres are aligned, then
			// half the destination size is stepped back along both axes.
			Vector2	vecRowBase = new Vector2( oldWidth * 0.5f-0.5f,  oldHeight * 0.5f-0.5f ) - vecDX * ((newWidth-1) * 0.5f) - vecDY * ((newHeight-1) * 0.5f);
			
			// set each source pixel in the new image
			float sampleX0 = vecRowBase.X;
			float sampleY0 = vecRowBase.Y;
			uint inPix = 0;

			// Nearest-neighbour lookup; destination pixels whose sample falls outside the source
			// are transparent black.
			if( !_bInterpolate )
			{
				unsafe
				{
					fixed( uint* _srcDataP = _srcBitmap.Data, destDataP = rotBitmap.Data )
					{
						uint* pDest = (uint*) destDataP;

						for( int y = 0; y < newHeight; y++ )
						{
							for( int x = 0; x < newWidth; x++ )
							{
								float sampleX = sampleX0;
								float sampleY = sampleY0;

								// Rounding picks the nearest source pixel; for example, a sample
								// at (3.6, 2.4) reads (4, 2).
								int samX = (int)Math.Round( sampleX );
								int samY = (int)Math.Round( sampleY );

	
								// Old point falls within old bitmap!
								if( samX >= 0 && samX < oldWidth && samY >= 0 && samY < oldHeight )
									// nearest neighbour lookup
									*pDest = _srcDataP[samX+samY*oldWidth];
								else *pDest = 0;
	
								pDest++;
	
								// next location
								sampleX0 += vecDX.X;
								sampleY0 += vecDX.Y;
							}
		
							vecRowBase += vecDY;
							sampleX0 = vecRowBase.X;
							sampleY0 = vecRowBase.Y;
						}
					}
				}
			}
			else
			{ // interpolation against a transparent pixel might be the most correct way to do this...
				// Bilinear interpolation - only does 4 pixel interpolate
				unsafe
				{
					fixed( uint* _srcDataP = _srcBitmap.Data, destDataP = rotBitmap.Data )
					{
						float a,r,g,b;
						uint* pDest = (uint*) destDataP;
						// The zeroed local inPix stands for any neighbour outside the source, so
						// edges blend towards transparent black.
						SPixel* c0 = (SPixel*) (&inPix);
						SPixel* c1 = (SPixel*) (&inPix);
						SPixel* c2 = (SPixel*) (&inPix);
						SPixel* c3 = (SPixel*) (&inPix);
						
						for( int y = 0; y < newHeight; y++ )
						{
							for( int x = 0; x < newWidth; x++ )
							{
								float sampleX = sampleX0;
								float sampleY = sampleY0;
	
								int intSamX = (int)Math.Floor( sampleX );
								int intSamY = (int)Math.Floor( sampleY );
	
								float fracX = sampleX-(float)intSamX;
								float fracY = sampleY-(float)intSamY;
	
								float ifracX = 1.0f-fracX;
								float ifracY = 1.0f-fracY;
	                            
								// Bilinear weights of the four neighbours, summing to 1. Example:
								// sample (2.25, 3.5) gives fractions 0.25 and 0.5, so the weights
								// are 0.375, 0.125, 0.375 and 0.125.
								float blendA = (ifracX) * (ifracY);
								float blendB = (fracX) * (ifracY);
								float blendC = (ifracX) * (fracY);
								float blendD = (      fracX*fracY);
	
								c0 = c1 = c2 = c3 = (SPixel*) (&inPix);
	
								if( intSamX+0 >= 0 && intSamX+0 < oldWidth && intSamY+0 >= 0 && intSamY+0 < oldHeight )
									c0 = ((SPixel*)(&_srcDataP[(intSamX+0) + (intSamY+0)*oldWidth]));
	
								if( intSamX+1 >= 0 && intSamX+1 < oldWidth && intSamY+0 >= 0 && intSamY+0 < oldHeight )
									c1 = ((SPixel*)(&_srcDataP[(intSamX+1) + (intSamY+0)*oldWidth]));
	
								if( intSamX+0 >= 0 && intSamX+0 < oldWidth && intSamY+1 >= 0 && intSamY+1 < oldHeight )
									c2 = ((SPixel*)(&_srcDataP[(intSamX+0) + (intSamY+1)*oldWidth]));
	
								if( intSamX+1 >= 0 && intSamX+1 < oldWidth && intSamY+1 >= 0 && intSamY+1 < oldHeight )
									c3 = ((SPixel*)(&_srcDataP[(intSamX+1) + (intSamY+1)*oldWidth]));
	
								a = (float)c0->a*blendA + (float)c1->a*blendB + (float)c2->a*blendC + (float)c3->a*blendD;

								((SPixel*) pDest)->a = (byte)a;

								// A result with no alpha is stored as all zero, which also avoids
								// dividing by zero below.
								if( a <= 0 ) *((SPixel*)pDest) = new SPixel(0,0,0,0);
								else
								{
									// Reals :)
									float invA = 1f/a;
									// Each neighbour's colour is weighted by its alpha times its
									// bilinear weight and then divided by the total alpha, so
									// transparent neighbours do not darken the edge.
									float pwr0 = (float)c0->a*blendA;
									float pwr1 = (float)c1->a*blendB;
									float pwr2 = (float)c2->a*blendC;
									float pwr3 = (float)c3->a*blendD;

									r = (float)c0->r*pwr0 + (float)c1->r*pwr1 + (float)c2->r*pwr2 + (float)c3->r*pwr3;
									((SPixel*) pDest)->r = (byte)(((int)r)*invA);

									g = (float)c0->g*pwr0 + (float)c1->g*pwr1 + (float)c2->g*pwr2 + (float)c3->g*pwr3;
									((SPixel*) pDest)->g = (byte)(((int)g)*invA);

									b = (float)c0->b*pwr0 + (float)c1->b*pwr1 + (float)c2->b*pwr2 + (float)c3->b*pwr3;
									((SPixel*) pDest)->b = (byte)(((int)b)*invA);
								}
									
								pDest++;

								// next location
								sampleX0 += vecDX.X;
								sampleY0 += vecDX.Y;
							}
		
							vecRowBase += vecDY;
							sampleX0 = vecRowBase.X;
							sampleY0 = vecRowBase.Y;
						}
					}
				}
			}				

			return rotBitmap;
		}
		
		
		/// <summary>
		/// Byte view of one packed pixel: r, g, b and a at offsets 0 to 3. The pointer loops cast
		/// uint pointers to this type, so the field offsets must stay in this order.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct SPixel
		{
			[FieldOffset( 0 )] public byte r;
			[FieldOffset( 1 )] public byte g;
			[FieldOffset( 2 )] public byte b;
			[FieldOffset( 3 )] public byte a;
			
			public SPixel( byte _r, byte _g, byte _b, byte _a )
			{
				r=_r;
				g=_g;
				b=_b;
				a=_a;
			}
		}

		/// <summary>
		/// Per-pixel transform used by ApplyPixelOp; it gets the current pixel and returns the
		/// value to store.
		/// </summary>
		public delegate SPixel PixelOp( SPixel pixel );
		
		/// <summary>
		/// Matching options for the flood fill, handed to PixelFillTest by GetEndPoints; Tolerance
		/// 0 without bColourOnly is treated like no settings at all.
		/// </summary>
		public class ToleranceSettings
		{
			public int Tolerance;
			public bool bColourOnly;
			
			public ToleranceSettings( int _tolerance, bool _bColourOnly )
			{
				Tolerance = _tolerance;
				bColourOnly = _bColourOnly;
			}
		}
		
		/// <summary>
		/// A horizontal span on one row: start is inclusive and end is exclusive, as GetEndPoints
		/// reports it and GetFillMask fills it.
		/// </summary>
		internal struct LineData{ public int start, end; }
        #region Comparison
        /// <summary>
        /// Compares pixel arrays value by value. Only array length and values are checked, so
        /// bitmaps with the same pixel count and values but different width and height count as
        /// equal.
        /// </summary>
        public unsafe bool IsContentEqual(Bitmap32? _other)
        {
            // A null argument or one without a pixel array is never equal.
            if (_other?.Data is not {} otherData)
            {
                return false;
            }

            // When this == _other holds, the arrays are not compared.
            if (this == _other)
            {
                return true;
            }

            if (this.Data.Length != otherData.Length)
            {
                return false;
            }
            var l = this.Data.Length;

            fixed (uint* pThis = this.Data, pOther = otherData)
            {
                // Scans from the last pixel back and returns at the first difference.
                for (var i = l - 1; i >= 0; i--)
                {
                    if (pThis[i] != pOther[i])
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        #endregion
	}

}
