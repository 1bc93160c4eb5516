/*
 * Wraps an image effect as a prioritised asynchronous request. Execute runs the effect on a
 * thread-pool task, reading SrcBitmap and writing ResultBitmap of a shared AsyncEffectData, with
 * an optional selection mask. ResultOperation then hands that same data object to the callback.
 * The caller sets both bitmaps before queueing and reads ResultBitmap in the callback.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using SolbeTec.FileAPI;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.Effects;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor
{
	class AsyncEffectData
	{
		public GMSpriteFrame FrameId;
		public int LayerIndex;
		public Bitmap32 SrcBitmap;
		public Bitmap32 ResultBitmap;
		public bool FinalLayer;
		public AsyncEffectData(GMSpriteFrame _frameId, int _layerIx, bool _bFinalLayer)
		{
			FrameId = _frameId;
			LayerIndex = _layerIx;
			FinalLayer = _bFinalLayer;
		}
	}


	class AsyncEffectOp : IAsyncRequest, IDisposable
	{
		/// <summary>
		/// Receives the AsyncEffectData after the effect has run, identifying the frame and layer
		/// the result belongs to.
		/// </summary>
		public delegate void EffectResult(AsyncEffectData _data);

		private IImageEffect m_effect;
		private AsyncEffectData m_effectData;
		private Bitmap8 m_selectionMask;
		private EffectResult m_callback;

		public int Priority { get; set; }

		public AsyncEffectOp(IImageEffect _effect, AsyncEffectData _data, Bitmap8 _selectionMask, EffectResult _callback)
		{
			m_effect = _effect;
			m_effectData = _data;
			m_callback = _callback;
			m_selectionMask = _selectionMask;
		}

		public Task Execute()
		{
			Task task = Task.Run(() =>
			{
				m_effect.ApplyEffect(m_effectData.SrcBitmap, m_effectData.ResultBitmap, m_selectionMask);
			});
			task.ConfigureAwait(false);
			return task;
		}

		public void ResultOperation()
		{
			m_callback?.Invoke(m_effectData);
		}

		/// <summary>
		/// A null request sorts below this one; otherwise only Priority decides, e.g. priority 3
		/// against 5 gives a negative result.
		/// </summary>
		public int CompareTo(IAsyncRequest other)
		{
			if (other != null)
				return Priority.CompareTo(other.Priority);
			else
				return 1;
		}

		#region IDisposable Support
		private bool disposed = false;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}

		~AsyncEffectOp()
		{
			Dispose();
		}
		#endregion
	}
	
}
