namespace SolbeTec.Plugins.ImageEditor.Data
{
	internal interface IInterpolator
	{
		void Apply(Bitmap32 _srcBitmap, Bitmap32 _destBitmap);
	}

	internal class NearestInterpolator : IInterpolator
	{
		/// <summary>
		/// Samples at the centre of each destination pixel's source span. For example, scaling 4 to
		/// 2 gives scale 2 and offset 1, which samples source x 1 and 3.
		/// </summary>
		public void Apply(Bitmap32 _srcBitmap, Bitmap32 _destBitmap)
		{
			//scale up
			int destW = _destBitmap.Width;
			int destH = _destBitmap.Height;
			float scaleX = (float)_srcBitmap.Width / destW;
			float scaleY = (float)_srcBitmap.Height / destH;
			float offsetX = scaleX * 0.5f;
			float offsetY = scaleY * 0.5f;
			int iDested = 0;

			for (int y = 0; y < destH; ++y)
			{
				for (int x = 0; x < destW; ++x)
				{
					var iSampleX = (int)(scaleX * x + offsetX);
					var iSampleY = (int)(scaleY * y + offsetY);
					_destBitmap.Data[iDested++] = _srcBitmap.Data[iSampleX + (iSampleY * _srcBitmap.Width)];
				}
			}
		}
	}

	internal class LinearInterpolater : IInterpolator
	{
		/// <summary>
		/// Corner-aligned bilinear sampling: the first and last destination pixels map exactly onto
		/// the first and last source pixels. For example, 3 to 5 gives a step of 0.5.
		/// </summary>
		public void Apply(Bitmap32 _srcBitmap, Bitmap32 _destBitmap)
		{
			//scale up
			int destW = _destBitmap.Width;
			int destH = _destBitmap.Height;
			float stepScaleX = 0f;
			float stepScaleY = 0f;

			// A single destination column keeps step 0, so it samples source column 0 only and
			// avoids a divide by zero.
			if (destW > 1)
			{
				// Note : the -1 here is pretty important to keep the top corner positions consistent and not skip pixels
				// the Y scale doesn't need this so it can read off the edge but this doesn't adversely affect rendering
				// so no extra if tests required.
				stepScaleX = (_srcBitmap.Width - 1) / (float)(destW - 1);
			}

			if (destH > 1)
			{
				stepScaleY = (_srcBitmap.Height - 1) / (float)(destH - 1);
			}

			// Get the index that will create the max box we could sample array out of bounds, so there is a check
			// each sample this needs to be set once and then we don't need to set that value here as well as when we sample.
			var iMaxSample = ((_srcBitmap.Width) * (_srcBitmap.Height) - 1);

			unsafe
			{
				// This is core to using unsafe code that cannot directly have e.g. array w & r positions
				// with arrays need to turn them into stationary memory blocks.
				fixed (uint* pSrcData = _srcBitmap.Data, pDestData = _destBitmap.Data)
				{
					Bitmap32.SPixel* pSPixelDest = (Bitmap32.SPixel*)pDestData;
					Bitmap32.SPixel* pSPixelSrc = (Bitmap32.SPixel*)pSrcData;

					// loop for dest Y
					for (int yd = 0; yd < destH; ++yd)
					{
						// loop for dest X
						for (int xd = 0; xd < destW; ++xd)
						{
							//Get interpolated pixel colours (not alpha - note this was before but I don't recall why. It means
							// we can get discontinuirty in the alpha, and especially when re sampled we can get black rather than
							// consistent colour.
							float scaleX = stepScaleX * xd;
							float scaleY = stepScaleY * yd;

							int prevX = (int)scaleX;
							int prevY = (int)scaleY;
							float fracX = scaleX - prevX;
							float fracY = scaleY - prevY;
							float i_fracX = 1.0f - fracX;
							float i_fracY = 1.0f - fracY;
							float fact00 = i_fracX * i_fracY;
							float fact01 = (fracX) * i_fracY;
							float fact10 = i_fracX * (fracY);
							float fact11 = fracX * fracY;

							// Calculate the source positions and we now need to make sure we don't go out of bounds
							// this is done by capping to the last pixel, note this a simple border and doesn't do any
							// extending of the buffer.
							var src00 = prevY * _srcBitmap.Width + prevX;
							var src01 = src00;
							var src10 = src00 + 1;
							var src11 = src00 + _srcBitmap.Width;
							var src12 = src11 + 1;


							// we now precompute the array bounds and do a quick check to stop reading positions we cannot. 
							if(src01 > iMaxSample)
							{
								src01 = iMaxSample;
							}
							if (src10 > iMaxSample)
							{
								src10 = iMaxSample;
							}
							if (src11 > iMaxSample)
							{
								src11 = iMaxSample;
							}
							if (src12 > iMaxSample)
							{
								src12 = iMaxSample;
							}

							Bitmap32.SPixel* pSpixel00 = &pSPixelSrc[src01];
							Bitmap32.SPixel* pSpixel01 = &pSPixelSrc[src10];
							Bitmap32.SPixel* pSpixel10 = &pSPixelSrc[src11];
							Bitmap32.SPixel* pSpixel11 = &pSPixelSrc[src12];

							// new and improved sample method which will generate correct bleeding colour for alpha regions.
							var destalpha = (pSpixel00->a * fact00) + (pSpixel01->a * fact01) + (pSpixel10->a * fact10) + (pSpixel11->a * fact11);

							// We multipy each colour channel by the alpha then at the end in the division we account for
							// the fact we've multi alpha and then count pixels. Because we reference the SPixel directly
							// this is practicaly quite cheap, however not ideal, we may want to pre-mulitpy by alpha on 
							// bitmap creation.
							Bitmap32.SPixel* pDestSPixel = &pSPixelDest[xd + (yd * destW)];
							pDestSPixel->a = (byte)destalpha;
							var red = (int)((pSpixel00->r * pSpixel00->a * fact00) +
											(pSpixel01->r * pSpixel01->a * fact01) +
											(pSpixel10->r * pSpixel10->a * fact10) +
											(pSpixel11->r * pSpixel11->a * fact11));
							pDestSPixel->r = destalpha > 0 ? (byte)(red / destalpha) : (byte)0;
							
							var green = (int)((pSpixel00->g * pSpixel00->a * fact00) +
											(pSpixel01->g * pSpixel01->a * fact01) +
											(pSpixel10->g * pSpixel10->a * fact10) +
											(pSpixel11->g * pSpixel11->a * fact11)); 

							pDestSPixel->g = destalpha > 0 ? (byte)(green / destalpha) : (byte)0;
							var blue = (int)((pSpixel00->b * pSpixel00->a * fact00) +
											(pSpixel01->b * pSpixel01->a * fact01) +
											(pSpixel10->b * pSpixel10->a * fact10) +
											(pSpixel11->b * pSpixel11->a * fact11));
							pDestSPixel->b = destalpha > 0 ? (byte)(blue / destalpha) : (byte)0;
						}
					}
				}
			}
		}
	}
}
