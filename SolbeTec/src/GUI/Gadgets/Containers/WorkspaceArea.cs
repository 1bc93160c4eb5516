/*
 * Hosts chains of windows on a surface that the user can pan and zoom, and keeps those chains
 * placed and apart. Mouse drags, the wheel, magnify and two-finger gestures move the layout's clip
 * offset or change its clip scale, and every zoom goes through WorkspaceZoom, which keeps the
 * point under the cursor fixed. AddChain wraps new gadgets in chains and stacks a batch of them
 * one below another, and after each layout pass WorkspaceArea_PostLayout pushes overlapping chains
 * above or below the chains that changed. PanToGadget and the zoom helpers run animations that
 * drive the Animate properties while dirty layout is blocked, and their completion callbacks
 * release the block. The class also draws a background image set by preferences, builds a context
 * menu, and handles drag and drop of resources, document tabs and chains.
 */
using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Animation;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using Colour = SolbeTec.Core.Utils.Colour;
using SolbeTec.Plugins;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using DocumentTabItem = SolbeTec.GUI.Gadgets.Documents2.DocumentTabItem;

namespace SolbeTec.GUI.Gadgets.Containers
{
    public class WorkspaceArea : SolbeTec.GUI.GUIBase
    {
        [CSS("mouse_wheel_zoom_increment", "the amount the clip scale factor changes by for one mouse wheel notch", eCSSMode.Style)]
        public float WheelZoomIncrement
        {
            get;
            set;
        }

        [CSS("mouse_wheel_scroll_increment", "the amount the clip scale y pos changes by for one mouse wheel notch", eCSSMode.Style)]
        public float WheelScrollIncrement
        {
            get;
            set;
        }

        [CSS("mouse_move_zoom_increment", "the amount the clip scale factor changes by for one relative pixel movement of the mouse", eCSSMode.Style)]
        public float MouseMoveZoomIncrement
        {
            get;
            set;
        }

        /// <summary>
        /// Lower bound of ClipScale, used by the clamp in WorkspaceZoom and by ShowAllWindows;
        /// MaxScale below is the matching upper bound.
        /// </summary>
        [CSS("min_zoom", "the minimum clip scale", eCSSMode.Style)]
        public float MinScale
        {
            get;
            set;
        }

        [CSS("max_zoom", "the maximum clip scale", eCSSMode.Style)]
        public float MaxScale
        {
            get;
            set;
        }

        [CSS("drop_offset", "the offset from the mouse position to position the first dropped chain", eCSSMode.Style)]
        public ipoint DropOffset
        {
            get;
            set;
        }

        [CSS("new_chain_offset", "the offset from the vis area to position a new chain", eCSSMode.Style)]
        public ipoint NewChainOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Backing field for BackgroundTexture. The render handler reads it directly, and the
        /// setter replaces it through UpdateTextureRef, which disposes whatever it held before.
        /// </summary>
        private TextureRef m_BackgroundTexture;
        TextureRef BackgroundTexture
        {
            get
            {
                return m_BackgroundTexture;
            }
            set
            {
                UpdateTextureRef(value, ref m_BackgroundTexture);
            }
        }

        /// <summary>
        /// Mirrors the ShowBackground preference as UpdateSettings last applied it. It starts
        /// false, so the render handler is hooked only once the preference turns true.
        /// </summary>
        private bool m_ShowBackgroundTexture
        {
            get;
            set;
        }

        /// <summary>
        /// Fit mode for the background. UpdateSettings refreshes it only while the background is
        /// shown, and the render handler switches on it.
        /// </summary>
        private WorkspaceChain.WorkspaceGlobalSettings.eImageFit m_BackgroundImageFit
        {
            get;
            set;
        }

        /// <summary>
        /// Chains whose layout changed in the current pass. The hook that AddChain installs
        /// collects them, and WorkspaceArea_PostLayout consumes them and then clears the list.
        /// </summary>
        List<WorkspaceChain> m_updatedChains = new List<WorkspaceChain>();

        // The pans PanToGadget begins (no skin ships them): the zoom back to 1, then what is left of
        // the pan (AnimatePan) to nothing.
        static WorkspaceArea()
        {
            var pan = new List<KeyFrameStorage> { new KeyFrameStorage { Transition = eTransition.Lerp, Property = "AnimatePan", Destination = new point(0, 0), Time = 250 } };
            var zoom = new List<KeyFrameStorage> { new KeyFrameStorage { Transition = eTransition.Lerp, Property = "AnimatePanZoom", Destination = 1.0f, Time = 250 } };
            AnimationManager.Register("workspace_pan", new AnimationSequenceStorage(new List<List<KeyFrameStorage>> { pan }));
            AnimationManager.Register("workspace_zoompan", new AnimationSequenceStorage(new List<List<KeyFrameStorage>> { zoom, pan }));
        }

        /// <summary>
        /// Panning wraps the cursor by default, and laptop compatibility locking is allowed. After
        /// setup, every skin reload reloads the background texture through OnSkinReload.
        /// </summary>
        public WorkspaceArea() : base("workspace_area")
        {
            WrapCursorWhenPanning = true;
            AllowLaptopCompatibilityLock = true;
            StyleName = "workspace_area";
            InitialiseWorkspaceArea();
            Skin.OnSkinReload.DoEveryTime(OnSkinReload);
        }

        /// <summary>
        /// Reloads the background image named by the preference on every skin reload, whether or
        /// not the background is shown. While the render handler is unhooked, nothing is drawn.
        /// </summary>
        void OnSkinReload()
        {
            BackgroundTexture?.Dispose();
            BackgroundTexture = null;
            var backgroundTextureName = PreferencesManager.GetSetting<string>("machine.General Settings.Background.BackgroundImage");
            BackgroundTexture = TextureManager.Load(backgroundTextureName);
        }

        /// <summary>
        /// The defaults for the two offsets are applied only when no value has been set yet, so a
        /// value already assigned is kept. The subscriptions on PreferencesManager and
        /// WindowManager made here are removed again in Destroy.
        /// </summary>
        private void InitialiseWorkspaceArea()
        {
            if (DropOffset == null)
            {
                DropOffset = new ipoint(-30, -10);
            }

            if (NewChainOffset == null)
            {
                NewChainOffset = new ipoint(40, 40);
            }

            // event handlers

            OnMouseDown.DoEveryTime(WorkspaceArea_MouseDown);
            OnMouseUp.DoEveryTime(WorkspaceArea_MouseUp);
            OnMouseMove.DoEveryTime(WorkspaceArea_MouseMove);
            OnMouseWheel.DoEveryTime(WorkspaceArea_MouseWheel);
            OnMultiGesture.DoEveryTime(WorkspaceArea_Multigesture);
            OnFingerUp.DoEveryTime(WorkspaceArea_FingerUp);
            OnKeyUp.DoEveryTime(WorkspaceArea_KeyUp);
            OnMagnify.DoEveryTime(WorkspaceArea_Magnify);
            OnWillAcceptDragGadget.DoEveryTime(WorkspaceArea_WillAcceptDragGadget);
            OnGadgetDropped.DoEveryTime(WorkspaceArea_OnGadgetDroppedEvent);
            OnPreviewDropTarget.DoEveryTime(WorkspaceArea_PreviewDropTarget);
            OnLayoutUpdate.DoEveryTime(WorkspaceArea_LayoutUpdate);

            // UpdateSettings runs once now, so the background follows the current preferences
            // before any change notification arrives.
            UpdateSettings();
            PreferencesManager.OnChange.DoEveryTime(WorkspaceArea_PreferencesChange);
            WindowManager.OnFocusChange.DoEveryTime(WorkspaceArea_FocusChange);
            WindowManager.OnPostLayout.DoEveryTime(WorkspaceArea_PostLayout);

            InitialiseContextMenu();
        }

        /// <summary>
        /// Any changed key that contains the background settings path triggers a single
        /// UpdateSettings. The break stops a batch of several background keys from reapplying it
        /// repeatedly.
        /// </summary>
        private void WorkspaceArea_PreferencesChange(List<string> _changes)
        {
            foreach (string changeKey in _changes)
            {
                if (changeKey.Contains("General Settings.Background"))
                {
                    UpdateSettings();
                    break;
                }
            }
        }

        /// <summary>
        /// DPI conversion seen at the last layout update. A value of 0 means no layout has happened
        /// yet, so the first update only records the factor and rescales nothing.
        /// </summary>
        private float m_mostRecentDpiFactor = 0.0f;

        /// <summary>
        /// Rescales chain positions and the clip offset when the DPI factor changes between layout
        /// updates. For example, if the factor moves from 1.0 to 1.5, the change is 1.5, every
        /// chain gets ApplyDPIScaleChange(1.5), and a clip offset of 200 becomes 300. Updates where
        /// _updated is false are ignored and leave the stored factor as it is.
        /// </summary>
        void WorkspaceArea_LayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (_updated)
            {
                var dpiFactor = DPIPixelToScreenConversion;
                if (dpiFactor != m_mostRecentDpiFactor)
                {
                    if (m_mostRecentDpiFactor != 0.0f)
                    {
                        var scaleFactorChange = dpiFactor / m_mostRecentDpiFactor;

                        foreach (var chain in ChildGadgets.OfType<WorkspaceChain>())
                        {
                            chain.ApplyDPIScaleChange(scaleFactorChange);
                        }
                        // We need to recompute the "current" clip offset too, which we'd normally do in AbsoluteOffsetX/Y, but the chains havent been DPI adjusted yet,
                        // so if we used the AbsoluteOffsetX/Y here (which we don't have to do normally because layout is usually looked off something entirely non-dpi-pixel-based)
                        // then we'd calculate an effectively doubled clip offset
                        m_layout.ClipOffsetX = m_layout.ClipOffsetX * scaleFactorChange;
                        m_layout.ClipOffsetY = m_layout.ClipOffsetY * scaleFactorChange;
                    }
                }
                m_mostRecentDpiFactor = dpiFactor;
            }
        }

        /// <summary>
        /// Hooks or unhooks the background render handler only when the ShowBackground preference
        /// differs from the stored flag, so repeated calls never register the handler twice. While
        /// the background is shown, every call reloads the fit mode and the image, and assigning
        /// BackgroundTexture disposes the texture loaded before.
        /// </summary>
        public void UpdateSettings()
        {
            bool showBackground = PreferencesManager.GetSetting<bool>("machine.General Settings.Background.ShowBackground");
            if (showBackground != m_ShowBackgroundTexture)
            {
                m_ShowBackgroundTexture = showBackground;
                if (m_ShowBackgroundTexture)
                {
                    OnRender.DoEveryTime(WorkspaceArea_RenderEvent);
                }
                else
                {
                    OnRender.Remove(WorkspaceArea_RenderEvent);
                }
            }

            if (m_ShowBackgroundTexture)
            {
                m_BackgroundImageFit = PreferencesManager.GetSetting<WorkspaceChain.WorkspaceGlobalSettings.eImageFit>("machine.General Settings.Background.BackgroundImage_Fit");
                var backgroundTextureName = PreferencesManager.GetSetting<string>("machine.General Settings.Background.BackgroundImage");
                BackgroundTexture = TextureManager.Load(backgroundTextureName);
            }
        }

        /// <summary>
        /// Destroys the context menu and releases the background texture; assigning null to
        /// BackgroundTexture disposes the current texture through UpdateTextureRef. It also removes
        /// the handlers registered on WindowManager, PreferencesManager, the skin reload event and
        /// OnRender before the base teardown.
        /// </summary>
        public override void Destroy()
        {
            if (ContextMenu != null)
            {
                ContextMenu.Destroy();
            }

            BackgroundTexture = null;

            WindowManager.OnFocusChange.Remove(WorkspaceArea_FocusChange);
            WindowManager.OnPostLayout.Remove(WorkspaceArea_PostLayout);
            PreferencesManager.OnChange.Remove(WorkspaceArea_PreferencesChange);
            OnRender.Remove(WorkspaceArea_RenderEvent);
            Skin.OnSkinReload.Remove(OnSkinReload);
            base.Destroy();
        }

        /// <summary>
        /// Process-wide guard, so the zoom commands and shortcuts are registered once, however many
        /// workspaces exist and however often InitialiseGlobalKeyBindings is called.
        /// </summary>
        static bool m_keyinitialised = false;

        /// <summary>
        /// The registered handlers are static. They act on whichever workspace the window manager
        /// reports as current, not on a particular instance.
        /// </summary>
        internal static void InitialiseGlobalKeyBindings()
        {
            if (!m_keyinitialised)
            {
                Command.add((CommandCall_NoReturn)ResetZoom, "reset_workspace_zoom", "", "reset the workspace zoom only");
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Zoom Reset", ResetZoom));
                Command.add((CommandCall_NoReturn)ZoomIn, "zoom_in_workspace", "", "zoom into the workspace");
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Zoom In", ZoomIn));
                Command.add((CommandCall_NoReturn)ZoomOut, "zoom_out_workspace", "", "zoom out of the workspace");
                KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Zoom Out", ZoomOut));
                m_keyinitialised = true;
            }
        }

        /// <summary>
        /// Zooms about the centre of the content rect. A _zoomDir of 0 first aborts any running pan
        /// or zoom animation and releases its layout block, then starts the workspace_zoom
        /// animation with m_zoomCentre set to that centre and dirty layout blocked. Any other value
        /// is a signed notch count: with a WheelZoomIncrement of 0.1, a _zoomDir of -2 zooms out by
        /// 0.2 around the centre.
        /// </summary>
        public void CentreZoom(int _zoomDir)
        {
            float halfWidth = RelativeContentRect.w / 2;
            float halfHeight = RelativeContentRect.h / 2;
            if (_zoomDir == 0)
            {
                // zoom in/out about the centre is just animating the clip scale
                if (m_panSequence != null)
                {
                    AnimationManager.Abort(m_panSequence);
                    m_layout.BlockDirtyLayout = false;
                    DirtyLayout();
                    m_panSequence = null;
                }

                m_zoomCentre = new point(halfWidth, halfHeight);
                m_layout.BlockDirtyLayout = true;
                // The completion callback unblocks layout, requests a fresh layout and clears the
                // sequence, so PanSequenceActive turns false.
                m_panSequence = AnimationManager.Begin(this, "workspace_zoom", () =>
                {
                    m_layout.BlockDirtyLayout = false;
                    DirtyLayout();
                    m_panSequence = null;
                }, null, eAnimationTier.Transition);
            }
            else
            {
                var zoomAmount = (WheelZoomIncrement) * _zoomDir;
                WorkspaceZoom(halfWidth, halfHeight, zoomAmount);
            }
        }

        /// <summary>
        /// Zooms back to a scale of 1 around the mouse. The adjustment is the difference from the
        /// current scale, so at a ClipScale of 2.5 it passes -1.5, and the clamp in WorkspaceZoom
        /// still limits the result to the range MinScale to MaxScale.
        /// </summary>
        static void ResetZoom()
        {
            var currentWorkspace = IDE.WindowManager.GetCurrentWorkspaceArea();
            if (currentWorkspace != null)
            {
                currentWorkspace.Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out float mouseX, out float mouseY);
                currentWorkspace.WorkspaceZoom(mouseX, mouseY, 1.0f - currentWorkspace.Layout.ClipScale);
            }
        }

        /// <summary>
        /// ZoomIn and ZoomOut each step by one wheel increment around the mouse, converted into the
        /// current workspace's relative space. Nothing happens when no workspace is current.
        /// </summary>
        static void ZoomIn()
        {
            var currentWorkspace = IDE.WindowManager.GetCurrentWorkspaceArea();
            if (currentWorkspace != null)
            {
                currentWorkspace.Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out float mouseX, out float mouseY);
                currentWorkspace.WorkspaceZoom(mouseX, mouseY, currentWorkspace.WheelZoomIncrement);
            }
        }

        static void ZoomOut()
        {
            var currentWorkspace = IDE.WindowManager.GetCurrentWorkspaceArea();
            if (currentWorkspace != null)
            {
                currentWorkspace.Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out float mouseX, out float mouseY);
                currentWorkspace.WorkspaceZoom(mouseX, mouseY, -currentWorkspace.WheelZoomIncrement);
            }
        }

        #region Drawing

        /// <summary>
        /// Disposes the texture that the ref currently holds and installs the new one. If the new
        /// texture has not finished loading, a single RequireRender is scheduled for when its image
        /// loads, so the background appears without waiting for other input. Passing null only
        /// disposes and clears.
        /// </summary>
        protected void UpdateTextureRef(TextureRef _newtexture, ref TextureRef _textureRef)
        {
            if (_textureRef != null)
            {
                _textureRef.Dispose();
                _textureRef = null;
            }
            _textureRef = _newtexture;
            if (_textureRef != null)
            {
                var imageRef = _textureRef.GetActualTexture().ImageRef;
                if (!_textureRef.IsLoaded)
                {
                    imageRef.OnLoad.DoOnce((ImageRef _sender) =>
                    {
                        RequireRender = true;
                    });
                }
            }
        }

        /// <summary>
        /// Draws the background image, or nothing if the image is missing or failed to load. The
        /// source region is the whole texture in every mode except Tile.
        /// </summary>
        void WorkspaceArea_RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            if (m_BackgroundTexture == null || m_BackgroundTexture.GetActualTexture().ImageRef.LoadFailed)
            {
                return;
            }

            rect sourceRect = new rect(0, 0, m_BackgroundTexture.width, m_BackgroundTexture.height, true);

            switch (m_BackgroundImageFit)
            {
                case WorkspaceChain.WorkspaceGlobalSettings.eImageFit.Stretch:
                    {
                        Scene.DrawTexturedQuadRegion(m_BackgroundTexture, _contentArea, sourceRect, Colour.White);
                        break;
                    }
                case WorkspaceChain.WorkspaceGlobalSettings.eImageFit.Tile:
                    {
                        // Tile also passes the content area as the source region, so the sampled
                        // region matches the size of the area instead of the size of the texture.
                        Scene.DrawTexturedQuadRegion(m_BackgroundTexture, _contentArea, _contentArea, Colour.White);
                        break;
                    }
                case WorkspaceChain.WorkspaceGlobalSettings.eImageFit.BestFit:
                    {
                        // BestFit uses the smaller of the two axis ratios so the whole image fits,
                        // then centres it. A 400x400 image in an 800x600 area gives ratios of 2
                        // and 1.5, so the scale is 1.5 and the image is drawn as a 600x600 rect at
                        // x 100, y 0.
                        var destRect = new rect(sourceRect);
                        float scaleFactor = 1.0f;
                        float scaleFactorX = _contentArea.w / m_BackgroundTexture.width;
                        float scaleFactorY = _contentArea.h / m_BackgroundTexture.height;
                        scaleFactor = Math.Min(scaleFactorX, scaleFactorY);
                        destRect.w *= scaleFactor;
                        destRect.h *= scaleFactor;
                        destRect.x = (_contentArea.w - destRect.w) * 0.5f;
                        destRect.y = (_contentArea.h - destRect.h) * 0.5f;
                        Scene.DrawTexturedQuadRegion(m_BackgroundTexture, destRect, sourceRect, Colour.White);
                        break;
                    }
                case WorkspaceChain.WorkspaceGlobalSettings.eImageFit.DesktopStretch:
                    {
                        // DesktopStretch covers the whole containing desktop from its origin.
                        // Nothing is drawn if the workspace is not on a desktop or the desktop
                        // cannot be fetched.
                        int desktopIndex = IDE.WindowManager.FindContainingDesktop(this);
                        if (desktopIndex >= 0)
                        {
                            Desktop desk = DesktopManager.Get(desktopIndex);
                            if (desk != null)
                            {
                                var destRect = new rect(0, 0, desk.Width, desk.Height);
                                Scene.DrawTexturedQuadRegion(m_BackgroundTexture, destRect, sourceRect, Colour.White);
                            }
                        }
                        break;
                    }
                case WorkspaceChain.WorkspaceGlobalSettings.eImageFit.ScreenStretch:
                    {
                        int desktopIndex = IDE.WindowManager.FindContainingDesktop(this);
                        if (desktopIndex >= 0)
                        {
                            Desktop desk = DesktopManager.Get(desktopIndex);
                            if (desk != null)
                            {
                                // ScreenStretch works like DesktopStretch, but the image starts at
                                // minus the workspace's absolute content x instead of at 0.
                                var destRect = new rect(-AbsoluteContentRect.x, 0, desk.Width - AbsoluteContentRect.x, desk.Height);
                                Scene.DrawTexturedQuadRegion(m_BackgroundTexture, destRect, sourceRect, Colour.White);
                            }
                        }
                        break;
                    }
            }
        }

        #endregion drawing

        #region Context Menu

        /// <summary>
        /// Builds the workspace context menu: a submenu for creating resources, a Windows submenu
        /// rebuilt each time it opens, and a GoTo entry. It then attaches the menu to this gadget.
        /// </summary>
        void InitialiseContextMenu()
        {
            ContextMenu contextMenu = new ContextMenu();

            ContextMenu resourceMenu = ResourceMenuHelper.BuildCreateResourceMenu(_type =>
            {
                IDE.ScriptLangSelect.ShowDialog(() =>
                {
                    IResourceContainer container = ResourcesHelper.DefaultAssetContainer();
                    ResourceBase resource = ResourcesHelper.CreateNewResource(_type, null, container);
                    if (resource != null)
                    {
                        // The new resource's editor is placed at the context menu's top-left. That
                        // point is converted to relative space and then to child space.
                        // m_dropMousePos is set only while OpenResourceEditor runs, so any chain
                        // that AddChain creates during that call captures this point, lowered by
                        // DropOffset.y, as its drop position.
                        var workspace = IDE.WindowManager.GetCurrentWorkspaceArea();
                        workspace.Layout.ConvertScreenPositionToRelative(workspace.ContextMenu.AbsoluteContentRect.left, workspace.ContextMenu.AbsoluteContentRect.top, out float mx, out float my);
                        workspace.Layout.ConvertRelativePositionToChildSpace(mx, my, out mx, out my);
                        workspace.m_dropMousePos = new point(mx, my + workspace.DropOffset.y);
                        ResourcesHelper.OpenResourceEditor(resource, null, null);
                        workspace.m_dropMousePos = null;
                    }
                }, _type, null, false, null);
            });
            contextMenu.AddLocalisedSubMenuEntry("WorkspaceMenu_Resources", resourceMenu);

            ContextMenu windowMenu = contextMenu.AddLocalisedSubMenu("WorkspaceMenu_Windows");
            // Rebuilds the Windows submenu each time it becomes active. Existing entries are
            // matched to windows through their Tag, then relabelled and kept; each new window gets
            // an entry that focuses it and pans to it. Every other entry, including the Show All
            // and Close All entries added on the previous opening, is removed before those two
            // entries are appended again.
            windowMenu.OnActiveStateChange.DoEveryTime((bool _active) =>
            {
                if (!_active)
                {
                    return;
                }

                ICollection<Window> windows = FindWindows();
                var windowEntries = windowMenu.Entries;
                IList<GUIBase> entriesToKeep = new List<GUIBase>();
                foreach (Window window in windows)
                {
                    MenuEntry menuForThisWindow = windowEntries.FirstOrDefault(_e => _e.Tag == window) as MenuEntry;
                    if (menuForThisWindow != null)
                    {
                        // update the label in case the editor is showing something which can have a dynamic title
                        menuForThisWindow.Label = window.Title;
                        entriesToKeep.Add(menuForThisWindow);
                    }
                    else
                    {
                        MenuEntry newMenuForThisWindow = windowMenu.AddEntry(window.Title, () =>
                        {
                            IDE.WindowManager.SetFocus(window, true);
                            IDE.WindowManager.PanToGadget(window);
                        });
                        newMenuForThisWindow.Tag = window;
                        entriesToKeep.Add(newMenuForThisWindow);
                    }
                }

                // remove any menu items which don't have a window assigned
                foreach (var entryToRemove in windowEntries.Except(entriesToKeep).ToList())
                {
                    windowMenu.RemoveEntry(entryToRemove);
                }

                MenuEntry showAllEntry = windowMenu.AddLocalisedEntry("WorkspaceMenu_Windows_ShowAll", ShowAllWindows);
                MenuEntry closeAllEntry = windowMenu.AddLocalisedEntry("WorkspaceMenu_Windows_CloseAll", () =>
                {
                    CloseAllWindows();
                });

                // More than the two entries just appended means at least one window is listed.
                // Only then are both entries enabled, with a separator inserted just before them.
                if (windowMenu.EntryCount > 2)
                {
                    closeAllEntry.Active = true;
                    showAllEntry.Active = true;
                    windowMenu.InsertSeparator(windowMenu.EntryCount - 2);
                }
                else
                {
                    closeAllEntry.Active = false;
                    showAllEntry.Active = false;
                }
            });

            // The GoTo entry runs the goto_type command only once the project has finished
            // loading; clicks before that do nothing.
            contextMenu.AddLocalisedEntry("WorkspaceMenu_GoTo", string.Empty, "Open GoTo Menu", () => { if (IDE.IsProjectLoadingComplete) Command.execute("goto_type"); });

            contextMenu.AttachToGadget(this);
        }

        /// <summary>
        /// Collects the first window of each child chain, in child order, and skips children that
        /// yield no window. Both the Windows menu and WindowsCount rely on this.
        /// </summary>
        ICollection<Window> FindWindows()
        {
            ICollection<Window> windows = new List<Window>();
            foreach (var chain in ChildGadgets)
            {
                Window window = WorkspaceChain.GetFirstWindow(chain);
                if (window != null)
                {
                    windows.Add(window);
                }
            }
            return windows;
        }

        public int WindowsCount()
        {
            return FindWindows().Count;
        }

        /// <summary>
        /// Closes, with the Cancel reason, the first window of every child except those listed in
        /// _except; an empty list closes all of them. The loop walks a snapshot of the children, so
        /// closing a window that removes its chain cannot disturb the iteration.
        /// </summary>
        public void CloseAllWindows(params GUIBase[] _except)
        {
            foreach (GUIBase gadget in ChildGadgets.ToList())
            {
                if (_except.Length == 0 || !_except.Contains(gadget))
                {
                    Window window = WorkspaceChain.GetFirstWindow(gadget);
                    if (window != null)
                    {
                        window.Close(eWindowCloseReason.Cancel);
                    }
                }
            }
        }

        /// <summary>
        /// Fits the whole child area into the view. For example, a 1000x600 view and 2000x800
        /// content give a scale of min(1, MaxScale, 0.5, 0.75) = 0.5, raised to MinScale if needed.
        /// The offsets are contentRect.x - 0 and contentRect.y - 200, which centres the content
        /// vertically. Nothing happens if either rect has no width or no height.
        /// </summary>
        public void ShowAllWindows()
        {
            var contentRect = Layout.ChildAreaRect;
            var clipRect = RelativeClipRect;
            if (contentRect.w > 0 && contentRect.h > 0 && clipRect.w > 0 && clipRect.h > 0)
            {
                // Read this backwards.
                // Find the minimum scale needed to accommodate the entire width and height of the workspace.
                // We limit this to no greater than 1 and no less than the MinScale, and no greater than the max scale

                float scale = Math.Min(Math.Min(1.0f, MaxScale), clipRect.w / contentRect.w);
                scale = Math.Min(scale, clipRect.h / contentRect.h);
                scale = Math.Max(MinScale, scale);
                Layout.ClipScale = scale;

                // set the top left of the workspace to be the top left of the screen
                Layout.ClipOffsetX = contentRect.x - (clipRect.w / scale - contentRect.w) * 0.5f;
                Layout.ClipOffsetY = contentRect.y - (clipRect.h / scale - contentRect.h) * 0.5f;
            }
        }

        /// <summary>
        /// Adds a gadget as a new chain and returns that chain, wrapping the gadget in a
        /// WorkspaceChain unless it already is one. Placement is left to the chain's initialisation
        /// callback, which receives the chain's laid-out content rect.
        /// </summary>
        public WorkspaceChain AddChain(GUIBase _rootGadget)
        {
            WorkspaceChain chain = _rootGadget as WorkspaceChain;
            if (chain == null)
            {
                chain = new WorkspaceChain();
                chain.AddChainRoot(_rootGadget);
            }

            AddChildGadget(chain);

            // After each real layout change, reports the chain for overlap handling in PostLayout,
            // except while its root is being dragged with the mouse. Once the chain has left this
            // workspace, or the workspace is destroyed, the handler unregisters itself.
            void _OnChainLayoutUpdate(bool _updated, rect _content, rect _clip)
            {
                if (!Destroyed && ChildGadgets.Contains(chain))
                {
                    if (_updated && !chain.IsMouseDraggingRoot)
                    {
                        m_updatedChains.Add(chain);
                    }
                }
                else
                {
                    // remove the event from the chain, meaning it's no longer a chain owned by us
                    chain.OnPostLayoutUpdate.Remove(_OnChainLayoutUpdate);
                }
            }
            chain.OnPostLayoutUpdate.DoEveryTime(_OnChainLayoutUpdate);

            // The drop position is captured now, because callers set m_dropMousePos only around
            // the call that creates the chain and clear it right after.
            point dropPos = m_dropMousePos;

            void _OnInitialise(bool _updated, rect _contentArea, rect _clipArea)
            {
                // Runs once, because it removes itself first. m_nextChainPos is shared by every
                // chain added before the next post-layout pass, which clears it, so a batch of
                // chains is stacked one under another. The first chain in a batch seeds it from
                // its drop position.
                chain.OnLayoutUpdate.Remove(_OnInitialise);

                if (m_nextChainPos == null)
                {
                    WindowManager.OnPostLayout.DoOnce(ClearNextChainPosition);
                    m_nextChainPos = dropPos;
                }

                // Without a drop position, the spawn point is the visible area's absolute top-left
                // plus the clip offset and NewChainOffset. With the view at (0,0), a clip offset
                // of (500,300) and the default offset of (40,40), the spawn point is (540,340).
                if (m_nextChainPos == null)
                {
                    m_nextChainPos = GetAbsoluteVisRect().position;
                    m_nextChainPos.x += m_layout.ClipOffsetX + NewChainOffset.x;
                    m_nextChainPos.y += m_layout.ClipOffsetY + NewChainOffset.y;
                }

                // A minimised or minimising window is sized by its restore height, so the space
                // reserved matches the window once it is restored.
                Window newWindow = _rootGadget as Window;
                point windowSize = _contentArea.dimension;
                if (newWindow != null)
                {
                    if (newWindow.Minimized || newWindow.Minimizing)
                    {
                        windowSize.y = newWindow.RestoreHeight;
                    }
                }

                // Only chains placed without a drop position avoid the others. The spawn point is
                // tested against every other chain with a non-empty rect; that chain's height is
                // extended to its first window's restored height when that is larger. On overlap,
                // the spawn point moves to that chain's left edge, NewChainOffset.y below its
                // bottom, and the scan restarts until a full pass finds no overlap.
                if (dropPos == null)
                {
                    bool fin = false;
                    while (!fin)
                    {
                        fin = true;
                        foreach (var cachedChain in ChildGadgets.OfType<WorkspaceChain>())
                        {
                            if (cachedChain != chain)
                            {
                                var crect = cachedChain.RelativeContentRect;
                                if (crect.w > 0 && crect.h > 0)
                                {
                                    Window win = WorkspaceChain.GetFirstWindow(cachedChain);
                                    if (win != null)
                                    {
                                        crect.h = Math.Max(crect.h, win.Minimizing || win.Minimized ? win.RestoreHeight : win.RelativeContentRect.h);
                                    }

                                    // The overlap test compares centres. A spawn point of
                                    // (540,340) with a 300x200 window gives a centre of (690,440);
                                    // a chain at (500,300) sized 400x250 has its centre at
                                    // (700,425). The gaps of 10 and 15 are within 350 and 225, so
                                    // the chains overlap and the spawn point moves to (500, 550 +
                                    // 40), which is (500,590).
                                    var cpos = crect.Centre();
                                    var chainCentrePos = m_nextChainPos + new point(windowSize.x * 0.5f, windowSize.y * 0.5f);
                                    if (Math.Abs(cpos.x - chainCentrePos.x) <= (windowSize.x + crect.w) * 0.5 && Math.Abs(cpos.y - chainCentrePos.y) <= (windowSize.y + crect.h) * 0.5)
                                    {
                                        m_nextChainPos.x = crect.left;
                                        m_nextChainPos.y = crect.bottom + NewChainOffset.y;
                                        fin = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // The chain's Top and Left are stored in DPI pixels. Its already laid-out areas
                // are shifted by the difference between the spawn point and where layout put the
                // chain. Afterwards the spawn point advances by the window height plus
                // NewChainOffset.y, so from 590 with a 200-high window it becomes 830.
                var screenToDpiFactor = ScreenToDPIPixelConversion;
                chain.Top = GUIMeasurement.DpiPixels(m_nextChainPos.y * screenToDpiFactor);
                chain.Left = GUIMeasurement.DpiPixels(m_nextChainPos.x * screenToDpiFactor);
                chain.Layout.AdjustAreaPositions(m_nextChainPos.x - _contentArea.x, m_nextChainPos.y - _contentArea.y);

                // move the next spawn point down
                m_nextChainPos.y += windowSize.y + NewChainOffset.y;
            }
            chain.SetInitialisationCallback(_OnInitialise);


            return chain;
        }


        /// <summary>
        /// Asks the chain that contains the gadget for the gadget's link parent. A gadget outside
        /// this workspace gives null.
        /// </summary>
        public GUIBase GetChainLinkParent(GUIBase _linkedGadget)
        {
            WorkspaceChain chain = FindParentChain(_linkedGadget);
            if (chain != null)
            {
                return chain.GetChainLinkParent(_linkedGadget);
            }
            return null;
        }

        /// <summary>
        /// Find parent workspace chain for a gadget.
        /// </summary>
        /// <param name="_gadget"></param>
        /// <returns>WorkspaceChain, null - not a child of this workspace</returns>
        public WorkspaceChain FindParentChain(GUIBase _gadget)
        {
            // Chains are checked in child order, and the first one whose Contains accepts the
            // gadget is returned.
            foreach (var chain in ChildGadgets.OfType<WorkspaceChain>())
            {
                if (chain.Contains(_gadget))
                {
                    return chain;
                }
            }
            return null;
        }

        /// <summary>
        /// Pans, and optionally zooms back to 1, so that the gadget's chain comes into view. The
        /// work waits for the next post-layout pass, after the gadget's layout has been dirtied, so
        /// the rects it reads are current. Until then PanSequenceActive reports true and calls to
        /// PanToTarget are ignored. A gadget outside every chain is ignored.
        /// </summary>
        public void PanToGadget(GUIBase _gadget, bool _applyZoom = true)
        {
            var selectedChain = FindParentChain(_gadget);
            if (selectedChain != null)
            {
                AbortPanToTarget();
                m_panToChain = selectedChain;
                m_panToGadget = _gadget;
                m_panHorizontal = true;
                m_panVertical = true;
                m_bPanToGadgetPending = true;
                _gadget.DirtyLayout();

                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    m_bPanToGadgetPending = false;

                    if (m_panSequence != null)
                    {
                        AnimationManager.Abort(m_panSequence);
                        m_layout.BlockDirtyLayout = false;
                        DirtyLayout();
                        m_panSequence = null;
                    }

                    if (m_panToChain != null && m_panToGadget != null)
                    {
                        // When zoom applies and the scale is not 1, the zoompan animation always
                        // runs. Otherwise the chain's absolute rect, extended to a minimised
                        // window's restored height, is compared with the visible rect, and only
                        // the axes where it sticks out are panned. A chain that is fully visible
                        // starts no animation.
                        bool bAnimatePan = _applyZoom && (Layout.ClipScale != 1.0f);
                        if (!bAnimatePan)
                        {
                            var window = m_panToGadget as Window;
                            var toRect = m_panToChain.AbsoluteContentRect.Clone();
                            var currentRect = GetAbsoluteVisRect();
                            if (window != null)
                            {
                                if (window.Minimized || window.Minimizing)
                                {
                                    var abstop = window.AbsoluteContentRect;
                                    toRect.h = Math.Max(toRect.h, abstop.y + window.RestoreHeight * Layout.AbsoluteScale - toRect.y);
                                }
                            }

                            m_panHorizontal = toRect.left < currentRect.left || toRect.right > currentRect.right;
                            m_panVertical = toRect.top < currentRect.top || toRect.bottom > currentRect.bottom;
                            bAnimatePan = m_panHorizontal || m_panVertical;
                        }

                        if (bAnimatePan)
                        {
                            m_layout.BlockDirtyLayout = true;
                            // Dirty layout stays blocked while the animation sets the clip scale
                            // and clip offset on each step. The completion callback releases the
                            // block and lays out both the gadget and the workspace again.
                            m_panSequence = AnimationManager.Begin(this, _applyZoom ? "workspace_zoompan" : "workspace_pan", () =>
                            {
                                m_layout.BlockDirtyLayout = false;
                                m_panToGadget.DirtyLayout();
                                DirtyLayout();
                                m_panSequence = null;
                            }, null, eAnimationTier.Transition);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Stops a running gadget pan or zoom and releases the layout block it held. It also
        /// forgets the pan target, even when no animation was running.
        /// </summary>
        public void AbortPanAnimation()
        {
            // if it's mid animation then reset the clip offset and zoom
            if (m_panSequence != null)
            {
                AnimationManager.Abort(m_panSequence);
                m_layout.BlockDirtyLayout = false;
                m_panToGadget?.DirtyLayout();
                DirtyLayout();
                m_panSequence = null;
            }

            m_panToChain = null;
            m_panToGadget = null;
        }

        /// <summary>
        /// Starts an animation toward an absolute clip offset, which is stored in
        /// AnimPanTargetPosition. It is ignored while a gadget pan is pending or running, and any
        /// earlier target pan is aborted first. The layout block it sets is released by the
        /// completion callback or by AbortPanToTarget.
        /// </summary>
        internal void PanToTarget(point _targetPosition, bool bSmooth)
        {
            if (PanSequenceActive)
            {
                return;
            }

            AbortPanToTarget();
            AnimPanTargetPosition = _targetPosition.Clone();
            m_layout.BlockDirtyLayout = true;
            m_panTargetPositionAnim = AnimationManager.Begin(this, bSmooth ? "workspace_position_pan_smooth" : "workspace_position_pan", () =>
            {
                m_layout.BlockDirtyLayout = false;
                DirtyLayout();
                m_panTargetPositionAnim = null;
            }, null, eAnimationTier.Transition);
        }

        /// <summary>
        /// Cancels a target pan. WorkspaceZoom and mouse dragging call this, so user input
        /// overrides an animated pan.
        /// </summary>
        internal void AbortPanToTarget()
        {
            if (m_panTargetPositionAnim != null)
            {
                AnimationManager.Abort(m_panTargetPositionAnim);
                m_layout.BlockDirtyLayout = false;
                DirtyLayout();
                m_panTargetPositionAnim = null;
            }
        }

        /// <summary>
        /// Visible area in absolute coordinates. PanToGadget uses it to decide which axes need
        /// panning, and AddChain uses it as the default origin for spawning.
        /// </summary>
        protected rect GetAbsoluteVisRect()
        {
            var panrect = this.AbsoluteClipRect.Clone();
            return panrect;
        }

        #endregion

        #region Input

        /// <summary>
        /// Replaces the passed mouse coordinates with the current mouse position converted to
        /// relative space. A magnification of 0.5 with a WheelZoomIncrement of 0.1 zooms by 0.05.
        /// The event is always reported as handled.
        /// </summary>
        bool WorkspaceArea_Magnify(float _mousex, float _mousey, float _magnification, eMouseButtons _buttons)
        {
            Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out _mousex, out _mousey);
            WorkspaceZoom(_mousex, _mousey, _magnification * WheelZoomIncrement);
            return true;
        }

        bool WorkspaceArea_MouseWheel(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            // This handles 4 cases:
            // - zooming via mouse wheel if the preference is enabled and the pan-area-zoom hotkey is NOT held
            // - horizontal scrolling via shift + mouse wheel if the pan-area-zoom hotkey is NOT held
            // - zooming via shift + mouse wheel if the pan-area-zoom hotkey IS held
            // - vertical via mouse wheel if the pan-area-zoom hotkey IS held (so that you can use ctrl + mouse wheel to scroll vertically when control zoom is enabled)
            // It doesn't handle horizontal scrolling with a trackpad, because the OS does that under the hood.

            bool holdingModifier = Hotkey.IsHeld("Pan Area Zoom");
            bool holdingShift = _buttons.HasFlag(eMouseButtons.ShiftMod);
            // With CtrlMouseWheelZoom on, zooming needs the Pan Area Zoom hotkey held; with it
            // off, zooming needs neither that hotkey nor shift. In every other case the wheel
            // scrolls, but not while a pan button is held or a pinch zoom is active.
            if (Desktop.Preferences.CtrlMouseWheelZoom ? holdingModifier : !holdingModifier && !holdingShift)
            {
                Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out float mouseX, out float mouseY);
                WorkspaceZoom(mouseX, mouseY, _wheelDelta * WheelZoomIncrement);
            }
            else if (!PerformMousePan(_buttons, true) && !isZooming)
            {
                if (holdingShift || _wheelDeltaX != 0)
                {
                    // Shift with no horizontal delta turns the vertical delta into a horizontal
                    // one. Scroll amounts are converted to child space and floored, and isPanning
                    // is set so that a two-finger gesture in progress does not start zooming.
                    var wheelDeltaX = _wheelDeltaX == 0 && holdingShift ? _wheelDelta : _wheelDeltaX;
                    Scroll(eGUIDirection.Horizontal, (float)Math.Floor(HorizontalScrollValue + Layout.ConvertRelativeValueToChildSpace(wheelDeltaX * WheelScrollIncrement)));
                    isPanning = true;
                }

                if (!holdingShift && _wheelDelta != 0)
                {
                    Scroll(eGUIDirection.Vertical, (float)Math.Floor(VerticalScrollValue + Layout.ConvertRelativeValueToChildSpace(_wheelDelta * WheelScrollIncrement)));
                    isPanning = true;
                }
            }
            return true;
        }

        /// <summary>
        /// True while a gadget pan is animating or still waiting for its post-layout pass.
        /// </summary>
        bool PanSequenceActive
        {
            get
            {
                return m_panSequence != null || m_bPanToGadgetPending;
            }
        }
        bool m_bPanToGadgetPending = false;

        /// <summary>
        /// Absolute rect of the pan target. For a minimised or minimising window, the height is
        /// replaced by its restore height scaled to absolute units. It needs m_panToGadget to be
        /// set.
        /// </summary>
        public rect PanGadgetAbsRect
        {
            get
            {
                var moveToRect = m_panToGadget.AbsoluteContentRect.Clone();

                Window wnd = m_panToGadget as Window;
                if (wnd != null)
                {
                    if (wnd.Minimized || wnd.Minimizing)
                    {
                        moveToRect.h = wnd.RestoreHeight * wnd.Layout.AbsoluteScale;
                    }
                }

                return moveToRect;
            }
        }

        /// <summary>
        /// Shared by the centre-zoom and gadget-pan animations, so starting either one aborts the
        /// other.
        /// </summary>
        AnimationSequence m_panSequence = null;
        GUIBase m_panToGadget = null;
        GUIBase m_panToChain = null;
        bool m_panHorizontal = false;
        bool m_panVertical = false;
        /// <summary>
        /// Point in relative space that AnimateZoom keeps fixed. CentreZoom sets it before its
        /// animation begins.
        /// </summary>
        point m_zoomCentre = null;
        /// <summary>
        /// Animation property for the zoom step of workspace_zoompan. It sets ClipScale directly
        /// and does not keep any point under the cursor fixed.
        /// </summary>
        public float AnimatePanZoom
        {
            get
            {
                return m_layout.ClipScale;
            }
            set
            {
                RequireRender = true;
                Layout.ClipScale = value;
            }
        }
        /// <summary>
        /// Animation property that zooms about m_zoomCentre. An animated value of 1.2 at a scale of
        /// 1.0 calls WorkspaceZoom with 0.2, so clamping and cursor anchoring still apply.
        /// </summary>
        public float AnimateZoom
        {
            get
            {
                return m_layout.ClipScale;
            }
            set
            {
                WorkspaceZoom(m_zoomCentre.x, m_zoomCentre.y, value - m_layout.ClipScale);
            }
        }
        /// <summary>
        /// Animation property whose value is the pan still needed, scaled by ClipScale, to bring
        /// the target chain into view; the registered animations drive it to (0,0). Only the axes
        /// that PanToGadget flagged get a non-zero component.
        /// </summary>
        public point AnimatePan
        {
            get
            {
                rect currentRect = RelativeClipRect;
                rect moveToRect = PanGadgetAbsRect;
                rect chainRectAbs = m_panToChain.AbsoluteContentRect;
                rect chainRect = m_panToChain.RelativeContentRect;
                point newPos = new point();

                // Then, we want to know how far offscreen it'd be both to the left and the right
                // ("RelativeClipRect" is in fact relative to the "ChildAreaRect", which is the zero origin of the workspace, so we don't need to take "m_layout.ClipOffsetX" into account here)
                // (the "ClipOffsetX"es we take into account are due to our changing zoom)
                // If containing the top left is closer to the current left, then we'll fit the top left
                // If containing the bottom right is closer to the right, then we'll fit the bottom right
                float top = chainRect.x;
                // Horizontally, the chain is aligned with either the left or the right of the
                // view, whichever needs the smaller move. With a 1000-wide view, offset 0, and a
                // chain at x 1200 that is 300 wide: top is 1200, right is 500, adjust is 1200 and
                // dist is -500. The right fit is chosen, so overhangAdjust is 700.
                float right = chainRect.x - (currentRect.w - chainRect.w);
                float adjust = chainRect.x - m_layout.ClipOffsetX;
                float dist = currentRect.w - (chainRect.right - m_layout.ClipOffsetX);
                float overhangAdjust = chainRect.x - (Math.Abs(adjust) < Math.Abs(dist) ? top : right);

                // SMS-1677 - Hang on: we can't just use "overhangAdjust" to fit the chain in screen - in a case where we're zoomed to the maximum, that might still leave us just off-screen.
                float toRectWorkspaceOffset = Layout.ConvertRelativeValueToChildSpace(moveToRect.left - chainRectAbs.left);
                // The clamps keep the target gadget itself inside the view: its right edge may not
                // pass the view width, and its left edge may not go before the view's left. For
                // the chain root in the example, with offset 0 and width 300, both bounds leave
                // 700, so newPos.x = (1200 - 700 - 0) * 1 = 500.
                overhangAdjust = Math.Min(overhangAdjust, currentRect.w - Layout.ConvertRelativeValueToChildSpace(moveToRect.w) - toRectWorkspaceOffset);
                overhangAdjust = Math.Max(overhangAdjust, -toRectWorkspaceOffset);

                if (m_panHorizontal)
                {
                    // I'm rounding this to 3 digits precision, because we need this adjustment to be extremely precise. 
                    // If the workspace is slightly off, it'll attempt to pan when we snap to the chain and the lost precision will ensue.
                    newPos.x = ((float)Math.Round(chainRect.x - overhangAdjust, 3) - m_layout.ClipOffsetX) * Layout.ClipScale;
                }
                if (m_panVertical)
                {
                    // Vertically, the chain is centred in the view, then clamped the same way, so
                    // the target gadget's bottom stays on screen and its top is not above the
                    // view.
                    float toRectTopWspaceOffset = Layout.ConvertRelativeValueToChildSpace(moveToRect.top - chainRectAbs.top);
                    float adjustedTop = Math.Min(currentRect.h * 0.5f - chainRect.h * 0.5f, currentRect.h - Layout.ConvertRelativeValueToChildSpace(moveToRect.h) - toRectTopWspaceOffset);
                    adjustedTop = Math.Max(adjustedTop, -toRectTopWspaceOffset);
                    newPos.y = ((float)Math.Round(chainRect.y - adjustedTop, 3) - m_layout.ClipOffsetY) * Layout.ClipScale;
                }
                return newPos;
            }
            set
            {
                // Applies the step between the pan still needed and the new value, converted back
                // to child units by dividing by the scale. For example, 100 remaining at scale 2,
                // set to 60, moves ClipOffsetX by (100 - 60) / 2 = 20. The offsets are floored, so
                // each step lands on whole units.
                point curPos = AnimatePan;
                var adjustment = (curPos - value) / Layout.ClipScale;
                Layout.ClipOffsetX = (float)Math.Floor(Layout.ClipOffsetX + adjustment.x);
                Layout.ClipOffsetY = (float)Math.Floor(Layout.ClipOffsetY + adjustment.y);
                RequireRender = true;
            }
        }

        /// <summary>
        /// Lets a pan drag wrap the cursor around the screen edges, provided the desktop preference
        /// also allows it; the constructor turns it on.
        /// </summary>
        [CSS("wrap_cursor_when_panning")]
        public bool WrapCursorWhenPanning
        {
            get;
            set;
        }

        /// <summary>
        /// Absolute clip offset exposed as an animation property for target pans. Setting it moves
        /// the view and requests a render.
        /// </summary>
        public point AnimatePanPosition
        {
            get
            {
                return new point(Layout.ClipOffsetX, Layout.ClipOffsetY);
            }
            set
            {
                Layout.ClipOffsetX = value.x;
                Layout.ClipOffsetY = value.y;
                RequireRender = true;
            }
        }
        public point AnimPanTargetPosition { get; set; }

        AnimationSequence m_panTargetPositionAnim = null;

        /// <summary>
        /// Panning is on while the right button is held, or while the left button is held with the
        /// Pan Area Pan hotkey pressed.
        /// </summary>
        public static bool PerformMousePan(eMouseButtons _buttons, bool _allowWorkspacePan = true)
        {
            return _buttons.HasFlag(eMouseButtons.Right) ||
                (_buttons.HasFlag(eMouseButtons.Left) && Hotkey.IsPressed("Pan Area Pan"));
        }



        ipoint m_workspacePanInitialMousePos = null;
        GUIBase m_prePanFocusGadget = null;
        /// <summary>
        /// m_prevMousePos is the last mouse position seen during a pan. m_startPanPos is the clip
        /// offset when the drag started, and it is non-null only while layout is blocked for that
        /// drag.
        /// </summary>
        point m_prevMousePos = null;
        point m_startPanPos = null;

        /// <summary>
        /// Seeds the pan's previous mouse position. When both the style and the desktop preference
        /// allow it, cursor wrapping is also turned on; MouseUp turns wrapping off on any button
        /// release.
        /// </summary>
        void WorkspaceArea_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (PerformMousePan(_buttons, true))
            {
                m_prevMousePos = new point(_mousex, _mousey);

                // if we are enabling the wrap-around-screen when panning yeah?
                if (WrapCursorWhenPanning && Desktop.Preferences.AllowWrapCursorAroundScreen)
                {
                    DesktopManager.Current.WrapCursorAroundScreen = true;
                }
            }
        }

        void WorkspaceArea_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            DesktopManager.Current.WrapCursorAroundScreen = false;
        }

        /// <summary>
        /// Ends a drag pan. Calling it with no pan running only clears state that is already empty.
        /// If a focus gadget was recorded before panning, it is made active again.
        /// </summary>
        void EndPanning()
        {
            if (m_startPanPos != null)
            {
                // Layout stays blocked for the whole drag and is released when it ends; it is
                // laid out again only if the offset actually moved.
                bool moved = m_startPanPos.x != m_layout.ClipOffsetX || m_startPanPos.y != m_layout.ClipOffsetY;
                m_startPanPos = null;

                // change the dirty layout gubbins back now we've made our change
                m_layout.BlockDirtyLayout = false;
                if (moved)
                {
                    DirtyLayout();
                }
            }

            m_prevMousePos = null;
            m_workspacePanInitialMousePos = null;
            if (m_prePanFocusGadget != null)
            {
                IDE.WindowManager.SetActiveGadget(m_prePanFocusGadget, false, false, false);
                m_prePanFocusGadget = null;
            }
        }

        /// <summary>
        /// Decides whether pan input belongs to this workspace by walking up from the active
        /// gadget, or from the active window if there is no active gadget. The nearest
        /// WorkspaceArea ancestor decides, and the answer is true only if that ancestor is this
        /// workspace. A scrollable PanArea that handles mouse events, if met first, claims the
        /// input instead. With no workspace ancestor the answer is false.
        /// </summary>
        bool WorkspaceAcceptPanInput()
        {
            for (GUIBase parent = IDE.WindowManager.ActiveGadget != null ? IDE.WindowManager.ActiveGadget : IDE.WindowManager.ActiveWindow; parent != null; parent = parent.parent)
            {
                if (parent is WorkspaceArea)
                {
                    return parent == this;
                }
                PanArea p = parent as PanArea;
                if (p != null && p.HandleMouseEvents)
                {
                    if (p.AllowHorizontalScrolling || p.AllowVerticalScrolling)
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// When a drag starts, the starting clip offset is stored and dirty layout is blocked until
        /// EndPanning. The first move only records the mouse position. Later moves shift the offset
        /// by the previous position minus the current one, in child space, so moving the mouse 10
        /// pixels right lowers ClipOffsetX by those 10 pixels converted to child space, and the
        /// content follows the cursor.
        /// </summary>
        void WorkspaceArea_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Ends any pan when the workspace lacks focus and the active gadget chain does not
            // route pan input here.
            if (!HasFocus && !WorkspaceAcceptPanInput())
            {
                EndPanning();
                return;
            }

            if (PerformMousePan(_buttons, true))
            {
                if (m_startPanPos == null)
                {
                    m_startPanPos = new point(m_layout.ClipOffsetX, m_layout.ClipOffsetY);
                    m_layout.BlockDirtyLayout = true;
                }

                if (m_prevMousePos == null)
                {
                    m_prevMousePos = new point(_mousex, _mousey);
                }
                else
                {
                    AbortPanToTarget();

                    var dx = m_prevMousePos.x - _mousex;
                    var dy = m_prevMousePos.y - _mousey;
                    if (dx != 0.0f)
                    {
                        Layout.ClipOffsetX = Layout.ClipOffsetX + Layout.ConvertRelativeValueToChildSpace(dx);
                        RequireRender = true;
                    }
                    if (dy != 0.0f)
                    {
                        Layout.ClipOffsetY = Layout.ClipOffsetY + Layout.ConvertRelativeValueToChildSpace(dy);
                        RequireRender = true;
                    }
                }
            }
            else
            {
                EndPanning();
            }

            // The previous position is refreshed after every move while it is set, whether or not
            // the offset changed.
            if (m_prevMousePos != null)
            {
                m_prevMousePos.x = _mousex;
                m_prevMousePos.y = _mousey;
            }
        }

        void WorkspaceArea_KeyUp(Key _key, Scancode _scancode)
        {
            // Stop panning if the left alt key is released
            if (_key == Key.LeftAlt)
            {
                EndPanning();
            }
        }

        /// <summary>
        /// Walks up from the newly focused window or gadget to the direct child of this workspace
        /// that holds it. Unless that child is already the last child, it is added again. Focus
        /// outside this workspace walks up to null and changes nothing.
        /// </summary>
        protected void WorkspaceArea_FocusChange(GUIBase _gadget, GUIBase _window)
        {
            if (ChildGadgets.Count > 0)
            {
                GUIBase focusedRootChain = _window != null ? _window : _gadget;
                while (focusedRootChain != null && focusedRootChain.parent != this)
                {
                    focusedRootChain = focusedRootChain.parent;
                }

                if (focusedRootChain != null && ChildGadgets[ChildGadgets.Count - 1] != focusedRootChain) // doesn't really matter cos gadget is reattached but there are cases where a gadget can be a child of itself and pin it to the top.
                {
                    AddChildGadget(focusedRootChain);
                }
            }
        }

        /// <summary>
        /// Runs after each window-manager layout. m_updatedChains is cleared at the end in every
        /// case, including when overlapping is allowed, so chains from this pass never carry into
        /// the next.
        /// </summary>
        protected void WorkspaceArea_PostLayout()
        {
            // prevent chains from overlapping - move them neatly to the top or bottom of the chain they've collided with
            // we should only worry about chains which have been updated this layout
            if (m_updatedChains.Count > 0 && !PreferencesManager.GetSetting<bool>("cloud.General Settings.Workspace.AllowOverlappingChains"))
            {
                // get all the rects of the chains in this workspace which weren't updated this frame
                List<WorkspaceChain> otherChains = ChildGadgets.OfType<WorkspaceChain>().Where((_chain) => !_chain.IsMouseDraggingRoot).ToList();
                // The rects are captured once and then updated in the dictionary as chains are
                // moved, so later checks in the same pass see the new positions.
                var arearects = new Dictionary<WorkspaceChain, rect>();
                foreach (var chain in otherChains)
                {
                    arearects[chain] = chain.RelativeContentRect.Clone();
                }

                var topChains = new List<WorkspaceChain>();
                var bottomChains = new List<WorkspaceChain>();
                var dpiFactor = ScreenToDPIPixelConversion;
                // The most recently updated chains are handled first. Each updated chain leaves
                // otherChains, so chains handled later never push it.
                m_updatedChains.Reverse();
                foreach (var updatedChain in m_updatedChains)
                {
                    otherChains.Remove(updatedChain);
                    topChains.Clear();
                    bottomChains.Clear();
                    var areaRect = arearects[updatedChain];
                    areaRect.Centre(out float updatedChainCentreX, out float updatedChainCentreY);
                    foreach (var otherChain in otherChains)
                    {
                        var otherRect = arearects[otherChain];
                        // fill the other chains into the top and bottom list depending on where they live in relation to the current chain
                        if (otherRect.y + otherRect.h * 0.5f < updatedChainCentreY)
                        {
                            topChains.Add(otherChain);
                        }
                        else
                        {
                            bottomChains.Add(otherChain);
                        }
                    }

                    // sort the lists from top to bottom distance
                    topChains.Sort((_a, _b) =>
                    {
                        // we don't really need updated chain any more, we have precalculated its centre
                        var aRect = arearects[_a];
                        var bRect = arearects[_b];
                        var aCentrey = aRect.y + aRect.h * 0.5f; // using top because bottom, like all the other rect properties, could accumulate rounding errors.
                        var bCentrey = bRect.y + bRect.h * 0.5f; // using top because bottom, like all the other rect properties, could accumulate rounding errors.
                        return (int)(bCentrey - aCentrey);
                    });
                    bottomChains.Sort((_a, _b) =>
                    {
                        var aRect = arearects[_a];
                        var bRect = arearects[_b];
                        var aCentrey = aRect.y + aRect.h * 0.5f; // using top because bottom, like all the other rect properties, could accumulate rounding errors.
                        var bCentrey = bRect.y + bRect.h * 0.5f; // using top because bottom, like all the other rect properties, could accumulate rounding errors.
                        return (int)(aCentrey - bCentrey);
                    });

                    // topChains is sorted nearest first, by descending centre y, and bottomChains
                    // nearest first, by ascending centre y. Each chain is therefore checked after
                    // the chains that lie between it and the updated chain.
                    var topChainCount = topChains.Count;
                    var bottomChainCount = bottomChains.Count;

                    // for each top chain, check if one of its neighbours is in the way - if there are two then the second should be hidden by the first
                    for (int i = 0; i < topChainCount; i++)
                    {
                        var otherChain = topChains[i];
                        var otherRect = arearects[otherChain];
                        otherRect.Centre(out float otherCentreX, out float otherCentreY);
                        // A top chain that overlaps the updated chain is moved so that its bottom
                        // meets that chain's top. With the updated chain's top at 300 and a chain
                        // 100 high, its y becomes 200. Its Top is stored in DPI pixels.
                        if (Math.Abs(updatedChainCentreX - otherCentreX) < ((otherRect.w + areaRect.w) * 0.5) && Math.Abs(updatedChainCentreY - otherCentreY) < ((otherRect.h + areaRect.h) * 0.5))
                        {
                            // move it to top of the below window
                            float belowTopPos = areaRect.top - otherRect.h;
                            arearects[otherChain].y = belowTopPos;
                            otherChain.Top = GUIMeasurement.DpiPixels(belowTopPos * dpiFactor);
                            otherChain.DirtyLayout();
                        }

                        // check agains chains above the above chain
                        for (int j = 0; j < i; j++)
                        {
                            var olderChain = topChains[j];
                            var olderRect = arearects[olderChain];
                            olderRect.Centre(out float olderCentreX, out float olderCentreY);
                            if (Math.Abs(olderCentreX - otherCentreX) < ((otherRect.w + olderRect.w) * 0.5) && Math.Abs(olderCentreY - otherCentreY) < ((otherRect.h + olderRect.h) * 0.5))
                            {
                                float newTopPos = olderRect.top - otherRect.h;
                                arearects[otherChain].y = newTopPos;
                                otherChain.Top = GUIMeasurement.DpiPixels(newTopPos * dpiFactor);
                                otherChain.DirtyLayout();
                            }
                        }
                    }
                    // Bottom chains mirror the top ones. One that overlaps the updated chain moves
                    // to that chain's bottom, and one that overlaps an earlier bottom chain moves
                    // to that chain's bottom, so the chains stack downwards.
                    for (int i = 0; i < bottomChainCount; i++)
                    {
                        var otherChain = bottomChains[i];
                        var otherRect = arearects[otherChain];
                        otherRect.Centre(out float otherCentreX, out float otherCentreY);
                        if (Math.Abs(updatedChainCentreX - otherCentreX) < ((otherRect.w + areaRect.w) * 0.5) && Math.Abs(updatedChainCentreY - otherCentreY) < ((otherRect.h + areaRect.h) * 0.5))
                        {
                            // move it underneath the above window
                            float belowTopPos = areaRect.bottom;
                            arearects[otherChain].y = belowTopPos;
                            otherChain.Top = GUIMeasurement.DpiPixels(belowTopPos * dpiFactor);
                            otherChain.DirtyLayout();
                        }

                        // check agains chains above the above chain
                        for (int j = 0; j < i; j++)
                        {
                            var olderChain = bottomChains[j];
                            var olderRect = arearects[olderChain];
                            olderRect.Centre(out float olderCentreX, out float olderCentreY);
                            if (Math.Abs(olderCentreX - otherCentreX) < ((otherRect.w + olderRect.w) * 0.5) && Math.Abs(olderCentreY - otherCentreY) < ((otherRect.h + olderRect.h) * 0.5))
                            {
                                float newTopPos = olderRect.bottom; // because we're dealing with this float value, the bottom editor could actually start 0.0000000000000001 pixels below the top of the above editor, causing an annoying gap
                                arearects[otherChain].y = newTopPos;
                                otherChain.Top = GUIMeasurement.DpiPixels(newTopPos * dpiFactor);
                                otherChain.DirtyLayout();
                            }
                        }
                    }
                }
            }
            m_updatedChains.Clear();
        }


        #region dragging - adding windows via the resources tree
        /// <summary>
        /// A dragged resource is accepted only if it belongs to the current project, is not a ghost
        /// and is not in a prefab project.
        /// </summary>
        internal static bool IsAcceptableResourceToDrag(ResourceBase res) => res.project == ProjectInfo.Current && !res.IsGhost() && !res.IsInPrefabProject();

        /// <summary>
        /// The drop is accepted if any dragged gadget is a document tab, carries an acceptable
        /// resource in its Tag, or is a chain already living in some workspace.
        /// </summary>
        protected bool WorkspaceArea_WillAcceptDragGadget(List<GUIBase> _gadgets, float _mx, float _my)
        {
            return _gadgets.Any((_x) =>
            {
                if (!(_x is DocumentTabItem))
                {
                    var res = _x.Tag as ResourceBase;
                    if (res == null || !IsAcceptableResourceToDrag(res))
                    {
                        return _x is WorkspaceChain && _x.parent is WorkspaceArea;
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// Only chains dragged from a workspace make this area the preview target; other drags
        /// return null.
        /// </summary>
        protected GUIBase WorkspaceArea_PreviewDropTarget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            if (_dragGadgets.Any((_x) => _x is WorkspaceChain && _x.parent is WorkspaceArea))
            {
                return this;
            }
            return null;
        }

        /// <summary>
        /// m_dropMousePos is non-null only during a drop or while the context menu creates a
        /// resource, and AddChain reads it. m_nextChainPos is the spawn point for stacking, shared
        /// by the chains added before the next post-layout pass.
        /// </summary>
        point m_dropMousePos = null;
        point m_nextChainPos = null;
        void ClearNextChainPosition() => m_nextChainPos = null; 


        /// <summary>
        /// Converts the drop point to child space and applies DropOffset, so with the default of
        /// (-30,-10), a drop that converts to (400,300) spawns at (370,290). All document tabs go
        /// into one new document window, and resources open as editors, with folders flattened.
        /// Chains from another workspace are added here again and panned to their root without
        /// zooming. The drop position is cleared at the end.
        /// </summary>
        protected void WorkspaceArea_OnGadgetDroppedEvent(List<GUIBase> _gadgets, float _mx, float _my)
        {
            Layout.ConvertRelativePositionToChildSpace(_mx, _my, out _mx, out _my);


            m_dropMousePos = new point(_mx + DropOffset.x, _my + DropOffset.y);

            List<DocumentTabItem> draggedDocTabs = new List<DocumentTabItem>();
            List<ResourceBase> draggedResources = new List<ResourceBase>();
            foreach (GUIBase gadget in _gadgets)
            {
                DocumentTabItem docTab = gadget as DocumentTabItem;
                if (docTab != null)
                {
                    draggedDocTabs.Add(docTab);
                    continue;
                }

                ResourceBase resource = gadget.Tag as ResourceBase;
                if (resource != null)
                {
                    AddResourceToList(resource, draggedResources);
                    continue;
                }

                // one of our already existing chains has been dropped (onto this workspace from another workspace maybe)
                WorkspaceChain chain = gadget as WorkspaceChain;
                if (chain != null && chain.parent != this && chain.parent is WorkspaceArea)
                {
                    AddChain(chain);
                    GUIBase chainRoot = chain.GetChainRoot();
                    if (chainRoot != null)
                    {
                        chain.PanToGadget(chainRoot, false);
                    }
                }
            }

            if (draggedDocTabs.Count > 0)
            {
                // The new window is created before the tabs move into it, then added as one chain,
                // focused and panned to, so every dropped tab ends up in the same window.
                DocumentWindow newWindow = new DocumentWindow(eWindowFlags.Default, AbsoluteContentRect);
                foreach (var docTab in draggedDocTabs)
                {
                    newWindow.TransferDocumentTab(docTab);
                }

                AddChain(newWindow);
                IDE.WindowManager.SetFocus(newWindow, true);
                PanToGadget(newWindow);
            }

            if (draggedResources.Count > 0)
            {
                ResourcesHelper.OpenResourceEditors(draggedResources, IDE.WindowManager.FindContainingWorkspace(this));
            }
            m_dropMousePos = null;
        }

        /// <summary>
        /// Folders are expanded recursively, so nested folders contribute the resources inside them
        /// and no folder is added itself.
        /// </summary>
        protected void AddResourceToList(ResourceBase _resource, List<ResourceBase> _resources)
        {
            // Skip folders when dragging them over, but add their children instead
            GMFolder folder = _resource as GMFolder;
            if (folder != null)
            {
                foreach (ResourceBase child in folder.GetResources(ContainerSorting.None, false))
                {
                    AddResourceToList(child, _resources);
                }
            }
            else
            {
                _resources.Add(_resource);
            }
        }

        #endregion dragging
        #endregion input

        #region Zooming

        /// <summary>
        /// Changes ClipScale by _scaleAdjust, clamped to the range MinScale to MaxScale, while
        /// keeping the point at the given relative position fixed. The point's child-space position
        /// is taken before and after the change, and the scroll values move back by the difference.
        /// If the point maps to x 100 before and 50 after, HorizontalScrollValue rises by 50. Any
        /// target pan is aborted first.
        /// </summary>
        protected void WorkspaceZoom(float _relativeMouseX, float _relativeMouseY, float _scaleAdjust)
        {
            AbortPanToTarget();

            Layout.ConvertRelativePositionToChildSpace(_relativeMouseX, _relativeMouseY, out float origPosX, out float origPosY);

            m_layout.ClipScale = MathHelper.Clamp(m_layout.ClipScale + _scaleAdjust, MinScale, MaxScale);

            Layout.ConvertRelativePositionToChildSpace(_relativeMouseX, _relativeMouseY, out float newPosX, out float newPosY);

            // take the difference in zoomed mouse pos and re-scroll to where it was before
            VerticalScrollValue -= (newPosY - origPosY);
            HorizontalScrollValue -= (newPosX - origPosX);
            RequireRender = true;
        }

        /// <summary>
        /// The gesture state is static, so every workspace shares it; FingerUp resets it.
        /// </summary>
        const float thresholdForZoom = 0.03f;
        static bool isPanning;
        static bool isZooming;
        static float currentZoom = 0.0f;
        /// <summary>
        /// Pinch zoom needs the preference turned on and exactly two fingers. Distances add up
        /// until their absolute sum exceeds 0.03 while no wheel scroll has set isPanning; zoom mode
        /// then stays on until FingerUp. For deltas of 0.01, 0.015 and 0.01, the sum reaches 0.035
        /// on the third event. That event zooms by 0.01 * 6 = 0.06 around the mouse and locks
        /// zooming to this gadget.
        /// </summary>
        void WorkspaceArea_Multigesture(int mouseX, int mouseY, float trackpadX, float trackpadY, float rotation, float dist, ushort fingers)
        {
            if (!Desktop.Preferences.PinchToZoom)
            {
                return;
            }
            if (fingers != 2)
            {
                return;
            }

            currentZoom += dist;

            if (Math.Abs(currentZoom) > thresholdForZoom && !isPanning)
            {
                isZooming = true;
            }

            if (isZooming)
            {
                Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out float relMouseX, out float relMouseY);
                WorkspaceZoom(relMouseX, relMouseY, dist * 6);
    
                IDE.WindowManager.SetZoomLockGadget(this);
            }
        }

        /// <summary>
        /// Ends a gesture by clearing both modes, the summed distance and the zoom lock, so the
        /// next pinch must cross the threshold again.
        /// </summary>
        void WorkspaceArea_FingerUp()
        {
            isZooming = false;
            isPanning = false;
            currentZoom = 0.0f;

            IDE.WindowManager.ClearZoomLockGadget();
        }
        #endregion
    }
}
