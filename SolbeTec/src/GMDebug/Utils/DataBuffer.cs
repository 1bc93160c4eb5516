/*
 * A growable little-endian byte buffer with one cursor, Tell (also exposed as Position), that
 * every read and write starts from and advances. Write overloads first call Resize, which only
 * ever enlarges the storage and keeps the existing bytes. Most multi-byte reads treat bytes past
 * the array end as zero but still move Tell by the full width. Strings carry a 4-byte length that
 * counts a trailing NUL. Blocks carry a 4-byte size and are padded to a 4-byte boundary when read.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolbeTec.GMDebug.Utils
{
	/// <summary>
	/// Handles data storage and retrieval.
	/// </summary>
	public sealed class DataBuffer : IDisposable
	{
		/// <summary>
		/// Default size of data stream.
		/// </summary>
		private const int BUFFER_DEFAULT_SIZE = 1024;

		/// <summary>Enables string data to be more efficiently read in as a single continious string, and not concatenated - which was having a performance hit.</summary>
		private System.Text.StringBuilder m_builder = null;
		/// <summary>
		/// Allocated length that Resize compares against; the byte[] constructor sets it to the
		/// wrapped array's length.
		/// </summary>
		public int BufferSize { get; private set; }
		public byte[] StorageBuffer { get; private set; }

		/// <summary>
		/// Shared cursor for all reads and writes.
		/// </summary>
		public int Tell { get; set; }
		
		public int Position
		{
			get => this.Tell;
			set => this.Tell = value;
		}
		
		/// <summary>
		/// Direct index access ignores Tell and never resizes, so an index past the array end
		/// throws.
		/// </summary>
		public byte this[int _index]
		{
			get => StorageBuffer[_index];
			set => StorageBuffer[_index] = value;
		}

		#region Constructors and Destructors

		/// <summary>
		/// Constructor.
		/// </summary>
		public DataBuffer()
		{
			BufferSize = 0;
			StorageBuffer = null;

			// Resize from a BufferSize of 0 allocates the 1024-byte default.
			Resize(BUFFER_DEFAULT_SIZE);
			Tell = 0;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="_size">The initial size in bytes.</param>
		public DataBuffer(int _size)
		{
			BufferSize = 0;
			StorageBuffer = null;

			Resize(_size);
			Tell = 0;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="_bytes">The incoming data type.</param>
		public DataBuffer(byte[] _bytes)
		{
			BufferSize = _bytes.Length;
			// The caller's array is wrapped, not copied, so writes through this buffer change that
			// array.
			StorageBuffer = _bytes;
			Tell = 0;
		}

		/// <summary>
		/// Destructor.
		/// </summary>
		~DataBuffer()
		{
			// The finalizer only drops the array reference.
			this.Dispose();
		}
		#endregion

		public void Dispose()
		{
			StorageBuffer = null;
		}

		public void Set(byte[] _bytes, int _tell)
		{
			StorageBuffer = _bytes;
			Tell = _tell;
		}

		/// <summary>
		/// Resizes the data storage size, while copying across the contents.
		/// </summary>
		/// <param name="_size">The size in bytes.</param>
		public void Resize(int _size)
		{
			// Never shrinks: a request at or below the current size is a no-op.
			if (_size <= BufferSize)
				return;

			// Small requests are raised to 1024; for example Resize(8) on an empty buffer
			// allocates 1024, while Resize(2000) allocates exactly 2000 with no extra growth room.
			if (_size < BUFFER_DEFAULT_SIZE)
			{
				_size = BUFFER_DEFAULT_SIZE;
			}

			byte[] newstorage = new byte[_size];
			if (StorageBuffer != null)
			{
				// Only the first BufferSize old bytes are carried over into the new array.
				System.Buffer.BlockCopy(StorageBuffer, 0, newstorage, 0, BufferSize);
			}
			StorageBuffer = newstorage;
			BufferSize = _size;
		}

		/// <summary>
		/// Copies a struct into the buffer.
		/// </summary>
		/// <param name="_struct">The structure to convert.</param>
		public byte[] CopyStructure(object _struct)
		{
			// Marshal lays the struct out in unmanaged form and copies it to index 0 of
			// StorageBuffer, ignoring Tell and without resizing, so the struct's size must fit the
			// current array.
			int size = Marshal.SizeOf(_struct);
			IntPtr ptr = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.StructureToPtr(_struct, ptr, false);
				Marshal.Copy(ptr, StorageBuffer, 0, size);
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
			return StorageBuffer;
		}

		/// <summary>
		/// Retrieves the structure from incoming data.
		/// </summary>
		/// <param name="_buff">The incoming data type.</param>
		/// <param name="_type">The structure type to retrieve.</param>
		public object GetStructure(byte[] _buff, Type _type)
		{
			unsafe
			{
				// fixed pins the array so the garbage collector cannot move it while
				// PtrToStructure reads from its first byte.
				fixed (byte* ptr = StorageBuffer)
				{
					return Marshal.PtrToStructure((IntPtr)ptr, _type);
				}
			}
		}

        public object GetStructure(Type _type)
        {
            return this.GetStructure(this.StorageBuffer, _type);
        }

        /// <summary>
        /// Read an unsigned 32-bit value from the byte[] in little endian order.
        /// </summary>
        /// <returns>The value read from the buffer.</returns>
        public uint ReadU32()
		{
            // Bytes 78 56 34 12 at Tell produce 0x12345678; each missing byte past the end
            // contributes zero.
            uint result = 0;

			if (Tell < StorageBuffer.Length) {
				result = StorageBuffer[Tell];
            }

			if (Tell + 1 < StorageBuffer.Length) {
				result |= (uint)StorageBuffer[Tell + 1] << 8;
            }

			if (Tell + 2 < StorageBuffer.Length) {
				result |= (uint)StorageBuffer[Tell + 2] << 16;
            }

			if (Tell + 3 < StorageBuffer.Length) {
				result |= (uint)StorageBuffer[Tell + 3] << 24;
            }
            
			Tell += 4;
			return result;
        }

        /// <summary>
        /// Read an unsigned 32-bit value from the byte[] in little endian order.
        /// </summary>
        /// <returns>The value read from the buffer.</returns>
        public uint ReadU32(int _offset)
		{
			// This overload reads at a fixed offset without bounds checks and leaves Tell
			// unchanged.
			return (uint)StorageBuffer[_offset] | (uint)StorageBuffer[_offset + 1] << 8 | (uint)StorageBuffer[_offset + 2] << 16 | (uint)StorageBuffer[_offset + 3] << 24;
        }
		
        /// <summary>
        /// Read an unsigned 64-bit value from the byte[] in little endian order.
        /// </summary>
        /// <returns>The value read from the buffer.</returns>
        public ulong ReadU64()
		{
			// Same pattern as ReadU32, but over eight bytes, the last one supplying bits 56 to 63.
			ulong result = 0;

			if (Tell < StorageBuffer.Length) {
				result = StorageBuffer[Tell];
			}

			if (Tell + 1 < StorageBuffer.Length) {
				result |= (ulong)StorageBuffer[Tell + 1] << 8;
			}

			if (Tell + 2 < StorageBuffer.Length) {
				result |= (ulong)StorageBuffer[Tell + 2] << 16;
			}

			if (Tell + 3 < StorageBuffer.Length) {
				result |= (ulong)StorageBuffer[Tell + 3] << 24;
			}

			if (Tell + 4 < StorageBuffer.Length) {
				result |= (ulong)StorageBuffer[Tell + 4] << 32;
			}

			if (Tell + 5 < StorageBuffer.Length) {
				result |= (ulong)StorageBuffer[Tell + 5] << 40;
			}

			if (Tell + 6 < StorageBuffer.Length) {
				result |= (ulong)StorageBuffer[Tell + 6] << 48;
			}

			if (Tell + 7 < StorageBuffer.Length) {
				result |= (ulong)StorageBuffer[Tell + 7] << 56;
			}

			Tell += 8;
			return result;
		}

		/// <summary>
		/// Read an unsigned 64-bit value from the byte[] in little endian order.
		/// </summary>
		/// <returns>The value read from the buffer.</returns>
		public ulong ReadPtr()
		{
			return ReadU64();
		}

		/// <summary>
		/// Read a signed 32-bit integer from the byte[] in little endian order.
		/// </summary>
		/// <returns>The value read from the buffer.</returns>
		public int ReadS32()
		{
			return (int)ReadU32();
		}

		/// <summary>
		/// Reads a boolean from the byte[].
		/// </summary>
		/// <returns>The value read from the buffer.</returns>
		public bool ReadBool()
		{
			// Any nonzero 4-byte value counts as true, and four bytes are always consumed.
			if (ReadU32() == 0) return false;
			return true;
		}

		/// <summary>
		/// Read a signed 32-bit integer from the byte[] in little endian order.
		/// </summary>
		/// <returns>The value read from the buffer.</returns>
		public int ReadS32(int _offset)
		{
			return (int)ReadU32(_offset);
		}

		/// <summary>
		/// Read a signed 32-bit integer from the byte[] in little endian order.
		/// </summary>
		/// <returns>The value read from the buffer.</returns>
		public int ReadInteger()
		{
			return ReadS32();
		}

		/// <summary>
		/// Read an unsigned 8-bit character from the byte[].
		/// </summary>
		/// <returns>The character read from the buffer.</returns>
		public byte ReadU8()
		{
			// No bounds check here; reading past the end throws IndexOutOfRangeException.
			return StorageBuffer[Tell++];
		}
		/// <summary>
		/// Read a signed 64-bit integer from the byte[] in little endian order.
		/// </summary>
		/// <returns>The value read from the buffer.</returns>
		public long ReadLong()
		{
			// Casting the uint to long zero-extends it, so a low word with its top bit set cannot
			// smear ones into the high half.
			long lo		= (long)ReadU32();
			long hi		= (long)ReadU32() << 32;
			return (lo | hi);
		}

		/// <summary>
		/// Read a 64-bit "Double" from the little-endian buffer.
		/// </summary>
		public unsafe double ReadDouble()
		{
			// The two words are reassembled into 64 bits and reinterpreted as an IEEE double
			// without numeric conversion.
			ulong tmp = this.ReadU32();
			tmp |= (ulong)this.ReadU32() << 32;
			double* tmp_double = (double*)&tmp;
			return *tmp_double;
		}

		/// <summary>
		/// Reads a floating-point (32 bit) value from the buffer in little-endian order. 
		/// </summary>
		/// <returns>The value read from the buffer.</returns>
		public unsafe float ReadSingle()
		{
			uint tmp = ReadU32();
			// The 32 bits are reinterpreted as a float, not converted from an integer.
			float* tmp_float = (float*)&tmp;
			return *tmp_float;
		}

		/// <summary>
		/// Read an unsigned 32-bit integer containing the length of the string,
		/// followed by the characters themselves from the byte[] in little endian order.
		/// </summary>
		/// <returns>The string read from the buffer.</returns>
		public string ReadString()
		{
			if(m_builder == null)
				m_builder = new System.Text.StringBuilder();

            // The length counts the NUL: a prefix of 4 followed by a, b, c, 0 reads three
            // characters and then skips the NUL, consuming 8 bytes in total. A length of 0 runs no
            // loop but still skips one byte.
            int len = (int)ReadU32();
			m_builder.Clear();
			
            --len;	// On the GM Server length is the length includes the NULL
			for (; len > 0; --len)
			{
				if (Tell < StorageBuffer.Length) {
					// Each byte maps straight to char 0 to 255; no UTF-8 decoding is done here.
					m_builder.Append((char)(((uint)StorageBuffer[Tell++]) & 0xff));
                }
            }
			Tell++;	// need to consume the NULL
			return m_builder.ToString();
		}

		/// <summary>
		/// Read an unsigned 32-bit integer containing the length of the string,
		///	followed by the characters themselves from the byte[] in little endian order.
		/// </summary>
		/// <returns>The can string read from the buffer.</returns>
		public string ReadStringUTF8()
		{
			int len = (int)ReadU32();
			string strVal = string.Empty;
			// When the len - 1 text bytes fit, they are decoded as UTF-8; otherwise an empty
			// string is returned. Tell advances by len either way, skipping the NUL.
			if (Tell + len-1 <= StorageBuffer.Length)
			{
				strVal = Encoding.UTF8.GetString(StorageBuffer, Tell, len - 1);
			}
			Tell += len;
			return strVal;
		}

		/// <summary>
		/// Reads a block.
		/// </summary>
		public DataBuffer ReadBlock()
		{
			int size = (int)ReadU32();
			int remaining = Math.Max(0, StorageBuffer.Length - Tell);
			// The size is clamped to the bytes left; prefixes of 2^31 or more become negative
			// after the cast and are clamped too.
			if (size < 0 || size > remaining)
			{
				size = remaining;
			}
			// The new buffer's array is at least 1024 bytes, so its length can exceed size; only
			// the first size bytes hold block data.
			DataBuffer block = new DataBuffer(size);
            for (int i = 0; i < size; ++i) {
               block.StorageBuffer[i] = this.StorageBuffer[Tell++];
            }

			//align the buffer after each read block
			int align = ((size + 3) & ~3) - size;
			Tell += align;
			
			return block;
		}

		/// <summary>
		/// Read n bytes from this buffer
		/// </summary>
		public byte[] ReadBytes(uint size)
		{
			byte[] block = new byte[size];
			// Array.Copy throws if fewer than size bytes remain after Tell.
			System.Array.Copy(StorageBuffer, Tell, block, 0, (int)size);
			Tell += (int)size;
			return block;
		}

        /// <summary>
        /// Read a number of unsigned 8-bit characters from the buffer, replacing control characters with '.'.
        /// </summary>
        /// <returns>The characters read from the buffer.</returns>
        public string ReadChars(int _len)
        {
			char[] str = new char[_len];

			for (int i = 0; i < _len; ++i)
			{
				char ch = (char)StorageBuffer[Tell++];
				// IsControl is true for codes 0 to 31 and 127 to 159, and these are shown as dots.
				if (char.IsControl(ch))
				{
					str[i] = '.';
				}
				else
				{
					str[i] = ch;
				}
			}

			return new string(str);
        }

        /// <summary>
        /// Read an unsigned 16-bit integer from the byte[] in little endian order.
        /// </summary>
        /// <returns>The value read from the buffer.</returns>
        public ushort ReadU16()
        {
            // Same zero-for-missing-byte pattern as ReadU32, over two bytes.
            uint result = 0;

			if (Tell < StorageBuffer.Length) {
				result = StorageBuffer[Tell];
            }

			if (Tell + 1 < StorageBuffer.Length) {
				result |= (uint)StorageBuffer[Tell + 1] << 8;
            }
			Tell += 2;
            return (ushort)result;
        }

		/// <summary>
		/// Read a signed 16-bit integer from the byte[] in little endian order.
		/// </summary>
		/// <returns>The value read from the buffer.</returns>
		public short ReadS16()
		{
			return (short)ReadU16();
		}

		/// <summary>
		/// Read a signed 8-bit integer from the byte[].
		/// </summary>
		/// <returns>The character read from the buffer.</returns>
		public sbyte ReadS8()
		{
			return (sbyte)ReadU8();
		}

		/// <summary>
		/// Write a unsigned 32-bit integer to the byte[].
		/// </summary>
		/// <param name="_val">The 32-bit value to write.</param>
		public void Write(uint _val)
		{
			// Growing first guarantees indices Tell to Tell + 3 exist; the value is then stored
			// least significant byte first.
			Resize(Tell + 4);
			StorageBuffer[Tell + 0] = (byte)((_val >> 0) & 0xff);
			StorageBuffer[Tell + 1] = (byte)((_val >> 8) & 0xff);
			StorageBuffer[Tell + 2] = (byte)((_val >> 16) & 0xff);
			StorageBuffer[Tell + 3] = (byte)((_val >> 24) & 0xff);
			Tell += 4;
		}

		/// <summary>
		/// Writes an unsigned 64-bit integer to the byte[].
		/// </summary>
		/// <param name="_val">The 64-bit value to write.</param>
		public void Write(ulong _val)
		{
			Resize(Tell + 8);
			StorageBuffer[Tell + 0] = (byte)((_val >> 0) & 0xff);
			StorageBuffer[Tell + 1] = (byte)((_val >> 8) & 0xff);
			StorageBuffer[Tell + 2] = (byte)((_val >> 16) & 0xff);
			StorageBuffer[Tell + 3] = (byte)((_val >> 24) & 0xff);
			StorageBuffer[Tell + 4] = (byte)((_val >> 32) & 0xff);
			StorageBuffer[Tell + 5] = (byte)((_val >> 40) & 0xff);
			StorageBuffer[Tell + 6] = (byte)((_val >> 48) & 0xff);
			StorageBuffer[Tell + 7] = (byte)((_val >> 56) & 0xff);
			Tell += 8;
		}

		/// <summary>
		/// Writes an unsigned 64-bit integer to the byte[].
		/// </summary>
		/// <param name="_val">The 64-bit value to write.</param>
		public void WritePtr(ulong _val)
		{
			Write(_val);
		}

		/// <summary>
		/// Write an unsigned 16-bit integer to the byte[].
		/// </summary>
		/// <param name="_val">The 16-bit value to write.</param>
		public void Write(ushort _val)
		{
			Resize(Tell + 2);
			StorageBuffer[Tell + 0] = (byte)((_val >> 0) & 0xff);
			StorageBuffer[Tell + 1] = (byte)((_val >> 8) & 0xff);
			Tell += 2;
		}

		/// <summary>
		/// Write an unsigned 8-bit integer to the byte[].
		/// </summary>
		/// <param name="_val">The 8-bit  value to write.</param>
		public void Write(byte _val)
		{
			Resize(Tell + 1);
			StorageBuffer[Tell + 0] = (byte)((_val >> 0) & 0xff);
			Tell += 1;
		}

		/// <summary>
		/// Write a 64-bit "Double" to the little-endian buffer.
		/// </summary>
		/// <param name="_val">The double to set</param>
		public unsafe void Write(double _val)
		{
			Resize(Tell + 8);
			// Copies the double's in-memory bytes, which are little-endian only on a little-endian
			// host.
			byte* bytes = (byte*) & _val;
			for (int by = 0; by < 8; by++)
			{
				StorageBuffer[Tell + by] = bytes[by];
			}
			Tell += 8;
		}

		/// <summary>
		/// Write a 32-bit float to the little-endian buffer.
		/// </summary>
		/// <param name="_val">The float to set</param>
		public unsafe void Write(float _val)
		{
			Resize(Tell + 8);
			byte* bytes = (byte*)&_val;
			for (int by = 0; by < 4; by++)
			{
				StorageBuffer[Tell + by] = bytes[by];
			}
			Tell += 4;
		}

		public void Write(byte[] _buff, int _offset, int _size)
		{
			// Room is reserved for both the 4-byte size prefix and the payload, which is copied
			// starting at _offset in the source.
			Resize(Tell + _size + 4);
			Write((uint)_size);

			for (int i = 0; i < _size; ++i) {
				StorageBuffer[Tell + i] = _buff[i + _offset];
			}
			Tell += _size;
		}

		/// <summary>
		/// Write the bytes themselves to the byte[], without a length.
		/// </summary>
		/// <param name="_data">The bytes to write</param>
		public void Write(byte[] _data)
		{
			// Raw copy with no length prefix; the matching read is ReadBytes with a known count.
			int count = _data.Length;

			Resize(Tell + count + 4);
			for (int i = 0; i < count; ++i)
			{
				StorageBuffer[Tell + i] = _data[i];
			}
			Tell += count;
		}

		/// <summary>
		/// Write an unsigned integer containing the length of the string,
		/// followed by the characters themselves to the byte[].
		/// </summary>
		/// <param name="_str">The string to write</param>
		public void Write(string _str)
		{
			//assuming incoming string is all ANSI
			Resize(Tell + _str.Length + 4 + 1);
			// The prefix counts the trailing NUL to match ReadString: "ab" writes 3, then a, b, 0,
			// for 7 bytes in total. Each char keeps only its low 8 bits.
			Write((uint)(_str.Length + 1));
			for (int i = 0; i < _str.Length; ++i)
			{
				StorageBuffer[Tell + i] = (byte)((uint)_str[i] & 0xff);
			}
			Tell += _str.Length;
			StorageBuffer[Tell++] = (byte)0;
		}

		/// <summary>
		/// Copy data from another buffer.
		/// </summary>
		/// <param name="_buff">The buffer to copy from.</param>
		/// <param name="_size">The number of bytes to copy.</param>
		public void Copy(DataBuffer _buff, int _size)
		{
			// Copies the first _size bytes to the start without resizing, so this array must
			// already hold _size bytes. Tell is set to _size so later writes append after the
			// copied data.
			Array.Copy(_buff.StorageBuffer, StorageBuffer, _size);
			Tell = _size;
		}
	}
}
