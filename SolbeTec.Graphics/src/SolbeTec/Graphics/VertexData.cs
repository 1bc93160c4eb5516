using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
	/// <summary>
	/// Summary description for VertexData.
	/// </summary>
	public sealed class VertexData : IDisposable
	{
		public IntPtr m_pBuffer { get; private set; }

		public int m_TotalSize { get; private set; }

		public int m_MaxVerts { get; private set; }

		public int m_NumVerts { get; private set; }

		public int m_VertexSize { get; private set; }

		/// <summary>
		/// Construct with a maximum number of vertices
		/// </summary>
		public VertexData(int _maxverts)
		{
			this.m_MaxVerts = _maxverts;
			this.m_NumVerts = 0;
			// 28 bytes per vertex until Reset sets another size.
			this.m_VertexSize = 28;

			this.m_TotalSize = this.m_MaxVerts * m_VertexSize;
			this.m_pBuffer = Memory.Alloc(this.m_TotalSize);
		}

		/// <summary>
		/// Allocate vertices within the buffer
		/// If not enough exist, the buffer will auto-grow
		/// </summary>
		public IntPtr Alloc(int _numverts)
		{
			// Need more vertices?
			if (m_TotalSize < (m_NumVerts + _numverts) * m_VertexSize)
			{ 
				// Grows to exactly the required size, with no headroom. With 100 vertices in use
				// at 28 bytes, adding 10 gives 3080 bytes.
				int newSize = (m_NumVerts + _numverts) * this.m_VertexSize;

				// Grow the buffer
				IntPtr pNewBuffer = Memory.Alloc(newSize);
				// Only vertices already in use are copied.
				Memory.memcpy(pNewBuffer, this.m_pBuffer, this.m_NumVerts * this.m_VertexSize);
				Memory.Free(this.m_pBuffer);

				// Update info
				this.m_pBuffer   = pNewBuffer;
				this.m_MaxVerts  = m_NumVerts + _numverts;
				this.m_TotalSize = newSize;
			}

			// The old buffer is freed on growth, so earlier returned pointers are invalid after a
			// growing Alloc.
			long ret = m_pBuffer.ToInt64() + m_NumVerts * m_VertexSize;

			m_NumVerts += _numverts;
			return (IntPtr)ret;
		}

		/// <summary>
		/// Reset the buffer, slots will be reused
		/// </summary>
		public void Reset(int _vertexSize)
		{
			this.m_NumVerts = 0;

			this.m_VertexSize = _vertexSize;
			// Capacity is recomputed in whole vertices: 2800 / 24 = 116.
			this.m_MaxVerts = m_TotalSize / m_VertexSize;
		}

		/// <summary>
		/// Free part of the buffer
		/// </summary>
		public void Free(int _numverts)
		{
			this.m_NumVerts -= _numverts;
		}


		~VertexData()
		{
			Dispose();
		}

		public void Dispose()
		{
			// The zero check makes Dispose and the finalizer free the buffer only once.
			if (m_pBuffer != IntPtr.Zero)
			{
				Memory.Free(m_pBuffer);
				m_pBuffer = IntPtr.Zero;
			}
		}
	}
}
