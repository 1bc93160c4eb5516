/*
 * Connects a timeline image gallery to the image editor module and adds onion skinning on top of
 * the base gallery. Hooks such as adding files, adding windows, cancelling effects and
 * frame-texture loading are passed on to the module. InitialiseDerived builds the mini button
 * panel, the info overlay and two draggable onion brackets, and OnDestroyed later tears the panels
 * down. The back/forward counts, together with the base class's selected frame, feed
 * UpdateOnionFramesRange. That method works out a wrapped absolute range, hands it to the gallery
 * panel, places the brackets and refreshes the viewport. Dragging a bracket or using the settings
 * dialog changes the counts, which re-runs that path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor
{
    public class ImageEditorImageGallery : ImageGallery
    {
        /// <summary>
        /// Arrow keys are left to the gallery only while the editor has no active selection; a null
        /// module or null selection counts as inactive, so keys are accepted.
        /// </summary>
        public override bool AcceptArrowKeys => !(m_imageEditor?.Selection?.IsActive ?? false);

        private ImageEditorModule m_imageEditor;
        /// <summary>
        /// Points at the open onion settings window, or is null; it is reset by that window's
        /// destroyed handler.
        /// </summary>
        Window m_onionSkinSettingsDialog;

        /// <summary>
        /// How many frames before and after the selected frame are shown as onion skins; the
        /// setters and UpdateOnionFramesRange keep back + forward + 1 within the frame count.
        /// </summary>
        private int m_onionSkinsBack = 2;
        private int m_onionSkinsForward = 2;

        /// <summary>
        /// Opacity is stored as 0..1, while the settings slider works in 0..100.
        /// </summary>
        private float m_onionAlpha = 0.5f;
        private Colour m_onionColour = Colour.Red;

        private NumericTextBox m_onionFwdStepper;
        private NumericTextBox m_onionBackStepper;
        private Slider m_onionOpacitySlider;
        private ColourSelectButton m_onionColourButton;

        /// <summary>
        /// These are absolute frame indices and may wrap, so start can be greater than end (e.g.
        /// start 9, end 3 in a 10-frame sprite).
        /// </summary>
        private int m_onionFrameStart;      // Not forwards/backwards counts
        private int m_onionFrameEnd;        // Not forwards/backwards counts

        /// <summary>
        /// Index 0 is the left (back) bracket and index 1 the right (forward) bracket; both stay
        /// null until InitialiseDerived runs.
        /// </summary>
        protected OnionBracket[] m_onionBrackets = new OnionBracket[2];

        /// <remarks> Creates an ImageEditorImageGallery using specified ImageEditor module. </remarks>
        public ImageEditorImageGallery(ImageEditorModule _module)
        {
            m_imageEditor = _module;
            WindowInterface = m_imageEditor.ModulePackage.WindowManager;

            // Counts gallery instances in a static field held by the base class.
            ms_instanceCount++;
        }

        protected override void InitialiseDerived()
        {
            m_buttonContainer = LayoutGadget.FindGadget("button_stack_container", true);
            m_maxiButtonPanel = LayoutGadget.FindGadget("maxi_button_panel", true);

            // The mini button panel comes from its own layout rather than from the gallery layout,
            // which is why OnDestroyed has to destroy it explicitly.
            var miniStacks = WindowInterface.CreateLayout("TimelineButtonStackMini");
            m_miniButtonPanel = miniStacks[0] as GUIBase;

            GUIBase miniButtonLayout = m_miniButtonPanel;
            m_miniToggleButtons[0] = miniButtonLayout.FindGadget<Button>("onion_toggle", true);
            m_miniToggleButtons[1] = miniButtonLayout.FindGadget<Button>("loop_toggle", true);
            m_miniToggleButtons[2] = miniButtonLayout.FindGadget<Button>("play_toggle", true);
            m_miniToggleButtons[2].HotkeyName = "ImageEditor.Play";

            m_miniFunctionButton = miniButtonLayout.FindGadget<Button>("button_function", true);

            // Setup mini buttons
            for (int i = 0; i < 3; ++i)
            {
                // The loop counter is copied so each delegate keeps its own button index; a C#
                // for-loop variable is shared across iterations.
                int buttonIndex = i;
                m_miniToggleButtons[i].OnButtonClick.DoEveryTime(delegate()
                {
                    base.MiniToggleClick(buttonIndex);
                });
            }
            m_miniFunctionButton.OnButtonClick.DoEveryTime(MiniFunctionClick);

            m_miniFunctionButton.OnMouseUp.DoEveryTime(delegate(float a, float b, eMouseButtons c)
            {
                // After a mouse-up in Loop mode, the mini button and the main loop button are
                // re-synced so both show pressed unless the loop type is PlayOnce.
                if (m_miniFunction == eButtonFunction.Loop)
                {
                    m_miniFunctionButton.Pressed = m_loopType != eLoopType.PlayOnce;
                    m_buttonLoop.Pressed = m_miniFunctionButton.Pressed;
                }
            });


            // Larger Panel & Overlay
            LayoutGadget.OnLayoutUpdate.DoEveryTime(OnLayoutUpdated);

            var overlays = WindowInterface.CreateLayout("TimelineInfoOverlay");
            m_infoOverlay = overlays[0] as GUIBase;

            m_currentFrameLabel = m_infoOverlay.FindGadget<Label>("current_frame_box", true);
            SpriteNameLabel = m_infoOverlay.FindGadget<Label>("sprite_name_label", true);

            // Add onion skin brackets
            for (int i = 0; i < 2; ++i)
            {
                // Bracket 0 is created from the left layout and bracket 1 from the right layout;
                // ixBracket below is copied for the same closure reason as buttonIndex.
                OnionBracket onionBracket = new OnionBracket(i == 0 ? "onion_bracket_left" : "onion_bracket_right", WindowInterface);
                m_onionBrackets[i] = onionBracket;

                int ixBracket = i;
                onionBracket.OnMouseMove.DoEveryTime(delegate(float _mx, float _my, eMouseButtons _buttons)
                    {
                        MoveOnionBracket(_mx, _my, ixBracket);
                    });
                onionBracket.OnMouseUp.DoEveryTime(delegate (float _mx, float _my, eMouseButtons _buttons)
                    {
                        ReleaseOnionBracket(_mx, _my, ixBracket);
                    });
                m_galleryPanel.AddChildGadget(onionBracket, -1); // Messy relationship with gallery shares responsibility with this class
                // Brackets start hidden; EnableTimelineOnionDisplay shows them once onion skinning
                // is on and playback is off.
                onionBracket.RequestDisabled = true;
            }

            if (m_buttonOnion != null)
            {
                m_buttonOnion.OnButtonClick.DoEveryTime(OnionButtonClickEvent);
            }

            if (ReadOnly)
            {
                ApplyReadOnlyState(false);
            }
        }

        protected override void OnDestroyed(GUIBase _g)
        {
            // Only panels that are not already destroyed are destroyed, so a panel torn down
            // elsewhere is not destroyed twice.
            base.OnDestroyed(_g);

            // Destroy the custom created panels
            if (m_infoOverlay != null && !m_infoOverlay.Destroyed)
            {
                m_infoOverlay.Destroy();
            }
            if (m_miniButtonPanel != null && !m_miniButtonPanel.Destroyed)
            {
                m_miniButtonPanel.Destroy();
            }
            if (m_maxiButtonPanel != null && !m_maxiButtonPanel.Destroyed)
            {
                m_maxiButtonPanel.Destroy();
            }
        }

        protected override void OnAddImageFiles(IReadOnlyList<string> _filenames)
        {
            m_imageEditor.AddImageFiles(_filenames);
        }

        protected override void AddWindow(GUIBase _window)
        {
            m_imageEditor.EditorWindow.AddWindow(_window);
            m_imageEditor.EditorWindowManager.SetFocus(_window);
            m_imageEditor.EditorWindowManager.SetOwner(_window);
        }

        protected override void OnSetResource(ResourceBase _id)
        {
            // The handler is removed before it is added so that setting a resource repeatedly
            // leaves one subscription instead of piling up duplicates.
            m_imageEditor.ImageManager.OnFrameTextureCreated.Remove(ImageLoadedEvent);
            m_imageEditor.ImageManager.OnFrameTextureCreated.DoEveryTime(ImageLoadedEvent);
        }

        protected override void CancelImageEffect()
        {
            m_imageEditor.EffectMan.CancelEffect();
        }

        protected override void OnTogglePlay(bool _playing)
        {
            // Brackets and the panel's onion range are hidden during playback and shown again when
            // it stops.
            EnableTimelineOnionDisplay( !_playing );
        }

        protected override void OnRefreshFrames()
        {
            UpdateOnionFramesRange();
        }

        protected void MiniFunctionClick()
        {
            // Runs whichever function the mini button last took on; OnionButtonClickEvent sets
            // that function to Onion.
            switch (m_miniFunction)
            {
                case eButtonFunction.Onion:
                    OnionButtonClickEvent();
                    break;
                case eButtonFunction.Loop:
                    LoopButtonClickEvent();
                    break;
                case eButtonFunction.Play:
                    PlayButtonClickEvent();
                    break;
            }
        }

        private void ImageLoadedEvent(ImageData _image, int _frame)
        {
            // Called when the image manager has built a frame's texture, so the gallery thumbnail
            // for that frame can be drawn.
            ImageFrame f = _image.Frames[_frame];
            DisplayFrame(f.Texture, _frame);
        }

        void SetOnionFrameCount( int _frameCount, bool _bFwd )
        {
            // The OnionFrames setters clamp the count and recompute the range; the extra refresh
            // then updates the viewport even when onion skinning is off.
            if ( _bFwd )
            {
                OnionFramesForward = _frameCount;
            }
            else
            {
                OnionFramesBack = _frameCount;
            }
            RefreshOnionSkin();
        }

        void SetOnionOpacity(float _opacity)
        {
            // Converts the slider's 0..100 value to alpha; for example, 50 becomes 0.5.
            m_onionAlpha = _opacity / 100.0f;
            RefreshOnionSkin();
        }

        void SetOnionTintColour( Colour _col )
        {
            m_onionColour = _col;
            RefreshOnionSkin();
        }

        void RefreshOnionSkin()
        {
            m_imageEditor.ImageViewport.RefreshOnionSkin();
        }

        internal void ShowOnionSkinSettings()
        {
            YYDebug.Assert(m_imageEditor != null);

            // Only one settings dialog is kept: any open one is closed before a new one is built.
            if (m_onionSkinSettingsDialog != null)
            {
                m_onionSkinSettingsDialog.Close();
            }

            var winList = m_imageEditor.ModulePackage.WindowManager.CreateLayout("OnionSkinSettings");
            var settingsWindow = winList[0] as Window;

            // Add window to Application Level window manager
            m_imageEditor.EditorWindow.AddWindow(settingsWindow);
            m_imageEditor.ModulePackage.WindowManager.SetFocus(settingsWindow);
            
            m_onionSkinSettingsDialog = settingsWindow;
            m_onionSkinSettingsDialog.OnDestroyed.DoEveryTime(
                delegate(GUIBase _g)
                {
                    // The identity check makes sure that destroying an older dialog does not clear
                    // the references that belong to a newer one.
                    if (_g == m_onionSkinSettingsDialog)
                    {
                        m_onionSkinSettingsDialog = null;
                        m_onionFwdStepper = null;
                        m_onionBackStepper = null;
                    }
                });

            m_onionFwdStepper = settingsWindow.FindGadget<NumericTextBox>("forward_stepper", true);
            m_onionBackStepper = settingsWindow.FindGadget<NumericTextBox>("backward_stepper", true);
            m_onionOpacitySlider = settingsWindow.FindGadget<Slider>("opacity_slider", true);
            m_onionColourButton = settingsWindow.FindGadget<ColourSelectButton>("colour_tint_button", true);

            // The steppers allow at most 4 frames each way; the count setters can lower that
            // further for short sprites.
            int MAX_ONION = 4;

            // Assign Default Values
            m_onionFwdStepper.MinValue = 0;
            m_onionFwdStepper.MaxValue = MAX_ONION;
            m_onionFwdStepper.Value = m_onionSkinsForward;

            m_onionBackStepper.MinValue = 0;
            m_onionBackStepper.MaxValue = MAX_ONION;
            m_onionBackStepper.Value = m_onionSkinsBack;

            m_onionOpacitySlider.SliderValue = m_onionAlpha * 100.0f;
            m_onionColourButton.SelectedColour = m_onionColour;

            // The colour picker is told not to open inside its parent window.
            m_onionColourButton.SpawnDialogInParent = false;

            // Assign Events
            m_onionFwdStepper.OnValueChanged.DoEveryTime(delegate(string _strVal) {
                float val;
                // Parses with the invariant culture and truncates to int, so "3.7" becomes 3; text
                // that cannot be parsed is ignored, and the setter still clamps the result.
                if (float.TryParse(_strVal, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture.NumberFormat, out val ))
                {
                    OnionFramesForward = (int)val;
                }
            });

            m_onionBackStepper.OnValueChanged.DoEveryTime(delegate(string _strVal) {
                float val;
                if (float.TryParse(_strVal, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture.NumberFormat, out val))
                {
                    OnionFramesBack = (int)val;
                }
            });

            m_onionOpacitySlider.OnValueChanged.DoEveryTime(delegate(string _strValue) {
                // The slider's value is read directly rather than parsed from the string argument.
                SetOnionOpacity( m_onionOpacitySlider.SliderValue );
            });

            
            m_onionColourButton.OnValueChanged.DoEveryTime(delegate(string _strValue) {
                SetOnionTintColour( m_onionColourButton.SelectedColour );
            });

            // Opening the settings dialog turns onion skinning on if it is currently off.
            if (!OnionSkinning)
            {
                OnionButtonClickEvent();
            }
        }

        protected override void OnSelectedFrameChanged()
        {
            UpdateOnionFramesRange();
        }

        private void OnionButtonClickEvent()
        {
            // The setter updates bracket visibility and, when turning on, recomputes the range.
            OnionSkinning = !OnionSkinning;

            m_buttonOnion.Pressed = m_bOnionSkinning;
            // Re-assigning the current selected frame makes the gallery refresh its view.
            SelectedFrame = m_selectedFrameIndex; // Refresh view

            // Turning onion skinning off also closes its settings dialog.
            if (!m_bOnionSkinning && m_onionSkinSettingsDialog != null)
            {
                m_onionSkinSettingsDialog.Close();
            }

            if (m_miniFunctionButton != null)
            {
                m_miniFunction = eButtonFunction.Onion;
            }
        }

        public Bitmap32 GetTargetBitmap()
        {
            // Returns the selected layer's bitmap for the selected frame, or null when that frame
            // is not found.
            int layerIndex = m_imageEditor.LayerView.SelectedLayerIndex;
            ImageFrame frame = m_imageEditor.ImageManager.GetFrame(m_selectedFrameIndex);
            return frame?.GetLayerBitmap(layerIndex);
        }

        public List<Bitmap32> GetTargetBitmaps()
        {
            YYDebug.Assert(m_imageEditor != null);

            List<Bitmap32> bitmaps = new List<Bitmap32>();
            int layerIndex = m_imageEditor.LayerView.SelectedLayerIndex;
            // With no layer selected (index below zero) an empty list is returned; otherwise there
            // is one bitmap per selected frame, in the order of m_selectedFrames.
            if (layerIndex >= 0)
            {
                foreach (int frameIndex in m_selectedFrames)
                {
                    Bitmap32 frameBM = m_imageEditor.ImageManager.GetFrame(frameIndex).GetLayerBitmap(layerIndex);
                    bitmaps.Add(frameBM);
                }
            }
            return bitmaps;
        }

        public bool OnionSkinning
        {
            get
            {
                return m_bOnionSkinning;
            }

            private set
            {
                m_bOnionSkinning = value;
                // Brackets become visible only if playback is off as well.
                EnableTimelineOnionDisplay( !m_bPlaying ); // prevent annoying onion skins when we're just playing
                if ( m_bOnionSkinning)
                {
                    UpdateOnionFramesRange();
                }
            }
        }

        /// <summary>
        /// Pixel nudges for the left (index 0) and right (index 1) bracket, scaled by the panel's
        /// DPI conversion.
        /// </summary>
        static float[] kOnionBracketOffset = new float[] { 0.0f, 1.0f};

        protected void MoveOnionBracket(float _mx, float _my, int _index)
        {
            OnionBracket onionBracket = m_onionBrackets[_index];

            // m_relativeMousePos is non-null only while a drag is in progress; ReleaseOnionBracket
            // clears it.
            if (onionBracket.m_relativeMousePos != null)
            {
                onionBracket.Layout.ConvertRelativePositionToGadgetOrigin(_mx, _my, out _mx, out _my);
                float newLeft = onionBracket.Left.ToPixels (onionBracket) + (int)(_mx - onionBracket.m_relativeMousePos.x);
                int frameCount = SpriteResource.frames.Count;
                int ixStart = m_onionFrameStart;
                int ixEnd = m_onionFrameEnd;
                // When start > end the range wraps past the last frame, so the drag limits below
                // apply to the wrapped segment.
                bool bWrapped = ixStart > ixEnd;

                // Calc the left and right positions of the onion frames
                float onionPixStart = LeftOnionBracketPos(ixStart);
                float onionPixEnd = RightOnionBracketPos(ixEnd);

                // The left bracket may move from frame 0 up to the selected frame. When the range
                // wraps, it starts just after the end frame, and if the selected frame sits before
                // the start (the wrapped part), it can go as far as the last frame.
                if (_index == 0)
                {
                    float pixMin = LeftOnionBracketPos(0);
                    float pixMax = LeftOnionBracketPos(m_selectedFrameIndex);

                    if (bWrapped)
                    {
                        pixMin = LeftOnionBracketPos(ixEnd + 1);
                        if (m_selectedFrameIndex < ixStart)
                        {
                            pixMax = LeftOnionBracketPos(frameCount - 1);
                        }
                    }

                    newLeft = MathHelper.Clamp(newLeft, pixMin, pixMax);
                }
                else
                {
                    // The right bracket may move from the selected frame to the last frame. When
                    // the range wraps, it stops just before the start frame, and if the selected
                    // frame lies past the end, it can reach back to frame 0.
                    float pixMin = RightOnionBracketPos(m_selectedFrameIndex);
                    float pixMax = RightOnionBracketPos(frameCount - 1);

                    if (bWrapped)
                    {
                        pixMax = RightOnionBracketPos(ixStart - 1);
                        if (m_selectedFrameIndex > ixEnd)
                        {
                            pixMin = RightOnionBracketPos(0);
                        }
                    }

                    newLeft = MathHelper.Clamp(newLeft, pixMin, pixMax);
                }

                onionBracket.Left = new GUIMeasurement(newLeft, eGUIMeasurementMode.Pixel);
            }
        }

        protected void ReleaseOnionBracket(float _mx, float _my, int _index)
        {
            OnionBracket onionBracket = m_onionBrackets[_index];

            if (onionBracket.m_relativeMousePos != null)
            {
                // Calc intersecting point
                float panelPosX = onionBracket.AbsoluteContentRect.x - m_galleryPanel.Layout.AbsoluteContainingClipRect.x;
                // The panel maps the bracket's panel-relative x to a frame index, with snapping.
                int currentFrame = m_galleryPanel.GetFrameIndex( panelPosX, 0, true );    // float _posX, float _posY, bool _snapping
                if (_index == 1)
                {
                    currentFrame--; // The onion end bracket would otherwise highlight the next frame.
                }
                // Clamp to current frames
                currentFrame = MathHelper.Clamp(currentFrame, 0, SpriteResource.frames.Count-1);

                if (_index == 0)
                {
                    // A negative difference means the count wraps around the end of the sprite, so
                    // the frame count is added.
                    int diff = m_selectedFrameIndex - currentFrame;
                    if (diff < 0)
                    {
                        diff += SpriteResource.frames.Count;
                    }
                    OnionFramesBack = diff;
                }
                else
                {
                    int diff = currentFrame - m_selectedFrameIndex;
                    if (diff < 0)
                    {
                        diff += SpriteResource.frames.Count;
                    }
                    OnionFramesForward = diff;
                }

                // Release the mouse
                onionBracket.m_relativeMousePos = null;
            }
        }

        private void EnableTimelineOnionDisplay(bool bShow)
        {
            if (m_onionBrackets[0] != null && m_onionBrackets[1] != null)
            {
                // Both brackets must exist, which means InitialiseDerived has run; the display is
                // shown only when requested and onion skinning is on.
                bool bDisplay = bShow && m_bOnionSkinning;
                m_onionBrackets[0].RequestDisabled = m_onionBrackets[1].RequestDisabled = !bDisplay;
                m_galleryPanel.RenderOnionSkinRange = bDisplay;
            }
        }

        public int OnionFramesBack
        {
            get
            {
                return m_onionSkinsBack;
            }
            private set
            {
                // The back count is capped so that back + forward + 1 fits in the sprite; for
                // example, with 10 frames and 2 forward, at most 7 back.
                int maxFwd = SpriteResource.frames.Count - m_onionSkinsForward - 1;
                int newCount = MathHelper.Clamp(value, 0, maxFwd);
                m_onionSkinsBack = newCount;
                UpdateOnionFramesRange();

                // Try update stepper
                if (m_onionBackStepper != null && m_onionBackStepper.Value != m_onionSkinsBack)
                {
                    m_onionBackStepper.Value = m_onionSkinsBack;
                }
            }
        }

        public int OnionFramesForward
        {
            get
            {
                return m_onionSkinsForward;
            }
            private set
            {
                // Mirrors OnionFramesBack: the forward count is capped at the frame count minus
                // back minus the centre frame.
                int maxBack = SpriteResource.frames.Count - m_onionSkinsBack - 1;
                int newCount = MathHelper.Clamp(value, 0, maxBack);
                m_onionSkinsForward = newCount;
                UpdateOnionFramesRange();

                // Try update stepper
                if (m_onionFwdStepper != null && m_onionFwdStepper.Value != m_onionSkinsForward)
                {
                    m_onionFwdStepper.Value = m_onionSkinsForward;
                }
            }
        }

        private void UpdateOnionFramesRange()
        {
            // Nothing is computed while onion skinning is off; turning it on calls this again.
            if( !m_bOnionSkinning )
            {
                return;
            }

            int frameCount = SpriteResource.frames.Count;
			// Trims forward first and then back. For example, with 6 frames and 4 each way,
			// forward becomes clamp(4, 0, 1) = 1 and back becomes clamp(4, 0, 4) = 4, which covers
			// exactly 6 frames.
			if (m_onionSkinsBack + m_onionSkinsForward + 1 > frameCount) // forward + back + centre must be less than max!
            {
                // We have wrapped somewhere. cap it.
                m_onionSkinsForward = MathHelper.Clamp(m_onionSkinsForward, 0, frameCount - m_onionSkinsBack - 1);
                m_onionSkinsBack = MathHelper.Clamp(m_onionSkinsBack, 0, frameCount - m_onionSkinsForward - 1);
            }

            // Calculate start/end points
            m_onionFrameStart = m_selectedFrameIndex - m_onionSkinsBack;
            m_onionFrameEnd = m_selectedFrameIndex + m_onionSkinsForward;

            // Wrap around bounds if we need to
            if (m_onionFrameStart < 0)
            {
                m_onionFrameStart += SpriteResource.frames.Count;
            }
            if (m_onionFrameEnd >= SpriteResource.frames.Count)
            {
                m_onionFrameEnd -= SpriteResource.frames.Count;
            }

            // Tell panel what our request was
            m_galleryPanel.SetOnionFrameRange(m_onionFrameStart, m_onionFrameEnd);

            // Calc the left and right positions of the onion frames
            float onionPixStart = LeftOnionBracketPos(m_onionFrameStart);
            float onionPixEnd = RightOnionBracketPos(m_onionFrameEnd);
            
            // The brackets are placed before the viewport refresh, so the timeline and the canvas
            // match the same range.
            m_onionBrackets[0].Left = new GUIMeasurement(onionPixStart, eGUIMeasurementMode.Pixel);
            m_onionBrackets[1].Left = new GUIMeasurement(onionPixEnd, eGUIMeasurementMode.Pixel);

            RefreshOnionSkin();
        }

        float LeftOnionBracketPos(int _frameIndex)
        {
            // The left bracket sits at the frame's left edge plus its offset.
            return m_galleryPanel.GetFramePos(_frameIndex) + kOnionBracketOffset[0] * m_galleryPanel.DPIPixelToScreenConversion;
        }
        float RightOnionBracketPos(int _frameIndex) 
        {
            // The right bracket's left edge is placed at the next frame's left edge minus the
            // bracket width (taken from bracket 0), plus its offset, so it lines up with the end
            // of the frame.
            return m_galleryPanel.GetFramePos(_frameIndex+1) 
                - m_onionBrackets[0].RelativeContentRect.w
                + kOnionBracketOffset[1] * m_galleryPanel.DPIPixelToScreenConversion;
        }

        /// <summary>
        /// Opacity in 0..1 for drawing onion skins; it changes only through SetOnionOpacity.
        /// </summary>
        public float OnionSkinAlpha
        {
            get
            {
                return m_onionAlpha;
            }
        }

        /// <summary>
        /// Tint colour for onion skins; it changes only through SetOnionTintColour.
        /// </summary>
        public Colour OnionSkinColour
        {
            get
            {
                return m_onionColour;
            }
        }

    }
}
