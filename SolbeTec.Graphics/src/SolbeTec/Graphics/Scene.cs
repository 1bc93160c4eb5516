/*
 * Holds the global 2D rendering state and the immediate-mode drawing helpers built on it. A matrix
 * stack supplies the world matrix, which SetMatrix combines with the other stored matrices into
 * the transform a shader receives. A stack of integer clip rects drives the renderer scissor, and
 * a render-target stack snapshots both stacks so drawing can go into a texture and later be
 * restored. The draw methods append triangles or lines to a PrimitiveBuilder and end it only when
 * they created it themselves. Initialise must run first because it creates the stacks, and a clip
 * rect must be set before anything peeks the clip stack.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics;

public static class Scene
{
	/// <summary>
	/// The values are distinct bits, so they can be combined; the enum is only forwarded here, to
	/// CachedTextureManager through DrawImageFromFile.
	/// </summary>
	[Flags]
	public enum eImageStretchAndAlignment
	{
		Stretch = 1,
		CentrePreservingAspect = 2
	}

	internal static bool MatrixDirty;

	/// <summary>
	/// Default depth range for Ortho; PushRenderTargetRegion passes its own range of 0 to 4
	/// instead.
	/// </summary>
	public const float DefaultNearPlane = 1f;

	public const float DefaultFarPlane = 32000f;

	/// <summary>
	/// Holds world transforms; after every push or pop its top is written into the world slot of
	/// CurrentMatrix.
	/// </summary>
	private static MatrixStack ms_MatrixStack;

	/// <summary>
	/// Five matrix slots indexed by eMatrix. Slots 3 and 4 are derived: SetMatrix recomputes slot 3
	/// from slots 2 and 0, then slot 4 from slot 3 and slot 1, and slot 4 is what
	/// SetTransformMatrixOnShader uploads.
	/// </summary>
	private static Matrix4[] CurrentMatrix;

	/// <summary>
	/// Screen-space clip rects whose top is the active scissor. Entries added by PushClipRect are
	/// clamped inside the entry below them, and PopClipRect never removes the bottom one.
	/// </summary>
	private static Stack<irect> ms_ClipRects;

	/// <summary>
	/// Set while drawing into a pushed render target; SetCurrentClip then checks rects for
	/// inversion instead of against the desktop size.
	/// </summary>
	public static bool RenderTargetActive { get; private set; } = false;

	/// <summary>
	/// Cache for CalculateRelativeView, valid only while ms_refreshCurrentRelativeView is false.
	/// </summary>
	private static rect ms_currentRelativeView = new rect();

	/// <summary>
	/// Set by every matrix push or pop and by every scissor update, because the relative view
	/// depends on both.
	/// </summary>
	private static bool ms_refreshCurrentRelativeView = true;

	public static int StackDepth => ms_MatrixStack.Count;

	/// <summary>
	/// Reads the top clip rect, so it throws InvalidOperationException while the clip stack is
	/// empty.
	/// </summary>
	public static irect CurrentView => ms_ClipRects.Peek().Clone();

	/// <summary>
	/// One snapshot per PushRenderTargetRegion, holding the stacks and the target that were active
	/// before that push.
	/// </summary>
	private static Stack<FrameBufferState> ms_RenderTargetStack = null;

	/// <summary>
	/// The target currently bound; null while drawing to the window.
	/// </summary>
	private static TextureRef m_CurrentRenderTarget = null;

	/// <summary>
	/// Vertex capacity of m_GridBuilder; DrawGrid ends a batch once its running count passes this
	/// value.
	/// </summary>
	private const int MAX_GRID_VERTS = 10000;

	/// <summary>
	/// Created on the first DrawGrid call, reused by later calls and freed by Destroy.
	/// </summary>
	private static PrimitiveBuilder<VertexFormatXYC> m_GridBuilder = null;

	/// <summary>
	/// Width, height and texture of each pushed render target. They are pushed in
	/// PushRenderTargetRegion and popped in PopRenderTarget, so their tops describe the innermost
	/// target.
	/// </summary>
	public static Stack<int> ScreenWidth = new Stack<int>();

	public static Stack<int> ScreenHeight = new Stack<int>();

	public static Stack<TextureRef> RenderTargets = new Stack<TextureRef>();

	/// <summary>
	/// Incremented on every PopRenderTarget and never reset in this class.
	/// </summary>
	public static int Targetnumber = 0;

	/// <summary>
	/// Creates the managers, makes graphics context 0 current, builds the three standard 2D vertex
	/// formats and sets up empty stacks. Until it runs, every stack field is null and the matrix,
	/// clip and target methods throw. The clip stack starts empty, so SetClipRect has to be called
	/// before PushClipRect, CurrentView or CalculateRelativeView.
	/// </summary>
	public static void Initialise()
	{
		DesktopManager.Initialise();
		VertexManager.Initialise();
		ImageManager.Initialise();
		TextureManager.Initialise();
		FontManager.Initialise();
		States.Initialise();
		// The context must be created before it can be made current.
		States.NewContext(0);
		States.SetContext(0);
		// Each format's fields follow the vertex struct named in End: position and colour, plus
		// one or two texture coordinates, matching the XYCUV, XYC and XYCUVUV builders used below.
		VertexFormat.Standard2D = new VertexFormat().Add_Position().Add_Colour().Add_Texture_Coordinate()
			.End<VertexFormatXYCUV>();
		VertexFormat.Standard2D_NoTexture = new VertexFormat().Add_Position().Add_Colour().End<VertexFormatXYC>();
		VertexFormat.Standard2D_2Texture = new VertexFormat().Add_Position().Add_Colour().Add_Texture_Coordinate().Add_Texture_Coordinate()
			.End<VertexFormatXYCUVUV>();
		MatrixDirty = true;
		CurrentMatrix = new Matrix4[5];
		for (int i = 0; i < CurrentMatrix.Length; i++)
		{
			// Each slot holds default(Matrix4) until SetMatrix writes it.
			CurrentMatrix[i] = default(Matrix4);
		}
		ms_ClipRects = new Stack<irect>();
		RenderTargetActive = false;
		ms_RenderTargetStack = new Stack<FrameBufferState>();
		ms_MatrixStack = new MatrixStack();
	}

	/// <summary>
	/// Frees the shared grid builder only if DrawGrid created it, then shuts down shaders and
	/// releases textures; the stacks and matrices are left unchanged.
	/// </summary>
	public static void Destroy()
	{
		if (m_GridBuilder != null)
		{
			m_GridBuilder.Free();
		}
		ShaderManager.Quit();
		TextureManager.ReleaseAll();
	}

	/// <summary>
	/// Indexes CurrentMatrix by the enum's integer value and returns that slot's Clone().
	/// </summary>
	public static Matrix4 GetMatrix(eMatrix _type)
	{
		return CurrentMatrix[(int)_type].Clone();
	}

	/// <summary>
	/// Floors x and y, but not z, so 2D content lands on whole pixels: (10.7, -3.2) becomes (10,
	/// -4). The stack top then becomes the world matrix, and the cached relative view is marked
	/// stale.
	/// </summary>
	public static void PushTranslationF(float _x, float _y, float _z = 0f)
	{
		_x = (float)Math.Floor(_x);
		_y = (float)Math.Floor(_y);
		Matrix4 translation = Matrix4.CreateTranslation(_x, _y, _z);
		ms_MatrixStack.Push(translation);
		SetMatrix(eMatrix.world, ms_MatrixStack.GetTop());
		ms_refreshCurrentRelativeView = true;
	}

	/// <summary>
	/// Only empties the stack; the world matrix in CurrentMatrix and the relative-view cache are
	/// not updated here.
	/// </summary>
	public static void ClearMatrixStack()
	{
		ms_MatrixStack.Clear();
	}

	/// <summary>
	/// Works like PushTranslationF but takes any matrix and does no rounding.
	/// </summary>
	public static void PushMatrix(Matrix4 _matrix)
	{
		ms_MatrixStack.Push(_matrix);
		SetMatrix(eMatrix.world, ms_MatrixStack.GetTop());
		ms_refreshCurrentRelativeView = true;
	}

	/// <summary>
	/// Pops the stack and applies the new top as the world matrix, so each call must balance an
	/// earlier push.
	/// </summary>
	public static void PopMatrix()
	{
		ms_MatrixStack.Pop();
		SetMatrix(eMatrix.world, ms_MatrixStack.GetTop());
		ms_refreshCurrentRelativeView = true;
	}

	/// <summary>
	/// Flushes first so that vertices already batched are drawn with the old matrices. Every call
	/// recomputes both derived slots, whichever slot changed, so a view change followed by a
	/// projection change recombines twice.
	/// </summary>
	public static void SetMatrix(eMatrix _type, Matrix4 _Matrix)
	{
		VertexManager.Flush();
		CurrentMatrix[(int)_type] = _Matrix.Clone();
		if (_type == eMatrix.view || _type == eMatrix.world)
		{
			_type = eMatrix.worldView;
		}
		// Slot 3 combines slots 2 and 0, and slot 4 combines slot 3 with slot 1; the operand order
		// passed to Mult decides the order in which the transforms apply.
		Matrix4.Mult(ref CurrentMatrix[2], ref CurrentMatrix[0], out CurrentMatrix[3]);
		Matrix4.Mult(ref CurrentMatrix[3], ref CurrentMatrix[1], out CurrentMatrix[4]);
	}

	/// <summary>
	/// The ?. operator skips a null shader; otherwise the fully combined slot 4 is uploaded under
	/// the name MVPTransform.
	/// </summary>
	public static void SetTransformMatrixOnShader(Shader shader)
	{
		shader?.SetTransform("MVPTransform", CurrentMatrix[4]);
	}

	/// <summary>
	/// Starts from identity, then scales x by 2/w and y by 2/h so that a w-by-h area spans two clip
	/// units. Depth is scaled by 1/(zf-zn) and offset by zn/(zn-zf). For w = 800, h = 600, zn = 1
	/// and zf = 32000 this gives M11 = 0.0025, M22 ≈ 0.00333, M33 = 1/31999 and M43 = -1/31999. A
	/// zero width, height or depth range divides by zero.
	/// </summary>
	public static Matrix4 OrthoLH(float _w, float _h, float _zn, float _zf)
	{
		Matrix4 result = Matrix4.Identity.Clone();
		result.M11 = 2f / _w;
		result.M22 = 2f / _h;
		result.M33 = 1f / (_zf - _zn);
		result.M43 = _zn / (_zn - _zf);
		return result;
	}

	/// <summary>
	/// Places a look-at camera over the rect's centre at mid-depth, looking towards z = 0, with the
	/// up vector turned by -_angle degrees: 0 gives (0, 1, 0) and 90 gives (-1, 0, 0). For (0, 0,
	/// 800, 600) with the default planes the eye is at (400, 300, 16000.5).
	/// </summary>
	public static void Ortho(float _x, float _y, float w, float h, float _angle, float _near = DefaultNearPlane, float _far = DefaultFarPlane)
	{
		Vector3 eye = new Vector3(_x + w / 2f, _y + h / 2f, _near + (_far - _near) / 2f);
		Vector3 target = new Vector3(_x + w / 2f, _y + h / 2f, 0f);
		Vector3 up = new Vector3((float)Math.Sin((0f - _angle) * Math.PI / 180.0), (float)Math.Cos((0f - _angle) * Math.PI / 180.0), 0f);
		Matrix4 matrix = Matrix4.LookAt(eye, target, up);
		SetMatrix(eMatrix.view, matrix);
		// The height and far plane are negated here, so M22 becomes negative; with the default
		// planes M33 = -1/32001 and M43 = 1/32001.
		matrix = OrthoLH(w, 0f - h, _near, 0f - _far);
		SetMatrix(eMatrix.projection, matrix);
	}

	/// <summary>
	/// Maps the top clip rect back through the inverse of the matrix stack top, giving the visible
	/// area in current local coordinates; DrawGrid uses this to skip hidden lines. The result is
	/// cached until a matrix change or scissor update sets the flag. Only two corners are
	/// transformed, so the result is exact for translation and scale but not under rotation.
	/// Example: a clip of (0, 0)-(800, 600) with a translation of (100, 50) gives (-100, -50)-(700,
	/// 550).
	/// </summary>
	public static rect CalculateRelativeView()
	{
		if (ms_refreshCurrentRelativeView)
		{
			irect clip = ms_ClipRects.Peek();
			Matrix4 inverseWorld = ms_MatrixStack.Peek().Inverted();
			Vector3 topLeft = new Vector3(clip.left, clip.top, 0f);
			Vector3 bottomRight = new Vector3(clip.right, clip.bottom, 0f);
			topLeft = Vector3.Transform(topLeft, inverseWorld);
			bottomRight = Vector3.Transform(bottomRight, inverseWorld);
			ms_currentRelativeView.left = topLeft.X;
			ms_currentRelativeView.top = topLeft.Y;
			ms_currentRelativeView.right = bottomRight.X;
			ms_currentRelativeView.bottom = bottomRight.Y;
			ms_refreshCurrentRelativeView = false;
		}
		return ms_currentRelativeView;
	}

	/// <summary>
	/// Sends the top clip rect to the renderer as x, y, width and height. On the window, a rect
	/// lying wholly outside the desktop becomes a zero-size scissor, so nothing draws; with an
	/// 800-wide desktop, left = 900 is rejected. Rects that only partly overlap the desktop are
	/// passed through unclamped.
	/// </summary>
	private static void SetCurrentClip()
	{
		irect clip = ms_ClipRects.Peek();
		int left = clip.left;
		int top = clip.top;
		int right = clip.right;
		int bottom = clip.bottom;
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
			// Inside a render target the rect is not compared with the target size. Only an
			// inverted rect, or one lying wholly left of or above the origin, becomes a zero-size
			// scissor.
			Renderer.SetScissor(DesktopManager.Current.WindowDetails.Renderer, 0, 0, 0, 0);
		}
		else
		{
			Renderer.SetScissor(DesktopManager.Current.WindowDetails.Renderer, left, top, right - left, bottom - top);
		}
		// The relative view depends on the clip, so it is marked stale here for every caller.
		ms_refreshCurrentRelativeView = true;
	}

	/// <summary>
	/// Replaces the top entry, or pushes the first one when the stack is empty, with an absolute
	/// rect that is neither transformed nor clamped. (10, 20, 100, 50) becomes left 10, right 110,
	/// top 20 and bottom 70. The flush comes first so that pending vertices keep the old scissor.
	/// </summary>
	public static void SetClipRect(int _x, int _y, int _w, int _h)
	{
		VertexManager.Flush();
		if (ms_ClipRects.Count > 0)
		{
			ms_ClipRects.Pop();
		}
		irect clip = new irect();
		clip.left = _x;
		clip.right = _x + _w;
		clip.top = _y;
		clip.bottom = _y + _h;
		ms_ClipRects.Push(clip);
		SetCurrentClip();
	}

	/// <summary>
	/// Transforms the rect's corners through the matrix stack top into screen space, floors them
	/// and clamps each edge into the parent, so a child never reaches past its parent. With parent
	/// (0, 0)-(800, 600), a translation of (100, 50) and a clip of (-200, 0)-(50, 40), the corners
	/// become (-100, 50)-(150, 90) and clamp to left 0, top 50, right 150 and bottom 90. A rect
	/// wholly outside the parent collapses to zero size at the parent's edge.
	/// </summary>
	public static void PushClipRect(rect _clip)
	{
		VertexManager.Flush();
		Matrix4 world = ms_MatrixStack.Peek();
		Vector3 topLeft = new Vector3(_clip.left, _clip.top, 0f);
		Vector3 bottomRight = new Vector3(_clip.right, _clip.bottom, 0f);
		topLeft = Vector3.Transform(topLeft, world);
		bottomRight = Vector3.Transform(bottomRight, world);
		int clipLeft = (int)Math.Floor(topLeft.X);
		int clipTop = (int)Math.Floor(topLeft.Y);
		int clipRight = (int)Math.Floor(bottomRight.X);
		int clipBottom = (int)Math.Floor(bottomRight.Y);
		irect parent = ms_ClipRects.Peek();
		int left = MathHelper.Clamp(clipLeft, parent.left, parent.right);
		int right = MathHelper.Clamp(clipRight, parent.left, parent.right);
		int top = MathHelper.Clamp(clipTop, parent.top, parent.bottom);
		int bottom = MathHelper.Clamp(clipBottom, parent.top, parent.bottom);
		irect clip = new irect();
		clip.left = left;
		clip.right = right;
		clip.top = top;
		clip.bottom = bottom;
		ms_ClipRects.Push(clip);
		SetCurrentClip();
	}

	/// <summary>
	/// Clamps the count to Count - 1 so the base rect always stays: with three entries, a request
	/// for five pops two. A count of zero or less pops nothing but still re-applies the scissor.
	/// The stack must not be empty, because SetCurrentClip peeks it.
	/// </summary>
	public static void PopClipRect(int _count = 1)
	{
		VertexManager.Flush();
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

	/// <summary>
	/// Must run before PushRenderTargetRegion clears the stacks, because this snapshot is what
	/// RestoreFrameBufferState puts back. The stored target is the one active before the push, or
	/// null for the window.
	/// </summary>
	internal static void StoreFrameBufferState()
	{
		FrameBufferState frameBufferState = new FrameBufferState();
		frameBufferState.StoreCurrentState(ms_MatrixStack, ms_ClipRects);
		frameBufferState.RenderTarget = m_CurrentRenderTarget;
		ms_RenderTargetStack.Push(frameBufferState);
	}

	/// <summary>
	/// Undoes the matching StoreFrameBufferState. A snapshot holding a target means an outer render
	/// target, which is bound again. A null target means the window; in that case the snapshot
	/// stack is expected to be empty and RenderTargetActive is cleared.
	/// </summary>
	internal static void RestoreFrameBufferState()
	{
		FrameBufferState frameBufferState = ms_RenderTargetStack.Pop();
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
		// m_CurrentRenderTarget still names the target being left, so it is resolved here; the
		// assignment below must stay after this line.
		m_CurrentRenderTarget.ActualTexture.ResolveRenderTarget();
		// The stacks are passed by ref so the fields receive whatever RestoreState hands back; the
		// scissor is then re-applied from the restored top.
		frameBufferState.RestoreState(ref ms_MatrixStack, ref ms_ClipRects);
		m_CurrentRenderTarget = frameBufferState.RenderTarget;
		SetCurrentClip();
	}

	/// <summary>
	/// Uses the whole texture as the region; _widthHeight: true makes the last two irect arguments
	/// a width and a height.
	/// </summary>
	public static void PushRenderTarget(TextureRef _texture, bool _clear = true)
	{
		PushRenderTargetRegion(_texture, new irect(0, 0, _texture.width, _texture.height, _widthHeight: true), _clear);
	}

	/// <summary>
	/// Throws ArgumentException, before any state changes, if the reference has no underlying
	/// texture or the texture is not a render target. After the call, drawing goes into the region
	/// in texture pixel coordinates. The clip stack holds only the region, the matrix stack is
	/// reset to identity, and the projection covers the whole texture with a depth range of 0 to 4.
	/// Each call must be paired with PopRenderTarget.
	/// </summary>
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
		// Flushes before the snapshot and bind, so vertices queued so far go to the previous
		// target.
		VertexManager.Flush();
		StoreFrameBufferState();
		RenderTargetActive = true;
		m_CurrentRenderTarget = _texture;
		// After this Clear, SetClipRect below finds an empty stack and pushes the region as the
		// only entry.
		ms_ClipRects.Clear();
		ms_MatrixStack.LoadIdentity();
		actualTexture.BindRenderTarget();
		Renderer.SetViewport(DesktopManager.Current.WindowDetails.Renderer, _region.x, _region.y, _region.w, _region.h);
		SetClipRect(_region.x, _region.y, _region.w, _region.h);
		SetMatrix(eMatrix.world, Matrix4.Identity);
		Ortho(0f, 0f, _texture.width, _texture.height, 0f, 0f, 4f);
		ScreenWidth.Push(_texture.width);
		ScreenHeight.Push(_texture.height);
		RenderTargets.Push(_texture);
		// Clears colour, depth and stencil together; passing false draws over the texture's
		// existing contents.
		if (_clear)
		{
			Renderer.Clear(DesktopManager.Current.WindowDetails.Renderer, RendererClearFlags.RendererClearColour | RendererClearFlags.RendererClearDepth | RendererClearFlags.RendererClearStencil);
		}
	}

	/// <summary>
	/// Flushes so that vertices queued for this target reach it before it is unbound.
	/// RenderTargets.Pop throws InvalidOperationException when nothing was pushed, before the
	/// frame-buffer state is touched.
	/// </summary>
	public static void PopRenderTarget()
	{
		VertexManager.Flush();
		RenderTargets.Pop();
		RestoreFrameBufferState();
		ScreenWidth.Pop();
		ScreenHeight.Pop();
		Targetnumber++;
	}

	/// <summary>
	/// Stretches the whole texture over width by height pixels at _location; a null reference
	/// throws ArgumentException.
	/// </summary>
	public static void DrawTexturedQuad(TextureRef _texture, point _location, int width, int height, Colour _col = null, bool _dpi_scale = false)
	{
		if (_texture == null)
		{
			throw new ArgumentException("Texture reference must not be null, for w/h");
		}
		DrawTexturedQuad(TexturedPrimitiveParameters.Texture1From(_texture), _location, width, height, _col, _dpi_scale);
	}

	/// <summary>
	/// Builds two triangles, top-left, top-right, bottom-right and then bottom-right, bottom-left,
	/// top-left, with UVs from 0 to 1; a null colour is drawn as white. With _dpi_scale,
	/// DesktopManager.Current.DpiXFactor multiplies the size on both axes but not the position: 100
	/// by 40 at a factor of 1.5 gives 150 by 60.
	/// </summary>
	public static void DrawTexturedQuad(TexturedPrimitiveParameters _textureParams, point _location, int width, int height, Colour _col = null, bool _dpi_scale = false)
	{
		if (_col == null)
		{
			_col = Colour.White;
		}
		PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6u, "Scene::TexturedQuad");
		builder.SetTexture1(_textureParams);
		float scale = 1f;
		if (_dpi_scale)
		{
			scale = DesktopManager.Current.DpiXFactor;
		}
		float x = _location.x;
		float y = _location.y;
		float scaledWidth = width * scale;
		float scaledHeight = height * scale;
		builder.AddXYCUV(x, y, _col, 0f, 0f);
		builder.AddXYCUV(x + scaledWidth, y, _col, 1f, 0f);
		builder.AddXYCUV(x + scaledWidth, y + scaledHeight, _col, 1f, 1f);
		builder.AddXYCUV(x + scaledWidth, y + scaledHeight, _col, 1f, 1f);
		builder.AddXYCUV(x, y + scaledHeight, _col, 0f, 1f);
		builder.AddXYCUV(x, y, _col, 0f, 0f);
		builder.End(_close: true);
	}

	/// <summary>
	/// Draws at the size of the underlying GPU texture; a null reference throws ArgumentException.
	/// </summary>
	public static void DrawTexturedQuad(TextureRef _texture, point _location, Colour _col = null, bool _dpi_scale = false, bool _useBlendMatrix = true)
	{
		if (_texture == null)
		{
			throw new ArgumentException("Texture reference must not be null, for w/h");
		}
		DrawTexturedQuad(TexturedPrimitiveParameters.Texture1From(_texture), _location, _col, _dpi_scale);
	}

	/// <summary>
	/// Emits the same two triangles as the sized overload, with the size taken from
	/// _textureParams.GPUTexture and optionally DPI-scaled.
	/// </summary>
	public static void DrawTexturedQuad(TexturedPrimitiveParameters _textureParams, point _location, Colour _col = null, bool _dpi_scale = false)
	{
		if (_col == null)
		{
			_col = Colour.White;
		}
		PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6u, "Scene::TexturedQuad");
		builder.SetTexture1(_textureParams);
		float scale = 1f;
		if (_dpi_scale)
		{
			scale = DesktopManager.Current.DpiXFactor;
		}
		float x = _location.x;
		float y = _location.y;
		float scaledWidth = _textureParams.GPUTexture.Width * scale;
		float scaledHeight = _textureParams.GPUTexture.Height * scale;
		builder.AddXYCUV(x, y, _col, 0f, 0f);
		builder.AddXYCUV(x + scaledWidth, y, _col, 1f, 0f);
		builder.AddXYCUV(x + scaledWidth, y + scaledHeight, _col, 1f, 1f);
		builder.AddXYCUV(x + scaledWidth, y + scaledHeight, _col, 1f, 1f);
		builder.AddXYCUV(x, y + scaledHeight, _col, 0f, 1f);
		builder.AddXYCUV(x, y, _col, 0f, 0f);
		builder.End(_close: true);
	}

	/// <summary>
	/// Draws at the texture's size with optional flipping and no DPI scaling; a null reference
	/// throws ArgumentException.
	/// </summary>
	public static void DrawTexturedQuad(TextureRef _texture, point _location, eTextureRenderFlags _renderFlags, Colour _col = null)
	{
		if (_texture == null)
		{
			throw new ArgumentException("Texture reference must not be null, for w/h");
		}
		DrawTexturedQuad(TexturedPrimitiveParameters.Texture1From(_texture), _location, _renderFlags, _col);
	}

	/// <summary>
	/// FlipHorizontal swaps the u ends and FlipVertical swaps the v ends, so with both set the
	/// top-left vertex samples (1, 1). Vertex positions stay the same.
	/// </summary>
	public static void DrawTexturedQuad(TexturedPrimitiveParameters _textureParams, point _location, eTextureRenderFlags _renderFlags, Colour _col = null)
	{
		if (_col == null)
		{
			_col = Colour.White;
		}
		PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6u, "Scene::TexturedQuad");
		builder.SetTexture1(_textureParams);
		float x = _location.x;
		float y = _location.y;
		int width = _textureParams.GPUTexture.Width;
		int height = _textureParams.GPUTexture.Height;
		float u0 = 0f;
		float u1 = 1f;
		float v0 = 0f;
		float v1 = 1f;
		if (_renderFlags != 0)
		{
			if (_renderFlags.HasFlag(eTextureRenderFlags.FlipHorizontal))
			{
				u0 = 1f;
				u1 = 0f;
			}
			if (_renderFlags.HasFlag(eTextureRenderFlags.FlipVertical))
			{
				v0 = 1f;
				v1 = 0f;
			}
		}
		builder.AddXYCUV(x, y, _col, u0, v0);
		builder.AddXYCUV(x + width, y, _col, u1, v0);
		builder.AddXYCUV(x + width, y + height, _col, u1, v1);
		builder.AddXYCUV(x + width, y + height, _col, u1, v1);
		builder.AddXYCUV(x, y + height, _col, u0, v1);
		builder.AddXYCUV(x, y, _col, u0, v0);
		builder.End(_close: true);
	}

	/// <summary>
	/// Only forwards to CachedTextureManager and returns its result.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static CachedTextureManager.DrawImageFromFileResult DrawImageFromFile(string imageFilePath, rect _area, eImageStretchAndAlignment stretchMode, RendererTextureFlags filter, RendererTextureMode mode, Colour col = null)
	{
		return CachedTextureManager.DrawImageFromFile(imageFilePath, _area, stretchMode, filter, mode, col);
	}

	/// <summary>
	/// Draws the pixel region _textureRegion of the texture stretched over _area, in white, using
	/// its own builder.
	/// </summary>
	public static void DrawTexturedQuadRegion(TextureRef _texture, rect _area, rect _textureRegion)
	{
		if (_texture == null)
		{
			throw new ArgumentException("Texture reference must not be null, for w/h");
		}
		PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6u, "Scene::DrawTexturedQuadRegion");
		builder.SetTexture1(_texture);
		AddTexturedQuadRegionInternal(_texture.width, _texture.height, _area, _textureRegion, Colour.White, builder);
		builder.End(_close: true);
	}

	/// <summary>
	/// Works like the overload above but takes a colour, where null means white.
	/// </summary>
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
		PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6u, "Scene::DrawTexturedQuadRegion");
		builder.SetTexture1(_texture);
		AddTexturedQuadRegionInternal(_texture.width, _texture.height, _area, _textureRegion, _col, builder);
		builder.End(_close: true);
	}

	/// <summary>
	/// Extension method that appends the quad to a builder the caller owns and will end. It calls
	/// SetTexture1 on that builder every time. The texture is checked before the builder, and a
	/// null colour becomes white.
	/// </summary>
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
	/// Converts the pixel region into normalised UVs by dividing by the texture size: x 32 and w 64
	/// in a 256-wide texture give u0 = 0.125 and u1 = 0.375. Emits the same two-triangle order as
	/// DrawTexturedQuad, without starting or ending the builder.
	/// </summary>
	private static void AddTexturedQuadRegionInternal(int texw, int texh, rect _area, rect _textureRegion, Colour _col, PrimitiveBuilder<VertexFormatXYCUV> _builder)
	{
		float x = _area.x;
		float y = _area.y;
		float w = _area.w;
		float h = _area.h;
		float u0 = _textureRegion.x / texw;
		float v0 = _textureRegion.y / texh;
		float u1 = (_textureRegion.x + _textureRegion.w) / texw;
		float v1 = (_textureRegion.y + _textureRegion.h) / texh;
		_builder.AddXYCUV(x, y, _col, u0, v0);
		_builder.AddXYCUV(x + w, y, _col, u1, v0);
		_builder.AddXYCUV(x + w, y + h, _col, u1, v1);
		_builder.AddXYCUV(x + w, y + h, _col, u1, v1);
		_builder.AddXYCUV(x, y + h, _col, u0, v1);
		_builder.AddXYCUV(x, y, _col, u0, v0);
	}

	/// <summary>
	/// Null-checks both references, then wraps them as texture slots 1 and 2.
	/// </summary>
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

	/// <summary>
	/// Each region is normalised against its own GPU texture's size, so the two textures may differ
	/// in size. When a builder is passed in, the quad is appended and both texture slots are set on
	/// it, but End is left to the caller.
	/// </summary>
	public static void DrawTexturedQuadRegion2(TexturedPrimitiveParameters _textureParams, TexturedPrimitiveParameters _textureParams2, rect _textureRegion1, rect _textureRegion2, rect _area, Colour _col = null, PrimitiveBuilder<VertexFormatXYCUVUV> _builder = null)
	{
		if (_col == null)
		{
			_col = Colour.White;
		}
		bool ownsBuilder = _builder == null;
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
		float tex1U0 = _textureRegion1.x / width;
		float tex1V0 = _textureRegion1.y / height;
		float tex1U1 = (_textureRegion1.x + _textureRegion1.w) / width;
		float tex1V1 = (_textureRegion1.y + _textureRegion1.h) / height;
		float tex2U0 = _textureRegion2.x / width2;
		float tex2V0 = _textureRegion2.y / height2;
		float tex2U1 = (_textureRegion2.x + _textureRegion2.w) / width2;
		float tex2V1 = (_textureRegion2.y + _textureRegion2.h) / height2;
		_builder.AddXYCUVUV(x, y, _col, tex1U0, tex1V0, tex2U0, tex2V0);
		_builder.AddXYCUVUV(x + w, y, _col, tex1U1, tex1V0, tex2U1, tex2V0);
		_builder.AddXYCUVUV(x + w, y + h, _col, tex1U1, tex1V1, tex2U1, tex2V1);
		_builder.AddXYCUVUV(x + w, y + h, _col, tex1U1, tex1V1, tex2U1, tex2V1);
		_builder.AddXYCUVUV(x, y + h, _col, tex1U0, tex1V1, tex2U0, tex2V1);
		_builder.AddXYCUVUV(x, y, _col, tex1U0, tex1V0, tex2U0, tex2V0);
		if (ownsBuilder)
		{
			_builder.End(_close: true);
		}
	}

	/// <summary>
	/// p0 to p3 run around the quad's edge, and the triangles are p0, p1, p2 and p2, p3, p0. A
	/// colour with zero alpha returns at once and adds nothing, even to a caller's builder. Only a
	/// builder created here is ended.
	/// </summary>
	public static void DrawQuad(point p0, point p1, point p2, point p3, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		if (_colour.alpha == 0)
		{
			return;
		}
		bool callerOwnsBuilder = _builder != null;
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
		if (!callerOwnsBuilder)
		{
			_builder.End(_close: true);
		}
	}

	/// <summary>
	/// Axis-aligned form of the same quad; a colour with zero alpha again adds nothing.
	/// </summary>
	public static void DrawQuad(float _x, float _y, float _w, float _h, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		if (_colour.alpha == 0)
		{
			return;
		}
		bool callerOwnsBuilder = _builder != null;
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
		if (!callerOwnsBuilder)
		{
			_builder.End(_close: true);
		}
	}

	public static void DrawQuad(rect _r, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		DrawQuad(_r.x, _r.y, _r.w, _r.h, _colour, _builder);
	}

	/// <summary>
	/// _cornerColours needs at least four entries, applied in order to (x, y), (x + w, y), (x + w,
	/// y + h) and (x, y + h). This overload has no zero-alpha early exit.
	/// </summary>
	public static void DrawQuad(float _x, float _y, float _w, float _h, Colour[] _cornerColours, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		bool callerOwnsBuilder = _builder != null;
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
		if (!callerOwnsBuilder)
		{
			_builder.End(_close: true);
		}
	}

	/// <summary>
	/// Draws an outline as four bands inside the rect, top, right, bottom and left, each _thickness
	/// wide and made of two triangles, for 24 vertices in all. The corner squares are covered by
	/// two bands each, which shows when the colour is translucent.
	/// </summary>
	public static void DrawBox(float _x0, float _y0, float _w, float _h, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null, float _thickness = 1f)
	{
		bool callerOwnsBuilder = _builder != null;
		float right = _x0 + _w;
		float bottom = _y0 + _h;
		if (!callerOwnsBuilder)
		{
			_builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 8u, "Scene::DrawBox");
		}
		_builder.AddXYC(_x0, _y0, _colour);
		_builder.AddXYC(right, _y0, _colour);
		_builder.AddXYC(right, _y0 + _thickness, _colour);
		_builder.AddXYC(right, _y0 + _thickness, _colour);
		_builder.AddXYC(_x0, _y0 + _thickness, _colour);
		_builder.AddXYC(_x0, _y0, _colour);
		_builder.AddXYC(right, _y0, _colour);
		_builder.AddXYC(right, bottom, _colour);
		_builder.AddXYC(right - _thickness, bottom, _colour);
		_builder.AddXYC(right - _thickness, bottom, _colour);
		_builder.AddXYC(right - _thickness, _y0, _colour);
		_builder.AddXYC(right, _y0, _colour);
		_builder.AddXYC(right, bottom, _colour);
		_builder.AddXYC(_x0, bottom, _colour);
		_builder.AddXYC(_x0, bottom - _thickness, _colour);
		_builder.AddXYC(_x0, bottom - _thickness, _colour);
		_builder.AddXYC(right, bottom - _thickness, _colour);
		_builder.AddXYC(right, bottom, _colour);
		_builder.AddXYC(_x0, bottom, _colour);
		_builder.AddXYC(_x0, _y0, _colour);
		_builder.AddXYC(_x0 + _thickness, _y0, _colour);
		_builder.AddXYC(_x0 + _thickness, _y0, _colour);
		_builder.AddXYC(_x0 + _thickness, bottom, _colour);
		_builder.AddXYC(_x0, bottom, _colour);
		if (!callerOwnsBuilder)
		{
			_builder.End(_close: true);
		}
	}

	/// <summary>
	/// Draws an outer box at the full thickness and, over it, an inner box at half that thickness
	/// inset by a quarter, so the inner band sits in the middle of the outer one. With r = (0, 0,
	/// 100, 50) and thickness 4, the inner box is (1, 1, 98, 48) with 2-wide bands covering 1 to 3
	/// from each edge.
	/// </summary>
	public static void DrawFrameBox(rect r, float thickness, Colour boxColourOuter, Colour boxColourInner)
	{
		float innerThickness = thickness * 0.5f;
		float inset = innerThickness * 0.5f;
		DrawBox(r.x, r.y, r.w, r.h, boxColourOuter, null, thickness);
		DrawBox(r.x + inset, r.y + inset, r.w - innerThickness, r.h - innerThickness, boxColourInner, null, innerThickness);
	}

	/// <summary>
	/// Draws the line as an axis-aligned quad in a local space rotated by
	/// start.DirectionRadians(end) and moved to the start point. That space is pushed onto the
	/// matrix stack and popped afterwards, which flushes twice. The quad begins half a width before
	/// the start on both axes and is length + width long, so each end extends by half a width: (0,
	/// 0) to (10, 0) at width 2 covers x from -1 to 11 and y from -1 to 1.
	/// </summary>
	public static void DrawLine(float _x1, float _y1, float _x2, float _y2, float _width, Colour _colour)
	{
		point start = new point(_x1, _y1);
		point end = new point(_x2, _y2);
		Matrix4 transform = Matrix4.CreateRotationZ((float)start.DirectionRadians(end));
		Matrix4 translation = Matrix4.CreateTranslation(start.x, start.y, 0f);
		transform *= translation;
		PushMatrix(transform);
		double length = end.Distance(start);
		float offset = (0f - _width) / 2f;
		DrawQuad(offset, offset, (float)(length + _width), _width, _colour);
		PopMatrix();
	}

	/// <summary>
	/// _x and _y are the centre, and _width and _height are the radii. The rim is split into steps
	/// of 2π/_smoothness, with the first point repeated to close it, and each pair of rim points
	/// forms a triangle with the centre. Smoothness 8 gives 8 rim points plus the closing one, so 8
	/// triangles and 24 vertices.
	/// </summary>
	public static void DrawEllipse(float _x, float _y, float _width, float _height, float _smoothness, Colour _colour)
	{
		double angleStep = Math.PI * 2.0 / _smoothness;
		int pointCount = (int)Math.Ceiling(_smoothness) + 1;
		PrimitiveBuilder<VertexFormatXYC> builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, (uint)(pointCount * 3), "Scene:ColouredEllipse");
		List<point> rimPoints = new List<point>(pointCount);
		for (double angle = 0.0; angle < Math.PI * 2.0; angle += angleStep)
		{
			rimPoints.Add(new point(_x + _width * (float)Math.Cos(angle), _y + _height * (float)Math.Sin(angle)));
		}
		rimPoints.Add(new point(_x + _width * (float)Math.Cos(0.0), _y + _height * (float)Math.Sin(0.0)));
		for (int i = 1; i < rimPoints.Count; i++)
		{
			builder.AddXYC(_x, _y, _colour);
			builder.AddXYC(rimPoints[i - 1].x, rimPoints[i - 1].y, _colour);
			builder.AddXYC(rimPoints[i].x, rimPoints[i].y, _colour);
		}
		builder.End(_close: true);
	}

	public static void DrawDiamond(float _x, float _y, float _width, float _height, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		PrimitiveBuilder<VertexFormatXYC> builder = _builder ?? new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6u, "Scene:DrawDiamond");
		float centreX = _x + _width / 2f;
		float centreY = _y + _height / 2f;
		builder.AddXYC(_x, centreY, _colour);
		builder.AddXYC(centreX, _y, _colour);
		builder.AddXYC(_x + _width, centreY, _colour);
		builder.AddXYC(_x, centreY, _colour);
		builder.AddXYC(centreX, _y + _height, _colour);
		builder.AddXYC(_x + _width, centreY, _colour);
		if (_builder == null)
		{
			builder.End(_close: true);
		}
	}

	/// <summary>
	/// Draws lines only where the grid area overlaps the visible area from CalculateRelativeView,
	/// although each line spans the whole grid area. A spacing of zero or less turns that direction
	/// off. The shared builder is reset with no textures, and a batch is ended whenever its count
	/// passes MAX_GRID_VERTS.
	/// </summary>
	public static void DrawGrid(rect _gridArea, float _spacingV, float _spacingH, bool _drawV, bool _drawH, Colour _colour)
	{
		if (_drawV || _drawH)
		{
			rect view = CalculateRelativeView();
			_drawV = _drawV && _spacingV > 0f;
			_drawH = _drawH && _spacingH > 0f;
			if (m_GridBuilder == null)
			{
				m_GridBuilder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, MAX_GRID_VERTS, "Scene::DrawGrid");
			}
			PrimitiveBuilder<VertexFormatXYC> builder = m_GridBuilder;
			builder.Reset().SetTexture1((TextureRef)null).SetTexture2((TextureRef)null);
			float left = Math.Max(_gridArea.left, view.left);
			float top = Math.Max(_gridArea.top, view.top);
			float right = Math.Min(_gridArea.right, view.right);
			float bottom = Math.Min(_gridArea.bottom, view.bottom);
			int vertexCount = 0;
			if (_drawV)
			{
				// Starts at the first column at or after the visible left edge that stays aligned
				// to the grid origin. Grid x 0, spacing 16 and visible left 50 give 50 - 50 % 16 =
				// 48, which is below 50 and so moves on to 64.
				float lineX = ((_gridArea.x < left) ? (left - (left - _gridArea.x) % _spacingV) : _gridArea.x);
				if (lineX < left)
				{
					lineX += _spacingV;
				}
				while (lineX <= right)
				{
					builder.AddXYC(lineX, _gridArea.top, _colour);
					builder.AddXYC(lineX, _gridArea.bottom, _colour);
					vertexCount += 2;
					// End is called here without _close, and the builder stays in m_GridBuilder
					// for later calls.
					if (vertexCount > MAX_GRID_VERTS)
					{
						builder.End();
						builder.Reset().SetTexture1((TextureRef)null).SetTexture2((TextureRef)null);
						vertexCount = 0;
					}
					lineX += _spacingV;
				}
			}
			if (_drawH)
			{
				// Applies the same alignment to rows, using the visible top edge and _spacingH.
				float lineY = ((_gridArea.y < top) ? (top - (top - _gridArea.y) % _spacingH) : _gridArea.y);
				if (lineY < top)
				{
					lineY += _spacingH;
				}
				while (lineY <= bottom)
				{
					builder.AddXYC(_gridArea.left, lineY, _colour);
					builder.AddXYC(_gridArea.right, lineY, _colour);
					vertexCount += 2;
					if (vertexCount > MAX_GRID_VERTS)
					{
						builder.End();
						builder.Reset().SetTexture1((TextureRef)null).SetTexture2((TextureRef)null);
						vertexCount = 0;
					}
					lineY += _spacingH;
				}
			}
			// A batch ended inside a loop resets the count, so this only ends what is still
			// pending.
			if (vertexCount != 0)
			{
				builder.End();
			}
		}
	}

	/// <summary>
	/// Turns each segment into its own rectangle of the full thickness, with no joins, and
	/// stretches the whole texture region along every segment, with u along it and v across it.
	/// _step skips segments: a step of 2 draws 0-1, 2-3 and so on. Fewer than two points draws
	/// nothing, and only a builder created here is ended.
	/// </summary>
	public static void DrawPolyLineTextured(IList<Vector2> _points, float _thickness, Colour _colour, rect _textureRegion, TextureRef _texture, PrimitiveBuilder<VertexFormatXYCUV> _builder = null, int _step = 1)
	{
		if (_points.Count < 2)
		{
			return;
		}
		float halfThickness = _thickness * 0.5f;
		PrimitiveBuilder<VertexFormatXYCUV> builder = _builder ?? new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, (uint)(_points.Count * 3 + 3), "DrawPolyLine");
		builder.SetTexture1(_texture);
		float u0 = _textureRegion.x / _texture.width;
		float v0 = _textureRegion.y / _texture.height;
		float u1 = (_textureRegion.x + _textureRegion.w) / _texture.width;
		float v1 = (_textureRegion.y + _textureRegion.h) / _texture.height;
		for (int i = 0; i < _points.Count - 1; i += _step)
		{
			Vector2 start = _points[i];
			Vector2 end = _points[i + 1];
			Vector2 direction = (end - start).Normalized();
			Vector2 perpendicularLeft = direction.PerpendicularLeft;
			Vector2 startLeft = start + perpendicularLeft * halfThickness;
			Vector2 startRight = start - perpendicularLeft * halfThickness;
			Vector2 endLeft = end + perpendicularLeft * halfThickness;
			Vector2 endRight = end - perpendicularLeft * halfThickness;
			builder.AddXYCUV(startLeft.X, startLeft.Y, _colour, u0, v0);
			builder.AddXYCUV(endLeft.X, endLeft.Y, _colour, u1, v0);
			builder.AddXYCUV(endRight.X, endRight.Y, _colour, u1, v1);
			builder.AddXYCUV(endRight.X, endRight.Y, _colour, u1, v1);
			builder.AddXYCUV(startRight.X, startRight.Y, _colour, u0, v1);
			builder.AddXYCUV(startLeft.X, startLeft.Y, _colour, u0, v0);
		}
		if (_builder == null)
		{
			builder.End(_close: true);
		}
	}

	/// <summary>
	/// Draws a cubic Bezier whose control points sit halfway along the main axis, so the curve
	/// leaves and enters parallel to that axis. The ribbon's centre line has the solid colour, and
	/// both edges fade to alpha 0. _segments - 1 interior points are placed at t = step, 2·step and
	/// so on, and a last strip reaches the end: 4 segments give points at 0.25, 0.5 and 0.75, four
	/// strips of four triangles and 48 vertices. A count of 1 or less draws one straight strip.
	/// </summary>
	public static void DrawBezierCurve(Vector2 _startPos, Vector2 _endPos, float _alpha, float _thickness, int _segments, bool _vertical, Colour _colour, PrimitiveBuilder<VertexFormatXYC> _builder = null)
	{
		PrimitiveBuilder<VertexFormatXYC> builder = _builder ?? new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, (uint)(_segments * 9 + 3), "DrawBezierCurve");
		float step = 1f / Math.Max(1, _segments);
		float halfThickness = _thickness * 0.5f;
		Vector2 prevEdgeA;
		Vector2 prevCentre;
		Vector2 prevEdgeB;
		Vector2 endEdgeA;
		Vector2 endCentre;
		Vector2 endEdgeB;
		Vector2 control1;
		Vector2 control2;
		if (_vertical)
		{
			float midY = (_endPos.Y + _startPos.Y) * 0.5f;
			control1 = new Vector2(_startPos.X, midY);
			control2 = new Vector2(_endPos.X, midY);
			prevEdgeA = new Vector2(_startPos.X + halfThickness, _startPos.Y);
			prevCentre = _startPos;
			prevEdgeB = new Vector2(_startPos.X - halfThickness, _startPos.Y);
			endEdgeA = new Vector2(_endPos.X + halfThickness, _endPos.Y);
			endCentre = _endPos;
			endEdgeB = new Vector2(_endPos.X - halfThickness, _endPos.Y);
		}
		else
		{
			float midX = (_endPos.X + _startPos.X) * 0.5f;
			control1 = new Vector2(midX, _startPos.Y);
			control2 = new Vector2(midX, _endPos.Y);
			prevEdgeA = new Vector2(_startPos.X, _startPos.Y - halfThickness);
			prevCentre = _startPos;
			prevEdgeB = new Vector2(_startPos.X, _startPos.Y + halfThickness);
			endEdgeA = new Vector2(_endPos.X, _endPos.Y - halfThickness);
			endCentre = _endPos;
			endEdgeB = new Vector2(_endPos.X, _endPos.Y + halfThickness);
		}
		BezierCurveCubic curve = new BezierCurveCubic(_startPos, _endPos, control1, control2);
		Colour solidColour = new Colour(_colour);
		// The solid alpha is the lower of the colour's alpha and _alpha, and the edge colour is
		// that same colour with alpha 0.
		solidColour.alphaf = Math.Min(solidColour.alphaf, _alpha);
		Colour edgeColour = new Colour(solidColour);
		edgeColour.alpha = 0;
		float t = 0f;
		for (int i = 0; i < _segments - 1; i++)
		{
			t += step;
			// Math.Min keeps the look-ahead point at t = 1 or below on the last interior point.
			Vector2 curvePoint = curve.CalculatePoint(Math.Min(1f, t));
			Vector2 nextCurvePoint = curve.CalculatePoint(Math.Min(1f, t + step));
			Vector2 inPerpendicular = (curvePoint - prevCentre).PerpendicularLeft;
			inPerpendicular = Vector2.Multiply(inPerpendicular, halfThickness / inPerpendicular.Length);
			Vector2 outPerpendicular = (nextCurvePoint - curvePoint).PerpendicularLeft;
			outPerpendicular = Vector2.Multiply(outPerpendicular, halfThickness / outPerpendicular.Length);
			// Each interior edge point averages the offsets perpendicular to the incoming and
			// outgoing segments, and the next strip reuses it, so neighbouring strips meet at the
			// joint. Side A takes the minus offset and side B the plus.
			Vector2 edgeA = (curvePoint - inPerpendicular + (curvePoint - outPerpendicular)) * 0.5f;
			Vector2 edgeB = (curvePoint + inPerpendicular + (curvePoint + outPerpendicular)) * 0.5f;
			// Each strip is four triangles, two between edge A and the centre line and two between
			// the centre line and edge B, with solid centre vertices and transparent edge
			// vertices.
			DrawTri(builder, prevCentre, prevEdgeA, edgeA, solidColour, edgeColour, edgeColour);
			DrawTri(builder, edgeA, curvePoint, prevCentre, edgeColour, solidColour, solidColour);
			DrawTri(builder, prevCentre, curvePoint, prevEdgeB, solidColour, solidColour, edgeColour);
			DrawTri(builder, curvePoint, edgeB, prevEdgeB, solidColour, edgeColour, edgeColour);
			prevEdgeA = edgeA;
			prevCentre = curvePoint;
			prevEdgeB = edgeB;
		}
		// The end strip uses the fixed end edges set above, which are offset straight across the
		// main axis like the start edges.
		DrawTri(builder, prevCentre, prevEdgeA, endEdgeA, solidColour, edgeColour, edgeColour);
		DrawTri(builder, endEdgeA, endCentre, prevCentre, edgeColour, solidColour, solidColour);
		DrawTri(builder, prevCentre, endCentre, prevEdgeB, solidColour, solidColour, edgeColour);
		DrawTri(builder, endCentre, endEdgeB, prevEdgeB, solidColour, edgeColour, edgeColour);
		if (_builder == null)
		{
			builder.End(_close: true);
		}
	}

	/// <summary>
	/// Adds one triangle with a colour per vertex to the given builder and does not end it.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static void DrawTri(PrimitiveBuilder<VertexFormatXYC> _builder, Vector2 _A, Vector2 _B, Vector2 _C, Colour _colourA, Colour _colourB, Colour _colourC)
	{
		_builder.AddXYC(_A.X, _A.Y, _colourA);
		_builder.AddXYC(_B.X, _B.Y, _colourB);
		_builder.AddXYC(_C.X, _C.Y, _colourC);
	}
}
