using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics;

/// <summary>
/// Static drawing state for the editor: world matrix stack, clip rectangle stack and render target
/// stack. Every push must be matched by its pop, because each pop restores what the matching push
/// saved.
/// </summary>
public static class Scene
{
	[Flags]
	public enum eImageStretchAndAlignment
	{
		Stretch = 1,
		CentrePreservingAspect = 2
	}

	/// <summary>
	/// This is set by Initialise. SetMatrix does not clear it, so any reader must reset it itself.
	/// </summary>
	internal static bool MatrixDirty;

	public const float DefaultNearPlane = 1f;

	public const float DefaultFarPlane = 32000f;

	private static MatrixStack ms_MatrixStack;

	/// <summary>
	/// The slots are indexed by eMatrix. SetMatrix recomputes slot 3 as slot 2 times slot 0, and
	/// slot 4 as slot 3 times slot 1, and slot 4 is what reaches the shader.
	/// </summary>
	private static Matrix4[] CurrentMatrix;

	private static Stack<irect> ms_ClipRects;

	public static bool RenderTargetActive { get; private set; } = false;

	private static rect ms_currentRelativeView = new rect();

	private static bool ms_refreshCurrentRelativeView = true;

	public static int StackDepth => ms_MatrixStack.Count;

	/// <summary>
	/// This returns a clone, so callers can change the result without touching the top of the
	/// stack. It throws if no clip rect has been pushed.
	/// </summary>
	public static irect CurrentView => ms_ClipRects.Peek().Clone();

	private static Stack<FrameBufferState> ms_RenderTargetStack = null;

	private static TextureRef m_CurrentRenderTarget = null;

	/// <summary>
	/// The grid builder is created with this capacity, and DrawGrid flushes once its vertex count
	/// passes it.
	/// </summary>
	private const int MAX_GRID_VERTS = 10000;

	private static PrimitiveBuilder<VertexFormatXYC> m_GridBuilder = null;

	public static Stack<int> ScreenWidth = new Stack<int>();

	public static Stack<int> ScreenHeight = new Stack<int>();

	public static Stack<TextureRef> RenderTargets = new Stack<TextureRef>();

	public static int Targetnumber = 0;

	/// <summary>
	/// The order matters: managers first, then render state and context 0, then vertex formats. The
	/// stacks are created last, so no draw call may run before this method returns.
	/// </summary>
	public static void Initialise()
	{
		DesktopManager.Initialise();
		VertexManager.Initialise();
		ImageManager.Initialise();
		TextureManager.Initialise();
		FontManager.Initialise();
		States.Initialise();
		States.NewContext(0);
		States.SetContext(0);
		VertexFormat.Standard2D = new VertexFormat().Add_Position().Add_Colour().Add_Texture_Coordinate()
			.End<VertexFormatXYCUV>();
		VertexFormat.Standard2D_NoTexture = new VertexFormat().Add_Position().Add_Colour().End<VertexFormatXYC>();
		VertexFormat.Standard2D_2Texture = new VertexFormat().Add_Position().Add_Colour().Add_Texture_Coordinate().Add_Texture_Coordinate()
			.End<VertexFormatXYCUVUV>();
		MatrixDirty = true;
		CurrentMatrix = new Matrix4[5];
		for (int i = 0; i < CurrentMatrix.Length; i++)
		{
			CurrentMatrix[i] = default(Matrix4);
		}
		ms_ClipRects = new Stack<irect>();
		RenderTargetActive = false;
		ms_RenderTargetStack = new Stack<FrameBufferState>();
		ms_MatrixStack = new MatrixStack();
	}

	public static void Destroy()
	{
		if (m_GridBuilder != null)
		{
			m_GridBuilder.Free();
		}
		ShaderManager.Quit();
		TextureManager.ReleaseAll();
	}

	public static Matrix4 GetMatrix(eMatrix _type)
	{
		// This returns a copy, so callers cannot change the stored matrix in place.
		return CurrentMatrix[(int)_type].Clone();
	}

	public static void PushTranslationF(float _x, float _y, float _z = 0f)
	{
		// The offset is floored to whole pixels so that pushed content lands on pixel edges. For
		// example, 10.7 becomes 10 and -0.3 becomes -1.
		_x = (float)Math.Floor(_x);
		_y = (float)Math.Floor(_y);
		Matrix4 matrix4_ = Matrix4.CreateTranslation(_x, _y, _z);
		ms_MatrixStack.Push(matrix4_);
		// GetTop is taken as the combined world matrix for the stack.
		SetMatrix(eMatrix.world, ms_MatrixStack.GetTop());
		// The relative view depends on the world matrix, so it is marked stale here and rebuilt
		// lazily.
		ms_refreshCurrentRelativeView = true;
	}

	public static void ClearMatrixStack()
	{
		ms_MatrixStack.Clear();
	}

	public static void PushMatrix(Matrix4 _matrix)
	{
		ms_MatrixStack.Push(_matrix);
		SetMatrix(eMatrix.world, ms_MatrixStack.GetTop());
		ms_refreshCurrentRelativeView = true;
	}

	public static void PopMatrix()
	{
		// If the stack has only one entry, popping it leaves GetTop with nothing to return. Keep
		// pushes and pops paired.
		ms_MatrixStack.Pop();
		Matrix4 matrix4_ = ms_MatrixStack.GetTop();
		SetMatrix(eMatrix.world, matrix4_);
		ms_refreshCurrentRelativeView = true;
	}

	public static void SetMatrix(eMatrix _type, Matrix4 _Matrix)
	{
		// Geometry already queued was built under the old matrix, so it is flushed before the
		// matrix changes.
		VertexManager.Flush();
		Matrix4 matrix4_ = _Matrix.Clone();
		CurrentMatrix[(int)_type] = matrix4_;
		// This reassignment is never read afterwards. Both products below are always recomputed,
		// whichever matrix was set.
		if (_type == eMatrix.view || _type == eMatrix.world)
		{
			_type = eMatrix.worldView;
		}
		Matrix4.Mult(ref CurrentMatrix[2], ref CurrentMatrix[0], out CurrentMatrix[3]);
		Matrix4.Mult(ref CurrentMatrix[3], ref CurrentMatrix[1], out CurrentMatrix[4]);
	}

	public static void SetTransformMatrixOnShader(Shader shader)
	{
		shader?.SetTransform("MVPTransform", CurrentMatrix[4]);
	}

	public static Matrix4 OrthoLH(float _w, float _h, float _zn, float _zf)
	{
		// This is a left-handed orthographic projection built from identity. M43 shifts z so that
		// z equals _zn maps to 0.
		Matrix4 result;
		Matrix4 matrix_ = Matrix4.Identity;
		result = matrix_.Clone();
		// For example, with _w = 800, M11 is 0.0025, so x spans -400 to 400 across the clip space
		// from -1 to 1.
		result.M11 = 2f / _w;
		result.M22 = 2f / _h;
		result.M33 = 1f / (_zf - _zn);
		result.M43 = _zn / (_zn - _zf);
		return result;
	}

	public static void Ortho(float _x, float _y, float w, float h, float _angle, float _near = 1f, float _far = 32000f)
	{
		// The eye sits over the view centre, halfway between the near and far planes. It looks at
		// the same x,y on z = 0.
		Vector3 vector_ = new Vector3(_x + w / 2f, _y + h / 2f, _near + (_far - _near) / 2f);
		Vector3 vector_2 = new Vector3(_x + w / 2f, _y + h / 2f, 0f);
		// This up vector rotates the view by _angle degrees. With an angle of 0 it is (0, 1, 0).
		Vector3 vector_3 = new Vector3((float)Math.Sin((0f - _angle) * Math.PI / 180.0), (float)Math.Cos((0f - _angle) * Math.PI / 180.0), 0f);
		Matrix4 matrix_ = Matrix4.LookAt(vector_, vector_2, vector_3);
		SetMatrix(eMatrix.view, matrix_);
		// The height and far plane are negated, so y grows downward, like screen pixels.
		matrix_ = OrthoLH(w, 0f - h, _near, 0f - _far);
		SetMatrix(eMatrix.projection, matrix_);
	}

	public static rect CalculateRelativeView()
	{
		// The result is cached until a matrix or clip change marks it stale. The rect returned is
		// the shared cached instance.
		if (ms_refreshCurrentRelativeView)
		{
			irect irect_ = ms_ClipRects.Peek();
			// Mapping the clip corners through the inverse world matrix gives the visible area in
			// the caller's local coordinates.
			Matrix4 matrix_ = ms_MatrixStack.Peek().Inverted();
			Vector3 vector_ = new Vector3(irect_.left, irect_.top, 0f);
			Vector3 vector_2 = new Vector3(irect_.right, irect_.bottom, 0f);
			vector_ = Vector3.Transform(vector_, matrix_);
			vector_2 = Vector3.Transform(vector_2, matrix_);
			ms_currentRelativeView.left = vector_.X;
			ms_currentRelativeView.top = vector_.Y;
			ms_currentRelativeView.right = vector_2.X;
			ms_currentRelativeView.bottom = vector_2.Y;
			ms_refreshCurrentRelativeView = false;
		}
		return ms_currentRelativeView;
	}

	private static void SetCurrentClip()
	{
		irect irect_ = ms_ClipRects.Peek();
		int left = irect_.left;
		int top = irect_.top;
		int right = irect_.right;
		int bottom = irect_.bottom;
		// On the window, a rect lying fully outside the desktop gets a zero scissor. On a render
		// target, only an inverted or negative rect does.
		if (!RenderTargetActive)
		{
			int width = DesktopManager.Width;
			int height = DesktopManager.Height;
			if (left > width || right < 0 || top > height || bottom < 0)
			{
				Renderer.SetScissor(DesktopManager.Current.WindowDetails.Renderer, 0, 0, 0, 0);
			}
			else
			{
				Renderer.SetScissor(DesktopManager.Current.WindowDetails.Renderer, left, top, right - left, bottom - top);
			}
		}
		else if (left > right || right < 0 || top > bottom || bottom < 0)
		{
			Renderer.SetScissor(DesktopManager.Current.WindowDetails.Renderer, 0, 0, 0, 0);
		}
		else
		{
			Renderer.SetScissor(DesktopManager.Current.WindowDetails.Renderer, left, top, right - left, bottom - top);
		}
		ms_refreshCurrentRelativeView = true;
	}

	/// <summary>
	/// This replaces the top clip rect rather than pushing a new one. On an empty stack it pushes
	/// the first entry.
	/// </summary>
	public static void SetClipRect(int _x, int _y, int _w, int _h)
	{
		VertexManager.Flush();
		if (ms_ClipRects.Count > 0)
		{
			ms_ClipRects.Pop();
		}
		irect irect_ = new irect();
		irect_.left = _x;
		// The width and height are turned into edges. For example, x = 10 and w = 100 give left 10
		// and right 110.
		irect_.right = _x + _w;
		irect_.top = _y;
		irect_.bottom = _y + _h;
		ms_ClipRects.Push(irect_);
		SetCurrentClip();
	}

	public static void PushClipRect(rect _clip)
	{
		VertexManager.Flush();
		// The clip is given in local coordinates. It is moved into target space with the current
		// world matrix before it is intersected.
		Matrix4 matrix_ = ms_MatrixStack.Peek();
		Vector3 vector_ = new Vector3(_clip.left, _clip.top, 0f);
		Vector3 vector_2 = new Vector3(_clip.right, _clip.bottom, 0f);
		vector_ = Vector3.Transform(vector_, matrix_);
		vector_2 = Vector3.Transform(vector_2, matrix_);
		// The corners are floored so they match the whole-pixel translations from
		// PushTranslationF.
		int num = (int)Math.Floor(vector_.X);
		int num2 = (int)Math.Floor(vector_.Y);
		int num3 = (int)Math.Floor(vector_2.X);
		int num4 = (int)Math.Floor(vector_2.Y);
		irect irect_ = ms_ClipRects.Peek();
		// Each edge is clamped to the parent rect, so a pushed clip can never be wider than the
		// one below it.
		int left = MathHelper.Clamp(num, irect_.left, irect_.right);
		int right = MathHelper.Clamp(num3, irect_.left, irect_.right);
		int top = MathHelper.Clamp(num2, irect_.top, irect_.bottom);
		int bottom = MathHelper.Clamp(num4, irect_.top, irect_.bottom);
		irect irect_2 = new irect();
		irect_2.left = left;
		irect_2.right = right;
		irect_2.top = top;
		irect_2.bottom = bottom;
		ms_ClipRects.Push(irect_2);
		SetCurrentClip();
	}

	public static void PopClipRect(int _count = 1)
	{
		VertexManager.Flush();
		// The bottom clip rect is never popped. For example, with 3 entries, a request for 5 pops
		// only 2.
		if (_count > ms_ClipRects.Count - 1)
		{
			_count = ms_ClipRects.Count - 1;
		}
		while (_count > 0)
		{
			ms_ClipRects.Pop();
			_count--;
		}
		SetCurrentClip();
	}

	internal static void StoreFrameBufferState()
	{
		FrameBufferState frameBufferState = new FrameBufferState();
		// The matrix and clip stacks are saved here and replaced by the target's own.
		// RestoreFrameBufferState swaps them back.
		frameBufferState.StoreCurrentState(ms_MatrixStack, ms_ClipRects);
		frameBufferState.RenderTarget = m_CurrentRenderTarget;
		ms_RenderTargetStack.Push(frameBufferState);
	}

	internal static void RestoreFrameBufferState()
	{
		FrameBufferState frameBufferState = ms_RenderTargetStack.Pop();
		// A null saved target means the window was active before. Returning to it must leave no
		// saved states behind.
		if (frameBufferState.RenderTarget != null)
		{
			frameBufferState.RenderTarget.ActualTexture.BindRenderTarget();
		}
		else
		{
			Renderer.ClearRenderTarget(DesktopManager.Current.WindowDetails.Renderer);
			YYDebug.Assert(ms_RenderTargetStack.Count == 0);
			RenderTargetActive = false;
		}
		// The target being left is resolved before the current target field is overwritten with
		// the restored one.
		m_CurrentRenderTarget.ActualTexture.ResolveRenderTarget();
		frameBufferState.RestoreState(ref ms_MatrixStack, ref ms_ClipRects);
		m_CurrentRenderTarget = frameBufferState.RenderTarget;
		SetCurrentClip();
	}

	public static void PushRenderTarget(TextureRef _texture, bool _clear = true)
	{
		// The region covers the whole texture.
		PushRenderTargetRegion(_texture, new irect(0, 0, _texture.width, _texture.height, _widthHeight: true), _clear);
	}

	public static void PushRenderTargetRegion(TextureRef _texture, irect _region, bool _clear = true)
	{
		Texture actualTexture = _texture.ActualTexture;
		if (actualTexture == null)
		{
			throw new ArgumentException("PushRenderTarget :: texture ref must have an actual underlying texture");
		}
		if (!actualTexture.IsRenderTarget)
		{
			throw new ArgumentException("PushRenderTarget :: texture must be a render target");
		}
		// Queued geometry belongs to the previous target, so it is flushed before binding the new
		// one.
		VertexManager.Flush();
		StoreFrameBufferState();
		RenderTargetActive = true;
		m_CurrentRenderTarget = _texture;
		// Drawing on the target starts with a fresh clip stack and an identity world matrix. The
		// caller's stacks were saved just above.
		ms_ClipRects.Clear();
		ms_MatrixStack.LoadIdentity();
		actualTexture.BindRenderTarget();
		Renderer.SetViewport(DesktopManager.Current.WindowDetails.Renderer, _region.x, _region.y, _region.w, _region.h);
		SetClipRect(_region.x, _region.y, _region.w, _region.h);
		SetMatrix(eMatrix.world, Matrix4.Identity);
		// The projection uses the texture's pixel size with a 0 to 4 depth range. This is narrower
		// than the window default.
		Ortho(0f, 0f, _texture.width, _texture.height, 0f, 0f, 4f);
		// These public stacks parallel the saved state. PopRenderTarget pops them in step with it.
		ScreenWidth.Push(_texture.width);
		ScreenHeight.Push(_texture.height);
		RenderTargets.Push(_texture);
		if (_clear)
		{
			Renderer.Clear(DesktopManager.Current.WindowDetails.Renderer, RendererClearFlags.RendererClearColour | RendererClearFlags.RendererClearDepth | RendererClearFlags.RendererClearStencil);
		}
	}

	public static void PopRenderTarget()
	{
		VertexManager.Flush();
		// RenderTargets is popped before the restore, and the size stacks after it. All three must
		// stay the same depth.
		RenderTargets.Pop();
		RestoreFrameBufferState();
		ScreenWidth.Pop();
		ScreenHeight.Pop();
		Targetnumber++;
	}

	public static void DrawTexturedQuad(TextureRef _texture, point _location, int width, int height, Colour _col = null, bool _dpi_scale = false)
	{
		if (_texture == null)
		{
			throw new ArgumentException("Texture reference must not be null, for w/h");
		}
		DrawTexturedQuad(TexturedPrimitiveParameters.Texture1From(_texture), _location, width, height, _col, _dpi_scale);
	}

	/// <summary>
	/// The quad is built as two triangles, (TL, TR, BR) and (BR, BL, TL). The other quads in this
	/// class share this vertex order.
	/// </summary>
	public static void DrawTexturedQuad(TexturedPrimitiveParameters _textureParams, point _location, int width, int height, Colour _col = null, bool _dpi_scale = false)
	{
		if (_col == null)
		{
			_col = Colour.White;
		}
		PrimitiveBuilder<VertexFormatXYCUV> primitiveBuilder_ = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6u, "Scene::TexturedQuad");
		primitiveBuilder_.SetTexture1(_textureParams);
		float num = 1f;
		// DPI scaling uses the horizontal factor for both axes.
		if (_dpi_scale)
		{
			num = DesktopManager.Current.DpiXFactor;
		}
		float x = _location.x;
		float y = _location.y;
		float num2 = (float)width * num;
		float num3 = (float)height * num;
		primitiveBuilder_.AddXYCUV(x, y, _col, 0f, 0f);
		primitiveBuilder_.AddXYCUV(x + num2, y, _col, 1f, 0f);
		primitiveBuilder_.AddXYCUV(x + num2, y + num3, _col, 1f, 1f);
		primitiveBuilder_.AddXYCUV(x + num2, y + num3, _col, 1f, 1f);
		primitiveBuilder_.AddXYCUV(x, y + num3, _col, 0f, 1f);
		primitiveBuilder_.AddXYCUV(x, y, _col, 0f, 0f);
		primitiveBuilder_.End(_close: true);
	}

	public static void DrawTexturedQuad(TextureRef _texture, point _location, Colour _col = null, bool _dpi_scale = false, bool _useBlendMatrix = true)
	{
		if (_texture == null)
		{
			throw new ArgumentException("Texture reference must not be null, for w/h");
		}
		DrawTexturedQuad(TexturedPrimitiveParameters.Texture1From(_texture), _location, _col, _dpi_scale);
	}

	public static void DrawTexturedQuad(TexturedPrimitiveParameters _textureParams, point _location, Colour _col = null, bool _dpi_scale = false)
	{
		if (_col == null)
		{
			_col = Colour.White;
		}
		PrimitiveBuilder<VertexFormatXYCUV> primitiveBuilder_ = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6u, "Scene::TexturedQuad");
		primitiveBuilder_.SetTexture1(_textureParams);
		float num = 1f;
		if (_dpi_scale)
		{
			num = DesktopManager.Current.DpiXFactor;
		}
		float x = _location.x;
		float y = _location.y;
		// The size comes from the GPU texture, not from the TextureRef width and height.
		float num2 = (float)_textureParams.GPUTexture.Width * num;
		float num3 = (float)_textureParams.GPUTexture.Height * num;
		primitiveBuilder_.AddXYCUV(x, y, _col, 0f, 0f);
		primitiveBuilder_.AddXYCUV(x + num2, y, _col, 1f, 0f);
		primitiveBuilder_.AddXYCUV(x + num2, y + num3, _col, 1f, 1f);
		primitiveBuilder_.AddXYCUV(x + num2, y + num3, _col, 1f, 1f);
		primitiveBuilder_.AddXYCUV(x, y + num3, _col, 0f, 1f);
		primitiveBuilder_.AddXYCUV(x, y, _col, 0f, 0f);
		primitiveBuilder_.End(_close: true);
	}

	public static void DrawTexturedQuad(TextureRef _texture, point _location, eTextureRenderFlags _renderFlags, Colour _col = null)
	{
		if (_texture == null)
		{
			throw new ArgumentException("Texture reference must not be null, for w/h");
		}
		DrawTexturedQuad(TexturedPrimitiveParameters.Texture1From(_texture), _location, _renderFlags, _col);
	}

	public static void DrawTexturedQuad(TexturedPrimitiveParameters _textureParams, point _location, eTextureRenderFlags _renderFlags, Colour _col = null)
	{
		if (_col == null)
		{
			_col = Colour.White;
		}
		PrimitiveBuilder<VertexFormatXYCUV> primitiveBuilder_ = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6u, "Scene::TexturedQuad");
		primitiveBuilder_.SetTexture1(_textureParams);
		float x = _location.x;
		float y = _location.y;
		int width = _textureParams.GPUTexture.Width;
		int height = _textureParams.GPUTexture.Height;
		float num = 0f;
		float num2 = 1f;
		float num3 = 0f;
		float num4 = 1f;
		// A flip swaps the UV pair on that axis. With both flags set, the top-left vertex samples
		// (1, 1).
		if (_renderFlags != 0)
		{
			if (_renderFlags.HasFlag(eTextureRenderFlags.FlipHorizontal))
			{
				num = 1f;
				num2 = 0f;
			}
			if (_renderFlags.HasFlag(eTextureRenderFlags.FlipVertical))
			{
				num3 = 1f;
				num4 = 0f;
			}
		}
		primitiveBuilder_.AddXYCUV(x, y, _col, num, num3);
		primitiveBuilder_.AddXYCUV(x + (float)width, y, _col, num2, num3);
		primitiveBuilder_.AddXYCUV(x + (float)width, y + (float)height, _col, num2, num4);
		primitiveBuilder_.AddXYCUV(x + (float)width, y + (float)height, _col, num2, num4);
		primitiveBuilder_.AddXYCUV(x, y + (float)height, _col, num, num4);
		primitiveBuilder_.AddXYCUV(x, y, _col, num, num3);
		primitiveBuilder_.End(_close: true);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static CachedTextureManager.DrawImageFromFileResult DrawImageFromFile(string imageFilePath, rect _area, eImageStretchAndAlignment stretchMode, RendererTextureFlags filter, RendererTextureMode mode, Colour col = null)
	{
		return CachedTextureManager.DrawImageFromFile(imageFilePath, _area, stretchMode, filter, mode, col);
	}

	public static void DrawTexturedQuadRegion(TextureRef _texture, rect _area, rect _textureRegion)
	{
		if (_texture == null)
		{
			throw new ArgumentException("Texture reference must not be null, for w/h");
		}
		PrimitiveBuilder<VertexFormatXYCUV> primitiveBuilder_ = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6u, "Scene::DrawTexturedQuadRegion");
		primitiveBuilder_.SetTexture1(_texture);
		AddTexturedQuadRegionInternal(_texture.width, _texture.height, _area, _textureRegion, Colour.White, primitiveBuilder_);
		primitiveBuilder_.End(_close: true);
	}

	public static void DrawTexturedQuadRegion(TextureRef _texture, rect _area, rect _textureRegion, Colour _col)
	{
		if (_texture == null)
		{
			throw new ArgumentException("Texture reference must not be null, for w/h");
		}
		if (_col == null)
		{
			_col = Colour.White;
		}
		PrimitiveBuilder<VertexFormatXYCUV> primitiveBuilder_ = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6u, "Scene::DrawTexturedQuadRegion");
		primitiveBuilder_.SetTexture1(_texture);
		AddTexturedQuadRegionInternal(_texture.width, _texture.height, _area, _textureRegion, _col, primitiveBuilder_);
		primitiveBuilder_.End(_close: true);
	}

	public static void AddTexturedQuadRegion(this PrimitiveBuilder<VertexFormatXYCUV> _builder, TextureRef _texture, rect _area, rect _textureRegion, Colour _col)
	{
		if (_texture == null)
		{
			throw new ArgumentException("Texture reference must not be null, for w/h");
		}
		if (_builder == null)
		{
			throw new ArgumentException("PrimitiveBuilder must not be null");
		}
		if (_col == null)
		{
			_col = Colour.White;
		}
		_builder.SetTexture1(_texture);
		AddTexturedQuadRegionInternal(_texture.width, _texture.height, _area, _textureRegion, _col, _builder);
	}

	/// <summary>
	/// The pixel region becomes normalised UVs. For example, region x = 32 and w = 32 on a 128-wide
	/// texture gives u from 0.25 to 0.5.
	/// </summary>
	private static void AddTexturedQuadRegionInternal(int texw, int texh, rect _area, rect _textureRegion, Colour _col, PrimitiveBuilder<VertexFormatXYCUV> _builder)
	{
		float x = _area.x;
		float y = _area.y;
		float w = _area.w;
		float h = _area.h;
		float num = (float)_textureRegion.x / (float)texw;
		float num2 = (float)_textureRegion.y / (float)texh;
		float num3 = (float)(_textureRegion.x + _textureRegion.w) / (float)texw;
		float num4 = (float)(_textureRegion.y + _textureRegion.h) / (float)texh;
		_builder.AddXYCUV(x, y, _col, num, num2);
		_builder.AddXYCUV(x + w, y, _col, num3, num2);
		_builder.AddXYCUV(x + w, y + h, _col, num3, num4);
		_builder.AddXYCUV(x + w, y + h, _col, num3, num4);
		_builder.AddXYCUV(x, y + h, _col, num, num4);
		_builder.AddXYCUV(x, y, _col, num, num2);
	}

	public static void DrawTexturedQuadRegion2(TextureRef _texture1, TextureRef _texture2, rect _textureRegion1, rect _textureRegion2, rect _area, Colour _col = null, PrimitiveBuilder<VertexFormatXYCUVUV> _builder = null)
	{
		if (_texture1 == null)
		{
			throw new ArgumentException("Texture reference 1 must not be null, for w/h");
		}
		if (_texture2 == null)
		{
			throw new ArgumentException("Texture reference 2 must not be null, for w/h");
		}
		DrawTexturedQuadRegion2(TexturedPrimitiveParameters.Texture1From(_texture1), TexturedPrimitiveParameters.Texture2From(_texture2), _textureRegion1, _textureRegion2, _area, _col, _builder);
	}

	public static void DrawTexturedQuadRegion2(TexturedPrimitiveParameters _textureParams, TexturedPrimitiveParameters _textureParams2, rect _textureRegion1, rect _textureRegion2, rect _area, Colour _col = null, PrimitiveBuilder<VertexFormatXYCUVUV> _builder = null)
	{
		if (_col == null)
		{
			_col = Colour.White;
		}
		// This builder is ended only when this method created it. A builder passed in stays open
		// for the caller to end.
		bool num_ = _builder == null;
		if (_builder == null)
		{
			_builder = new PrimitiveBuilder<VertexFormatXYCUVUV>(ePrimType.TriList, 6u, "Scene::DrawTexturedQuadRegion2");
		}
		_builder.SetTexture1(_textureParams);
		_builder.SetTexture2(_textureParams2);
		float x = _area.x;
		float y = _area.y;
		float w = _area.w;
		float h = _area.h;
		int width = _textureParams.GPUTexture.Width;
		int height = _textureParams.GPUTexture.Height;
		int width2 = _textureParams2.GPUTexture.Width;
		int height2 = _textureParams2.GPUTexture.Height;
		float num2 = (float)_textureRegion1.x / (float)width;
		float num3 = (float)_textureRegion1.y / (float)height;
		float num4 = (float)(_textureRegion1.x + _textureRegion1.w) / (float)width;
		float num5 = (float)(_textureRegion1.y + _textureRegion1.h) / (float)height;
		float num6 = (float)_textureRegion2.x / (float)width2;
		float num7 = (float)_textureRegion2.y / (float)height2;
		float num8 = (float)(_textureRegion2.x + _textureRegion2.w) / (float)width2;
		float num9 = (float)(_textureRegion2.y + _textureRegion2.h) / (float)height2;
		_builder.AddXYCUVUV(x, y, _col, num2, num3, num6, num7);
		_builder.AddXYCUVUV(x + w, y, _col, num4, num3, num8, num7);
		_builder.AddXYCUVUV(x + w, y + h, _col, num4, num5, num8, num9);
		_builder.AddXYCUVUV(x + w, y + h, _col, num4, num5, num8, num9);
		_builder.AddXYCUVUV(x, y + h, _col, num2, num5, num6, num9);
		_builder.AddXYCUVUV(x, y, _col, num2, num3, num6, num7);
		if (num_)
		{
			_builder.End(_close: true);
		}
	}

	public static void DrawQuad(point p0, point p1, point p2, point p3, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		// A fully transparent quad adds no vertices, even to a builder passed in.
		if (_colour.alpha == 0)
		{
			return;
		}
		// Here the flag means the caller owns the builder. In DrawTexturedQuadRegion2 the flag has
		// the opposite meaning.
		bool num_ = _builder != null;
		if (_builder == null)
		{
			_builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6u, "Scene::DrawQuad");
		}
		_builder.AddXYC(p0.x, p0.y, _colour);
		_builder.AddXYC(p1.x, p1.y, _colour);
		_builder.AddXYC(p2.x, p2.y, _colour);
		_builder.AddXYC(p2.x, p2.y, _colour);
		_builder.AddXYC(p3.x, p3.y, _colour);
		_builder.AddXYC(p0.x, p0.y, _colour);
		if (!num_)
		{
			_builder.End(_close: true);
		}
	}

	public static void DrawQuad(float _x, float _y, float _w, float _h, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		if (_colour.alpha == 0)
		{
			return;
		}
		bool num_ = _builder != null;
		if (_builder == null)
		{
			_builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6u, "Scene::DrawQuad");
		}
		_builder.AddXYC(_x, _y, _colour);
		_builder.AddXYC(_x + _w, _y, _colour);
		_builder.AddXYC(_x + _w, _y + _h, _colour);
		_builder.AddXYC(_x + _w, _y + _h, _colour);
		_builder.AddXYC(_x, _y + _h, _colour);
		_builder.AddXYC(_x, _y, _colour);
		if (!num_)
		{
			_builder.End(_close: true);
		}
	}

	public static void DrawQuad(rect _r, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		DrawQuad(_r.x, _r.y, _r.w, _r.h, _colour, _builder);
	}

	/// <summary>
	/// Corner colours run clockwise from the top-left: TL, TR, BR, BL. The array must hold at least
	/// 4 entries.
	/// </summary>
	public static void DrawQuad(float _x, float _y, float _w, float _h, Colour[] _cornerColours, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		bool num_ = _builder != null;
		if (_builder == null)
		{
			_builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6u, "Scene::DrawQuad");
		}
		_builder.AddXYC(_x, _y, _cornerColours[0]);
		_builder.AddXYC(_x + _w, _y, _cornerColours[1]);
		_builder.AddXYC(_x + _w, _y + _h, _cornerColours[2]);
		_builder.AddXYC(_x + _w, _y + _h, _cornerColours[2]);
		_builder.AddXYC(_x, _y + _h, _cornerColours[3]);
		_builder.AddXYC(_x, _y, _cornerColours[0]);
		if (!num_)
		{
			_builder.End(_close: true);
		}
	}

	/// <summary>
	/// There are four edge strips, each one a quad of 6 vertices: top, right, bottom, left. The
	/// strips overlap at the corners. The initial capacity of 8 is smaller than the 24 vertices
	/// added.
	/// </summary>
	public static void DrawBox(float _x0, float _y0, float _w, float _h, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null, float _thickness = 1f)
	{
		bool num_ = _builder != null;
		float num = _x0 + _w;
		float num2 = _y0 + _h;
		if (!num_)
		{
			_builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 8u, "Scene::DrawBox");
		}
		_builder.AddXYC(_x0, _y0, _colour);
		_builder.AddXYC(num, _y0, _colour);
		_builder.AddXYC(num, _y0 + _thickness, _colour);
		_builder.AddXYC(num, _y0 + _thickness, _colour);
		_builder.AddXYC(_x0, _y0 + _thickness, _colour);
		_builder.AddXYC(_x0, _y0, _colour);
		_builder.AddXYC(num, _y0, _colour);
		_builder.AddXYC(num, num2, _colour);
		_builder.AddXYC(num - _thickness, num2, _colour);
		_builder.AddXYC(num - _thickness, num2, _colour);
		_builder.AddXYC(num - _thickness, _y0, _colour);
		_builder.AddXYC(num, _y0, _colour);
		_builder.AddXYC(num, num2, _colour);
		_builder.AddXYC(_x0, num2, _colour);
		_builder.AddXYC(_x0, num2 - _thickness, _colour);
		_builder.AddXYC(_x0, num2 - _thickness, _colour);
		_builder.AddXYC(num, num2 - _thickness, _colour);
		_builder.AddXYC(num, num2, _colour);
		_builder.AddXYC(_x0, num2, _colour);
		_builder.AddXYC(_x0, _y0, _colour);
		_builder.AddXYC(_x0 + _thickness, _y0, _colour);
		_builder.AddXYC(_x0 + _thickness, _y0, _colour);
		_builder.AddXYC(_x0 + _thickness, num2, _colour);
		_builder.AddXYC(_x0, num2, _colour);
		if (!num_)
		{
			_builder.End(_close: true);
		}
	}

	/// <summary>
	/// The inner box has half the thickness. It is inset by a quarter of the thickness on each
	/// side. For example, with thickness 4 it draws a 2-wide box inset by 1.
	/// </summary>
	public static void DrawFrameBox(rect r, float thickness, Colour boxColourOuter, Colour boxColourInner)
	{
		float num = thickness;
		float num2 = thickness * 0.5f;
		float num3 = num2 * 0.5f;
		DrawBox(r.x, r.y, r.w, r.h, boxColourOuter, null, num);
		DrawBox(r.x + num3, r.y + num3, r.w - num2, r.h - num2, boxColourInner, null, num2);
	}

	public static void DrawLine(float _x1, float _y1, float _x2, float _y2, float _width, Colour _colour)
	{
		point point_ = new point(_x1, _y1);
		point point_2 = new point(_x2, _y2);
		// The line is drawn as an axis-aligned quad in a frame rotated to the line's direction and
		// placed at the start point.
		Matrix4 matrix4_ = Matrix4.CreateRotationZ((float)point_.DirectionRadians(point_2));
		Matrix4 matrix4_2 = Matrix4.CreateTranslation(point_.x, point_.y, 0f);
		matrix4_ *= matrix4_2;
		PushMatrix(matrix4_);
		double num = point_2.Distance(point_);
		float num2 = (0f - _width) / 2f;
		// The quad is extended by half the width past each end. A line of length 10 and width 2
		// gives a quad 12 long, starting at (-1, -1).
		DrawQuad(num2, num2, (float)(num + (double)_width), _width, _colour);
		PopMatrix();
	}

	public static void DrawEllipse(float _x, float _y, float _width, float _height, float _smoothness, Colour _colour)
	{
		// This is the angle step. _smoothness is the segment count. Zero or less makes the step
		// infinite or negative.
		double num = Math.PI * 2.0 / (double)_smoothness;
		int num2 = (int)Math.Ceiling(_smoothness) + 1;
		PrimitiveBuilder<VertexFormatXYC> primitiveBuilder_ = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, (uint)(num2 * 3), "Scene:ColouredEllipse");
		List<point> list = new List<point>(num2);
		for (double num3 = 0.0; num3 < Math.PI * 2.0; num3 += num)
		{
			list.Add(new point(_x + _width * (float)Math.Cos(num3), _y + _height * (float)Math.Sin(num3)));
		}
		// Closing on angle 0 makes the last fan triangle reach back to the first rim point.
		list.Add(new point(_x + _width * (float)Math.Cos(0.0), _y + _height * (float)Math.Sin(0.0)));
		for (int i = 1; i < list.Count; i++)
		{
			primitiveBuilder_.AddXYC(_x, _y, _colour);
			primitiveBuilder_.AddXYC(list[i - 1].x, list[i - 1].y, _colour);
			primitiveBuilder_.AddXYC(list[i].x, list[i].y, _colour);
		}
		primitiveBuilder_.End(_close: true);
	}

	/// <summary>
	/// The diamond is two triangles: left-top-right and left-bottom-right.
	/// </summary>
	public static void DrawDiamond(float _x, float _y, float _width, float _height, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		PrimitiveBuilder<VertexFormatXYC> primitiveBuilder_ = _builder ?? new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6u, "Scene:DrawDiamond");
		float num = _x + _width / 2f;
		float num2 = _y + _height / 2f;
		primitiveBuilder_.AddXYC(_x, num2, _colour);
		primitiveBuilder_.AddXYC(num, _y, _colour);
		primitiveBuilder_.AddXYC(_x + _width, num2, _colour);
		primitiveBuilder_.AddXYC(_x, num2, _colour);
		primitiveBuilder_.AddXYC(num, _y + _height, _colour);
		primitiveBuilder_.AddXYC(_x + _width, num2, _colour);
		if (_builder == null)
		{
			primitiveBuilder_.End(_close: true);
		}
	}

	public static void DrawGrid(rect _gridArea, float _spacingV, float _spacingH, bool _drawV, bool _drawH, Colour _colour)
	{
		if (_drawV || _drawH)
		{
			rect rect_ = CalculateRelativeView();
			// A spacing of zero or less turns that axis off, which avoids an endless loop.
			_drawV = _drawV && _spacingV > 0f;
			_drawH = _drawH && _spacingH > 0f;
			if (m_GridBuilder == null)
			{
				m_GridBuilder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 10000u, "Scene::DrawGrid");
			}
			PrimitiveBuilder<VertexFormatXYC> primitiveBuilder_ = m_GridBuilder;
			primitiveBuilder_.Reset().SetTexture1((TextureRef)null).SetTexture2((TextureRef)null);
			// Lines are only generated across the part of the grid that overlaps the visible
			// relative view.
			float num = Math.Max(_gridArea.left, rect_.left);
			float num2 = Math.Max(_gridArea.top, rect_.top);
			float num3 = Math.Min(_gridArea.right, rect_.right);
			float num4 = Math.Min(_gridArea.bottom, rect_.bottom);
			int num5 = 0;
			if (_drawV)
			{
				// The start snaps to the first grid line at or after the visible left edge. For
				// example, a grid at x 0 with spacing 16 and visible left 40 gives 32, which then
				// moves up to 48.
				float num6 = ((_gridArea.x < num) ? (num - (num - _gridArea.x) % _spacingV) : _gridArea.x);
				if (num6 < num)
				{
					num6 += _spacingV;
				}
				while (num6 <= num3)
				{
					// Each line still spans the full grid area, not just the clipped range.
					primitiveBuilder_.AddXYC(num6, _gridArea.top, _colour);
					primitiveBuilder_.AddXYC(num6, _gridArea.bottom, _colour);
					num5 += 2;
					// Each vertex pair is one line, so a flush always happens at a whole line.
					if (num5 > 10000)
					{
						primitiveBuilder_.End();
						primitiveBuilder_.Reset().SetTexture1((TextureRef)null).SetTexture2((TextureRef)null);
						num5 = 0;
					}
					num6 += _spacingV;
				}
			}
			if (_drawH)
			{
				float num7 = ((_gridArea.y < num2) ? (num2 - (num2 - _gridArea.y) % _spacingH) : _gridArea.y);
				if (num7 < num2)
				{
					num7 += _spacingH;
				}
				while (num7 <= num4)
				{
					primitiveBuilder_.AddXYC(_gridArea.left, num7, _colour);
					primitiveBuilder_.AddXYC(_gridArea.right, num7, _colour);
					num5 += 2;
					if (num5 > 10000)
					{
						primitiveBuilder_.End();
						primitiveBuilder_.Reset().SetTexture1((TextureRef)null).SetTexture2((TextureRef)null);
						num5 = 0;
					}
					num7 += _spacingH;
				}
			}
			if (num5 != 0)
			{
				primitiveBuilder_.End();
			}
		}
	}

	public static void DrawPolyLineTextured(IList<Vector2> _points, float _thickness, Colour _colour, rect _textureRegion, TextureRef _texture, PrimitiveBuilder<VertexFormatXYCUV> _builder = null, int _step = 1)
	{
		// With fewer than two points there is no segment to draw.
		if (_points.Count < 2)
		{
			return;
		}
		float num = _thickness * 0.5f;
		PrimitiveBuilder<VertexFormatXYCUV> primitiveBuilder_ = _builder ?? new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, (uint)(_points.Count * 3 + 3), "DrawPolyLine");
		primitiveBuilder_.SetTexture1(_texture);
		float num2 = (float)_textureRegion.x / (float)_texture.width;
		float num3 = (float)_textureRegion.y / (float)_texture.height;
		float num4 = (float)(_textureRegion.x + _textureRegion.w) / (float)_texture.width;
		float num5 = (float)(_textureRegion.y + _textureRegion.h) / (float)_texture.height;
		// Each segment is its own quad, and joints are not mitred. A _step above 1 skips segments,
		// but always uses point i and point i + 1.
		for (int i = 0; i < _points.Count - 1; i += _step)
		{
			Vector2 vector_ = _points[i];
			Vector2 vector_2 = _points[i + 1];
			// Duplicate points make a zero-length direction here, so the quad's corners are taken
			// from whatever normalising it returns.
			Vector2 vector_3 = (vector_2 - vector_).Normalized();
			Vector2 perpendicularLeft = vector_3.PerpendicularLeft;
			Vector2 vector_4 = vector_ + perpendicularLeft * num;
			Vector2 vector_5 = vector_ - perpendicularLeft * num;
			Vector2 vector_6 = vector_2 + perpendicularLeft * num;
			Vector2 vector_7 = vector_2 - perpendicularLeft * num;
			primitiveBuilder_.AddXYCUV(vector_4.X, vector_4.Y, _colour, num2, num3);
			primitiveBuilder_.AddXYCUV(vector_6.X, vector_6.Y, _colour, num4, num3);
			primitiveBuilder_.AddXYCUV(vector_7.X, vector_7.Y, _colour, num4, num5);
			primitiveBuilder_.AddXYCUV(vector_7.X, vector_7.Y, _colour, num4, num5);
			primitiveBuilder_.AddXYCUV(vector_5.X, vector_5.Y, _colour, num2, num5);
			primitiveBuilder_.AddXYCUV(vector_4.X, vector_4.Y, _colour, num2, num3);
		}
		if (_builder == null)
		{
			primitiveBuilder_.End(_close: true);
		}
	}

	public static void DrawBezierCurve(Vector2 _startPos, Vector2 _endPos, float _alpha, float _thickness, int _segments, bool _vertical, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		PrimitiveBuilder<VertexFormatXYC> primitiveBuilder_ = _builder ?? new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, (uint)(_segments * 9 + 3), "DrawBezierCurve");
		// Math.Max keeps the step finite when _segments is 0.
		float num = 1f / (float)Math.Max(1, _segments);
		float num2 = _thickness * 0.5f;
		Vector2 vector_2;
		Vector2 vector_3;
		Vector2 vector_;
		Vector2 vector_4;
		Vector2 vector_5;
		Vector2 vector_6;
		Vector2 vector_7;
		Vector2 vector_8;
		// The control points sit at the midpoint of the main axis. This gives an S-shaped link
		// that leaves and enters level with that axis.
		if (_vertical)
		{
			float num3 = (_endPos.Y + _startPos.Y) * 0.5f;
			vector_7 = new Vector2(_startPos.X, num3);
			vector_8 = new Vector2(_endPos.X, num3);
			// These are the start and end edge points, offset by half the thickness across the
			// curve.
			vector_2 = new Vector2(_startPos.X + num2, _startPos.Y);
			vector_3 = _startPos;
			vector_ = new Vector2(_startPos.X - num2, _startPos.Y);
			vector_4 = new Vector2(_endPos.X + num2, _endPos.Y);
			vector_5 = _endPos;
			vector_6 = new Vector2(_endPos.X - num2, _endPos.Y);
		}
		else
		{
			float num4 = (_endPos.X + _startPos.X) * 0.5f;
			vector_7 = new Vector2(num4, _startPos.Y);
			vector_8 = new Vector2(num4, _endPos.Y);
			vector_2 = new Vector2(_startPos.X, _startPos.Y - num2);
			vector_3 = _startPos;
			vector_ = new Vector2(_startPos.X, _startPos.Y + num2);
			vector_4 = new Vector2(_endPos.X, _endPos.Y - num2);
			vector_5 = _endPos;
			vector_6 = new Vector2(_endPos.X, _endPos.Y + num2);
		}
		BezierCurveCubic bezierCurveCubic_ = new BezierCurveCubic(_startPos, _endPos, vector_7, vector_8);
		Colour colour_ = new Colour(_colour);
		// _alpha can only lower the colour's own alpha. The edge colour is the same colour made
		// fully transparent, so the strip fades out toward its sides.
		colour_.alphaf = Math.Min(colour_.alphaf, _alpha);
		Colour colour_2 = new Colour(colour_);
		colour_2.alpha = 0;
		float num5 = 0f;
		for (int i = 0; i < _segments - 1; i++)
		{
			num5 += num;
			Vector2 vector_9 = bezierCurveCubic_.CalculatePoint(Math.Min(1f, num5));
			Vector2 vector_10 = bezierCurveCubic_.CalculatePoint(Math.Min(1f, num5 + num));
			// The perpendiculars of the incoming and outgoing segments are averaged. This lets
			// adjacent strips share edge vertices at the joints.
			Vector2 vector_11 = (vector_9 - vector_3).PerpendicularLeft;
			// Two coinciding curve points give a zero length here, which makes this scale
			// infinite.
			vector_11 = Vector2.Multiply(vector_11, num2 / vector_11.Length);
			Vector2 vector_12 = (vector_10 - vector_9).PerpendicularLeft;
			vector_12 = Vector2.Multiply(vector_12, num2 / vector_12.Length);
			Vector2 vector_13 = (vector_9 - vector_11 + (vector_9 - vector_12)) * 0.5f;
			Vector2 vector_14 = (vector_9 + vector_11 + (vector_9 + vector_12)) * 0.5f;
			// Each segment adds four triangles: two toward the first side and two toward the
			// other. The solid colour runs along the centre line.
			DrawTri(primitiveBuilder_, vector_3, vector_2, vector_13, colour_, colour_2, colour_2);
			DrawTri(primitiveBuilder_, vector_13, vector_9, vector_3, colour_2, colour_, colour_);
			DrawTri(primitiveBuilder_, vector_3, vector_9, vector_, colour_, colour_, colour_2);
			DrawTri(primitiveBuilder_, vector_9, vector_14, vector_, colour_, colour_2, colour_2);
			vector_2 = vector_13;
			vector_3 = vector_9;
			vector_ = vector_14;
		}
		// The last segment joins to the exact end edge points, so the curve ends level whatever
		// the step count.
		DrawTri(primitiveBuilder_, vector_3, vector_2, vector_4, colour_, colour_2, colour_2);
		DrawTri(primitiveBuilder_, vector_4, vector_5, vector_3, colour_2, colour_, colour_);
		DrawTri(primitiveBuilder_, vector_3, vector_5, vector_, colour_, colour_, colour_2);
		DrawTri(primitiveBuilder_, vector_5, vector_6, vector_, colour_, colour_2, colour_2);
		if (_builder == null)
		{
			primitiveBuilder_.End(_close: true);
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static void DrawTri(PrimitiveBuilder<VertexFormatXYC> _builder, Vector2 _A, Vector2 _B, Vector2 _C, Colour _colourA, Colour _colourB, Colour _colourC)
	{
		_builder.AddXYC(_A.X, _A.Y, _colourA);
		_builder.AddXYC(_B.X, _B.Y, _colourB);
		_builder.AddXYC(_C.X, _C.Y, _colourC);
	}
}
