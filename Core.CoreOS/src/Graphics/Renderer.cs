using FNA3D;
using SDL2;
using System;
using System.Runtime.CompilerServices;

namespace Core.CoreOS.Graphics
{
	/// <summary>
	/// Interface for the graphics renderer, it sort of implements the FNAGPUDriver function pointers.. roughly
	/// </summary>
	public static class Renderer
	{
		// Graphics Capabilities
		private static FNA3D.FNA3D.FNA3D_Viewport Viewport = new FNA3D.FNA3D.FNA3D_Viewport();
		private static FNA3D.FNA3D.FNA3D_Rect ScissorRect = new FNA3D.FNA3D.FNA3D_Rect();
		/// <summary>
		/// The clear colour and stencil are never changed in this class, so every Clear uses
		/// transparent black and stencil 0.
		/// </summary>
		private static FNA3D.FNA3D.FNA3D_Vec4 mClearColour = new FNA3D.FNA3D.FNA3D_Vec4 { x = 0x00, y = 0x00, z = 0x00, w = 0x00 }; // i.e. all channels to 0f or transparent black
		private static int mClearStencil = 0x0;





		public static void SetBlendStateDefaults(ref FNA3D.FNA3D.FNA3D_BlendState _state)
		{
			_state.alphaBlendFunction = BlendFunction.Add;
			_state.alphaDestinationBlend = Blend.Zero;
			_state.alphaSourceBlend = Blend.One;
			_state.blendFactor = new FNA3D.FNA3D.FNA3D_Color { r = 0xFF, g = 0xFF, b = 0xFF, a = 0xFF };
			_state.colorBlendFunction = BlendFunction.Add;
			_state.colorDestinationBlend = Blend.Zero;
			_state.colorSourceBlend = Blend.One;
			_state.colorWriteEnable = FNA3D.ColorWriteChannels.All;
			_state.colorWriteEnable1 = FNA3D.ColorWriteChannels.All;
			_state.colorWriteEnable2 = FNA3D.ColorWriteChannels.All;
			_state.colorWriteEnable3 = FNA3D.ColorWriteChannels.All;
			// -1 sets every bit, so all samples are written.
			_state.multiSampleMask = -1;
		}

		public static void SetDepthStencilStateDefaults(ref FNA3D.FNA3D.FNA3D_DepthStencilState _state)
		{
			_state.ccwStencilDepthBufferFail = StencilOperation.Keep;
			_state.ccwStencilFail = StencilOperation.Keep;
			_state.ccwStencilFunction = CompareFunction.Always;
			_state.ccwStencilPass = StencilOperation.Keep;
			_state.depthBufferEnable = 0x01;
			_state.depthBufferFunction = CompareFunction.LessEqual;
			_state.depthBufferWriteEnable = 0x01;
			_state.referenceStencil = 0x00;
			_state.stencilDepthBufferFail = StencilOperation.Keep;
			_state.stencilEnable = 0x00;
			_state.stencilFail = StencilOperation.Keep;
			_state.stencilFunction = CompareFunction.Always;
			// Int32.MaxValue leaves the sign bit clear, so the mask covers 31 of the 32 bits.
			_state.stencilMask = Int32.MaxValue;
			_state.stencilPass = StencilOperation.Keep;
			_state.stencilWriteMask = Int32.MaxValue;
			_state.twoSidedStencilMode = 0x00;
		}

		public static void SetRasterizerStateDefaults(ref FNA3D.FNA3D.FNA3D_RasterizerState _state)
		{
			_state.cullMode = CullMode.CullCounterClockwiseFace;
			_state.depthBias = 0f;
			_state.fillMode = FillMode.Solid;
			_state.multiSampleAntiAlias = 0x01;
			// Scissor testing is on by default, so drawing is clipped to the last rectangle passed
			// to SetScissor.
			_state.scissorTestEnable = 0x01;
			_state.slopeScaleDepthBias = 0f;
		}

		public static void SetViewport(
			IntPtr _renderer,
			int _x,
			int _y,
			int _w,
			int _h
		)
		{
			// The viewport is kept in a static so GetViewport and Clear can read it later without
			// querying the driver.
			Viewport.x = _x;
			Viewport.y = _y;
			Viewport.w = _w;
			Viewport.h = _h;
			Viewport.minDepth = 0f;
			Viewport.maxDepth = 1f;
			FNA3D.FNA3D.FNA3D_SetViewport(_renderer, ref Viewport);
		}

		// NB: This is the only platform function that doesn't accept the renderer object, it just returns the 'stored' viewport state
		public static void GetViewport(out int _x, out int _y, out int _w, out int _h)
		{
			_x = Viewport.x;
			_y = Viewport.y;
			_w = Viewport.w;
			_h = Viewport.h;
		}

		public static void SetScissor(
			IntPtr _renderer,
			int _x,
			int _y,
			int _w,
			int _h
		)
		{
			ScissorRect.x = _x;
			ScissorRect.y = _y;
			ScissorRect.w = _w;
			ScissorRect.h = _h;
			FNA3D.FNA3D.FNA3D_SetScissorRect(_renderer, ref ScissorRect);
		}

		// Read Back 32-Bit ARGB Data From Back Buffer into the caller's buffer
		public static void ReadPixels(
			IntPtr _renderer,
			int _x,
			int _y,
			int _w,
			int _h,
			IntPtr _data,
			int _length
		)
		{
			FNA3D.FNA3D.FNA3D_ReadBackbuffer(_renderer, _x, _y, _w, _h, _data, _length);
		}

		// Clears the active render target
		public static void Clear(IntPtr _renderer, RendererClearFlags _flags)
		{
			// Depth is cleared to the stored viewport's maxDepth, which SetViewport always sets to
			// 1.
			FNA3D.FNA3D.FNA3D_Clear(_renderer, (FNA3D.ClearOptions)_flags, ref mClearColour, Viewport.maxDepth, mClearStencil);
		}




		// Present Backbuffer/Flip
		public static void SwapBuffers(IntPtr _renderer, FNA3D.FNA3D.FNA3D_Rect sourceRect, IntPtr _window)
		{
			// A zero destination rectangle is passed, so only the source rectangle is given to the
			// driver.
			FNA3D.FNA3D.FNA3D_SwapBuffers(_renderer, ref sourceRect, IntPtr.Zero, _window);
		}







		// Creates a vertex buffer which can store the specified number of bytes of vertex data.
		public static IntPtr GenVertexBuffer(IntPtr _renderer, bool _isDynamic, RendererVBufferUsage _usage, int _sizeInBytes)
		{
			// The bool is converted to the byte 0 or 1 the native call takes.
			return FNA3D.FNA3D.FNA3D_GenVertexBuffer(_renderer, (byte)(_isDynamic == true ? 1 : 0), (FNA3D.BufferUsage)_usage, _sizeInBytes);
		}

		// Copy a range of data from C# into the GPU's .. ram? vram? who remembers ffs!
		public static void SetVertexBufferData(
			IntPtr _renderer,
			IntPtr _buffer,
			int _offset,
			IntPtr _data,
			int _elementCount,
			int _elementSizeInBytes,
			int _vertexStride,
			RendererVBufferData _options
		)
		{
			FNA3D.FNA3D.FNA3D_SetVertexBufferData(_renderer, _buffer, _offset, _data, _elementCount, _elementSizeInBytes, _vertexStride, (FNA3D.SetDataOptions)_options);
		}



		// Deallocate a vertex buffer
		public static void DestroyVertexBuffer(IntPtr _renderer, IntPtr _buffer)
		{
			// Disposal is queued by the driver rather than done immediately, so the handle must
			// not be used after this call.
			FNA3D.FNA3D.FNA3D_AddDisposeVertexBuffer(_renderer, _buffer);
		}







		// Drawing
		public static void DrawPrimitives(
			IntPtr _renderer,
			RendererPrimType _primType,
			int _vertexStart,
			int _primCount
		)
		{
			// Unknown primitive types fall back to a triangle list instead of failing.
			var prim = FNA3D.PrimitiveType.TriangleList;

			switch (_primType) {
				case RendererPrimType.TriList:
					prim = FNA3D.PrimitiveType.TriangleList;
					break;
				case RendererPrimType.TriStrip:
					prim = FNA3D.PrimitiveType.TriangleStrip;
					break;
				case RendererPrimType.LineList:
					prim = FNA3D.PrimitiveType.LineList;
					break;
				case RendererPrimType.LineStrip:
					prim = FNA3D.PrimitiveType.LineStrip;
					break;
				case RendererPrimType.PointList:
					prim = FNA3D.PrimitiveType.PointListEXT;
					break;
				default:
					prim = FNA3D.PrimitiveType.TriangleList;
					break;
			}

			FNA3D.FNA3D.FNA3D_DrawPrimitives(_renderer, prim, _vertexStart, _primCount);
		}





		// Textures (32-Bit ARGB)

		// NB: Do not pass null to this function, use the next version down
		// Copy pixels from 32-Bit ARGB pointer to a rect on texture memory
		public static unsafe void UncheckedSetTextureData2D(
			IntPtr _renderer,
			IntPtr _texture,
			int _x,
			int _y,
			int _w,
			int _h,
			int _level,
			uint[] _uintData
		)
		{
			// Pinning the array keeps the GC from moving it while the native call reads through
			// the pointer.
			fixed (uint* pargbData = _uintData) {
				// NB: Silly FNA3D function uses 'int length' for what appears to be a byte offset (up to 2GB) but also says it's in pixel (i.e. UInt32) D:
				IntPtr pData = new IntPtr(pargbData);
				// Length is passed in bytes: four per uint pixel, so 100 pixels give 400.
				int len = _uintData.Length * 4;
				FNA3D.FNA3D.FNA3D_SetTextureData2D(_renderer, _texture, _x, _y, _w, _h, _level, pData, len);
				// When this method returns, the data is copied (into heap RAM by the driver if it's not going to upload it immediatley)
			}
		}

		public static unsafe void UncheckedSetTextureData2D(
			IntPtr _renderer,
			IntPtr _texture,
			int _x,
			int _y,
			int _w,
			int _h,
			int _level,
			Byte[] _argbData
		)
		{
			// A null array gives a null pointer under fixed, which is passed straight to the
			// driver.
			fixed (byte* pargbData = _argbData) {
				IntPtr pData = new IntPtr(pargbData);
				int len = _argbData == null ? 0 : _argbData.Length;
				FNA3D.FNA3D.FNA3D_SetTextureData2D(_renderer, _texture, _x, _y, _w, _h, _level, pData, len);
			}
		}

		// Copy pixels from a rect of texture memory back into a new 32-Bit ARGB array
		public static unsafe uint[] UncheckedGetTextureData2D(
			IntPtr _renderer,
			IntPtr _texture,
			int _x,
			int _y,
			int _w,
			int _h,
			int _level
		)
		{
			uint[] data = new uint[_w * _h];
			fixed (uint* pData = data) {
				FNA3D.FNA3D.FNA3D_GetTextureData2D(_renderer, _texture, _x, _y, _w, _h, _level, new IntPtr(pData), data.Length * 4);
			}
			return data;
		}

		// Selects an invalid texture (NULL in this case!) into the fragment stage,handles normal samplers
		// Frees up that next 'free' GPU hardware slot
		public static void SelectNullTextureAndSetSampler(
			IntPtr _renderer,
			int _index,
			ref FNA3D.FNA3D.FNA3D_SamplerState _sampler
		)
		{
			FNA3D.FNA3D.FNA3D_VerifySampler(_renderer, _index, IntPtr.Zero, ref _sampler);
		}





		// Render Targets (used for compositing RTTs)

		// Generates a depth-stencil buffer to share with other render target textures
		public static IntPtr CreateDepthStencilRenderBuffer(IntPtr _renderer, int _width, int _height, RendererDepthFormat _format, int _sampleCount)
		{
			// Unknown depth formats fall back to None, creating a buffer without depth.
			FNA3D.DepthFormat fmt = DepthFormat.None;

			switch (_format) {
				case RendererDepthFormat.None:
					fmt = FNA3D.DepthFormat.None;
					break;
				case RendererDepthFormat.D16:
					fmt = FNA3D.DepthFormat.Depth16;
					break;
				case RendererDepthFormat.D24:
					fmt = FNA3D.DepthFormat.Depth24;
					break;
				case RendererDepthFormat.D24S8:
					fmt = FNA3D.DepthFormat.Depth24Stencil8;
					break;
				default:
					fmt = FNA3D.DepthFormat.None;
					break;
			}

			return FNA3D.FNA3D.FNA3D_GenDepthStencilRenderbuffer(_renderer, _width, _height, fmt, _sampleCount);
		}


		// Unbinds all render targets so drawing goes back to the backbuffer
		public static void ClearRenderTarget(IntPtr _renderer)
		{
			FNA3D.FNA3D.FNA3D_SetRenderTargets(_renderer, IntPtr.Zero, 0x00, IntPtr.Zero, FNA3D.DepthFormat.None, 0x00);
		}

		// Functions required by XNA Compatibility
		public static void SetBlendState(IntPtr _renderer, ref FNA3D.FNA3D.FNA3D_BlendState _state)
		{
			FNA3D.FNA3D.FNA3D_SetBlendState(_renderer, ref _state);
		}

		public static void SetDepthStencilState(IntPtr _renderer, ref FNA3D.FNA3D.FNA3D_DepthStencilState _state)
		{
			FNA3D.FNA3D.FNA3D_SetDepthStencilState(_renderer, ref _state);
		}

		public static void SetRasterizerState(IntPtr _renderer, ref FNA3D.FNA3D.FNA3D_RasterizerState _state)
		{
			FNA3D.FNA3D.FNA3D_ApplyRasterizerState(_renderer, ref _state);
		}

		// Deals with SDL2/FNA3D stuff when window is re-sized
		public static void ResizeBackBuffer(WindowDetails _details, int _width, int _height)
		{
			// The passed width and height are overwritten by the real drawable size, so the
			// arguments themselves are ignored.
			FNA3D.FNA3D.FNA3D_GetDrawableSize(_details.Window, out _width, out _height);
			_details.Details.PresentationParameters.backBufferWidth = _width;
			_details.Details.PresentationParameters.backBufferHeight = _height;
			FNA3D.FNA3D.FNA3D_ResetBackbuffer(_details.Renderer, ref _details.Details.PresentationParameters);
		}
	}
}
