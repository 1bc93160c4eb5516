/*
 * Holds a block of vertex space allocated from the shared vertex data at construction. Ending or
 * freeing it passes a count of unused vertices back to that data and clears the address.
 */
using System;

namespace SolbeTec.Graphics
{
    public sealed class BufferSpace
    {
        public int m_NumVerts;

        public IntPtr Address { get; private set; }

        public BufferSpace(int _numverts)
        {
            m_NumVerts = _numverts;
            Address = VertexManager.GetVertexData().Alloc(_numverts);
        }

        ~BufferSpace()
        {
            Address = IntPtr.Zero;
        }

        public void End(int _unused = 0)
        {
            Free(_unused);
        }

        public void Free(int _unused)
        {
            // Clamps the count to the allocation. For example, 10 unused of 6 vertices passes 6,
            // and zero or negative counts pass nothing.
            if (_unused > m_NumVerts)
            {
                _unused = m_NumVerts;
            }
            if (_unused > 0)
            {
                VertexManager.GetVertexData().Free(_unused);
            }
            Address = IntPtr.Zero;
        }
    }
}
