/*
 * Decodes one image of a Windows icon file into a buffer of width × height pixels, 4 bytes each,
 * with the top row first. The constructor reads a 16-byte directory entry from the stream's
 * current position. ReadPixelData must then be called with the same stream. It seeks to that
 * entry's absolute offset, decodes the data and swaps bytes 0 and 2 of each pixel. Only after that
 * call do Pixels, and in one branch Width and Height, hold their final values. BitmapInfoHeader
 * holds the parsed 40-byte bitmap header, and Compression names its compression field.
 */
using System;
using System.IO;
namespace SolbeTec.Core.Utils
{
    class IcoImage
    {
        /// <summary>
        /// Pixel dimensions from the directory entry, where a stored 0 means 256; the else branch
        /// of ReadPixelData overwrites both.
        /// </summary>
        int width;
        int height;
        byte paletteColourCount;
        System.UInt16 color;
        System.UInt16 bpp;
        /// <summary>
        /// Byte count and absolute stream position of the image data, as given in the directory
        /// entry.
        /// </summary>
        System.UInt32 size;
        System.UInt32 offset;
        BitmapInfoHeader icHeader;
        /// <summary>
        /// Output buffer with 4 bytes per pixel and rows top first; it stays null until
        /// ReadPixelData runs.
        /// </summary>
        byte[] pixelData;

        public IcoImage(Stream _stream)
        {
            // The entry's fields sit at fixed offsets: 0 width, 1 height, 2 palette count, 4 and 6
            // two 16-bit values, 8 the data size and 12 the data offset.
            byte[] header = new byte[16];
            _stream.Read(header, 0, 16);
            // A byte holds only 0–255, so 0 stands for 256: header[0]=0 gives width 256, and
            // header[0]=48 gives 48.
            width = header[0] == 0 ? 256 : header[0];
            height = header[1] == 0 ? 256 : header[1];
            paletteColourCount = header[2];
            color = BitConverter.ToUInt16(header, 4);
            bpp = BitConverter.ToUInt16(header, 6);
            size = BitConverter.ToUInt32(header, 8);
            offset = BitConverter.ToUInt32(header, 12);
        }

        public void ReadPixelData(Stream _stream)
        {
            _stream.Seek(offset, SeekOrigin.Begin);
            // Clamps the read to what the stream actually holds: offset 1000, size 5000 and length
            // 3000 read 2000 bytes; an offset past the end reads nothing, so the test below goes
            // to the else branch.
            long available = Math.Max(0L, _stream.Length - offset);
            byte[] data = new BinaryReader(_stream).ReadBytes((int)Math.Min((long)size, available));
            // Data that starts with the 32-bit little-endian value 40, the size of a
            // BITMAPINFOHEADER, is decoded here; anything else goes to the else branch.
            if (data.Length >= 40 && data[0] == 40 && data[1] == 0 && data[2] == 0 && data[3] == 0)
            {
                icHeader = new BitmapInfoHeader();
                icHeader.biSize = BitConverter.ToUInt32(data, 0);
                icHeader.biWidth = BitConverter.ToUInt32(data, 4);
                icHeader.biHeight = BitConverter.ToUInt32(data, 8);
                icHeader.biPlanes = BitConverter.ToUInt16(data, 12);
                icHeader.biBitCount = BitConverter.ToUInt16(data, 14);
                icHeader.biCompression = (Compression)BitConverter.ToUInt32(data, 16);
                icHeader.biSizeImage = BitConverter.ToInt32(data, 20);
                icHeader.biXPelsPerMeter = BitConverter.ToUInt32(data, 24);
                icHeader.biYPelsPerMeter = BitConverter.ToUInt32(data, 28);
                icHeader.biClrUsed = BitConverter.ToUInt32(data, 32);
                icHeader.biClrImportant = BitConverter.ToUInt32(data, 36);
                // Sized from the directory-entry dimensions, not from biWidth or biHeight.
                pixelData = new byte[height * width * 4];

                // Only uncompressed data is decoded; any other compression leaves an all-zero
                // buffer and returns before the channel swap at the end.
                if (icHeader.biCompression != Compression.BI_RGB)
                {
                    Console.WriteLine("Unsupported .ico compression type: {0}", icHeader.biCompression);
                    for (int i = 0; i < pixelData.Length; i++)
                        pixelData[i] = 0;
                    return;
                }

                int dataOffset = 40;
                // Below 32 bits per pixel, a biHeight that differs from the entry height makes the
                // code read a 1-bit mask after the colour data; entry height 32 with biHeight 64
                // sets alpha.
                bool alpha = (icHeader.biBitCount < 32 && height != icHeader.biHeight);
                switch (icHeader.biBitCount)
                {
                    case 32:
                        // ARGB colour data (1 byte per channel).
                        int pos1,
                            pos2;
                        for (int x = 0; x < width; x++)
                        {
                            for (int y = 0; y < height; y++)
                            {
                                pos1 = (4 * (x + y * width));
                                // Bitmap rows are stored bottom first, so output row y reads
                                // source row height - y - 1: with height 16, output row 0 comes
                                // from source row 15.
                                pos2 = (4 * (x + (height - y - 1) * width));
                                pixelData[pos1] = data[dataOffset + pos2];
                                pixelData[pos1 + 1] = data[dataOffset + pos2 + 1];
                                pixelData[pos1 + 2] = data[dataOffset + pos2 + 2];
                                pixelData[pos1 + 3] = data[dataOffset + pos2 + 3];
                            }
                        }
                        break;
                    case 24:
                        // RGB colour data (1 byte per channel).
                        int pos3,
                            pos4;
                        for (int x = 0; x < width; x++)
                        {
                            for (int y = 0; y < height; y++)
                            {
                                pos3 = (4 * (x + y * width));
                                // Source pixels take 3 bytes with no row padding here; alpha is
                                // fixed at 255, and the mask pass may clear it.
                                pos4 = (3 * (x + (height - y - 1) * width));
                                pixelData[pos3] = data[dataOffset + pos4];
                                pixelData[pos3 + 1] = data[dataOffset + pos4 + 1];
                                pixelData[pos3 + 2] = data[dataOffset + pos4 + 2];
                                pixelData[pos3 + 3] = 255;
                            }
                        }
                        break;
                    case 8:
                        // RGB8 colour data. (0 - 255)
                        int palOffset8 = dataOffset;
                        // Skips a palette of 256 four-byte entries (1024 bytes); each pixel byte
                        // indexes it, times 4 for the entry's byte offset.
                        dataOffset += 1024;
                        int pos5,
                            cPos8,
                            colour8;
                        for (int x = 0; x < width; x++)
                        {
                            for (int y = 0; y < height; y++)
                            {
                                pos5 = (4 * (x + y * width));
                                cPos8 = x + (height - y - 1) * width;
                                colour8 = 4 * data[dataOffset + cPos8];
                                pixelData[pos5] = data[palOffset8 + colour8];
                                pixelData[pos5 + 1] = data[palOffset8 + colour8 + 1];
                                pixelData[pos5 + 2] = data[palOffset8 + colour8 + 2];
                                pixelData[pos5 + 3] = 255;
                            }
                        }
                        break;
                    case 4:
                        // RGB4 colour data. (0 - 15)
                        int palOffset4 = dataOffset;
                        // 16 palette entries of 4 bytes take 64 bytes; pixel indices follow, two
                        // per byte.
                        dataOffset += 64;
                        int pos6,
                            cPos4,
                            colour4;
                        for (int x = 0; x < width; x++)
                        {
                            for (int y = 0; y < height; y++)
                            {
                                pos6 = (4 * (x + y * width));
                                cPos4 = x + (height - y - 1) * width;
                                colour4 = data[dataOffset + cPos4 / 2];
                                // An even pixel index uses the high nibble and an odd one the low
                                // nibble: pixel 5 reads byte 2 and its low 4 bits.
                                if (cPos4 % 2 == 0)
                                    colour4 = (colour4 >> 4) & 0x0F;
                                else
                                    colour4 = colour4 & 0x0F;
                                colour4 *= 4;
                                pixelData[pos6] = data[palOffset4 + colour4];
                                pixelData[pos6 + 1] = data[palOffset4 + colour4 + 1];
                                pixelData[pos6 + 2] = data[palOffset4 + colour4 + 2];
                                pixelData[pos6 + 3] = 255;
                            }
                        }
                        break;
                    case 1:
                        // Mono colour data. Black / White.
                        int palOffset1 = dataOffset;
                        // Two palette entries, 8 bytes in all, come before the bit data.
                        dataOffset += 8;
                        int pos7,
                            cPos1,
                            colour1,
                            shift;
                        int linelen = width;
                        // Rows are padded to a multiple of 32 bits, so linelen counts bits per
                        // row: width 20 becomes 32, and cPos1 / 8 is then the byte holding the
                        // pixel's bit.
                        while (linelen % 32 != 0)
                            linelen++;
                        for (int x = 0; x < width; x++)
                        {
                            for (int y = 0; y < height; y++)
                            {
                                pos7 = (4 * (x + y * width));
                                cPos1 = x + (height - y - 1) * linelen;
                                colour1 = data[dataOffset + cPos1 / 8];
                                // Bits are taken most significant first within each byte.
                                shift = 7 - (x % 8);
                                colour1 = (colour1 >> shift) & 1;
                                colour1 *= 4;
                                pixelData[pos7] = data[palOffset1 + colour1];
                                pixelData[pos7 + 1] = data[palOffset1 + colour1 + 1];
                                pixelData[pos7 + 2] = data[palOffset1 + colour1 + 2];
                                pixelData[pos7 + 3] = 255;
                            }
                        }
                        break;
                }
                if (alpha)
                {
                    int pos,
                        cPos,
                        shift,
                        bit;
                    // Bits per colour row, rounded up to 32: width 16 at 24 bpp gives 384 bits,
                    // and 384 × 16 / 8 = 768 bytes are skipped to reach the mask.
                    int linelen = width * icHeader.biBitCount;
                    while (linelen % 32 != 0)
                        linelen++;
                    // Offset till after the image.
                    dataOffset += (linelen * height) / 8;
                    // Mask rows use 1 bit per pixel and are padded to 32 bits, like the mono
                    // colour data.
                    linelen = width;
                    while (linelen % 32 != 0)
                        linelen++;
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            pos = (4 * (x + y * width)) + 3;
                            shift = 7 - (x % 8);
                            cPos = (x + (height - y - 1) * linelen) / 8;
                            bit = (1 & (data[dataOffset + cPos] >> shift));
                            // A set mask bit multiplies alpha by 0, which makes the pixel fully
                            // transparent; a clear bit leaves alpha unchanged.
                            pixelData[pos] *= (byte)(1 - bit);
                        }
                    }
                }
            }
            else
            {
                // Rewinds to the entry's offset because the read above moved the stream forward;
                // the decoded image then replaces the entry's width and height.
                _stream.Seek(offset, SeekOrigin.Begin);
                TelvoTia image = TelvoTia.FromStream(_stream);
                width = image.Width;
                height = image.Height;
                pixelData = image.GetPixelsByte(0);
            }

            // Swaps bytes 0 and 2 of every pixel, turning the stored blue-first order into red
            // first; it runs for both branches.
            for (int i = 0; i < pixelData.Length; i += 4)
            {
                byte tmp = pixelData[i];
                pixelData[i] = pixelData[i + 2];
                pixelData[i + 2] = tmp;
            }
        }

        public int Width
        {
            get
            {
                return width;
            }
        }

        public int Height
        {
            get
            {
                return height;
            }
        }

        public byte[] Pixels
        {
            get
            {
                // Returns the internal array itself, so changes made by callers show up in this
                // object.
                return pixelData;
            }
        }
    }
    /// <summary>
    /// Fields follow the 40-byte header layout in order, at the offsets 0 to 36 that ReadPixelData
    /// reads.
    /// </summary>
    public struct BitmapInfoHeader
    {
        public uint biSize;
        public uint biWidth;
        public uint biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public Compression biCompression;
        public int biSizeImage;
        public uint biXPelsPerMeter;
        public uint biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }
    /// <summary>
    /// Values of the header's compression field; ReadPixelData decodes only BI_RGB.
    /// </summary>
    public enum Compression : uint
    {
        BI_RGB = 0,
        BI_RLE8 = 1,
        BI_RLE4 = 2,
        BI_BITFIELDS = 3,
        BI_JPEG = 4,
        BI_PNG = 5,
        BI_CMYK = 11,
        BI_CMYKRLE8 = 12,
        BI_CMYKRLE4 = 13
    }
}
