/*
 * Resizes a source bitmap to the destination bitmap's size by bilinear interpolation. Each
 * destination pixel is blended from the four source pixels around its mapped position, and results
 * are written row by row through a single advancing pointer.
 */
namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Data
{
    internal class LinearInterpolater: IInterpolator
    {
        unsafe public void Apply(Bitmap32 _srcBitmap, Bitmap32 _destBitmap)
        {
            int w = _destBitmap.Width;
            int h = _destBitmap.Height;
            float scaleX = 0.0f;
            float scaleY = 0.0f;

            if(w > 1)
            {
                // Maps the first and last destination columns onto the first and last source
                // columns. For example, a 5-wide source and a 9-wide destination give 4/8 = 0.5,
                // so column 3 samples source x 1.5. A width of 1 keeps the scale at 0, which
                // avoids dividing by zero and samples only column 0.
                scaleX = (float)(_srcBitmap.Width - 1) / (w - 1);
            }

            if(h > 1)
            {
                scaleY = (float)(_srcBitmap.Height - 1) / (h - 1);
            }

            // Clamping each neighbour index to this last element keeps all four reads inside the
            // source buffer at the bottom row and right edge.
            int maxIndex = (_srcBitmap.Width * _srcBitmap.Height) - 1;

            fixed (uint* pS = _srcBitmap.Data, pD = _destBitmap.Data)
            {
                // Destination pixels are filled in row-major order by incrementing this pointer,
                // so the destination buffer must hold at least w*h pixels.
                Bitmap32.SPixel* destPix = (Bitmap32.SPixel*)pD;

                for(int yy = 0; yy < h; ++yy)
                {
                    for (int xx = 0; xx < w; ++xx)
                    {
                        float calcd_origX = scaleX * xx;
                        float calcd_origY = scaleY * yy;
                        int origX = (int)calcd_origX;
                        int origY = (int)calcd_origY;
                        float decimalX = calcd_origX - origX;
                        float decimalY = calcd_origY - origY;
                        // These four bilinear weights always sum to 1. For x 1.5 and y 0 they are
                        // 0.5, 0.5, 0 and 0.
                        float pnt1_amt = (1.0f - decimalX) * (1.0f - decimalY);
                        float pnt2_amt = (decimalX) * (1.0f - decimalY);
                        float pnt3_amt = (1.0f - decimalX) * (decimalY);
                        float pnt4_amt = (decimalX) * (decimalY);

                        int index = ((origY) * _srcBitmap.Width) + origX;
                        int index1 = index;
                        int index2 = index + 1;
                        int index3 = index + _srcBitmap.Width;
                        int index4 = index3 + 1;

                        if(index1 > maxIndex)
                        {
                            index1 = maxIndex;
                        }

                        if (index2 > maxIndex)
                        {
                            index2 = maxIndex;
                        }

                        if (index3 > maxIndex)
                        {
                            index3 = maxIndex;
                        }

                        if (index4 > maxIndex)
                        {
                            index4 = maxIndex;
                        }

                        Bitmap32.SPixel* pnt1 = (Bitmap32.SPixel*)(&pS[index1]);
                        Bitmap32.SPixel* pnt2 = (Bitmap32.SPixel*)(&pS[index2]);
                        Bitmap32.SPixel* pnt3 = (Bitmap32.SPixel*)(&pS[index3]);
                        Bitmap32.SPixel* pnt4 = (Bitmap32.SPixel*)(&pS[index4]);

                        // Alpha is the plain weighted average of the four neighbours, and it also
                        // serves as the divisor for the colour channels below.
                        float divide = pnt1->a * pnt1_amt + pnt2->a * pnt2_amt + pnt3->a * pnt3_amt + pnt4->a * pnt4_amt;
                        destPix->a = (byte)divide;
                        // Each colour channel is weighted by its pixel's alpha, then divided by
                        // the blended alpha. This keeps transparent neighbours from tinting the
                        // result, and the channel becomes 0 when the blended alpha is zero.
                        int R = (int)((pnt1->r * pnt1->a * pnt1_amt) + (pnt2->r * pnt2->a * pnt2_amt) + (pnt3->r * pnt3->a * pnt3_amt) + (pnt4->r * pnt4->a * pnt4_amt));
                        destPix->r = divide > 0.0f ? (byte)(R / divide) : (byte)0;
                        int G = (int)((pnt1->g * pnt1->a * pnt1_amt) + (pnt2->g * pnt2->a * pnt2_amt) + (pnt3->g * pnt3->a * pnt3_amt) + (pnt4->g * pnt4->a * pnt4_amt));
                        destPix->g = divide > 0.0f ? (byte)(G / divide) : (byte)0;
                        int B = (int)((pnt1->b * pnt1->a * pnt1_amt) + (pnt2->b * pnt2->a * pnt2_amt) + (pnt3->b * pnt3->a * pnt3_amt) + (pnt4->b * pnt4->a * pnt4_amt));
                        destPix->b = divide > 0.0f ? (byte)(B / divide): (byte)0;
                        ++destPix;
                    }
                }

            }
        }
    }
}
