/*
 * A scroll panel that hosts the brush preview, a brush size textbox and slider, and a tool icon,
 * all located by name once the layout is created. It passes the editing tool to the preview,
 * listens to the tool's brush and tool selection events, and keeps the size controls' maximum and
 * value in step with the tool. Edits made in either control are written back to the tool's
 * BrushSize, and both controls are deactivated when the selected tool does not use brush size.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.RoomEditor.Tools.TileBrushes;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    public class RoomEditor_TileEditing_BrushSettings : ScrollPanel
    {
        protected RoomEditor_TileEditing_BrushDisplay m_brushDisplay;
        protected NumericTextBox m_brushSizeBox;
        protected Slider m_brushSizeSlider;
        protected Image m_toolIcon;

        /// <summary>
        /// Upper limit on the brush size controls. It is further reduced per brush so that the
        /// scaled brush stays within MaxBrushSize tiles on each axis.
        /// </summary>
        [CSS("max_brush_scale", "the maximum scale to be used for the brush size slider/textbox")]
        public int MaxBrushScale
        {
            get;
            set;
        }

        [CSS("max_brush_size", "the maximum size in tiles to be used for limiting the brush size slider/textbox")]
        public int MaxBrushSize
        {
            get;
            set;
        }

        protected IRoomEditor_TileEditingTool m_editingTool;

        /// <summary>
        /// The preview may not exist yet when this is set, so BrushSettings_InitGadgets passes the
        /// tool to it again once the layout exists.
        /// </summary>
        public virtual IRoomEditor_TileEditingTool EditingTool
        {
            get
            {
                return m_editingTool;
            }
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
                    if (m_brushDisplay != null)
                    {
                        m_brushDisplay.EditingTool = value;
                    }

                    if (m_editingTool != null)
                    {
                        m_editingTool.OnBrushSelectionUpdated.DoEveryTime(BrushSettings_UpdateBrushSize);
                        m_editingTool.OnToolSelected.DoEveryTime(BrushSettings_UpdateTool);
                    }

                    UpdateBrushSettings();
                }
            }
        }

        public RoomEditor_TileEditing_BrushSettings()
        {
            MaxBrushScale = 40;
            MaxBrushSize = 512;

            OnLayoutCreated.DoEveryTime(BrushSettings_InitGadgets);
        }

        public override void Destroy()
        {
            EditingTool = null;
            base.Destroy();
        }

        /// <summary>
        /// The refresh runs after the base bind, so the controls reflect the tool state at that
        /// point.
        /// </summary>
        public override void BindModelObject(IChangeable _obj)
        {
            base.BindModelObject(_obj);
            UpdateBrushSettings();
        }

        /// <summary>
        /// Any of the four gadgets may be missing from the layout, and every later use is guarded
        /// by a null check. Both controls write whole numbers to BrushSize by taking the floor of
        /// their value.
        /// </summary>
        public virtual void BrushSettings_InitGadgets()
        {
            m_brushDisplay = FindGadget<RoomEditor_TileEditing_BrushDisplay>("selected_tile", true);
            m_brushSizeBox = FindGadget<NumericTextBox>("brush_size_textbox", true);
            m_brushSizeSlider = FindGadget<Slider>("brush_size_slider", true);
            m_toolIcon = FindGadget<Image>("tool_display", true);

            if (m_brushDisplay != null)
            {
                m_brushDisplay.EditingTool = m_editingTool;
            }
            if (m_brushSizeSlider != null)
            {
                m_brushSizeSlider.OnSliderValueChanged.DoEveryTime(delegate (float _value)
                {
                    if (m_editingTool != null)
                    {
                        m_editingTool.BrushSize = (int)Math.Floor(_value);
                    }
                });
            }
            if (m_brushSizeBox != null)
            {
                m_brushSizeBox.OnValueChanged.DoEveryTime(delegate(string _value)
                {
                    if (m_editingTool != null)
                    {
                        // The textbox's numeric Value is used rather than the string argument.
                        m_editingTool.BrushSize = (int)Math.Floor(m_brushSizeBox.Value);
                    }
                });
            }
        }

        protected void UpdateBrushSettings()
        {
            TileBrush sourcebrush = null;
            TileBrush resizedbrush = null;
            IRoomEditor_TileTool tool = null;
            if (m_editingTool != null)
            {
                sourcebrush = m_editingTool.BrushSelection;
                resizedbrush = m_editingTool.ResizedBrushSelection;
                tool = m_editingTool.SelectedTileTool;
            }
            BrushSettings_UpdateBrushSize(sourcebrush, resizedbrush);
            BrushSettings_UpdateTool(tool);
        }

        /// <summary>
        /// Example: with MaxBrushSize 512 and a 20x3 source brush, floor(512/20) = 25 and
        /// floor(512/3) = 170, so the maximum is min(40, 25, 170) = 25. With no tool, the shown
        /// size is 1.
        /// </summary>
        protected void BrushSettings_UpdateBrushSize(TileBrush _sourcebrush, TileBrush _resizedbrush)
        {
            int brushsize = m_editingTool != null ? m_editingTool.BrushSize : 1;
            int maxscale = MaxBrushScale;
            if(_sourcebrush != null)
            {
                maxscale = (int)Math.Min(maxscale, Math.Floor((float)MaxBrushSize / (float)_sourcebrush.Width));
                maxscale = (int)Math.Min(maxscale, Math.Floor((float)MaxBrushSize / (float)_sourcebrush.Height));
            }
            if(m_brushSizeBox != null)
            {
                m_brushSizeBox.MaxValue = maxscale;
                m_brushSizeBox.Value = brushsize;
            }
            if(m_brushSizeSlider != null)
            {
                m_brushSizeSlider.MaxValue = maxscale;
                m_brushSizeSlider.SliderValue = brushsize;
            }
        }

        /// <summary>
        /// The icon takes the tool's button style, or has its image path cleared when no tool is
        /// set. The size controls are usable only for tools that use the selected brush size.
        /// </summary>
        protected void BrushSettings_UpdateTool(IRoomEditor_TileTool _tool)
        {
            if(m_toolIcon != null)
            {
                if(_tool != null)
                {
                    m_toolIcon.StyleName = _tool.ButtonStyle;
                }
                else
                {
                    m_toolIcon.ImagePath = "";
                }
            }
            bool operable = _tool != null && _tool.UsesSelectedBrushSize;
            if(m_brushSizeBox != null)
            {
                m_brushSizeBox.Deactivated = !operable;
            }
            if(m_brushSizeSlider != null)
            {
                m_brushSizeSlider.Deactivated = !operable;
            }
        }
    }
}
