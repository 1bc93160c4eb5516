/*
 * Shows a preview of the tiles in the current tile brush. The texture is the tileset's generated
 * tile atlas, and tile indexes outside the tileset get a separate texture. The gadget listens to
 * two sources: change notifications from the bound GMTileSet, and brush and tool events from an
 * editing tool. Either source can update the cached brush, textures and display scale and ask for
 * a redraw. Drawing happens in two render callbacks, with the brush drawn from vertices built
 * every frame.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.MetaData;
using SolbeTec.Resources;
using SolbeTec.Plugins.TileSetEditor;
using static SolbeTec.Resources.GMTileSetAdapter;
using SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes;

namespace SolbeTec.Plugins.TileSetEditor;

[GadgetMetaData(name="TileSetEditor_TileEditing_BrushDisplay")]
public class TileSetEditor_TileEditing_BrushDisplay : GUIBase, IGadget, IImageLoadCompletionListener
{
    #region Properties
    protected TextureRef m_generatedtexture = null;				        //the texture containing the tile atlas to render
    protected TextureRef m_invalidtexture = null;				        //the texture containing the tile atlas indicating invalid tile indexes to render
    protected GMTileSet m_tileset = null;				                //the tileset to modify.
    private ITileSetEditor_TileEditingTool m_editingTool = null;
    private TileBrush m_selectedBrush = null;
    private bool m_displayBrush = false;

	#endregion
	
	#region Textures
    
    protected string GeneratedTextureFile
	{
		// Swaps the atlas texture reference in place; the setter is fed by UpdateTextures.
		set => TextureRef.UpdateTextureRef(value, ref m_generatedtexture);
	}
    
	[CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index", eCSSMode.Style)]
	public string InvalidTileTexture
	{
		get
		{
			// Gives an empty string while no texture is loaded, so readers never see null.
			return (m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null) ? "" : m_invalidtexture.GetActualTexture().ImageRef.filename;
		}
		set
		{
			TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture);
		}
	}

	#endregion Textures

	public GMTileSet TileSet
	{
		get => m_tileset;
		set
		{
			// Unsubscribing the old tileset before subscribing the new one keeps exactly one
			// tileset feeding BrushDisplay_TileSetChanged.
			if (m_tileset != value)
			{
				if (m_tileset != null)
				{
		            m_tileset.StopWatchingForChange(BrushDisplay_TileSetChanged);
				}
				m_tileset = value;
	            if (m_tileset != null)
	            {
		            m_tileset.StartWatchingForChange(BrushDisplay_TileSetChanged);    
	            }

				if (m_editingTool != null)
				{
					// The brush refresh is deferred to after layout, since UpdateDisplayScale
					// reads RenderRect; the tool is checked again because it may be cleared before
					// the callback runs.
					WindowManager.OnPostLayout.DoOnce(() => 
					{
						if (m_editingTool != null)
						{
							BrushDisplay_UpdateBrush(m_editingTool.BrushSelection, m_editingTool.ResizedBrushSelection);
						}
					});
				}
			}
			// Runs even when the tileset is unchanged, so assigning the same value still reloads
			// the atlas.
			UpdateTextures();
		}
	}

	public ITileSetEditor_TileEditingTool EditingTool
	{
		set
		{
			if (m_editingTool != value)
			{
				if (m_editingTool != null)
				{
					m_editingTool.OnBrushSelectionUpdated.Remove(BrushDisplay_UpdateBrush);
					m_editingTool.OnToolSelected.Remove(BrushDisplay_ToolSelected);
				}
				m_editingTool = value;

				// These stay null when the tool is cleared, so the deferred update empties the
				// brush and the tool call hides the display.
				TileBrush sourceBrush = null;
				TileBrush resizedBrush = null;
				ITileSetEditor_TileTool tool = null;
				
				if (m_editingTool != null)
				{
					m_editingTool.OnBrushSelectionUpdated.DoEveryTime(BrushDisplay_UpdateBrush);
					m_editingTool.OnToolSelected.DoEveryTime(BrushDisplay_ToolSelected);

					sourceBrush = m_editingTool.BrushSelection;
					resizedBrush = m_editingTool.ResizedBrushSelection;
					tool = m_editingTool.SelectedTileTool;
				}

				// The brushes were captured when the setter ran, so the deferred call shows that
				// selection even if it changes before layout finishes.
				WindowManager.OnPostLayout.DoOnce(() => 
				{
					BrushDisplay_UpdateBrush(sourceBrush, resizedBrush);
				});
				BrushDisplay_ToolSelected(tool);
			}
		}
	}

    #region BaseClass

    public TileSetEditor_TileEditing_BrushDisplay()
	{
		StyleName = "tileset_brush_preview";

		OnRender.DoEveryTime(BrushDisplay_RenderBackground);
		OnClientRender.DoEveryTime(BrushDisplay_RenderSelected);
	}

	public override void Destroy()
	{
		TileSet = null;
		base.Destroy();
	}

	public override void UnbindModelObject()
	{
		// Clearing TileSet here removes the change watcher from the tileset before it is unbound.
		TileSet = null;
		base.UnbindModelObject();
	}

	public override void BindModelObject(IChangeable _obj)
	{
		var tileset = _obj as GMTileSet;
		// Switching from a tileset to an object that is not one still clears TileSet to null;
		// BoundObject still holds the previous object because the base bind runs afterwards.
		if (tileset != null || BoundObject is GMTileSet)
		{
			TileSet = tileset;
		}
		base.BindModelObject(_obj);
	}

	protected override void SetFromBoundProperty(object _propertyValue)
	{
		TileSet = _propertyValue as GMTileSet;
	}

	protected void BrushDisplay_TileSetChanged(object _sender, string _property)
	{
		// Sprite or atlas changes reload the texture, tile size changes refit the view, and other
		// properties are ignored.
		if (_property == "spriteId" || _property == "generated_map")
		{
			UpdateTextures();
		}
		else if (_property == "tileWidth" || _property == "tileHeight")
		{
            UpdateDisplayScale();
		}
	}

	protected void UpdateTextures()
	{
		if (m_tileset != null && m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap())
		{
			GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap();
		}
		else
		{
			GeneratedTextureFile = "";
		}
		RequireRender = true;
	}

	protected void BrushDisplay_UpdateBrush(TileBrush _sourcebrush, TileBrush _resizedbrush)
	{
		// Only the resized brush is kept for drawing; the source brush is not used here.
		m_selectedBrush = _resizedbrush;
		RequireRender = true;
        UpdateDisplayScale();
	}

	protected void BrushDisplay_ToolSelected(ITileSetEditor_TileTool _tool)
	{
		// With no tool, or a tool that does not use the selected brush, the preview draws nothing.
		m_displayBrush = (_tool != null) ? _tool.UsesSelectedBrush : false;
		RequireRender = true;
	}
	#endregion

	/// <summary>
	///     Render function for showing the tiles of the selected brush
	/// </summary>
	public void BrushDisplay_RenderSelected(TimeSpan _delta, rect _renderArea)
	{
		if (m_displayBrush && TileSet != null && m_selectedBrush != null)
		{
			// Positions are in tileset pixels from (0,0); no fitting to the gadget happens here,
			// as UpdateDisplayScale works that out.
			int tileWidth = m_tileset.tileWidth;
			int tileHeight = m_tileset.tileHeight;

			#region setup additional verts from selected tiles
			TileBrush selectedTileBrush = m_selectedBrush;
			int brushWidth = selectedTileBrush?.Width ?? 1;
			int brushHeight = selectedTileBrush?.Height ?? 1;
			// Buffers are sized for every cell of the brush, even though unused and empty cells
			// add no vertices.
			int numVerts = brushWidth * brushHeight * 6; //6 coords per tile square

			int tileCount = m_tileset.tile_count;
			#endregion

			if (m_generatedtexture != null && selectedTileBrush != null && numVerts > 0)
			{
				int tileXBoarder = m_tileset.out_tilehborder;
				int tileYBoarder = m_tileset.out_tilevborder;

				// Each atlas cell is a tile plus a border on each side, so tileUG and tileVH are
				// the UV stride between cells. For example, a 256px-wide atlas with 16px tiles and
				// 2px borders holds 256/20 = 12 cells per row.
				float tileU = tileWidth / (float)m_generatedtexture.width;	//u-unit on texture for a single tile
           		float tileV = tileHeight / (float)m_generatedtexture.height;//v-unit on texture for a single tile	
				float tileG = tileXBoarder / (float)m_generatedtexture.width;
				float tileH = tileYBoarder / (float)m_generatedtexture.height;
				float tileUG = tileU + tileG * 2f;
				float tileVH = tileV + tileH * 2f;
           		int AtlasNumCells = Math.Max(1, m_generatedtexture.width / (tileWidth + tileXBoarder * 2));		//how many cells in the atlas per column

				#region Used Selected tile verts	

				PrimitiveBuilder<VertexFormatXYCUV> primativeBuilder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, numVerts, "BrushDisplay::RenderSelected").SetTexture1(m_generatedtexture);
				PrimitiveBuilder<VertexFormatXYCUV> invalidTextureBuilder = (m_invalidtexture != null)? new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, numVerts, "BrushDisplay::RenderInvalidSelected").SetTexture1(m_invalidtexture) : null;

				Colour white = Colour.White;
				for (int ncol = 0; ncol < brushWidth; ncol++)
				{
					for (int nrow = 0; nrow < brushHeight; nrow++)
					{
						if (selectedTileBrush.IsTileUsed(ncol, nrow))
						{
							uint cellidx = selectedTileBrush[ncol, nrow];
							// The raw brush value holds flip, mirror and rotate flags as well as
							// the index, which is why cellidx is kept for the flag tests below.
							uint cellindex = TileMap.GetTileIndex(cellidx);

							float fromX = ncol * tileWidth;
							float fromY = nrow * tileHeight;
							float toX = (fromX + tileWidth);
							float toY = (fromY + tileHeight);
		           	        // Index 0 is skipped, so those cells stay as background.
		           	        if (cellindex > 0)	//some how checks if we are indexing the tile background 	
		                    {
								if (cellindex < tileCount)
								{
									// With 12 cells per row, index 13 lands in column 1, row 1,
									// giving fromU = (2 + 20)/256 and toU = fromU + 16/256.
									float fromU = tileG + (cellindex % AtlasNumCells) * tileUG;
									float toU = fromU + tileU;
									float fromV = tileH + (cellindex / AtlasNumCells) * tileVH;
									float toV = fromV + tileV;
									//for invalid tileids, and also the first tile in a tileset (we are assuming its an empty background) dont render over them

									if (TileMap.IsTileFlipped(cellidx))
									{//flip pars
										// Flip and mirror swap the UV bounds before rotation, so
										// both apply inside the rotated mapping as well.
										float tempV =  fromV;
										fromV = toV;
										toV = tempV;
									}
									if (TileMap.IsTileMirrored(cellidx))
									{//mirror pars
										float tempU =  fromU;
										fromU = toU;
										toU = tempU;
									}
									if (TileMap.IsTileRotated(cellidx))
									{//rotate pars 90 deg
										#region TriRight
										// The top-left corner samples (fromU,toV) and the others
										// follow round, which turns the tile image a quarter turn
										// on the quad.
										primativeBuilder.AddXYCUV(fromX, fromY, white, fromU, toV);
										primativeBuilder.AddXYCUV(toX, fromY, white, fromU, fromV);
										primativeBuilder.AddXYCUV(toX, toY, white, toU, fromV);
										#endregion

										#region TriLeft
										primativeBuilder.AddXYCUV(toX, toY, white, toU, fromV);
										primativeBuilder.AddXYCUV(fromX, toY, white, toU, toV);
										primativeBuilder.AddXYCUV(fromX, fromY, white, fromU, toV);
										#endregion
									}
									else
									{
										#region TriRight
										primativeBuilder.AddXYCUV(fromX, fromY, white, fromU, fromV);
										primativeBuilder.AddXYCUV(toX, fromY, white, toU, fromV);
										primativeBuilder.AddXYCUV(toX, toY, white, toU, toV);
										#endregion

										#region TriLeft
										primativeBuilder.AddXYCUV(toX, toY, white, toU, toV);
										primativeBuilder.AddXYCUV(fromX, toY, white, fromU, toV);
										primativeBuilder.AddXYCUV(fromX, fromY, white, fromU, fromV);
										#endregion
									}
								}
								else if (invalidTextureBuilder != null)	//then its an invalid tile index
								{
									#region TriRight
									// Invalid indexes stretch the whole invalid texture (UV 0 to
									// 1) over the cell; when no invalid texture is set, they are
									// skipped.
									invalidTextureBuilder.AddXYCUV(fromX, fromY, white, 0, 0f);
									invalidTextureBuilder.AddXYCUV(toX, fromY, white, 1f, 0f);
									invalidTextureBuilder.AddXYCUV(toX, toY, white, 1f, 1f);
									#endregion

									#region TriLeft
									invalidTextureBuilder.AddXYCUV(toX, toY, white, 1f, 1f);
									invalidTextureBuilder.AddXYCUV(fromX, toY, white, 0f, 1f);
									invalidTextureBuilder.AddXYCUV(fromX, fromY, white, 0f, 0f);
									#endregion
								}
				           	}
						}
					}
				}
				// Both builders are ended, even when they received no vertices.
				primativeBuilder.End(true);
				invalidTextureBuilder?.End(true);
				#endregion Used Selected tile verts	
			}
		}
	}

	/// <summary>
	///     OnRender callback used to render the background in the content colour.
	/// </summary>
	protected void BrushDisplay_RenderBackground(TimeSpan _delta, rect _renderArea)
	{
		// Drawn only when the content colour is not zero and the tileset has a sprite.
		if (ContentColour.Value != 0 && TileSet != null && TileSet.spriteId != null)
		{
			Scene.DrawTexturedQuadRegion(Frame.FrameTexture, _renderArea, new rect(0, 0, _renderArea.w, _renderArea.h), ContentColour);
		}
	}

	protected void UpdateDisplayScale()
	{
		//calculate how to fit selected tile dimensions in the display region.
		if (m_selectedBrush != null && m_tileset != null)
		{
			// Despite the names, tileWidth and tileHeight hold the brush size in tiles and
			// brushWidth and brushHeight the tile size in pixels; the products are the brush size
			// in pixels.
			int tileWidth = m_selectedBrush.Width;
			int tileHeight = m_selectedBrush.Height;
			int brushWidth = m_tileset.tileWidth;
			int brushHeight = m_tileset.tileHeight;
		    rect renderRect = RenderRect;
			// These are float divisions, so the scale may be fractional, e.g. 100px over 48px
			// gives about 2.08, and drops below 1 when the brush is larger than the area.
			float xscale = renderRect.w / (float)(brushWidth * tileWidth);
			float yscale = renderRect.h / (float)(brushHeight * tileHeight);
			// The smaller axis scale is used so the whole brush fits. For a 3×2 brush of 16px
			// tiles in a 100×50 area, the scales are 100/48 ≈ 2.08 and 50/32 = 1.5625, so 1.5625
			// wins.
			xscale = Math.Min(xscale, yscale);

            float renderWidth = (brushWidth * tileWidth) * xscale;
            float renderHeight = (brushHeight * tileHeight) * xscale;

            Layout.ClipScale = xscale;
            // The offsets are worked out in unscaled units. In the example, the inverse is 0.64
            // and the fitted size is 75×50, so ClipOffsetX = -(100-75)*0.5*0.64 = -8 and
            // ClipOffsetY = 0, which centres the brush.
            xscale = 1f / xscale;
            Layout.ClipOffsetX = -(renderRect.w - renderWidth) * 0.5f * xscale;
            Layout.ClipOffsetY = -(renderRect.h - renderHeight) * 0.5f * xscale;
		}
	}

	#region GUI
	public void Load(System.Xml.XmlElement _node)
	{
		LayoutManager.BasicLoad<TileSetEditor_TileEditing_BrushDisplay>(this, _node);
	}

	public void AddLayout(System.Xml.XmlElement _node, LayoutInstanceID _instance)
	{
		LayoutManager.BasicAddLayout<TileSetEditor_TileEditing_BrushDisplay>(this, _node, _instance, true);
	}

	public System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _parentDocument)
	{
		return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
	}
	#endregion
}
