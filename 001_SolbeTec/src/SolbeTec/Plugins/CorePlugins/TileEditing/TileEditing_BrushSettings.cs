/*
 * Keeps a brush preview, a brush-size text box, a slider and a tool icon in step with a tile
 * editing tool. The controls are looked up by name once the layout is created. Setting EditingTool
 * moves the brush and tool event subscriptions, hands the tool to the preview and refreshes every
 * control. Edits to the size controls write back to the tool's BrushSize. The size limit is the
 * smaller of MaxBrushScale and MaxBrushSize divided by the source brush's dimensions.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.TileEditing {
    public class TileEditing_BrushSettings : ScrollPanel {
        protected TileEditing_BrushDisplay m_brushDisplay; // "selected_tile"

        protected NumericTextBox m_brushSizeBox; // "brush_size_textbox"
        protected Slider m_brushSizeSlider; // "brush_size_slider"

        protected Image m_toolIcon; // "tool_display";

        protected ITileEditingTool m_editingTool = null;

        /// <summary>
        /// Defaults to 40 and 512 tiles respectively, set in the constructor.
        /// </summary>
        [CSS( "max_brush_scale", "the maximum scale to be used for the brush size slider/textbox" )]
        public int MaxBrushScale { get; set; }

        [CSS( "max_brush_size", "the maximum size in tiles to be used for limiting the brush size slider/textbox" )]
        public int MaxBrushSize { get; set; }

        public virtual ITileEditingTool
        EditingTool {
            get { return m_editingTool; }
            set {
                if ( m_editingTool != value ) {
                    if ( m_editingTool != null ) {
                        m_editingTool.OnBrushSelectionUpdated -= BrushSettings_UpdateBrushSize;
                        m_editingTool.OnToolSelected -= BrushSettings_UpdateTool;
                    }

                    m_editingTool = value;

                    // The preview is null until the layout is created; BrushSettings_InitGadgets
                    // hands it the tool then.
                    if ( m_brushDisplay != null ) {
                        m_brushDisplay.EditingTool = value;
                    }

                    if ( m_editingTool != null ) {
                        m_editingTool.OnBrushSelectionUpdated += BrushSettings_UpdateBrushSize;
                        m_editingTool.OnToolSelected += BrushSettings_UpdateTool;
                    }

                    UpdateBrushSettings();
                }
            }
        }

        public TileEditing_BrushSettings() {
            MaxBrushScale = 40;
            MaxBrushSize = 512;

            // Gadget fields stay null until this handler runs, and every update below checks them
            // for null.
            OnLayoutCreated += BrushSettings_InitGadgets;
        }

        public override void Destroy() {
            EditingTool = null;

            base.Destroy();
        }

        public override void BindModelObject( IChangeable _obj ) {
            base.BindModelObject( _obj );

            UpdateBrushSettings();
        }

        public virtual void BrushSettings_InitGadgets() {
            m_brushDisplay = FindGadget<TileEditing_BrushDisplay>( "selected_tile", true );

            m_brushSizeBox = FindGadget<NumericTextBox>( "brush_size_textbox", true );
            m_brushSizeSlider = FindGadget<Slider>( "brush_size_slider", true );

            m_toolIcon = FindGadget<Image>( "tool_display", true );

            if ( m_brushDisplay != null ) {
                m_brushDisplay.EditingTool = m_editingTool;
            }

            if ( m_brushSizeSlider != null ) {
                m_brushSizeSlider.OnSliderValueChanged += ( _value ) => {
                                                              if ( m_editingTool != null ) {
                                                                  // Fractional slider values are floored to a whole
                                                                  // brush size.
                                                                  m_editingTool.BrushSize = (int)Math.Floor( _value );
                                                              }
                                                          };
            }

            if ( m_brushSizeBox != null ) {
                m_brushSizeBox.OnValueChanged += ( _value ) => {
                                                     if ( m_editingTool != null ) {
                                                         // Reads the box's own Value rather than the event
                                                         // argument, floored to a whole size.
                                                         m_editingTool.BrushSize = (int)Math.Floor( m_brushSizeBox.Value );
                                                     }
                                                 };
            }
        }

        protected void UpdateBrushSettings() {
            TileBrush source = null;
            TileBrush resized = null;

            IRoomEditorTileTool tool = null;

            if ( m_editingTool != null ) {
                source = m_editingTool.BrushSelection;
                resized = m_editingTool.ResizedBrushSelection;

                tool = m_editingTool.SelectedTileTool;
            }

            BrushSettings_UpdateBrushSize( source, resized );
            BrushSettings_UpdateTool( tool );
        }


        protected void BrushSettings_UpdateBrushSize( TileBrush _sourcebrush, TileBrush _resizedbrush ) {
            // Without a tool, the controls show a size of 1.
            int tilebrushsize = m_editingTool != null ? m_editingTool.BrushSize : 1;
            int maxscale = MaxBrushScale;

            if ( _sourcebrush != null ) {
                // Per-axis limit: with 512 tiles and a 20 by 3 source brush, floor(512 / 20) = 25
                // and floor(512 / 3) = 170, so the maximum is min(40, 25, 170) = 25; a zero
                // dimension gives infinity and leaves the limit unchanged.
                maxscale = (int)Math.Min( maxscale, Math.Floor( (float)MaxBrushSize / (float)_sourcebrush.Width ) );
                maxscale = (int)Math.Min( maxscale, Math.Floor( (float)MaxBrushSize / (float)_sourcebrush.Height ) );
            }

            if ( m_brushSizeBox != null ) {
                m_brushSizeBox.Value = tilebrushsize;
                m_brushSizeBox.MaxValue = maxscale;
            }

            if ( m_brushSizeSlider != null ) {
                m_brushSizeSlider.SliderValue = tilebrushsize;
                m_brushSizeSlider.MaxValue = maxscale;
            }
        }

        protected void BrushSettings_UpdateTool( IRoomEditorTileTool _tool ) {
            if ( m_toolIcon != null ) {
                if ( _tool != null ) {
                    // With a tool the icon takes its button style; without one the image path is
                    // cleared instead.
                    m_toolIcon.StyleName = _tool.ButtonStyle;
                }
                else {
                    m_toolIcon.ImagePath = "";
                }
            }

            // The size controls are enabled only when the selected tool uses the selected brush
            // size, and disabled when there is no tool.
            bool useStyle = _tool != null && _tool.UsesSelectedBrushSize;

            if ( m_brushSizeBox != null ) {
                m_brushSizeBox.Deactivated = !useStyle;
            }

            if ( m_brushSizeSlider != null ) {
                m_brushSizeSlider.Deactivated = !useStyle;
            }
        }
    }
}
