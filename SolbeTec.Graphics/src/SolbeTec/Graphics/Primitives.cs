using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using FNA3D;
using Core.CoreOS.Graphics;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.Graphics
{
	public class PrimitiveBuilder<TVertexFormat> where TVertexFormat : unmanaged, IVertexFormatProvider
	{
		private IntPtr m_Space;			/// allocated memory to hold the vertex data until committed
		private ePrimType m_prim;		/// primitive type to render
		private unsafe byte* m_pAddress;				/// the current write address
		private unsafe byte* m_pLastVertex;
		private int m_VertexTotal;		/// total size of the allocated area 
		private int m_CurrentVertexCount;	/// the current number of vertices written
		private string m_Description;	/// A description used to debug allocations
		private bool m_Began;			/// true if the building has begun, false if completed

		private TexturedPrimitiveParameters m_textureParams1;
		private TexturedPrimitiveParameters m_textureParams2;

		private readonly VertexFormat m_Format;
		private readonly int sizeofFormat;

		/// @param _prim Primitive Type @param _NumVerts Number of vertices that will be written @param _description description for debugging
		public PrimitiveBuilder(ePrimType _prim, int _NumVerts, string _description)
		{
			m_Format = new TVertexFormat().GetVertexFormat();
			sizeofFormat = m_Format.Size;
			m_Description = _description;
			// Three spare vertices on top of the requested count. For example, 4 requested gives
			// room for 7.
			m_VertexTotal = (_NumVerts + 3);
			m_Space = Memory.Alloc(sizeofFormat * m_VertexTotal, _description);
			m_prim = _prim;
			m_textureParams1 = TexturedPrimitiveParameters.Texture1From(null);
			m_textureParams2 = TexturedPrimitiveParameters.Texture2From(null);

			// Makes a new builder ready to write at once. Because m_Began is true from here on,
			// the finalizer logs an error unless End() or Free() is called.
			Reset();
		}

		public PrimitiveBuilder(ePrimType _prim, uint _NumVerts, string _description)
			: this(_prim, (int)_NumVerts, _description)
		{
		}

		/// <summary>
		/// For an unknown vertex count: starts small and grows as vertices are added.
		/// </summary>
		public PrimitiveBuilder(ePrimType _prim)
			: this(_prim, 64, typeof(TVertexFormat).Name)
		{
		}

		/// <summary>
		/// Rewinds the write pointer and count without freeing or shrinking the buffer, so a
		/// builder kept by End(false) can be filled again.
		/// </summary>
		public unsafe PrimitiveBuilder<TVertexFormat> Reset()
		{
			m_Began = true;
			m_pAddress = (byte*)m_Space;
			m_pLastVertex = (byte*)m_Space;
			m_CurrentVertexCount = 0;
			return this;
		}

		public ePrimType GetPrimType()
		{
			return m_prim;
		}

		/// @param managedTexture texture to assign, @param filter flags for texture filtering, @param mode mode for texture clamping
		public PrimitiveBuilder<TVertexFormat> SetTexture1(GPUBaseTexture managedTexture, RendererTextureFlags filter, RendererTextureMode mode)
		{
			m_textureParams1 = new TexturedPrimitiveParameters(managedTexture, filter, mode);
			return this;
		}

		/// @param managedTexture texture to assign, @param filter flags for texture filtering, @param mode mode for texture clamping
		public PrimitiveBuilder<TVertexFormat> SetTexture2(GPUBaseTexture managedTexture, RendererTextureFlags filter, RendererTextureMode mode)
		{
			m_textureParams2 = new TexturedPrimitiveParameters(managedTexture, filter, mode);
			return this;
		}

		public PrimitiveBuilder<TVertexFormat> SetTexture1(TexturedPrimitiveParameters textureParams)
		{
			m_textureParams1 = textureParams;
			return this;
		}

		public PrimitiveBuilder<TVertexFormat> SetTexture2(TexturedPrimitiveParameters textureParams)
		{
			m_textureParams2 = textureParams;
			return this;
		}

		public PrimitiveBuilder<TVertexFormat> SetTexture1(TextureRef textureRef)
		{
			m_textureParams1 = TexturedPrimitiveParameters.Texture1From(textureRef);
			return this;
		}

		public PrimitiveBuilder<TVertexFormat> SetTexture2(TextureRef textureRef)
		{
			m_textureParams2 = TexturedPrimitiveParameters.Texture2From(textureRef);
			return this;
		}

		/// <summary>
		/// Safe to call more than once, because m_Space is zeroed after the first free. After this
		/// the builder must not be written to or ended again.
		/// </summary>
		public unsafe void Free()
		{
			m_Began = false;
			if (m_Space != IntPtr.Zero)
			{
				Memory.Free(m_Space);
				m_Space = IntPtr.Zero;
			}
			m_pAddress = null;
			m_pLastVertex = null;
			m_textureParams1 = default;
			m_textureParams2 = default;
		}

		/// <summary>
		/// Only a fallback. It logs if the builder was never finished and frees the buffer if
		/// nothing else did.
		/// </summary>
		~PrimitiveBuilder()
		{
			if (m_Began)
			{
				Log.WriteLine(eLog.Critical, "PrimitiveBuilder was not called finished correctly, you MUST call End() src: " + m_Description);
			}
			if (m_Space != IntPtr.Zero)
			{
				Memory.Free(m_Space);
				m_Space = IntPtr.Zero;
			}
		}

		/// <summary>
		/// End the writing of the primitive and submit to the renderer
		/// 
		/// By default the primitive memory is freed once End has been called; with End(false) it stays allocated until builder.Free() is called
		/// </summary>
		/// <param name="_close">True to free the buffer, false to leave it to be freed by you with Free()</param>
		public void End(bool _close = true)
		{
			// Cleared before submitting, so a builder that throws below still counts as finished.
			m_Began = false;
			// Don't allocate an empty primitive
			if (m_CurrentVertexCount > 0)
			{
				VertexListMemory mem = VertexManager.AllocVerts(m_textureParams1, m_textureParams2, m_Format, m_prim, m_CurrentVertexCount);
				// The vertex manager must return exactly the requested count, or the memcpy size
				// below would not match the destination.
				if (m_CurrentVertexCount != mem.NumVerts)
				{
					throw new PrimitiveBuilderException("PrimitiveBuilder '" + m_Description + "' trying to write wrong amount to BufferSpace");
				}
				// Copies only the vertices written so far, not the whole allocated area.
				Memory.memcpy(mem.Address, m_Space, m_CurrentVertexCount * sizeofFormat);
			}
			if (_close)
			{
				Free();
			}
		}

		[MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
		internal unsafe byte* InternalAddress() { return m_pAddress; }

		/// <summary>
		/// Moves to the next vertex slot. The count goes up only once a full vertex size has been
		/// passed since the last counted vertex.
		/// </summary>
		internal unsafe void InternalNextVertex()
		{
			m_pAddress += sizeofFormat;
			if ((m_pAddress - m_pLastVertex) >= sizeofFormat)
			{
				m_CurrentVertexCount++;
				// Doubles capacity when the count reaches the total. For example, 7 slots become
				// 14, with 28 next.
				if (m_CurrentVertexCount >= m_VertexTotal)
				{
					m_VertexTotal *= 2;
					m_Space = Memory.Realloc(m_Space, sizeofFormat * m_VertexTotal, m_Description);
					// Realloc may move the block, so the write pointer is rebuilt from the new
					// base plus the bytes already written.
					m_pAddress = (byte*)(((byte*)m_Space) + (m_CurrentVertexCount * sizeofFormat));
				}
				// Marks the start of the next vertex for the step test above.
				m_pLastVertex = m_pAddress;
			}
		}

		private void ThrowException()
		{
			throw new PrimitiveBuilderException("PrimitiveBuilder out of vertex space in " + m_Description);
		}

		/// <summary>
		/// Compiled only in DEBUG builds. Release builds skip both the finished check and the
		/// capacity check.
		/// </summary>
		[Conditional("DEBUG")]
		internal void DebugCheck()
		{
			if (!m_Began)
			{
				throw new PrimitiveBuilderException("Can not add more vertices to finished PrimitiveBuilder '" + m_Description + "'");
			}
			else if (m_CurrentVertexCount >= m_VertexTotal)
			{
				ThrowException();
			}
		}
	}

	/// Primitive exception
	public class PrimitiveBuilderException : Exception
	{
		/// @param _text
		public PrimitiveBuilderException(string _text)
			: base("Error: " + _text)
		{
		}
	}
}
