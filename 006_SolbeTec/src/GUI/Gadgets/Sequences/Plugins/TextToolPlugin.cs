using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins;
using SolbeTec.GUI.Gadgets.ShapeEditor.Shapes;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Sockets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Sequences.Tracks;
using SolbeTec.Sequences;
using SolbeTec.Core;

namespace SolbeTec.GUI.Gadgets.Sequences.Plugins
{
    /// <summary>
    /// Canvas plugin for the text tool: it only reacts while the canvas has the text tool active,
    /// and one press and release inserts at most one text track.
    /// </summary>
    internal class TextToolPlugin : ISequenceCanvasPlugin, IDisposable
    {
        private SequenceCanvas m_canvas;
        private point m_mouseDownPos = null;
        private point m_mousePos = null;
        private point m_frameSize = null;
        private bool m_bDragging = false;

        private GMSequence Sequence => m_canvas.Sequence;
        private bool InsertMode   => m_canvas.TextToolActive;
        
        [CSS(name="path_color")] public Colour PathColor { get; set; }

        public string CurrentCursor
        {
            get
            {
                if (InsertMode)
                    return "IBar";

                return null;
            }
        }

        public point SelectedPosition => null; // N/A for this plugin

        public void CancelAction()
        {
           
        }

        public bool ConsumeKeyboardShortcut(string _input)
        {
            return false;
        }

        public void Dispose()
        {
       
        }

        public void Initialize(SequenceCanvas _canvas)
        {
            m_canvas = _canvas;
            // Shares the translation path style, and from it takes PathColor, the colour of the
            // drag box.
            StyleManager.Set(this, "sequence_translation_path");
        }

        public bool OnDoubleClick()
        {
            return false;
        }

        public bool OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (!InsertMode)
                return false;
            
            m_mouseDownPos = new point(_mousex, _mousey);

            return true;
        }

        /// <summary>
        /// User options for adding text:
        /// 1) Single click to create text track with default dimensions
        /// 2) Single click and drag to create text track with custom dimensions
        /// 
        /// If there are any GMFont assets in the project, insert a new track with the first one by name.
        /// Otherwise, create a new asset with default properties and insert track with that.
        /// </summary>
        bool CreateTextTrack(float _mousex, float _mousey, point _frameSize)
        {
            var fontRes = m_canvas.DefaultTextTrackFont;
            // A remembered font that is no longer active is dropped and cleared from the canvas,
            // so a fallback font is chosen below.
            if (fontRes != null && !fontRes.IsActive)
            {
                m_canvas.DefaultTextTrackFont = null;
                fontRes = null;
            }

            if (fontRes == null)
            {
                // Get any existing GMFont...
                var availableFonts = ProjectInfo.Current.GetResourcesByType<GMFont>();
                if (availableFonts != null && availableFonts.Any())
                {
                    // Use the first alphabetically...
                    fontRes = availableFonts.OrderBy(_f => _f.name).First() as GMFont;
                }

                // If there's no font in the project, create a new one
                if (fontRes == null)
                {
                    var GMContainer = Sequence.parent as IResourceContainer;
                    // The new font is created in the sequence's parent container, which is null if
                    // that parent is not an IResourceContainer.
                    fontRes = ResourcesHelper.CreateNewResource(typeof(GMFont), null, GMContainer, true) as GMFont;

                    // Select the font for convenience
                    if (fontRes != null)
                        Command.execute("select_resource_node", fontRes, false);
                }
            }

            if (fontRes == null)
                return false;

            GMTextTrack textTrack = null;

            // Runs when the canvas builds the track. The frame size is only applied when it was
            // produced by a drag.
            Action<GMResourceTrack> callback = (_resTrack) =>
            {
                textTrack = _resTrack as GMTextTrack;

                if (textTrack != null && _frameSize != null)
                {
                    // A frame size is only given when the track is created by dragging with this tool,
                    // so the first text keyframe wraps and the frame size is set here
                    var keyframes = textTrack?.keyframes?.GetKeyframes();
                    AssetTextKeyframe firstKeyframePayload = null;
                    if (keyframes != null && keyframes.Count > 0)
                    {
                        // Only the first entry of the first keyframe is made to wrap, so the text
                        // fits the dragged frame.
                        firstKeyframePayload = keyframes[0].First() as AssetTextKeyframe;
                    }

                    if (firstKeyframePayload != null)
                    {
                        firstKeyframePayload.Wrap = true;
                    }

                    // Get a list of all properties that this resource has that take a frameSize
                    var allTracksForRes = SequenceExtensionManager.GetAllParametersForType(fontRes.GetType());
                    var frameSizeParam = allTracksForRes.FirstOrDefault(_sp => _sp.BuiltInTrackType == eBuiltinTrack.FrameSize);

                    if (frameSizeParam != null)
                    {
                        // Make sure it has the frameSize setting in record mode at the current head position
                        SequenceExtensionManager.AddParameterTrack(textTrack, frameSizeParam, false);

                        // Set the frame size at the head position 
                        textTrack.adapter<GMTrackAdapter>().setParameter("frameSize", Sequence.headPosition, 0, _frameSize.x, true);
                        textTrack.adapter<GMTrackAdapter>().setParameter("frameSize", Sequence.headPosition, 1, _frameSize.y, true);
                    }
                }
            };

            // When the canvas actually creates the initial text track, it will look at this event to 
            // determine which resource we are inserting. Callback is invoked after track is created.
            m_canvas.OnCreateResourceTrack.Throw(fontRes, _mousex, _mousey, callback);

            if (textTrack == null)
                return false;

            return true;
        }

        public void OnMouseMove(float _mousex, float _mousey, float _deltax, float _deltay)
        {
            m_mousePos = new point(_mousex, _mousey);

            if (!m_bDragging && m_mouseDownPos != null)
            {
                // drag test...
                if (_mousex > m_mouseDownPos.x && _mousey > m_mouseDownPos.y)
                    m_bDragging = true;
            }

            if (m_bDragging)
            {
                // Clamped to at least 1 so the frame never has a zero or negative size. For
                // example, a press at (100,50) and a cursor at (100,80) give a frame of 1 x 30.
                var diffx = Math.Max(m_mousePos.x - m_mouseDownPos.x, 1f);
                var diffy = Math.Max(m_mousePos.y - m_mouseDownPos.y, 1f);
                m_frameSize = new point(diffx, diffy);
                m_canvas.RequireRenderEditor = true;
            }
        }

        public bool OnMouseOver(float _mousex, float _mousey)
        {
            return InsertMode;
        }

        public void OnMouseUp(float _mousex, float _mousey)
        {
            point frameSize = null;

            // drag create...
            if (m_bDragging)
                frameSize = m_frameSize;

            // Uses the press position, not the release position, so a dragged frame is anchored at
            // its top-left corner. Assumes OnMouseDown has set m_mouseDownPos for this press.
            CreateTextTrack(m_mouseDownPos.x, m_mouseDownPos.y, frameSize);

            // The tool switches itself off after every release, even when no track was created, so
            // each insert needs the tool to be picked again.
            m_canvas.TextToolActive = false;
            m_mouseDownPos = null;
            m_bDragging = false;
        }

        public void OnRender(TimeSpan _deltatime)
        {
            if (m_bDragging && m_frameSize != null)
                Scene.DrawBox(m_mouseDownPos.x, m_mouseDownPos.y, m_frameSize.x, m_frameSize.y, PathColor, null, 1f/m_canvas.Layout.ClipScale);
        }

        public void OnUpdate()
        {
           
        }

        public bool ShowContextMenu()
        {
            return false;
        }
    }
}
