/*
 * Shows an audio keyframe on a sequence canvas as an audio emitter item, using the sound gizmo
 * texture as its icon. The icon is drawn centred in the content area when its texture is loaded
 * and the sound gizmo is enabled or forced.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Drawing;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Events;
using SolbeTec.GUI.Gadgets.Sequences.Timeline;
using SolbeTec.GUI.Gadgets.Sequences.Tracks;
using SolbeTec.GUI.Gadgets.Sequences.Utils;
using SolbeTec.Inspector;
using SolbeTec.Inspector.Widgets;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public class CanvasSound : CanvasAudioEmitter
    {
        public CanvasSound(SequenceCanvas _canvas, GMAudioTrack _track, Keyframe<AudioKeyframe> _keyframe, GMSequence _sequence)
            : base(_canvas, _track, _keyframe, _sequence)
        {
        }

        protected override void Init()
        {
            SetTexture("Sequence/gizmo_sound.png");
        }

        /// <summary>
        /// Unlike the position, which follows clip scale, the icon size is multiplied by the DPI
        /// conversion so it matches the screen's pixel density; the source region covers the whole
        /// texture.
        /// </summary>
        protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea, float dpiPixelToScreenConversion)
        {
            if (m_frame == null)
                return;

            if (!ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled(CanvasExtensionTypes.CET_Sound))
                return;

            point center = _contentarea.Centre();
            rect icon = new rect(center.x * _canvasLayout.ClipScale,
                                 center.y * _canvasLayout.ClipScale,
                                 m_frame.width * dpiPixelToScreenConversion,
                                 m_frame.height * dpiPixelToScreenConversion,
                                 true);
            icon.x = icon.x - icon.w * 0.5f;
            icon.y = icon.y - icon.h * 0.5f;
            Scene.DrawTexturedQuadRegion(m_frame, icon, new rect(0, 0, m_frame.width, m_frame.height));
        }
    }
}
