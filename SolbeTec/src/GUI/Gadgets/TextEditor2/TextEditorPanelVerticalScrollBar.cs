/*
 * Draws a vertical scroll bar for a document window's text editors. It can widen to show a small
 * map of the editor lines, draw diagnostic marks along its right edge, and show a hover popup of
 * full-size lines near the cursor. Document edits, fold changes, resizes and option changes all go
 * through FlagRefreshMap, which batches them into one RefreshMapRegion call after the next
 * post-layout pass. RefreshMapRegion draws the map into ContentAreaRenderTarget and stores mMapTop
 * and mMapContentHeight. The render code, the mouse handlers and the preview all read those two
 * values to convert between scroll positions and map pixels. Subscriptions to the active panel's
 * document and folding events follow focus changes and are removed again in Destroy.
 */
using Graphics;
using Graphics.Text;
using SharpFont;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Timers;
using SolbeTec.TextEditor2;
using static SolbeTec.TextEditor2.Folding;
using SolbeTec.TextEditor2.Text;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
  // Wrapper around the standard ScrollBar that adds error/warning indicators and an optional map.
  internal class TextEditorPanelVerticalScrollBar : ScrollBar, IGadget
  {
    /// <summary>
    /// Preview popup size in layout pixels; CreatePreviewTooltip applies both values to the popup
    /// through GUIAlignmentInput.
    /// </summary>
    const int PreviewWidth = 400;
    const int PreviewHeight = 120;
    /// <summary>
    /// previewWindow and windowDisplayTimer stay null whenever the preview option is off, and
    /// DestroyPreviewTooltip sets both back to null.
    /// </summary>
    PopupWindow previewWindow;
    DranoTor windowDisplayTimer;
    /// <summary>
    /// isPreviewActive makes DisplayPreviewWindow and DismissPreviewWindow do nothing when called
    /// twice in a row; isMouseIn is checked again when the timer callback fires.
    /// </summary>
    bool isPreviewActive;
    bool isMouseIn;

    /// <summary>
    /// Set by a mouse down inside the viewport rectangle and cleared by mouse up; only while it is
    /// set does dragging scroll the panel.
    /// </summary>
    bool mapGrabbed;
    /// <summary>
    /// Distance from the click to the centre of the viewport rectangle, so the rectangle does not
    /// jump to centre itself on the cursor when a drag starts.
    /// </summary>
    float mapGrabOffset;
    /// <summary>
    /// Snapshot of the scroll panel size taken at the end of RefreshMapRegion and used by
    /// ScrollPanel_LayoutUpdate to skip small resizes.
    /// </summary>
    int prevScrollPanelW, prevScrollPanelH;
    /// <summary>
    /// Scroll value at the last map refresh; Slider_OnSliderValueChanged skips the redraw when the
    /// scroll value still equals it.
    /// </summary>
    float prevScrollV;
    /// <summary>
    /// Y offset, in DPI pixels, at which the map content starts: zero when the map fits in the bar,
    /// negative when the map slides with scrolling.
    /// </summary>
    float mMapTop;
    /// <summary>
    /// Full map height in DPI pixels; it starts at -1, so the slider handler returns early until
    /// the first refresh has run.
    /// </summary>
    float mMapContentHeight = -1;

    /// <summary>
    /// True while a refresh callback is queued; RefreshMapRegion and Destroy clear it, so a stale
    /// queued callback does nothing.
    /// </summary>
    bool mapNeedsRefresh;

    /// <summary>
    /// Panel whose Document and Folding events are currently subscribed, kept so they can be
    /// unsubscribed on focus change or in Destroy.
    /// </summary>
    TextEditorPanel subscribedPanel;

    const int mapLineHeight = 3;
    /// <summary>
    /// Converts editor pixel heights to map heights at 3 px per line; with a theme LineHeight of 18
    /// this gives 3/18, so 600 px of content becomes 100 map pixels.
    /// </summary>
    float mapLineScale => mapLineHeight / (float)TextEditorPanel.Theme.LineHeight;

    /// <summary>
    /// Reused across preview renders: Reset at the start of Preview_OnRender and End after all
    /// lines are queued.
    /// </summary>
    readonly Text.BatchState textBatch;

    readonly DocumentWindow documentWindow;
    readonly ScrollPanel scrollPanel;

    /// <summary>
    /// Shared by all instances and filled by the first constructor; the diagnostic pass looks up
    /// each severity except None, which it skips before the lookup.
    /// </summary>
    static Dictionary<DocumentDiagnosticSeverity, Colour> colors;

    /// <summary>
    /// Power-of-two render target holding the map. It is disposed and set to null when the mode
    /// changes and recreated only when the needed size differs.
    /// </summary>
    public TextureRef ContentAreaRenderTarget { get; private set; }

    public TextEditorPanelVerticalScrollBar(DocumentWindow documentWindow, ScrollPanel scrollPanel) : base(eGUIDirection.Vertical, "scrollbar")
    {
      this.documentWindow = documentWindow ?? throw new ArgumentNullException(nameof(documentWindow));
      this.scrollPanel = scrollPanel ?? throw new ArgumentNullException(nameof(scrollPanel));

      ScrollBarFlags |= eScrollBarFlags.Required;

      textBatch = new Text.BatchState();

      if (colors == null)
      {
        colors = new Dictionary<DocumentDiagnosticSeverity, Colour>()
                 {
                   { DocumentDiagnosticSeverity.Error, new Colour(212, 12, 13, 255) },
                   { DocumentDiagnosticSeverity.Warn, new Colour(232, 232, 53, 255) },
                   { DocumentDiagnosticSeverity.Suggestion, new Colour(86, 192, 242, 255) }
                 };
      }

      // A 14 px strip pinned to the right edge. The slider is also pinned right and 14 px wide, so
      // any extra width set by UpdateLayoutForMode lies to their left and holds the map.
      var diagPanel = new GUIBase()
      {
        StyleName = "scroll_bar",
        ContentColour = Colour.White,
        Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
        Width = new GUIAlignmentInput(14, eGUIAlignmentMode.Pixel)
      };
      diagPanel.OnRender.DoEveryTime(RenderContent);

      AddChildGadget(diagPanel);

      ScrollButtons[0].Right = new GUIAlignmentInput(3, eGUIAlignmentMode.Pixel);
      ScrollButtons[1].Right = new GUIAlignmentInput(3, eGUIAlignmentMode.Pixel);

      Slider.Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
      Slider.Thumb.Right = new GUIAlignmentInput(2, eGUIAlignmentMode.Pixel);
      Slider.Bar.Right = new GUIAlignmentInput(2, eGUIAlignmentMode.Pixel);
      Slider.Bar.ContentColour = Colour.White;
      Slider.Width = new GUIAlignmentInput(14, eGUIAlignmentMode.Pixel);

      Slider.ContextMenu = new ContextMenu();
      // Opens the preferences tree at the same option key that TextEditorPanel_OnSettingsChange
      // watches for mode changes.
      Slider.ContextMenu.AddEntry("Go To Preferences", () =>
      {
        Command.execute("open_prefs_tree", new object[] { "cloud.Code Editor 2.VerticalScrollBarMode" });
        return;
      });

      // The map and viewport rectangle are drawn in client render; the diagnostic marks are drawn
      // in post render, on top of them.
      OnClientRender.DoEveryTime(ScrollBar_OnRender);
      OnPostClientRender.DoEveryTime(ScrollBar_OnPostRender);

      OnMouseDown.DoEveryTime(ScrollBar_OnMouseDown);
      OnMouseUp.DoEveryTime(ScrollBar_OnMouseUp);
      OnMouseMove.DoEveryTime(ScrollBar_OnMouseMove);

      // Every subscription made from here down is removed again in Destroy; the per-panel ones are
      // added later by DocumentWindow_OnActivePanelChanged.
      Slider.OnSliderValueChanged.DoEveryTime(Slider_OnSliderValueChanged);
      TextEditorPanel.Options.OnChange.DoEveryTime(TextEditorPanel_OnSettingsChange);

      documentWindow.Workspace.OnActivePanelChanged.DoEveryTime(DocumentWindow_OnActivePanelChanged);
      documentWindow.OnFoldingPanelToggled.DoEveryTime(DocumentWindow_OnFoldingPanelToggled);

      scrollPanel.OnPostLayoutUpdate.DoEveryTime(ScrollPanel_LayoutUpdate);

      // Sets the width for the current mode and queues the first map refresh before the preview
      // popup is built.
      UpdateLayoutForMode();

      CreatePreviewTooltip();
    }

    /// <summary>
    /// Moves the document and folding subscriptions from the panel losing focus to the one gaining
    /// it. It also copies the new panel's LineHeight into the button and drag increments and three
    /// times that into the wheel increment. Moving focus to a non-editor only unsubscribes.
    /// </summary>
    void DocumentWindow_OnActivePanelChanged(GUIBase newFocus, GUIBase oldFocus)
    {
      var oldPanel = oldFocus as TextEditorPanel;
      if (oldPanel != null)
      {
        oldPanel.Document.OnDocumentChanged.Remove(Document_OnDocumentChanged);
        oldPanel.Folding.OnRegionCollapsedChanged.Remove(Folding_OnRegionCollapsedChanged);
        if (subscribedPanel == oldPanel)
          subscribedPanel = null;
      }

      var newPanel = newFocus as TextEditorPanel;
      if (newPanel != null)
      {
        ButtonIncrement = newPanel.LineHeight;
        MouseMoveIncrement = newPanel.LineHeight;
        WheelIncrement = newPanel.LineHeight * 3;
        newPanel.Folding.OnRegionCollapsedChanged.DoEveryTime(Folding_OnRegionCollapsedChanged);
        newPanel.Document.OnDocumentChanged.DoEveryTime(Document_OnDocumentChanged);
        subscribedPanel = newPanel;
        UpdateLayoutForMode();
      }
    }

    /// <summary>
    /// The DoOnce callback is queued only on the first request, so a burst of edits produces one
    /// redraw after layout. If RefreshMapRegion runs directly in between, it clears the flag and
    /// the queued callback does nothing.
    /// </summary>
    void FlagRefreshMap()
    {
      if (!mapNeedsRefresh)
      {
        mapNeedsRefresh = true;

        WindowManager.OnPostLayout.DoOnce(() =>
        {
          if (mapNeedsRefresh)
            RefreshMapRegion();

          return;
        });
      }
    }

    void DocumentWindow_OnFoldingPanelToggled(DocumentWindow_FoldingPanel _foldingPanel, bool _isCollapsed)
    {
      FlagRefreshMap();
    }

    /// <summary>
    /// Tears down the preview first, then undoes each constructor and per-panel subscription, so no
    /// event can reach this gadget after base.Destroy.
    /// </summary>
    public override void Destroy()
    {
      DestroyPreviewTooltip();

      TextEditorPanel.Options.OnChange.Remove(TextEditorPanel_OnSettingsChange);
      scrollPanel.OnPostLayoutUpdate.Remove(ScrollPanel_LayoutUpdate);
      documentWindow.Workspace.OnActivePanelChanged.Remove(DocumentWindow_OnActivePanelChanged);
      documentWindow.OnFoldingPanelToggled.Remove(DocumentWindow_OnFoldingPanelToggled);
      if (subscribedPanel != null)
      {
        subscribedPanel.Document.OnDocumentChanged.Remove(Document_OnDocumentChanged);
        subscribedPanel.Folding.OnRegionCollapsedChanged.Remove(Folding_OnRegionCollapsedChanged);
        subscribedPanel = null;
      }

      // Clearing the flag stops an already queued post-layout callback from redrawing into a
      // disposed target.
      mapNeedsRefresh = false;
      ContentAreaRenderTarget?.Dispose();
      ContentAreaRenderTarget = null;

      base.Destroy();
    }

    /// <summary>
    /// Reacts only to the three scroll bar options. The null check on previewWindow stops a second
    /// CreatePreviewTooltip from adding its mouse handlers twice.
    /// </summary>
    void TextEditorPanel_OnSettingsChange(List<string> _changed)
    {
      if (_changed.Contains("cloud.Code Editor 2.VerticalScrollBarMode") ||
          _changed.Contains("cloud.Code Editor 2.VerticalScrollBarShowPreviewTooltip") ||
          _changed.Contains("cloud.Code Editor 2.VerticalScrollBarShowDiagnostics"))
      {
        UpdateLayoutForMode();
        if (!TextEditorPanel.Options.VerticalScrollBarShowPreviewTooltip)
        {
          DestroyPreviewTooltip();
        }
        else if (previewWindow == null)
        {
          CreatePreviewTooltip();
        }
      }
    }

    void UpdateLayoutForMode()
    {
      // Map width per mode, added to the 14 px strip; for example MediumMap gives a total width of
      // 94 px, while Bar leaves 14 px and RefreshMapRegion then draws nothing.
      int w = TextEditorPanel.Options.VerticalScrollBarMode switch
              {
                eScrollBarMode.Bar => 0,
                eScrollBarMode.SmallMap => 50,
                eScrollBarMode.MediumMap => 80,
                eScrollBarMode.LargeMap => 100,
                _ => 0
              };

      Width = new GUIAlignmentInput(w + 14, eGUIAlignmentMode.Pixel);

      // The old target has the wrong width after a mode change; it is disposed here, and the
      // queued refresh recreates it at the right size.
      ContentAreaRenderTarget?.Dispose();
      ContentAreaRenderTarget = null;

      FlagRefreshMap();
    }

    // Mouse down handler that handles scrolling by grabbing the map.
    void ScrollBar_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      // The idea here is that we first see if we can grab the scroll bar on the map. If so, then don't attempt to scroll via the map.
      float mapRenderScale = mapLineScale * GUILayout.DPIPixelToScreenConversion;
      // Viewport rectangle height on screen: with a content height of 600, a scale of 3/18 and a
      // DPI factor of 1 this is 100, the same formula ScrollBar_OnRender uses to draw it.
      float scaledScreenHeight = (int)(RelativeContentRect.h * mapRenderScale);
      float warpedMapTop = mMapTop * GUILayout.DPIPixelToScreenConversion;
      // Top of the drawn viewport rectangle; for example a scroll value of 1200 at scale 3/18
      // gives 200 plus the map offset.
      float mapTop = scrollPanel.VerticalScrollValue * mapRenderScale + warpedMapTop;
      if (_mousey >= mapTop && _mousey <= (mapTop + scaledScreenHeight))
      {
        mapGrabbed = true;
        mapGrabOffset = _mousey - (mapTop + scaledScreenHeight * 0.5f);
      }
      else // Nope, so scroll to where the mouse was clicked instead.
      {
        // Centres the viewport on the click: mouse 300, map top 0, half height 50 gives 250 /
        // (3/18) = 1500, then clamps it to the slider range.
        float scrollPos = (_mousey - warpedMapTop - scaledScreenHeight * 0.5f) / mapRenderScale;
        scrollPanel.Scroll(eGUIDirection.Vertical, MathHelper.Clamp(scrollPos, 0, Slider.MaxValue));
      }
    }
    void ScrollBar_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      // Any button release on this gadget ends a map drag.
      mapGrabbed = false;
    }

    void ScrollBar_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      // Dragging scrolls only while the left button is held and the grab began inside the viewport
      // rectangle.
      if (((int)_buttons & (int)eMouseButtons.Left) != 0 && mapGrabbed)
      {
        // This one is a little more complex as we need to compute a scroll position for the desired pixel position, but that position has been constrained by the height of the map.
        // Ergo we need to compute the source scroll position.
        float mapRenderScale = mapLineScale * GUILayout.DPIPixelToScreenConversion;
        int screenHeight = (int)RelativeContentRect.h;
        float scaledScreenHeight = (int)(RelativeContentRect.h * mapRenderScale);
        float scrollPosMapY = _mousey - mapGrabOffset;
        float scrollPos;
        float mapContentHeight = scrollPanel.Layout.ChildAreaRect.h;
        // When the scaled content is taller than the bar, the map itself slides, so the
        // rectangle's travel across the bar maps onto the whole scroll range.
        if (mapContentHeight * mapRenderScale > screenHeight)
        {
          // This one is easy:
          float totalScrollHeight = mapContentHeight - screenHeight;
          // Example: bar 600, rectangle 100, content 6000, target y 350 gives (350 - 50) / 500 =
          // 0.6, which lerps to 0.6 * 5400 = 3240.
          float ratio = (scrollPosMapY - scaledScreenHeight * 0.5f) / (screenHeight - scaledScreenHeight);
          scrollPos = MathHelper.Lerp(0, totalScrollHeight, ratio);
        }
        else
        {
          // This is a special case where we don't handle sensible scrolling because the map is smaller than the desired area to scroll.
          // As such, we actually just do a linear mapping of the desired position to the total coordinate.
          scrollPos = (scrollPosMapY - mMapTop - scaledScreenHeight * 0.5f) / mapRenderScale;
        }

        scrollPanel.Scroll(eGUIDirection.Vertical, MathHelper.Clamp(scrollPos, 0, Slider.MaxValue));
      }
    }

    void ScrollBar_OnRender(TimeSpan _deltatime, rect _contentarea)
    {
      var lineHeight = TextEditorPanel.Theme.LineHeight;
      // Insets the blit 3 px from the left and 18 px overall from the right, the same width
      // RefreshMapRegion rendered, so texels map one to one horizontally.
      _contentarea.x = 3 * GUILayout.DPIPixelToScreenConversion;
      _contentarea.w = RelativeContentRect.w - 18 * GUILayout.DPIPixelToScreenConversion;

      // Render map:
      if (ContentAreaRenderTarget != null)
      {
        // Takes only the used top-left part of the power-of-two texture; the height is converted
        // to DPI pixels because the map was drawn in DPI pixels.
        rect sourceRegion = new rect(0, 0, _contentarea.w, _contentarea.h * GUILayout.ScreenToDPIPixelConversion);
        Scene.DrawTexturedQuadRegion(ContentAreaRenderTarget, _contentarea, sourceRegion);

        // Draw the current screen representation:
        float mapRenderScale = 3.0f / lineHeight;
        float scaledScreenHeight = (int)(RelativeContentRect.h * mapRenderScale * GUILayout.DPIPixelToScreenConversion);
        float scaledScreenY = (scrollPanel.VerticalScrollValue * mapRenderScale + mMapTop) * GUILayout.DPIPixelToScreenConversion;
        Scene.DrawQuad(_contentarea.x, scaledScreenY, _contentarea.w, scaledScreenHeight, new Colour(255, 255, 255, 64), null);
      }
    }

    /// <summary>
    /// Draws one mark for each diagnostic of each editor whose resource has an entry in
    /// LanguageManager.Diagnostics. Mark positions use the slider-to-scroll-area height ratio, so
    /// they show the place in the whole content rather than on the map.
    /// </summary>
    void ScrollBar_OnPostRender(TimeSpan _deltatime, rect _contentarea)
    {
      if (!TextEditorPanel.Options.VerticalScrollBarShowDiagnostics)
        return;

      PrimitiveBuilder<VertexFormatXYC> primbuilder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6, "ScrollBar_OnPostRender");

      // Rounded up to whole pixels, so a DPI factor of 1.5 gives a 3 px mark.
      float warningThickness = (float)Math.Ceiling(2 * GUILayout.DPIPixelToScreenConversion);
      float warningWidth = 7 * GUILayout.DPIPixelToScreenConversion;

      float ratio = Slider.AbsoluteContentRect.h / scrollPanel.TotalScrollAreaRect.h;

      // Subtracting this from an editor's absolute top gives the editor's offset within the full
      // scroll content, independent of the current scroll.
      float scroll = scrollPanel.AbsoluteContentRect.y - scrollPanel.VerticalScrollValue;

      var guiUnderControl = documentWindow.Editors;

      for (int j = 0, jCount = guiUnderControl.Count; j != jCount; ++j)
      {
        if (guiUnderControl[j] is not TextEditorPanel te)
          continue;

        if (LanguageManager.Diagnostics.TryGetValue(te.Document.Link.Resource, out var diags) == false)
          continue;

        float sp = _contentarea.y + (te.AbsoluteContentRect.y - scroll);

        for (int i = 0, iCount = diags.Count; i != iCount; ++i)
        {
          var diag = diags[i];
          if (diag.Severity == DocumentDiagnosticSeverity.None)
            continue;

          // Places the mark at the bottom of the diagnostic's start line; for example StartLine
          // 99, LineHeight 18, editor offset 0 and ratio 0.1 give (1782 + 18) * 0.1 = 180.
          float midY = (sp + diag.StartLine * te.LineHeight + te.LineHeight) * ratio;

          // All marks go into one batch, which is drawn by the single End call after the loops.
          Scene.DrawQuad(ClientRenderRect.right - warningWidth, (int)(midY - warningThickness * 0.5), warningWidth, warningThickness, colors[diag.Severity], primbuilder);
        }
      }

      primbuilder.End(true);
    }

    void Folding_OnRegionCollapsedChanged(Node _node, bool _oldvalue, bool _newvalue)
    {
      FlagRefreshMap();
    }

    /// <summary>
    /// Returns early when the map fits in the bar, because the map then does not move with
    /// scrolling, or when the scroll value has not changed since the last refresh. Otherwise it
    /// redraws right away instead of waiting for layout.
    /// </summary>
    void Slider_OnSliderValueChanged(float newValue)
    {
      if (mMapContentHeight * GUILayout.DPIPixelToScreenConversion <= RelativeContentRect.h || prevScrollV == scrollPanel.VerticalScrollValue)
        return;

      RefreshMapRegion();
    }

    void ScrollPanel_LayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
    {
      // Only refresh the map when our scroll panel that we control the movement of is resized since we don't need to care about heights beyond that.
      if (_updated)
      {
        float threshold = 32 * GUILayout.DPIPixelToScreenConversion; // throttle refreshes so the map isn't redrawn on every pixel of width change
        // Width must change by more than the threshold (32 px at DPI factor 1), while any change
        // in height triggers a refresh.
        if (Math.Abs(_contentArea.w - prevScrollPanelW) > threshold || _contentArea.h != prevScrollPanelH)
          FlagRefreshMap();
      }
    }

    void Document_OnDocumentChanged(Document doc, int startline, int startcolumn, int endline, int endcolumn, string text)
    {
      FlagRefreshMap();
    }

    /// <summary>
    /// Renders the map into the render target in DPI pixels, line by line, across the same editors
    /// and padding that Preview_OnRender uses. It stops at the bottom of the texture. Before any
    /// work it clears the refresh flag, so calls made while a refresh is queued cancel the queued
    /// one.
    /// </summary>
    void RefreshMapRegion()
    {
      mapNeedsRefresh = false;

      if (TextEditorPanel.Options.VerticalScrollBarMode == eScrollBarMode.Bar)
        return;

      int w = (int)(RelativeContentRect.w - 18 * GUILayout.DPIPixelToScreenConversion);
      int h = (int)(RelativeContentRect.h * GUILayout.ScreenToDPIPixelConversion);

      // Returns only when both sizes are zero; a zero width with a nonzero height still goes on.
      if (w == 0 && h == 0)
        return;

      // Rounds each size up to a power of two, for example 80 x 900 becomes 128 x 1024, and
      // recreates the target only when that size changes.
      int texW = GetNextPow2(w);
      int texH = GetNextPow2(h);

      if (ContentAreaRenderTarget == null || ContentAreaRenderTarget.width != texW || ContentAreaRenderTarget.height != texH)
      {
        ContentAreaRenderTarget?.Dispose();
        ContentAreaRenderTarget = TextureManager.CreateRenderTarget(new ImageRef(texW, texH), global::Core.CoreOS.Graphics.RendererTextureFlags.Linear);
      }

      Texture bf = ContentAreaRenderTarget.ActualTexture;

      float totalW = scrollPanel.RelativeClipRect.w;

      // Shrinks the horizontal axis so drawing widths given in scroll panel units fit the map; for
      // example w 80, totalW 800 and DPI factor 1 give 0.2. scaleY stays 1, so y values are map
      // pixels.
      float scaleX = w / totalW * 2 / GUILayout.DPIPixelToScreenConversion;
      float scaleY = 1;


      Scene.PushRenderTarget(ContentAreaRenderTarget, true);
      Scene.PushMatrix(Matrix4.CreateScale(scaleX, scaleY, 1));
      { 
        // The target is reused between refreshes, so the whole texture is cleared to transparent
        // first.
        irect stinky = new irect(0, 0, texW, texH);
        bf.ClearRegion(stinky, Colour.Transparent);

        var batch = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6, "TE2_VScroll_Minimap");

        var guiUnderControl = documentWindow.Editors;

        bool unifiedView = documentWindow.IsUnifiedView;
        float lineScale = mapLineScale;
        float contentHeight = scrollPanel.Layout.ChildAreaRect.h;
        float scaledScreenHeight = contentHeight * lineScale;

        float mapStartY = 0;
        // When the map is taller than the bar, it slides with the scroll. For example content 6000
        // at 1/6 gives 1000, and with h and the bar both 600, a half-way scroll puts the map top
        // at -200; the ratio is capped at 1.
        if (scaledScreenHeight > h)
        {
          float totalScroll = contentHeight - RelativeContentRect.h;
          float scrollRatio = Math.Min(scrollPanel.VerticalScrollValue / totalScroll, 1);
          mapStartY = MathHelper.Lerp(0, h - scaledScreenHeight, scrollRatio);
        }

        mMapTop = mapStartY;
        mMapContentHeight = scaledScreenHeight;

        // Space before each editor: (1 + PrecedingPadLines) map rows of 3 px, so two pad lines
        // give 9 px.
        float padHeight = (1 + TextEditorPanel.Options.PrecedingPadLines) * 3;

        // In unified view every editor is stacked with a divider above it; otherwise only the
        // active panel is drawn. Collapsed panels add only their padding.
        foreach (var te in guiUnderControl.OfType<TextEditorPanel>())
        {
          if (unifiedView)
          {
            // The divider is skipped only when the whole padding band is above the top of the
            // texture.
            if (mapStartY > -padHeight)
              Scene.DrawQuad(0, mapStartY, w / scaleX, 1, TextEditorPanel.Theme.TmTheme.GutterDocumentDivider, null);

            mapStartY += padHeight;
          }
          else if (documentWindow.ActivePanel != te)
          {
            continue;
          }

          if (!documentWindow.IsPanelCollapsed(te))
          {
            float renderScaledHeight = te.RelativeContentRect.h * lineScale;
            // An editor lying entirely above the visible area is skipped in one step by adding its
            // scaled height.
            if (mapStartY + renderScaledHeight <= 0)
            {
              mapStartY += renderScaledHeight;
            }
            else
            {
              TextBuffer lines = te.Document.Lines;
              // Resolves the regions still visible after folding, so lines inside collapsed folds
              // are never drawn.
              VirtualPage virtualPage = te.Document.Folding.ResolveVirtualPage(0, lines.Count);

              bool outOfBounds = false;

              for (int i = 0; i < virtualPage.Count && !outOfBounds; i++)
              {
                VirtualRegion region = virtualPage[i];

                // Skips the lines that are above the texture top: a map top of -30 skips 10 lines
                // and moves the top to 0. The clamp to the region size lets a region lying fully
                // above be skipped whole.
                int lineSkip = Math.Clamp((int)(-mapStartY / 3), 0, Math.Max(0, region.Count));

                mapStartY += lineSkip * 3;

                for (int j = region.StartPhysLine + lineSkip; j < region.EndPhysLine && j < lines.Count; j++)
                {
                  TextBufferLine line = lines[j];
                  // Draws each line as a preview row at the current map y, spanning w / scaleX in
                  // unscaled units so it fills the map width, then steps down one 3 px row.
                  line.Visual.RenderPreview(0, mapStartY, 2, w / scaleX, batch);
                  mapStartY += 3;

                  if (mapStartY >= h) // stop when we're out of bounds on the pixel buffer for rendering.
                  {
                    outOfBounds = true;
                    break;
                  }
                }
              }
            }
          }

          // Space after each editor, FollowingPadLines rows of 3 px, added even for collapsed
          // panels.
          mapStartY += TextEditorPanel.Options.FollowingPadLines * 3;

          if (mapStartY >= h)
            break;
        }

        batch.End(true);
      }
      Scene.PopRenderTarget();

      // Records the sizes and scroll value this map was drawn for, for the throttling checks in
      // the layout and slider handlers.
      prevScrollPanelW = (int)scrollPanel.RelativeContentRect.w;
      prevScrollPanelH = (int)scrollPanel.RelativeContentRect.h;
      prevScrollV = scrollPanel.VerticalScrollValue;
    }

    /// <summary>
    /// Builds the popup from its layout, hooks root_panel rendering and this bar's enter, leave and
    /// move events, and creates the timer. The timer callback opens the popup only if the mouse is
    /// still over the bar. If the option is off or the layout is missing, it returns with nothing
    /// created.
    /// </summary>
    void CreatePreviewTooltip()
    {
      if (!TextEditorPanel.Options.VerticalScrollBarShowPreviewTooltip)
        return;

      XmlElement popupLayout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("CodeEditor2_VerticalScrollBar_Preview"));
      if (popupLayout == null)
      {
        YYDebug.Assert(false, "Failed to retrieve preview tooltip layout");
        return;
      }

      // The popup ignores the mouse and stays open when focus is lost; only DismissPreviewWindow
      // closes it.
      previewWindow = new PopupWindow()
      {
        StyleName = "verticalscrollbar_preview",
        HandleMouseEvents = false,
        CloseOnFocusLost = false,
        ClampToView = false,
        AddToWorkspace = true
      };

      previewWindow.AddLayout(popupLayout);
      previewWindow.LayoutCreated();

      previewWindow.Width = new GUIAlignmentInput(PreviewWidth, eGUIAlignmentMode.Pixel, true);
      previewWindow.Height = new GUIAlignmentInput(PreviewHeight, eGUIAlignmentMode.Pixel, true);

      GUIBase rp = previewWindow.FindGadget<GUIBase>("root_panel", true);
      rp.OnClientRender.DoEveryTime(Preview_OnRender);

      OnEnter.DoEveryTime(Preview_OnMouseEnter);
      OnLeave.DoEveryTime(Preview_OnMouseLeave);
      OnMouseMove.DoEveryTime(Preview_OnMouseMove);

      windowDisplayTimer = new DranoTor(false, 600, () =>
      {
        if (isMouseIn)
          DisplayPreviewWindow();
      });
    }

    /// <summary>
    /// Removes the handlers and stops the timer before destroying the popup, so no late event or
    /// timer callback can reach a destroyed window.
    /// </summary>
    void DestroyPreviewTooltip()
    {
      if (previewWindow == null)
        return;

      OnEnter.Remove(Preview_OnMouseEnter);
      OnLeave.Remove(Preview_OnMouseLeave);
      OnMouseMove.Remove(Preview_OnMouseMove);

      windowDisplayTimer.Stop();
      DismissPreviewWindow();

      previewWindow.OnClientRender.ClearListeners();
      previewWindow?.Destroy();
      previewWindow = null;
      windowDisplayTimer = null;
    }

    void Preview_OnMouseEnter(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      isMouseIn = true;
      // The timer starts only with no button pressed, so dragging into the bar does not start the
      // preview delay.
      if (!windowDisplayTimer.IsTicking && _buttons == eMouseButtons.None)
      {
        windowDisplayTimer.Start();
      }
    }

    void Preview_OnMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      isMouseIn = false;
      // Leaving the bar hides the popup and cancels any pending display.
      DismissPreviewWindow();
      windowDisplayTimer.Stop();
    }

    /// <summary>
    /// Pressing any button hides the popup and cancels the timer; while the popup is shown it
    /// follows the cursor's vertical position.
    /// </summary>
    void Preview_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      if (isMouseIn && !windowDisplayTimer.IsTicking && _buttons == eMouseButtons.None)
      {
        windowDisplayTimer.Start();
      }
      else if (_buttons != eMouseButtons.None)
      {
        DismissPreviewWindow();
        windowDisplayTimer.Stop();
      }

      if (isPreviewActive)
      {
        point pop = GetPreviewWindowPos();
        if (pop != null)
          previewWindow.SetPosition(pop, false);
      }
    }

    /// <summary>
    /// Repeats the map's layout walk at full line height. The content row under the cursor on the
    /// map is centred vertically in the popup, and in unified view each editor gets a header with
    /// its document icon and name.
    /// </summary>
    void Preview_OnRender(TimeSpan _deltatime, rect _contentarea)
    {
      Scene.DrawQuad(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, TextEditorPanel.Theme.TmTheme.Background, null);

      textBatch.Reset();

      bool unifiedView = documentWindow.IsUnifiedView;

      int lineHeight = TextEditorPanel.Theme.LineHeight;

      // Mostly duplicated from the map code above
      var guiUnderControl = documentWindow.Editors;

      float lineScale = mapLineScale;
      // Turns the cursor's offset into the bar into content pixels; 100 px at scale 1/6 and DPI
      // factor 1 gives -600.
      float mapStartY = -(DesktopManager.MouseY - AbsoluteContentRect.top) / (lineScale * GUILayout.DPIPixelToScreenConversion);
      // Center it a bit by adjusting y by height - lineheight
      mapStartY += (_contentarea.h - lineHeight) * 0.5f;

      // Make it match where the minimap is - always on the mouse.
      mapStartY += mMapTop / lineScale;

      float maxHeight = _contentarea.h;

      // Padding before each editor in full line heights, where the map uses 3 px rows.
      float padheight = (1 + TextEditorPanel.Options.PrecedingPadLines) * lineHeight;

      foreach (var te in guiUnderControl.OfType<TextEditorPanel>())
      {
        if (unifiedView)
        {
          if (mapStartY > -padheight)
          {
            DocumentLink doclink = te.Document.Link;
            string name = Language.GetString(doclink.Name, doclink.NameArguments);
            IconTTF icon = null;
            if (doclink.IconPath != null)
              icon = IconTTF.FromString(doclink.IconPath);

            HbFontFace baseFace;
            TextEditorPanel.Theme.MatchRule(null, out _, out _, out baseFace, out _);
            // Header text uses the bold variant of the theme's base face, falling back to the
            // default face when no bold face is found.
            HbFontFace font = HbFontManager.GetFont(baseFace.FaceInfo.FullName, StyleFlags.Bold) ?? HbFontManager.DefaultFace;

            int ysize = TextEditorPanel.Theme.Font.Size;
            Colour colour = TextEditorPanel.Theme.TmTheme.GutterDocumentDivider;

            float draw_x = 6;
            if (icon != null)
            {
              HbFontFace iconFont = HbFontManager.GetFont(icon.FontName);
              // The icon glyph is drawn slightly lower than the name; its advance plus 5 px moves
              // the name to the right.
              draw_x += (int)Text.Draw((int)draw_x, (int)mapStartY + lineHeight / 6, ((char)icon.Glyph).ToString(), iconFont, TextEditorPanel.Theme.Font.Size, colour, null, false, textBatch);
              draw_x += 5;
            }
            draw_x += Text.Draw((int)draw_x, (int)mapStartY, name, font, ysize, colour, null, false, textBatch);
            // A divider line starts 14 px past the end of the name and runs to the right edge.
            Scene.DrawQuad(draw_x + 14, mapStartY + lineHeight / 2f, _contentarea.w, 1, TextEditorPanel.Theme.TmTheme.GutterDocumentDivider, null);
          }

          mapStartY += padheight;
        }
        else if (documentWindow.ActivePanel != te)
        {
          continue;
        }

        if (!documentWindow.IsPanelCollapsed(te))
        {
          if (mapStartY + te.RelativeContentRect.h <= 0)
          {
            mapStartY += te.RelativeContentRect.h;
          }
          else
          {
            TextBuffer lines = te.Document.Lines;
            VirtualPage virtualPage = te.Document.Folding.ResolveVirtualPage(0, lines.Count);

            bool outOfBounds = false;

            for (int i = 0; i < virtualPage.Count && !outOfBounds; i++)
            {
              VirtualRegion region = virtualPage[i];

              // Same skip as the map but in full line heights, so lines scrolled above the popup
              // top cost no rendering.
              int lineSkip = Math.Clamp((int)(-mapStartY / te.LineHeight), 0, Math.Max(0, region.Count));
              mapStartY += lineSkip * te.LineHeight;

              for (int j = region.StartPhysLine + lineSkip; j < region.EndPhysLine && j < lines.Count; j++)
              {
                TextBufferLine line = lines[j];
                line.Visual.Render(4, mapStartY, textBatch);
                mapStartY += te.LineHeight;

                if (mapStartY >= maxHeight) // stop when we're out of bounds on the rendertarget.
                {
                  outOfBounds = true;
                  break;
                }
              }
            }
          }
        }

        mapStartY += TextEditorPanel.Options.FollowingPadLines * lineHeight;

        if (mapStartY >= maxHeight)
          break;
      }

      // Text is flushed before the borders, so the two boxes are drawn over any line that runs
      // into the edge, the background-coloured one first and the gray one on top.
      textBatch.End();

      Scene.DrawBox(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, TextEditorPanel.Theme.TmTheme.Background, null, 4);
      Scene.DrawBox(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, Colour.Gray, null, 1);
    }

    point GetPreviewWindowPos(int _desktopId = -1)
    {
      // With no desktop id the current workspace is used; otherwise the active tab of that
      // desktop's chrome. Any null in the chain makes the method return null.
      rect desktopRect = (_desktopId != -1 ? (IDE.WindowManager.GetDesktopDetails(_desktopId)?.Chrome?.tabControl?.ActiveTab) : IDE.WindowManager.CurrentWorkspace)?.TabPanel?.AbsoluteContentRect;
      if (desktopRect != null)
      {
        var vScrollbarAreaX = this.Layout.AbsoluteContentRect.x - desktopRect.x;

        int? mouseY = _desktopId == -1 ? WindowManager.MouseY : WindowManager.GetDesktop(_desktopId)?.MouseY;
        if (mouseY.HasValue)
          return new point(vScrollbarAreaX - previewWindow.Width.value - 8, (mouseY.Value - desktopRect.top) - previewWindow.Height.value / 2f);
      }

      return null;
    }

    void DisplayPreviewWindow()
    {
      if (previewWindow == null || isPreviewActive)
        return;

      // Uses the desktop under the mouse so the popup opens on the window the cursor is in.
      int desktopId = WindowManager.MouseOverDesktopID;

      point popupPos = GetPreviewWindowPos(desktopId);
      if (popupPos != null)
        previewWindow.ActivateAt(popupPos, null, false, false, desktopId, false);

      isPreviewActive = true;
    }

    void DismissPreviewWindow()
    {
      if (previewWindow == null || !isPreviewActive)
        return;

      previewWindow.DeactivatePopup();
      isPreviewActive = false;
    }

    /// <summary>
    /// Layout loading, adding and saving are passed to LayoutManager's generic helpers for the
    /// IGadget contract.
    /// </summary>
    public void Load(XmlElement _node)
    {
      LayoutManager.BasicLoad<TextEditorPanelVerticalScrollBar>(this, _node);
    }

    public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
    {
      LayoutManager.BasicAddLayout<TextEditorPanelVerticalScrollBar>(this, _node, _instance, true);
    }

    public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
    {
      return LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
    }
  }
}
