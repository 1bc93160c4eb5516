/*
 * Abstract base for tile editing pages. It holds the editing tool and passes it on to the tile
 * display, and it fills the brush indices label. The tool can be set before or after
 * InitGadgetCallbacks, because the setter and InitGadgetCallbacks both pass it to the display.
 * Destroy clears the tool before base teardown.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    abstract class RoomEditor_TileEditing_Page : Grid
    {
        #region Members
        
        protected Label m_tileIndicesList = null;
        
        protected RoomEditor_TileDisplay m_tileDisplay = null;
        protected IRoomEditor_TileEditingTool m_editingTool = null;
        
        #endregion
        
        #region Properties
        
        /// <summary>
        /// Defaults to 10 in the constructor and can be overridden by style.
        /// </summary>
        [CSS("min_pixel_grid_spacing", "The minimum pixels between grid row/columns for it to render")]
        public int MinGridSpacing
        {
            get;
            set;
        }
        
        /// <summary>
        /// Assigning the same tool again does nothing; a new tool is also passed to the tile
        /// display once it has been found.
        /// </summary>
        public virtual IRoomEditor_TileEditingTool EditingTool
        {
            get { return m_editingTool; }
            set
            {
                if (m_editingTool != value)
                {
                    m_editingTool = value;
                    
                    if (m_tileDisplay != null)
                        m_tileDisplay.EditingTool = value;
                }
            }
        }
        
        /// <summary>
        /// Reads and writes through EditingTool, so a tool must be set first.
        /// </summary>
        public bool ShowSelectionOnTileSet
        {
            get { return EditingTool.ShowSelectionOnTileSet; }
            set { EditingTool.ShowSelectionOnTileSet = value; }
        }
        
        #endregion
        
        #region GUI
        
        public RoomEditor_TileEditing_Page()
        {
            MinGridSpacing = 10;
            
            OnRender.DoEveryTime(RenderContent);
        }

        /// <summary>
        /// Setting the tool to null first also clears it on the tile display.
        /// </summary>
        public override void Destroy()
        {
            EditingTool = null;
            
            base.Destroy();
        }
        
        /// <summary>
        /// Nothing is found when the page has no parent window. The tile display is searched within
        /// this page, while the indices label is searched in the whole window.
        /// </summary>
        public virtual void InitGadgetCallbacks()
        {
            Window wind = GetParentWindow();
            if (wind != null)
            {
                m_tileDisplay = FindGadget<RoomEditor_TileDisplay>("tile_display_panel");
                if (m_tileDisplay != null)
                {
                    m_tileDisplay.EditingTool = m_editingTool;
                }
                
                m_tileIndicesList = wind.FindGadget<Label>("brush_tile_indices");
            }
        }
        
        protected void UpdateBrushTileIndices(TileBrush _brush)
        {
            // A null brush blanks the label.
            string tileIndices = _brush != null ? _brush.GetTileIndicesString() : "";
            
            if (m_tileIndicesList != null)
            {
                m_tileIndicesList.Caption = tileIndices;
            }
        }
        
        #endregion
    }
}
