/*
 * Abstract base for add-ons drawn over a sprite preview. Derived classes must implement OnRender
 * and may override the empty cancel and mouse hooks. They read the current frame and the zoom
 * through optional delegates that the host assigns after construction. The window, owner and
 * sprite are fixed in the constructor.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.SpriteEditor.Addons;
#nullable enable

public abstract class SpritePreviewAddon : GUIBase
{
    public delegate int GetCurrentFrameDelegate();
    
    public delegate float GetZoomDelegate();
    
    protected readonly Window m_window;
    protected readonly GUIBase m_owner;
    protected readonly GMSprite m_sprite;
    
    /// <summary>
    /// Null until the host assigns it, so callers must check before invoking it.
    /// </summary>
    public GetCurrentFrameDelegate? GetCurrentFrame;
    
    public GetZoomDelegate? GetZoom;
    
    public GMSprite SpriteResource => m_sprite;

    public abstract void OnRender(TimeSpan _deltatime, rect _contentarea);
    
    protected SpritePreviewAddon(Window _window, GUIBase _owner, GMSprite _sprite)
    {
        m_window = _window;
        m_owner = _owner;
        m_sprite = _sprite;
    }

    /// <summary>
    /// Empty by default, so an add-on with no pending action need not override this.
    /// </summary>
    public virtual void CancelAction()
    {
        
    }

    public virtual void MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        
    }

    public virtual void MouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        
    }

    public virtual void MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        
    }
}
