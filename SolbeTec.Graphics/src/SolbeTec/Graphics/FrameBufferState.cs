using System;
using System.Collections.Generic;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
	/// <summary>
	/// Frame buffer state class that stores and restores renderer state
	/// 
	/// Used when drawing direct to a texture to store the renderer state before setting the frame buffer,
	/// and then restoring the renderer when the frame buffer is cleared
	/// </summary>
	internal class FrameBufferState
	{
		/// <summary>
		/// Scratch stack reused by every clone so no temporary stack is allocated per copy; it is
		/// always left empty when a clone finishes.
		/// </summary>
		private readonly Stack<irect> ms_CopyStack = new Stack<irect>(128);		/// stack clone storage

		private Matrix4 projectionMatrix;
		private Matrix4 modelMatrix;
		private Matrix4 viewMatrix;
		private readonly int[] viewport = new int[4];
		public Stack<irect> ClipRectStack;		/// renderers clip rect stack
		public MatrixStack MatrixStack;			/// Graphics matrix stack
		public TextureRef RenderTarget;

		internal void StoreCurrentState(MatrixStack _matrixStack, Stack<irect> _clipRectStack)
		{
			// Renderer viewport state
			global::Core.CoreOS.Graphics.Renderer.GetViewport(out viewport[0], out viewport[1], out viewport[2], out viewport[3]);
			projectionMatrix = Scene.GetMatrix(eMatrix.projection);
			modelMatrix = Scene.GetMatrix(eMatrix.world);
			viewMatrix = Scene.GetMatrix(eMatrix.view);
			// A fresh stack is made on every store, so the saved copy never shares a Stack
			// instance with the live renderer stack.
			ClipRectStack = new Stack<irect>(_clipRectStack.Count);
			CloneClipRectStack(ref ClipRectStack, ref _clipRectStack);
			// Cloned so later pushes or pops on the live matrix stack do not alter the saved
			// state.
			MatrixStack = (MatrixStack)_matrixStack.Clone();
		}

		internal void RestoreState(ref MatrixStack _matrixStack, ref Stack<irect> _clipRectStack)
		{
			// Restore renderer viewport state
			global::Core.CoreOS.Graphics.Renderer.SetViewport(DesktopManager.Current.WindowDetails.Renderer, viewport[0], viewport[1], viewport[2], viewport[3]);
			Scene.SetMatrix(eMatrix.world, modelMatrix);
			Scene.SetMatrix(eMatrix.view, viewMatrix);
			Scene.SetMatrix(eMatrix.projection, projectionMatrix);
			CloneClipRectStack(ref _clipRectStack, ref ClipRectStack);
			// Cloned again so the saved stack stays intact if this state is restored more than
			// once.
			_matrixStack = (MatrixStack)MatrixStack.Clone();
		}

		/// <summary>
		/// Copies _source into _dest in the same order and leaves _source as it was. Popping
		/// reverses the order once and pushing back reverses it again, so the top stays on top. For
		/// example, source [a,b,c] with c on top gives dest [a,b,c] with c on top. Each rect is
		/// cloned, so dest never shares rect instances with source.
		/// </summary>
		private void CloneClipRectStack(ref Stack<irect> _dest, ref Stack<irect> _source)
		{
			
			while (_source.Count > 0)
			{
				ms_CopyStack.Push(_source.Pop()); // Copy the good way round
			}
			// Cleared only after source is drained, so passing the same stack as both arguments
			// keeps its contents instead of losing them.
			_dest.Clear();
			while (ms_CopyStack.Count > 0)
			{
				irect rect = ms_CopyStack.Pop();
				_source.Push(rect);   //but restore the bad way round
				_dest.Push(rect.Clone());   //but restore the bad way round
			}
		}
	}
}
