/*
 * Collects vertices one attribute at a time in a growable scratch buffer, then copies them into
 * vertex space from VertexManager. The constructors allocate the scratch buffer and call Reset,
 * which must run before any writes. Each attribute writer stores data at the write cursor and
 * calls CheckNextVertex. That method counts a vertex once a full vertex size has been written and
 * doubles the buffer when it fills. End copies the counted vertices out and then frees the scratch
 * buffer unless told not to.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using SolbeTec.Core.Utils;
using System.Runtime.CompilerServices;

namespace SolbeTec.Graphics
{
    public partial class PrimitiveBuilder
    {
        public IntPtr m_Space;
        ePrimType m_prim;
        /// <summary>
        /// Write cursor into m_Space; the attribute writers store data here and advance it.
        /// </summary>
        unsafe byte* m_pAddress;
        /// <summary>
        /// Start of the vertex being written; the gap from here to m_pAddress decides when a vertex
        /// is complete.
        /// </summary>
        unsafe byte* m_pLastVertex;
        int m_VertexTotal;
        int m_CurrentVertexCount;
        int m_VertexSize;
        string m_Description;
        bool m_Began;
        TextureRef m_Texture1;
        TextureRef m_Texture2;
        VertexFormat m_Format;

        public unsafe void Reset()
        {
            // Rewinds the cursor and count without clearing memory, so earlier vertices are
            // discarded.
            m_Began = true;
            m_pAddress = (byte*)m_Space.ToPointer();
            m_pLastVertex = m_pAddress;
            m_CurrentVertexCount = 0;
        }

        public void Reset(TextureRef _pTexture1, TextureRef _pTexture2 = null)
        {
            m_Texture1 = _pTexture1;
            m_Texture2 = _pTexture2;
            if (_pTexture1 == null)
            {
                // A null first texture becomes TextureManager.Flat; the second texture may stay
                // null.
                m_Texture1 = TextureManager.Flat;
            }
            Reset();
        }

        public PrimitiveBuilder(ePrimType _prim, TextureRef _pTexture, VertexFormat _Format, int _NumVerts, string _description)
        {
            m_Format = _Format;
            m_VertexSize = _Format.Size;
            m_Description = _description;
            // Reserves three spare vertices beyond the request, so asking for 100 leaves room for
            // 103 before growth.
            m_VertexTotal = _NumVerts + 3;
            m_Space = Memory.Alloc(m_VertexSize * m_VertexTotal , _description);
            m_prim = _prim;
            Reset(_pTexture);
        }

        public PrimitiveBuilder(ePrimType _prim, TextureRef _pTexture1, TextureRef _pTexture2, VertexFormat _Format, int _NumVerts, string _description)
        {
            m_Format = _Format;
            m_VertexSize = _Format.Size;
            m_Description = _description;
            m_VertexTotal = _NumVerts + 3;
            m_Space = Memory.Alloc(m_VertexSize * m_VertexTotal , _description);
            m_prim = _prim;
            Reset(_pTexture1, _pTexture2);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void End(bool _FreeBuffer = true)
        {
            m_Began = false;
            if (m_CurrentVertexCount != 0)
            {
                BufferSpace _buff = VertexManager.AllocVerts(m_Texture1, m_Texture2, m_Format, m_prim, m_CurrentVertexCount);
                IntPtr dest = _buff.Address;
                // The copy below moves m_CurrentVertexCount vertices, so any other size is
                // rejected before writing.
                if (m_CurrentVertexCount != _buff.m_NumVerts)
                {
                    throw new PrimitiveBuilderException($"PrimitiveBuilder '{m_Description}' trying to write wrong amount to BufferSpace");
                }
                Memory.memcpy(dest, m_Space, m_CurrentVertexCount * m_VertexSize);
                // Passing zero unused vertices keeps the whole allocation and only clears its
                // address.
                _buff.End(0);
            }
            if (_FreeBuffer)
            {
                Free();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void CheckNextVertex(int _SizeInBytes)
        {
            m_pAddress += _SizeInBytes;
            // With a 20-byte format, Position (8), Colour (4) and TextureCoordinate (8) give a
            // difference of 20 and complete one vertex.
            int _difference = (int)(m_pAddress - m_pLastVertex);
            if (_difference >= m_VertexSize)
            {
                m_CurrentVertexCount++;
                // Doubles capacity when full. Realloc may move the block, so the cursor is rebuilt
                // as new base plus count times size.
                if (m_CurrentVertexCount >= m_VertexTotal)
                {
                    m_VertexTotal *= 2;
                    m_Space = Memory.Realloc(m_Space, m_VertexSize * m_VertexTotal, m_Description);
                    m_pAddress = (byte*)m_Space.ToPointer() + m_CurrentVertexCount * m_VertexSize;
                }
                m_pLastVertex = m_pAddress;
            }
        }

        void ThrowException()
        {
            throw new PrimitiveBuilderException($"PrimitiveBuilder out of vertex space in {m_Description}");
        }

        /// <summary>
        /// Calls are removed unless DEBUG is defined, so release builds skip both checks.
        /// </summary>
        [Conditional("DEBUG")]
        void DebugCheck()
        {
            if (!m_Began)
                throw new PrimitiveBuilderException($"Can not add more vertices to finished PrimitiveBuilder '{m_Description}'");

            if (m_CurrentVertexCount >= m_VertexTotal)
            {
                ThrowException();
            }
        }

        /// <summary>
        /// Writes two floats at the cursor; the writers never consult m_Format, so callers must
        /// follow its byte order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Position(float _x, float _y)
        {
            *(float*)(m_pAddress + 0) = _x;
            *(float*)(m_pAddress + 4) = _y;
            CheckNextVertex(8);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Colour(SolbeTec.Core.Utils.Colour _colour)
        {
            *(int*)(m_pAddress + 0) = (int)_colour.Value;
            CheckNextVertex(4);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void TextureCoordinate(float _u, float _v)
        {
            *(float*)(m_pAddress + 0) = _u;
            *(float*)(m_pAddress + 4) = _v;
            CheckNextVertex(8);
        }

    }
}
