/*
 * A gadget that draws one tile of a tile set, scaled uniformly and centred in its render area.
 * Binding to an animation or an auto tile set takes the tile set from that object's parent, and
 * the first index in the bound property picks the tile. The tile is cut from the tile set's
 * generated tile map, whose cells carry borders. The tile set is watched so the map is reloaded
 * when its sprite or generated map changes. Index 0 draws nothing; an index with no tile in the
 * generated map draws the invalid texture instead.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using static System.Math;

namespace SolbeTec.Plugins.TileSetEditor;

public class TileSetEditor_TileEditing_TileIcon : GUIBase, IGadget, IImageLoadCompletionListener
{
	protected TextureRef m_invalidtexture = null;
	protected TextureRef m_generatedtexture = null;

	[CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index", default(eCSSMode))]
	public string InvalidTileTexture
	{
		// Returns empty when no invalid texture is loaded; the setter resolves the value as a GUI
		// path first.
		get => m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null ? "" : m_invalidtexture.GetActualTexture().ImageRef.filename;
		set => TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture);
	}

	protected string GeneratedTextureFile
	{
		set => TextureRef.UpdateTextureRef(value, ref m_generatedtexture);
	}

	/// <summary>
	/// Counts map columns from the cell width, which is the tile width plus a border on each side;
	/// a 340 px map with 32 px tiles and 1 px borders gives 340 / 34 = 10. It is at least 1, so
	/// rendering never divides by zero.
	/// </summary>
	protected int TotalGeneratedTileColumns
		=> m_generatedtexture == null
			? 0
			: Max(1, m_generatedtexture.width / (m_tileset.tileWidth + (m_tileset.out_tilehborder << 1)));

	protected GMTileSet m_tileset = null;
	public GMTileSet TileSet
	{
		get => m_tileset;
		set
		{
			// A render is requested even when the same tile set is assigned again.
			RequireRender = true;
			if (m_tileset != value)
			{
				// Stops watching the old set so its changes no longer reload this icon's texture.
				if (m_tileset != null)
					m_tileset.StopWatchingForChange(TileIcon_TileSetChanged);

				m_tileset = value;

				if (m_tileset != null)
				{
					// An empty name is passed when the tile set does not use a generated tile map.
					GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap()
																? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap()
																: "";
					m_tileset.StartWatchingForChange(TileIcon_TileSetChanged);
				}
				else
					GeneratedTextureFile = "";
			}
		}
	}

	private uint m_tileIndex;
	protected uint TileIndex
	{
		get => m_tileIndex;
		set
		{
			m_tileIndex = value;
			RequireRender = true;
		}
	}

	public TileSetEditor_TileEditing_TileIcon()
	{
		StyleName = "tileset_tileicon";

		OnRender.DoEveryTime(TileIcon_RenderTile);
	}

	public override void BindModelObject(IChangeable _obj)
	{
		// Anything that is neither an animation nor an auto tile set leaves TileSet null.
		if (_obj is GMTileAnimation animation)
			TileSet = animation.parent as GMTileSet;
		else
		{
			var autoTileSet = _obj as GMAutoTileSet;
			TileSet = autoTileSet?.parent as GMTileSet;
		}

		base.BindModelObject(_obj);
	}

	public override void UnbindModelObject()
	{
		TileSet = null;

		base.UnbindModelObject();
	}

	protected override void SetFromBoundProperty(object _propertyValue)
	{
		var indices = _propertyValue as List<uint>;
		// Only the first index is shown; a null or empty list gives 0, which draws nothing.
		TileIndex = indices != null && indices.Count > 0 ? indices[0] : 0;
	}

	protected void TileIcon_TileSetChanged(object _sender, string _property)
	{
		// Only the sprite or generated map of the watched tile set can change which map holds the
		// tiles.
		if (_sender == m_tileset && (_property == "spriteId" || _property == "generated_map"))
			GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap()
															? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap()
															: "";
	}

	protected void TileIcon_RenderTile(TimeSpan _delta, rect _renderArea)
	{
		if (m_tileset == null)
			return;

		var imagewidth = m_tileset.tileWidth;
		var imageheight = m_tileset.tileHeight;

		// The smaller of the two axis ratios keeps the whole tile inside the area.
		var renderscale = Min(_renderArea.w / imagewidth, _renderArea.h / imageheight);

		var renderwidth = imagewidth * renderscale;
		var renderheight = imageheight * renderscale;

		// Centres the tile on whole pixels: an area 100 wide holding a tile drawn 64 wide gets an
		// offset of 18.
		var renderx = (float) Floor((_renderArea.w - renderwidth) * 0.5f) + _renderArea.x;
		var rendery = (float) Floor((_renderArea.h - renderheight) * 0.5f) + _renderArea.y;

		rect target = new(renderx, rendery, renderwidth, renderheight, true);

		var index = TileIndex;
		if (m_generatedtexture != null &&
		    index > 0 &&
		    index < m_tileset.tile_count)
		{
			// 1px borders are added to prevent bleeding tiles when they have transparency
			var tilehborder = m_tileset.out_tilehborder;
			var tilevborder = m_tileset.out_tilevborder;
			var totalwidth = imagewidth + (tilehborder << 1);
			var totalheight = imageheight + (tilevborder << 1);
			var totalcols = TotalGeneratedTileColumns;

			// Cells are laid out row by row: with 10 columns, index 23 is column 3, row 2. The
			// region then skips the cell's leading border, so x = 1 + 3 * 34 = 103 for 32 px tiles
			// with 1 px borders.
			var indexx = (int) (index % totalcols);
			var indexy = (int) (index / totalcols);

			rect region = new(
				tilehborder + (indexx * totalwidth),
				tilevborder + (indexy * totalheight),
				imagewidth,
				imageheight,
				true);

			Scene.DrawTexturedQuadRegion(m_generatedtexture, target, region);
		}
		else if (index > 0 && m_invalidtexture != null)
		{
			// The whole invalid texture is drawn into the tile's target area.
			rect region = new(0, 0, m_invalidtexture.width, m_invalidtexture.height, false);
			Scene.DrawTexturedQuadRegion(m_invalidtexture, target, region);
		}
	}

	/// <summary>
	/// Loading, layout and saving go through LayoutManager's generic helpers for this gadget type.
	/// </summary>
	public void Load(XmlElement _node) => LayoutManager.BasicLoad<TileSetEditor_TileEditing_TileIcon>(this, _node);

	public void AddLayout(XmlElement _node, LayoutInstanceID _instance) => LayoutManager.BasicAddLayout<TileSetEditor_TileEditing_TileIcon>(this, _node, _instance, true);

	public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument) => LayoutManager.BasicSave(this, _parentNode, _parentDocument);
}
