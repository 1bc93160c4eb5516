/*
 * Shows the textures or surfaces the debugger reports in a three-column table, and a combo box
 * switches between the two kinds. Lists arrive through DebuggerManager.OnTexturesUpdated, or are
 * pulled once when the layout is created. TexturesUpdated caches each list, counts both kinds,
 * rewrites existing rows in place, then appends or trims rows to match. On every tick, the running
 * and loading state decides whether the refresh button is active and the loading label shown.
 * yyTextureImage turns raw pixel bytes into an image frame, and yyTextureTooltip shows a scaled
 * preview with the item's dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets {
    internal class Debugger_SurfacesView : GUIBase, IGadget, IDebugView {
        /// <summary>
        /// The order must match the combo entries set up in Callback_LayoutCreated, because
        /// ViewTypeChanged casts the list index straight to this enum.
        /// </summary>
        private enum eView {Textures, Surfaces}
        /// <summary>
        /// These two counts come from the latest non-null list, and UpdateRefreshButton reads the
        /// one for the current view.
        /// </summary>
        private int m_texCount;
        private int m_surfaceCount;
        /// <summary>
        /// The cached list lets a view switch rebuild the table without a new fetch; while it is
        /// null, ReloadTextures does nothing.
        /// </summary>
        private List<yyTexture> m_textures;
        private eView m_currentView = eView.Textures;
        private ComboBox m_comboView;
        private TableGadget m_table;
        private Button m_refreshButton;
        private Label m_loadingLabel;

        /// <summary>
        /// The layout callback is registered before the layout is added and LayoutCreated is
        /// called, so it is already subscribed when creation is signalled.
        /// </summary>
        public Debugger_SurfacesView() {
            DebuggerManager.OnTexturesUpdated.DoEveryTime(TexturesUpdated);
            DebuggerManager.OnTick.DoEveryTime(UpdateRefreshButton);
            OnLayoutCreated.DoEveryTime(Callback_LayoutCreated);
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Debugger_SurfacesView")), null);
            LayoutCreated();
        }

        /// <summary>
        /// Clearing the counts makes the next tick deactivate the refresh button, since the count
        /// for either view is then zero.
        /// </summary>
        public void Reset() {
            m_textures = null;
            m_surfaceCount = 0;
            m_texCount = 0;
            m_table.RemoveAllItems();
        }

        private void Callback_LayoutCreated() {
            m_table = FindGadget<TableGadget>("table");

            // Everything else in the view depends on the table, so setup stops here and the combo,
            // button and label stay unassigned; their null checks elsewhere then skip them.
            if (m_table == null) {
                YYDebug.MissingLayout("Debugger_SurfacesView", "Callback_LayoutCreated");
                return;
            }

            // The three headings line up with the three gadgets CreateRow builds for each row.
            m_table.SetHeadings(new [] {"Debugger_Surfaces_Type", "Debugger_Surfaces_Size", "Debugger_Surfaces_Texture"});

            m_comboView = FindGadget<ComboBox>("combo_view");
            if (m_comboView != null) {
                string[] entries = {"Debugger_Texture_View", "Debugger_Surface_View"};
                string[] tooltips = { "Help_TextureView", "Help_SurfaceView" };
                m_comboView.SelectionListBox.AddListWithHelp(entries, true, tooltips);
                // Selecting index 0 matches the default m_currentView of Textures.
                m_comboView.SelectionListBox.SelectListItem(0, true);
                m_comboView.OnValueChanged.DoEveryTime(ViewTypeChanged);
            }

            m_refreshButton = FindGadget<Button>("refresh_button");
            if (m_refreshButton != null) {
                // The button starts deactivated and is re-evaluated by UpdateRefreshButton on
                // every tick.
                m_refreshButton.Deactivated = true;
                m_refreshButton.OnButtonClick.DoEveryTime(ReloadTextures);
            }

            m_loadingLabel = FindGadget<Label>("loading_label");
            if (m_loadingLabel != null) {
                m_loadingLabel.RequestDisabled = true;
            }

            // This fills the table from data the manager already holds, instead of waiting for the
            // next update event.
            DebuggerManager.GetTextureData(out List<yyTexture> texList);
            TexturesUpdated(texList);
        }

        private void ViewTypeChanged(string _value) {
            // If no item is selected, the view falls back to Textures; otherwise the list index
            // becomes the view, so index 1 gives Surfaces.
            GUIBase selected = m_comboView.SelectionListBox.GadgetSelections[0];
            if (selected == null) {
                UpdateView(eView.Textures);
                return;
            }
            UpdateView((eView)m_comboView.SelectionListBox.GetListItemIndex(selected));
        }

        private void UpdateView(eView _view) {
            // Leaving the view unchanged skips rebuilding the rows.
            if (m_currentView == _view) {
                return;
            }

            m_currentView = _view;
            // If the cached list is null, only the counts are zeroed and the rows stay as they
            // were.
            TexturesUpdated(m_textures);
        }

        /// <summary>
        /// The button is deactivated while the target runs, while textures load, or when the
        /// current view has no items. For example, in the Surfaces view with m_surfaceCount at 0
        /// and the target paused, it stays deactivated.
        /// </summary>
        private void UpdateRefreshButton() {
            bool running = DebuggerManager.IsTargetRunning();
            bool collecting = DebuggerManager.TexturesLoading();

            int count = (m_currentView == eView.Surfaces) ? m_surfaceCount : m_texCount;

            if (m_refreshButton != null) {
                m_refreshButton.Deactivated = running || collecting || count == 0;
            }

            if (m_loadingLabel != null) {
                m_loadingLabel.RequestDisabled = !collecting;
            }
        }

        private void ReloadTextures() {
            // A refetch is only requested while the target is stopped and no load is already in
            // progress.
            if (DebuggerManager.TexturesLoading() || DebuggerManager.IsTargetRunning()) {
                return;
            }

            if (m_textures == null) {
                return;
            }

            // Only items of the current kind are requested again, surfaces by surfId and textures
            // by texId.
            if (m_currentView == eView.Surfaces) {
                foreach (yyTexture tex in m_textures) {
                    if (tex.IsSurface) {
                        DebuggerManager.FetchSurface((uint)tex.surfId);
                    }
                }
            }
            else {
                foreach (yyTexture tex in m_textures) {
                    if (!tex.IsSurface) {
                        DebuggerManager.FetchTexture((uint)tex.texId);
                    }
                }
            }

            // The loading state is shown straight away instead of waiting for the next tick.
            m_refreshButton.Deactivated = true;
            m_loadingLabel.RequestDisabled = false;
        }

        private void TexturesUpdated(List<yyTexture> _textures) {
            // A null list zeroes the counts but keeps the previous cache and rows.
            if (_textures == null) {
                m_texCount = m_surfaceCount = 0;
                return;
            }

            m_textures = _textures;

            // Both kinds are counted, so the refresh logic is still correct after switching to the
            // other view.
            List<yyTexture> texOnly = _textures.Where(_tex => !_tex.IsSurface).ToList();
            List<yyTexture> surfOnly = _textures.Where(_tex => _tex.IsSurface).ToList();

            m_texCount = texOnly.Count;
            m_surfaceCount = surfOnly.Count;

            List<yyTexture> sorted = (m_currentView == eView.Surfaces) ? surfOnly : texOnly;
            bool surf = m_currentView == eView.Surfaces;

            for (int i = 0; i < sorted.Count; i++) {
                yyTexture tex = sorted[i];
                int id = surf ? tex.surfId : tex.texId;

                // Rows are reused by index. With 5 rows and 8 items, rows 0-4 are rewritten and
                // 5-7 appended; with 3 items, rows 0-2 are rewritten and rows 3-4 are removed by
                // the loop below.
                if (i >= m_table.ItemCount) {
                    CreateRow(id.ToString(), tex, out GUIBase[] gadgets, out GridLayout[] gridLayouts);

                    TableRow row = m_table.AddRow(gadgets, gridLayouts);

                    // Every row gets the preview tooltip type, but it is attached only when pixel
                    // data exists, because the tooltip draws nothing without it.
                    row.SetCustomTooltip(typeof(yyTextureTooltip));

                    if (tex.pTexData != null)
                        ToolTip.AttachToGadget(row, row.ToolTipInfo);
                }
                else {
                    TableRow row = m_table.GetRow(i);
                    Label type = row.FindGadget<Label>("type");
                    Label size = row.FindGadget<Label>("size");
                    var img = row.FindGadget<yyTextureImage>("tex");

                    type.LocalisationCaption = surf ? "Debugger_Surface" : "Debugger_Texture";
                    type.LocalisationArguments = new[] {id.ToString()};
                    // This matches the size text built in CreateRow, so a reused row looks the
                    // same as a new one; it is empty when there is no pixel data.
                    size.Caption = tex.pTexData == null ? string.Empty : $"{tex.pTexData.Length.PrettyBytes(1)} KB ({tex.pTexData.Length.PrettyBytes(2, true)} MB)";

                    // SetTexture returns early for the same object, so an unchanged entry is not
                    // decoded again.
                    img.SetTexture(tex);

                    // The tooltip attachment follows whether the entry currently has pixel data.
                    if (tex.pTexData != null && !row.ToolTipInfo.Attached)
                        ToolTip.AttachToGadget(row, row.ToolTipInfo);
                    else if (tex.pTexData == null && row.ToolTipInfo.Attached)
                        ToolTip.DetachFromGadget(row, row.ToolTipInfo);
                }
            }

            // Rows are removed from the end, so the indexes of the rows that remain do not shift.
            while (m_table.ItemCount > sorted.Count)
                m_table.RemoveListItem(m_table.ItemCount - 1, true);

            // The counts may have changed, so the button and label are updated now rather than on
            // the next tick.
            UpdateRefreshButton();
        }

        /// <summary>
        /// The LayoutIDs "type", "size" and "tex" are how TexturesUpdated and yyTextureTooltip find
        /// these gadgets again, so renaming them breaks row reuse and the tooltip.
        /// </summary>
        private static void CreateRow(string _id, yyTexture _tex, out GUIBase[] _gadgets, out GridLayout[] _layout) {
            _gadgets = new GUIBase[3];
            _layout = new [] {new GridLayout(0.0f, eGridLayoutMode.Auto), new GridLayout(2.0f, eGridLayoutMode.Pixel), new GridLayout(1.0f, eGridLayoutMode.Pixel)};

            var type = new Label {
                AutoSize = false,
                AutoEllipsis = true,
                Width = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage),
                LayoutID = new LayoutID("type"),
                LocalisationCaption = _tex.IsSurface ? "Debugger_Surface" : "Debugger_Texture",
                LocalisationArguments = new [] {_id},
            };
            _gadgets[0] = type;

            var size = new Label(_tex.pTexData == null ? string.Empty : $"{_tex.pTexData.Length.PrettyBytes(1)} KB ({_tex.pTexData.Length.PrettyBytes(2, true)} MB)") {
                AutoSize = false,
                AutoEllipsis = true,
                Width = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage)
            };
            _gadgets[1] = size;
            _gadgets[1].LayoutID = new LayoutID("size");

            _gadgets[2] = new yyTextureImage(_tex) {
                LayoutID = new LayoutID("tex")
            };
        }

        /// <summary>
        /// This removes the manager subscriptions made in the constructor, so the manager stops
        /// calling into this view once it is destroyed.
        /// </summary>
        public override void Destroy() {
            DebuggerManager.OnTexturesUpdated.Remove(TexturesUpdated);
            DebuggerManager.OnTick.Remove(UpdateRefreshButton);
            base.Destroy();
        }

        public void Load(XmlElement _node) => LayoutManager.BasicLoad(this, _node);
        public void AddLayout(XmlElement _node, LayoutInstanceID _instance) => LayoutManager.BasicAddLayout(this, _node, _instance);
        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument) => LayoutManager.BasicSave(this, _parentNode, _parentDocument);
    }

    internal class yyTextureImage : Image {
        /// <summary>
        /// This is the texture last applied, compared by reference to skip redundant work.
        /// </summary>
        public yyTexture Texture {get; private set;}

        public yyTextureImage(yyTexture _tex) {
            StyleName = "debugger_texture_image";
            HandleMouseEvents = false;

            SetTexture(_tex);
        }

        /// <summary>
        /// A null texture keeps the previous image. The texture is recorded and the frames cleared
        /// before the data check, so a texture without pixel data shows an empty image.
        /// </summary>
        public void SetTexture(yyTexture _tex) {
            if (_tex == null)
                return;

            if (Texture == _tex)
                return;

            Texture = _tex;

            ClearFrames();

            if (_tex?.pTexData == null) {
                return;
            }

            // The byte array is converted to packed pixels using the texture's width and height.
            uint[] pixels = TelvoTiaUtils.ByteToUintArray((int)_tex.width, (int)_tex.height, _tex.pTexData);

            ImageRef img = new((int)_tex.width, (int)_tex.height, pixels, true);
            SetFrame(img, 0);
        }
    }

    internal class yyTextureTooltip : ToolTip {
        private yyTextureImage m_tex;
        private Image m_img;
        private SolbeTec.Graphics.FontTTF m_font;

        [CSS("edge_buffer")]
        public GUIAlignmentInput Buffer {get; set;}

        [CSS("text_color")]
        public Colour TextColor {get; set;}

        public yyTextureTooltip() {
            // The 24-pixel buffer is subtracted from the maximum size in SetupLayout and then
            // added back around the preview; CSS may override it.
            Buffer      = new GUIAlignmentInput(24.0f, eGUIAlignmentMode.Pixel, true);
            TextColor   = Colour.Black;

            StyleName   = "debugger_texture_tooltip";

            m_font = Graphics.FontManager.GetFont(IDE.DefaultFont, IDE.DefaultFontSize, IDE.DefaultFontStyle, IDE.DefaultFontStyleAA, IDE.DefaultFontStyleName);

            OnClientRender.DoEveryTime(RenderTextureInfo);
        }

        private void RenderTextureInfo(TimeSpan _deltatime, rect _contentarea) {
            // Nothing is drawn until SetupLayout has found a texture with data, and that is the
            // same path that creates m_img.
            if (m_tex?.Texture?.pTexData == null)
                return;

            // The preview is drawn into its own render rect, sampling a region of the same size
            // from the texture's origin.
            if (m_img.Frame != null && m_img.Frame.FrameTexture != null)
                Graphics.Scene.DrawTexturedQuadRegion(m_img.Frame.FrameTexture, m_img.RenderRect, new rect(0, 0, m_img.RenderRect.w, m_img.RenderRect.h));

            // Draw texture info text.
            point centre = _contentarea.Centre();

            // The dimensions are drawn near the top of the content area, starting at its
            // horizontal centre.
            TextEditor.TextRenderer.DrawText($"{m_tex.Texture.width} x {m_tex.Texture.height}", centre.x, _contentarea.top + 2, m_font, Graphics.eFontAlign.Left, Graphics.eFontAlign.Centre, TextColor);
        }

        public override void SetupLayout(ToolTipInfo _info) {
            if (m_attachedGadget == null)
                return;

            // This finds the hovered row's image gadget by the "tex" LayoutID set in CreateRow.
            m_tex = m_attachedGadget.FindGadget<yyTextureImage>("tex");

            if (m_tex?.Texture?.pTexData == null)
                return;

            // Without MaxWidth or MaxHeight set, 1024 is used as the limit.
            float maxW = (MaxWidth != null) ? MaxWidth.value - Buffer.value : 1024f;
            float maxH = (MaxHeight != null) ? MaxHeight.value - Buffer.value : 1024f;

            float w = m_tex.Texture.width;
            float h = m_tex.Texture.height;

            // Capping each ratio at 1 stops small textures from being enlarged, and taking the
            // smaller ratio keeps the aspect. For example, 2048x512 with both limits at 1000 gives
            // 0.488 and 1 (after the cap), so the scale is 0.488, the preview is 1000x250 and the
            // tooltip is 1024x274.
            float maxAspectW = Math.Min(maxW / w, 1f);
            float maxAspectH = Math.Min(maxH / h, 1f);

            float maxAspect = Math.Min(maxAspectW, maxAspectH);

            float resizeW = w * maxAspect;
            float resizeH = h * maxAspect;

            Width = new GUIAlignmentInput(resizeW + Buffer.value, eGUIAlignmentMode.Pixel);
            Height = new GUIAlignmentInput(resizeH + Buffer.value, eGUIAlignmentMode.Pixel);

            m_img = new Image {
                HandleMouseEvents = false,
                Width = new GUIAlignmentInput(resizeW, eGUIAlignmentMode.Pixel),
                Height = new GUIAlignmentInput(resizeH, eGUIAlignmentMode.Pixel),
                StyleName = "debugger_texture_tooltip_image",
            };

            // The pixels are decoded again from the bytes for the tooltip's own image, instead of
            // reusing the row's frame.
            uint[] pixels = TelvoTiaUtils.ByteToUintArray((int)m_tex.Texture.width, (int)m_tex.Texture.height, m_tex.Texture.pTexData);

            ImageRef img = new((int)m_tex.Texture.width, (int)m_tex.Texture.height, pixels, true);
            m_img.SetFrame(img, 0);

            AddChildGadget(m_img);
        }
    }
}
