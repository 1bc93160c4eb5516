/*
 * A panel that links an editing tool to child gadgets found by name after layout. These are a
 * brush preview, a brush size text box and slider, and a tool icon. Changes to the text box or
 * slider are written to the tool's BrushSize. The tool's brush and tool events push the size, its
 * upper limit, the icon and the enabled state back to the controls. The tool is also handed on to
 * the brush preview.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.MetaData;
using SolbeTec.Resources;
using SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes;

namespace SolbeTec.Plugins.TileSetEditor;

[GadgetMetaData(name="TileSetEditor_TileEditing_BrushSettings")]
public class TileSetEditor_TileEditing_BrushSettings : ScrollPanel
{

	protected TileSetEditor_TileEditing_BrushDisplay m_brushDisplay = null;
	protected NumericTextBox m_brushSizeBox = null;					//the options for the brush scale / size
	protected Slider m_brushSizeSlider = null;
	protected Image m_toolIcon = null;
	protected ITileSetEditor_TileEditingTool m_editingTool = null;
    
    #region Brush
    
	[CSS("max_brush_scale", "the maximum scale to be used for the brush size slider/textbox", eCSSMode.Style)]
	public int MaxBrushScale { get; set; }
	[CSS("max_brush_size", "the maximum size in tiles to be used for limiting the brush size slider/textbox", eCSSMode.Style)]
	public int MaxBrushSize { get; set; }
	#endregion
	
	public virtual ITileSetEditor_TileEditingTool EditingTool
	{
		get => m_editingTool;
		set
		{
			if (m_editingTool != value)
			{
				if (m_editingTool != null)
				{
					m_editingTool.OnBrushSelectionUpdated.Remove(BrushSettings_UpdateBrushSize);
					m_editingTool.OnToolSelected.Remove(BrushSettings_UpdateTool);
				}

				m_editingTool = value;
				// The display only exists after BrushSettings_InitGadgets, which passes the tool
				// on itself if this setter ran earlier.
				if (m_brushDisplay != null)
				{
					m_brushDisplay.EditingTool = value;
				}
				if (m_editingTool != null)
				{
					m_editingTool.OnBrushSelectionUpdated.DoEveryTime(BrushSettings_UpdateBrushSize);
					m_editingTool.OnToolSelected.DoEveryTime(BrushSettings_UpdateTool);
				}
				// Refreshes the controls at once rather than waiting for the next tool event.
				UpdateBrushSettings();
			}
        }
	}

    #region BaseClass
    public TileSetEditor_TileEditing_BrushSettings()
	{
		MaxBrushScale = 40;			//default max brush size is 40x40 tiles, this can be changed by css variables on the gui
		MaxBrushSize = 512;

        OnLayoutCreated.DoEveryTime(BrushSettings_InitGadgets);
    }

	public override void Destroy()
	{
		// Setting the tool to null unsubscribes from its events and clears the preview's tool.
		EditingTool = null;
		base.Destroy();
    }

    public override void BindModelObject(IChangeable _obj)
	{
		base.BindModelObject(_obj);
		UpdateBrushSettings();
    }
    #endregion

    /// <summary>
    /// Runs each time the layout is created, so the gadget references are looked up again on each
    /// rebuild.
    /// </summary>
    public virtual void BrushSettings_InitGadgets()
	{
		m_brushDisplay = FindGadget<TileSetEditor_TileEditing_BrushDisplay>("selected_tile");
		m_brushSizeBox = FindGadget<NumericTextBox>("brush_size_textbox");
		m_brushSizeSlider = FindGadget<Slider>("brush_size_slider");
		m_toolIcon = FindGadget<Image>("tool_display");

		if (m_brushDisplay != null)
		{
			m_brushDisplay.EditingTool = m_editingTool;
		}
		if (m_brushSizeSlider != null)
		{
			m_brushSizeSlider.OnSliderValueChanged.DoEveryTime((_value) => 
			{
				if (m_editingTool != null)
				{
                    // Both controls floor their value to a whole brush size.
                    m_editingTool.BrushSize = (int)Math.Floor(_value);
				}
			});
		}

		if (m_brushSizeBox != null)
		{
			m_brushSizeBox.OnValueChanged.DoEveryTime((_value) =>
			{
				if (m_editingTool != null)
				{
                    m_editingTool.BrushSize = (int) Math.Floor(m_brushSizeBox.Value);
				}
			});
		}
	}

	protected void UpdateBrushSettings()
	{
		TileBrush sourceBrush = null;
		TileBrush resizedBrush = null;
		ITileSetEditor_TileTool tool = null;
		if (m_editingTool != null)
		{
			sourceBrush = m_editingTool.BrushSelection;
			resizedBrush = m_editingTool.ResizedBrushSelection;
			tool = m_editingTool.SelectedTileTool;
		}
		BrushSettings_UpdateBrushSize(sourceBrush, resizedBrush);
		BrushSettings_UpdateTool(tool);
	}

	protected void BrushSettings_UpdateBrushSize(TileBrush _sourcebrush, TileBrush _resizedbrush)
	{
		int brushSize = m_editingTool != null ? m_editingTool.BrushSize : 1;
		int brushscale = MaxBrushScale;
		if (_sourcebrush != null)
		{
			// The limit keeps the brush at most MaxBrushSize tiles on each axis. With the
			// defaults, a 20×5 source brush gives floor(512/20) = 25 and floor(512/5) = 102, so
			// the limit is min(40, 25, 102) = 25.
			brushscale = (int)Math.Min(brushscale, Math.Floor((float)MaxBrushSize / (float)_sourcebrush.Width));
			brushscale = (int)Math.Min(brushscale, Math.Floor((float)MaxBrushSize / (float)_sourcebrush.Height));
		}

		if (m_brushSizeBox != null)
		{
			// The maximum is set before the value, so the size is clamped to the new limit.
			m_brushSizeBox.MaxValue = brushscale;
			m_brushSizeBox.Value = brushSize;
		}
		if (m_brushSizeSlider != null)
		{
			m_brushSizeSlider.MaxValue = brushscale;
			m_brushSizeSlider.SliderValue = brushSize;
		}
	}

	protected void BrushSettings_UpdateTool(ITileSetEditor_TileTool _tool)
	{
		if (m_toolIcon != null)
		{
			if (_tool != null)
			{
				// A tool sets the icon through its button style, while no tool clears the image
				// path.
				m_toolIcon.StyleName = _tool.ButtonStyle;
			}
			else
			{
				m_toolIcon.ImagePath = "";
			}
		}

		bool usesBrushSize = (_tool != null) ? _tool.UsesSelectedBrushSize : false;

		if (m_brushSizeBox != null)
		{
			// The size controls are deactivated when there is no tool or the tool does not use a
			// brush size.
			m_brushSizeBox.Deactivated = !usesBrushSize;
		}
		if (m_brushSizeSlider != null)
		{
			m_brushSizeSlider.Deactivated = !usesBrushSize;
		}
	}
}
