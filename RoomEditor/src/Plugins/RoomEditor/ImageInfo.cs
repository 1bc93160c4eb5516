/*
 * Holds the drawing state of one room-editor item and advances its animation on each tick. It runs
 * in one of two modes. By default it is texture-based and picks a frame from Frames using elapsed
 * time, FrameLength, ImageSpeed and StartFrame. Assigning Gadget switches it to gadget mode, where
 * a sequence canvas has its playhead moved or a particle container is played or paused.
 * TickAnimation returns true when the displayed content changed, and the geometry properties feed
 * RoomItemHelper for bounds.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.RoomEditor;

public class ImageInfo : IDisposable
{
    /// <summary>
    /// Starts true; the Gadget setter clears it, so gadget mode is entered only by assigning a
    /// gadget.
    /// </summary>
    public bool TextureBased = true;
    public List<TextureRef> Frames = new List<TextureRef>();
    public ImageInfo.UpdateGadgetBoundItem Update;
    public ImageInfo.UpdateDraggedGadgetBoundItem UpdateDragged;
    private GUIBase m_gadget;
    public float m_headOffset;
    public float ImageSpeed = 1f;
    public int StartFrame;
    public double FrameLength;
    public GMRItem Controller;
    public ResourceBase Source;
    public Colour Colour;
    public TextureRef LastRenderedTexture;
    public rect TextureRegion;
    public float PlaybackSpeed;
    public eAnimSpeedType PlaybackType;
    private TimeSpan m_lasttime;
    private double time;
    private float m_sequenceHead;

    public void Dispose()
    {
        // Each frame is disposed and the list emptied, so a second Dispose finds nothing left to
        // release.
        foreach (TextureRef frame in this.Frames)
            frame.Dispose();
        this.Frames.Clear();
    }

    public point[] Area { get; set; }

    public float Rotation { get; set; }

    public rect CalculateAABounds() => RoomItemHelper.CalculateAABounds(this.Area);

    public rect AreaRect { get; set; }

    public point Position { get; set; }

    public rect ParentRect { get; set; }

    public bool TickAnimation(GUIBase _owner, double elapsedSeconds, TimeSpan elapsed, double totaltime)
    {
        if (this.TextureBased)
        {
            int index = this.StartFrame;
            // A zero FrameLength keeps the index at StartFrame. Example: StartFrame 1,
            // elapsedSeconds 0.5, FrameLength 0.1, ImageSpeed 1 and 4 frames give (1 + 5) % 4 = 2.
            // Frames must be non-empty, because both the modulo and the indexing below depend on
            // Count.
            if (this.FrameLength != 0.0)
                index = (index + (int) (elapsedSeconds / this.FrameLength * (double) this.ImageSpeed)) % this.Frames.Count;
            // C# % keeps the sign of the dividend, so a negative StartFrame or ImageSpeed can give
            // a negative remainder; for example -1 with 4 frames is wrapped to 3.
            while (index < 0)
                index += this.Frames.Count;
            // This is a reference comparison, so a change is reported only when a different
            // TextureRef instance becomes current.
            if ((object) this.LastRenderedTexture != this.Frames[index])
            {
                this.LastRenderedTexture = this.Frames[index];
                // An unloaded texture registers a one-shot load handler that flags the owner for
                // re-render, unless the owner has been destroyed by then.
                if (!this.LastRenderedTexture.IsLoaded)
                    this.LastRenderedTexture.GetActualTexture().ImageRef.OnLoad.DoOnce((ImageLoadedHandler) (_img =>
                    {
                        if (_owner.Destroyed)
                            return;
                        _owner.RequireRender = true;
                    }));
                return true;
            }
        }
        else
        {
            float speed = this.PlaybackSpeed;
            if (this.PlaybackType == eAnimSpeedType.FramesPerGameFrame)
                speed *= ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions().option_game_speed;
            if (this.Gadget.BoundObject is GMSequence)
            {
                float sequenceHead = this.m_sequenceHead;
                // The head is rebuilt from the absolute total time, not accumulated per tick.
                // Example: StartFrame 0, offset 2, totaltime 1.5 and speed 30 give 47.
                this.m_sequenceHead = (float) this.StartFrame + this.m_headOffset + (float) (totaltime * (double) speed);
                // An unchanged head skips the redisplay and reports no change.
                if ((double) this.m_sequenceHead == (double) sequenceHead)
                    return false;
                return this.SetSequenceHead(this.m_sequenceHead);
            }
            if (this.Gadget is ParticleSystemContainer gadget)
            {
                // A zero elapsed time counts as paused, and the particle system is processed only
                // while it is playing.
                bool playing = elapsedSeconds != 0.0;
                gadget.IsPlaying = playing;
                if (playing)
                    gadget.ProcessParticleSystem(false);
            }
            // Only non-sequence gadgets reach this point, because the sequence branch returns
            // earlier.
            this.time = totaltime;
            this.m_lasttime = elapsed;
        }
        return false;
    }

    public GUIBase Gadget
    {
        get => this.m_gadget;
        set
        {
            this.m_gadget = value;
            this.TextureBased = false;
        }
    }

    public float SequenceHead
    {
        get => this.m_sequenceHead;
        set
        {
            // Equal values are ignored. Otherwise the head is stored and redisplayed, and the
            // change result of SetSequenceHead is dropped.
            if ((double) value == (double) this.m_sequenceHead)
                return;
            this.m_sequenceHead = value;
            this.SetSequenceHead(value);
        }
    }

    private bool SetSequenceHead(float _head)
    {
        // Without a GMSequence bound object nothing is shown and false is returned. With one, the
        // gadget is cast to SequenceCanvas, so the gadget must be a SequenceCanvas.
        if (!(this.Gadget.BoundObject is GMSequence boundObject))
            return false;
        float headPosition = boundObject.headPosition;
        ((SequenceCanvas) this.Gadget).DisplaySequence(SequencePlayback.GetHead(boundObject, _head, eSequencePlayback.None));
        // A change is detected by comparing the sequence's headPosition before and after the
        // display call.
        return (double) headPosition != (double) boundObject.headPosition;
    }

    public delegate void UpdateGadgetBoundItem(
        ImageInfo _this,
        bool _playing,
        bool _resetHead);

    public delegate void UpdateDraggedGadgetBoundItem(
        ImageInfo _this,
        bool _playing,
        float _x,
        float _y);
}
