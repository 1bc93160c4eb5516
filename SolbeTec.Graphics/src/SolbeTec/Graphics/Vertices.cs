using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;

namespace SolbeTec
{
	/// <summary>
	/// Unmanaged memory for vertex data, which is handed to the renderer by address.
	/// </summary>
	public static class Memory
	{
		private static long ms_allocations;

		/// <summary>Blocks allocated and not yet freed.</summary>
		public static long Allocations { get { return ms_allocations; } }

		public static void Initialise()
		{
			ms_allocations = 0;
		}

		public static void Quit()
		{
			if (ms_allocations != 0)
			{
				Log.WriteLine(eLog.Default, "Memory: {0} blocks still allocated at exit", ms_allocations);
			}
		}

		public static IntPtr Alloc(int _size, string _description = null)
		{
			ms_allocations++;
			return Marshal.AllocHGlobal(Math.Max(_size, 1));
		}

		public static IntPtr Realloc(IntPtr _block, int _size, string _description = null)
		{
			return Marshal.ReAllocHGlobal(_block, (IntPtr)Math.Max(_size, 1));
		}

		public static void Free(IntPtr _block)
		{
			ms_allocations--;
			Marshal.FreeHGlobal(_block);
		}

		public static unsafe void memcpy(IntPtr _dest, IntPtr _src, int _bytes)
		{
			Buffer.MemoryCopy((void*)_src, (void*)_dest, _bytes, _bytes);
		}
	}
}

namespace SolbeTec.Graphics
{
	/// <summary>A vertex struct that names the format it is laid out in.</summary>
	public interface IVertexFormatProvider
	{
		VertexFormat GetVertexFormat();
	}

	/// <summary>
	/// The layout of one vertex: the elements in order and its size in bytes, plus the shader that
	/// draws it.
	/// </summary>
	public sealed class VertexFormat
	{
		public enum eElement
		{
			Position,
			Colour,
			TextureCoordinate,
		}

		public static VertexFormat Standard2D;
		public static VertexFormat Standard2D_NoTexture;
		public static VertexFormat Standard2D_2Texture;

		private readonly List<eElement> m_Elements = new List<eElement>();

		public IReadOnlyList<eElement> Elements { get { return m_Elements; } }

		public int Size { get; private set; }

		public Shader Shader { get; set; }

		/// <summary>x and y, two floats.</summary>
		public VertexFormat Add_Position()
		{
			m_Elements.Add(eElement.Position);
			Size += 8;
			return this;
		}

		/// <summary>A packed 32 bit colour.</summary>
		public VertexFormat Add_Colour()
		{
			m_Elements.Add(eElement.Colour);
			Size += 4;
			return this;
		}

		/// <summary>u and v, two floats.</summary>
		public VertexFormat Add_Texture_Coordinate()
		{
			m_Elements.Add(eElement.TextureCoordinate);
			Size += 8;
			return this;
		}

		/// <summary>Finishes the format; the vertex struct it describes must be the same size.</summary>
		public unsafe VertexFormat End<TVertex>() where TVertex : unmanaged
		{
			if (sizeof(TVertex) != Size)
			{
				throw new InvalidOperationException("Vertex format of " + Size + " bytes does not match " + typeof(TVertex).Name);
			}
			return this;
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VertexFormatXYC : IVertexFormatProvider
	{
		public float x, y;
		public uint colour;

		public VertexFormat GetVertexFormat() { return VertexFormat.Standard2D_NoTexture; }
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VertexFormatXYCUV : IVertexFormatProvider
	{
		public float x, y;
		public uint colour;
		public float u, v;

		public VertexFormat GetVertexFormat() { return VertexFormat.Standard2D; }
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VertexFormatXYCUVUV : IVertexFormatProvider
	{
		public float x, y;
		public uint colour;
		public float u, v;
		public float u2, v2;

		public VertexFormat GetVertexFormat() { return VertexFormat.Standard2D_2Texture; }
	}

	/// <summary>Writes one vertex of each standard format and moves the builder on.</summary>
	public static class PrimitiveBuilderExtensions
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void AddXYC(this PrimitiveBuilder<VertexFormatXYC> _builder, float _x, float _y, Colour _colour)
		{
			_builder.DebugCheck();
			VertexFormatXYC* v = (VertexFormatXYC*)_builder.InternalAddress();
			v->x = _x;
			v->y = _y;
			v->colour = (uint)_colour.Value;
			_builder.InternalNextVertex();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void AddXYC(this PrimitiveBuilder<VertexFormatXYC> _builder, float _x, float _y, uint _colour)
		{
			_builder.DebugCheck();
			VertexFormatXYC* v = (VertexFormatXYC*)_builder.InternalAddress();
			v->x = _x;
			v->y = _y;
			v->colour = _colour;
			_builder.InternalNextVertex();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void AddXYCUV(this PrimitiveBuilder<VertexFormatXYCUV> _builder, float _x, float _y, Colour _colour, float _u, float _v)
		{
			_builder.DebugCheck();
			VertexFormatXYCUV* v = (VertexFormatXYCUV*)_builder.InternalAddress();
			v->x = _x;
			v->y = _y;
			v->colour = (uint)_colour.Value;
			v->u = _u;
			v->v = _v;
			_builder.InternalNextVertex();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void AddXYCUVUV(this PrimitiveBuilder<VertexFormatXYCUVUV> _builder, float _x, float _y, Colour _colour, float _u, float _v, float _u2, float _v2)
		{
			_builder.DebugCheck();
			VertexFormatXYCUVUV* v = (VertexFormatXYCUVUV*)_builder.InternalAddress();
			v->x = _x;
			v->y = _y;
			v->colour = (uint)_colour.Value;
			v->u = _u;
			v->v = _v;
			v->u2 = _u2;
			v->v2 = _v2;
			_builder.InternalNextVertex();
		}
	}

	public partial class PrimitiveBuilder
	{
		/// <summary>Releases the buffer; the builder is not written to or ended after this.</summary>
		public void Free()
		{
			m_Began = false;
			if (m_Space != IntPtr.Zero)
			{
				Memory.Free(m_Space);
				m_Space = IntPtr.Zero;
			}
		}
	}

	/// <summary>Space for vertices in the frame's vertex data.</summary>
	public readonly struct VertexListMemory
	{
		public VertexListMemory(IntPtr _address, int _numVerts)
		{
			Address = _address;
			NumVerts = _numVerts;
		}

		public IntPtr Address { get; }

		public int NumVerts { get; }
	}

	/// <summary>
	/// Collects the vertices of the primitives built during a frame. Neighbouring primitives with
	/// the same textures, format and type share one batch; a change of format, a full buffer or
	/// Flush sends the batches to the renderer.
	/// </summary>
	public static class VertexManager
	{
		private const int MAX_VERTS = 64 * 1024;

		private sealed class Batch
		{
			public TexturedPrimitiveParameters Texture1;
			public TexturedPrimitiveParameters Texture2;
			public VertexFormat Format;
			public ePrimType Prim;
			public int Start;
			public int Count;
		}

		private static VertexData ms_VertexData;
		private static readonly List<Batch> ms_Batches = new List<Batch>();
		private static VertexFormat ms_CurrentFormat;
		private static IntPtr ms_VertexBuffer;
		private static int ms_VertexBufferSize;

		/// <summary>Primitives sent to the renderer since the last Tick.</summary>
		public static int PrimitivesDrawn { get; private set; }

		public static void Initialise()
		{
			ms_VertexData = new VertexData(MAX_VERTS);
			ms_Batches.Clear();
			ms_CurrentFormat = null;
		}

		public static VertexData GetVertexData()
		{
			return ms_VertexData;
		}

		public static BufferSpace AllocVerts(TextureRef _texture1, TextureRef _texture2, VertexFormat _format, ePrimType _prim, int _numVerts)
		{
			Reserve(TexturedPrimitiveParameters.Texture1From(_texture1), TexturedPrimitiveParameters.Texture2From(_texture2), _format, _prim, _numVerts);
			return new BufferSpace(_numVerts);
		}

		public static VertexListMemory AllocVerts(TexturedPrimitiveParameters _texture1, TexturedPrimitiveParameters _texture2, VertexFormat _format, ePrimType _prim, int _numVerts)
		{
			Reserve(_texture1, _texture2, _format, _prim, _numVerts);
			return new VertexListMemory(ms_VertexData.Alloc(_numVerts), _numVerts);
		}

		/// <summary>
		/// Adds the vertices to the last batch when it matches, else starts a new one. The caller
		/// allocates them from the vertex data next.
		/// </summary>
		private static void Reserve(TexturedPrimitiveParameters _texture1, TexturedPrimitiveParameters _texture2, VertexFormat _format, ePrimType _prim, int _numVerts)
		{
			if (ms_VertexData == null)
			{
				Initialise();
			}
			if (_format != ms_CurrentFormat || ms_VertexData.m_NumVerts + _numVerts > ms_VertexData.m_MaxVerts)
			{
				Flush();
				ms_VertexData.Reset(_format.Size);
				ms_CurrentFormat = _format;
			}
			Batch last = ms_Batches.Count > 0 ? ms_Batches[ms_Batches.Count - 1] : null;
			bool joins = last != null && last.Prim == _prim && last.Format == _format
				&& !last.Texture1.IsChangedFrom(_texture1) && !last.Texture2.IsChangedFrom(_texture2)
				&& (_prim == ePrimType.TriList || _prim == ePrimType.LineList || _prim == ePrimType.PointList);
			if (joins)
			{
				last.Count += _numVerts;
				return;
			}
			ms_Batches.Add(new Batch
			{
				Texture1 = _texture1,
				Texture2 = _texture2,
				Format = _format,
				Prim = _prim,
				Start = ms_VertexData.m_NumVerts,
				Count = _numVerts
			});
		}

		/// <summary>Sends every batch to the renderer and empties the vertex data.</summary>
		public static void Flush()
		{
			if (ms_VertexData == null || ms_Batches.Count == 0)
			{
				return;
			}
			Desktop desktop = DesktopManager.Current;
			IntPtr renderer = desktop != null ? desktop.WindowDetails.Renderer : IntPtr.Zero;
			if (renderer != IntPtr.Zero)
			{
				int bytes = ms_VertexData.m_NumVerts * ms_VertexData.m_VertexSize;
				if (ms_VertexBuffer == IntPtr.Zero || ms_VertexBufferSize < bytes)
				{
					if (ms_VertexBuffer != IntPtr.Zero)
					{
						Renderer.DestroyVertexBuffer(renderer, ms_VertexBuffer);
					}
					ms_VertexBufferSize = Math.Max(bytes, MAX_VERTS * ms_VertexData.m_VertexSize);
					ms_VertexBuffer = Renderer.GenVertexBuffer(renderer, true, RendererVBufferUsage.WriteOnly, ms_VertexBufferSize);
				}
				Renderer.SetVertexBufferData(renderer, ms_VertexBuffer, 0, ms_VertexData.m_pBuffer, ms_VertexData.m_NumVerts, ms_VertexData.m_VertexSize, ms_VertexData.m_VertexSize, RendererVBufferData.Discarded);
				foreach (Batch batch in ms_Batches)
				{
					Renderer.DrawPrimitives(renderer, ToRenderer(batch.Prim), batch.Start, PrimitiveCount(batch.Prim, batch.Count));
					PrimitivesDrawn += PrimitiveCount(batch.Prim, batch.Count);
				}
			}
			ms_Batches.Clear();
			ms_VertexData.Reset(ms_VertexData.m_VertexSize);
		}

		/// <summary>Called once a frame: sends what is left and restarts the count.</summary>
		public static void Tick()
		{
			Flush();
			PrimitivesDrawn = 0;
		}

		private static RendererPrimType ToRenderer(ePrimType _prim)
		{
			switch (_prim)
			{
				case ePrimType.LineList: return RendererPrimType.LineList;
				case ePrimType.LineStrip: return RendererPrimType.LineStrip;
				case ePrimType.PointList: return RendererPrimType.PointList;
				case ePrimType.TriStrip: return RendererPrimType.TriStrip;
				default: return RendererPrimType.TriList;
			}
		}

		private static int PrimitiveCount(ePrimType _prim, int _verts)
		{
			switch (_prim)
			{
				case ePrimType.LineList: return _verts / 2;
				case ePrimType.LineStrip: return Math.Max(0, _verts - 1);
				case ePrimType.PointList: return _verts;
				case ePrimType.TriStrip:
				case ePrimType.TriFan: return Math.Max(0, _verts - 2);
				default: return _verts / 3;
			}
		}
	}
}
