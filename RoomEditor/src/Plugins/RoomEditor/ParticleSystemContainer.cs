/*
 * Draws one room particle-system instance inside the room editor. When stopped it shows a 16x16
 * icon and a dashed outline around the ImageInfo area; when playing it draws the live particles.
 * Setting the room instance feeds the ParticleSystem setter, which rebuilds the render instance.
 * IsPlaying resets the particles on start and requests a redraw either way. The render callback
 * registered in the constructor applies the instance's rotation and scale around the content
 * origin before drawing, and ProcessParticleSystem advances the simulation and flags a redraw.
 */
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core;

using System;
using System.Linq;
using System.Collections.Generic;



namespace SolbeTec.Plugins.RoomEditor;

class ParticleSystemContainer : GUIBase
{
    // Particle instance icon texture
    private const string kIconImage = "particle_instance_icon.png";
    private TextureRef mIconTexture = null;

    // Particle data
    private GMParticleSystem mParticleSystem = null;
    private GMRParticleSystem mRoomParticleInstance = null;

    // A psystem instance to show the animation
    private IParticleSystemInstance mPSysInstance = null;

    // Are we playing the particles?
    private bool m_bIsPlaying = false;

    // Line texture
    RoomEditor_Room m_parentRoom = null;
    TextureRef m_texLine = null;

    // Line colour
    Colour LineColour = new Colour(0x80FFFF00);

    public GMParticleSystem ParticleSystem
    {
        get => mParticleSystem;
        set
        {
            // The render instance is built from the room instance's particleSystemId, so with no
            // room instance set it stays null after being cleared here.
            if (value != mParticleSystem)
            {
                mParticleSystem = value;
                mPSysInstance = null;
                if (mRoomParticleInstance?.particleSystemId != null)
                {
                    mPSysInstance = ParticleManager.ParticleRender?.CreatePSInstance(mRoomParticleInstance.particleSystemId);
                }
            }
        }
    }

    private GMRParticleSystem RoomParticleInstance
    {
        get => mRoomParticleInstance;
        set
        {
            if (value != mRoomParticleInstance)
            {
                mRoomParticleInstance = value;
                // Routing through ParticleSystem keeps the render instance in step with the room
                // instance; assigning null clears both.
                ParticleSystem = mRoomParticleInstance?.particleSystemId;
            }
        }
    }

    public bool IsPlaying
    {
        get => m_bIsPlaying;
        set
        {
            if (value != m_bIsPlaying)
            {
                m_bIsPlaying = value;
                if (value)
                {
                    // Starting playback resets the particles so the effect begins from an empty
                    // state; stopping leaves them as they are.
                    mPSysInstance?.ResetParticles(false);
                }

                // A redraw is needed in both directions because the stopped state draws the icon
                // and outline instead of particles.
                RequireRender = true;
            }
        }
    }

    public ImageInfo ImageInfo { get; set; } = null;

    static bool ms_bUpdateWhenStopped = false;


    public ParticleSystemContainer(GMRParticleSystem _particleInst, RoomEditor_Room _parentRoom) : base()
    {
        RoomParticleInstance = _particleInst;

        HandleMouseEvents = false;

        GUIFlags |= eGUIFlags.None | eGUIFlags.None;

        mIconTexture = SolbeTec.Graphics.TextureManager.Load(GUIStyle.ResolveGUIPath(kIconImage));


        m_parentRoom = _parentRoom;
        // The dashed-line texture is borrowed from the parent room; with no parent room it is null
        // and no outline is drawn.
        m_texLine = m_parentRoom?.DashedLineTex;


        // Registered to run on every render pass of this element.
        OnRender.DoEveryTime(RenderParticleSystem);
    }


    public override void Destroy()
    {
        base.Destroy();

        // Clearing the room instance also drops the particle render instance through the
        // ParticleSystem setter.
        RoomParticleInstance = null;

        // Destroy the particle texture
        mIconTexture?.Dispose();
    }


    private void OnProcess(TimeSpan _delta)
    {
        // The static flag lets stopped containers keep simulating; while playing this path does
        // nothing.
        if (ms_bUpdateWhenStopped && !IsPlaying)
        {
            ProcessParticleSystem(true);
        }
    }

    public void ProcessParticleSystem(bool _loopBurstEmitters)
    {
        if (mPSysInstance != null)
        {        
            mPSysInstance?.UpdateParticles(_loopBurstEmitters);
            RequireRender = true;
        }
    }

    void RenderParticleSystem(TimeSpan _deltatime, rect _contentarea)
    {
        if (mPSysInstance != null && RoomParticleInstance != null)
        {
            GMParticleSystem particlesystem = mPSysInstance.ParticleSystem;
            // Shifts drawing so the system's origin lands on the content area's corner; for
            // example, content x 100 and xorigin 10 give an offset of 90.
            float xOffset = (_contentarea.x - particlesystem.xorigin);
            float yOffset = (_contentarea.y - particlesystem.yorigin);
            Colour blendColour = new Colour(mRoomParticleInstance.colour);


            float relrot = RoomParticleInstance.rotation;
            float thisscalex = RoomParticleInstance.scaleX;
            float thisscaley = RoomParticleInstance.scaleY;
            // The transform is pushed only when rotation or scale differ from identity, and the
            // matching pop below uses the same flag so the matrix stack stays balanced.
            bool TransformOffset = (relrot != 0 || thisscalex != 1 || thisscaley != 1);
            if (TransformOffset)
            {
                Matrix4 rotmat = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-relrot));
                Matrix4 scalemat = Matrix4.CreateScale(thisscalex, thisscaley, 1);
                // Moves the content corner to the origin, scales, rotates by the negated angle,
                // then moves back, so the transform pivots about the content corner.
                Scene.PushMatrix((Matrix4.CreateTranslation(-_contentarea.x, -_contentarea.y, 0) * scalemat * rotmat) * Matrix4.CreateTranslation(_contentarea.x, _contentarea.y, 0));
            }


            if (IsPlaying == false)
            {
                if (mIconTexture != null)
                {
                    float iconScale = 16.0f;
                    float iconWidth = 16.0f;
                    // Centres the 16x16 icon on the content point by stepping back 8 units on each
                    // axis.
                    point _pt = new point(_contentarea.x - iconScale * 0.5f, _contentarea.y - iconWidth * 0.5f);
                    Scene.DrawTexturedQuadRegion(mIconTexture, new rect(_pt.x, _pt.y, 16, 16, true), new rect(0.0f, 0.0f, mIconTexture.width, mIconTexture.height, false));
                }
            }
            else
            {
                mPSysInstance.DrawParticles(xOffset, yOffset, blendColour);
            }

            if (TransformOffset)
            {
                Scene.PopMatrix();
            }

            if (!IsPlaying)
            {
                if (m_texLine != null)
                {
                    // The outline points are read relative to the parent's content rect, so its
                    // offset is subtracted to bring them into this element's space.
                    float xoffset = base.parent.RelativeContentRect.x;
                    float yoffset = base.parent.RelativeContentRect.y;


                    float _scale = 1.0f;
                    rect _texUVs = new rect(0, 0, m_texLine.width, m_texLine.height, false);

                    // Dividing by the clip scale keeps the line a steady on-screen width; a clip
                    // scale of 2 gives 3 units.
                    float lineWidth = 6.0f / m_parentRoom.Layout.ClipScale;

                    point[] points = ImageInfo.Area;
                    // The outline is drawn only for an area with exactly four corners.
                    if (points != null && points.Length == 4)
                    {
                        List<Vector2> linePoints = points.Select((_pt) => new Vector2((_pt.x - xoffset) * _scale, (_pt.y - yoffset) * _scale)).ToList();
                        // Repeating the first point closes the loop, giving five points for the
                        // four sides.
                        linePoints.Add(linePoints.First());
                        Scene.DrawPolyLineTextured(linePoints, lineWidth, LineColour, _texUVs, m_texLine);
                    }
                }
            }
        }
    }
}
