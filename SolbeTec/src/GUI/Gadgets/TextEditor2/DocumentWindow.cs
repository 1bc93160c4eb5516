/*
 * Hosts the editors for one workspace resource. Text editor panels are stacked inside a scroll
 * panel, and in unified view each one is wrapped in a collapsible folding panel. Visual editor
 * panels live in a second scroll panel that fills the same area, and only one of the two is
 * enabled at a time. The constructor builds the gadgets, subscribes to render, key,
 * resource-change, option, project-saving and theme events, and then runs the resource-change
 * handler once to build the first set of editors. RefreshView rebuilds the editor list from the
 * resource's document links, reusing existing panels by path and choosing the active panel. The
 * dirty state is recomputed from the path-to-panel map and broadcast to listeners whenever a
 * document's modified flag changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using static SolbeTec.Resources.GMShader;
using SolbeTec.TextEditor2;
using SolbeTec.TextEditor2.TextMate;
using SolbeTec.TextEditor2.Text;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
    public sealed class DocumentWindow : GUIBase
    {
        /// <summary>
        /// Unified-view state as of the last RefreshView or construction. It is compared with the
        /// current state so panels are force-enabled only when switching from split view into
        /// unified view.
        /// </summary>
        private bool wasUnifiedView;
        /// <summary>
        /// Backing field for ActivePanel; it is only changed through that property's setter so the
        /// panel enabling and the workspace event stay in step.
        /// </summary>
        private GUIBase activePanel;
        /// <summary>
        /// Parent of every visual editor panel; the "start_dnd_editor" command adds its gadget
        /// here, and it is enabled only while the active panel is not a text editor.
        /// </summary>
        private ScrollPanel gmlVisualPanel;
        /// <summary>
        /// Maps each document link path to the panel currently showing it. RefreshView rebuilds it
        /// on every call and IsModified walks it to compute the dirty state.
        /// </summary>
        private readonly Dictionary<string, GUIBase> mEditorLinks = new Dictionary<string, GUIBase>();
        /// <summary>
        /// Folding panels created by the last unified-view refresh, cleared at the start of each
        /// RefreshView; the collapse helpers and IsPanelCollapsed read only this list.
        /// </summary>
        private readonly List<DocumentWindow_FoldingPanel> foldingPanels;
        // Empty set
        private StackPanel emptySetPanel;
        
        // Stack Panel
        private StackPanel stackPanel;
        
        /// <summary>
        /// True when multi-document mode is on and the resource either does not provide text, has a
        /// links source property, or has more than one link. Example: with the option on, a text
        /// resource with a null source property and exactly one link gives false, so split view is
        /// used.
        /// </summary>
        public bool IsUnifiedView =>
            TextEditorPanel.Options.MultiDocumentMode && (!(this.Resource is IProvideText navigable) ||
                                                          navigable.DocumentLinksSourceProperty != null ||
                                                          navigable.DocumentLinks.Count > 1);

        /// <summary>
        /// Always read through the workspace, so it reflects a resource change before
        /// DocumentWindow_OnResourceChanged runs.
        /// </summary>
        public ResourceBase Resource => this.Workspace.Resource;

        public bool IsModified
        {
            get
            {
                // Text panels answer from their own document lines; every other panel, such as a
                // visual editor or an error label, is checked through the DocumentRef registered
                // for the same path. The first modified entry ends the scan.
                foreach (var kvp in this.mEditorLinks)
                {
                    var editor = kvp.Value;
                    var resourcePath = kvp.Key;

                    if (editor is TextEditorPanel panel)
                    {
                        if (panel.Document.Lines.Modified)
                            return true;
                    }
                    else
                    {
                        // A path with no DocumentRef counts as unmodified.
                        var documentRef = DocumentRef.Get(resourcePath);
                        if (documentRef != null && documentRef.Modified)
                            return true;
                    }
                }
                
                return false;
            }
        }

        public IDocumentWorkspace Workspace { get; }

        public List<GUIBase> Editors { get; }

        /// <summary>
        /// Adjusts the visibility of the <see cref="gmlVisualPanel"/> 
        /// </summary>
        public GUIBase ActivePanel
        {
            get => this.activePanel;
            private set
            {
                // Update whether the ScrollPanel or the visual panel can be enabled
                if (this.activePanel == value)
                    return;
                // The enabled scroll panel follows the kind of the new panel, and a null value
                // counts as non-text, so it enables the visual panel. The old panel is hidden
                // except when it is a text editor in unified view, because there all stacked
                // documents stay visible at once.
                var oldPanel = this.activePanel;
                if (value is TextEditorPanel)
                {
                    gmlVisualPanel.RequestDisabled = true;
                    ScrollPanel.RequestDisabled = false;
                }
                else
                {
                    gmlVisualPanel.RequestDisabled = false;
                    ScrollPanel.RequestDisabled = true;
                }

                // Hide the old panel (if any)
                if (oldPanel != null)
                {
                    // Not in class view: Disable all panels but the new one
                    if ((!this.IsUnifiedView) || !(oldPanel is TextEditorPanel))
                        oldPanel.RequestDisabled = true;
                }
                // Show the new panel (if any)
                if (value != null)
                    value.RequestDisabled = false;
                
                this.activePanel = value;
                // Raised after the field is updated, so listeners reading ActivePanel already see
                // the new value.
                this.Workspace.OnActivePanelChanged.Throw(value, oldPanel);
            }    
        }

        /// <summary>
        /// Holds the stack panel of text editors and draws the gutter and read-only overlay through
        /// its render events.
        /// </summary>
        public DocumentScrollPanel ScrollPanel { get; private set; }

        /// <summary>
        /// Listeners receive the value of IsModified at the moment of the change, not the state of
        /// the single document that changed.
        /// </summary>
        public WeakEventStruct<OnDirtyStateChangedDel> OnDirtyStateChanged = new WeakEventStruct<OnDirtyStateChangedDel>();

        public delegate void OnDirtyStateChangedDel(bool isDirty);

        /// <summary>
        /// Raised through ThrowFoldingPanelToggled; every listener is dropped in Destroy.
        /// </summary>
        public WeakEventStruct<FoldingPanelToggled> OnFoldingPanelToggled = new WeakEventStruct<FoldingPanelToggled>();

        public delegate void FoldingPanelToggled(DocumentWindow_FoldingPanel _foldingPanel, bool _isCollapsed);

        /// <summary>
        /// The order matters. The lists and gadgets must exist before the resource-change handler
        /// runs, because RefreshView fills the stack panel and the ActivePanel setter toggles
        /// gmlVisualPanel and ScrollPanel.
        /// </summary>
        public DocumentWindow(IDocumentWorkspace workspace)
        {
            this.Workspace = workspace;

            this.foldingPanels = new List<DocumentWindow_FoldingPanel>();
            this.Editors = new List<GUIBase>(4);

            this.StyleName = "fullscreen_editor_window2";
            this.ContentColour = TextEditorPanel.Theme.TmTheme.Background;
            // Captured before the first refresh, so that refresh sees no switch into unified view
            // and leaves panel enabling to the folding and active-panel logic.
            this.wasUnifiedView = this.IsUnifiedView;
            
            this.CreateGadgets();
            this.OnRender.DoEveryTime(this.DocumentWindow_OnRender);
            this.OnKeyDown.DoEveryTime(this.DocumentWindow_OnKeyDown);
            // Subscribed before the handler is called directly with a null old resource. With
            // nothing to unsubscribe, that direct call only builds the editors and starts watching
            // the current resource's links.
            this.Workspace.OnResourceChanged.DoEveryTime(this.DocumentWindow_OnResourceChanged);

            // Note: This will also create the window gadgets
            this.DocumentWindow_OnResourceChanged(this.Resource, null);

            TextEditorPanel.Options.OnChange.DoEveryTime(this.Options_OnChange);

            // We require to save filesystem assets when saving the YYP (like we do with the project file)
            // Also, when project load/complete fails
            IDE.OnProjectSaving.DoEveryTime(this.OnProjectSaving);
            TextMateThemeManager.OnThemesRefreshed.DoEveryTime(this.ThemesRefreshed);
        }

        /// <summary>
        /// Undoes the subscriptions to global and workspace events and, using the same conditions
        /// as DocumentWindow_OnResourceChanged, stops watching the current resource before the base
        /// class tears down the gadgets.
        /// </summary>
        public override void Destroy()
        {
            TextMateThemeManager.OnThemesRefreshed.Remove(this.ThemesRefreshed);
            IDE.OnProjectSaving.Remove(this.OnProjectSaving);
            
            TextEditorPanel.Options.OnChange.Remove(this.Options_OnChange);
            this.Workspace.OnResourceChanged.Remove(this.DocumentWindow_OnResourceChanged);

            if (this.Resource is IProvideText navigable)
            {
                if (navigable.DocumentLinksSourceProperty != null)
                {
                    this.Resource.StopWatchingForChange(this.Resource_DocumentLinksChanged, navigable.DocumentLinksSourceProperty);
                    switch (this.Resource)
                    {
                        case GMObject gmObj:
                            gmObj.StopWatchingForChange(this.HACK_OnGMObjectChanged);
                            break;
                    }
                }
            }
            
            // Listeners are cleared before base.Destroy, so any toggles raised while the child
            // gadgets are destroyed reach nobody.
            this.OnFoldingPanelToggled.ClearListeners();
            
            base.Destroy();
        }

        /// <summary>
        /// Acts only for a dirty included-file resource. It saves the resource and then writes the
        /// text of every modified text editor document straight to that document's SourceFile.
        /// </summary>
        private void OnProjectSaving()
        {
            if (this.Resource is GMIncludedFile includedFile && includedFile.isDirty)
            {
                includedFile.Save();
                // The pattern check on each document also skips any null document yielded by the
                // query.
                foreach (var document in 
                         from tep in this.Editors.OfType<TextEditorPanel>() select tep.Document)
                {
                    if (document is { Lines.Modified: true })
                    {
                        var text = document.Lines.ToString();
                        try
                        {
                            System.IO.File.WriteAllText(document.SourceFile, text);
                        }
                        catch (Exception e)
                        {
                            // A failed write is logged with the path and message instead of being
                            // thrown, so the loop still goes on to the remaining documents.
                            Log.WriteLine(eLog.Critical, "Error saving included file:'{0}' : {1}", document.SourceFile, e.Message);
                        }
                        
                        document.Lines.MarkCurrentStateAsOriginal();
                    }
                }
            }
        }

        /// <summary>
        /// ScrollPanel and gmlVisualPanel both fill the window as siblings, and the ActivePanel
        /// setter keeps exactly one of them enabled. The stack panel lives inside ScrollPanel so
        /// that text editors scroll together.
        /// </summary>
        private void CreateGadgets()
        {
            this.ScrollPanel = new DocumentScrollPanel(this)
            {
                Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false),
                Height = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false),
                ContentColour =  TextEditorPanel.Theme.TmTheme.Background
            };
            // The gutter is drawn during client rendering, under the editors, while the read-only
            // overlay is drawn in the post-render pass on top of them.
            this.ScrollPanel.OnClientRender.DoEveryTime(this.ScrollPanel_RenderGutter);
            this.ScrollPanel.OnPostRender.DoEveryTime(this.ScrollPanel_RenderReadOnlyOverlay);
            this.ScrollPanel.OnMouseDown.DoEveryTime(this.ScrollPanel_OnMouseDown);

            // Stacks its children top to bottom, so in unified view the folding panels appear in
            // document link order.
            this.stackPanel = new StackPanel
            {
                Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel),
                Top = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel),
                StackOrder = eStackOrder.TopToBottom,
                ResizeMode = eStackPanelResizeMode.ResizeAll,
                StackFlags = eStackFlags.FullSizeInternalPanel | eStackFlags.IgnoreViewCheck,
            };

            this.gmlVisualPanel = new ScrollPanel()
            {
                Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false),
                Height = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false),
                LayoutID = new LayoutID("gmlVisualPanel")
            };
            
            this.ScrollPanel.AddChildGadget(this.stackPanel);
            this.AddChildGadget(this.ScrollPanel);
            this.AddChildGadget(this.gmlVisualPanel);
        }

        /// <summary>
        /// A click on the scroll panel outside any editor goes to the last enabled editor, which
        /// must be a text panel. Its selection is cancelled and the cursor is set with int.MaxValue
        /// for both coordinates in line mode; if there is no such panel, the click is ignored.
        /// </summary>
        private void ScrollPanel_OnMouseDown(float mousex, float mousey, eMouseButtons buttons)
        {
            if (!(this.Editors.LastOrDefault(_g => !_g.Disabled) is TextEditorPanel lastPanel))
                return;
            IDE.WindowManager.SetFocus(lastPanel);
            lastPanel.Selection.Cancel();
            lastPanel.Cursor.Set(int.MaxValue, int.MaxValue, eCursorMode.Line);
        }

        /// <summary>
        /// The area is shifted by the horizontal scroll and stretched to at least the whole
        /// scrolled height plus 24 pixels, so the gutter spans all content. Example: h 300 with a
        /// total scroll height of 1000 becomes 1024.
        /// </summary>
        private void ScrollPanel_RenderGutter(TimeSpan deltaTime, rect contentArea)
        {
            if (!(this.ActivePanel is TextEditorPanel tep))
                return;
            
            contentArea.x += this.ScrollPanel.HorizontalScrollValue;
            contentArea.h = Math.Max(contentArea.h, this.ScrollPanel.TotalScrollAreaRect.h + 24f);
            tep.RenderGutterFrame(contentArea, tep.Focused);
        }
        /// <summary>
        /// Drawn only for a read-only document in split view; unified view skips the overlay even
        /// when a document is read-only.
        /// </summary>
        private void ScrollPanel_RenderReadOnlyOverlay(TimeSpan deltaTime, rect contentArea)
        {
            if (!(this.ActivePanel is TextEditorPanel tep))
                return;

            // The same shift and height stretch as the gutter are applied below, so the overlay
            // covers the full scrolled content.
            if (!tep.Document.Lines.ReadOnly || this.IsUnifiedView) return;
            contentArea.x += this.ScrollPanel.HorizontalScrollValue;
            contentArea.h = Math.Max(contentArea.h, this.ScrollPanel.TotalScrollAreaRect.h + 24f);
            tep.RenderReadOnlyOverlay(deltaTime, contentArea);
        }

        /// <summary>
        /// Replaces any earlier message with a new panel centred by 50% margins on all sides. The
        /// icon, text and create button are added only when the resource names a create command,
        /// but the panel is attached and ScrollPanel disabled in every case.
        /// </summary>
        private void AttachEmptySetMessage()
        {
            if (this.emptySetPanel != null)
                this.emptySetPanel.RemoveFromParent();

            this.emptySetPanel = new StackPanel()
            {
                StackOrder = eStackOrder.TopToBottom,
                ResizeMode = eStackPanelResizeMode.ResizeAll,
                Left = new GUIAlignmentInput(50, eGUIAlignmentMode.Percentage),
                Right = new GUIAlignmentInput(50, eGUIAlignmentMode.Percentage),
                Top = new GUIAlignmentInput(50, eGUIAlignmentMode.Percentage),
                Bottom = new GUIAlignmentInput(50, eGUIAlignmentMode.Percentage),
            };
            
            // We need to know how to create new documents
            if (this.Resource is IProvideText documentNavigable && !string.IsNullOrEmpty(documentNavigable.CreateNewDocumentCommand))
            {
                // The asset data may be null, in which case the image gets a null icon path.
                var assetData = IDEAssetData.GetData(Resource.resourceType);
                // The localized asset name is reused in both the message and the button label.
                string createNewLabel = Language.GetString("AssetName_" + documentNavigable.CreateNewDocumentCommand);
                
                // Add title
                emptySetPanel.AddChildGadget(new Image()
                {
                    Width = new GUIAlignmentInput(32, eGUIAlignmentMode.Pixel, false),
                    Height = new GUIAlignmentInput(32, eGUIAlignmentMode.Pixel, false),
                    MarginBottom = new GUIAlignmentInput(15, eGUIAlignmentMode.Pixel, false),
                    VectorIconSize = new GUIAlignmentInput(32, eGUIAlignmentMode.Pixel, false),
                    FontImagePath = assetData?.fontIcon
                });
                emptySetPanel.AddChildGadget(new Label()
                {
                    Caption = Language.GetString("DocumentWindow2_EmptySetMessage", createNewLabel),
                    AutoSize = true
                });
                
                // Add button
                BrowseButton? btnCreateNew;
                // Assigned inline so the click handler can pass the button itself to
                // ShowCreateDocument.
                emptySetPanel.AddChildGadget(btnCreateNew = new BrowseButton()
                {
                    MarginTop = new GUIAlignmentInput(15, eGUIAlignmentMode.Pixel, false),
                    MinWidth = new GUIAlignmentInput(120, eGUIAlignmentMode.Pixel, false),
                    Height = new GUIAlignmentInput(24, eGUIAlignmentMode.Pixel, false),
                    AutoWidth = true,
                    Label = Language.GetString("DocumentWindow2_EmptySetMessage_Create", createNewLabel)
                });
                // When the workspace has no navigation, the click does nothing.
                btnCreateNew.OnButtonClick.DoEveryTime(() =>
                {
                    Workspace.Navigation?.CbView.ShowCreateDocument(btnCreateNew);
                });
            }
            
            
            this.AddChildGadget(this.emptySetPanel);
            // RefreshView re-enables ScrollPanel once the resource has at least one link.
            this.ScrollPanel.RequestDisabled = true;
        }

        /// <summary>
        /// Lets each folding panel raise the window-level toggle event, whose field cannot be
        /// raised directly from another class.
        /// </summary>
        internal void ThrowFoldingPanelToggled(DocumentWindow_FoldingPanel documentWindow_FoldingPanel, bool isCollapsed)
        {
            this.OnFoldingPanelToggled.Throw(documentWindow_FoldingPanel, isCollapsed);
        }

        /// <summary>
        /// Rebuilds the editors from the resource's document links. Existing panels are reused when
        /// the kind of editor still matches, leftovers are destroyed only after every new panel has
        /// been added, and an active panel is chosen and shown on screen. Old stacked gadgets,
        /// including old folding panels, and every visual child start as removal candidates.
        /// </summary>
        public void RefreshView(bool focusNewPanel)
        {
            this.foldingPanels.Clear();
            this.Editors.Clear();
            // The copy ignores case, so a link whose path differs only in letter case still reuses
            // its old panel.
            var oldMap = new Dictionary<string, GUIBase>(this.mEditorLinks, StringComparer.OrdinalIgnoreCase);
            this.mEditorLinks.Clear();

            // Stacked gadgets are removed from the stack without being destroyed, which lets
            // reused panels be added again below.
            var toCheckForRemoval = this.stackPanel.StackedGadgets.ToList();
            toCheckForRemoval.AddRange(this.gmlVisualPanel.ChildGadgets);
            this.stackPanel.RemoveStackedGadgets();

            // The empty-set message is destroyed on every refresh and re-created after the loop
            // only if there are still no links.
            if (this.emptySetPanel != null)
            {
                this.emptySetPanel.RemoveFromParent();
                this.emptySetPanel.Destroy();
                this.emptySetPanel = null;
            }
                
            // A resource without text stops here, leaving the editor lists empty and ActivePanel
            // unchanged.
            if (!(this.Resource is IProvideText provideDoc))
                return;
            
            // K, so this is a bit of a spaghetti code generator here, there's no way around it

            bool isUnifiedView = this.IsUnifiedView;
            bool activePanelFound = false;

            foreach (var entry in provideDoc.DocumentLinks)
            {
                GUIBase panel;
                bool createNewPanel;

                // An old panel is kept only when its kind matches the link. That means a non-text
                // panel for a visualized link, or a text panel for a text link. Example: an error
                // Label for a text link is not a text panel, so it is detached, left among the
                // removal candidates and replaced.
                if (oldMap.TryGetValue(entry.Path, out var toRename))
                {
                    // If there's a panel for the document but the documentLink is for the other type of editor we
                    // remove it from the list. Clean up happens automatically by defaulting panel to CreateVisual/...
                    // removing it from the list and all
                    if ((!(toRename is TextEditorPanel)) == entry.IsDocumentVisualized)
                        toCheckForRemoval.Remove(toRename);
                    else
                    {
                        toRename.RemoveFromParent();
                        toRename = null;
                    }
                }

                if (entry.IsDocumentVisualized)
                {
                    // Visual panels are not stacked, because the creation command already placed
                    // them inside gmlVisualPanel.
                    panel = toRename ?? CreateVisualEditorPanelFor(entry);
                }
                else
                {
                    panel = toRename ?? CreateTextEditorPanelFor(entry);

                    // Each text panel gets a new folding panel. The old one is found as either the
                    // parent or the grandparent of the panel, its collapsed state is copied over,
                    // and it is destroyed later with the other removal candidates.
                    if (isUnifiedView)
                    {
                        // Transfer folding panel into new folding panel
                        var oldFoldingPanel = panel.parent as DocumentWindow_FoldingPanel ?? panel.parent?.parent as DocumentWindow_FoldingPanel;
                        var newFoldingPanel = new DocumentWindow_FoldingPanel(this, entry);
                        panel.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
                        newFoldingPanel.AddChildGadget(panel);
                        this.stackPanel.AddChildGadget(newFoldingPanel);
                        this.foldingPanels.Add(newFoldingPanel);
                        if (oldFoldingPanel != null)
                            // Restore old collapse status
                            newFoldingPanel.IsCollapsed = oldFoldingPanel.IsCollapsed;
                        // Split view had disabled every panel except the active one, so panels are
                        // re-enabled only on the switch into unified view.
                        if (!this.wasUnifiedView)
                            panel.RequestDisabled = false;
                    }
                    else
                    {
                        // At this point ActivePanel may still refer to a panel from before the
                        // refresh, in which case only that panel stays enabled.
                        this.stackPanel.AddChildGadget(panel);
                        // Unsplit visual: Hide all but the active one
                        panel.RequestDisabled = !(panel == this.ActivePanel);
                    }
                }
                
                // Only do on new panel to not break multi-view
                if (toRename == null)
                {
                    // Only new panels get their tag and focus handler. Reused panels already have
                    // both, so subscribing again would run the handler twice.
                    panel.Tag = entry.Resource;
                    // Gaining focus makes the panel active, which is how clicks and SetFocus calls
                    // drive ActivePanel.
                    panel.OnFocus.DoEveryTime(focus =>
                    {
                        if (!focus)
                            return;
                        this.ActivePanel = panel;
                    });

                }
                
                
                // Needs to be at a later time because of front-to-back rendering and scrolling is unit-less per item...
                // also, WindowManager.SetFocus doesn't transfer focus to non-visible items
                this.Editors.Add(panel);
                // Editors keeps every panel, but if two links share a path, this map keeps only
                // the last one.
                this.mEditorLinks[entry.Path] = panel;
                // A panel is taken as active when none is set yet, or when new panels should be
                // focused and this one is new. When several panels qualify, the last one overrides
                // the earlier ones.
                if (this.ActivePanel == null || (focusNewPanel && toRename == null)) // focusNewPanel only works with new panels
                {
                    // Because ! applies before ??, a panel with no folding parent produces null,
                    // which ?? turns into false. So only panels inside an expanded folding panel
                    // are picked here, and the rest are left to the fallback after the loop.
                    if (!((panel.parent as DocumentWindow_FoldingPanel) ?? (panel.parent?.parent as DocumentWindow_FoldingPanel))?.IsCollapsed ?? false)
                    {
                        // Focus is deferred until after input handling because, as noted above,
                        // SetFocus does not transfer focus to items that are not yet visible.
                        WindowManager.OnPostInput.DoOnce(() =>
                        {
                            IDE.WindowManager.SetFocus(panel);
                        });
                        this.ActivePanel = panel;
                        activePanelFound = true;
                    }
                }
            }

            // Number of active documents
            if (provideDoc.DocumentLinks.Count <= 0)
                this.AttachEmptySetMessage();
            else
                // The empty message will block the scroll panel from being selectable natively
                this.ScrollPanel.RequestDisabled = false;

            // Deleting after adding everything is important for transfer of focus from one gadget to another
            foreach (var item in toCheckForRemoval)
                item.Destroy();
            
            // Make sure the active panel is somewhere in the current set
            if (!this.Editors.Contains(this.ActivePanel))
            {
                // Reached when the active panel is null or no longer among the editors. The first
                // editor, or null when there are none, becomes active, and its focus is deferred.
                var panel = this.Editors.FirstOrDefault();
                WindowManager.OnPostInput.DoOnce(() =>
                {
                    IDE.WindowManager.SetFocus(panel);
                });
                this.ActivePanel = panel;
            }
            
            // Update dirty state
            this.OnDirtyStateChanged.Throw(this.IsModified);
            // Updated only after the loop, because the loop compares the new mode against the
            // previous one.
            this.wasUnifiedView = isUnifiedView;
            
            // Scrolling waits for layout so the folding panel positions are current. The index
            // check drops the scroll if the active panel left the editor list before the callback
            // ran.
            if (activePanelFound)
            {
                //Scroll to active panel
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    int activePanelId = this.Editors.IndexOf(this.ActivePanel);
                    if (activePanelId >= 0 && activePanelId < this.Editors.Count)
                    {
                        GUIBase activePanel = this.Editors[activePanelId];
                        this.ScrollTo(activePanel);
                    }
                });
            }
        }

        /// <summary>
        /// Refreshes every text editor's document; visual editors are left alone.
        /// </summary>
        public void RefreshDocuments()
        {
            foreach (var editor in this.Editors.OfType<TextEditorPanel>())
            {
                editor.Document.Refresh();
            }
        }

        /// <summary>
        /// Looks up the folding panel whose FocusGadget is the given panel; a panel without one, as
        /// in split view, counts as not collapsed.
        /// </summary>
        public bool IsPanelCollapsed(GUIBase panel)
        {
            var result = this.foldingPanels.FirstOrDefault(x => x.FocusGadget == panel);
            return result is { IsCollapsed: true };
        }

        /// <summary>
        /// A new resource without text returns first, so the old watchers stay and the panels are
        /// untouched. Otherwise old watchers stop, the view is rebuilt, the first editor is forced
        /// active, and watchers start on the new resource. Both watcher changes happen only when a
        /// links source property exists, and GMObject resources are also watched for every change.
        /// </summary>
        private void DocumentWindow_OnResourceChanged(ResourceBase newResource, ResourceBase oldResource)
        {
            if (!(newResource is IProvideText))
                return; // Update workspace but don't update panels :table_flip:
            
            if (oldResource is IProvideText oldPT)
            {
                if (oldPT.DocumentLinksSourceProperty != null)
                {
                    oldResource.StopWatchingForChange(this.Resource_DocumentLinksChanged, oldPT.DocumentLinksSourceProperty);
                    switch (oldResource)
                    {
                        case GMObject gmObj:
                            gmObj.StopWatchingForChange(this.HACK_OnGMObjectChanged);
                            break;
                    }
                }
            }
            
            this.RefreshView(false);
            // Overrides whatever RefreshView chose, so a resource change always starts on the
            // first editor.
            this.ActivePanel = this.Editors.FirstOrDefault();

            if (newResource is IProvideText newPT)
            {
                if (newPT.DocumentLinksSourceProperty != null)
                {
                    newResource.StartWatchingForChange(this.Resource_DocumentLinksChanged, newPT.DocumentLinksSourceProperty);
                    switch (newResource)
                    {
                        case GMObject gmObj:
                            gmObj.StartWatchingForChange(this.HACK_OnGMObjectChanged);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the documents and then the view when the property is "parentObjectId" itself,
        /// or starts with it and ends with ".eventList" or ".parentObjectId". Example:
        /// "parentObjectId.eventList" matches, but "parentObjectId.name" does not.
        /// </summary>
        private void HACK_OnGMObjectChanged(object _sender, string _propertyName)
        {
            if(_propertyName == "parentObjectId")
            {
                this.RefreshDocuments();
                this.RefreshView(false);
            }
            else if (_propertyName.StartsWith("parentObjectId")
                     && (_propertyName.EndsWith(".eventList") || _propertyName.EndsWith(".parentObjectId")))
            {
                this.RefreshDocuments();
                this.RefreshView(false);
            }
        }

        /// <summary>
        /// Any property other than "instanceCreationOrder" counts as new documents, so new panels
        /// get focus.
        /// </summary>
        private void Resource_DocumentLinksChanged(object sender, string property)
        {
            // When the docs are changed, we need to switch to that document only when
            // a new one is created but *not* when an existing one is reordered.

            bool focusNewPanel = property != "instanceCreationOrder";
            this.RefreshView(focusNewPanel);
        }

        /// <summary>
        /// Only ScrollPanel needs updating here, because the window's own background colour is read
        /// afresh on every render.
        /// </summary>
        private void ThemesRefreshed() => this.ScrollPanel.ContentColour = TextEditorPanel.Theme.TmTheme.Background;

        /// <summary>
        /// Fills the whole window with the theme background, and skips the fill when the colour's
        /// raw value is zero.
        /// </summary>
        public void DocumentWindow_OnRender(TimeSpan _deltatime, rect _contentArea)
        {
            Colour background = TextEditorPanel.Theme.TmTheme.Background;
            if (background.Value != 0u)
                SolbeTec.Graphics.Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, background);
        }

        /// <summary>
        /// Returns true when one of the listed hotkeys was handled. The collapse and expand hotkeys
        /// are checked first and work without navigation; the navigation hotkeys are checked only
        /// when the workspace has navigation. The key arguments themselves are not read.
        /// </summary>
        public bool DocumentWindow_OnKeyDown(Key key, Scancode scancode, KeyModifiers modifiers, bool repeat)
        {
            if (Hotkey.IsPressed("CollapseAllDocuments"))
            {
                this.SetAllPanelsCollapsedAs(true);
            }
            else if (Hotkey.IsPressed("ExpandAllDocuments"))
            {
                this.SetAllPanelsCollapsedAs(false);
            }
            else if (Hotkey.IsPressed("CollapseCurrentDocument"))
            {
                this.SetActivePanelCollapsedAs(true);
            }
            else if (Hotkey.IsPressed("ExpandCurrentDocument"))
            {
                this.SetActivePanelCollapsedAs(false);
            }
            else if(Workspace.Navigation != null)
            {
                if (Hotkey.IsPressed("ToggleAssetNavigation"))
                {
                    Workspace.Navigation.CbAsset.ToggleDropdown();
                }
                else if (Hotkey.IsPressed("ToggleCreateAsset"))
                {
                    Workspace.Navigation.CbAsset.ShowCreateAsset();
                }
                else if (Hotkey.IsPressed("ToggleDocumentNavigation"))
                {
                    Workspace.Navigation.CbView.ToggleDropdown();
                }
                else if (Hotkey.IsPressed("ToggleCreateDocument"))
                {
                    Workspace.Navigation.CbView.ShowCreateDocument();
                }

                else if (Hotkey.IsPressed("ToggleSymbolsNavigation"))
                {
                    Workspace.Navigation.CbSymbols.ToggleDropdown();
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Affects only folding panels from the last unified-view refresh, so it does nothing in
        /// split view.
        /// </summary>
        public void SetAllPanelsCollapsedAs(bool value)
        {
            foreach (var panel in this.foldingPanels)
                panel.IsCollapsed = value;
        }

        /// <summary>
        /// Toggles the active editor's visibility. Should be rendered as "collapse" if value is set to true and "expand
        /// if value is set to false.
        /// </summary>
        /// <param name="value">The visibility of the active panel</param>
        public void SetActivePanelCollapsedAs(bool value)
        {
            // Walks up from the active panel to its folding panel and does nothing if there is
            // none. After a collapse, focus moves to the next editor, whose index is found by
            // passing index + 1 through MathHelper.Wrap over the editor count; with a single
            // editor the focus does not change.
            var activeEditor = this.ActivePanel;
            var gadget = activeEditor;
            while (gadget != null && !(gadget is DocumentWindow_FoldingPanel))
                gadget = gadget.parent;

            if (gadget is not DocumentWindow_FoldingPanel panel)
                return;
            
            panel.IsCollapsed = value;
            // Move to next panel for expanding
            if (value == true)
            {
                var index = this.Editors.IndexOf(activeEditor);
                var newPanel = index == -1 ? null : this.Editors[MathHelper.Wrap(index + 1, 0, this.Editors.Count)];
                if(newPanel != null && activeEditor != newPanel)
                    IDE.WindowManager.SetFocus(newPanel);
            }
        }
        
        /// <summary>
        /// Scrolls to the folding panel enclosing the target, so split-view panels, which have no
        /// folding panel, never scroll. Example: clip top 0 and height 500 give a tolerance of 50.
        /// A target at y 30 scrolls to 30, one at 300 does not scroll, and one at 1800 with a total
        /// height of 2000 is clamped to 1500.
        /// </summary>
        public void ScrollTo(GUIBase relTarget)
        {
            while (relTarget != null && !(relTarget is DocumentWindow_FoldingPanel))
                relTarget = relTarget.parent;

            if (relTarget == null)
                return;

            rect clipRect = this.ScrollPanel.RelativeClipRect;
            float scrollValue = relTarget.RelativeContentRect.y;

            //Don't scroll if target is in view, outside of the first and last tenth
            float tolerance = clipRect.h / 10;
            if (scrollValue >= clipRect.top + tolerance && scrollValue <= clipRect.bottom - tolerance)
                return;
            
            this.ScrollPanel.VerticalScrollValue = Math.Clamp(scrollValue, 0, Math.Max(0, this.ScrollPanel.TotalScrollAreaRect.h - clipRect.h));
        }
        

        // Used by: TextEditorPanel
        private GUIBase CreateTextEditorPanelFor(DocumentLink documentLink)
        {
            Document? text = DocumentManager.OpenExistingOrNew(documentLink);

            if (text is null)
            {
                return new Label($"Unable to open text document '{documentLink.Path}'");
            }
            var panel = new TextEditorPanel(this, text)
            {
                Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
            };
            // For an object resource, an event that belongs to another object is opened read-only.
            if(this.Resource is GMObject)
            {
                if (documentLink.Resource is GMEvent gmEvent)
                {
                    // Dirty hack to protect cross-document/object event overriding (shouldn't be possible)
                    text.Lines.ReadOnly = gmEvent.parent != this.Resource;
                }
            }


            panel.Document.Lines.OnModifiedChanged.DoEveryTime(Lines_OnModifiedChanged);
            
            // A change to isDnD means the link should switch to the visual editor; see
            // ResourceDnD_Changed below.
            documentLink.Resource.StartWatchingForChange(ResourceDnD_Changed, nameof(GMEvent.isDnD));
            
            panel.OnDestroyed.DoEveryTime(sender =>
            {
                // Cleanup
                panel.Document.Lines.OnModifiedChanged.Remove(Lines_OnModifiedChanged);
                documentLink.Resource.StopWatchingForChange(ResourceDnD_Changed, nameof(GMEvent.isDnD));
                DocumentManager.Close(documentLink.Resource);
            });
            
            return panel;

            // Raises a "document" change on the resource only when the text becomes modified, but
            // rebroadcasts the overall dirty state in both directions.
            void Lines_OnModifiedChanged(bool localModified)
            {
                if(localModified)
                    this.Resource.Throw_Change("document");
                this.OnDirtyStateChanged.Throw(this.IsModified);
            }

            // Rebuilding lets the reuse check in RefreshView detect the kind mismatch and create
            // the other editor. The panel tagged with this link's resource is then made active
            // again.
            void ResourceDnD_Changed(object? sender, string prop)
            {
                this.RefreshView(false);
                this.ActivePanel = this.Editors.FirstOrDefault(x => x.Tag == documentLink.Resource);
            }
        }

        /// <summary>
        /// Reads the file synchronously, opens it on the GML language client if there is one, opens
        /// the document and registers a DocumentRef. It then runs the command that creates the
        /// visual gadget. Success is detected by gmlVisualPanel gaining a child, and on failure
        /// null is returned.
        /// </summary>
        private GUIBase CreateVisualEditorPanelFor(DocumentLink documentLink)
        {
            string projectFileLocation = LanguageManager.ResolveFullPathFromProjectRelativePath(documentLink.Path);
            string? documentContent = null;
            // The callback receives the file text as its sender argument; a failed or empty read
            // leaves the content null, which becomes "" below.
            FileSystem.ReadText(projectFileLocation, OnSuccess).wait();
            
            void OnSuccess(object sender, object data)
            {
                documentContent = (string)sender;
            }

            if (documentContent == null)
                documentContent = "";
            // We open a document on the server to pass tokens updates from GML
            LanguageManager.GetLspClientForTmScope("source.gml")?.OpenDocument(projectFileLocation, documentContent, "source.gml");
            
            // Open the corresponding document
            DocumentManager.OpenExistingOrNew(documentLink);

            // Shared by the destroy handler and the isDnD handler, so the document is closed only
            // once.
            bool wasClosed = false;
            
            DocumentRef? docRef = DocumentRef.Create(projectFileLocation, this.Resource, documentLink.Resource);
            docRef.ContentType = eContentType.DragAndDrop;
            docRef.IsReadOnly = false;

            // Counted before the command so that a new child can be told apart from existing ones.
            int initialChildCount = this.gmlVisualPanel.ChildGadgets.Count;
            // Create the visual gadget
            Command.execute("start_dnd_editor", this.gmlVisualPanel, docRef, this.Resource, documentLink.Resource);
            // If unsuccessful, cleanup
            if (initialChildCount == this.gmlVisualPanel.ChildGadgets.Count || this.gmlVisualPanel.ChildGadgets.Count == 0)
                return null!;

            var list = this.gmlVisualPanel.ChildGadgets;
            GUIBase panel = list[list.Count - 1];
            // Starts disabled; the ActivePanel setter enables it once it becomes active.
            panel.RequestDisabled = true;
            panel.HandleMouseEvents = true;

            // Every change to the link's resource refreshes the dirty state, and an isDnD change
            // switches the editor kind.
            documentLink.Resource.StartWatchingForChange(ResourceModified_Changed);
            documentLink.Resource.StartWatchingForChange(ResourceDnD_Changed, nameof(GMEvent.isDnD));
            docRef.OnModifiedChanged.DoEveryTime(DocRef_OnModifiedChanged);

            panel.OnDestroyed.DoEveryTime((a) =>
            {
                // Effectively cleanup
                // This only works because dnd event don't create new documents, which would have triggered this both...
                if(!wasClosed)
                {
                    DocumentManager.Close(documentLink.Resource);
                    wasClosed = true;
                }
                documentLink.Resource.StopWatchingForChange(ResourceModified_Changed);
                documentLink.Resource.StopWatchingForChange(ResourceDnD_Changed, nameof(GMEvent.isDnD));
                docRef.OnModifiedChanged.Remove(DocRef_OnModifiedChanged);
                docRef.RemoveThisReference();
            });
            
            return panel;
            
            // Only a "dnd" change on a dirty resource raises the window resource's "document"
            // change, while every change rebroadcasts the dirty state.
            void ResourceModified_Changed(object? sender, string prop)
            {
                if (documentLink.Resource.isDirty && prop == "dnd")
                    // Call this here to not call it indefinitely
                    this.Resource.Throw_Change("document");
                this.OnDirtyStateChanged.Throw(this.IsModified);
            }
            
            // The document is closed before the rebuild so its pending changes are written first;
            // wasClosed stops the destroy handler from closing it again.
            void ResourceDnD_Changed(object? sender, string prop)
            {
                // Make sure it's written before it's closed otherwise changes will be dropped
                if (!wasClosed)
                {
                    DocumentManager.Close(documentLink.Resource);
                    wasClosed = true;
                }
                
                this.RefreshView(false);
                this.ActivePanel = this.Editors.FirstOrDefault(x => x.Tag == documentLink.Resource);
            }
            
            void DocRef_OnModifiedChanged(bool _modified)
            {
                this.OnDirtyStateChanged.Throw(this.IsModified);
            }
        }
        
        /// <summary>
        /// Filesystem shader links are matched by their Path, and all other assets by reference to
        /// the panel's Tag. The result is null when nothing matches or the match is not of type T.
        /// </summary>
        public T? GetPanelForAsset<T>(ResourceBase asset) where T : GUIBase => 
            this.Editors.FirstOrDefault(x =>
            {
                if (asset is GMShader_FilesystemLink fsLink && x.Tag is GMShader_FilesystemLink tag)
                    return tag.Path == fsLink.Path;
                return x.Tag == asset;
            }) as T;

        /// <summary>
        /// A multi-document mode change rebuilds the view, focuses the first editor and resets the
        /// vertical scroll to 0, which otherwise survives the refresh. A theme name change only
        /// recolours ScrollPanel.
        /// </summary>
        private void Options_OnChange(List<string> changed)
        {
            if (changed.Any(x => x == "cloud.Code Editor 2.MultiDocumentMode"))
            {
                this.RefreshView(false);
                
                // Presentation hack:
                // When the view makes you glance over the document you where in, bring you back to the first one
                var firstEditor = this.Editors.FirstOrDefault();
                if (firstEditor != null)
                {
                    // First panel will be related to current docs
                    IDE.WindowManager.SetFocus(firstEditor);
                    // Scroll panel will stay the same over refresh calls
                    this.ScrollPanel.VerticalScrollValue = 0;
                }
            }
            else if (changed.Any(x => x == "cloud.Code Editor 2.Theme.themeName"))
            {
                this.ScrollPanel.ContentColour = TextEditorPanel.Theme.TmTheme.Background;
            }
        }
    }
}
