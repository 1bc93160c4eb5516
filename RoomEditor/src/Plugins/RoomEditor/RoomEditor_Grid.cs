/*
 * Draws the room editor grid overlay and keeps its visibility, snap, spacing and colour in a
 * GridSettings object. Spacing comes from the bound layer or, when none is bound, the selected UI
 * layer; a tile layer's tile size overrides it, and the layer's x/y offset moves the gadget.
 * Changes come in from the zoom widget's toggle button, the settings popup, module-wide preference
 * changes and layer change notifications. Most of these paths end in UpdateProperties or
 * ThrowGridChanged, which request a redraw and notify OnGridChanged listeners. Settings are loaded
 * from a cache key or the room XML layout and stored back to the cache on Destroy.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor;

public class RoomEditor_Grid : GUIBase
{
	public delegate void GridChangedEvent(RoomEditor_Grid _grid);

	/// <summary>
	/// Layer whose gridX/gridY supply the spacing; the setter moves the change subscription from
	/// the old layer to the new one, and assigning the same layer does nothing.
	/// </summary>
	private GMRLayer m_boundLayer;

	/// <summary>
	/// Settings popup gadgets, held once the popup opens so the SnapToGrid setter can sync its
	/// checkbox; null until then.
	/// </summary>
	private ZoomWidget.GridSettings m_settingsgadgets;

	private GridSettings m_gridSettings;

	private Button m_gridToggle;

	[CSS("min_pixel_spacing", "The minimum pixels between grid row/columns for it to render", eCSSMode.Style)]
	public int MinSpacing { get; set; }

	public GMRLayer BoundLayer
	{
		get
		{
			return m_boundLayer;
		}
		set
		{
			if (value != m_boundLayer)
			{
				if (m_boundLayer != null)
				{
					m_boundLayer.StopWatchingForChange(Layer_OnChanged);
				}
				m_boundLayer = value;
				if (m_boundLayer != null)
				{
					m_boundLayer.StartWatchingForChange(Layer_OnChanged);
				}
				UpdateProperties();
			}
		}
	}

	public bool DisplayGrid
	{
		get
		{
			return m_gridSettings.DisplayGrid;
		}
		set
		{
			// Goes through the toggle handler so the button state and the disabled flag follow the
			// new value.
			Grid_OnGridToggled(value);
		}
	}

	/// <summary>
	/// Snap flag used while the UI folder is selected; a changed value is saved to user preferences
	/// at once, and writing the current value skips the save.
	/// </summary>
	private bool UISnapToGrid
	{
		get
		{
			return RoomEditorModule.RoomEditorSettings.UIGridSnap;
		}
		set
		{
			if (value != UISnapToGrid)
			{
				RoomEditorModule.RoomEditorSettings.UIGridSnap = value;
				PreferencesManager.Set("cloud.Room Editor.UILayers.gridSnap", RoomEditorModule.RoomEditorSettings.UIGridSnap);
				PreferencesManager.Save("${user_directory}", true);
			}
		}
	}

	public bool SnapToGrid
	{
		get
		{
			// Snap only counts while the grid is shown: snap on with the grid hidden returns
			// false.
			return (RoomEditorModule.IsUIFolderSelected ? UISnapToGrid : m_gridSettings.SnapToGrid) && m_gridSettings.DisplayGrid;
		}
		set
		{
			if (RoomEditorModule.IsUIFolderSelected)
			{
				UISnapToGrid = value;
			}
			else
			{
				m_gridSettings.SnapToGrid = value;
			}
			if (m_settingsgadgets != null)
			{
				m_settingsgadgets.SnapToGrid.Checked = value;
			}
			// Turning snap on also shows the grid, which raises the change through
			// UpdateProperties; turning it off raises the change directly.
			if (value)
			{
				DisplayGrid = true;
			}
			else
			{
				ThrowGridChanged();
			}
		}
	}

	public int XSpacing => m_gridSettings.XSpacing;

	public int YSpacing => m_gridSettings.YSpacing;

	public WeakEventStruct<GridChangedEvent> OnGridChanged = new WeakEventStruct<GridChangedEvent>();

	public RoomEditor_Grid(ZoomWidget _zoomWidget)
		: base("room_grid")
	{
		OnRender.DoEveryTime(Grid_Render);
		RoomEditorModule.OnGridSettingsChanged.DoEveryTime(Grid_PreferencesChanged);
		m_gridSettings = new GridSettings(RoomEditorModule.RoomEditorSettings.GridDisplaySettings);
		UpdateProperties();
		if (_zoomWidget != null)
		{
			m_gridToggle = _zoomWidget.GridToggleButton;
			_zoomWidget.OnGridSettingsOpened.DoEveryTime(Grid_OnGridSettingsOpened);
			if (m_gridToggle != null)
			{
				m_gridToggle.Pressed = m_gridSettings.DisplayGrid;
				m_gridToggle.OnButtonStateChange.DoEveryTime(Grid_OnGridToggled);
			}
		}
		MinSpacing = 10;
		base.StyleName = "room_editor_grid";
	}

	public override void Destroy()
	{
		base.Destroy();
		RoomEditorModule.OnGridSettingsChanged.Remove(Grid_PreferencesChanged);
		// Stores the current settings under the key built by GridSettingsKey so a later grid with
		// the same key can reload them.
		GridSettingsCache.StoreSettings(m_gridSettingsKey, m_gridSettings);
	}

	protected void ThrowGridChanged()
	{
		// A redraw is requested even when no listener is attached.
		base.RequireRender = true;
		if (OnGridChanged.HasListeners)
		{
			OnGridChanged.Throw(this);
		}
	}

	protected void Grid_PreferencesChanged(GridSettings _newsettings)
	{
		// Spacing is read again from the layers after replacing the settings, so a bound or
		// selected layer's spacing wins over the incoming values.
		m_gridSettings = new GridSettings(_newsettings);
		UpdateProperties();
		if (m_gridToggle != null)
		{
			m_gridToggle.Pressed = m_gridSettings.DisplayGrid;
		}
	}

	protected void Grid_OnGridToggled(bool _state)
	{
		m_gridSettings.DisplayGrid = _state;
		// Compared first so a call that came from the button does not write the same state back to
		// it.
		if (m_gridToggle != null && m_gridToggle.Pressed != _state)
		{
			m_gridToggle.Pressed = _state;
		}
		UpdateProperties();
	}

	protected void Grid_OnGridSettingsOpened(ZoomWidget.GridSettings _gridSet)
	{
		m_settingsgadgets = _gridSet;
		// Opening the settings popup always makes the grid visible.
		m_gridSettings.DisplayGrid = true;
		if (m_gridToggle != null)
		{
			m_gridToggle.Pressed = true;
		}
		UpdateProperties();
		_gridSet.AlphaSlider.SliderValue = m_gridSettings.GridColour.alpha;
		if (_gridSet.SnapToGridLabel != null)
		{
			_gridSet.SnapToGridLabel.LocalisationCaption = (RoomEditorModule.IsUIFolderSelected ? "GridWidgetSettings_SnapUI" : "GridWidgetSettings_Snap");
		}
		_gridSet.SnapToGrid.Checked = SnapToGrid;
		// Size fields are read-only for tile layers and when no layer is bound or selected.
		GetGridSpacing(out var _x, out var _y, out var _uneditable);
		_gridSet.GridSizeX.Text = _x.ToString();
		_gridSet.GridSizeY.Text = _y.ToString();
		_gridSet.GridSizeX.Deactivated = _uneditable;
		_gridSet.GridSizeY.Deactivated = _uneditable;
		_gridSet.AlphaSlider.OnSliderValueChanged.DoEveryTime(delegate(float _val)
		{
			// An alpha change keeps the palette's current RGB, or the stored colour when nothing
			// is selected; the slider value is truncated to an int.
			Colour backCol = _gridSet.ColourPalette.ColourSelection ?? m_gridSettings.GridColour;
			Colour gridColour = m_gridSettings.GridColour;
			gridColour = new Colour(backCol.red, backCol.green, backCol.blue, (int)_val);
			m_gridSettings.GridColour = gridColour;
			ThrowGridChanged();
		});
		_gridSet.ColourPalette.OnColourChange += delegate(Colour _newColour)
		{
			// A palette change keeps the stored alpha.
			Colour storedColour = m_gridSettings.GridColour;
			Colour gridColour = new Colour(_newColour.red, _newColour.green, _newColour.blue, storedColour.alpha);
			m_gridSettings.GridColour = gridColour;
			ThrowGridChanged();
		};
		_gridSet.GridSizeX.TextBox.OnDelayedTextChanged.DoEveryTime(delegate(string _text)
		{
			// Non-numeric text is ignored. A parsed value is also written to the bound and
			// selected UI layers, because UpdateProperties reads spacing back from them.
			if (int.TryParse(_text, out var _result))
			{
				m_gridSettings.XSpacing = _result;
				if (BoundLayer != null)
				{
					BoundLayer.gridX = _result;
				}
				if (SelectedUILayer != null)
				{
					SelectedUILayer.gridX = _result;
				}
				ThrowGridChanged();
			}
		});
		_gridSet.GridSizeY.TextBox.OnDelayedTextChanged.DoEveryTime(delegate(string _text)
		{
			if (int.TryParse(_text, out var _result))
			{
				m_gridSettings.YSpacing = _result;
				if (BoundLayer != null)
				{
					BoundLayer.gridY = _result;
				}
				if (SelectedUILayer != null)
				{
					SelectedUILayer.gridY = _result;
				}
				ThrowGridChanged();
			}
		});
		_gridSet.SnapToGrid.OnUpdated.DoEveryTime(delegate(bool _checked)
		{
			// The checkbox writes the snap store for the current mode without going through
			// SnapToGrid, so checking it does not force the grid visible.
			if (RoomEditorModule.IsUIFolderSelected)
			{
				UISnapToGrid = _checked;
			}
			else
			{
				m_gridSettings.SnapToGrid = _checked;
			}
			ThrowGridChanged();
		});
	}

	private void Layer_OnChanged(object _sender, string _property)
	{
		// Notifications from other layers are ignored.
		if (_sender == BoundLayer)
		{
			UpdateProperties();
		}
	}

	/// <summary>
	/// Places the gadget at a tile layer's pixel offset, or at 0,0 otherwise. It then reloads
	/// spacing from the bound layer or else the selected UI layer, disables rendering while the
	/// grid is hidden, and raises the change. With neither layer, the spacing keeps its last value.
	/// </summary>
	protected void UpdateProperties()
	{
		GMRLayer boundLayer = BoundLayer;
		if (boundLayer is GMRTileLayer gMRTileLayer)
		{
			base.Left = new GUIMeasurement(gMRTileLayer.x, eGUIMeasurementMode.Pixel);
			base.Top = new GUIMeasurement(gMRTileLayer.y, eGUIMeasurementMode.Pixel);
		}
		else
		{
			base.Left = GUIMeasurement.NativePixels(0f);
			base.Top = GUIMeasurement.NativePixels(0f);
		}
		if (boundLayer != null)
		{
			m_gridSettings.XSpacing = BoundLayer.gridX;
			m_gridSettings.YSpacing = BoundLayer.gridY;
		}
		else if (SelectedUILayer != null)
		{
			m_gridSettings.XSpacing = SelectedUILayer.gridX;
			m_gridSettings.YSpacing = SelectedUILayer.gridY;
		}
		base.RequestDisabled = !m_gridSettings.DisplayGrid;
		ThrowGridChanged();
	}

	/// <summary>
	/// A tile layer with a tileset uses its tile size. Without a tileset, it uses
	/// prevTileWidth/Height when both are above 0. Otherwise the stored spacing is used. For
	/// example, a tile layer with a 32x16 tileset gives 32, 16 and uneditable true.
	/// </summary>
	public void GetGridSpacing(out int _x, out int _y, out bool _uneditable)
	{
		GMRLayer boundLayer = BoundLayer;
		if (boundLayer is GMRTileLayer gMRTileLayer && (gMRTileLayer.tilesetId != null || (gMRTileLayer.prevTileWidth > 0 && gMRTileLayer.prevTileHeight > 0)))
		{
			GMTileSet gMTileSet = gMRTileLayer.tilesetId;
			_x = ((gMTileSet != null) ? gMTileSet.tileWidth : gMRTileLayer.prevTileWidth);
			_y = ((gMTileSet != null) ? gMTileSet.tileHeight : gMRTileLayer.prevTileHeight);
		}
		else
		{
			_x = m_gridSettings.XSpacing;
			_y = m_gridSettings.YSpacing;
		}
		_uneditable = (boundLayer == null && SelectedUILayer == null) || boundLayer is GMRTileLayer;
	}

	protected void Grid_Render(TimeSpan _deltatime, rect _render)
	{
		GetGridSpacing(out var _x, out var _y, out var _uneditable);
		float absoluteScale = m_layout.AbsoluteScale;
		// Lines closer on screen than MinSpacing are skipped: spacing 8 at scale 1 against 10
		// draws no columns, while at scale 2 (16) they are drawn.
		bool _renderCols = (float)_x * absoluteScale >= (float)MinSpacing;
		bool _renderRows = (float)_y * absoluteScale >= (float)MinSpacing;
		Scene.DrawGrid(_render, _x, _y, _renderCols, _renderRows, m_gridSettings.GridColour);
	}

	internal string GridSettingsKey {
		get => m_gridSettingsKey;
		// Null or empty values are ignored and the previous key is kept; the button is only synced
		// when the cache load reports success.
		set
		{
			if (!string.IsNullOrEmpty(value))
			{
				m_gridSettingsKey = "RoomEditor_Grid:" + value;
				if (GridSettingsCache.LoadSettings(m_gridSettingsKey, m_gridSettings) && m_gridToggle != null)
				{
					m_gridToggle.Pressed = m_gridSettings.DisplayGrid;
				}
			}
		}
	}
	private string m_gridSettingsKey;

	internal void LoadLayout(XmlElement roomNode)
	{
		if (m_gridSettings != null)
		{
			m_gridSettings.LoadXml(roomNode);
			if (m_gridToggle != null)
			{
				m_gridToggle.Pressed = m_gridSettings.DisplayGrid;
			}
		}
	}

	internal void SaveLayout(XmlDocument xmlDoc, XmlElement node)
	{
		m_gridSettings?.SaveXml(xmlDoc, node);
	}

	private GMRUILayer mSelectedUILayer;
	/// <summary>
	/// UI layer whose spacing is used when no layer is bound; changing it refreshes the grid.
	/// </summary>
	public GMRUILayer SelectedUILayer
	{
		get => mSelectedUILayer;
		set
		{
			if (value != mSelectedUILayer)
			{
				mSelectedUILayer = value;
				UpdateProperties();
			}
		}
	}
}
