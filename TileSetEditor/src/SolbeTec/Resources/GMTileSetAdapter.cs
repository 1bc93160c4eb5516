/*
 * Adapts a tileset resource for the editor and keeps a reference-counted image of its generated
 * tile map. UpdateGeneratedTileMap reuses or loads that image, writes pixel data, updates the
 * column count, tile count and animation frames, and raises "generated_map". The save command
 * later writes the image, or deletes the file when the tileset has no sprite frames. The
 * constructor subscribes to resource changes. PostDeserialise records the loaded sprite, so later
 * sprite changes are compared against it.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SolbeTec.Core.MVVM;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Notification;
using SolbeTec.GUI.Styles;
using SolbeTec.Project.Lock;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Serialisers;
using SolbeTec.Threading;

using Stream = System.IO.Stream;

namespace SolbeTec.Resources
{
	public class GMTileSetAdapter : IDEResourceAdapter
	{
		/// <summary>
		/// The last sprite seen, so that export-state updates and icon changes happen only when
		/// spriteId really changes.
		/// </summary>
		private GMSprite m_spriteId;

		public ImageRef ImageRef { get; private set; }

		public override string iconPath
		{
			get
			{
				GMTileSet self = (GMTileSet)Resource;
				if (self.spriteId?.iconFile != null)
				{
					return self.spriteId.iconFile;
				}

				return base.iconPath;
			}
		}

		public void UpdateGeneratedTileMap(int _width, int _height, uint[] _data, int _tileCount)
		{
			String path = MacroExpansion.Expand(this.GeneratedTileMap());
			// Releases the held image when its filename no longer matches the expanded path, so
			// that an image for the new path gets loaded.
			if (this.ImageRef != null && this.ImageRef.filename != path)
			{
				this.ImageRef.DecRefCount();
				this.ImageRef = null;
			}

			ImageRef imageRef = this.ImageRef ?? ImageManager.Load(GeneratedTileMap());
			if (imageRef != null)
			{
				imageRef.UpdateData(_width, _height, _data, null);
				// The reference count is raised only when an image is newly adopted, so one
				// reference is held per ImageRef.
				if (this.ImageRef == null)
				{
					this.ImageRef = imageRef;
					this.ImageRef.IncRefCount();
				}

				{
					var resource = ((GMTileSet)Resource);
					// Integer division by the bordered tile width: a width of 340 with tileWidth
					// 16 and border 2 gives 340 / 20 = 17 columns.
					resource.out_columns = _width / (resource.out_tilehborder * 2 + resource.tileWidth);
					resource.tile_count = _tileCount;
					resource.tileAnimation.RegenerateFrameData(resource);
				}
			}

			// During a save, the change is raised again once the save finishes, in addition to the
			// immediate raise below.
			if (((GMTileSet)this.Resource)?.project?.isSaving == true)
			{
				IDE.OnProjectSaved.DoOnce((_success, _serialiseException) =>
				{
					this.Throw_Change("generated_map", null);
				});
			}

			this.Throw_Change("generated_map", null);
		}

		public bool UseGeneratedTileMap()
		{
			// A generated map is used only when the sprite has at least one frame.
			return ((GMTileSet)Resource).spriteId != null && 0 < ((GMTileSet)Resource).spriteId.frames.Count;
		}

		public string GeneratedTileMap()
		{
			GMTileSet tileset = ((GMTileSet)Resource);
			return RalvoVel.Combine(RalvoVel.GetDirectoryName(tileset.project.pathToYYP), tileset.GetDirectory(), tileset.GetTilesetPath());
		}

		public void RetrieveOutputTextureLayout(int _sw, int _sh, out Int32 _columns, out Int32 _rows, out Int32 _tiles)
		{
			GMTileSet tileset = (GMTileSet) Resource;

			int width = tileset.tileWidth;
			int height = tileset.tileHeight;
			// Adding one separation makes up for the last tile having no gap after it. For
			// example, sw 100, offset 0, separation 2 and width 16 give (100 + 2) / 18 = 5
			// columns. The result is never below 1.
			_columns = Math.Max(1, (_sw - tileset.tilexoff + tileset.tilehsep) / (width + tileset.tilehsep));
			_rows = Math.Max(1, (_sh - tileset.tileyoff + tileset.tilevsep) / (height + tileset.tilevsep));

			// adjust for tile borders
			int out_tilew = width + tileset.out_tilehborder * 2;
			int out_tileh = height + tileset.out_tilevborder * 2;
			_tiles = _columns * _rows;
			// Make output sheet dimensions roughly square
			bool landscape = out_tilew > out_tileh;
			int max = landscape ? out_tilew : out_tileh;
			// For 20 tiles of 20x20 output size: not landscape, max is 20, mid = ceil(sqrt(8000) /
			// 20) = 5, and short_ = ceil(20 / 5) = 4, giving 4 columns and 5 rows.
			int mid = (int) Math.Ceiling((Math.Sqrt((double) _tiles * out_tilew * out_tileh) / max));
			int short_ = (int) Math.Ceiling((double) _tiles / mid);
			// expand to fit tiles
			_columns = landscape ? mid : short_;
			_rows = landscape ? short_ : mid;
		}

		public GMTileSetAdapter(ResourceBase _res) : base(_res)
		{
			((GMTileSet)Resource).StartWatchingForChange(Self_OnChanged);
		}

		private void Self_OnChanged(object _sender, String _propertyName)
		{
			switch (_propertyName)
			{
				case "spriteId":
					{
						GMTileSet self = ((GMTileSet)Resource);
						GMSprite prev = m_spriteId;
						this.m_spriteId = self.spriteId;
					
						{
							GMSprite current = m_spriteId;
							if (current != prev)
							{
								prev?.ExportStateUpdated();

								if (current != null)
								{
									current.ExportStateUpdated();

									// Non-raster sprites trigger a warning, but they are still
									// accepted.
									if (current.type != eGMSpriteType.RASTER)
									{
										MessageDialog.ShowWarning("SpriteTilesetVectorWarningTitle", "SpriteTilesetVectorWarning");
									}
								}

								// The icon comes from the sprite's iconFile, so any sprite change
								// is announced as an iconPath change.
								this.Throw_Change("iconPath");
							}
						}
					}
					break;
			
				case "spriteNoExport":
					{
						GMTileSet self = ((GMTileSet)Resource);
						GMSprite spriteAsset = self.spriteId;
						// The tileset's no-export flag affects its sprite, so the sprite is told
						// to refresh its export state.
						spriteAsset?.ExportStateUpdated();
					}
					break;
			}
		}

		public override void PostDeserialise(GMProject _project)
		{
			GMTileSet ts = (GMTileSet) Resource;

			// Set before the base call, so the first spriteId change compares against the loaded
			// sprite.
			m_spriteId = ts.spriteId;

			base.PostDeserialise(_project);
		}
		
		public override IEnumerable<IExecutableCommand> GetSaveCommands()
		{
			GMTileSet tileset = (GMTileSet)Resource;

			// The delegate runs when the command executes, so it reads ImageRef and the sprite
			// state at save time.
			yield return ExecutableCommand.Of("GMTileSetAdapter -- save " + tileset.name, delegate
			{
				String path = MacroExpansion.Expand(GeneratedTileMap());
				if (UseGeneratedTileMap())
				{
					if (ImageRef != null)
					{
						SaveHelper.SaveImageRef(path, ImageRef);
					}
				}
				else
				{
					// With no sprite frames, any generated map left on disk is deleted.
					FileIO.DeleteFile(path);
				}
			});

			yield break;
		}
	}
}
