/*
 * Holds one image's pixels as packed uint values with its width and height, either built in memory
 * or decoded from a file. Images made from a file name start in a loading state, with no pixels
 * and size -1. The first IncRefCount starts AsyncLoad, which reads the file and decodes it either
 * inline or through TelvoTiaUtils, depending on buffer size. A DecRefCount down to zero drops the
 * pixels back to that loading state. Each decode and each pixel update ends in
 * ThrowLoadOrUpdateEvents, which records the outcome and notifies listeners. While pixels are
 * absent, the size and raw accessors answer with ImageManager's loading or error placeholder.
 */
using System;
using Core;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using FileSystem = SolbeTec.FileAPI.FileSystem;

namespace SolbeTec.Core.Utils
{
	public class ImageRef
	{
		private int m_Width;
		private int m_Height;
		private uint [] m_Raw;
		private bool m_PreGenerated;
		/// <summary>
		/// Counts holders and is guarded by m_refLock; reaching 1 starts a load, and reaching 0
		/// frees the pixels.
		/// </summary>
		private int m_RefCount;
		/// <summary>
		/// Byte size of a file buffer at or above which decoding goes through the asynchronous
		/// path.
		/// </summary>
		private const int kAsyncSize = 16384;
		private object m_refLock = new object();
		/// <summary>
		/// Starts at -1 so that the first ID handed out by NextImageID is 0.
		/// </summary>
		private static long ms_MasterImageID = -1;
		public WeakEventStruct<ImageLoadedHandler> OnLoad = new WeakEventStruct<ImageLoadedHandler>();
		public WeakEventStruct<ImageLoadResult> OnLoadResult = new WeakEventStruct<ImageLoadResult>();
		
		public int RefCount
		{
			get { return m_RefCount; }
		}
		
		public long ID
		{
			get;
			private set;
		}
		
		public string filename
		{
			get;
			internal set;
		}
		
		public bool ReadOnly
		{
			get;
			private set;
		}
		
		public AnimatedImageInfo AnimatedImageInfo
		{
			get;
			private set;
		}
		
		public bool MultiFrameStrip
		{
			get
			{
				return AnimatedImageInfo != null;
			}
			set
			{
				// Turning the flag on keeps any existing AnimatedImageInfo; turning it off
				// discards it together with its strip settings.
				if (value)
				{
					if (AnimatedImageInfo == null)
						AnimatedImageInfo = new AnimatedImageInfo { filepath = filename };
				}
				else
				{
					AnimatedImageInfo = null;
				}
			}
		}
		
		public bool PreGenerated
		{
			get { return m_PreGenerated; }
			set { m_PreGenerated = value; }
		}
		
		public int width
		{
			get
			{
				// No pixels with a negative width means loading is still pending. No pixels with a
				// width of zero or more means loading failed or the size was rejected. height, Raw
				// and ReadRaw follow the same rule.
				if (m_Raw == null && m_Width < 0)
					return ImageManager.LoadingImage.width;
				if (m_Raw == null)
					return ImageManager.ErrorImage.width;
				return m_Width;
			}
		}
		
		public int height
		{
			get
			{
				if (m_Raw == null && m_Width < 0)
					return ImageManager.LoadingImage.height;
				if (m_Raw == null)
					return ImageManager.ErrorImage.height;
				return m_Height;
			}
		}
		
		public uint[] Raw
		{
			get
			{
				if (m_Raw == null && m_Width < 0)
					return ImageManager.LoadingImage.Raw;
				if (m_Raw == null)
					return ImageManager.ErrorImage.Raw;
				// Read-only images hand out a copy so callers cannot change the stored pixels;
				// writable ones expose the array itself.
				if (!ReadOnly)
					return m_Raw;
				return (uint[]) m_Raw.Clone();
			}
		}

		/// <summary>
		/// Unlike Raw, returns the internal array even for read-only images, so callers must not
		/// write to it.
		/// </summary>
		public uint[] ReadRaw
		{
			get
			{
				if (m_Raw == null && m_Width < 0)
					return ImageManager.LoadingImage.ReadRaw;
				if (m_Raw == null)
					return ImageManager.ErrorImage.ReadRaw;				
				return m_Raw;
			}
		}
		

		static long NextImageID()
		{
			// Interlocked makes the increment atomic, so images created on different threads get
			// distinct IDs.
			return System.Threading.Interlocked.Increment(ref ms_MasterImageID);
		}

		public ImageRef(int _width, int _height, bool _readonly = false)
		{
			filename = null;
			ID = NextImageID();
			m_Width = _width;
			m_Height = _height;
			m_Raw = new uint[_width*_height];
			// Images built in memory count as loaded, and AsyncLoad will not replace their pixels
			// unless the reload is forced.
			m_PreGenerated = true;
			ReadOnly = _readonly;
			VerifyImageSupported();
		}
		
		public ImageRef(int _width, int _height, uint [] _imageData, bool _readonly = false)
		{
			filename = null;
			ID = NextImageID();
			m_Width = _width;
			m_Height = _height;
			// The caller's array is stored rather than copied, so later changes to it show in this
			// image.
			m_Raw = _imageData;
			m_PreGenerated = true;
			ReadOnly = _readonly;
			VerifyImageSupported();
		}
		
		public ImageRef(string _name, bool _readonly = false, bool _animated = false)
		{
			filename = _name;
			ID = NextImageID();
			m_Raw = null;
			// A width of -1 with null pixels marks the loading state that the size getters check.
			m_Width = -1;
			m_Height = -1;
			m_PreGenerated = false;
			ReadOnly = _readonly;
			MultiFrameStrip = _animated;
		}

		public bool Load(string _filename )
		{
			if (_filename != null && filename != "")
			{
				if (FileIO.CheckFileExists(_filename))
				{
					byte [] buffer = FileIO.ReadDataFile(_filename);
					if (buffer != null)
					{
						lock(m_refLock)
						{
							// The count rises before decoding and is not lowered if decoding then
							// fails.
							m_RefCount++;
							filename = _filename;
							// Decodes synchronously and fires the load events before returning.
							if (SetRawDataWidthAndHeightFromFileBuffer(buffer, buffer.Length, 0, false))
							{
								return true;
							}
						}
					}					
				}
				Log.WriteLine(eLog.Default,  "Failed to load image: {0}", _filename);
			}
			return false;
		}

		public void Reload()
		{
			if (IsLoaded)
			{
				AsyncLoad(true);
			}
		}

		public bool IsLoaded
		{
			get
			{
				// Pregenerated images count as loaded even without pixels, for example after
				// VerifyImageSupported rejected their size.
				return (m_Raw != null && m_Width >= 0 && m_Height >= 0) || m_PreGenerated;
			}
		}

		public bool LoadingProcessSuccessful
		{
			get;
			private set;
		}

		/// <summary>
		/// Whether the last load started by AsyncLoad has finished, successfully or not.
		/// </summary>
		public bool LoadingProcessCompleted
		{
			get;
			private set;
		}

		public bool LoadFailed
		{
			get
			{
				// Holds only when pixels are missing while IsLoaded is true, which needs
				// m_PreGenerated set, as after a rejected size or UpdateData with null data.
				return m_Raw == null && IsLoaded;
			}
		}

		private bool SetRawDataWidthAndHeightFromFileBuffer(byte [] _fileBuffer, int _size, int _offset, bool _forcedReload)
		{
			bool result = true;
			try
			{
				TelvoTia image = null;
				using (var stream = new global::System.IO.MemoryStream(_fileBuffer, _offset, _size, false, true))
				{
					image = TelvoTia.FromStream(stream, filename);
				}
				// A multi-frame image becomes one strip only when AnimatedImageInfo is set. If
				// MakeStripImage returns null, frame 0 of the original is used.
				if (image.FrameCount > 1 && AnimatedImageInfo != null)
				{
					TelvoTia stripImage = TelvoTiaUtils.MakeStripImage(image, AnimatedImageInfo); //strip will become loaded image if possible
					if (stripImage != null)
					{
						image = stripImage;
					}
				}
				try
				{
					m_Raw = image.GetPixelsUint(0);
				}
				catch (System.Exception)
				{
					using (var stream = new System.IO.MemoryStream(_fileBuffer, _offset, _size, false, true))
					{
						image = TelvoTia.FromStream(stream, "");
					}
					throw;
				}
				// Size is stored only after the pixels were fetched, so a failed fetch leaves the
				// previous size.
				m_Width = (int) image.Width;
				m_Height = (int) image.Height;
				VerifyImageSupported();
			}
			catch (System.Exception ex)
			{
				LogLoadingException(ex);
				result = false;
			}
			// Runs on success and on failure alike, so LoadingProcessCompleted ends true either
			// way.
			ThrowLoadOrUpdateEvents(result, _forcedReload, null);
			return result;
		}

		private void RefreshRawDataWidthAndHeightFromFileBufferAsync(byte [] _fileBuffer, bool _forcedReload)
		{
			// The callback runs when TelvoTiaUtils finishes decoding and mirrors the synchronous
			// path, writing fields without taking m_refLock.
			TelvoTiaUtils.LoadImageDataAsync(_fileBuffer, delegate (TelvoTia image) 
			{
				bool result = true;
				try
				{
					if (image.FrameCount > 1 && AnimatedImageInfo != null)
					{
						TelvoTia stripImage = TelvoTiaUtils.MakeStripImage(image, AnimatedImageInfo); //strip will become loaded image if possible
						if (stripImage != null)
						{
							image = stripImage;
						}
					}
					m_Raw = image.GetPixelsUint(0);
					m_Width = (int) image.Width;
					m_Height = (int) image.Height;
					VerifyImageSupported();
				}
				catch (System.Exception ex)
				{
					LogLoadingException(ex);
					result = false;
				}
				ThrowLoadOrUpdateEvents(result, _forcedReload, null);
				return;
			}, filename);
		}

		private void LogLoadingException(System.Exception e)
		{
			Log.WriteLine(eLog.Developer, "Failed to load image: {0} {1}", filename, e.Message);
			Log.WriteLine(eLog.Default, "Failed to load image: {0} {1}", filename, e.Message);
		}

		public void AsyncLoad( bool _forcedReload = false )
		{
			//only do this (re)load if 1) we are not pregenerated, or 2) if we are pregenerated then it is a forced reload
			if ((!m_PreGenerated | _forcedReload))
			{
				LoadingProcessCompleted = false;
				FileSystem.ReadBinary(filename, delegate (object _result, object _userData)
				{
					// Checked again because UpdateData may set m_PreGenerated while the read is
					// pending, and its pixels must then not be overwritten.
					if ((!m_PreGenerated | _forcedReload))
					{
						var fileBuffer = (byte[])_result;
						// Example: a 20000-byte buffer goes to the asynchronous decoder, while a
						// 9000-byte one is decoded here.
						if (fileBuffer.Length >= kAsyncSize) //async is faster than sync if png is bigger than 16k 
						{
							RefreshRawDataWidthAndHeightFromFileBufferAsync(fileBuffer, _forcedReload);
						}
						else
						{
							SetRawDataWidthAndHeightFromFileBuffer(fileBuffer, fileBuffer.Length, 0, _forcedReload);
						}
					}
					return;
				},
				delegate (global::Core.CoreOS.FileAPI.FileError _result, string __message, object _userData)
				{
					//only do this update if 1) we are not pregenerated, or 2) if we are pregenerated then it is a forced reload
					if ((!m_PreGenerated | _forcedReload))
					{
						m_Raw = null;
						// Width 1 with null pixels moves the getters from the loading placeholder
						// to the error placeholder.
						m_Width = 1;
						ThrowLoadOrUpdateEvents(false, _forcedReload, null);
					}
					return;
				});
			}
		}

		/// <summary>
		/// OnLoad and ImageRefManager are told only on success. OnLoadResult hears every outcome,
		/// with the forced flag and the changed region, or null for the whole image.
		/// </summary>
		private void ThrowLoadOrUpdateEvents(bool loadWasSuccessful, bool reloadWasForced, irect updateRegionOrNull)
		{
			LoadingProcessSuccessful = loadWasSuccessful;
			LoadingProcessCompleted = true;
			if (loadWasSuccessful)
			{
				if (OnLoad.HasListeners)
				{
					OnLoad.Throw(this);
				}
				ImageRefManager.AsyncLoadCompletedAction(filename);
			}
			if (OnLoadResult.HasListeners)
			{
				OnLoadResult.Throw(this, loadWasSuccessful, reloadWasForced, updateRegionOrNull);
			}
		}
		
		private void VerifyImageSupported()
		{
			// An unsupported size drops the pixels and sets the size to 0, which the getters
			// report as the error placeholder. It also makes the image read-only, so later updates
			// are refused.
			if (!ImageManager.VerifyTextureSizeSupported(m_Width, m_Height, filename))
			{
				m_Width = 0;
				m_Height = 0;
				m_Raw = null;
				ReadOnly = true;
			}
		}

		public void resize(int _newwidth, int _newheight)
		{
			lock (m_refLock)
			{
				if (_newwidth <= 0 || _newheight <= 0)
					return;
				if (_newwidth == m_Width && _newheight == m_Height)
					return;

				// Keeps the overlapping top-left block. Example: going from 4x3 to 2x5 copies 2
				// pixels from each of 3 rows and leaves rows 3 and 4 zero.
				uint [] newData = new uint[_newwidth*_newheight];
				var oldheight = m_Height;
				var oldwidth = m_Width;
				if (oldwidth > _newwidth)
					oldwidth = _newwidth;
				if (oldheight > _newheight)
					oldheight = _newheight;
				for (int i = 0; i < oldheight; i++)
				{
					// j and k are the row starts in the new and old arrays; they differ because
					// the row widths differ.
					int j = i*_newwidth;
					int k = i*m_Width;
					for (int l = 0; l < oldwidth; l++)
						newData[j++] = m_Raw[k++];
				}
				m_Width = _newwidth;
				m_Height = _newheight;
				m_Raw = newData;
			}
		}
		
		public void UpdateRegion(uint [] _imageData, irect _region, int _dataWidth = 0)
		{
			if (!ReadOnly && _imageData != null && _imageData.Length > 0)
			{
				// _dataWidth is the source row stride in pixels and defaults to the region width.
				if (_dataWidth == 0)
					_dataWidth = _region.w;
				if (_imageData.Length < (_dataWidth*_region.h))
					return;
				// Out-of-bounds regions and short source arrays are ignored without raising an
				// event.
				if (_region.x < 0 || _region.y < 0 || _region.right > m_Width || _region.bottom > m_Height)
					return;
				// Example: region x=2, y=1, w=3, h=2 in a 10-wide image starts at pixel 12 and
				// writes pixels 12..14, then 22..24.
				var pos = _region.y*m_Width + _region.x;
				var offset = 0;
				for (int i = 0; i < _region.h; i++)
				{
					System.Buffer.BlockCopy(_imageData, offset*4, m_Raw, pos*4, _region.w*4);
					offset += _dataWidth;
					pos += m_Width;
				}
				ThrowLoadOrUpdateEvents(_imageData != null, true, _region);
			}
		}
		
		public void UpdateRegion(byte [] _imageData, irect _region, int _dataWidth = 0)
		{
			if (!ReadOnly && _imageData != null && _imageData.Length > 0)
			{
				if (_dataWidth == 0)
					_dataWidth = _region.w;
				// Each pixel is four source bytes, so the length check and the BlockCopy offsets
				// multiply pixel counts by four.
				if (_imageData.Length < (_dataWidth*_region.h*4))
					return;
				if (_region.x < 0 || _region.y < 0 || _region.right > m_Width || _region.bottom > m_Height)
					return;
				var pos = _region.y*m_Width + _region.x;
				var offset = 0;
				for (int i = 0; i < _region.h; i++)
				{
					System.Buffer.BlockCopy(_imageData, offset*4, m_Raw, pos*4, _region.w*4);
					offset += _dataWidth;
					pos += m_Width;
				}
				ThrowLoadOrUpdateEvents(_imageData != null, true, _region);
			}
		}
		
		public void UpdateData(int _width, int _height, uint [] _imageData, irect _dirtyRect = null)
		{
			if (!ReadOnly)
			{
				// Without a dirty rect, an unchanged size marks the whole image as changed. A rect
				// given with a new size is dropped, so listeners get null for the region.
				if (_dirtyRect == null)
				{
					if (_width == m_Width && _height == m_Height)
						_dirtyRect = new irect(0, 0, m_Width, m_Height);
				}
				else if (_width != m_Width || _height != m_Height)
					_dirtyRect = null;
				m_Width = _width;
				m_Height = _height;
				m_Raw = _imageData;
				// Marks the data as in-memory so that a pending or later AsyncLoad does not
				// overwrite it.
				m_PreGenerated = true;
				VerifyImageSupported();
				ThrowLoadOrUpdateEvents(_imageData != null, true, _dirtyRect);
			}
		}
		
		public void IncRefCount()
		{
			lock (m_refLock)
			{
				m_RefCount++;
				// The first holder starts the file load, which AsyncLoad skips for pregenerated
				// images.
				if (m_RefCount == 1 )
				{
					AsyncLoad();
				}
			}
		}
		
		public bool DecRefCount()
		{
			lock (m_refLock)
			{
				m_RefCount--;
				if (m_RefCount <= 0)
				{
					// At exactly zero the pixels are released and the loading state is restored,
					// so the next IncRefCount reloads the file. Returning false tells the caller
					// the last reference is gone.
					if (m_RefCount == 0)
					{
						m_Raw = null;
						m_Width = -1;
						m_Height = -1;
						m_PreGenerated = false;
						return false;
					}
					// Below zero the count stays negative and true is returned.
					Log.WriteLine(eLog.Critical, "Object has been released too many times");
				}
			}
			return true;
		}
		
	}
}
