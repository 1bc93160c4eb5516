using System;
using System.Collections.Generic;

using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;

using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Data
{
	public partial class Bitmap32
	{
		#region SPixel Structure

		/// <summary>
		/// A basic class to represent a BGRA pixel
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct SPixel
		{
			[FieldOffset(0)]
			public byte r;
			[FieldOffset(1)]
			public byte g;
			[FieldOffset(2)]
			public byte b;
			[FieldOffset(3)]
			public byte a;

			public SPixel(byte _r, byte _g, byte _b, byte _a)
			{
				r = _r;
				g = _g;
				b = _b;
				a = _a;
			}
		};
		#endregion

		#region Properties

		private int m_width;
		private int m_height;
		private uint[] m_data;

		public int Width { get { return m_width; } }
		public int Height { get { return m_height; } }
		public int Area { get { return m_width * m_height; } }
		public uint[] Data	{ get { return m_data; } }

		public Bitmap32(int _width, int _height, uint[] _data = null)
		{
			m_width = _width;
			m_height = _height;
			if (_data == null)
			{
				m_data = new uint[_width * _height];
			}
			else
			{
				// If the size does not match, a zeroed buffer is used instead of _data. Outside
				// debug builds this fails quietly.
				if (_width * _height == _data.Length)
				{
					m_data = _data;
				}
				else
				{
					m_data = new uint[_width * _height];
					YYDebug.Assert(false, "Bitmap32:data size dimension mismatch");
				}
			}
		}

		public Bitmap32(Colour _colour, int _width, int _height)
		{
			m_width = _width;
			m_height = _height;
			m_data = new uint[_width * _height];
			for (int tJ = 0; tJ < m_data.Length; ++tJ)
			{
				m_data[tJ] = _colour.Value;
			}
		}

		//-----------------------------------------------------
		// Description: Update all pixel data on the bitmap
		// Arguments: data array - make sure this is the same size as the existing bitmap
		// Note: No checking is done - make sure this is the same size 
		//----------------------------------------------------
		public void UpdatePixels(uint[] _data)
		{
			// The array is reallocated at its current length and _data is copied up to that
			// length. Extra input is ignored, and pixels past the end of a shorter input stay 0.
			m_data = new uint[m_data.Length];
			int tLen = _data.Length;
			for (int tI = 0; tI < tLen; tI++)
			{
				if (tI >= m_data.Length)
					break;
				m_data[tI] = _data[tI];
			}
		}

		//-----------------------------------------------------
		// Description: Clears the bitmap to transparent black
		//----------------------------------------------------
		public void Clear()
		{
			YYDebug.Assert(m_data != null, "Bitmap32:Data is null");
			Array.Clear(m_data, 0, m_data.Length);
		}

		//-----------------------------------------------------
		// Description: Clears the region of the bitmap to transparent black
		//----------------------------------------------------
		public void ClearRegion(irect _region)
		{
			irect tClampedRegion = ImageUtils.ClampRegion(_region, m_width, m_height, false);

			// The clamped region keeps its rows contiguous in m_data, so each row is one
			// Array.Clear call of w pixels.
			int tPixelIndex = tClampedRegion.x + tClampedRegion.y * m_width;
			int tSpan = tClampedRegion.w;

			for (int tRow = 0; tRow < (tClampedRegion.h); ++tRow)
			{
				Array.Clear(m_data, tPixelIndex, tSpan);
				tPixelIndex += m_width;
			}
		}

		//-------------------------------------------------------
		// Description: create a clone of this image
		// Returns: cloned image 
		//--------------------------------------------------------
		public Bitmap32 Clone()
		{
			uint[] newData = (uint[])m_data.Clone();
			Bitmap32 destImg = new Bitmap32(Width, Height, newData);
			return destImg;
		}

		public void CopyFrom(Bitmap32 _bitmap)
		{
			YYDebug.Assert(Width == _bitmap.Width && Height == _bitmap.Height);
			// The byte count comes from this bitmap, so the source must hold at least as many
			// pixels. Each pixel is 4 bytes.
			Buffer.BlockCopy(_bitmap.Data, 0, this.Data, 0, this.Data.Length * 4);
		}

		//-----------------------------------------------------
		// Description: Modulate the colour of the current bitmap with the specified colour
		// Arguments: _srcImg  - The source (unmultiplied) image
		//			  _colour  - colour to be used
		//----------------------------------------------------
		public unsafe void ColourModulateFrom(Bitmap32 _srcImg, Colour _colour)
		{
			YYDebug.Assert(_srcImg.Width == Width && _srcImg.Height == Height);
			if (_srcImg.Data.Length != m_data.Length)
				return;

			int iR = _colour.red;
			int iG = _colour.green;
			int iB = _colour.blue;
			int iA = _colour.alpha;
			fixed (uint* tPixelStartSrc = _srcImg.Data, tPixelStartDest = m_data)
			{
				uint* tPixelSrc = tPixelStartSrc;
				uint* tPixelDest = tPixelStartDest;
				for (int tIy = 0; tIy < m_height; ++tIy)
				{
					for (int tIx = 0; tIx < m_width; ++tIx)
					{
						SPixel* tImagePtr = (SPixel*)tPixelSrc;
						SPixel* tDestPtr = (SPixel*)tPixelDest;

						// This modulates each channel independently in integer maths. A colour
						// channel of 255 leaves that channel unchanged.
						tDestPtr->r = (byte)(tImagePtr->r * iR / 255);
						tDestPtr->g = (byte)(tImagePtr->g * iG / 255);
						tDestPtr->b = (byte)(tImagePtr->b * iB / 255);
						tDestPtr->a = (byte)(tImagePtr->a * iA / 255);

						tPixelSrc++;
						tPixelDest++;
					}	// tIx
				}	// tIy
			}	// fixed
		}

		//-------------------------------------------------------
		// Description: Create a clone from a given region
		// Returns: cloned image
		//--------------------------------------------------------
		public Bitmap32 CopyRegion(irect _region)
		{
			YYDebug.Assert(_region.x >= 0 && (_region.x + _region.w) <= m_width);
			YYDebug.Assert(_region.y >= 0 && (_region.y + _region.h) <= m_height);

			// An out-of-range region is clamped in release builds so the copy stays inside m_data.
			if (_region.x < 0 || (_region.x + _region.w) > m_width || _region.y < 0 || (_region.y + _region.h) > m_height)
				_region = ImageUtils.ClampRegion(_region, m_width, m_height, false);

			uint[] tPixelArray = new uint[_region.w * _region.h];

			int tPixelOffset = _region.y * m_width + _region.x;
			int tCopyArrayOffset = 0;
			for (int tI = 0; tI < _region.h; tI++)
			{
				Buffer.BlockCopy(this.m_data, tPixelOffset * 4, tPixelArray, tCopyArrayOffset * 4, (_region.w * 4));
				tPixelOffset += m_width;
				tCopyArrayOffset += _region.w;
			}

			Bitmap32 destImg = new Bitmap32(_region.w, _region.h, tPixelArray);
			return destImg;
		}

		//-----------------------------------------------------
		// Description: Makes an array for the given region
		//----------------------------------------------------
		static private uint[] MakeArrayFromRegion(Bitmap32 _srcBitmap, irect _region)
		{
			YYDebug.Assert(_region.x >= 0 && (_region.x + _region.w) <= _srcBitmap.Width);
			YYDebug.Assert(_region.y >= 0 && (_region.y + _region.h) <= _srcBitmap.Height);

			uint[] tPixelArray = new uint[(_region.w * _region.h)];

			int tPixelOffset = _region.y * _srcBitmap.Width + _region.x;
			int tCopyArrayOffset = 0;
			for (int tI = 0; tI < _region.h; tI++)
			{
				Buffer.BlockCopy(_srcBitmap.Data, tPixelOffset * 4, tPixelArray, tCopyArrayOffset * 4, (_region.w * 4));
				tPixelOffset += _srcBitmap.Width;
				tCopyArrayOffset += _region.w;
			}

			return tPixelArray;
		}

		//-----------------------------------------------------
		// Description: Paste another image on top of this one
		// Note: Clips within the dest image
		//----------------------------------------------------		
		public bool PasteBitmap(ipoint _pos, Bitmap32 _srcImg)
		{
			int srcOffset, destOffset;
			irect tOverlap = CalcRegion(_pos.x, _pos.y, _srcImg.Width, _srcImg.Height, out srcOffset, out destOffset);
			if ((tOverlap.w > 0) && (tOverlap.h > 0))
			{
				for (int tI = 0; tI < tOverlap.h; ++tI)
				{
					Buffer.BlockCopy(_srcImg.m_data, srcOffset * 4, m_data, destOffset * 4, tOverlap.w * 4);
					srcOffset += _srcImg.Width;
					destOffset += m_width;
				}
				return true;
			}
			return false;
		}

		public bool PasteBitmapRegion(Bitmap32 _srcImg, irect _srcRegion, ipoint _destPos)
		{
			_srcRegion = ImageUtils.ClampRegion(_srcRegion, _srcImg.Width, _srcImg.Height);

			// The destination is not clipped. A region that does not fit entirely returns false
			// and writes nothing.
			if (_destPos.x < 0 || _destPos.y < 0 || (_destPos.x + _srcRegion.w) > Width || (_destPos.y + _srcRegion.h) > Height)
				return false;

			int tSrcOffset = _srcRegion.x + (_srcRegion.y * _srcImg.Width);
			int tDestOffset = _destPos.x + _destPos.y * m_width;
			int tEnd = _srcRegion.h;

			for (int tI = 0; tI < tEnd; ++tI)
			{
				Buffer.BlockCopy(_srcImg.m_data, tSrcOffset * 4, m_data, tDestOffset * 4, (_srcRegion.w * 4));
				tSrcOffset += _srcImg.Width;
				tDestOffset += m_width;
			}

			return true;
		}

		public unsafe void SetAlpha(int alpha, int threshold = 0)
		{
			fixed(uint* pPixel = Data)
			{
				SPixel* pTemp = (SPixel*)pPixel;
				for(int i = 0; i < (Height * Width); ++i)
				{
					// Only pixels whose alpha is at or above the threshold are changed. With the
					// default threshold of 0, every pixel is set.
					if(pTemp->a >= threshold)
					    pTemp->a = (byte)alpha;
                    pTemp++;
                }
			}
		}

        private bool MaskValid(Bitmap8 _mask)
        {
            return (_mask != null) && (_mask.Width == m_width) && (_mask.Height == m_height);
        }

        //-----------------------------------------------------
        // Description: Subtract alpha from this bitmap. Modifies a mask in the process or
        //				substitutes an existing mask with the new values based on parameters
		// Arguments:
		//		_pos;		Position to subtract _src from
		//      _src:		The image to subtract
		//		_mask:		The mask that defines how much alpha to subtract - is changed on completion of operation
		//		_destMask:	Defines whether a supplied mask is modified or not. if defined, previous mask is not modified
        //----------------------------------------------------
        public unsafe bool SubAlphaWithMask(ipoint _pos, Bitmap32 _src, Bitmap8 _mask, Bitmap8 _destMask)
        {
            YYDebug.Assert(_mask.Width == Width && _mask.Height == Height);

            int srcOffset, destOffset;
			irect tOverlap = CalcRegion(_pos.x, _pos.y, _src.Width, _src.Height, out srcOffset, out destOffset);
			if(tOverlap.w <= 0 || tOverlap.h <= 0)
				return false;

            if (_destMask == null)
            {
                fixed (uint* pSrc = _src.Data, pPixel = m_data)
                {
                    fixed (byte* pMask = _mask.Data)
                    {
                        uint* pSrcPixel = pSrc + srcOffset;
                        uint* pDestPixel = pPixel + destOffset;
                        byte* pDualMask = pMask + destOffset;
						int tEnd0 = tOverlap.h;
						int tEnd1 = tOverlap.w;

                        for (int iy = 0; iy < tEnd0; ++iy)
                        {
                            for (int ix = 0; ix < tEnd1; ++ix)
                            {
                                SPixel* pSelAlpha = (SPixel*)pSrcPixel;
                                if (pSelAlpha->a > 0)
                                {
                                    SPixel* pTemp = (SPixel*)pDestPixel;

                                    // Source alpha of 254 or 255 counts as a full erase. The mask
                                    // byte is set to 255 so later stamps in the same stroke
                                    // subtract nothing more.
                                    if (253 < pSelAlpha->a)
                                    {
                                        pTemp->a = 0;
                                        *pDualMask = 255;
                                    }
                                    else if (*pDualMask < pSelAlpha->a)
                                    {

                                        if (pTemp->a > pSelAlpha->a)
                                        {
                                            pTemp->a -= (byte)(pSelAlpha->a - *pDualMask);
                                        }
                                        else if (pTemp->a < pSelAlpha->a)
                                        {
                                            if (0 < pTemp->a - (byte)(pSelAlpha->a - *pDualMask))
                                            {
                                                pTemp->a -= (byte)(pSelAlpha->a - *pDualMask);
                                            }
                                            else
                                            {
                                                pTemp->a = 0;
                                            }
                                        }
                                        else
                                        {
                                            pTemp->a = pTemp->a;
                                        }

                                        *pDualMask = pSelAlpha->a;
                                    }

                                    // A fully erased pixel also has its colour zeroed, so the
                                    // result is transparent black rather than a hidden colour.
                                    if (pTemp->a == 0)
                                    {
                                        pTemp->r = pTemp->g = pTemp->b = pTemp->a;
                                    }
                                }
                                ++pSrcPixel;
                                ++pDestPixel;
                                ++pDualMask;

                            } // ix


                            // The inner loop leaves every pointer at the end of the overlap span.
                            // These jumps skip the rest of the row in each buffer, and the source
                            // uses its own width as its stride.
                            pDestPixel += (m_width - tOverlap.w);
                            pDualMask += (m_width - tOverlap.w);
                            pSrcPixel += (_src.Width - tOverlap.w);
                        } // iy
                    }	// fixed

                }
            }
            else
            {
                YYDebug.Assert(_destMask.Width == Width && _destMask.Height == Height);

                fixed (uint* pSrc = _src.Data, pPixel = m_data)
                {
                    fixed (byte* pDestMask = _destMask.Data, pMask = _mask.Data)
                    {
                        uint* pSrcPixel = pSrc + srcOffset;
                        uint* pDestPixel = pPixel + destOffset;
                        byte* pOldMask = pDestMask + destOffset;
                        byte* pDualMask = pMask + destOffset;

						int tEnd0 = tOverlap.h;
						int tEnd1 = tOverlap.w;

                        for (int iy = 0; iy < tEnd0; ++iy)
                        {
                            for (int ix = 0; ix < tEnd1; ++ix)
                            {
                                // In this branch _destMask only gates which pixels may be erased.
                                // The running amount removed is still tracked in _mask.
                                if (0 != *pOldMask)
                                {
                                    SPixel* pSelAlpha = (SPixel*)pSrcPixel;
                                    SPixel* pTemp = (SPixel*)pDestPixel;

                                    if (253 < pSelAlpha->a)
                                    {
                                        pTemp->a = 0;
                                        *pDualMask = 255;
                                    }
                                    else if (*pDualMask < pSelAlpha->a)
                                    {

                                        if (pTemp->a > pSelAlpha->a)
                                        {
                                            pTemp->a -= (byte)(pSelAlpha->a - *pDualMask);
                                        }
                                        else if (pTemp->a < pSelAlpha->a)
                                        {
                                            if (0 < pTemp->a - (byte)(pSelAlpha->a - *pDualMask))
                                            {
                                                pTemp->a -= (byte)(pSelAlpha->a - *pDualMask);
                                            }
                                            else
                                            {
                                                pTemp->a = 0;
                                            }
                                        }
                                        else
                                        {
                                            pTemp->a = pTemp->a;
                                        }

                                        *pDualMask = pSelAlpha->a;
                                    }
                                }
                                ++pSrcPixel;
                                ++pDestPixel;
                                ++pDualMask;
                                ++pOldMask;

                            } // ix

                            pDestPixel += (m_width - tOverlap.w);
                            pOldMask += (m_width - tOverlap.w);
                            pDualMask += (m_width - tOverlap.w);
                            pSrcPixel += (_src.Width - tOverlap.w);
                        } // iy
                    }	// fixed

                }
            }
            return true;

		}

		public unsafe void CreateMask(int _alphaThreshold = 0, Colour _colour = null)
		{
            if (null == _colour)
                _colour = Colour.White;

			//fully opaque areas are white, transparent areas are black
			for(int i = 0; i < (Height * Width); ++i) {
				fixed(uint* pPixel = Data)
				{
					SPixel* pTemp = (SPixel*)pPixel + i;
					// Any pixel with colour counts as inside the mask. A black pixel counts only
					// if its alpha is above the threshold. Everything else becomes transparent
					// black.
					if(pTemp->r > 0 || pTemp->g > 0 || pTemp->b > 0)
					{
                        pTemp->r = (byte) _colour.red;
                        pTemp->g = (byte) _colour.green;
                        pTemp->b = (byte) _colour.blue;
                        pTemp->a = (byte) _colour.alpha;
					}
					else
					{
						if(pTemp->a > _alphaThreshold)
						{
                            pTemp->r = (byte)_colour.red;
                            pTemp->g = (byte)_colour.green;
                            pTemp->b = (byte)_colour.blue;
                            pTemp->a = (byte)_colour.alpha;
						}
						else
						{
						    SPixel* pRed = pTemp;
						    SPixel* pGreen = pTemp;
						    SPixel* pBlue = pTemp;
						    SPixel* pAlpha = pTemp;

							pAlpha->a = (byte)(pRed->r = pGreen->g = pBlue->b = 0);
						}
					}
				}
			}
		}

		public unsafe void Invert(bool invertAlpha = false)
		{
			if(!invertAlpha)
			{
				for(int i = 0; i < (Height * Width); ++i)
				{
					fixed(uint* pPixel = Data)
					{
						SPixel* pTemp = (SPixel*)pPixel + i;
						pTemp->r = (byte)(255 - pTemp->r);
					    pTemp->g = (byte)(255 - pTemp->g);
					    pTemp->b = (byte)(255 - pTemp->b);
					}
				}				
			}
			else
			{
				for(int i = 0; i < (Height * Width); ++i)
				{
					fixed(uint* pPixel = Data)
					{
						SPixel* pTemp = (SPixel*)pPixel + i;
						pTemp->r = (byte)(255 - pTemp->r);
						pTemp->g = (byte)(255 - pTemp->g);
						pTemp->b = (byte)(255 - pTemp->b);
						pTemp->a = (byte)(255 - pTemp->a);						
					}
				}				
			}
		}

		public void SetPixel(Colour _colour, ipoint pos, Bitmap8 _destMask)
		{
			if(pos.x >= Width || pos.y >= Height || 0 > pos.x || 0 > pos.y)
				return;

			bool bIsMasked = false;
			if (MaskValid(_destMask))
			{
				// If the mask point is opaque then it's masked
				bIsMasked |= (_destMask.Data[pos.y * Width + pos.x] == 0);
			}

			if (!bIsMasked)
			{
				Colour tSafeColor = new Colour(_colour);
				m_data[pos.y * Width + pos.x] = tSafeColor.Value;
			}
		}

		//-----------------------------------------------------
		// Description: Clear to a specified colour. If a mask has been provided, only the selected regions 
		// get cleared.
		// Arguments: 
		//	_colour - colour to clear to
		//	_region - region to clear within
		//	_destMask - mask to clear within mask
		//----------------------------------------------------
		public unsafe void ClearToColour(Colour _colour, irect _region, Bitmap8 _destMask)
		{
			Colour tSafeColor = new Colour(_colour);

			if (MaskValid(_destMask))
			{
				ClearToColourMasked(tSafeColor, _region, _destMask);
			}
			else
			{
				// No mask - simple cases
				if (_region == null)
				{
					// Fill everything in
					for (int tPixelIx = 0; tPixelIx < Height * Width; ++tPixelIx)
					{
						Data[tPixelIx] = tSafeColor.Value;
					}

					// Finished
					return;
				}

				// If here then only a region should be filled in
				int pixelOffs, unusedOffs;
				// With no source image, CalcRegion's second offset is the destination offset.
				// Despite its name, unusedOffs is the value this loop starts writing from.
				irect tOverlap = CalcRegion(_region.left, _region.top, _region.w, _region.h, out pixelOffs, out unusedOffs);
				if (tOverlap.w <= 0 || tOverlap.h <= 0)
					return;

				// Start clearing
				fixed (uint* pPixelStart = m_data)
				{
					uint* pPixel = pPixelStart + unusedOffs;
					int tEnd0 = tOverlap.h;
					int tEnd1 = tOverlap.w;

					for (int iy = 0; iy < tEnd0; ++iy)
					{
						for (int ix = 0; ix < tEnd1; ++ix)
						{
							pPixel[ix] = tSafeColor.Value;
						}
						pPixel += m_width;
					}	// iy
				}	// fixed
			}

		}	// ClearToColour


		//-----------------------------------------------------
		// Description: Clear to a specified colour. Colours will only be cleared where the mask
		// is opaque at that point.
		// Arguments: 
		//	_colour - colour to clear to
		//	_region - region to clear within (optional)
		//	_mask - this provides the mask to select off what will be drawn
		//----------------------------------------------------
		private unsafe void ClearToColourMasked(Colour _colour, irect _region, Bitmap8 _mask)
		{
			if (_region == null)
			{
				// Fill everything in
				for (int tPixelIx = 0; tPixelIx < Height * Width; ++tPixelIx)
				{
					if (0 != _mask.Data[tPixelIx])
						Data[tPixelIx] = _colour.Value;
				}

				// Finished
				return;
			}

			// If here then only a region should be filled in
			int pixelOffs, maskOffs;
			irect tOverlap = CalcRegion(_region.left, _region.top, _region.w, _region.h, out pixelOffs, out maskOffs);
			if (tOverlap.w <= 0 || tOverlap.h <= 0)
				return;

			// Start clearing
			fixed (uint* pPixelStart = m_data)
			{
				fixed (byte* pMaskStart = _mask.Data)
				{
					// The pixel and mask pointers both start at the destination offset, because
					// the mask has the same width as the bitmap (MaskValid checked this). That
					// lets both pointers advance by m_width per row.
					uint* pPixel = pPixelStart + maskOffs;
					byte* pMask = pMaskStart + maskOffs;
					int tEnd0 = tOverlap.h;
					int tEnd1 = tOverlap.w;

					for (int iy = 0; iy < tEnd0; ++iy)
					{
						for (int ix = 0; ix < tEnd1; ++ix)
						{
							if (0 < pMask[ix])
							{
								pPixel[ix] = _colour.Value;
							}
						}
						pPixel += m_width;
						pMask += m_width;
					}	// iy
				}	// fixed
			}	// fixed
		}	// ClearToColourMasked	


		//-----------------------------------------------------
		// Description: Calculate the intersection between this image and the given position and 
		//		size. 
		// Arguments: _x, _y - position to clip against (may be outside the image bounds)
		//			  _w, _h	- size of the clipping region
		//			  srcOffs - offset to the source pixel to copy from [output]
		//			  destOffs - offset to the destination pixel to (potentially) copy to [output]
		//----------------------------------------------------
		private irect CalcRegion(int _x, int _y, int _w, int _h, out int srcOffs, out int destOffs)
		{
			// Clip everything
			int x0 = _x;
			int y0 = _y;
			int x1 = x0 + _w;
			int y1 = y0 + _h;

			// Calculate new source start offset
			srcOffs = 0;
			if (x0 < 0)
			{
				srcOffs -= x0;
				x0 = 0;
			}
			if (y0 < 0)
			{
				// This advances the source offset by whole rows, using the clip width _w as the
				// source stride. PasteBitmap then steps the same offset by _srcImg.Width, which is
				// equal to _w there because the region was built from the source size.
				srcOffs -= y0 * _w;
				y0 = 0;
			}

			// Work out destination start point
			destOffs = x0 + m_width * y0;

			// Clip destination
			if (x1 > m_width)
				x1 = m_width;
			if (y1 > m_height)
				y1 = m_height;

			// Work out span - clamped dimensions and we're done
			return new irect(x0, y0, x1, y1);

		}   // CalcRegion


		//////-----------------------------------------------------
		////// Description: Replace all pixels in the source bitmap matching a particular
		////// colour with another
		////// Note: Clips within the dest image								
		////// Note: Modifies the alpha mask in the process							
		//////      _fillColour:	Colour to use when replacing colours
		//////		_tolerance:		If not NULL, defines how much tolerance is allowed when comparing colours
		//////		_toSelection	If true, then this operation will fill in everywhere except within the selection
		//////						otherwise the whole image is filled
		//////		_selectionMask: If _toSelection is true, defines the selection, otherwise it's the alpha mask holding the
		//////						decal of the filling
		////// Returns:			Returns the region of been filled
		//////----------------------------------------------------
		public unsafe irect ColourFill(ipoint _startPos, Colour _fillColour, ToleranceSettings _tolerance, bool _toSelection, Bitmap8 _selectionMask)
		{
			// Early out
			if (_fillColour.alpha == 0)
			{
				return new irect(0, 0, 0, 0);
			}

			var tTouchedArea = new irect(0, 0, m_width, m_height);

			// If we're creating a selection outside of the image, then just fill it in and don't worry
			if (_toSelection && (_selectionMask != null))
			{
				// Clip the selection region to the actual image region
				int tPixelOffs, tMaskOffs;
				irect tOverlap = CalcRegion(0, 0, _selectionMask.Width, _selectionMask.Height, out tPixelOffs, out tMaskOffs);

				if (tOverlap.w <= 0 || tOverlap.h <= 0)	// No effect
					return tTouchedArea;

				// Begin fill
				// This uses alpha blending to combine the new fill with the existing
				fixed (uint* pPixelStart = m_data)
				{
					fixed (byte* pMaskStart = _selectionMask.Data)
					{
						SPixel* pPixel = (SPixel*)(pPixelStart + tMaskOffs);
						byte* pMask = pMaskStart + tMaskOffs;
						int tEnd0 = tOverlap.h;
						int tEnd1 = tOverlap.w;

						for (int y = 0; y < tEnd0; ++y)
						{
							for (int x = 0; x < tEnd1; ++x)
							{
								// If selection here, then perform operation
								if (0 != *pMask)
								{
									int srcContrib = _fillColour.alpha;
									int dstContrib = (int)pPixel->a;
									// When the fill alpha is 254 or 255, it simply overwrites the
									// pixel.
									if (srcContrib > 253)
									{
										pPixel->r = (byte)_fillColour.red;
										pPixel->g = (byte)_fillColour.green;
										pPixel->b = (byte)_fillColour.blue;
										pPixel->a = (byte)_fillColour.alpha;
									}
									else if (dstContrib > 253)
									{
										int contStep = 255 - srcContrib;
										pPixel->r = (byte)((srcContrib * _fillColour.red + contStep * pPixel->r) / 255);
										pPixel->g = (byte)((srcContrib * _fillColour.green + contStep * pPixel->g) / 255);
										pPixel->b = (byte)((srcContrib * _fillColour.blue + contStep * pPixel->b) / 255);
									}
									else
									{
										// This is the general "over" blend in straight alpha. The
										// destination's weight is scaled by its own alpha and the
										// sum is divided by the result alpha. finalAlpha is never
										// 0 here, because srcContrib is at least 1 after the early
										// return at the top.
										int dstScale = (255 - srcContrib) * dstContrib / 255;
										int finalAlpha = srcContrib + dstScale;
										pPixel->r = (byte)((srcContrib * _fillColour.red + dstScale * pPixel->r) / finalAlpha);
										pPixel->g = (byte)((srcContrib * _fillColour.green + dstScale * pPixel->g) / finalAlpha);
										pPixel->b = (byte)((srcContrib * _fillColour.blue + dstScale * pPixel->b) / finalAlpha);
										pPixel->a = (byte)finalAlpha;
									}
								}
								++pPixel;
								++pMask;
							}	// x
							pPixel += (m_width - tOverlap.w);
							pMask += (m_width - tOverlap.w);

						}	// y
					}	// fixed
				}

				// Describe the area that has been touched when everything is complete - i.e. all the image area
				tTouchedArea.left = 0;
				tTouchedArea.right = _selectionMask.Width;
				tTouchedArea.top = 0;
				tTouchedArea.bottom = _selectionMask.Height;
				return tTouchedArea;
			}	// if _toSelection

			// Standard fill - calculate the effect area
			Bitmap8 tFillArea = GetFillMask(tTouchedArea, _startPos, _tolerance, _selectionMask);
			// Note that the rect returned is the full-mask extent from the selection branch. The
			// extremes GetFillMask writes into tTouchedArea are kept on that object but are not
			// used to narrow this result.
			return ColourFill(_startPos, _fillColour, _tolerance, true, tFillArea);

		}	// ColourFill


		public bool PointInBounds(ipoint _pt)
		{
			return _pt.x >= 0 && _pt.x < m_width && _pt.y >= 0 && _pt.y < m_height;
		}


		//-----------------------------------------------------
		// Description: Generate a mask representing the specific
		// colour fill region.
		//----------------------------------------------------
		internal unsafe Bitmap8 GetFillMask(irect _area, ipoint _startPos, ToleranceSettings _tolerance, Bitmap8 _selectionMask)
		{
			var tFillMap = new Bitmap8(m_width, m_height);

			// Check starting pos is valid
			if (!PointInBounds(_startPos))
			{
				string tMsg = string.Format("GetFillMask: invalid starting position ({0},{1})", _startPos.x, _startPos.y);
				YYDebug.Assert(false, tMsg);
				return tFillMap;
			}

			// Grab bgr to check
			Colour tBgrToCheck = new Colour(m_data[_startPos.y * m_width + _startPos.x]);

			// Prepare stack for trial lines
			int nLine = _startPos.y;
			var tStack = new Stack<KeyValuePair<int, LineData>>();

			// Add each line processed to stop doing each line more than once
			var tLineProcessD = new Dictionary<int, List<LineData>>();

			// Push first line
			LineData tLine;
			if (GetEndPoints(_startPos, tBgrToCheck, _tolerance, _selectionMask, out tLine))
			{
				tStack.Push(new KeyValuePair<int, LineData>(nLine, tLine));
				tLineProcessD[nLine] = new List<LineData>();
				tLineProcessD[nLine].Add(tLine);
			}

			// Scan until no more lines available
			while (0 < tStack.Count)
			{
				KeyValuePair<int, LineData> kvp = tStack.Pop();
				nLine = kvp.Key;
				int nEndLeft = kvp.Value.start;
				int nEndRight = kvp.Value.end;

				// Get lines for neighbors, y-1 and y+1
				int nAboveLine = nLine - 1;
				int nBelowLine = nLine + 1;

				// Fill pixels for current line
				fixed (byte* pFillMapStart = tFillMap.Data)
				{
					// LineData.end is exclusive, so this run writes the bytes from start up to end
					// - 1.
					byte* pFillMap = pFillMapStart + (nLine * m_width + nEndLeft);
					for (int tI = nEndLeft; tI < nEndRight; ++tI)
					{
						*pFillMap = 0xff;
						pFillMap++;
					}
				}	// fixed


				// Process each pixel along processed line
				// - look above and below for new, unlooked-at trial lines
				for (int x = nEndLeft; x < nEndRight; x++)
				{
					// first: any candidate line above
					if (-1 < nAboveLine && 0x00 == tFillMap.Data[nAboveLine * m_width + x])
					{
						// already processed?
						bool bProcessed = false;
						List<LineData> ld;
						if (tLineProcessD.TryGetValue(nAboveLine, out ld))
						{
							foreach (LineData t in ld)
							{
								if (x >= t.start && x <= t.end)
								{
									bProcessed = true;
									break;
								}
							}
						}
						// not processed?
						if (!bProcessed && GetEndPoints(new ipoint(x, nAboveLine), tBgrToCheck, _tolerance, _selectionMask, out tLine))
						{
							tStack.Push(new KeyValuePair<int, LineData>(nAboveLine, tLine));
							// Each push replaces the recorded list for that row with only the
							// newest span. Earlier spans on the row are then guarded only by the
							// fill map once they have been popped.
							tLineProcessD[nAboveLine] = new List<LineData>();
							tLineProcessD[nAboveLine].Add(tLine);
						}
					}

					// then: any candidate line below
					if (m_height > nBelowLine && 0x00 == tFillMap.Data[nBelowLine * m_width + x])
					{
						// already processed?
						bool bProcessed = false;
						List<LineData> ld;
						if (tLineProcessD.TryGetValue(nBelowLine, out ld))
						{
							foreach (LineData t in ld)
							{
								if (x >= t.start && x <= t.end)
								{
									bProcessed = true;
									break;
								}
							}
						}
						// not processed?
						if (!bProcessed && GetEndPoints(new ipoint(x, nBelowLine), tBgrToCheck, _tolerance, _selectionMask, out tLine))
						{
							tStack.Push(new KeyValuePair<int, LineData>(nBelowLine, tLine));
							tLineProcessD[nBelowLine] = new List<LineData>();
							tLineProcessD[nBelowLine].Add(tLine);
						}
					}
				}	// for x

				// Record the fill area extremes
				_area.left = Math.Min(_area.left, nEndLeft);
				_area.right = Math.Max(_area.right, nEndRight);
				_area.top = Math.Min(_area.top, nLine);
				_area.bottom = Math.Max(_area.bottom, nLine);
			}

			// Return result
			return tFillMap;
		}	// GetFillMask

		// BGRA method
		private unsafe bool PixelFillTest(Colour _testBGR, int _ixPixel, ToleranceSettings _tolerance)
		{
			bool bResult = false;

			if (_tolerance == null)
			{
				bResult = (_testBGR.Value == m_data[_ixPixel]);
			}
			else
			{
				fixed (uint* tPixels = &(m_data[_ixPixel]))
				{
					var tBgra = (SPixel*)tPixels;
					int theTolerance = _tolerance.Tolerance;
					int tesseraction;
					if (_tolerance.bColourOnly)
					{
						// In colour-only mode the tolerance is per channel, so the limit is
						// tripled to match the summed difference of three channels. Example: a
						// tolerance of 10 allows a total RGB difference of 30.
						tesseraction = Math.Abs(_testBGR.red - tBgra->r) + Math.Abs(_testBGR.green - tBgra->g) + Math.Abs(_testBGR.blue - tBgra->b);
						theTolerance *= 3;
					}
					else
					{
						int tAlphaTest = _testBGR.alpha;
						int tAlphaImg = (int)tBgra->a;

						// Each channel is weighted by its alpha before comparing, so colours that
						// differ only where they are nearly transparent still match. Alpha
						// difference is scaled by 255 to the same range. The limit is tolerance *
						// 765, which is 3 * 255.
						int tTessB = Math.Abs(_testBGR.red * tAlphaTest - tBgra->r * tAlphaImg);
						int tTessG = Math.Abs(_testBGR.green * tAlphaTest - tBgra->g * tAlphaImg);
						int tTessR = Math.Abs(_testBGR.blue * tAlphaTest - tBgra->b * tAlphaImg);
						int tTessA = Math.Abs(tAlphaTest - tAlphaImg) * 255;

						tesseraction = tTessB + tTessG + tTessR + tTessA;
						theTolerance *= 765;
					}

					bResult = (tesseraction <= theTolerance);
				}
			}

			// Return result
			return bResult;
		} // PixelFillTest		


		//-----------------------------------------------------
		// Description: Find start and end pixels matching a particular colour in a given line.
		//		Sees how far left and right it can extend along the line until it's gone outside the tolerance
		// Returns: Start and end of the colour matching section. Note: mask may not change the result unless
		// it's idenically the same colour as _bgrToCheck
		// Arguments: bgrToCheck - BGR from original pixel
		//				_tolerance - how much tolerance we'll allow for a range between colours (i.e. this allows
		//							a range of colours to be considered a match)
		//----------------------------------------------------
		internal bool GetEndPoints(ipoint _pos, Colour _bgrToCheck, ToleranceSettings _tolerance, Bitmap8 _mask, out LineData _endpoint)
		{
			_endpoint.start = -1;
			_endpoint.end = -1;

			// Make sure we're not out of image range
			if (0 > _pos.x || 0 > _pos.y || m_width <= _pos.x || m_height <= _pos.y)
				return false;

			// Get left end point
			int nStartLeft = -1;
			int nEndRight = -1;
			int nStartX = _pos.x;
			int nY = _pos.y;

			// Fast case
			if (_tolerance == null)
			{
				// Do pixel test
				for (int x = nStartX; x > -1; x--)
				{
					// Done?
					if ((_mask != null && _mask.Data[nY * m_width + x] != 0) || (_bgrToCheck.Value != m_data[nY * m_width + x]))
					{
						nStartLeft = x + 1;
						break;
					}
				}

				// Account for reaching end-of-line
				if (-1 == nStartLeft && ((_mask != null && _mask.Data[nY * m_width] != 0) || (_bgrToCheck.Value == m_data[nY * m_width])))
					nStartLeft = 0;

				// Get right end point
				for (int x = nStartX; x < m_width; x++)
				{
					// Done?
					if ((_mask != null && _mask.Data[nY * m_width + x] != 0) || (_bgrToCheck.Value != m_data[nY * m_width + x]))
					{
						nEndRight = x;
						break;
					}
				}

				// Account for reaching end-of-line
				if (-1 == nEndRight && ((_mask != null && _mask.Data[nY * m_width + (m_width - 1)] != 0) || (_bgrToCheck.Value == m_data[nY * m_width + (m_width - 1)])))
					nEndRight = m_width;
			}
			else	// slow case - tolerance is active
			{
				// Pass over to the tolerance version
				// SPECIAL: if the tolerance is zero but the colour should be judged on RGBA, then we can just pass 
				// it through as NULL
				ToleranceSettings tTestTolerance = _tolerance;
				// With zero tolerance on full RGBA, PixelFillTest reduces to exact equality.
				// Passing null takes its cheaper whole-value comparison.
				if ((tTestTolerance != null) && (0 == tTestTolerance.Tolerance) && (!tTestTolerance.bColourOnly))
				{
					tTestTolerance = null;
				}

				// Left
				for (int x = nStartX; x > -1; x--)
				{
					if (!PixelFillTest(_bgrToCheck, nY * m_width + x, tTestTolerance))
					{
						nStartLeft = x + 1;
						break;
					}
				}

				// Account for reaching end-of-line
				if (-1 == nStartLeft && PixelFillTest(_bgrToCheck, nY * m_width, tTestTolerance))
					nStartLeft = 0;

				// Right
				for (int x = nStartX; x < m_width; x++)
				{
					if (!PixelFillTest(_bgrToCheck, nY * m_width + x, tTestTolerance))
					{
						nEndRight = x;
						break;
					}
				}

				// Account for reaching end-of-line
				if (-1 == nEndRight && PixelFillTest(_bgrToCheck, nY * m_width + (m_width - 1), tTestTolerance))
					nEndRight = m_width;
			}

			// Check we have a valid line
			if (-1 != nStartLeft && -1 != nEndRight)
			{
				_endpoint.start = nStartLeft;
				_endpoint.end = nEndRight;
				return true;
			}

			return false;
		}	// GetEndPoints

		public irect BrushFill(ipoint _startPos, Bitmap32 _fillBrush, ToleranceSettings _tolerance, bool _toSelection, Bitmap8 _selectionMask)
		{
			// The thing to do here is to call GetFillmask to generate the mask then blit the brush accordingly through
			// the mask
			irect tBrushFill = new irect();

			// Special case
			if (_toSelection && _selectionMask != null)
			{
				// Go through selection mask and blit the fill brush where the selection indicates it's valid
				// Indicate the direct effect area as being the dimensions of the selection mask
				for (int j = 0; j < m_height; j += _fillBrush.Height)
				{
					for (int i = 0; i < m_width; i += _fillBrush.Width)
					{
						BlendBitmap(new ipoint(i, j), _fillBrush, null, _selectionMask);
					}
				}
				tBrushFill.left = 0;
				tBrushFill.right = _selectionMask.Width;
				tBrushFill.top = 0;
				tBrushFill.bottom = _selectionMask.Height;
				return tBrushFill;
			}

			// Go on to get the fill mask
			Bitmap8 tBrushMask = GetFillMask(tBrushFill, _startPos, _tolerance, _selectionMask);

			return BrushFill(_startPos, _fillBrush, _tolerance, true, tBrushMask);

		}


		//-----------------------------------------------------
		// Description: Draws a line between two points using a particular brush and mask
		// Note: Clips within the dest image
		//		_startPos:		Position to start from
		//		_endPos:		Position to end at 
		//		_lineBrush:		Brush to draw with
		//		_alphaMask:		Alpha mask to blend from
		//      _selectionMask: A mask that blocks or allows the drawing process onto the destination image (optional)
		//----------------------------------------------------		
		public bool DrawLine(ipoint _startPos, ipoint _endPos, Bitmap32 _lineBrush, Bitmap8 _alphaMask, Bitmap8 _selectionMask, bool isBlend = true)
		{
			bool bTouchedMask = false;

			ipoint d = new ipoint(_endPos.x - _startPos.x, _endPos.y - _startPos.y),
			sgn = new ipoint(((d.x > 0) ? 1 : 0) - ((d.x < 0) ? 1 : 0), ((d.y > 0) ? 1 : 0) - ((d.y < 0) ? 1 : 0));

			// This is Bresenham with doubled deltas so the error term stays in integers.
			d.x = Math.Abs(d.x) << 1;
			d.y = Math.Abs(d.y) << 1;

			ipoint tStep = new ipoint(_startPos);
			// The brush is centred on each line point, so every stamp is offset by half the brush
			// size. With odd sizes this rounds down, so for a width of 5 the centre is at offset
			// 2.
			ipoint tModedPos = new ipoint(_lineBrush.Width / 2, _lineBrush.Height / 2);
			if (isBlend)
				bTouchedMask |= BlendBitmap(new ipoint(_startPos.x - tModedPos.x, _startPos.y - tModedPos.y), _lineBrush, _alphaMask, _selectionMask);
			else
				bTouchedMask |= SubAlphaWithMask(new ipoint(_startPos.x - tModedPos.x, _startPos.y - tModedPos.y), _lineBrush, _alphaMask, _selectionMask);

			if (_startPos == _endPos)
				return bTouchedMask;

			if (d.x >= d.y)
			{
				int err = d.y - (d.x >> 1);
				while (tStep.x != _endPos.x)
				{
					// When the error is exactly 0, the minor axis steps only on positive-x (or
					// positive-y) lines. This makes the pixels chosen the same whichever end the
					// line is drawn from.
					if((err >= 0) && ((err != 0) || (sgn.x > 0)))
					{
						err -= d.x;
						tStep.y += sgn.y;
					}
					err += d.y;
					tStep.x += sgn.x;

					if (isBlend)
						bTouchedMask |= BlendBitmap(new ipoint(tStep.x - tModedPos.x, tStep.y - tModedPos.y), _lineBrush, _alphaMask, _selectionMask);
					else
						bTouchedMask |= SubAlphaWithMask(new ipoint(tStep.x - tModedPos.x, tStep.y - tModedPos.y), _lineBrush, _alphaMask, _selectionMask);
				}
			}
			else
			{
				int err = d.x - (d.y >> 1);
				while (tStep.y != _endPos.y)
				{
					if ((err >= 0) && ((err != 0) || (sgn.y > 0)))
					{
						err -= d.y;
						tStep.x += sgn.x;
					}
					err += d.x;
					tStep.y += sgn.y;

					if (isBlend)
						bTouchedMask |= BlendBitmap(new ipoint(tStep.x - tModedPos.x, tStep.y - tModedPos.y), _lineBrush, _alphaMask, _selectionMask);
					else
						bTouchedMask |= SubAlphaWithMask(new ipoint(tStep.x - tModedPos.x, tStep.y - tModedPos.y), _lineBrush, _alphaMask, _selectionMask);
				}
			}

			return bTouchedMask;
		}	// DrawLine


		//-----------------------------------------------------
		// Description: Draw the ellipse with the given parameters.
		// Arguments: _a - position A (top left)
		//			  _b - position B (bottom right)
		//			  _destMask - destination mask
		//----------------------------------------------------
		public bool DrawEllipse(ipoint _a, ipoint _b, Bitmap32 _brush,
			Bitmap8 _alphaMask, Bitmap8 _destMask)
		{
			// This is the integer ellipse rasteriser for the bounding box _a to _b, stepping
			// through all four quadrants together. a and b are the box width and height, and b1 is
			// the parity of the height.
			long x0 = _a.x, x1 = _b.x, y0 = _a.y, y1 = _b.y;
			long a = Math.Abs(x1 - x0), b = Math.Abs(y1 - y0), b1 = b & 1; /* values of diameter */
			double dx = 4 * (1 - a) * b * b, dy = 4 * (b1 + 1) * a * a; /* error increment */
			double err = dx + dy + b1 * a * a, e2; /* error of 1.step */

			// The corners are put in order so x0 <= x1 and y0 <= y1 whichever way round they were
			// passed. y0 and y1 then start on the middle row, or the two middle rows when the
			// height is odd.
			if (x0 > x1) { x0 = x1; x1 += a; } /* if called with swapped points */
			if (y0 > y1) y0 = y1; /* .. exchange them */
			y0 += (b + 1) / 2; y1 = y0 - b1; /* starting pixel */

			a *= 8 * a;
			b1 = 8 * b * b;

			// Track if the operation has any effect
			bool bDidEffect = false;

			while (x0 <= x1)
			{
				bDidEffect |= PasteBitmap(new ipoint((float)x1, (float)y0), _brush, _destMask);
				bDidEffect |= PasteBitmap(new ipoint((float)x0, (float)y0), _brush, _destMask);
				bDidEffect |= PasteBitmap(new ipoint((float)x0, (float)y1), _brush, _destMask);
				bDidEffect |= PasteBitmap(new ipoint((float)x1, (float)y1), _brush, _destMask);

				/* error steps */
				e2 = (2 * err);
				if (e2 <= dy) { y0++; y1--; err += dy += a; }  /* y step */
				if (e2 >= dx || 2 * err > dy) { x0++; x1--; err += dx += b1; } /* x */
			}

			// Very flat ellipses can leave the main loop before reaching the top and bottom rows.
			// This loop finishes those rows vertically.
			while (y0 - y1 < b)
			{ /* too early stop of flat ellipses a=1 */
				bDidEffect |= PasteBitmap(new ipoint((float)(x0 - 1), (float)y0), _brush, _destMask);
				bDidEffect |= PasteBitmap(new ipoint((float)(x1 + 1), (float)y0++), _brush, _destMask);
				bDidEffect |= PasteBitmap(new ipoint((float)(x0 - 1), (float)y1), _brush, _destMask);
				bDidEffect |= PasteBitmap(new ipoint((float)(x1 + 1), (float)y1--), _brush, _destMask);
			}

			return bDidEffect;

		}	// DrawEllipse


		//--------------------------------------------------------
		// Description: Draw a horizontal line from one place to another
		// Arguments: _brush - brush to draw with
		//		      _destMask - which parts, if any, to mask off
		//------------------------------------------------------
		unsafe private void FillLine(long x, long x2, long y, Bitmap32 _brush, Bitmap8 _destMask)
		{
			// Ensure we draw from left-to-right
			if (x > x2)
			{
				long t = x;
				x = x2;
				x2 = t;
			}

			// Check to see if we're out of range
			if (y < 0 || y >= Height)
				return;
			if (x >= Width)
				return;
			if (x2 < 0)
				return;

			// Check to see if part of the line is  within boundaries?
			if (x < 0)
				x = 0;
			if (x2 >= Width)
				x2 = Width - 1;

			// Is the destination mask invalid?
			if (_destMask != null && _destMask.Width != Width)
				_destMask = null;

			// OK now draw with or without mask
			if (_destMask != null)
			{
				fixed (uint* pSrcData = m_data, pSrcBrush = _brush.Data)
				{
					fixed (byte* pSrcMask = _destMask.Data)
					{
						// Get start and end of line
						uint uBrushPixel = (*pSrcBrush);
						unsafe
						{
							uint* pPixel = (pSrcData + (Width * y + x));
							uint* pEndPixel = (pPixel + (x2 - x + 1));
							byte* pMask = (pSrcMask + (_destMask.Width * y) + x);

							// Copy left-to-right
							while (pPixel != pEndPixel)
							{
								if (0 != *pMask++)
								{
									*pPixel++ = uBrushPixel;
								}
								else
								{
									pPixel++;
								}
							}
						} // unsafe
					}	// fixed
				}	// fixed
			}
			else
			{
				fixed (uint* pSrcData = m_data, pSrcBrush = _brush.Data)
				{
					// Get start and end of line
					uint uBrushPixel = (*pSrcBrush);
					uint* pPixel = (pSrcData + (Width * y + x));
					uint* pEndPixel = (pPixel + (x2 - x + 1));

					// Copy left-to-right
					while (pPixel != pEndPixel)
					{
						*pPixel++ = uBrushPixel;
					}
				}	// fixed
			}

		}	// FillLine


		//-----------------------------------------------------
		// Description: Draw the ellipse with the given parameters.
		// Arguments: _a - position A (top left)
		//			  _b - position B (bottom right)
		//			  _destMask	 - where to draw the brush (optionally)
		//			  _brush - brush to draw with
		//----------------------------------------------------
		public bool FillEllipse(ipoint _a, ipoint _b, Bitmap32 _brush, Bitmap8 _alphaMask, Bitmap8 _destMask)
		{
			long x0 = _a.x, x1 = _b.x, y0 = _a.y, y1 = _b.y;
			long a = Math.Abs(x1 - x0), b = Math.Abs(y1 - y0), b1 = b & 1; /* values of diameter */
			double dx = 4 * (1 - a) * b * b, dy = 4 * (b1 + 1) * a * a; /* error increment */
			double err = dx + dy + b1 * a * a, e2; /* error of 1.step */

			if (x0 > x1) { x0 = x1; x1 += a; } /* if called with swapped points */
			if (y0 > y1) y0 = y1; /* .. exchange them */
			y0 += (b + 1) / 2; y1 = y0 - b1; /* starting pixel */

			a *= 8 * a;
			b1 = 8 * b * b;

			// Track if the operation has any effect
			bool bDidEffect = false;

			// Optimization - if drawing vertically we want to see if we can avoid drawing lines where there
			// will be overlap.
			long nLastY0 = y0;
			long nLastY1 = y1;
			long nLastX0 = x0;
			long nLastX1 = x1;
			bool bFirstLine = true;

			while (x0 <= x1)
			{
				// Draw lines from x0-x1 on y0 and y1
				if (bFirstLine)
				{
					FillLine(x0, x1, y0, _brush, _destMask);
					if (y0 != y1)
						FillLine(x0, x1, y1, _brush, _destMask);
					nLastX0 = x0;
					nLastX1 = x1;
				}
				else
				{
					// Left end
					if (nLastX0 < x0)
					{
						FillLine(nLastX0, x0, y0, _brush, _destMask);
						if (y0 != y1)
							FillLine(nLastX0, x0, y1, _brush, _destMask);
					}
					// Right end
					if (nLastX1 > x1)
					{
						FillLine(x1, nLastX1, y0, _brush, _destMask);
						if (y0 != y1)
							FillLine(x1, nLastX1, y1, _brush, _destMask);
					}
					nLastX0 = x0;
					nLastX1 = x1;
				}
				bFirstLine = false;

				nLastY0 = y0;
				nLastY1 = y1;

				/* error steps */
				e2 = (2 * err);
				if (e2 <= dy) { y0++; y1--; err += dy += a; bFirstLine = true; }  /* y step */
				if (e2 >= dx || 2 * err > dy) { x0++; x1--; err += dx += b1; } /* x */

				bDidEffect = true;
			}

			for (; (y0 - y1) < b; y0++, y1--)
			{ /* too early stop of flat ellipses a=1 */
				// Rows already drawn by the main loop are skipped, so the flat-ellipse tail does
				// not overdraw them.
				if (y0 != nLastY0 && y0 != nLastY1)
					FillLine(x0 - 1, x1 + 1, y0, _brush, _destMask);
				if (y1 != nLastY1 && y1 != nLastY0 && y0 != y1)
					FillLine(x0 - 1, x1 + 1, y1, _brush, _destMask);
				nLastY0 = y0;
				nLastY1 = y1;
			}

			return bDidEffect;

		}	// FillEllipse	


		//-----------------------------------------------------
		// Description: Calculate the selection region of a given selection mask
		//----------------------------------------------------
		private irect CalcSelectionRegion(Bitmap8 _selectionMask)
		{
			// Nothing available?  Return the whole image area
			if (_selectionMask == null)
			{
				irect result = new irect(0, 0, m_width, m_height, true);
				return result;
			}

			// Calculate extent of single pixel rectangle / selection area
			irect tRet = _selectionMask.CalcMaskRegion();

			// Expand by one pixel to cover pixels that might share a boundary.  These get overlapped
			// when transparency is used and can cause seams to appear if the area is not expanded.
			if (0 < tRet.left) tRet.left -= 1;
			if (0 < tRet.top) tRet.top -= 1;
			if (m_height > tRet.bottom) tRet.bottom += 1;
			if (m_width > tRet.right) tRet.right += 1;

			return tRet;

		}	// CalcSelectionRegion

		public delegate SPixel PixelOp(SPixel pixel);

		//-----------------------------------------------------
		// Description:	Apply a generic pixel operation to the image. It can be clipped with the specified alpha
		//              mask - if available
		//----------------------------------------------------
		internal void ApplyPixelOp(Bitmap8 _destMask, PixelOp _pixelOp)
		{
			if (MaskValid(_destMask))
			{
				ApplyPixelOpMask(_destMask, _pixelOp);
			}
			else
			{
				ApplyPixelOpNoMask(_pixelOp);
			}
		}

		//-----------------------------------------------------
		// Description: Unslected alphamask version.
		// Arguments: _pixelOp - operation to perform on all pixels
		//----------------------------------------------------
		private unsafe void ApplyPixelOpNoMask(PixelOp _pixelOp)
		{
			fixed (uint* pPixPtr = m_data)
			{
				// Modulate each pixel of the image from the material
				uint* pPixel = pPixPtr;
				for (int y = 0; y < m_height; y++)
				{
					for (int x = 0; x < m_width; x++)
					{
						SPixel* destPixel = (SPixel*)pPixel;

						SPixel tColourModPixel = _pixelOp(*destPixel);

						*destPixel = tColourModPixel;
						pPixel++;
					}
				}	// y
			}	// fixed
		}


		//-----------------------------------------------------
		// Description: selected alphamask version.
		// Arguments: _destMask - selection mask to apply over
		// _pixelOp -generic pixel op
		//----------------------------------------------------
		private unsafe void ApplyPixelOpMask(Bitmap8 _destMask, PixelOp _pixelOp)
		{
			fixed (uint* pPixPtr = m_data)
			{
				fixed (byte* pMask = _destMask.Data)
				{
					uint* pPixel = pPixPtr;
					byte* pMaskPtr = pMask;
					for (int y = 0; y < m_height; y++)
					{
						for (int x = 0; x < m_width; x++)
						{
							SPixel* destPixel = (SPixel*)pPixel;

							// Only blit if mask indicates OK
							if (*pMaskPtr > 0)
							{
								SPixel tColourModPixel = _pixelOp(*destPixel);

								// Write colour modded pixel back
								*destPixel = tColourModPixel;
							}
							pPixel++;
							pMaskPtr++;
						}	// x
					}	// y
				}	// fixed
			}   // fixed		
		}	// ApplyPixelOpMask

		//-------------------------------------------------------
		// Description: Scale the bitmap to a new size using the given interpolator
		// Returns: scaled image (a clone if the size is unchanged)
		//--------------------------------------------------------
		internal Bitmap32 ScaleBitmap(int _newWidth, int _newHeight, IInterpolator _interp)
		{
			// We don't want to allocate memory if we don't need to
			if (_newWidth == Width && _newHeight == Height)
			{
				return Clone();
			}

			Bitmap32 destImg = new Bitmap32(_newWidth, _newHeight);

			_interp.Apply(this, destImg);
			return destImg;
		}

		internal unsafe Bitmap32 PremultiplyAlpha()
		{
			Bitmap32 result = new Bitmap32(Width, Height);

			fixed (uint* pSrcPtr = this.Data, pDstPtr = result.Data)
			{
				uint* pSrc = pSrcPtr;
				uint* pDst = pDstPtr;
				for (int i = 0; i < m_width * m_height; ++i)
				{
					SPixel* pRead = (SPixel*)pSrc;
					SPixel* pWrite = (SPixel*)pDst;
					// Integer truncation of the premultiplied value means a later
					// UnPremultiplyAlpha may not restore the original channels exactly.
					float a = pRead->a / 255.0f;
					pWrite->r = (byte)(pRead->r * a);
					pWrite->g = (byte)(pRead->g * a);
					pWrite->b = (byte)(pRead->b * a);
					pWrite->a = pRead->a;
					++pSrc;
					++pDst;
				}
			}

			return result;
		}

		internal unsafe void PremultiplyAlphaInPlace()
		{
			fixed (uint* pSrcPtr = this.Data)
			{
				uint* pSrc = pSrcPtr;
				for (int i = 0; i < m_width * m_height; ++i)
				{
					SPixel* pRead = (SPixel*)pSrc;
					float a = pRead->a / 255.0f;
					pRead->r = (byte)(pRead->r * a);
					pRead->g = (byte)(pRead->g * a);
					pRead->b = (byte)(pRead->b * a);
					++pSrc;
				}
			}
		}

		internal unsafe void UnPremultiplyAlpha()
		{
			fixed (uint* pSrcPtr = this.Data)
			{
				uint* pSrc = pSrcPtr;
				for (int i = 0; i < m_width * m_height; ++i)
				{
					SPixel* pRead = (SPixel*)pSrc;
					// Zero alpha maps to factor 0, so a fully transparent pixel becomes black
					// instead of dividing by zero.
					float a = pRead->a == 0 ? 0 : 255.0f / pRead->a;
					pRead->r = (byte)(pRead->r * a);
					pRead->g = (byte)(pRead->g * a);
					pRead->b = (byte)(pRead->b * a);
					++pSrc;
				}
			}
		}

		/// <summary>
		/// Find the bounding rectangle of the current image (or null if no non-zero alpha bits)
		/// </summary>
		/// <returns>A rectangle controlling the image extents</returns>
		public unsafe irect CalculateNonEmptyBounds()
		{
			// The search starts from an inverted box. If no pixel has non-zero alpha, w or h is <=
			// 0 and null is returned.
			int min_x = m_width;
			int max_x = 0;
			int min_y = m_height;
			int max_y = 0;

			fixed (uint* pPixPtr = this.Data)
			{
				uint* pPixel = pPixPtr;
				for (int y = 0; y < Height; y++)
				{
					for (int x = 0; x < Width; x++)
					{
						if (*pPixel >> 24 != 0)
						{
							min_x = Math.Min(min_x, x);
							max_x = Math.Max(max_x, x + 1);
							min_y = Math.Min(min_y, y);
							max_y = Math.Max(max_y, y + 1);
						}
						++pPixel;
					}
				}
			}

			irect result = new irect(min_x, min_y, max_x, max_y);
			if (result.w > 0 && result.h > 0)
			{
				return result;
			}

			return null;
		}

		internal Bitmap32 TrimBitmap()
		{
			irect nonEmpty = CalculateNonEmptyBounds();
			Bitmap32 returnImage;
			if (nonEmpty != null)
			{
				returnImage = CopyRegion(nonEmpty);
			}
			else
			{
				// An image with no visible pixels trims to a 1x1 transparent bitmap, not a
				// zero-sized one.
				returnImage = new Bitmap32(1, 1);
			}
			return returnImage;
		}

		// Freely Rotate Bitmap +/-
		internal static unsafe Bitmap32 FreeRotate(Bitmap32 _srcBitmap, float _degrees, bool _bInterpolate = true)
		{
			// If no degree, just return COPY
			if (_degrees == 0)
				return _srcBitmap.Clone();

			// Get angle
			double angle = _degrees * (Math.PI / 180.0);
			double sin = Math.Sin(angle);
			double cos = Math.Cos(angle);

			// Work out expansion in dimensions needed to keep the image from being clipped on rotation:
			// Modified from http://www.codeguru.com/forum/showthread.php?t=475450
			int nNewWidth = (int)Math.Ceiling(Math.Abs(cos * _srcBitmap.Width) + Math.Abs(sin * _srcBitmap.Height) - 0.001);
			int nNewHeight = (int)Math.Ceiling(Math.Abs(sin * _srcBitmap.Width) + Math.Abs(cos * _srcBitmap.Height) - 0.001);

			// Cache original dimensions
			int nWidth = _srcBitmap.Width;
			int nHeight = _srcBitmap.Height;

			// Create new destination img
			Bitmap32 destImg = new Bitmap32(nNewWidth, nNewHeight);

			// Gather a bunch of rotation variables
			Vector2 xStep = new Vector2((float)cos, -(float)sin);
			Vector2 yStep = new Vector2((float)sin, (float)cos);
			// This is the inverse mapping. Each destination pixel walks the source along xStep and
			// yStep, starting from the source point under the destination's top-left pixel so the
			// two centres line up.
			Vector2 orig = new Vector2((nWidth * 0.5f) - 0.5f, (nHeight * 0.5f) - 0.5f);
			Vector2 newOrig = orig - (xStep * ((nNewWidth - 1) * 0.5f)) - (yStep * ((nNewHeight - 1) * 0.5f));

			// Draw new stuff
			float srcX = newOrig.X;
			float srcY = newOrig.Y;
			uint pixel = 0;

			// Not interpolating
			if (!_bInterpolate)
			{
				fixed (uint* pSrcPixels = _srcBitmap.Data, pDstPixels = destImg.Data)
				{
					uint* pCurrDstPixel = pDstPixels;
					for (int j = 0; j < nNewHeight; ++j)
					{
						for (int i = 0; i < nNewWidth; ++i)
						{
							int srcPixX = (int)Math.Round(srcX);
							int srcPixY = (int)Math.Round(srcY);
							// Clamp - assume there exists a channel for alpha out of the box
							if (srcPixX >= 0 && srcPixX < nWidth && srcPixY >= 0 && srcPixY < nHeight)
							{ 
								*pCurrDstPixel = pSrcPixels[srcPixX + (srcPixY * nWidth)];
							}
							else
							{
								*pCurrDstPixel = 0;
							}
							pCurrDstPixel++;
							srcX += xStep.X;
							srcY += xStep.Y;
						}
						newOrig += yStep;
						srcX = newOrig.X;
						srcY = newOrig.Y;
					}	// j
				}	// fixed
			}
			else // sample and interpolate
			{
				fixed (uint* pSrcPixels = _srcBitmap.Data, pDstPixels = destImg.Data)
				{
					// Neighbours outside the source point at the local 'pixel', which is 0, so
					// they are transparent black with zero alpha and add nothing to the weights.
					SPixel* pixelAddr = (SPixel*)(&pixel);
					SPixel* pCurrDstPixel = (SPixel*)pDstPixels;
				
					for (int j = 0; j < nNewHeight; ++j)
					{
						for (int i = 0; i < nNewWidth; ++i)
						{
							float tSrcX = srcX;
							float tSrcY = srcY;

							int srcPixX = (int)Math.Floor(tSrcX);
							int srcPixY = (int)Math.Floor(tSrcY);

							float fracX = tSrcX - srcPixX;
							float fracY = tSrcY - srcPixY;

							float cbl = (1.0f-fracX) * (1.0f-fracY);
							float cbr = fracX * (1.0f-fracY);
							float ctl = (1.0f-fracX) * fracY;
							float ctr = fracX * fracY;

							SPixel* spl = pixelAddr;
							SPixel* spr = pixelAddr;
							SPixel* stl = pixelAddr;
							SPixel* str = pixelAddr;

							int testX = srcPixX;
							int testY = srcPixY;
							int ix = (srcPixY * nWidth) + (srcPixX);
							if (testX >= 0 && testX < nWidth && testY >= 0 && testY < nHeight) spl = (SPixel*)&(pSrcPixels[ix]);
							testX = srcPixX + 1;
							if (testX >= 0 && testX < nWidth && testY >= 0 && testY < nHeight) spr = (SPixel*)&(pSrcPixels[ix + 1]);
							testX = srcPixX;
							testY = srcPixY + 1;
							ix += nWidth;
							if (testX >= 0 && testX < nWidth && testY >= 0 && testY < nHeight) stl = (SPixel*)&(pSrcPixels[ix]);
							testX = srcPixX + 1;
							if (testX >= 0 && testX < nWidth && testY >= 0 && testY < nHeight) str = (SPixel*)&(pSrcPixels[ix + 1]);

							// Do the alpha
							float nPixA = (spl->a * cbl) + (spr->a * cbr) + (stl->a * ctl) + (str->a * ctr);
							pCurrDstPixel->a = (byte)nPixA;

							// Check alpha value for transparency to work out how to connect pixels:
							// if the value's 0, there will be no contribution from any of the
							// attached pixels (since they're transparent anyway)
							// This method prevents dark side effects along any contiguous edges
							if (nPixA <= 0)
							{
								// Empty
								pCurrDstPixel->r = pCurrDstPixel->g = pCurrDstPixel->b = 0;
							}
							else
							{
								// If here we have transparency

								// Weighting
								float divAlpha = 1.0f / nPixA;
								float w1 = spl->a * cbl;
								float w2 = spr->a * cbr;
								float w3 = stl->a * ctl;
								float w4 = str->a * ctr;

								// Set colours
								int tempRGB;
								tempRGB = (int)((spl->r * w1) + (spr->r * w2) + (stl->r * w3) + (str->r * w4));
								pCurrDstPixel->r = (byte)(tempRGB * divAlpha);
								tempRGB = (int)((spl->g * w1) + (spr->g * w2) + (stl->g * w3) + (str->g * w4));
								pCurrDstPixel->g = (byte)(tempRGB * divAlpha);
								tempRGB = (int)((spl->b * w1) + (spr->b * w2) + (stl->b * w3) + (str->b * w4));
								pCurrDstPixel->b = (byte)(tempRGB * divAlpha);
							}


							++pCurrDstPixel;

							// Iterate to next pixel
							srcX += xStep.X;
							srcY += xStep.Y;
						}
						newOrig += yStep;
						srcX = newOrig.X;
						srcY = newOrig.Y;
					}	// j

				}	// fixed
			}

			// Return new image
			return destImg;
		}

		public class ToleranceSettings
		{
			public ToleranceSettings(int _tolerance, bool _bColourOnly)
			{
				// Tolerance is a per-channel amount. PixelFillTest scales it by 3 for colour-only
				// checks and by 765 for full RGBA checks.
				Tolerance = _tolerance;
				bColourOnly = _bColourOnly;
			}

			public int Tolerance;
			public bool bColourOnly;
		}

		internal struct LineData
		{
			/// <summary>
			/// start is inclusive and end is exclusive, both as column indices within one row.
			/// </summary>
			public int start;
			public int end;
		}

		#endregion
	}
}
