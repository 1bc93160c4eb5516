/*
 * A scrolling card list of prefab thumbnails with selectable items. PrefabListViewGadget places a
 * CardsGadget inside a vertically scrolling ScrollPanel, and each assignment to DataSource
 * installs a DataSourceAdapter. The cards gadget calls that adapter to get the item count and to
 * build one PrefabListItemGadget per index, and every item shares the same theme, font and host.
 * An item draws a background, its thumbnail and its display name, and toggles its selection on a
 * left click, reporting the change back through the host, which raises OnSelectionChanged.
 * Selection state lives on the PrefabListItemData objects, so the view-wide select, clear and
 * toggle edit the data directly and then flag every descendant for re-render.
 */
using Core.CoreOS.Graphics;
using Semver;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Cards;
using SolbeTec.GUI.Themes;
using SolbeTec.Resources;
using Utils = SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Prefabs
{
    public class PrefabListItemGadget : GUIBase, IGadget, IImageLoadCompletionListener
    {
        /// <summary>
        /// Holds at most one hovered item across all instances: entering sets it, and leaving
        /// clears it only if it still points at this item, so a late leave from a neighbour cannot
        /// wipe the newer hover.
        /// </summary>
        private static PrefabListItemGadget sm_hoverItem;
        public PrefabListItemGadget()
            : base("PrefabListItem")
        {
            // *Usually* dynamic gadgets are pooled, for lower GC. In this case, I'm not sure there will ever be enough gadgets for that to be a valid concern.
            OnRender.DoEveryTime(RenderPrefabListItem);
            OnMouseDown.DoEveryTime(ToggleSelectedStatus);
            OnEnter.DoEveryTime(GadgetEntered);
            OnLeave.DoEveryTime(GadgetLeft);
            AllowDrag = true;
        }
        public IPrefabListItemGadgetHost Host {  get; set; }
        public PrefabListItemData PrefabListItemData
        {
            get => m_prefabListItemData;
            set { m_prefabListItemData = value; RequireRender = true; }
        }
        public PrefabListItemTheme PrefabListItemTheme
        {
            get => m_prefabListItemTheme;
            set { m_prefabListItemTheme = value; RequireRender = true; }
        }
        /// <summary>
        /// The getter reads the data object directly, so PrefabListItemData must be assigned before
        /// Selected is read.
        /// </summary>
        public bool Selected
        {
            get 
            { 
                return m_prefabListItemData.IsSelected;
            }
            set
            {
                //when multiselection is disabled, ignore calls that would select elements
                if (Host != null && Host.IsMultiselectEnabled() == false)
                {
                    return;
                }

                // The host is told only on a real change; assigning the current value raises
                // nothing.
                if (m_prefabListItemData.IsSelected != value)
                {
                    m_prefabListItemData.IsSelected = value; 
                    RequireRender = true;
                    Host?.OnChildItemsSelectionChanged();
                }
            }
        }

        public Graphics.FontTTF Font 
        {
            get=> m_font;
            set { m_font = value; RequireRender = true; }
        }
        /// <summary>
        /// Only a completed load whose path matches this item's thumbnail triggers a redraw; with
        /// no data the path is null.
        /// </summary>
        public void ImageLoadCompletionHandler(AsyncImageLoadCompletions recentCompletions)
        {
            if (recentCompletions.ContainsFileCompletion(m_prefabListItemData?.ThumbnailImageFilePath))
            {
                RequireRender = true;
            }
        }

        #region Private
        PrefabListItemData m_prefabListItemData;
        PrefabListItemTheme m_prefabListItemTheme;

        const float SelectionBoxThicknessRatio = 0.03f;
        /// <summary>
        /// A fraction of the content height used as a spacing unit in the horizontal layout: at a
        /// height of 40 it gives 4, and the text then starts 40 + 3 × 4 = 52 px from the left.
        /// </summary>
        const float SelectionTagThicknessRatio = 0.1f;
        /// <summary>
        /// A fraction of the content width indented around the grid image: at a width of 100 the
        /// indent is 2 and the image is 96 wide.
        /// </summary>
        const float PictureIndentRatio = 0.02f;
        Graphics.FontTTF m_font;


        private void RenderPrefabListItem(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea)
        {
            // Nothing is drawn until the theme, data and font are all set;
            // DataSourceAdapter.Create sets all three. Returning before the push keeps
            // PushClipRect and PopClipRect paired.
            if (m_prefabListItemTheme == null || m_prefabListItemData == null || m_font == null)
            {
                return;
            }

            Graphics.Scene.PushClipRect(_contentArea);

            var isSelected = m_prefabListItemData.IsSelected;
            var isHovered = this == sm_hoverItem;

            // Selection chooses the palette, and hover then chooses the stronger fill within it:
            // MediumContrast when hovered, otherwise LowContrast.
            Palette4 optionColours =
                isSelected ? m_prefabListItemTheme.Selected : 
                m_prefabListItemTheme.Normal;

            var background = isHovered ? optionColours.MediumContrast : optionColours.LowContrast;
            Graphics.Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, background, default);
            // A cell taller than it is wide, such as 100×140, uses the grid layout; a cell of
            // 300×40, or a square one, uses the horizontal layout.
            if (_contentArea.w < _contentArea.h)
            {   // force grid output when onscreen if we're in a tall rectangle
                RenderGridFormat(_deltatime, _contentArea, optionColours);
            }
            else
            {
                RenderHorizontalFormat(_deltatime, _contentArea, optionColours);
            }

            Graphics.Scene.PopClipRect();
        }

        private void RenderHorizontalFormat(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea, Palette4 palette)
        {
            string imageFilePath = m_prefabListItemData.ThumbnailImageFilePath;
            string text = m_prefabListItemData.Export.DisplayName;

            // Without a thumbnail path, only the background is drawn; the display name is skipped
            // as well.
            if (imageFilePath?.Length > 0)
            {   //data okay if we need it
                float borderSize = _contentArea.h * SelectionTagThicknessRatio;
                // The image is a square as tall as the cell and is pinned to its left edge, so a
                // cell of 8 px height or less draws nothing but the background.
                float imageAreaSize = _contentArea.h;
                //don't render small items
                if (imageAreaSize > 8)
                {
                    var imageRect = new SolbeTec.Core.Utils.rect(
                        _contentArea.left,
                        _contentArea.top,
                        imageAreaSize,
                        imageAreaSize,
                        true
                        );
                    DrawImageFromFile(imageFilePath, imageRect);
                    {//Text
                        float textXOffset = imageAreaSize + borderSize * 3;
                        // With bottom alignment, the text's lower edge sits on the cell's vertical
                        // centre.
                        float textYOffset = _contentArea.CentreV;
                        SolbeTec.TextEditor.TextRenderer.DrawText(text, _contentArea.left + textXOffset, textYOffset,
                            m_font.FontForCurrentDPI(),
                            Graphics.eFontAlign.Left, Graphics.eFontAlign.Bottom,
                            palette.HighContrast);
                    }
                }
            }
        }
        private void RenderGridFormat(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea, Palette4 palette)
        {
            string imageFilePath = m_prefabListItemData.ThumbnailImageFilePath;
            string text = m_prefabListItemData.Export.DisplayName;

            if (imageFilePath?.Length > 0)
            {   //data okay if we need it
                float availableWidth = _contentArea.w;
                float availableHeight = _contentArea.h;

                // Cells 16 px high or less draw only the background.
                if (availableHeight > 16)
                {
                    float indent = PictureIndentRatio * availableWidth;
                    // The image is square, centred horizontally and one indent down from the top;
                    // for a 100×140 cell it is 96×96, starting at 2 px.
                    float imageAreaSize = availableWidth - 2.0f * indent;
                    var imageRect = new SolbeTec.Core.Utils.rect(
                        _contentArea.CentreH - imageAreaSize * 0.5f,
                        _contentArea.top + indent,
                        imageAreaSize,
                        imageAreaSize,
                        true
                        );
                    DrawImageFromFile(imageFilePath, imageRect);
                    {//Text
                        float textXOffset = _contentArea.CentreH;
                        // The text's bottom edge sits half the leftover height above the cell
                        // bottom: for a 100×140 cell the leftover is 140 − 96 = 44, so the text
                        // ends 22 px above the bottom.
                        float textYOffset = _contentArea.bottom - (availableHeight - imageAreaSize) * 0.5f;
                        SolbeTec.TextEditor.TextRenderer.DrawText(text, textXOffset, textYOffset,
                            m_font.FontForCurrentDPI(),
                            Graphics.eFontAlign.Centre, Graphics.eFontAlign.Bottom,
                            palette.HighContrast);
                    }
                }
            }
        }

        private void DrawImageFromFile(string imageFilePath, SolbeTec.Core.Utils.rect imageRect)
        {
            // A nonzero return from the scene draw is treated as a failure, and only then does the
            // host's alternate image get drawn, if the host supplies a non-empty path.
            if ( Graphics.Scene.DrawImageFromFile(
                imageFilePath, 
                imageRect, 
                Graphics.Scene.eImageStretchAndAlignment.CentrePreservingAspect,
                RendererTextureFlags.Default,
                RendererTextureMode.Clamp
                ) != 0)
            {
                string alternateImageFilePath = "";
                if (Host != null)
                {
                    alternateImageFilePath = Host.GetAlternateImagePath();
                }
                if (!string.IsNullOrEmpty(alternateImageFilePath))
                {
                    Graphics.Scene.DrawImageFromFile(
                        alternateImageFilePath,
                        imageRect,
                        Graphics.Scene.eImageStretchAndAlignment.CentrePreservingAspect,
                        RendererTextureFlags.Default,
                        RendererTextureMode.Clamp
                        );
                }
            }
        }
        private void ToggleSelectedStatus(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Only the left button toggles. When the host blocks selection, the setter ignores the
            // change, but a redraw is still requested.
            if (_buttons.HasFlag(eMouseButtons.Left))
            {
                Selected = !Selected;
                RequireRender = true;
            }
        }

        private void GadgetEntered(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            sm_hoverItem = this;
            RequireRender = true;
        }

        private void GadgetLeft(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (sm_hoverItem == this)
            {
                sm_hoverItem = null;
            }
            RequireRender = true;
        }
        #endregion

        #region Gadget Overrides
        public void Load(XmlElement _node)
        {
            GUI.Layout.LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout( XmlElement _node, Layout.LayoutInstanceID _instance)
        {
            GUI.Layout.LayoutManager.BasicAddLayout(this, _node, _instance);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement element = GUI.Layout.LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            {
                GUI.Layout.LayoutManager.SaveContents(this, element, _parentDocument);
            }
            return element;
        }
        #endregion Gadget Overrides
    }

    /// <summary>
    /// The theme is read once, at construction, from the current theme's "base_bg" entry, falling
    /// back to black. That colour and its high-contrast partner form both palettes: Normal blends
    /// 15% and 30% toward the contrast colour, while Selected mirrors this at 85% and 70% and swaps
    /// the background and highlight colours.
    /// </summary>
    public class PrefabListItemTheme
    {
        public readonly Palette4 Normal;
        public readonly Palette4 Selected;
        public PrefabListItemTheme()
        {
            var palette = Themes.ThemeManager.CurrentTheme.ColourPalette;
            SolbeTec.Core.Utils.Colour sourceColour = SolbeTec.Core.Utils.Colour.Black;
            if (palette.TryGetValue("base_bg",out var paletteEntry))
            {
                sourceColour = new SolbeTec.Core.Utils.Colour(paletteEntry);
            }
            SolbeTec.Core.Utils.Colour destinationColour = sourceColour.HighContrastColour;

            {
                var background = sourceColour;
                var paletteItem1 = SolbeTec.Core.Utils.Colour.Lerp(sourceColour, destinationColour, 0.15f);
                var paletteItem2 = SolbeTec.Core.Utils.Colour.Lerp(sourceColour, destinationColour, 0.3f);
                var highlights = destinationColour;

                Normal = new Palette4(background, paletteItem1, paletteItem2, highlights);
            }
            {
                // invert for selection
                var background = destinationColour;
                var paletteItem1 = SolbeTec.Core.Utils.Colour.Lerp(sourceColour, destinationColour, 0.85f);
                var paletteItem2 = SolbeTec.Core.Utils.Colour.Lerp(sourceColour, destinationColour, 0.7f);
                var highlights = sourceColour;

                Selected = new Palette4(background, paletteItem1, paletteItem2, highlights);
            }
        }
    }
    /// <summary>
    /// Four colours ordered from background to strongest contrast; item rendering uses the low or
    /// medium one as the fill and the high one for text.
    /// </summary>
    public class Palette4
    {
        public readonly SolbeTec.Core.Utils.Colour Background;
        public readonly SolbeTec.Core.Utils.Colour LowContrast;
        public readonly SolbeTec.Core.Utils.Colour MediumContrast;
        public readonly SolbeTec.Core.Utils.Colour HighContrast;

        public Palette4(SolbeTec.Core.Utils.Colour background, SolbeTec.Core.Utils.Colour lowContrast, SolbeTec.Core.Utils.Colour mediumContrast, SolbeTec.Core.Utils.Colour highContrast)
        {
            Background = background;
            LowContrast = lowContrast;
            MediumContrast = mediumContrast;
            HighContrast =highContrast;
        }
    }

    public class PrefabListViewGadget : GUIBase, IGadget, IPrefabListItemGadgetHost
    {

        private ScrollPanel m_scrollPanel;
        private Cards.CardsGadget m_cardsGadget;
        /// <summary>
        /// Kept in sync with the adapter only through the DataSource setter, which replaces the
        /// adapter on every assignment.
        /// </summary>
        private ImmutableArray<PrefabListItemData> m_dataSource;
        private Graphics.FontTTF m_fontTTF;
        private PrefabListItemTheme m_prefabListItemTheme;

        #region Constructor
        public PrefabListViewGadget()
            : base("PrefabListView")
        {
            // One font instance is created here and passed to every item through the adapter.
            m_fontTTF = Graphics.FontManager.GetFont("Open Sans", 9.0f, IDE.DefaultFontStyle, Graphics.eRenderMode.Normal, "Regular", true);
            m_prefabListItemTheme = new PrefabListItemTheme();
            m_dataSource = ImmutableArray<PrefabListItemData>.Empty;

            // Create Scroll Gadget
            var scrollPanel = new ScrollPanel();

            scrollPanel.Left = GUIMeasurement.NativePixels(0);
            scrollPanel.Top = GUIMeasurement.NativePixels(0);
            scrollPanel.Width = GUIMeasurement.Percentage(100);
            scrollPanel.Height = GUIMeasurement.Percentage(100);

            scrollPanel.ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.AdjustToScrollBars;
            scrollPanel.ContentColour = SolbeTec.Core.Utils.Colour.Transparent;

            scrollPanel.ScrollBars[0].ScrollBarFlags |= eScrollBarFlags.Required;

            var cardsGadget = new Cards.CardsGadget();
            cardsGadget.Left = GUIMeasurement.NativePixels(0);
            cardsGadget.Top = GUIMeasurement.NativePixels(0);
            cardsGadget.Width = GUIMeasurement.Percentage(100);
            scrollPanel.AddChildGadget(cardsGadget);
            m_scrollPanel = scrollPanel;
            m_cardsGadget = cardsGadget;


            // add to parent the created Scroll gadget
            AddChildGadget(scrollPanel);

            // update on scroll
            scrollPanel.OnScroll.DoEveryTime((eGUIDirection scrollDirection, float scrollAmount) => {
                // update LoD
                cardsGadget.AsyncUpdateContent();
            });
            {
                // The assignment goes through the property instead of the field, so an adapter is
                // installed even for the empty starting array.
                DataSource = m_dataSource.ToImmutableArray();
            }
            DirtyLayout();
        }
        #endregion
        public bool IsMultiselectEnabled()
        {
            return m_multiSelectEnable;
        }
         /// <summary>
         /// Items call this after their own selection changes; the bulk operations below edit the
         /// data directly and do not raise this event.
         /// </summary>
         public void OnChildItemsSelectionChanged()
        {
            OnSelectionChanged.Throw();
        }

        public string GetAlternateImagePath()
        {
            return AlternateImagePath;
        }

        #region Public API
        /// <summary>
        /// Each assignment, including a repeat of the same array, builds a new adapter from the
        /// current theme, font and this host.
        /// </summary>
        public ImmutableArray<PrefabListItemData> DataSource
        {
            get =>  m_dataSource;
            set
            {
                m_dataSource = value;
                // forcefully bind a new value
                m_cardsGadget.GadgetCreator = new DataSourceAdapter(value, m_prefabListItemTheme, this, m_fontTTF);
            }
        }
        public string AlternateImagePath { get; set; }
        bool m_multiSelectEnable = true;
        /// <summary>
        /// Turning multiselect off clears every selection first; after that, item clicks can no
        /// longer select anything, because the item setter returns early.
        /// </summary>
        public bool MultiSelectEnable
        {
            get => m_multiSelectEnable;
            set
            {
                m_multiSelectEnable = value;
                if (!m_multiSelectEnable)
                {
                    ClearSelection();
                }
            }
        }

        /// <summary>
        /// The widest a card can be is the scroll panel's horizontal page size.
        /// </summary>
        public float CardMaxWidthPx => m_scrollPanel.HorizontalPageSize;

        public void SetCardDimensions(float widthPx, float heightPx, float cardSpacingPx)
        {
            m_cardsGadget.SetCardDimensions(widthPx, heightPx, cardSpacingPx);
        }

        public void ClearSelection()
        {
            SetSelectionStateForAll((bool b) => false);
        }
        public void SelectAll()
        {
            SetSelectionStateForAll((bool b) => true);
        }
        public void ToggleSelection()
        {
            SetSelectionStateForAll((bool b) => !b);
        }

        public delegate void OnSelectionChangedDelegate();
        public SolbeTec.Core.Utils.WeakEventStruct<OnSelectionChangedDelegate> OnSelectionChanged = new SolbeTec.Core.Utils.WeakEventStruct<OnSelectionChangedDelegate>();


        #endregion
        #region Private
        /// <summary>
        /// The decision receives each item's current state and returns the new one; for example,
        /// ToggleSelection turns [true, false] into [false, true]. Items are then redrawn, since
        /// their selection state is read from this shared data.
        /// </summary>
        private void SetSelectionStateForAll(Func<bool,bool> selectionDecision)
        {
            foreach (var e in m_dataSource)
            {
                e.IsSelected = selectionDecision(e.IsSelected);
            }
            ForEachDescendant(this, (GUIBase g) => { g.RequireRender = true; });
        }
        /// <summary>
        /// Depth-first over both the ChildGadgets and Gadgets collections, applying the action to
        /// each gadget before descending into it; the root gadget itself is not visited.
        /// </summary>
        private void ForEachDescendant(GUIBase gadget, Action<GUIBase> action)
        {
            foreach (var c in gadget.ChildGadgets)
            {
                action(c);
                ForEachDescendant(c, action);
            }
            foreach (var c in gadget.Gadgets)
            {
                action(c);
                ForEachDescendant(c, action);
            }
        }
        public int FindIntersectedCardIndex(float x, float y)
        {
            return m_cardsGadget.FindIntersectedCardIndex(x, y);
        }
        #endregion Private

        #region Gadget Overrides
        public void Load(XmlElement _node)
        {
            GUI.Layout.LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(XmlElement _node, Layout.LayoutInstanceID _instance)
        {
            GUI.Layout.LayoutManager.BasicAddLayout(this, _node, _instance);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement element = GUI.Layout.LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            {
                GUI.Layout.LayoutManager.SaveContents(this, element, _parentDocument);
            }
            return element;
        }
        #endregion Gadget Overrides

        #region Data Source Adapter
        /// <summary>
        /// Wraps a snapshot of the data source; the cards gadget asks it for a count and then
        /// builds a gadget per index on demand.
        /// </summary>
        class DataSourceAdapter : IDynamicGadgetCreator<GUIBase>
        {
            private readonly ImmutableArray<PrefabListItemData> m_data;
            private readonly PrefabListItemTheme m_theme;
            private SolbeTec.Graphics.FontTTF m_fontTTF;
            private readonly IPrefabListItemGadgetHost m_host;

            public DataSourceAdapter(ImmutableArray<PrefabListItemData> data, PrefabListItemTheme theme, IPrefabListItemGadgetHost host, SolbeTec.Graphics.FontTTF fontTTF)
            {
                m_data = data;
                m_theme = theme;
                m_fontTTF = fontTTF;
                m_host = host;
            }

            public GUIBase Create(int index)
            {
                // The index must lie in [0, GetCount()), or the ImmutableArray indexer throws.
                var e = m_data[index];
                var g = new PrefabListItemGadget
                {
                    PrefabListItemData = e,
                    PrefabListItemTheme = m_theme,
                    Font = m_fontTTF,
                    Host = m_host,
                    //assigned to extra data not used by this control
                    Tag = e.Export?.Asset,
                    ToolTipCaption = e.Export?.Description
                };
                return g;
            }

            public int GetCount()
            {
                return m_data.Count();
            }
        }
        #endregion

    }
}
