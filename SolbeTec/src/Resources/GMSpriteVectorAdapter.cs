/*
 * Handles a sprite image whose content is a vector shape parsed from SVG: copying it, drawing
 * previews, and building or loading the shape. Create parses the SVG from a buffer or from the
 * frame's first renderer file and, unless told not to, calls Regenerate. Regenerate builds the
 * shape at a given precision and saves it as JSON at a data file path. LoadFromCache reads that
 * file back only when its precision matches. RegenerateAsync builds into a separate shape on a
 * worker task and then copies the result into the live shape on the window manager's post-input
 * pass. Both writers tell the project watcher to ignore the parent sprite while the file is
 * written.
 */
using System.Collections.Generic;
using System.Threading;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.Sequences.Render;
using SolbeTec.Sequences;
using System.Threading.Tasks;

namespace SolbeTec.Resources
{
	public class GMSpriteVectorAdapter : GMSpriteImageAdapter
	{
		public GMSpriteVectorAdapter( ResourceBase _res ) : base( _res )
		{
		}

		public GMShape Shape
		{
			get
			{
				// Expects the resource to be a GMSpriteVector; with any other resource the cast
				// gives null and the property access throws.
				GMSpriteVector spriteVector = Resource as GMSpriteVector;
				return spriteVector.shape;
			}
		}

		/// <summary>
		/// Gives null unless the image has a frame whose parent is a GMSprite.
		/// </summary>
		public GMSprite GetAssociatedGMSprite()
		{
			GMSpriteVector image = Resource as GMSpriteVector;
			GMSprite sprite = null;
			if ( image != null &&
				image.FrameId != null )
			{
				GMSpriteFrame frame = image.FrameId;
				if ( frame.parent != null && frame.parent is GMSprite )
				{
					sprite = frame.parent as GMSprite;
				}
			}
			return sprite;
		}

		public override void CopyFrom( GMSpriteImage _from )
		{
			GMSpriteVector dest = Resource as GMSpriteVector;
			// Exact runtime types must match; on a mismatch the destination is left as it was.
			if ( _from.GetType() != dest.GetType() )
			{
				Log.WriteLine( eLog.Critical, "Type mismatch between sprite image source and destination" );
				return;
			}

			GMSpriteVector source = (GMSpriteVector)_from;
			if ( source.shape == null )
			{
				dest.shape = null;
			}
			else
			{
				// The destination gets the result of Duplicate, not the source's own shape
				// reference.
				dest.shape = source.shape.Duplicate( false, null ) as GMShape;
			}
		}

		public TextureRef CreatePreviewTexture( int _width, int _height )
		{
			GMSpriteVector spriteVec = Resource as GMSpriteVector;
			// The target is made before the null check, so an image with no shape still returns a
			// target of the requested size.
			TextureRef texRef = TextureManager.CreateRenderTarget( new ImageRef( _width, _height ) );
			GMShape shape = spriteVec.shape;
			if ( shape == null )
			{
				return texRef;
			}

			// These states change only around the draw and are set again after PopRenderTarget, so
			// the push, draw and pop must stay between the two blocks.
			States.Set( eRenderState.CullMode, 1 );
			States.Set( eRenderState.ZFunc, 1 );
			States.Set( eRenderState.ZWriteEnable, 0 );
			States.Set( eRenderState.AlphaBlendEnable, 0 );

			Scene.PushRenderTarget( texRef, true );
			// The view matrix is built for the rectangle from (0, 0) to (_width, _height).
			Matrix4 viewMatrix = shape.adapter<GMShapeAdapter>().GetUniformViewMatrix( 0, 0, _width, _height );
			ColorTransform defaultTransform = new ColorTransform();
			ShapeRenderer.DrawShape( shape, viewMatrix, defaultTransform, true, false );
			Scene.PopRenderTarget();

			States.Set( eRenderState.CullMode, 4 );
			States.Set( eRenderState.ZFunc, 4 );
			States.Set( eRenderState.ZWriteEnable, 5 );
			States.Set( eRenderState.AlphaBlendEnable, 5 );

			return texRef;
		}

		public override TextureRef GetTexture()
		{
			GMSpriteVector image = Resource as GMSpriteVector;
			GMSpriteFrame frame = image.FrameId;
			GMSprite sprite = frame?.parent as GMSprite;

			// The preview is sized to the parent sprite, so without a frame whose parent is a
			// GMSprite there is no texture, as for an image with no frame.
			if ( sprite == null )
			{
				return null;
			}
			// For example, a 64x32 parent sprite gives a 64x32 preview.
			return CreatePreviewTexture( sprite.width, sprite.height );
		}

		public bool Create( byte[] _buffer, float _precision, string _datafilePath, bool _regenerate = true )
		{
			GMSpriteVector spriteVec = Resource as GMSpriteVector;
			GMSpriteFrame frame = spriteVec.FrameId;
			if ( frame == null )
			{
				return false;
			}

			// Even when a buffer is given, the frame must list a renderer file; only the first
			// path is parsed when there is no buffer.
			List<string> fileList = frame.adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath( eSpriteAssociatedFile.Renderer );
			if ( fileList.Count == 0 )
			{
				return false;
			}

			if ( spriteVec.shape == null )
			{
				// An empty shape is made so that the parse has a target.
				spriteVec.shape = new GMShape();
			}

			bool success = false;
			if ( _buffer != null )
			{
				success = spriteVec.shape.adapter<GMShapeAdapter>().ParseSVG( _buffer );
			}
			else
			{
				success = spriteVec.shape.adapter<GMShapeAdapter>().ParseSVG( fileList[0] );
			}

			// Regenerate the shape if & when required (GXC-9880)
			if ( success && _regenerate)
			{
				success = Regenerate( _precision, _datafilePath );
			}

			return success;
		}

		public bool LoadFromCache( string _datafilePath, float _precision )
		{
			// No data from the file means no cache, and the caller gets false.
			byte[] bytes = FileIO.ReadDataFile( _datafilePath );

			if ( bytes == null )
			{
				return false;
			}

			bool success = false;
			try
			{
				GMShape importedShape = YYPSerialiser.Service.LoadGMShapeFile( bytes, _datafilePath );
				// Precision must match exactly; a cache built at 0.5 is rejected when 0.25 is
				// asked for.
				if ( importedShape.precision == _precision )
				{
					bool testAALine = false;

					// A cache whose first shape in its first style group has no AA lines is
					// rejected; a cache with no style groups or shapes passes this test.
					if ( importedShape.styleGroups != null && importedShape.styleGroups.Count > 0 && importedShape.styleGroups[0].shapes != null &&
						importedShape.styleGroups[0].shapes.Count > 0 )
					{
						if ( importedShape.styleGroups[0].shapes[0].AALines == null || importedShape.styleGroups[0].shapes[0].AALines.Count == 0 )
						{
							testAALine = true;
						}
					}

					if ( !testAALine )
					{
						( Resource as GMSpriteVector ).shape = importedShape;
						success = true;
					}
				}
			}
			catch ( System.Exception )
			{
				// Any load failure is reported and treated as an invalid cache, so the result
				// stays false.
				StudioConsole.WriteLine( "SVG cache file {0} invalid - requires regeneration", _datafilePath );
			}

			return success;
		}

		public void RegenerateAsync( float _precision, string _datafilePath, CancellationToken _token, System.Action<bool> _onComplete )
		{
			GMSpriteVector self = Resource as GMSpriteVector;
			if ( self.shape == null )
			{
				_onComplete?.Invoke( false );
				return;
			}

			if ( !self.shape.adapter<GMShapeAdapter>().HasSVGFile() )
			{
				// If the shape doesn't have an SVG file we need to create it, as opposed to redregenerate it
				// we specify false for 'regenerate', as we include that in the task we start when we complete the SVG
				// parsing.
				bool svgOk = Create( null, _precision, _datafilePath, false );
				if(!svgOk)
				{
					_onComplete?.Invoke( svgOk );
					return;
				}
			}

			// Copy the current shape to avoid the UI freezing
			GMShape tmpShape = new GMShape();

			// Only the SVG file reference is copied into a new shape, so the worker builds into
			// that shape and leaves the live one untouched.
			tmpShape.adapter<GMShapeAdapter>().m_SVGFile = self.shape.adapter<GMShapeAdapter>().m_SVGFile;

			Task.Run( () =>
			{
				bool success = tmpShape.adapter<GMShapeAdapter>().CreateFromSVG( _precision, _token );

				// The results go into the live shape on the post-input pass, not on the worker
				// task.
				WindowManager.OnPostInput.DoOnce( () =>
				{
					if ( success )
					{
						// Fields are copied into the existing shape object instead of replacing
						// it, so anything holding self.shape sees the new data.
						GMShape shape = self.shape;

						shape.precision = tmpShape.precision;
						shape.minX = tmpShape.minX;
						shape.minY = tmpShape.minY;
						shape.maxX = tmpShape.maxX;
						shape.maxY = tmpShape.maxY;
						shape.triangulated = tmpShape.triangulated;
						shape.baked = tmpShape.baked;
						shape.styleGroups = tmpShape.styleGroups;

						GMSprite parentSprite = GetAssociatedGMSprite();
						GMProject ownerProject = self.project;

						if ( parentSprite != null && ownerProject != null )
						{
							// The parent sprite is ignored by the project watcher only while the
							// cache file is written, and unignored right after.
							ownerProject.Watcher?.IgnoreResource( parentSprite );
						}

						byte[] jsonBytes = Code.ToJsonUtf8FileImage( self.shape );
						FileIO.WriteDataFile( _datafilePath, jsonBytes );

						if ( parentSprite != null && ownerProject != null )
						{
							ownerProject.Watcher?.UnignoreResource( parentSprite );
						}
					}

					// Runs whether or not the build worked, with success false when CreateFromSVG
					// failed.
					_onComplete?.Invoke( success );
				} );
			} );
		}

		public bool Regenerate( float _precision, string _datafilePath )
		{
			GMSpriteVector spriteVec = Resource as GMSpriteVector;
			if ( spriteVec.shape == null )
			{
				return false;
			}

			bool success = false;
			if ( !spriteVec.shape.adapter<GMShapeAdapter>().HasSVGFile() )
			{
				// Create parses the SVG and then, with _regenerate left true, calls back into
				// Regenerate to build and save.
				return Create( null, _precision, _datafilePath );
			}

			if ( spriteVec.shape == null )
			{
				return false;
			}

			success = spriteVec.shape.adapter<GMShapeAdapter>().CreateFromSVG( _precision, CancellationToken.None );
			if ( success)
			{
				GMSprite parentSprite = GetAssociatedGMSprite();
				GMProject ownerProject = spriteVec.project;

				if ( parentSprite != null && ownerProject != null )
				{
					ownerProject.Watcher?.IgnoreResource( parentSprite );
				}

				byte[] jsonBytes = Code.ToJsonUtf8FileImage( spriteVec.shape );
				// The old file is deleted and its folder created if needed before the new JSON is
				// written.
				FileIO.DeleteFile( _datafilePath );

				string folderName = FileIO.FolderName( _datafilePath );
				if ( !FileIO.CheckFolderExists( folderName ) )
				{
					FileIO.CreateFolder( folderName );
				}
				FileIO.WriteDataFile( _datafilePath, jsonBytes );

				if ( parentSprite != null && ownerProject != null )
				{
					ownerProject.Watcher?.UnignoreResource( parentSprite );
				}
			}

			return success;
		}

		public bool GetVertexBounds( out float _minx, out float _miny, out float _maxx, out float _maxy )
		{
			GMSpriteVector spriteVec = Resource as GMSpriteVector;
			if ( spriteVec.shape == null )
			{
				// With no shape, all bounds are zero and the result is false.
				_minx = _miny = _maxx = _maxy = 0.0f;
				return false;
			}

			return spriteVec.shape.adapter<GMShapeAdapter>().GetVertexBounds( out _minx, out _miny, out _maxx, out _maxy );
		}

		public override void Deleted()
		{
			base.Deleted();
		}
	}
}
