// Stand-in for FNA3D (the renderer library, not to be had): the structs and calls the program uses.
// Nothing is drawn: creating a device, texture or buffer hands back a fresh non-zero handle, every
// other call does nothing, and the drawable size is the SDL window's size. A texture keeps the data
// set into it (four bytes a pixel, by rectangle and level) and hands it back on a read.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using SDL2;

namespace FNA3D
{
	public static class FNA3D
	{
		#region Structs

		public struct FNA3D_Viewport
		{
			public int x;
			public int y;
			public int w;
			public int h;
			public float minDepth;
			public float maxDepth;
		}

		public struct FNA3D_Rect
		{
			public int x;
			public int y;
			public int w;
			public int h;
		}

		public struct FNA3D_Vec4
		{
			public float x;
			public float y;
			public float z;
			public float w;
		}

		public struct FNA3D_Color
		{
			public byte r;
			public byte g;
			public byte b;
			public byte a;
		}

		public struct FNA3D_BlendState
		{
			public Blend colorSourceBlend;
			public Blend colorDestinationBlend;
			public BlendFunction colorBlendFunction;
			public Blend alphaSourceBlend;
			public Blend alphaDestinationBlend;
			public BlendFunction alphaBlendFunction;
			public ColorWriteChannels colorWriteEnable;
			public ColorWriteChannels colorWriteEnable1;
			public ColorWriteChannels colorWriteEnable2;
			public ColorWriteChannels colorWriteEnable3;
			public FNA3D_Color blendFactor;
			public int multiSampleMask;
		}

		public struct FNA3D_DepthStencilState
		{
			public byte depthBufferEnable;
			public byte depthBufferWriteEnable;
			public CompareFunction depthBufferFunction;
			public byte stencilEnable;
			public int stencilMask;
			public int stencilWriteMask;
			public byte twoSidedStencilMode;
			public StencilOperation stencilFail;
			public StencilOperation stencilDepthBufferFail;
			public StencilOperation stencilPass;
			public CompareFunction stencilFunction;
			public StencilOperation ccwStencilFail;
			public StencilOperation ccwStencilDepthBufferFail;
			public StencilOperation ccwStencilPass;
			public CompareFunction ccwStencilFunction;
			public int referenceStencil;
		}

		public struct FNA3D_RasterizerState
		{
			public FillMode fillMode;
			public CullMode cullMode;
			public float depthBias;
			public float slopeScaleDepthBias;
			public byte scissorTestEnable;
			public byte multiSampleAntiAlias;
		}

		public struct FNA3D_SamplerState
		{
		}

		public struct FNA3D_PresentationParameters
		{
			public int backBufferWidth;
			public int backBufferHeight;
			public SurfaceFormat backBufferFormat;
			public int multiSampleCount;
			public IntPtr deviceWindowHandle;
			public byte isFullScreen;
			public DepthFormat depthStencilFormat;
			public PresentInterval presentationInterval;
		}

		public struct FNA3D_RenderTargetBinding
		{
			public byte type;
			public int data1;
			public int data2;
			public int levelCount;
			public int multiSampleCount;
			public IntPtr texture;
			public IntPtr colorBuffer;
		}

		#endregion

		#region Handles

		private static long s_nextHandle = 0;

		private static IntPtr NewHandle()
		{
			return new IntPtr(Interlocked.Increment(ref s_nextHandle));
		}

		#endregion

		#region Device

		public static IntPtr FNA3D_CreateDevice(ref FNA3D_PresentationParameters presentationParameters, byte debugMode)
		{
			return NewHandle();
		}

		public static void FNA3D_DestroyDevice(IntPtr device)
		{
		}

		public static void FNA3D_SetCurrentContext(IntPtr glContext, IntPtr window)
		{
		}

		public static void FNA3D_ResetBackbuffer(IntPtr device, ref FNA3D_PresentationParameters presentationParameters)
		{
		}

		/// <summary>
		/// The real FNA3D asks the graphics driver for the drawable size in pixels, which can
		/// exceed the window size on high-DPI displays; this stub gives the window size.
		/// </summary>
		public static void FNA3D_GetDrawableSize(IntPtr window, out int w, out int h)
		{
			w = 0;
			h = 0;
			if (window != IntPtr.Zero)
				SDL.SDL_GetWindowSize(window, out w, out h);
		}

		public static void FNA3D_SwapBuffers(IntPtr device, ref FNA3D_Rect sourceRectangle, IntPtr destinationRectangle, IntPtr overrideWindowHandle)
		{
		}

		/// <summary>
		/// Leaves data untouched; the real FNA3D fills it with the back buffer's pixels.
		/// </summary>
		public static void FNA3D_ReadBackbuffer(IntPtr device, int x, int y, int w, int h, IntPtr data, int dataLength)
		{
		}

		#endregion

		#region State

		public static void FNA3D_Clear(IntPtr device, ClearOptions options, ref FNA3D_Vec4 color, float depth, int stencil)
		{
		}

		public static void FNA3D_SetViewport(IntPtr device, ref FNA3D_Viewport viewport)
		{
		}

		public static void FNA3D_SetScissorRect(IntPtr device, ref FNA3D_Rect scissor)
		{
		}

		public static void FNA3D_SetBlendState(IntPtr device, ref FNA3D_BlendState blendState)
		{
		}

		public static void FNA3D_SetDepthStencilState(IntPtr device, ref FNA3D_DepthStencilState depthStencilState)
		{
		}

		public static void FNA3D_ApplyRasterizerState(IntPtr device, ref FNA3D_RasterizerState rasterizerState)
		{
		}

		public static void FNA3D_VerifySampler(IntPtr device, int index, IntPtr texture, ref FNA3D_SamplerState sampler)
		{
		}

		#endregion

		#region Render targets

		public static void FNA3D_SetRenderTargets(IntPtr device, IntPtr renderTargets, int numRenderTargets, IntPtr depthStencilBuffer, DepthFormat depthFormat, byte preserveTargetContents)
		{
		}

		public static unsafe void FNA3D_SetRenderTargets(IntPtr device, FNA3D_RenderTargetBinding* renderTargets, int numRenderTargets, IntPtr depthStencilBuffer, DepthFormat depthFormat, byte preserveTargetContents)
		{
		}

		public static void FNA3D_ResolveTarget(IntPtr device, ref FNA3D_RenderTargetBinding target)
		{
		}

		public static IntPtr FNA3D_GenColorRenderbuffer(IntPtr device, int width, int height, SurfaceFormat format, int multiSampleCount, IntPtr texture)
		{
			return NewHandle();
		}

		public static IntPtr FNA3D_GenDepthStencilRenderbuffer(IntPtr device, int width, int height, DepthFormat format, int multiSampleCount)
		{
			return NewHandle();
		}

		public static void FNA3D_AddDisposeRenderbuffer(IntPtr device, IntPtr renderbuffer)
		{
		}

		#endregion

		#region Textures and buffers

		// Each texture's width, height and pixels of each level (four bytes a pixel, made on the first set).
		private sealed class TextureData
		{
			public int width;
			public int height;
			public byte[][] levels;
		}

		private static readonly Dictionary<IntPtr, TextureData> s_textures = new Dictionary<IntPtr, TextureData>();

		/// <summary>
		/// The format is ignored and every level is stored at four bytes a pixel, while the real
		/// FNA3D sizes data by the surface format, so compressed or wider formats move different
		/// byte counts here.
		/// </summary>
		public static IntPtr FNA3D_CreateTexture2D(IntPtr device, SurfaceFormat format, int width, int height, int levelCount, byte isRenderTarget)
		{
			IntPtr texture = NewHandle();
			TextureData t = new TextureData { width = width, height = height, levels = new byte[Math.Max(levelCount, 1)][] };
			lock (s_textures)
				s_textures[texture] = t;
			return texture;
		}

		// Copies the rectangle between the texture's level and data (rows of w pixels), as far as both reach.
		private static void CopyTextureData(IntPtr texture, int x, int y, int w, int h, int level, IntPtr data, int dataLength, bool set)
		{
			lock (s_textures)
			{
				if (data == IntPtr.Zero || !s_textures.TryGetValue(texture, out TextureData t) || level < 0 || level >= t.levels.Length)
					return;
				int levelWidth = Math.Max(t.width >> level, 1), levelHeight = Math.Max(t.height >> level, 1);
				byte[] pixels = t.levels[level];
				if (pixels == null && !set)
					return;
				pixels ??= t.levels[level] = new byte[levelWidth * levelHeight * 4];
				for (int row = 0; row < h; row++)
				{
					int ty = y + row, x0 = Math.Max(x, 0), x1 = Math.Min(x + w, levelWidth);
					int offset = (row * w + x0 - x) * 4, count = Math.Min((x1 - x0) * 4, dataLength - offset);
					if (ty < 0 || ty >= levelHeight || count <= 0)
						continue;
					if (set)
						Marshal.Copy(data + offset, pixels, (ty * levelWidth + x0) * 4, count);
					else
						Marshal.Copy(pixels, (ty * levelWidth + x0) * 4, data + offset, count);
				}
			}
		}

		public static void FNA3D_SetTextureData2D(IntPtr device, IntPtr texture, int x, int y, int w, int h, int level, IntPtr data, int dataLength)
		{
			CopyTextureData(texture, x, y, w, h, level, data, dataLength, true);
		}

		public static void FNA3D_GetTextureData2D(IntPtr device, IntPtr texture, int x, int y, int w, int h, int level, IntPtr data, int dataLength)
		{
			CopyTextureData(texture, x, y, w, h, level, data, dataLength, false);
		}

		public static void FNA3D_AddDisposeTexture(IntPtr device, IntPtr texture)
		{
			lock (s_textures)
				s_textures.Remove(texture);
		}

		public static IntPtr FNA3D_GenVertexBuffer(IntPtr device, byte dynamic, BufferUsage usage, int sizeInBytes)
		{
			return NewHandle();
		}

		public static void FNA3D_SetVertexBufferData(IntPtr device, IntPtr buffer, int offsetInBytes, IntPtr data, int elementCount, int elementSizeInBytes, int vertexStride, SetDataOptions options)
		{
		}

		public static void FNA3D_AddDisposeVertexBuffer(IntPtr device, IntPtr buffer)
		{
		}

		public static void FNA3D_DrawPrimitives(IntPtr device, PrimitiveType primitiveType, int vertexStart, int primitiveCount)
		{
		}

		#endregion
	}
}
