/*
 * Drives the image editor's status bar, which shows the cursor position, the image size and a
 * message line. Initialise caches the three labels, reads the size from the resource, and
 * subscribes to frame-texture creation and tool selection. Process must be called every tick with
 * the elapsed time. While a warning is running, it counts the warning down and flashes it.
 * Otherwise it asks the active tool for its current message.
 */
using System;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Tools;
using SolbeTec.Resources;
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor
{
    /// <summary>
    /// An object to manage the information bar
    /// </summary>
    class InfoBar
    {
        // External references
        ImageEditorModule m_editor = null;


        // Variables
        GUI.Gadgets.Label m_labelCursor;
        GUI.Gadgets.Label m_labelImageDim;
        GUI.Gadgets.Label m_labelMessage;
        string m_toolMsg;
        string[] m_toolMsgArgs;
        SolbeTec.Plugins.CorePlugins.ImageEditor.Tools.IImageEditorTool m_activeTool;

        /// <summary>
        /// Seconds of warning left to show; while this is above zero, Process shows the warning and
        /// does not poll the tool.
        /// </summary>
        float m_warningMsgTimer;
        const float kWarningDisplayTime = 5.0f;
        const float kWarningFlashRate = 8.0f;
        Colour m_defaultMessageColour;

        IdReference m_resource;
        /// <summary>
        /// Non-sprite resources report a size of 0, so SetCursorPos greys out every position for
        /// them.
        /// </summary>
        int ImageWidth { get { return m_resource.type == typeof(GMSprite) ? (m_resource.resource as GMSprite).width : 0; } }
        int ImageHeight { get { return m_resource.type == typeof(GMSprite) ? (m_resource.resource as GMSprite).height : 0; } }

        public InfoBar(ImageEditorModule _module)
        {
            m_editor = _module;
        }

        public void Initialise(GUIBase statusBar, IdReference _imageId)
        {
            // Cache Information Labels
            if (statusBar != null)
            {
                m_labelCursor = statusBar.FindGadget<Label>("status_cursorpos", true);
                m_labelImageDim = statusBar.FindGadget<Label>("status_dimensions", true);
                m_labelMessage = statusBar.FindGadget<Label>("status_message", true);
                // The default colour is captured so warnings can restore it later; with a null
                // status bar all labels stay null and every setter does nothing.
                m_defaultMessageColour = m_labelMessage.ContentColour;
            }

            // Update from resource
            UpdateFromResource(_imageId);
            // Subscribing after UpdateFromResource means the handlers always see a resource
            // reference.
            m_editor.ImageManager.OnFrameTextureCreated += FrameTextureCreated;
            m_editor.ToolBox.OnToolSelected += OnToolSelectedEvent;
        }

        void FrameTextureCreated(ImageData _imageData, int _frameIndex)
        {
            // Only frame 0 refreshes the size label, and the size is read from the resource rather
            // than from the texture.
            if (_frameIndex == 0)
                SetImageDimensions(ImageWidth, ImageHeight);
        }

        public void SetCursorPos(int px, int py, string _test = null)
        {
            if (m_labelCursor != null)
            {
                m_labelCursor.Caption = String.Format("({0},{1})", px, py);

                bool inBounds = true;
                // For a 32x16 image, (31,15) is in bounds and white, while (32,0) or (-1,5) is
                // grey.
                if (px < 0 || py < 0 || px >= ImageWidth || py >= ImageHeight)
                    inBounds = false;

                Colour col = inBounds ? Colour.White : Colour.Gray;
                m_labelCursor.ContentColour = col;
            }
        }

        public void SetImageDimensions(int sx, int sy)
        {
            if (m_labelImageDim != null)
            {
                m_labelImageDim.LocalisationCaption = "ImageEditor_StatusSize";
                m_labelImageDim.LocalisationArguments = new string[] { sx.ToString(), sy.ToString() };
            }
        }

        void SetInfoMessage(string _locMessage, string[] _locArgs = null, bool _bWarningMsg = false)
        {
            if (m_labelMessage != null)
            {
                // Blank or locString required?
                if (_locMessage == null)
                    m_labelMessage.RequestDisabled = true;
                else
                {
                    m_labelMessage.RequestDisabled = false;
                    // The arguments are compared by array reference, not by content.
                    if (m_labelMessage.LocalisationCaption != _locMessage || m_labelMessage.LocalisationArguments != _locArgs)
                    {
                        m_labelMessage.LocalisationCaption = _locMessage;
                        m_labelMessage.LocalisationArguments = _locArgs;
                    }
                }

                // A normal message clears any running warning, so selecting a tool cancels a
                // warning at once.
                if (_bWarningMsg)
                    m_warningMsgTimer = kWarningDisplayTime;
                else
                {
                    // reset to default state
                    m_warningMsgTimer = 0f;
                    m_labelMessage.ContentColour = m_defaultMessageColour;
                }
            }
        }

        internal void UpdateFromResource(IdReference _imageView)
        {
            m_resource = _imageView;
            SetImageDimensions(ImageWidth, ImageHeight);
        }

        /// <summary>
        /// Tool Event mechanisms:
        /// </summary>
        void OnToolSelectedEvent(SolbeTec.Plugins.CorePlugins.ImageEditor.Tools.IImageEditorTool _tool)
        {
            m_activeTool = _tool;
            // A null tool leaves the last message on screen, but it stops Process from polling.
            if (_tool != null)
            {
                // The arguments are passed by ref so the tool can supply or replace the array that
                // is kept between calls.
                m_toolMsg = _tool.GetInfoMessage(ref m_toolMsgArgs);
                SetInfoMessage(m_toolMsg, m_toolMsgArgs);
            }
        }


        public void ShowWarningMessage(string _msg)
        {
            SetInfoMessage(_msg, null, true);
        }

        public void Process(float _elapsedSeconds)
        {
            // Warning Message?
            if (m_warningMsgTimer > 0.0f)
            {
                // The timer is clamped at zero so the next Process call falls through to the tool
                // message.
                m_warningMsgTimer = Math.Max(0f, m_warningMsgTimer - _elapsedSeconds);

                // Flash during the first second of the warning
                Colour msgCol = m_defaultMessageColour;
                // With a 5 s display, flashing lasts while more than 4 s remain; after that the
                // message keeps the default colour for the rest of the warning.
                if (m_warningMsgTimer > (kWarningDisplayTime - 1.0f))
                {
                    // At a flash rate of 8, the colour toggles every 1/8 s: with 4.8 s left,
                    // (int)38.4 = 38 is even, giving red; with 4.9 s left, (int)39.2 = 39 is odd,
                    // giving the default colour.
                    msgCol = (int)(m_warningMsgTimer * kWarningFlashRate) % 2 == 0 ? Colour.Red : m_defaultMessageColour;
                }

                // The colour is only assigned when it changes, which avoids touching the label on
                // every tick.
                if (m_labelMessage.ContentColour != msgCol)
                    m_labelMessage.ContentColour = msgCol;
            }

            // Tool Message?
            else if (m_activeTool != null)
            {
                // Update tool info message (may be changing)
                m_toolMsg = m_activeTool.GetInfoMessage(ref m_toolMsgArgs);
                // The message is polled every tick because a tool's message and arguments can
                // change while it stays selected.
                SetInfoMessage(m_toolMsg, m_toolMsgArgs);
            }
        }
    }
}
