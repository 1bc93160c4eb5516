/*
 * RenderState keeps local copies of the renderer's blend, depth/stencil and rasterizer state
 * structs, fills them with the renderer's defaults when constructed, and lets callers change one
 * setting at a time through Set. Each Set call converts the engine's value to the matching FNA3D
 * enum or flag, writes it into the right struct and sends that whole struct to the current
 * window's renderer. Because the whole struct is resent each time, the copies held here decide
 * every field the device gets. Writing the public fields directly does not send them; they go out
 * with the next Set that touches the same struct.
 */
using System;
using Core.CoreOS.Graphics;
using FNA3D;
using SolbeTec;
using SolbeTec.Core.Debug;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using Renderer = Core.CoreOS.Graphics.Renderer;

namespace SolbeTec.Graphics
{
	/// Renderstate management class
	public sealed class RenderState
	{
		/// Maximum textuers supported by the renderer for device caching
		public const int MAX_TEXTURES = 8;
		/// True if render target textures are in use
		public bool RenderTargetActive { get; set; }

		// State

		public FNA3D.FNA3D.FNA3D_BlendState BlendState;		/// Blend state set on the renderer
		/// <summary>
		/// Holds the depth test, depth write and all stencil settings; every Z and stencil case in
		/// Set resends this whole struct.
		/// </summary>
		public FNA3D.FNA3D.FNA3D_DepthStencilState DepthStencilState;	/// Z / Stencil state set on the renderer
		/// <summary>
		/// Holds fill mode, cull mode and the scissor test flag; the FillMode, CullMode and
		/// ScissorTest cases in Set resend it.
		/// </summary>
		public FNA3D.FNA3D.FNA3D_RasterizerState RasterizerState;

		/// Constructor
		public RenderState()
		{
			// This must run before any Set, because Set changes one field and resends the whole
			// struct, so the other fields need defined values.
			InitStates();
		}

		private void InitStates()
		{
			// The defaults only fill the local structs; nothing is sent to the renderer here, so
			// the device keeps its current state until the first Set.
			Renderer.SetBlendStateDefaults(ref BlendState);
			Renderer.SetDepthStencilStateDefaults(ref DepthStencilState);
			Renderer.SetRasterizerStateDefaults(ref RasterizerState);
		}

		/// <summary>
		/// Unknown blend values fall back to One instead of throwing, unlike the stencil converters
		/// below.
		/// </summary>
		private static FNA3D.Blend ConvertBlend(RendererBlend _value)
		{
			switch (_value)
			{
				case RendererBlend.InvBlendFactor:
					return FNA3D.Blend.InverseBlendFactor;
				case RendererBlend.InvDestAlpha:
					return FNA3D.Blend.InverseDestinationAlpha;
				case RendererBlend.InvDestColour:
					return FNA3D.Blend.InverseDestinationColor;
				case RendererBlend.InvSrcAlpha:
					return FNA3D.Blend.InverseSourceAlpha;
				case RendererBlend.InvSrcColour:
					return FNA3D.Blend.InverseSourceColor;
				case RendererBlend.One:
					return FNA3D.Blend.One;
				case RendererBlend.SrcAlpha:
					return FNA3D.Blend.SourceAlpha;
				case RendererBlend.SrcAlphaSat:
					return FNA3D.Blend.SourceAlphaSaturation;
				case RendererBlend.SrcColour:
					return FNA3D.Blend.SourceColor;
				case RendererBlend.Zero:
					return FNA3D.Blend.Zero;
				case RendererBlend.DestAlpha:
					return FNA3D.Blend.DestinationAlpha;
				case RendererBlend.DestColour:
					return FNA3D.Blend.DestinationColor;
				case RendererBlend.BlendFactor:
					return FNA3D.Blend.BlendFactor;
				default:
					return FNA3D.Blend.One;
			}
		}

		/// <summary>
		/// NoCulling and any unknown value both map to no culling.
		/// </summary>
		private static FNA3D.CullMode ConvertCull(eCull _value)
		{
			switch (_value)
			{
				case eCull.Clockwise:
					return FNA3D.CullMode.CullClockwiseFace;
				case eCull.CounterClockwise:
					return FNA3D.CullMode.CullCounterClockwiseFace;
				case eCull.NoCulling:
					return FNA3D.CullMode.None;
				default:
					return FNA3D.CullMode.None;
			}
		}

		/// <summary>
		/// Used for the depth test; an unknown value falls back to Always, so depth rejection is
		/// turned off rather than an error raised.
		/// </summary>
		private static FNA3D.CompareFunction ConvertComparison(eCmpFunc _value)
		{
			switch (_value)
			{
				case eCmpFunc.Always:
					return FNA3D.CompareFunction.Always;
				case eCmpFunc.Equal:
					return FNA3D.CompareFunction.Equal;
				case eCmpFunc.Greater:
					return FNA3D.CompareFunction.Greater;
				case eCmpFunc.GreaterEqual:
					return FNA3D.CompareFunction.GreaterEqual;
				case eCmpFunc.Less:
					return FNA3D.CompareFunction.Less;
				case eCmpFunc.LessEqual:
					return FNA3D.CompareFunction.LessEqual;
				case eCmpFunc.Never:
					return FNA3D.CompareFunction.Never;
				case eCmpFunc.NotEqual:
					return FNA3D.CompareFunction.NotEqual;
				default:
					return FNA3D.CompareFunction.Always;
			}
		}

		/// <summary>
		/// Unlike the blend and cull converters, an unmapped value throws
		/// ArgumentOutOfRangeException, so the caller's Set call fails before the struct is changed
		/// or anything is sent.
		/// </summary>
		private static FNA3D.StencilOperation ConvertStencilOperation(eStencilOp value)
		{
			switch (value)
			{
				case eStencilOp.Keep:
					return FNA3D.StencilOperation.Keep;
				case eStencilOp.Zero:
					return FNA3D.StencilOperation.Zero;
				case eStencilOp.Replace:
					return FNA3D.StencilOperation.Replace;
				case eStencilOp.Incrsat:
					return FNA3D.StencilOperation.IncrementSaturation;
				case eStencilOp.Decrsat:
					return FNA3D.StencilOperation.DecrementSaturation;
				case eStencilOp.Invert:
					return FNA3D.StencilOperation.Invert;
				case eStencilOp.Incr:
					return FNA3D.StencilOperation.Increment;
				case eStencilOp.Decr:
					return FNA3D.StencilOperation.Decrement;
				default:
					throw new ArgumentOutOfRangeException("value", value, null);
			}
		}

		/// <summary>
		/// Same mapping as ConvertComparison but strict: an unknown value throws instead of
		/// becoming Always.
		/// </summary>
		private static FNA3D.CompareFunction ConvertStencilFunction(eCmpFunc value)
		{
			switch (value)
			{
				case eCmpFunc.Never:
					return FNA3D.CompareFunction.Never;
				case eCmpFunc.Less:
					return FNA3D.CompareFunction.Less;
				case eCmpFunc.Equal:
					return FNA3D.CompareFunction.Equal;
				case eCmpFunc.LessEqual:
					return FNA3D.CompareFunction.LessEqual;
				case eCmpFunc.Greater:
					return FNA3D.CompareFunction.Greater;
				case eCmpFunc.NotEqual:
					return FNA3D.CompareFunction.NotEqual;
				case eCmpFunc.GreaterEqual:
					return FNA3D.CompareFunction.GreaterEqual;
				case eCmpFunc.Always:
					return FNA3D.CompareFunction.Always;
				default:
					throw new ArgumentOutOfRangeException("value", value, null);
			}
		}

		/// <summary>
		/// Any value other than Wireframe, including unknown ones, gives solid fill.
		/// </summary>
		private static FNA3D.FillMode ConvertFillMode(eFillMode value)
		{
			if (value == eFillMode.Wireframe)
			{
				return FNA3D.FillMode.WireFrame;
			}
			else
			{
				return FNA3D.FillMode.Solid;
			}
		}

		/// <summary>
		/// Set a renderstate
		/// </summary>
		/// <param name="_state">the renderstate type to be set</param>
		/// <param name="_value">the value of the renderstate (typically a colourmask, cull type, blendmode etc)</param>
		public void Set(eRenderState _state, uint _value)
		{
			// _value is read differently per state: as a boolean (nonzero means on) for the enable
			// states, as an enum cast for the modes and functions, and as a raw integer for the
			// stencil reference and masks. States without a case fall through the switch and
			// change nothing.
			switch (_state)
			{
				case eRenderState.ZEnable:
					// Any nonzero value enables; for example 2 stores the byte 1.
					DepthStencilState.depthBufferEnable = (byte)(_value != 0 ? 1 : 0);
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.FillMode:
					RasterizerState.fillMode = ConvertFillMode((eFillMode)_value);
					global::Core.CoreOS.Graphics.Renderer.SetRasterizerState(DesktopManager.Current.WindowDetails.Renderer, ref RasterizerState);
					break;

				case eRenderState.ZWriteEnable:
					DepthStencilState.depthBufferWriteEnable = (byte)(_value != 0 ? 1 : 0);
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.SrcColourBlend:
					// Colour and alpha factors are stored separately, so changing the colour
					// source blend leaves the alpha source blend as it was; set both when a full
					// blend mode is wanted.
					BlendState.colorSourceBlend = ConvertBlend((RendererBlend)_value);
					global::Core.CoreOS.Graphics.Renderer.SetBlendState(DesktopManager.Current.WindowDetails.Renderer, ref BlendState);
					break;

				case eRenderState.DestColourBlend:
					BlendState.colorDestinationBlend = ConvertBlend((RendererBlend)_value);
					global::Core.CoreOS.Graphics.Renderer.SetBlendState(DesktopManager.Current.WindowDetails.Renderer, ref BlendState);
					break;

				case eRenderState.SrcAlphaBlend:
					BlendState.alphaSourceBlend = ConvertBlend((RendererBlend)_value);
					global::Core.CoreOS.Graphics.Renderer.SetBlendState(DesktopManager.Current.WindowDetails.Renderer, ref BlendState);
					break;

				case eRenderState.DestAlphaBlend:
					BlendState.alphaDestinationBlend = ConvertBlend((RendererBlend)_value);
					global::Core.CoreOS.Graphics.Renderer.SetBlendState(DesktopManager.Current.WindowDetails.Renderer, ref BlendState);
					break;

				case eRenderState.CullMode:
					RasterizerState.cullMode = ConvertCull((eCull)_value);
					global::Core.CoreOS.Graphics.Renderer.SetRasterizerState(DesktopManager.Current.WindowDetails.Renderer, ref RasterizerState);
					break;

				case eRenderState.ZFunc:
					DepthStencilState.depthBufferFunction = ConvertComparison((eCmpFunc)_value);
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.ColourWriteEnable:
					// Each engine flag is tested on its own and mapped to the matching FNA3D
					// channel, so bits with no mapping are dropped. For example Red|Alpha gives
					// ColorWriteChannels.Red|Alpha, and 0 turns off writes to every channel.
					eColourWriteEnableFlags flags = (eColourWriteEnableFlags)_value;
					FNA3D.ColorWriteChannels channels = (FNA3D.ColorWriteChannels)0;
					if ((flags & eColourWriteEnableFlags.Red) != 0)
					{
						channels |= FNA3D.ColorWriteChannels.Red;
					}

					if ((flags & eColourWriteEnableFlags.Green) != 0)
					{
						channels |= FNA3D.ColorWriteChannels.Green;
					}

					if ((flags & eColourWriteEnableFlags.Blue) != 0)
					{
						channels |= FNA3D.ColorWriteChannels.Blue;
					}

					if ((flags & eColourWriteEnableFlags.Alpha) != 0)
					{
						channels |= FNA3D.ColorWriteChannels.Alpha;
					}

					// The colour write mask is part of the blend state, so this resends the blend
					// struct, not the depth/stencil one.
					BlendState.colorWriteEnable = channels;
					global::Core.CoreOS.Graphics.Renderer.SetBlendState(DesktopManager.Current.WindowDetails.Renderer, ref BlendState);
					break;

				case eRenderState.StencilEnable:
					DepthStencilState.stencilEnable = (byte)(_value != 0 ? 1 : 0);
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.StencilFail:
					// The stencil operations and function go through the strict converters, so an
					// out-of-range value throws here and the stored state stays as it was.
					DepthStencilState.stencilFail = ConvertStencilOperation((eStencilOp)_value);
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.StencilZFail:
					DepthStencilState.stencilDepthBufferFail = ConvertStencilOperation((eStencilOp)_value);
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.StencilPass:
					DepthStencilState.stencilPass = ConvertStencilOperation((eStencilOp)_value);
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.StencilFunc:
					DepthStencilState.stencilFunction = ConvertStencilFunction((eCmpFunc)_value);
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.StencilRef:
					// The uint is reinterpreted as an int, so the reference value is taken bit for
					// bit.
					DepthStencilState.referenceStencil = (int)_value;
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.StencilMask:
					// Without checked arithmetic the cast keeps the bits, so 0xFFFFFFFF becomes
					// -1, which still has every mask bit set.
					DepthStencilState.stencilMask = (int)_value;
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.StencilWriteMask:
					DepthStencilState.stencilWriteMask = (int)_value;
					global::Core.CoreOS.Graphics.Renderer.SetDepthStencilState(DesktopManager.Current.WindowDetails.Renderer, ref DepthStencilState);
					break;

				case eRenderState.ScissorTest:
					// This only switches the scissor test on or off in the rasterizer state; the
					// scissor rectangle itself is not set by this class.
					RasterizerState.scissorTestEnable = (byte)(_value != 0 ? 1 : 0);
					global::Core.CoreOS.Graphics.Renderer.SetRasterizerState(DesktopManager.Current.WindowDetails.Renderer, ref RasterizerState);
					break;
			}
		}
	}
}
