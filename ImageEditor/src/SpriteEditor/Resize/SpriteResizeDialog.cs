/*
 * Shows a window that lets the user either scale a sprite's image or resize its canvas around one
 * of nine anchor points, with a live preview and a tileset-aware mode. OpenResizeDialog builds the
 * layout and wires every gadget through local closures that share scaleSettings, resizeSettings,
 * interpolation and m_resizeAnchor. It also registers watchers on the sprite, on the preferences
 * and on every tileset, and the window's destroy handler removes them again. On Apply, a
 * confirmation is shown if tilesets use the sprite; in tile mode GetTileChunks captures the tile
 * grid before the canvas change and SetTileChunks lays it out again afterwards. Listeners on the
 * intercept events can take over a resize or scale, and sprite property changes reach the open
 * window through Controller_OnChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core;
using SolbeTec.Graphics;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.Utilities;

namespace SolbeTec.Plugins.SpriteEditor.Resize
{
    /// <summary>
    ///   <para>Used to show editing options for resizing a sprite.</para>
    /// </summary>
    internal class SpriteResizeDialog
    {
        /// <summary>
        /// Preference that decides whether a scale or resize also moves the origin; the origin
        /// checkbox mirrors and writes it, and applyResize reads it on every apply.
        /// </summary>
        private const string ResizeOriginPreferenceKey = "cloud.Sprite Editor.ResizeOrigin";

        // used so we can create dialogs when needed
        private readonly IWindowInterface m_windowInterface;

        // no need for weak reference, as resize dialog is tied to sprite controller
        private readonly GMSprite m_sprite;

        /// <summary>
        /// Null whenever no dialog is open, because the destroy handler clears m_resizeDialog.
        /// </summary>
        public Window Window => m_resizeDialog;

        /// <summary>
        /// True while a child window (tileset warning, tileset confirmation or tileset picker) is
        /// showing; the Apply button does nothing while it is set.
        /// </summary>
        private bool m_isDialogActive = false;

        /// <summary>
        /// Enabled only while some tileset uses this sprite; when checked in resize mode, tiles are
        /// re-flowed into the new sheet width instead of the image being anchored as a whole.
        /// </summary>
        private CheckBox m_recalculateTileset;
        /// <summary>
        /// Deactivated unless the origin is unlocked and middle-centre, which is the same condition
        /// applyResize uses to decide whether to move the origin.
        /// </summary>
        private CheckBox m_applyToOrigin;

        /// <summary>
        /// OpenResizeDialog uses a non-null value to refocus the existing window instead of
        /// building a second one.
        /// </summary>
        private Window m_resizeDialog;

        //Updates the preview image
        private Action<bool> m_updateResizePreview;

        /// <summary>
        /// Texture drawn in the preview gadget; a previous one is disposed when a new preview
        /// replaces it and when the window is destroyed.
        /// </summary>
        private TextureRef m_resizePreviewTexture;

        //Scale dialog scale radio button
        private RadioButton m_resizeDialogScale;

        //Where the anchor point for resize will go
        private eAnchor m_resizeAnchor;

        /// <summary>
        /// Set between the before and after callbacks of a scale or resize, so that sprite change
        /// notifications raised during the operation do not make UpdateResizeDialogSprite rebuild
        /// the dialog midway.
        /// </summary>
        private bool m_ignoreUpdateResizeDialog;
        /// <summary>
        /// Tilesets whose spriteId is this sprite; rebuilt from scratch on each open and kept up to
        /// date by TileSetChanged.
        /// </summary>
        private IList<GMTileSet> m_referencingTilesets;
        private bool m_isTileset;

        /// <summary>
        /// Enables the recalculate checkbox and the tile warning only while at least one tileset
        /// uses the sprite. Setting the same value again returns early, so the checkbox is ticked
        /// only on the change from false to true and a user's untick survives later additions.
        /// </summary>
        private bool IsTileset
        {
            get => m_isTileset;
            set
            {
                if (m_isTileset == value)
                {
                    return;
                }

                m_isTileset = value;

                if (m_recalculateTileset != null)
                {
                    m_recalculateTileset.RequestDisabled = !value;
                    
                    if (value)
                    {
                        m_recalculateTileset.Checked = true;
                    }
                }

                if (m_tilesetWarning != null)
                {
                    m_tilesetWarning.RequestDisabled = !value;
                }
            }
        }

        /// <summary>
        /// Set at the start of OpenResizeDialog and cleared by the window's destroy handler.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Raised with the target width, height and anchor before a canvas resize; a listener
        /// returning true stops the built-in resize and the window just closes.
        /// </summary>
        public WeakEventStruct<InterceptResizeCallback> OnInterceptResizeCallback =
            new WeakEventStruct<InterceptResizeCallback>();
        
        /// <summary>
        /// Same as the resize intercept but for scaling, with the chosen interpolation; true skips
        /// SpriteResizeHelper.ScaleCanvas.
        /// </summary>
        public WeakEventStruct<InterceptScaleCallback> OnInterceptScaleCallback =
            new WeakEventStruct<InterceptScaleCallback>();
        
        /// <summary>
        /// Raised last in the window's destroy handler, after watchers are removed, m_resizeDialog
        /// is null and IsOpen is false.
        /// </summary>
        public WeakEventStruct<EmptyCallback> OnDialogClosed = new WeakEventStruct<EmptyCallback>();

        /// <summary>
        /// Only stores the window interface and sprite; nothing is created or watched until
        /// OpenResizeDialog runs.
        /// </summary>
        public SpriteResizeDialog(IWindowInterface _windowInterface, GMSprite _sprite)
        {
            m_windowInterface = _windowInterface;
            m_sprite = _sprite;
        }

        /// <summary>
        /// Stopping before starting keeps repeated calls from attaching TileSetChanged twice to the
        /// same tileset. A matching tileset is recorded, turns on tile mode and, if the picker list
        /// exists, is added to it.
        /// </summary>
        private void CheckTileSet(GMTileSet _tileset)
        {
            _tileset.StopWatchingForChange(TileSetChanged);
            _tileset.StartWatchingForChange(TileSetChanged);
            
            if (_tileset.spriteId == m_sprite)
            {
                m_referencingTilesets.Add(_tileset);
                IsTileset = true;
                
                if (m_tilesetListBox != null)
                    AddTileSetToPickListBox(_tileset);
            }
        }

        private void ResourceAdded(ResourceBase _controller)
        {
        }

        /// <summary>
        /// Reacts only to spriteId changes, keeping m_referencingTilesets and any open picker list
        /// in step: a tileset pointed at this sprite is added, one pointed away is removed, and
        /// removing the last one turns tile mode off.
        /// </summary>
        private void TileSetChanged(object _sender, string _propertyname)
        {
            switch (_propertyname)
            {
                case "spriteId":
                    // The sender may not be a tileset; anything else is ignored.
                    GMTileSet tileset = _sender as GMTileSet;
                    if (tileset == null)
                        return;

                    if (tileset.spriteId == m_sprite)
                    {
                        m_referencingTilesets.Add(tileset);
                        IsTileset = true;
                        
                        if (m_tilesetListBox != null)
                            AddTileSetToPickListBox(tileset);
                    }
                    else if (m_referencingTilesets.Contains(tileset))
                    {
                        m_referencingTilesets.Remove(tileset);

                        if (m_referencingTilesets.Count == 0)
                        {
                            IsTileset = false;
                        }

                        if (m_tilesetListBox != null)
                            m_tilesetListBox.RemoveListItem(m_tilesetListBox.Items.Find(_i => _i.Tag == tileset));
                    }
                    
                    break;
                    
            }
        }

        /// <summary>
        /// _desktopId chooses where the window is added, _allowCancel false deactivates the Cancel
        /// button, allowChangeSize false locks the width, height and keep-aspect gadgets in both
        /// panels, and _preResize runs at the start of every apply, before the intercept events.
        /// </summary>
        public void OpenResizeDialog(int _desktopId, bool _allowCancel, bool allowChangeSize, Action _preResize = null)
        {
            // Set before the refocus check so a second call on an open window still reports it as
            // open.
            IsOpen = true;
            
            // A second call only brings the existing window to the front; no handlers are
            // registered again.
            if (m_resizeDialog != null)
            {
                m_windowInterface.SetFocus(m_resizeDialog, true, false);
                return;
            }

            //Create the Dialog
            var layout = m_windowInterface.CreateLayout("SpriteResizeDialog");

            // Returns before anything is watched or stored, so a missing layout leaves no
            // listeners behind.
            if (layout == null || layout.Count == 0)
            {
                return;
            }

            var t_window = layout[0] as Window;

            if (t_window == null)
            {
                return;
            }
            
            // Removed again in the destroy handler; drives Controller_OnChange.
            m_sprite.StartWatchingForChange(Controller_OnChange);

            // Writes the field directly, bypassing the IsTileset setter, because the checkbox and
            // warning are not found yet; CheckTileSet at the end of this method turns tile mode on
            // through the setter.
            m_isTileset = false;
            m_referencingTilesets = new List<GMTileSet>();

            //Store the created window
            m_resizeDialog = t_window;

            //once the dialog is destroyed, remove the weak reference to the window
            m_resizeDialog.OnDestroyed.DoEveryTime(_base =>
            {
                // Undoes everything this method registered: the preference listener, the watcher
                // on every tileset, any open confirmation, the sprite watcher, the preview closure
                // and texture, then notifies listeners.
                IsOpen = false;

                PreferencesManager.OnChange.Remove(UpdateOriginCheckboxPreference);
                
                foreach (var tileset in ResourcesHelper.RetrieveResourceListByType<GMTileSet>())
                {
                    tileset.StopWatchingForChange(TileSetChanged);
                }

                if (m_confirmResizeDialogTiles != null)
                {
                    m_confirmResizeDialogTiles.Close();
                }

                m_sprite.StopWatchingForChange(Controller_OnChange);

                // Clearing the closure makes later anchor clicks and UpdateResizeDialogSprite skip
                // preview work once the window is gone.
                m_updateResizePreview = null;
                m_resizeDialog = null;

                if (m_resizePreviewTexture != null)
                {
                    m_resizePreviewTexture.Dispose();
                    m_resizePreviewTexture = null;
                }

                OnDialogClosed.Throw();
            });

            //attach the image model to the window.
            m_resizeDialog.BindModelObject(m_sprite);
            // Captured by the closures below but only built further down; the closures test for
            // null because they can run earlier, for example when anchor setup clicks the middle
            // button.
            CanvasSizeSettings scaleSettings = null;
            CanvasSizeSettings resizeSettings = null;
            // Changed by the interpolation combo and passed to scale previews, the scale intercept
            // and ScaleCanvas.
            eImageInterp interpolation = eImageInterp.Nearest;
            // Default anchor; anchor setup later clicks the middle button, which sets the same
            // value through its index 4.
            m_resizeAnchor = eAnchor.MiddleCenter;
            // Closes with a cancel reason and does nothing if the window is already gone or
            // destroyed, so every apply path can call it without checking.
            Action closeWindow = () =>
            {
                if (m_resizeDialog != null && !m_resizeDialog.Destroyed)
                {
                    m_resizeDialog.Close(eWindowCloseReason.Cancel);
                }
            };

            // Switches both unit labels of a panel between the pixel and percentage captions; any
            // unit other than Pixel shows percentage.
            Action<GUIBase, eImageSizeUnits> changeUnit = (_parent, _unit) =>
            {
                Label label1 = _parent.FindGadget<Label>("label_type1");
                Label label2 = _parent.FindGadget<Label>("label_type2");

                if (label1 != null)
                    label1.LocalisationCaption = _unit == eImageSizeUnits.Pixel ? "Sprite_Resize_Pixels" : "Sprite_Resize_Percentage";

                if (label2 != null)
                    label2.LocalisationCaption = _unit == eImageSizeUnits.Pixel ? "Sprite_Resize_Pixels" : "Sprite_Resize_Percentage";
            };
            
            // Runs the chosen operation and closes the window on every path, including missing
            // settings and intercepted operations. The origin moves only when it is unlocked,
            // middle-centre and the preference is on, checked again at apply time rather than
            // cached.
            Action<bool> applyResize = _scale =>
            {
                _preResize?.Invoke();
                
                if (_scale)
                {
                    if (scaleSettings == null)
                    {
                        closeWindow();
                        return;
                    }

                    // Only a boxed true counts as intercepted; any other result lets the built-in
                    // scale run.
                    if (OnInterceptScaleCallback.Throw(scaleSettings.Width, scaleSettings.Height, interpolation) is true)
                    {
                        closeWindow();
                        return;
                    }

                    bool changeOrigin = m_sprite.adapter<GMSpriteAdapter>().lockOrigin == false && m_sprite.origin == eOrigin.MiddleCentre &&
                                        PreferencesManager
                                            .Get<bool>(ResizeOriginPreferenceKey, false);

                    // The two callbacks bracket the scale so m_ignoreUpdateResizeDialog is true
                    // while the sprite is being changed.
                    SpriteResizeHelper.ScaleCanvas(scaleSettings.Width, scaleSettings.Height, interpolation, m_sprite, changeOrigin, () => { m_ignoreUpdateResizeDialog = true; }, () => { m_ignoreUpdateResizeDialog = false; });

                    closeWindow();
                    return;
                }
                else
                {
                    if (resizeSettings == null)
                    {
                        closeWindow();
                        return;
                    }
                    
                    if (OnInterceptResizeCallback.Throw(resizeSettings.Width, resizeSettings.Height, m_resizeAnchor) is true)
                    {
                        closeWindow();
                        return;
                    }
                    
                    //Our replacement to the "empty tile" warning
                    bool treatAsTiles = IsTileset && m_recalculateTileset != null && m_recalculateTileset.Checked;

                    // Tile positions depend only on the sheet width, because rows wrap on width;
                    // with the width unchanged a plain top-left resize leaves every tile where it
                    // was, so the chunk copy is skipped. Example: 128x96 with 32px tiles resized
                    // to 128x160 just gains two empty rows at the bottom.
                    if (treatAsTiles && resizeSettings.Width == m_sprite.width)
                    {
                        m_resizeAnchor = eAnchor.TopLeft;
                        treatAsTiles = false;
                    }

                    if (treatAsTiles)
                    {
                        // The callback may run at once or later from the tileset picker window, so
                        // the resize window closes inside it rather than here.
                        GetTileSetBasedOn(_tileset =>
                        {
                            // Without a usable tileset a warning is shown and the resize window
                            // stays open; m_isDialogActive blocks Apply until that warning starts
                            // closing.
                            if (_tileset == null || _tileset.spriteId == null || _tileset.spriteId.frames.Count == 0)
                            {
                                var tilesetMissingDialog = MessageDialog.ShowWarning("Dialog_Warning","SelectTileSet_NoneSelected");
                                m_isDialogActive = true;

                                tilesetMissingDialog.OnCloseBegin.DoEveryTime(() => m_isDialogActive = false);
                                return;
                            }
                            
                            SpriteChunkData chunks = null;
                            bool changeOrigin = m_sprite.adapter<GMSpriteAdapter>().lockOrigin == false && m_sprite.origin == eOrigin.MiddleCentre &&
                                                PreferencesManager
                                                    .Get<bool>(ResizeOriginPreferenceKey, false);
                            
                            // Anchors at top-left and re-flows tiles: GetTileChunks reads the
                            // sheet's current width, so it runs in the first callback, and
                            // SetTileChunks, which lays tiles out at the sheet's then width, runs
                            // in the second. Example: 128px wide, 32px tiles, resized to 64 wide
                            // and 64 high: tile 2 moves from (64,0) to (0,32).
                            SpriteResizeHelper.ResizeCanvas(resizeSettings.Width, resizeSettings.Height, eAnchor.TopLeft, m_sprite,
                                changeOrigin, () =>
                                {
                                    m_ignoreUpdateResizeDialog = true;
                                    chunks = GetTileChunks(_tileset);
                                }, () =>
                                {
                                    SetTileChunks(_tileset, chunks);
                                    m_ignoreUpdateResizeDialog = false;
                                });
                            
                            closeWindow();
                        });
                        return;
                    }

                    {
                        // Plain canvas resize around the chosen anchor, or around top-left when
                        // tile mode was dropped above because the width did not change.
                        bool changeOrigin = m_sprite.adapter<GMSpriteAdapter>().lockOrigin == false && m_sprite.origin == eOrigin.MiddleCentre &&
                                            PreferencesManager
                                                .Get<bool>(ResizeOriginPreferenceKey, false);
                        
                        SpriteResizeHelper.ResizeCanvas(resizeSettings.Width, resizeSettings.Height, m_resizeAnchor, m_sprite,
                            changeOrigin, () => { m_ignoreUpdateResizeDialog = true; },
                            () => { m_ignoreUpdateResizeDialog = false; });
                    }
                }

                // Reached only by the plain resize path; the other paths have already closed or
                // returned.
                closeWindow();
            };

            //Refreshes the preview image and its size labels.
            m_updateResizePreview = _scale =>
            {
                // Builds a new preview for scale or resize mode from the current settings. The old
                // texture is disposed only when a new one was produced, so a failed preview keeps
                // the last image. The labels then show the size of whichever texture is current.
                if (m_resizeDialog == null || m_resizeDialog.Destroyed)
                {
                    return;
                }

                TextureRef newRef;

                if (_scale)
                {
                    if (scaleSettings == null)
                    {
                        return;
                    }

                    newRef = SpriteResizeHelper.PreviewScaleCanvas(scaleSettings.Width, scaleSettings.Height,
                        interpolation, m_sprite);
                }
                else
                {
                    if (resizeSettings == null)
                    {
                        return;
                    }

                    newRef = SpriteResizeHelper.PreviewResizeCanvas(resizeSettings.Width, resizeSettings.Height,
                        m_resizeAnchor, m_sprite);
                }

                if (newRef != null)
                {
                    if (m_resizePreviewTexture != null)
                    {
                        m_resizePreviewTexture.Dispose();
                    }

                    m_resizePreviewTexture = newRef;
                }

                Label labelPreviewW = m_resizeDialog.FindGadget<Label>("label_prev_w");
                Label labelPreviewH = m_resizeDialog.FindGadget<Label>("label_prev_h");

                labelPreviewW.Caption = m_resizePreviewTexture.width.ToString();
                labelPreviewH.Caption = m_resizePreviewTexture.height.ToString();
            };

            // Gadgets that deactivateChildren leaves alone when allowChangeSize is false, so they
            // stay locked even when their panel is active.
            string[] block = new[] { "width_textbox", "height_textbox", "keep_aspect_check" };

            // Declared before assignment so the lambda can call itself for nested children.
            Action<GUIBase, bool> deactivateChildren = null;

            //Deactive our child objects of the gadget
            deactivateChildren = (_parent, _deactivate) =>
            {
                // Walks the whole gadget tree under _parent, setting Deactivated on each child and
                // recursing, except the blocked size gadgets.
                if (_parent.Destroyed)
                    return;
                
                foreach (GUIBase child in _parent.ChildGadgets)
                {
                    if (!allowChangeSize && child.LayoutID?.Name != null && block.Any(f=> f == child.LayoutID.Name))
                    {
                        continue;
                    }
                    child.Deactivated = _deactivate;
                    deactivateChildren(child, _deactivate);
                }
            };

            // Gadgets are looked up by their layout names; code below uses them without null
            // checks apart from the origin and recalculate checkboxes.
            m_resizeDialogScale = t_window.FindGadget<RadioButton>("radio_scale");
            RadioButton t_radioResizeDialogResize = t_window.FindGadget<RadioButton>("radio_resize");
            ScrollPanel t_scrollResizeScale = t_window.FindGadget<ScrollPanel>("scrollpanel_scale");
            ScrollPanel t_scrollResizeResize = t_window.FindGadget<ScrollPanel>("scrollpanel_resize");
            ScrollPanel t_panelCurrent = t_window.FindGadget<ScrollPanel>("panel_current");
            m_applyToOrigin = t_window.FindGadget<CheckBox>("checkbox_origin");
            Image t_imgResizeScale = t_scrollResizeScale.FindGadget<Image>("img_scale");
            Button t_btnResizeCancel = t_window.FindGadget<Button>("btn_cancel");
            Button t_btnResizeApply = t_window.FindGadget<Button>("btn_apply");
            Image t_resizeImageCurrent = t_window.FindGadget<Image>("image_current");
            GUIBase t_resizeImagePreview = t_window.FindGadget("image_preview");
            ComboBox t_selectResizeUnitsScale = t_scrollResizeScale.FindGadget<ComboBox>("units_combo");
            ComboBox t_selectResizeUnitsResize = t_scrollResizeResize.FindGadget<ComboBox>("units_combo");
            ComboBox t_selectResizeInterp = t_scrollResizeScale.FindGadget<ComboBox>("combo_interp");

            if (m_applyToOrigin != null)
            {
                // Uses the same unlocked and middle-centre test as applyResize;
                // Controller_OnChange repeats it when the origin or lock changes.
                m_applyToOrigin.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin || m_sprite.origin != eOrigin.MiddleCentre;

                // Keeps the checkbox in step when the preference changes elsewhere; removed in the
                // destroy handler.
                PreferencesManager.OnChange.DoEveryTime(UpdateOriginCheckboxPreference);
                m_applyToOrigin.Checked = PreferencesManager
                    .Get<bool>(ResizeOriginPreferenceKey,
                        false);

                m_applyToOrigin.OnUpdated.DoEveryTime(_value =>
                {
                    // Writing only when the value differs avoids a save when the change came from
                    // the preference listener setting Checked.
                    if (PreferencesManager.Get<bool>(
                            ResizeOriginPreferenceKey, false) !=
                        _value)
                    {
                        PreferencesManager.Set<bool>(
                            ResizeOriginPreferenceKey,
                            _value);
                        // Saved straight away, so the choice carries to later dialogs.
                        PreferencesManager.Save("${user_directory}", true);
                    }
                });
            }

            // Locks the size gadgets directly, since deactivateChildren skips exactly these names
            // when allowChangeSize is false.
            if (!allowChangeSize)
            {
                GUIBase scaleW = t_scrollResizeScale.FindGadget("width_textbox");
                GUIBase scaleH = t_scrollResizeScale.FindGadget("height_textbox");
                GUIBase scaleCheck = t_scrollResizeScale.FindGadget("keep_aspect_check");

                scaleCheck.Deactivated = true; 
                scaleW.Deactivated = true;
                scaleH.Deactivated = true;

                GUIBase resizeW = t_scrollResizeResize.FindGadget("width_textbox");
                GUIBase resizeH = t_scrollResizeResize.FindGadget("height_textbox");
                GUIBase resizeCheck = t_scrollResizeResize.FindGadget("keep_aspect_check");

                resizeCheck.Deactivated = true; 
                resizeW.Deactivated = true;
                resizeH.Deactivated = true;
            }

            t_btnResizeCancel.Deactivated = !_allowCancel;

            t_panelCurrent.StyleName = "disable_mouse_on_deactivate";
            t_imgResizeScale.StyleName = "disable_mouse_on_deactivate";

            // Hidden until the IsTileset setter turns tile mode on.
            m_tilesetWarning = t_window.FindGadget<Label>("label_tilewarning");
            m_tilesetWarning.RequestDisabled = true;

            // Starts disabled; the IsTileset setter enables and ticks it when a referencing
            // tileset is found.
            m_recalculateTileset = t_window.FindGadget<CheckBox>("checkbox_tileset_recalculate");

            if (m_recalculateTileset != null)
            {
                m_recalculateTileset.RequestDisabled = true;
            }

            {
                //anchor setup
                SetupResizeDialogAnchors();
            }


            //select scale
            Action selectScale = () =>
            {
                // Marks the scale panel as active, clears the resize radio, turns gadgets on in
                // the scale panel and off in the resize panel, and refreshes the preview as a
                // scale. The recalculate checkbox only applies to canvas resizes, so it is
                // deactivated here.
                t_scrollResizeResize.StyleName = "bordered_scrollpanel";
                t_scrollResizeScale.StyleName = "bordered_scrollpanel_dark";

                t_radioResizeDialogResize.Selected = false;

                deactivateChildren(t_scrollResizeScale, false);
                deactivateChildren(t_scrollResizeResize, true);

                m_updateResizePreview(true);

                if (m_recalculateTileset != null)
                {
                    m_recalculateTileset.Deactivated = true;
                }
            };

            // Mirror of selectScale for the resize panel; the recalculate checkbox becomes usable
            // again.
            Action selectResize = () =>
            {
                t_scrollResizeScale.StyleName = "bordered_scrollpanel";
                t_scrollResizeResize.StyleName = "bordered_scrollpanel_dark";

                m_resizeDialogScale.Selected = false;
                deactivateChildren(t_scrollResizeResize, false);
                deactivateChildren(t_scrollResizeScale, true);

                m_updateResizePreview(false);
                
                if (m_recalculateTileset != null)
                {
                    m_recalculateTileset.Deactivated = false;
                }
            };
            
            // Clicking anywhere in a panel selects its radio button, whose OnSelected handler then
            // runs selectScale or selectResize.
            t_scrollResizeScale.OnMouseDown.DoEveryTime((_, __, ___) =>
            {
                m_resizeDialogScale.Selected = true;
            });

            t_scrollResizeResize.OnMouseDown.DoEveryTime((_, __, ___) =>
            {
                t_radioResizeDialogResize.Selected = true;
            });

            // Picks arrow flags and image style from whether the target size grows: a sum of width
            // and height at least the current sum counts as growing. Example: 64x64 scaled to
            // 80x40 gives 120 - 128 = -8, so the shrinking style is used; an equal sum counts as
            // growing.
            Action updateScaleArrows = () =>
            {
                if (m_resizeDialog == null || m_resizeDialog.Destroyed || scaleSettings == null)
                    return;
                
                Image imgRight = t_scrollResizeScale.FindGadget<Image>("img_scale_topright");
                Image imgLeft = t_scrollResizeScale.FindGadget<Image>("img_scale_botleft");
                Image imgMiddle = t_scrollResizeScale.FindGadget<Image>("img_scale");

                if ((scaleSettings.Width + scaleSettings.Height) -
                    (m_sprite.width + m_sprite.height) >=
                    0) //Growing the canvas size
                {
                    imgRight.RenderFlags = 0;
                    imgLeft.RenderFlags = eTextureRenderFlags.None |
                                          eTextureRenderFlags.None;
                    imgMiddle.StyleName = "button_scale_image_positive";
                }
                else
                {
                    imgRight.RenderFlags = eTextureRenderFlags.None |
                                           eTextureRenderFlags.None;
                    imgLeft.RenderFlags = 0;
                    imgMiddle.StyleName = "button_scale_image_negative";
                }
            };

            //scale interpolation types
            t_selectResizeInterp.SelectionListBox.AddEnumList(typeof(eImageInterp));
            // The list is filled from eImageInterp in enum order; the change handler casts the
            // selected index back to eImageInterp.
            t_selectResizeInterp.SelectionListBox.SelectListItem(0, true);


            //Create our preview texture image
            if (m_sprite.frames.Count > 0)
            {
                // With no frames there is no current image and no preview texture, and the preview
                // render handler draws nothing.
                GMSpriteBitmap compositeBitmap =
                    m_sprite.frames[0].GetCompositeImage() as GMSpriteBitmap;

                if (compositeBitmap != null)
                {
                    compositeBitmap.adapter<GMSpriteBitmapAdapter>().EnsureLoaded();
                }

                t_resizeImageCurrent.ImagePath = m_sprite.frames[0].GetFullCompositePath();

                m_resizePreviewTexture = m_sprite.frames[0].GetCompositeImage()
                    .adapter<GMSpriteImageAdapter>().GetTexture();
            }

            // Setup scale / resize Options
            var scaleOptions = new CanvasSizeSettings.Options();

            //extra options for resize
            var resizeOptions = new CanvasSizeSettings.Options { KeepAspect = false };

            // Setup scale / resize Settings
            scaleSettings = new CanvasSizeSettings(t_scrollResizeScale, m_sprite.width, m_sprite.height,
                scaleOptions);

            // Both settings start from the current sprite size; resize turns KeepAspect off while
            // scale keeps the default options. Their gadgets live in the respective panels.
            resizeSettings = new CanvasSizeSettings(t_scrollResizeResize, m_sprite.width, m_sprite.height,
                resizeOptions);


            // Scale size changes update the grow or shrink arrows as well as the preview; resize
            // changes only the preview.
            scaleSettings.OnSizeUpdated.DoEveryTime(() =>
            {
                updateScaleArrows();
                m_updateResizePreview(true);
            });

            resizeSettings.OnSizeUpdated.DoEveryTime(() => m_updateResizePreview(false));

            //Store our settings onto the container
            t_scrollResizeScale.Tag = scaleSettings;
            // The settings objects are stored in the panels' Tag.
            t_scrollResizeResize.Tag = resizeSettings;

            //cancel button
            t_btnResizeCancel.OnButtonClick.DoEveryTime(() => { closeWindow(); });


            //Apply button
            t_btnResizeApply.OnButtonClick.DoEveryTime(() =>
            {
                // Ignored while a warning, confirmation or tileset picker is showing.
                if (m_isDialogActive)
                {
                    return;
                }

                // Any referencing tileset triggers a yes or no confirmation; the operation runs
                // only on Yes, in the mode selected at the time of the answer.
                if (IsTileset)
                {
                    m_confirmResizeDialogTiles = ConfirmDialog.ShowDialog("YesNoDialog",
                        _result =>
                        {
                            m_isDialogActive = false;

                            if (_result == ConfirmDialog.eResult.Yes)
                            {
                                applyResize(m_resizeDialogScale.Selected);
                            }
                        }
                        , "SpriteResizeTilesetWarning", "Dialog_Warning");

                    // The confirmation field is cleared when the dialog returns a result, so the
                    // destroy handler only closes a confirmation that is still pending.
                    if (m_confirmResizeDialogTiles != null)
                    {
                        m_isDialogActive = true;
                        m_windowInterface.SetOwner(m_confirmResizeDialogTiles);
                        m_confirmResizeDialogTiles.OnDialogResult.DoEveryTime(_result =>
                        {
                            m_confirmResizeDialogTiles = null;
                            m_isDialogActive = false;
                        });
                    }
                }
                else
                {
                    applyResize(m_resizeDialogScale.Selected);
                }
            });


            t_selectResizeInterp.OnValueChanged.DoEveryTime(_value =>
            {
                // The selected item's index in the list is cast to eImageInterp, relying on
                // AddEnumList filling the list in enum order; only a scale preview depends on it,
                // so only that mode is refreshed.
                int index = t_selectResizeInterp.SelectionListBox.Items.IndexOf(t_selectResizeInterp.SelectionListBox.GadgetSelections[0]);
                interpolation = (eImageInterp) index;

                if (m_resizeDialogScale.Selected)
                    m_updateResizePreview(true);
            });

            // The unit is read from the options object passed to the scale CanvasSizeSettings, and
            // the labels are updated only while the window exists.
            t_selectResizeUnitsScale.SelectionListBox.OnValueChanged.DoEveryTime(_value =>
            {
                if (m_resizeDialog == null || m_resizeDialog.Destroyed) return;

                changeUnit(t_scrollResizeScale, scaleOptions.SizeUnits);
            });

            t_selectResizeUnitsResize.SelectionListBox.OnValueChanged.DoEveryTime(_value =>
            {
                if (m_resizeDialog == null || m_resizeDialog.Destroyed) return;

                changeUnit(t_scrollResizeResize, resizeOptions.SizeUnits);
            });

            //Need to set the render to only use render ref to the colour image.
            t_resizeImagePreview.OnRender.DoEveryTime((_delta, _contentarea) =>
            {
                //no valid sprite? don't render
                if (m_sprite == null || m_sprite.frames?.Count == 0 || m_resizePreviewTexture == null)
                    return;

                //Draw our preview texture.
                Scene.DrawTexturedQuadRegion(m_resizePreviewTexture, _contentarea,
                    new rect(0, 0, m_resizePreviewTexture.width, m_resizePreviewTexture.height));
            });

            //Radio button select --
            m_resizeDialogScale.OnSelected.DoEveryTime(() =>
            {
                // Selecting either radio button restyles both panels and refreshes the preview for
                // that mode.
                selectScale();
            });

            t_radioResizeDialogResize.OnSelected.DoEveryTime(() =>
            {
                selectResize();
            });

            //update the preview
            m_updateResizePreview(m_resizeDialogScale.Selected);
            // Runs once with the initial settings so the arrows match the starting size.
            updateScaleArrows();
            // Selecting scale here fires the OnSelected handler registered just above, so the
            // dialog opens in scale mode with the resize panel deactivated.
            m_resizeDialogScale.Selected = true; //Sets it toggled to scale

            // The sprite name fills the title's localisation arguments; Controller_OnChange
            // updates it on rename.
            m_resizeDialog.WindowTitleBar.LocalisationArguments = new[] { m_sprite.name }; 

            //Add the window.
            m_windowInterface.AddWindow(t_window, false, false, _desktopId);

            //set focus
            m_windowInterface.SetFocus(t_window, true, false);
            // The window is added, focused and owned only after all handlers are attached.
            m_windowInterface.SetOwner(t_window);

            // Scanned after the window, checkbox and warning exist, so the IsTileset setter can
            // enable them when a referencing tileset is found.
            foreach (GMTileSet tileset in ResourcesHelper.RetrieveResourceListByType<GMTileSet>())
            {
                CheckTileSet(tileset);
            }
        }

        /// <summary>
        /// Tile pixels captured from a tileset's sheet, one entry per frame, each holding one entry
        /// per layer.
        /// </summary>
        public class SpriteChunkData
        {
            /// <summary>
            /// One entry for each frame of the tileset's sprite, in frame order.
            /// </summary>
            public FrameChunkData[] FrameChunks;
        }

        public class FrameChunkData
        {
            /// <summary>
            /// Used by SetTileChunks to find the same frame again; frames no longer in the sprite
            /// are skipped.
            /// </summary>
            public GMSpriteFrame Frame;

            /// <summary>
            /// One entry for each layer of the sprite, in layer order.
            /// </summary>
            public LayerChunkData[] LayersChunks;
        }
        
        public class LayerChunkData
        {
            public GMImageLayer Layer;
            /// <summary>
            /// Tile pixel arrays in grid order, each tileWidth*tileHeight values stored row by row.
            /// </summary>
            public IList<uint[]> Chunks;
        }

        /// <summary>
        /// Returns null unless the tileset's sprite is exactly a GMSpriteBitmap. Otherwise, for
        /// every frame and layer, cuts the sheet into tiles: starting at the tile offsets, stepping
        /// by tile size plus separation, wrapping to a new row when the next tile would pass the
        /// right edge and stopping when the next row would pass the bottom edge.
        /// </summary>
        public static SpriteChunkData GetTileChunks(GMTileSet _tileset)
        {
            if (_tileset.spriteId == null || _tileset.spriteId.GetType() != typeof(GMSpriteBitmap))
            {
                return null;
            }

            int tileWidth = _tileset.tileWidth;
            int tileHeight = _tileset.tileHeight;
            int xoff = _tileset.tilexoff;
            int yoff = _tileset.tileyoff;
            int sheetWidth = _tileset.spriteId.width;
            int sheetHeight = _tileset.spriteId.height;
            int tilesPerSheetHorizontal = sheetWidth / tileWidth;
            // Evaluated left to right: 128x96 with 32px tiles gives 4 * 96 / 32 = 12, an upper
            // bound used as list capacity and loop limit.
            int maxTilesPerSheet = tilesPerSheetHorizontal * sheetHeight / tileHeight;

            IList<FrameChunkData> frameChunks = new List<FrameChunkData>();
            
            foreach (GMSpriteFrame frame in _tileset.spriteId.frames)
            {
                IList<LayerChunkData> layerChunks = new List<LayerChunkData>();
            
                foreach (GMImageLayer layer in _tileset.spriteId.layers)
                {
                    var layerBitmap = (GMSpriteBitmap) frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(layer);
                
                    // Loads the layer image if it is not in memory before its raw pixels are read.
                    if (layerBitmap.adapter<GMSpriteBitmapAdapter>().ImageRef == null)
                    {
                        layerBitmap.adapter<GMSpriteBitmapAdapter>().Reload();
                    }
            
                    uint[] data = layerBitmap.adapter<GMSpriteBitmapAdapter>().ImageRef.Raw;
            
                    IList<uint[]> tileSetData = new List<uint[]>(maxTilesPerSheet);
            
                    // Example of the wrap: width 50, offset 0, 16px tiles, separation 2: tiles
                    // start at x 0 and 18, then 36 + 16 = 52 > 50 wraps to the next row.
                    for (int xx = xoff, yy = yoff, ti = 0; ti < maxTilesPerSheet; ++ti)
                    {
                        var td = new uint[tileWidth * tileHeight];
                
                        for (int j = 0; j < tileHeight; j++)
                        {
                            for (int i = 0; i < tileWidth; i++)
                            {
                                var index = (yy + j) * sheetWidth + xx + i;
                            
                                // The break leaves only the current row's inner loop; each later
                                // row's index is larger still, so the rest of the tile stays zero.
                                if (index >= data.Length)
                                {
                                    break; //loop has finished
                                }
                                
                                td[j * tileWidth + i] = data[index];
                            }
                        }
                
                        tileSetData.Add(td);
                
                        xx += tileWidth + _tileset.tilehsep;
                
                        if (xx + tileWidth > sheetWidth)
                        {
                            xx = xoff;
                            yy += tileHeight + _tileset.tilevsep;
                            if (yy + tileHeight > sheetHeight)
                            {
                                break;
                            }
                        }
                    }

                    layerChunks.Add(new LayerChunkData { Layer = layer, Chunks = tileSetData });
                }
            
                frameChunks.Add(new FrameChunkData { Frame = frame, LayersChunks = layerChunks.ToArray()});
            }
            
            return new SpriteChunkData { FrameChunks = frameChunks.ToArray() };
        }
        
        /// <summary>
        /// For each captured frame still in the sprite and each layer, replaces the layer with an
        /// all-zero image at the sheet's current size, then writes tiles back in grid order using
        /// the current width, so they re-flow. Tiles past the last full row that fits are dropped,
        /// then all frames are recomposited.
        /// </summary>
        public static void SetTileChunks(GMTileSet _tileset, SpriteChunkData _chunks)
        {
            if (_tileset.spriteId == null || _tileset.spriteId.GetType() != typeof(GMSpriteBitmap))
            {
                return;
            }

            int sheetWidth = _tileset.spriteId.width;
            int sheetHeight = _tileset.spriteId.height;
            int xoff = _tileset.tilexoff;
            int yoff = _tileset.tileyoff;
            int tileWidth = _tileset.tileWidth;
            int tileHeight = _tileset.tileHeight;

            foreach (FrameChunkData frameChunk in _chunks.FrameChunks)
            {
                GMSpriteFrame frame =
                    _tileset.spriteId.frames.FirstOrDefault(f => f == frameChunk.Frame);
            
                if (frame == null)
                {
                    continue;
                }
                
                foreach (LayerChunkData layerChunk in frameChunk.LayersChunks)
                {
                    var layerBitmap = (GMSpriteBitmap) frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(layerChunk.Layer);
                    // Clearing first means areas no tile covers, including separation gaps, end up
                    // zero rather than keeping old pixels.
                    layerBitmap.adapter<GMSpriteBitmapAdapter>().Update(sheetWidth, sheetHeight, new uint[sheetWidth * sheetHeight], null);
                
                    for (int xx = xoff, yy = yoff, ti = 0; ti < layerChunk.Chunks.Count; ++ti)
                    {
                        layerBitmap.adapter<GMSpriteBitmapAdapter>().UpdateRegion(
                            layerChunk.Chunks[ti],
                            new irect(xx, yy, tileWidth, tileHeight, true)
                        );
                    
                        xx += tileWidth + _tileset.tilehsep;
                        if (xx + tileWidth > sheetWidth)
                        {
                            xx = xoff;
                            yy += tileHeight + _tileset.tilevsep;
                            if (yy + tileHeight > sheetHeight)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            
            // Rebuilds the sprite's composite frames after all layers have been rewritten.
            _tileset.spriteId.adapter<GMSpriteAdapter>().RecompositeFrames(true);
        }

        /// <summary>
        /// Registered in OpenResizeDialog and removed on destroy; re-reads the checkbox only when
        /// the origin preference is among the changed keys.
        /// </summary>
        private void UpdateOriginCheckboxPreference(List<string> _changed)
        {
            if (_changed.Contains(ResizeOriginPreferenceKey))
            {
                m_applyToOrigin.Checked = PreferencesManager
                    .Get<bool>(ResizeOriginPreferenceKey, false);
            }
        }

        /// <summary>
        /// Non-null while the tileset confirmation is pending; the destroy handler closes it.
        /// </summary>
        private ConfirmDialog m_confirmResizeDialogTiles;
        /// <summary>
        /// The tileset picker window, cleared when it starts closing.
        /// </summary>
        private Window m_pickTileSet;
        /// <summary>
        /// Picker list; CheckTileSet and TileSetChanged update it only while it is non-null, and it
        /// is nulled when destroyed.
        /// </summary>
        private ListBox m_tilesetListBox;
        private Label m_tilesetWarning;

        /// <summary>
        /// When all referencing tilesets share the same tile width and height, calls _onPick at
        /// once with the first one, or with null when there are none. Otherwise it opens a picker
        /// listing them and calls _onPick only when the user applies with one selected. Example:
        /// tilesets with 16x16 and 32x32 tiles open the picker.
        /// </summary>
        private void GetTileSetBasedOn(Action<GMTileSet> _onPick)
        {
            bool referencesDifferentTileSets = false;
            // -1 marks that no tileset has been seen yet.
            int tileWidth = -1;
            int tileHeight = 0;

            foreach (GMTileSet tile in m_referencingTilesets)
            {
                if (tileWidth == -1)
                {
                    tileWidth = tile.tileWidth;
                    tileHeight = tile.tileHeight;
                }
                else if (tileWidth != tile.tileWidth || tileHeight != tile.tileHeight)
                {
                    referencesDifferentTileSets = true;
                    break;
                }
            }
                    
            if (!referencesDifferentTileSets)
            {
                _onPick( m_referencingTilesets.FirstOrDefault() );
                return;
            }

            {
                var layout = m_windowInterface.CreateLayout("SpriteResizeDialog_TileSetDialog");
                if (!layout.Any())
                    return;
            
                m_pickTileSet = layout[0] as Window;
            
                if (m_pickTileSet == null)
                    return;

                GMTileSet selectedTileset = null;
                
                // The picker closes on apply whether or not a tileset was selected; without a
                // selection _onPick is not called.
                m_pickTileSet.FindGadget<Button>("btn_apply").OnButtonClick.DoEveryTime(() =>
                {
                    if (selectedTileset != null)
                        _onPick(selectedTileset);
                    
                    if (m_pickTileSet != null)
                        m_pickTileSet.Close( eWindowCloseReason.Cancel );
                });
                
                m_pickTileSet.FindGadget<Button>("btn_cancel").OnButtonClick.DoEveryTime(() =>
                {
                    m_pickTileSet.Close( eWindowCloseReason.Cancel );
                });
                
                m_tilesetListBox = m_pickTileSet.FindGadget<ListBox>("listbox_tilesets");
                // Each list item carries its tileset in Tag, which becomes the pending selection.
                m_tilesetListBox.OnGadgetSelected.DoEveryTime((_gadget, _index) =>
                {
                    if (_gadget == null)
                    {
                        selectedTileset = null;
                        return;
                    }
                    
                    selectedTileset = _gadget.Tag as GMTileSet;
                });
                
                m_tilesetListBox.OnDestroyed.DoEveryTime(_base => m_tilesetListBox = null);
                
                // Clearing m_isDialogActive here lets the resize window's Apply work again once
                // the picker closes.
                m_pickTileSet.OnCloseBegin.DoEveryTime(() =>
                {
                    m_pickTileSet = null;
                    m_isDialogActive = false;
                });
            }

            // Fills the list after it exists; tilesets that later start or stop using the sprite
            // are added or removed by CheckTileSet and TileSetChanged.
            foreach (GMTileSet tileset in m_referencingTilesets)
            {
                AddTileSetToPickListBox(tileset);
            }
            
            m_windowInterface.AddWindow(m_pickTileSet, false, false);
            m_windowInterface.SetOwner(m_pickTileSet);
            m_windowInterface.SetFocus(m_pickTileSet, true, false);

            // Blocks Apply in the resize window while the picker is open.
            m_isDialogActive = true;
        }

        /// <summary>
        /// Creates one list item per tileset, bound to it and tagged with it; TileSetChanged finds
        /// the item to remove through that Tag. Callers make sure m_tilesetListBox is not null.
        /// </summary>
        private void AddTileSetToPickListBox(GMTileSet _tileset)
        {
            var layout = m_windowInterface.CreateLayout("SpriteResizeDialog_TileSet_Item");
            
            if (layout == null)
            {
                Log.WriteLine(eLog.Critical, "AddTileSetToPickListBox :: no layout");
                return;
            }

            GUIBase gadget = layout[0] as GUIBase;

            if (gadget == null)
            {
                Log.WriteLine(eLog.Critical, "AddTileSetToPickListBox :: no layout");
                return;
            }

            gadget.BindModelObject(_tileset);
            gadget.Tag = _tileset;

            m_tilesetListBox.AddListItem(gadget);
        }

        /// <summary>
        /// Wires the nine anchor buttons, listed row by row from top-left, so that a click stores
        /// the anchor, restyles the buttons, redraws the arrow icons around the chosen point and
        /// refreshes the preview.
        /// </summary>
        private void SetupResizeDialogAnchors()
        {
            // let the dialog know about the buttons
            Button[] anchors =
            {
                // anchor buttons
                m_resizeDialog.FindGadget<Button>("btn_topleft"),
                m_resizeDialog.FindGadget<Button>("btn_top"),
                m_resizeDialog.FindGadget<Button>("btn_topright"),
                m_resizeDialog.FindGadget<Button>("btn_left"),
                m_resizeDialog.FindGadget<Button>("btn_mid"),
                m_resizeDialog.FindGadget<Button>("btn_right"),
                m_resizeDialog.FindGadget<Button>("btn_botleft"),
                m_resizeDialog.FindGadget<Button>("btn_bot"),
                m_resizeDialog.FindGadget<Button>("btn_botright"),
            };

            // Icon for each position when the anchor is the centre; index 4 is the centre icon
            // given to the selected button.
            string[] icons =
            {
                "Buttons/icon_IDE_canvas_size_upright.png",
                "Buttons/icon_IDE_canvas_size_up.png",
                "Buttons/icon_IDE_canvas_size_upright.png",
                "Buttons/icon_IDE_canvas_size_right.png",
                "Buttons/icon_IDE_canvas_size_center.png",
                "Buttons/icon_IDE_canvas_size_right.png",
                "Buttons/icon_IDE_canvas_size_upright.png",
                "Buttons/icon_IDE_canvas_size_up.png",
                "Buttons/icon_IDE_canvas_size_upright.png",
            };

            // Render flags matching each entry of icons, copied with them.
            eTextureRenderFlags[] flags =
            {
                eTextureRenderFlags.None,
                0, 0,
                eTextureRenderFlags.None,
                0, 0,
                eTextureRenderFlags.None |
                eTextureRenderFlags.None,
                eTextureRenderFlags.None,
                eTextureRenderFlags.None,
            };

            // Shifts the centred icon layout so the arrows surround the chosen button. The first
            // pass takes icons a whole row away (xoffset of plus or minus 3, from the row); the
            // second copies from the neighbouring column (yoffset of plus or minus 1). Example for
            // _index 0: xoffset 3, so button 6 would read position 9, which is outside the grid,
            // and gets no icon.
            void SetIcon(int _index)
            {
                int positionX = _index % 3; //0 = left, 1 = middle, 2 = right
                int positionY = (_index / 3) % 3; //0 = top, 1 = middle, 2 = bot

                int xoffset = positionY == 0 ? 3 : (positionY == 2) ? -3 : 0;
                int yoffset = positionX == 0 ? 1 : (positionX == 2) ? -1 : 0;

                for (int i = 0; i < anchors.Length; i++)
                {
                    if (i == _index)
                    {
                        continue;
                    }

                    Button selected = anchors[i];

                    if (i + xoffset < 0 || i + xoffset >= anchors.Length)
                    {
                        selected.Icon = string.Empty;
                    }
                    else
                    {
                        selected.Icon = icons[i + xoffset];
                        selected.IconRenderFlags = flags[i + xoffset];

                        if (selected.IconGadget != null)
                        {
                            selected.IconGadget.StyleName = "button_canvas_resize_icon";
                        }
                    }
                }


                if (yoffset != 0)
                {
                    // Horizontal offset. We have to make an extra loop for this offset, because we need to change directions 
                    // depending on the direction we are going in
                    Func<int,bool> condition = (_i) =>
                    {
                        // Keeps the index inside the array in whichever direction the loop runs.
                        return yoffset == 1 ? _i < anchors.Length : _i >= 0;
                    };

                    // Runs in the direction of the shift so each button reads its neighbour before
                    // that neighbour is overwritten in this pass.
                    int startPos = yoffset == 1 ? 0 : anchors.Length - 1;

                    for (int i = startPos; condition(i); i += yoffset)
                    {

                        if (i == _index)
                        {
                            continue;
                        }

                        Button selected = anchors[i];

                        // A neighbour column outside 0 to 2 would belong to another row, so the
                        // button gets no icon instead.
                        if (i % 3 + yoffset < 0 || i % 3 + yoffset >= anchors.Length / 3)
                        {
                            selected.Icon = string.Empty;
                        }
                        else
                        {
                            selected.Icon = anchors[i + yoffset].Icon;
                            selected.IconRenderFlags = anchors[i + yoffset].IconRenderFlags;

                            if (selected.IconGadget != null)
                            {
                                selected.IconGadget.StyleName = "button_canvas_resize_icon";
                            }
                        }
                    }
                }

                //set newly selected anchor point to be the normal point
                anchors[_index].Icon = icons[4];
                // The selected button always shows the centre icon and flags.
                anchors[_index].IconRenderFlags = flags[4];
            }

            for (int i = 0; i < anchors.Length; i++)
            {
                Button cur = anchors[i];
                // Per-iteration copy so each click handler keeps its own button index.
                int index = i;
                
                cur.OnButtonClick.DoEveryTime(() =>
                {
                    for (int j = 0; j < anchors.Length; j++)
                    {
                        if (j == index)
                        {
                            continue;
                        }

                        anchors[j].StyleName = "button_canvas_resize";
                    }

                    SetIcon(index);

                    cur.StyleName = "button_canvas_resize_dot";
                    cur.IconGadget.StyleName = "button_canvas_resize_dot_icon_hover";

                    // The button index is cast straight to eAnchor, so the order of the anchors
                    // array sets which anchor each button means.
                    m_resizeAnchor = (eAnchor) index;

                    // Null before the preview closure is assigned and after the window is
                    // destroyed.
                    if (m_updateResizePreview != null)
                    {
                        m_updateResizePreview(m_resizeDialogScale.Selected);
                    }
                });

                // Hover and leave styles differ for the selected button, so its dot style survives
                // the mouse moving over it.
                cur.OnEnter.DoEveryTime((_x, _y, _button) =>
                {
                    if (cur.IconGadget != null)
                    {
                        cur.IconGadget.StyleName = (int) m_resizeAnchor == index
                            ? "button_canvas_resize_dot_icon_hover"
                            : "button_canvas_resize_icon_hover";
                    }
                });

                cur.OnLeave.DoEveryTime((_x, _y, _button) =>
                {
                    if (cur.IconGadget != null)
                    {
                        cur.IconGadget.StyleName = (int) m_resizeAnchor == index
                            ? "button_canvas_resize_dot_icon"
                            : "button_canvas_resize_icon";
                    }
                });
            }

            // Simulated click that selects the centre anchor and draws the initial icons; its
            // preview call returns early because the settings are not built yet.
            anchors[4].ClickButton(false);
        }

        /// <summary>
        /// Refreshes the current image and preview after the sprite changes. Does nothing while a
        /// resize is running or no dialog is open, and closes the dialog when the sprite is no
        /// longer a bitmap sprite.
        /// </summary>
        public void UpdateResizeDialogSprite()
        {
            if (m_ignoreUpdateResizeDialog)
            {
                return;
            }

            if (m_resizeDialog == null)
            {
                return;
            }

            if (m_sprite.type != eGMSpriteType.Bitmap)
            {
                //Not a standard sprite, close the window and return.
                m_resizeDialog.Close(eWindowCloseReason.Cancel);
                return;
            }

            //refresh the image.
            Image resizeImage = m_resizeDialog.FindGadget<Image>("image_current");

            // With frames, the first frame's composite is loaded and used for both the current
            // image and the preview; with none, the image is disabled and the preview texture
            // disposed.
            if (m_sprite.frames?.Count > 0)
            {
                resizeImage.RequestDisabled = false;

                GMSpriteBitmap compositeBitmap =
                    m_sprite.frames[0].GetCompositeImage() as GMSpriteBitmap;

                if (compositeBitmap != null)
                {
                    compositeBitmap.adapter<GMSpriteBitmapAdapter>().EnsureLoaded();
                }

                resizeImage.ImagePath = m_sprite.frames[0].GetFullCompositePath();
                m_resizePreviewTexture = m_sprite.frames[0].GetCompositeImage()
                    .adapter<GMSpriteImageAdapter>().GetTexture();
                if (m_updateResizePreview != null)
                {
                    m_updateResizePreview(m_resizeDialogScale.Selected);
                }
            }
            else
            {
                resizeImage.RequestDisabled = true;

                if (m_resizePreviewTexture != null)
                {
                    m_resizePreviewTexture.Dispose();
                    m_resizePreviewTexture = null;
                }
            }

            // Asks for a redraw, since the preview is drawn in the render handler rather than by a
            // gadget property.
            m_resizeDialog.RequireRender = true;
        }
        
        /// <summary>
        /// Sprite property changes: a rename updates the title, size, frame or type changes refresh
        /// the images, and origin or lock changes re-evaluate whether the origin checkbox is
        /// usable.
        /// </summary>
        private void Controller_OnChange(object _sender, string _property)
        {
            switch (_property)
            {
                case "name":
                    if (m_resizeDialog != null)
                    {
                        m_resizeDialog.WindowTitleBar.LocalisationArguments = new[] { m_sprite.name }; 
                    }
                    break;
                case "height":
                case "frames":
                case "type":
                case "width":
                    UpdateResizeDialogSprite();
                    break;
                case "origin":
                case "lockOrigin":
                    if (m_applyToOrigin != null)
                    {
                        m_applyToOrigin.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin || m_sprite.origin != eOrigin.MiddleCentre;
                    }
                    break;
            }
        }

        /// <summary>
        /// Closes with a cancel reason, which runs the same destroy cleanup as the Cancel button.
        /// </summary>
        public void Close()
        {
            if (m_resizeDialog != null)
                m_resizeDialog.Close( eWindowCloseReason.Cancel );
        }
    }
}
