/*
 * Builds and keeps the tessellated shape data for vector (SVG) sprite frames. A frame's composite
 * image is filled from a cached JSON data file if one matches. Otherwise it is built from a
 * per-sprite source shape cut to an optional sub-region, or from the frame's own SVG parsed
 * directly. Regeneration runs either synchronously or on a background task. The asynchronous
 * instance methods build into a temporary shape and copy its geometry back in a
 * WindowManager.OnPostInput handler before writing the data file. Data-file writes are bracketed
 * by ignoring and then unignoring the sprite in the project watcher.
 */
using System;
using SolbeTec.Core.Utils;
using Core.Collections;

using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using SolbeTec.Resources.YYPSerialiser;

using SolbeTec.Graphics.EditorResourceRenderers;
using SolbeTec.Resources.Render;
using SerialisationCompiledCode;
using System.Collections.Generic;

using GMS_TextureManager = SolbeTec.Graphics.TextureManager;
using GMS_Scene = SolbeTec.Graphics.Scene;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Most instance members read Resource as a GMSpriteVector and work on its shape and its
	/// FrameId frame; the static members take the sprite and shape as arguments instead.
	/// </summary>
	public class GMSpriteVectorAdapter : GMSpriteImageAdapter
	{
		/// <summary>
		/// Can be null: CopyFrom clears it when the source has no shape, and the Create paths only
		/// allocate it on demand.
		/// </summary>
		public GMShape Shape
		{
			get
			{
				GMSpriteVector spriteVector = Resource as GMSpriteVector;
				return (spriteVector.shape);
			}
		}

		/// <summary>
		/// Does nothing unless the frame's owner is a GMSprite of vector type. It tries the cached
		/// data file first. On a miss, frames with source resource files are cut from a shared
		/// per-sprite source shape. Frames without them parse their own SVG and regenerate straight
		/// into the data file.
		/// </summary>
		public static void CreateVectorCompositeImage(GMSpriteFrame _frame)
		{
            GMSprite sprite = _frame.Owner as GMSprite;
            if (sprite == null)
            {
                return;
            }

            if (sprite.type != eGMSpriteType.Vector)
            {
                return;
            }

			// The composite image must exist before its adapter is used; the type check below
			// skips any composite that is not a GMSpriteVector.
			_frame.CreateCompositeImage(eGMSpriteType.Vector);

            // Only the first path of each associated-file list is used, here and in the instance
            // Create.
            string filename = _frame.GetAssociatedFilePath(eSpriteAssociatedFile.Source)[0];
			string datafilePath = _frame.GetAssociatedFilePath(eSpriteAssociatedFile.Datafile)[0];

			if (FileIO.CheckFileExists(filename) && _frame.compositeImage != null && _frame.compositeImage is GMSpriteVector)
			{
				if (_frame.compositeImage.adapter<GMSpriteVectorAdapter>().LoadFromCache(datafilePath, sprite.swfPrecision, sprite.vectorHiddenGeoClipped) == false)
				{
                    if (_frame.sourceResourceFiles != null && _frame.sourceResourceFiles.Count > 0)
                    {
                        GMShape sourceShape = null;
                        // Source shapes are kept in sprite.sourceGMShapes, keyed by the first
                        // source resource file, so frames cut from the same SVG parse it only
                        // once. The datafile path passed is null, so the shared shape is
                        // regenerated in memory only, with base processing. A failed parse adds
                        // nothing, so a later frame will retry it.
                        if (!sprite.sourceGMShapes.TryGetValue(_frame.sourceResourceFiles[0], out sourceShape))
                        {
                            byte[] buffer = System.IO.File.ReadAllBytes(filename);
                            sourceShape = new GMShape();
                            if (Create(sprite, sourceShape, buffer, filename, sprite.swfPrecision, sprite.vectorHiddenGeoClipped, null, true, true))
                            {
                                sprite.sourceGMShapes.Add(_frame.sourceResourceFiles[0], sourceShape);
                            }
                            else
                            {
                                sourceShape = null;
                            }
                        }
                        if (sourceShape != null)
                        {
                            // Cuts this frame's geometry out of the shared shape using the
                            // sub-region stored on the frame, then writes it to the frame's data
                            // file.
                            _frame.compositeImage.adapter<GMSpriteVectorAdapter>().CreateFromSourceShape(
                                datafilePath, _frame.subRegionOfResource, _frame.subRegionMinX, _frame.subRegionMinY, _frame.subRegionMaxX, _frame.subRegionMaxY);
                        }
                    }
                    else
                    {
                        // Without source resource files the frame parses its own SVG from the
                        // bytes just read, and the regeneration writes the data file so the next
                        // load can hit the cache.
                        byte[] buffer = System.IO.File.ReadAllBytes(filename);
                        _frame.compositeImage.adapter<GMSpriteVectorAdapter>().Create(buffer, sprite.swfPrecision, sprite.vectorHiddenGeoClipped, datafilePath);
                    }
				}
			}
        }

        /// <summary>
        /// Reaches the sprite through the frame's parent. Returns null when the resource has no
        /// frame or the parent is not a GMSprite.
        /// </summary>
        public GMSprite GetAssociatedGMSprite()
        {
            GMSpriteVector svg = Resource as GMSpriteVector;
            GMSprite sprite = null;
            if (svg != null && svg.FrameId != null && svg.FrameId != null)
            {
                GMSpriteFrame frame = svg.FrameId;
                if (frame.parent != null && frame.parent is GMSprite)
                {
                    sprite = frame.parent as GMSprite;
                }
            }

            return sprite;
        }

        /// <summary>
        /// The runtime types must match exactly; on a mismatch it logs at critical level and leaves
        /// the destination's shape untouched. Otherwise the destination gets the result of
        /// Duplicate(false, null), or null when the source has no shape.
        /// </summary>
        public override void CopyFrom(GMSpriteImage _from)
        {
            GMSpriteVector to = Resource as GMSpriteVector;
            if (_from.GetType() != to.GetType())
            {
                Log.WriteLine(eLog.Critical, "Type mismatch between sprite image source and destination");
                return;
            }
            GMSpriteVector from = (GMSpriteVector)_from;

            if (from.shape == null)
            {
                to.shape = null;
                return;
            }

            to.shape = from.shape.Duplicate(false, null) as GMShape;
        }
        /// <summary>
        /// Always allocates a new linear-filtered render target of the requested size and hands
        /// ownership to the caller. With no shape it is returned with nothing drawn. The shape is
        /// drawn with an identity matrix and a default ColorTransform.
        /// </summary>
        public TextureRef CreatePreviewTexture(int _width, int _height)
        {
            GMSpriteVector spriteVector = Resource as GMSpriteVector;
            TextureRef texture = GMS_TextureManager.CreateRenderTarget(new ImageRef(_width, _height), Core.CoreOS.Graphics.RendererTextureFlags.Linear, false);

            GMShape shape = spriteVector.shape;
            if (shape == null)
            {
                return texture;
            }

            //. state setup for rendering
            States.Set(eRenderState.FillMode, 1u);
            // These four states are set only for this draw. Below, they are set to other fixed
            // values rather than to values saved beforehand.
            States.Set(eRenderState.AlphaBlendOp, 1u);
            States.Set(eRenderState.SrcAlphaBlend, 0u);
            States.Set(eRenderState.DestAlphaBlend, 0u);
            

            // Push and pop must pair, so later drawing goes back to whatever target was current
            // before.
            GMS_Scene.PushRenderTarget(texture);

            Matrix4 transform = new Matrix4(	1.0f, 0.0f, 0.0f, 0.0f,
						                            0.0f, 1.0f, 0.0f, 0.0f,
						                            0.0f, 0.0f, 1.0f, 0.0f,
						                            0.0f, 0.0f, 0.0f, 1.0f);

            ShapeRenderer.DrawShape(shape, transform, new ColorTransform());

            GMS_Scene.PopRenderTarget();

            // Set after drawing regardless of what the states held before this method ran.
            States.Set(eRenderState.FillMode, 4u);
            States.Set(eRenderState.AlphaBlendOp, 4u);
            States.Set(eRenderState.SrcAlphaBlend, 5u);
            States.Set(eRenderState.DestAlphaBlend, 5u);

            return texture;
        }

        /// <summary>
        /// Creates a new render target on every call, sized from the owning sprite; without a frame
        /// whose parent is a sprite it returns null, as for an image with no frame.
        /// </summary>
        public override TextureRef GetTexture()
        {
            GMSpriteVector spriteVector = Resource as GMSpriteVector;
            GMSprite sprite = (spriteVector.FrameId?.parent as GMSprite);
            if (sprite == null)
                return null;
            return CreatePreviewTexture(sprite.width, sprite.height);
        }


		/// <summary>
		/// Parses from the buffer when one is given, else from _filename. It regenerates only if
		/// the parse succeeded and _regenerate is true. For example, the async paths pass a null
		/// buffer with _regenerate false, which only parses the file; a failed parse returns false
		/// before any regeneration.
		/// </summary>
		public static bool Create(GMSprite _sprite, GMShape _shape, byte[] _buffer, string _filename, float _precision, bool _clipHiddenGeometry, string _datafilePath, bool _regenerate, bool _baseProcessingOnly)
		{
			bool result = false;
			if (_buffer != null)
			{
				result = _shape.adapter<GMShapeAdapter>().ParseSVG(_buffer);
			}
			else
			{
				result = _shape.adapter<GMShapeAdapter>().ParseSVG(_filename);
			}
			
			if (result && _regenerate)
			{
                result = Regenerate(_sprite, _shape, _filename, _precision, _clipHiddenGeometry, _datafilePath, _baseProcessingOnly);
			}
			
			return result;
		}

		/// <summary>
		/// Returns false when the resource has no frame, the frame has no source path, or the
		/// frame's owner is not a GMSprite. The shape is allocated before the owner check, so a
		/// false return can still leave a new empty shape on the resource. The frame's first source
		/// path is passed as the filename even when a buffer is given.
		/// </summary>
		public bool Create(byte[] _buffer, float _precision, bool _clipHiddenGeometry, string _datafilePath, bool _regenerate = true)
		{
			GMSpriteVector self = Resource as GMSpriteVector;
			GMSpriteFrame frame = self.FrameId;
			if (frame == null)
            {
                return (false);
			}

			List<string> filenames = frame.GetAssociatedFilePath(eSpriteAssociatedFile.Source);
			if (filenames.Count == 0)
            {
                return (false);
			}

			if (self.shape == null)
			{
				self.shape = new GMShape();
			}
            GMSprite sprite = frame.Owner as GMSprite;
            if (sprite != null)
            {
                return Create(sprite, self.shape, _buffer, filenames[0], _precision, _clipHiddenGeometry, _datafilePath, _regenerate, false);
            }
            return (false);
		}

        /// <summary>
        /// Stores the sub-region flag on the frame in every case but overwrites the bounds only
        /// when the flag is true. With it false, the frame keeps whatever bounds it held.
        /// </summary>
        public bool CreateFromSourceShape(string _datafilePath, bool _useSubRegion, float _minX, float _minY, float _maxX, float _maxY)
        {
            GMSpriteVector self = Resource as GMSpriteVector;
            GMSpriteFrame frame = self.FrameId;
            if (frame == null)
            {
                return (false);
            }

            frame.subRegionOfResource = _useSubRegion;
            if (_useSubRegion)
            {
                frame.subRegionMinX = _minX;
                frame.subRegionMinY = _minY;
                frame.subRegionMaxX = _maxX;
                frame.subRegionMaxY = _maxY;
            }

            if (self.shape == null)
            {
                self.shape = new GMShape();
            }

            return RegenerateFromSourceShape(_datafilePath, _useSubRegion, _minX, _minY, _maxX, _maxY);
        }

		/// <summary>
		/// Accepts the cached shape only if its precision and hidden-geometry flag exactly equal
		/// the requested values (float equality). The first shape of its first style group must
		/// also carry AALines. Any exception while loading, such as a missing or unreadable file,
		/// is written to the console and reported as false instead of thrown. The resource's shape
		/// is replaced only on acceptance.
		/// </summary>
		public bool LoadFromCache(string _datafilePath, float _precision, bool _hiddenGeometryClipped)
		{
			bool loaded = false;
			try
			{
				SerialiserSettings serialiserSettings = new SerialiserSettings(true, true);
				GMShape shape = Service.LoadGMShapeFile(_datafilePath, false, serialiserSettings);
				if (shape.precision == _precision && shape.hiddenGeometryClipped == _hiddenGeometryClipped)
				{
					bool needsRegeneration = false;
					// A cache with no style groups, or an empty first group, skips this check and
					// is accepted.
					if (shape.styleGroups != null && shape.styleGroups.Count > 0 && shape.styleGroups[0].shapes != null && shape.styleGroups[0].shapes.Count > 0)
					{
						if (shape.styleGroups[0].shapes[0].AALines == null ||shape.styleGroups[0].shapes[0].AALines.Count == 0)
						{
							needsRegeneration = true;
						}
					}

					if (!needsRegeneration)
					{
						(Resource as GMSpriteVector).shape = shape;
						loaded = true;
					}
				}
			}
			catch (Exception)
			{
				StudioConsole.WriteLine("SVG cache file {0} invalid - requires regeneration", _datafilePath);
			}

			return loaded;
		}

		/// <summary>
		/// If the shape has no parsed SVG yet, it parses one synchronously on the caller's thread;
		/// a failed parse calls back at once. The geometry is then built on a thread-pool task that
		/// honours _token. The callback runs on that worker thread with the result and the source
		/// filename. No data file is written here: _datafilePath only reaches Create, whose
		/// _regenerate is false.
		/// </summary>
		public static void RegenerateAsync(GMSprite _sprite, GMShape _shape, string _srcfilename, float _precision, bool _clipHiddenGeometry, string _datafilePath, bool _baseProcessingOnly, 
            System.Threading.CancellationToken _token, Action<bool, string> _onComplete)
		{
			if (_shape == null)
			{
				if (_onComplete != null)
				{
					_onComplete(false, _srcfilename);
				}
				return;
			}

			if (_shape.adapter<GMShapeAdapter>().HasSVGFile() == false)
			{
				bool result = Create(_sprite, _shape, null, _srcfilename, _precision, _clipHiddenGeometry, _datafilePath, false, _baseProcessingOnly);
				if (result == false)
				{
					if (_onComplete != null)
					{
						_onComplete(result, _srcfilename);
					}
					return;
				}
			}

            // Captured by the task's lambda and handed back to _onComplete so the caller can tell
            // which source finished.
            string filename = _srcfilename;
            System.Threading.Tasks.Task.Run(() =>
			{
                bool result = _shape.adapter<GMShapeAdapter>().CreateFromSVG(_precision, _clipHiddenGeometry, _token, _baseProcessingOnly);
				_onComplete(result, filename);
			});

		}

        /// <summary>
        /// Builds into a temporary shape that shares only the SVG document, so the resource's
        /// current geometry stays in use while the worker runs. The result is applied in a
        /// WindowManager.OnPostInput DoOnce handler. The callback is invoked there on both success
        /// and failure.
        /// </summary>
        public void RegenerateAsync(float _precision, bool _clipHiddenGeometry, string _datafilePath,
            System.Threading.CancellationToken _token, Action<bool> _onComplete)
        {
            GMSpriteVector self = Resource as GMSpriteVector;
            if (self.shape == null)
            {
                if (_onComplete != null)
                {
                    _onComplete(false);
                }
                return;
            }

            
            if (self.shape.adapter<GMShapeAdapter>().HasSVGFile() == false)
            {
                // Null buffer and no regeneration: this only parses the frame's first source file
                // so that m_SVGFile is set for the temporary shape.
                bool result = Create(null, _precision, _clipHiddenGeometry, _datafilePath, false);
                if (result == false)
                {
                    if (_onComplete != null)
                    {
                        _onComplete(result);
                    }
                    return;
                }
            }
            GMShape tmpShape = new GMShape();
            // The temporary shape is handed the SVG document by assignment.
            tmpShape.adapter<GMShapeAdapter>().m_SVGFile = self.shape.adapter<GMShapeAdapter>().m_SVGFile;
            System.Threading.Tasks.Task.Run(() =>
                {
                    bool result = tmpShape.adapter<GMShapeAdapter>().CreateFromSVG(_precision, _clipHiddenGeometry, _token, false);


                    WindowManager.OnPostInput.DoOnce(delegate
                    {
                        // transfer over only the shape data not the svg
                        if (result)
                        {
                            // Copies fields onto the existing shape object instead of replacing
                            // it, so the resource keeps its SVG document. Any field not listed
                            // keeps its old value.
                            GMShape sourceShape = self.shape;
                            sourceShape.precision = tmpShape.precision;
                            sourceShape.hiddenGeometryClipped = tmpShape.hiddenGeometryClipped;
                            sourceShape.minX = tmpShape.minX;
                            sourceShape.minY = tmpShape.minY;
                            sourceShape.maxX = tmpShape.maxX;
                            sourceShape.maxY = tmpShape.maxY;
                            sourceShape.triangulated = tmpShape.triangulated;
                            sourceShape.baked = tmpShape.baked;
                            sourceShape.styleGroups = tmpShape.styleGroups;

                            // The sprite is ignored by the project watcher only while the data
                            // file is written, and only when both the sprite and the project were
                            // found.
                            GMSprite sprite = GetAssociatedGMSprite();
                            GMProject project = self.project;
                            if (sprite != null && project != null)
                            {
                                project.Watcher?.IgnoreResource(sprite);
                            }
                            byte[] jsonFileBytes = Code.ToJsonUtf8FileImage(self.shape);
                            FileIO.WriteDataFile(_datafilePath, jsonFileBytes);

                            if (sprite != null && project != null)
                            {
                                project.Watcher?.UnignoreResource(sprite);
                            }
                        }
                        _onComplete(result);
                    });
                });


        }

        /// <summary>
        /// If no SVG has been parsed, it hands off to Create with _regenerate true, which parses
        /// and then calls back into this method. Otherwise the geometry is built synchronously with
        /// no cancellation. The data file is written only on success with a non-null path, so a
        /// null path keeps the result in memory only.
        /// </summary>
        public static bool Regenerate(GMSprite _sprite, GMShape _shape, string _filename, float _precision, bool _clipHiddenGeometry, string _datafilePath, bool _baseProcessingOnly)
		{
			if (_shape.adapter<GMShapeAdapter>().HasSVGFile() == false)
			{
				return Create(_sprite, _shape, null, _filename, _precision, _clipHiddenGeometry, _datafilePath, true, _baseProcessingOnly);				
			}

			bool result = _shape.adapter<GMShapeAdapter>().CreateFromSVG(_precision, _clipHiddenGeometry, System.Threading.CancellationToken.None, _baseProcessingOnly);

			if (result && _datafilePath != null)
			{
                GMProject project = null;
                // It unignores only if this call did the ignoring, so an ignore already held by an
                // outer caller stays in force.
                bool alreadyIgnoring = false;
                if (_sprite != null)
                {
                    project = _sprite.project;
                    alreadyIgnoring = project.Watcher.IsResourceBeingIgnored(_sprite);
                    if (!alreadyIgnoring)
                    {
                        project.Watcher.IgnoreResource(_sprite);
                    }
                }
				
				byte[] jsonFileBytes = Code.ToJsonUtf8FileImage(_shape);

				// The old file is deleted and the folder is created if missing, so writing to a
				// new location works.
				FileIO.DeleteFile(_datafilePath);
				
				// Ensure the folder exists
				string folderpath = FileIO.FolderName(_datafilePath);
				if (!FileIO.CheckFolderExists(folderpath))
				{
					FileIO.CreateFolder(folderpath);
				}

				FileIO.WriteDataFile(_datafilePath, jsonFileBytes);

                if (_sprite != null && !alreadyIgnoring)
                {
                    project.Watcher.UnignoreResource(_sprite);
                }
			}
			return result;
        }

		

		/// <summary>
		/// Rebuilds the resource's shape from the sprite's shared source shape, keyed by the
		/// frame's first source resource file. It returns false with no shape, no frame, no source
		/// files, or no entry yet in sourceGMShapes; CreateVectorCompositeImage is what adds that
		/// entry. It writes the data file like Regenerate.
		/// </summary>
		public bool RegenerateFromSourceShape(string _datafilePath, bool _useSubRegion, float _minX, float _minY, float _maxX, float _maxY)
		{
			GMSpriteVector self = Resource as GMSpriteVector;
			if (self.shape == null)
			{
				return false;
			}

			GMSpriteFrame frame = self.FrameId;
			if (frame == null)
			{
				return false;
			}

            if (frame.sourceResourceFiles == null || frame.sourceResourceFiles.Count == 0)
            {
                return false;
            }

            GMSprite sprite = GetAssociatedGMSprite();

            GMShape sourceShape;
            if (!sprite.sourceGMShapes.TryGetValue(frame.sourceResourceFiles[0], out sourceShape))
            {
                return false;
            }

            bool result = self.shape.adapter<GMShapeAdapter>().BuildShapeFromOtherShape(sourceShape, System.Threading.CancellationToken.None, _useSubRegion, _minX, _minY, _maxX, _maxY);

			if (result && _datafilePath != null)
			{
				GMProject project = sprite.project;
                bool alreadyIgnoring = false;
                if (sprite != null)
                {
                    alreadyIgnoring = project.Watcher.IsResourceBeingIgnored(sprite);
                    if (!alreadyIgnoring)
                    {
                        project.Watcher.IgnoreResource(sprite);
                    }
                }

				byte[] jsonFileBytes = Code.ToJsonUtf8FileImage(self.shape);

				FileIO.DeleteFile(_datafilePath);

				// Ensure the folder exists
				string folderpath = FileIO.FolderName(_datafilePath);
				if (!FileIO.CheckFolderExists(folderpath))
				{
					FileIO.CreateFolder(folderpath);
				}

				FileIO.WriteDataFile(_datafilePath, jsonFileBytes);

                if (sprite != null && !alreadyIgnoring)
                {
                    project.Watcher.UnignoreResource(sprite);
                }
			}
			return result;
		}

        /// <summary>
        /// Checks the same things as RegenerateFromSourceShape, and each failed check calls back
        /// synchronously with false. Unlike CreateFromSourceShape, it does not store the sub-region
        /// on the frame. The cut is built on a worker thread into a temporary shape and applied in
        /// a post-input handler, which writes the data file and then calls back.
        /// </summary>
        public void RegenerateFromSourceShapeAsync(string _datafilePath, bool _useSubRegion, float _minX, float _minY, float _maxX, float _maxY,
            System.Threading.CancellationToken _token, Action<bool> _onComplete)
        {
            GMSpriteVector self = Resource as GMSpriteVector;
            if (self.shape == null)
            {
                if (_onComplete != null)
                {
                    _onComplete(false);
                }
                return;
            }

            GMSpriteFrame frame = self.FrameId;
            if (frame == null)
            {
                if (_onComplete != null)
                {
                    _onComplete(false);
                }
                return;
            }

            if (frame.sourceResourceFiles == null || frame.sourceResourceFiles.Count == 0)
            {
                if (_onComplete != null)
                {
                    _onComplete(false);
                }
                return;
            }


            GMSprite sprite = GetAssociatedGMSprite();

            GMShape srcShape;
            if (!sprite.sourceGMShapes.TryGetValue(frame.sourceResourceFiles[0], out srcShape))
            {
                if (_onComplete != null)
                {
                    _onComplete(false);
                }
                return;
            }

            GMShape tmpShape = new GMShape();
            tmpShape.adapter<GMShapeAdapter>();

            System.Threading.Tasks.Task.Run(() =>
            {
                bool result = tmpShape.adapter<GMShapeAdapter>().BuildShapeFromOtherShape(srcShape, _token, _useSubRegion, _minX, _minY, _maxX, _maxY);


                WindowManager.OnPostInput.DoOnce(delegate
                {
                    // transfer over only the shape data not the svg
                    if (result)
                    {
                        // Copies the same geometry fields as RegenerateAsync onto the existing
                        // shape object.
                        GMShape sourceShape = self.shape;
                        sourceShape.precision = tmpShape.precision;
                        sourceShape.hiddenGeometryClipped = tmpShape.hiddenGeometryClipped;
                        sourceShape.minX = tmpShape.minX;
                        sourceShape.minY = tmpShape.minY;
                        sourceShape.maxX = tmpShape.maxX;
                        sourceShape.maxY = tmpShape.maxY;
                        sourceShape.triangulated = tmpShape.triangulated;
                        sourceShape.baked = tmpShape.baked;
                        sourceShape.styleGroups = tmpShape.styleGroups;

                        GMSprite associatedSprite = GetAssociatedGMSprite();
                        GMProject project = self.project;
                        if (associatedSprite != null && project != null)
                        {
                            project.Watcher?.IgnoreResource(associatedSprite);
                        }
                        byte[] jsonFileBytes = Code.ToJsonUtf8FileImage(self.shape);
                        FileIO.WriteDataFile(_datafilePath, jsonFileBytes);

                        if (associatedSprite != null && project != null)
                        {
                            project.Watcher?.UnignoreResource(associatedSprite);
                        }
                    }
                    _onComplete(result);
                });
            });
        }

        /// <summary>
        /// With no shape, all four outputs are set to zero and it returns false; otherwise it
        /// forwards to the shape adapter.
        /// </summary>
        public bool GetVertexBounds(out float _minx, out float _miny, out float _maxx, out float _maxy)
		{
			GMSpriteVector self = Resource as GMSpriteVector;

			if (self.shape == null)
			{
				_minx = _miny = _maxx = _maxy = 0.0f;
				return false;
			}

			return self.shape.adapter<GMShapeAdapter>().GetVertexBounds(out _minx, out _miny, out _maxx, out _maxy);
		}

		public override void Deleted()
		{
			base.Deleted();
		}

		/// <summary>
		/// Registers CreatePreviewTexture as the resource's preview callback, so the resource can
		/// request preview renders through this adapter.
		/// </summary>
		public GMSpriteVectorAdapter(ResourceBase _res)
		:	base(_res)
		{
			(Resource as GMSpriteVector).CreatePreviewTextureCallback = CreatePreviewTexture;
		}
	}

}
