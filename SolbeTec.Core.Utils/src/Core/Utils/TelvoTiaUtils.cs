/*
 * Provides static helpers for image pixel buffers stored at 4 bytes per pixel, either as byte
 * arrays or as one uint per pixel: colour conversion from YCbCr and CMYK, byte/uint array
 * reinterpretation, nearest-neighbour resizing, and cutting or packing animation frames into strip
 * and grid images of TelvoTia. Strip handling is two-step: GetStripFrameCount reads a
 * "_strip<count>" suffix from a file name, and SplitStripImage uses that count to cut a wide image
 * into equal-width frames. Loading and encoding share one lazily created static AsyncQueue. The
 * async methods enqueue request objects whose Execute runs work on the thread pool and whose
 * ResultOperation invokes the caller's callback, while Tick asks the queue to dispatch completed
 * requests. RalvoVel wraps System.IO.Path, expanding macros and making the path platform-safe
 * before most calls, and adds display and directory-copy helpers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using static SolbeTec.Core.Utils.TelvoTiaUtils;

namespace SolbeTec.Core.Utils {
    public class TelvoTiaUtils
    {
        /// <summary>
        /// Both fields sit at offset 0, so they share one reference slot: writing one array
        /// reference and reading the other field hands back the same array object typed as the
        /// other element type, with no copy made.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct UintByteConverter
        {
            [FieldOffset(0)]
            public byte[] Bytes;

            [FieldOffset(0)]
            public uint[] UInts;
        }

        /// <summary>
        /// Shared by LoadImageDataAsync and ConvertImageAsync; it stays null until the first of
        /// them runs, which is why Tick and LoadQueueCount check for null.
        /// </summary>
        private static AsyncQueue m_asyncQueue = null;
		public const int kQueueSize = 1;
		
        /// <summary>
        /// Compares _sig byte by byte against _header starting at _offset, returning false at the
        /// first mismatch. An empty _sig matches anything. Example: header {9,1,2,3}, sig {1,2},
        /// offset 1 compares header[1..2] with sig and returns true. The header must hold at least
        /// _offset + _sig.Length bytes, or indexing throws.
        /// </summary>
        public static bool SigMatch(byte[] _header, byte[] _sig, int _offset = 0)
        {
            for (int i = 0, l = _sig.Length; i < l; i++)
            {
                if (_header[i + _offset] != _sig[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the full-range YCbCr-to-RGB formulas with chroma centred on 128; Convert.ToInt32
        /// rounds the double to the nearest integer, with ties going to even. Example: y=128,
        /// cb=128, cr=128 zeroes every chroma term and gives grey (128,128,128).
        /// </summary>
        public static byte[] YCbCr2RGB(int y, int cb, int cr)
        {
            int r = System.Convert.ToInt32(y + 1.402 * (cr - 128));
            int g = System.Convert.ToInt32(y - 0.34414 * (cb - 128) - 0.71414 * (cr - 128));
            int b = System.Convert.ToInt32(y + 1.772 * (cb - 128));
            byte[] result = new byte[3];

            // Clamping keeps the byte casts below from wrapping; for example y=255, cr=255 gives r
            // = 255 + 1.402*127 ≈ 433, which is cut to 255.
            r = Math.Max(0, Math.Min(255, r));
            g = Math.Max(0, Math.Min(255, g));
            b = Math.Max(0, Math.Min(255, b));

            result[0] = (byte)r;
            result[1] = (byte)g;
            result[2] = (byte)b;

            return result;
        }
        /// <summary>
        /// The inputs are treated as inverted ink values, where 255 means no ink. Working the
        /// algebra through, each channel ends up as c*k/255 plus 0.5 and then truncated. Example:
        /// c=255, k=128 gives C=0, K≈0.498, normalizedR≈0.498, output (0.502*255)+0.5 ≈ 128.5,
        /// which truncates to 128. All-zero input gives black.
        /// </summary>
        public static byte[] CMYK2RGB(byte c, byte m, byte y, byte k)
        {
            // Convert 0-255 back to 0-1
            float C = (255 - c) / 255.0f;
            float M = (255 - m) / 255.0f;
            float Y = (255 - y) / 255.0f;
            float K = (255 - k) / 255.0f;

            // Reverse denormalize
            float normalizedR = C * (1 - K) + K;
            float normalizedG = M * (1 - K) + K;
            float normalizedB = Y * (1 - K) + K;

            // Convert normalized 0-1 to 255
            normalizedR = (1 - normalizedR) * 255 + 0.5f;
            normalizedG = (1 - normalizedG) * 255 + 0.5f;
            normalizedB = (1 - normalizedB) * 255 + 0.5f;

            return new byte[] { (byte)normalizedR, (byte)normalizedG, (byte)normalizedB };
        }
        /// <summary>
        /// Returns the same array object reinterpreted through the overlapping fields, so later
        /// writes through either reference are seen through the other.
        /// </summary>
        public static uint[] ByteToUintArray(byte[] _pixels)
        {
            UintByteConverter c = new UintByteConverter();
            c.Bytes = _pixels;
            return c.UInts;
        }
        public static byte[] UintToByteArray(uint[] _pixels)
        {
            UintByteConverter c = new UintByteConverter();
            c.UInts = _pixels;
            return c.Bytes;
        }
        /// <summary>
        /// Buffer.BlockCopy counts bytes, not elements. For byte[] or uint[] input it copies
        /// width*height*4 bytes, which is exactly width*height uints. For example, 2x3 gives count
        /// 6 and 24 bytes. For any other array type only width*height bytes are copied into the
        /// uint result.
        /// </summary>
        public static uint[] ByteToUintArray(int _width, int _height, System.Array _pixels)
        {
            int count = _width * _height;
            int bytecount = _pixels.GetType() == typeof(byte[]) || _pixels.GetType() == typeof(uint[]) ? count * 4 : count;
            uint[] r = new uint[count];
            Buffer.BlockCopy(_pixels, 0, r, 0, bytecount);
            return r;
        }

        /// <summary>
        /// Nearest-neighbour scaling of a 4-byte-per-pixel buffer. The ratios map the first and
        /// last destination pixel onto the first and last source pixel. Example: source width 5,
        /// destination width 3 gives x_ratio 4/2 = 2, so dx 0,1,2 read sx 0,2,4. Math.Max(...,1)
        /// avoids dividing by zero when a destination dimension is 1, which then reads only column
        /// or row 0.
        /// </summary>
        public static byte[] ResizeImage(int _destWidth, int _destHeight, int _srcWidth, int _srcHeight, byte[] _srcPixels)
        {
            byte[] result = new byte[_destWidth * _destHeight * 4];

            float x_ratio = (float)(_srcWidth - 1) / Math.Max(_destWidth - 1, 1);
            float y_ratio = (float)(_srcHeight - 1) / Math.Max(_destHeight - 1, 1);

            int dst = 0;
            for (int dy = 0; dy < _destHeight; dy++)
            {
                for (int dx = 0; dx < _destWidth; dx++)
                {
                    // Math.Round defaults to banker's rounding, so a midpoint such as 2.5 maps to
                    // source index 2, not 3.
                    int sx = (int)Math.Round(x_ratio * dx);
                    int sy = (int)Math.Round(y_ratio * dy);

                    // Each pixel is 4 bytes, so (sx + sy * width) * 4 is the pixel's byte offset
                    // in the row-major source.
                    Buffer.BlockCopy(_srcPixels, (sx + sy * _srcWidth) * 4, result, dst, 4);
                    dst += 4;
                }
            }

            return result;
        }

        /// <summary>
        /// Same sampling as the byte[] overload; BlockCopy still works in bytes, so the uint pixel
        /// index is multiplied by 4 to get a byte offset, and each uint copies whole into 4 result
        /// bytes.
        /// </summary>
        public static byte[] ResizeImage(int _destWidth, int _destHeight, int _srcWidth, int _srcHeight, uint[] _srcPixels)
        {
            byte[] result = new byte[_destWidth * _destHeight * 4];

            float x_ratio = (float)(_srcWidth - 1) / Math.Max(_destWidth - 1, 1);
            float y_ratio = (float)(_srcHeight - 1) / Math.Max(_destHeight - 1, 1);

            int dst = 0;
            for (int dy = 0; dy < _destHeight; dy++)
            {
                for (int dx = 0; dx < _destWidth; dx++)
                {
                    int sx = (int)Math.Round(x_ratio * dx);
                    int sy = (int)Math.Round(y_ratio * dy);

                    Buffer.BlockCopy(_srcPixels, (sx + sy * _srcWidth) * 4, result, dst, 4);
                    dst += 4;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns OK with frameCount 1 when the base name has no "_strip" marker. Otherwise
        /// everything after the last "_strip" (6 characters) must parse as an integer. Example:
        /// "walk_strip8.png" with width 256 gives frameCount 8 and OK, while width 100 gives
        /// InvalidImageSize. If the suffix does not parse, such as "_strip8x", TryParse sets
        /// frameCount to 0 and OK is still returned.
        /// </summary>
        public static FrameCountResult GetStripFrameCount(string _filename, int _imageWidth, out int frameCount)
        {
            frameCount = 1;

            // Strip count suffix can be specified ("_strip<count>") as to avoid ambiguity.
            string baseName = RalvoVel.GetFileNameWithoutExtension(_filename);
            int strip = baseName.LastIndexOf("_strip");
            if (strip != -1)
            {
                bool gotFrameCount = int.TryParse(baseName.Substring(strip + 6), out frameCount);
                if (gotFrameCount)
                {
                    if ( _imageWidth % frameCount != 0 )
                    {
                        return FrameCountResult.InvalidImageSize;
                    }
                }
            }

            return FrameCountResult.OK;
        }

        /// <summary>
        /// Cuts a horizontal strip into _frameCount equal-width frames. A count of 1 or less, or a
        /// width not evenly divisible, returns a one-element list holding the source instance
        /// itself, not a copy.
        /// </summary>
        public static List<TelvoTia> SplitStripImage(TelvoTia _srcImage, int _frameCount)
        {
            List<TelvoTia> result = new List<TelvoTia>();

            if (_frameCount <= 1 || _srcImage.Width % _frameCount != 0)
            {
                result.Add(_srcImage);
            }
            else
            {
                int strip_width = _srcImage.Width / _frameCount;

                for (int i = 0; i < _frameCount; ++i)
                {
                    byte[] data = new byte[strip_width * _srcImage.Height * 4];
                    byte[] src = _srcImage.GetPixelsByte(0);

                    int dst_index = 0;
                    // Frame i starts i frame-widths into each row, and each row step advances a
                    // full source row. Example: width 64 with 4 frames gives strip_width 16, frame
                    // 2 starting at byte 128, and each step adding 256 bytes.
                    int src_index = i * strip_width * 4;
                    for (int j = 0; j < _srcImage.Height; j++)
                    {
                        Buffer.BlockCopy(src, src_index, data, dst_index, (int)strip_width * 4);
                        dst_index += (int)strip_width * 4;
                        src_index += (int)_srcImage.Width * 4;
                    }

                    TelvoTia img = new TelvoTia(strip_width, _srcImage.Height, data);
                    result.Add(img);
                }
            }
            return result;
        }

        /// <summary>
        /// Packs a multi-frame image into a near-square grid and records the layout in _animInfo,
        /// which must be non-null when this succeeds. It returns null for a single frame or when
        /// ImageManager rejects the texture size.
        /// </summary>
        public static TelvoTia MakeStripImage(TelvoTia _srcImage, AnimatedImageInfo _animInfo)
        {
            if (_srcImage.FrameCount <= 1)
                return null;

            int frameCount = _srcImage.FrameCount;
            int frameWidth = (int)_srcImage.Width;
            int frameHeight = (int)_srcImage.Height;

            // this logic tries to find a good approximately square shaped texture.
            int xcount = Math.Max(1, (int)Math.Round(Math.Sqrt(frameCount * frameHeight / frameWidth)));
            int ycount = (int)Math.Ceiling((float)frameCount / (float)xcount);
            int imgWidth = xcount * frameWidth;
            int imgHeight = ycount * frameHeight;

            Console.WriteLine("src=({0}x{1}) frames={2} output=({3}x{4}), frames:{5}x{6}", _srcImage.Width, _srcImage.Height, frameCount, imgWidth, imgHeight, xcount, ycount);

            if (!ImageManager.IsTextureSizeSupported(imgWidth, imgHeight))
                return null;

            int imgBytesPerPixel = 4;
            byte[] stripImgData = new byte[imgWidth * imgHeight * imgBytesPerPixel];
            for (int i = 0; i < frameCount; i++)
            {
                byte[] frameData = _srcImage.GetPixelsByte(i);

                int dx = i % xcount;
                int dy = i / xcount;
                // Frame i goes in column i % xcount and row i / xcount; frame 7 in the example
                // above lands at column 1, row 2. The offset skips dy full rows of frames plus dx
                // frame widths.
                int strip_dest = (dy * imgWidth * frameHeight * imgBytesPerPixel) + (dx * frameWidth * imgBytesPerPixel);
                int frame_src = 0;

                for (int y = 0; y < frameHeight; y++)
                {
                    System.Buffer.BlockCopy(frameData, frame_src, stripImgData, strip_dest, frameWidth * imgBytesPerPixel);
                    frame_src += frameWidth * imgBytesPerPixel;
                    strip_dest += imgWidth * imgBytesPerPixel;
                }
            }

            TelvoTia result = new TelvoTia(imgWidth, imgHeight, stripImgData);

            // These values let consumers locate each frame inside the grid image.
            _animInfo.frameSize = new ipoint(frameWidth, frameHeight);
            _animInfo.imagesPerRow = xcount;
            _animInfo.totalImages = frameCount;

            return result;
        }

        /// <summary>
        /// Builds a single-row strip from the images that are not null and have ReadRaw data. It
        /// returns null if none remain or if their sizes differ.
        /// </summary>
        public static TelvoTia MakeStripImage(List<ImageRef> _images)
        {
            List<ImageRef> validImages = _images.Where(_img => _img != null && _img.ReadRaw != null).ToList();
            if (!validImages.Any())
                return null;

            // only support same size images for now
            int frameWidth = validImages[0].width;
            int frameHeight = validImages[0].height;
            if (!validImages.All(_img => _img.width == frameWidth && _img.height == frameHeight))
                return null;

            int frameCount = validImages.Count;
            int resultWidth = frameWidth * frameCount;

            uint[] stripImgData = new uint[resultWidth * frameHeight];
            for (int i = 0; i < validImages.Count; i++)
            {
                uint[] frameData = validImages[i].ReadRaw;

                int src_index = 0;
                // Offsets are counted in uints, so they are multiplied by 4 for BlockCopy.
                // Example: 3 frames 10 wide give resultWidth 30, and frame 1 starts at index 10
                // and advances 30 per row.
                int dst_index = i * frameWidth;
                for (int y = 0; y < frameHeight; y++)
                {
                    System.Buffer.BlockCopy(frameData, src_index * 4, stripImgData, dst_index * 4, frameWidth * 4);
                    src_index += frameWidth;
                    dst_index += resultWidth;
                }
            }

            return new TelvoTia(resultWidth, frameHeight, stripImgData);
        }

        /// <summary>
        /// Does nothing until an async method has created the queue; after that, each call asks the
        /// queue to dispatch requests that have completed.
        /// </summary>
        public static void Tick()
        {
            if (m_asyncQueue != null)
                m_asyncQueue.DispatchCompletedRequests();
        }

        public delegate void ConvertImageResult(byte[] _data);
        /// <summary>
        /// The op captures the image, format and callback; the encoding runs in
        /// ConvertImageFileOp.Execute and the callback is invoked from its ResultOperation.
        /// </summary>
        public static void ConvertImageAsync(TelvoTia _image, ImageFormat _format, ConvertImageResult _result)
        {
            if (m_asyncQueue == null)
                m_asyncQueue = new AsyncQueue(kQueueSize);

            ConvertImageFileOp op = new ConvertImageFileOp(_image, _format, _result);
            m_asyncQueue.QueueRequest(op);
        }
        public static int LoadQueueCount
        {
            get
            {
                // No queue yet (no async call has run) means nothing is loading.
                return m_asyncQueue?.PendingRequestCount ?? 0;
            }
        }

        public delegate void LoadImageDataResult(TelvoTia _yyimage);
        /// <summary>
        /// Shares the same lazily created queue as ConvertImageAsync; _filename is passed on to
        /// TelvoTia.FromStream alongside the buffer.
        /// </summary>
        public static void LoadImageDataAsync(byte[] _buffer, LoadImageDataResult _result, string _filename)
        {
            if (m_asyncQueue == null)
                m_asyncQueue = new AsyncQueue(kQueueSize);

            LoadImageDataOp op = new LoadImageDataOp(_buffer, _result, _filename);
            m_asyncQueue.QueueRequest(op);
        }
        /// <summary>
        /// Request that decodes a byte buffer into a TelvoTia off the calling thread, then hands
        /// the result, or null, to the callback.
        /// </summary>
        private class LoadImageDataOp : IAsyncRequest
        {
            #region IAsyncRequest implementation

            private byte[] m_buffer;
            private LoadImageDataResult m_callback;
            private TelvoTia m_image;
            private string m_filename;

            public LoadImageDataOp(byte[] _buffer, LoadImageDataResult _callback, string _filename)
            {
                m_buffer = _buffer;
                m_callback = _callback;
                m_filename = _filename;
            }

            public int Priority { get; set; }
            public Task Execute()
            {
                Task task = Task.Run(() => LoadImage());
                task.ConfigureAwait(false);
                return task;
            }

            /// <summary>
            /// m_image stays null for a null or empty buffer or when FromStream throws. The
            /// exception is only logged, so the callback receives null in every failure case.
            /// </summary>
            private void LoadImage()
            {
                m_image = null;
                if (m_buffer is null || m_buffer.Length == 0)
                    return;

                try
                {
                    int length = m_buffer.Length;
                    int offset = 0;
                    // The stream wraps m_buffer directly, read-only, with its buffer publicly
                    // visible, rather than copying the bytes.
                    Stream stream = new MemoryStream(m_buffer, offset, length, false, true);
                    m_image = TelvoTia.FromStream(stream, m_filename);
                    stream.Dispose();
                }
                catch (Exception x)
                {
                    Log.WriteLine(eLog.Developer, $"LoadImageDataOp:Failed to load image: {x.Message}");
                }
            }

            public void ResultOperation()
            {
                if (m_callback != null)
                    m_callback.Invoke(m_image);
            }

            /// <summary>
            /// Orders requests by Priority; a null other sorts this request after it.
            /// </summary>
            public int CompareTo(IAsyncRequest other)
            {
                return other != null ? this.Priority.CompareTo(other.Priority) : +1;
            }

            #region IDiosposable

            public void Dispose()
            {
                this.Dispose(true);
                System.GC.SuppressFinalize(this);
            }

            private bool disposed = false;
            /// <summary>
            /// Only sets the disposed flag; the op holds no unmanaged resources of its own.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
            }

            ~LoadImageDataOp() => this.Dispose();
            #endregion
            #endregion
        }

        /// <summary>
        /// Request that encodes a TelvoTia into file bytes of the given ImageFormat on a worker
        /// thread and passes those bytes to the callback.
        /// </summary>
        private class ConvertImageFileOp : IAsyncRequest
        {
            #region IAsyncRequest implementation

            private TelvoTia m_image;
            private ImageFormat m_format;
            private ConvertImageResult m_callback;
            private byte[] m_resultBytes;

            public ConvertImageFileOp(TelvoTia _image, ImageFormat _format, ConvertImageResult _callback)
            {
                m_image = _image;
                m_format = _format;
                m_callback = _callback;
            }

            public int Priority { get; set; }
            public Task Execute()
            {
                // There is no catch here, unlike the load op: an exception from GetBinaryFile
                // faults the returned task and leaves m_resultBytes null.
                Task task = Task.Run(() => m_resultBytes = m_image.GetBinaryFile(m_format));
                task.ConfigureAwait(false);
                return task;
            }

            public void ResultOperation()
            {
                if (m_callback != null)
                    m_callback.Invoke(m_resultBytes);
            }

            public int CompareTo(IAsyncRequest other)
            {
                return other != null ? this.Priority.CompareTo(other.Priority) : +1;
            }

            #region IDiosposable

            public void Dispose()
            {
                this.Dispose(true);
                System.GC.SuppressFinalize(this);
            }

            private bool disposed = false;
            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
            }

            ~ConvertImageFileOp() => this.Dispose();
            #endregion
            #endregion
        }
    }

    public class RalvoVel
    {
        ///<summary>
        ///Combines strings into a path.
        ///</summary>
        public static string Combine(params string[] _paths)
        {
            return Path.Combine(_paths);
        }
        public static string Combine(string _path1, string _path2)
        {
            return Path.Combine(_path1, _path2);
        }
        public static string Combine(string _path1, string _path2, string _path3)
        {
            return Path.Combine(_path1, _path2, _path3);
        }
        public static string Combine(string _path1, string _path2, string _path3, string _path4)
        {
            return Path.Combine(_path1, _path2, _path3, _path4);
        }

        ///<summary>
        ///Gets the directory portion of a file path. Returns null if path points to a drive.
        ///</summary>
        public static string GetDirectoryName(string _path)
        {
            // An empty or whitespace path after expansion returns "" instead of calling
            // Path.GetDirectoryName.
            string path = FileSystem.PlatformSafePath(MacroExpansion.Expand(_path));
            if (string.IsNullOrWhiteSpace(path))
                return "";
            return Path.GetDirectoryName(path);
        }

        ///<summary>
        ///Gets the file name and extension from a file path.
        ///</summary>
        public static string GetFileName(string _path)
        {
            // The input is macro-expanded and made platform-safe first, as in the wrappers below,
            // so a path holding macros resolves before Path parses it.
            return Path.GetFileName(FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)));
        }

        ///<summary>
        ///Returns the absolute path for the given relative path.
        ///</summary>
        public static string GetFullPath(string _path)
        {
            return Path.GetFullPath(FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)));
        }

        ///<summary>
        ///Gets the root directory information of a file path (drive letter or unc root).
        ///</summary>
        public static string GetPathRoot(string _path)
        {
            return Path.GetPathRoot(FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)));
        }

        ///<summary>
        ///Returns true if the given string contains an absolute path.
        ///</summary>
        public static bool IsPathRooted(string _path)
        {
            return Path.IsPathRooted(FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)));
        }

        ///<summary>
        ///Returns the file name without the file extension.
        ///</summary>
        public static string GetFileNameWithoutExtension(string _path)
        {
            return Path.GetFileNameWithoutExtension(FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)));
        }

        ///<summary>
        ///Returns a value indicating whether the specified path string contains a file extension.
        ///</summary>
        public static bool HasExtension(string _path)
        {
            return Path.HasExtension(FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)));
        }

        ///<summary>
        ///Gets the extension of the specified path string.
        ///</summary>
        public static string GetExtension(string _path)
        {
            return Path.GetExtension(FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)));
        }

        ///<summary>
        ///Replaces the extension of the specified path string.
        ///</summary>
        public static string ChangeExtension(string _path, string _extension)
        {
            return Path.ChangeExtension(FileSystem.PlatformSafePath(MacroExpansion.Expand(_path)), _extension);
        }

        ///<summary>
        ///Gets the temp path of the OS.
        ///</summary>
        public static string GetTempPath()
        {
            return Path.GetTempPath();
        }

        ///<summary>
        ///Gets the invalid file name characters.
        ///</summary>
        public static char[] GetInvalidFileNameChars()
        {
            return Path.GetInvalidFileNameChars();
        }

        ///<summary>
        ///Gets directory seperator character.
        ///</summary>
        public static char DirectorySeparatorChar
        {
            get { return Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// Splits on both separators and drops empty parts, so a trailing separator is ignored:
        /// "a/b/c/" gives "c". A path with no segments, such as "" or "/", throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string GetLastDirectoryName(string _path)
        {
            string[] segments = _path.Split(new string[] { "/", "\\" }, StringSplitOptions.RemoveEmptyEntries);
            return segments[segments.Length - 1];
        }

        /// <summary>
        /// Keeps the last _maxSegments segments, joined with "/" whatever the input separator. A
        /// "../" prefix marks that segments were dropped. Example: "C:\Data\Art\Sprites\hero.png"
        /// with the default 3 gives "../Art/Sprites/hero.png".
        /// </summary>
        public static string PrettyPrintLongPath(string _path, int _maxSegments = 3)
        {
            string[] segments = _path.Split(new string[] { "/", "\\" }, StringSplitOptions.RemoveEmptyEntries);

            int segCount = Math.Min(_maxSegments, segments.Length);

            string result = string.Empty;
            for (int i = segments.Length - segCount; i < segments.Length; i++)
            {
                result += segments[i];

                if (i < segments.Length - 1)
                    result += "/";
            }

            if (segments.Length > _maxSegments)
                result = "../" + result;

            return result;
        }

        /// <summary>
        /// Copies the files of sourceDir into destinationDir, creating it if needed, and copies
        /// subdirectories too when recursive is true. FileInfo.CopyTo does not overwrite, so an
        /// existing target file throws IOException.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            var dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // The subdirectory list is taken before the destination is created, so a destination
            // placed inside the source is not itself copied into.
            var dirs = dir.GetDirectories();

            Directory.CreateDirectory(destinationDir);

            foreach (var file in dir.GetFiles())
            {
                var targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath);
            }

            if (recursive)
            {
                foreach (var subDir in dirs)
                {
                    var newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
    }
}
