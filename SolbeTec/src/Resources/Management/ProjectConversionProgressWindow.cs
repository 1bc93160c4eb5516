/*
 * Shows a window whose layout holds a container gadget in which a texture is drawn spinning. Show
 * and Hide each queue a one-shot OnPostLayout handler that creates, adds, removes or destroys the
 * window, sharing the static ms_currentInstance. While the window exists, Tick advances the
 * rotation on each WindowManager pre-process pass and requests a redraw of the container.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using static SolbeTec.IDE;

namespace SolbeTec.Resources.Management;

public class ProjectConversionProgressWindow : GUI.Gadgets.Window
{
    GUI.GUIBase m_spinnerContainer;
    Graphics.TextureRef m_spinner;
    float m_rotation = 0f;

    static ProjectConversionProgressWindow ms_currentInstance = null;

    public ProjectConversionProgressWindow() : base()
    {
        OnLayoutCreated += HandleLayoutCreated;
        GUI.WindowManager.OnPreProcess += Tick;

        InitLayout();
    }
    public override void Destroy()
    {
        base.Destroy();

        // Unhooks Tick so the shared pre-process event stops calling into the destroyed window.
        GUI.WindowManager.OnPreProcess -= Tick;
    }

    void InitLayout()
    {
        LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("ProjectConversionProgressDialog"));

        LayoutCreated();
    }
    
    void HandleLayoutCreated()
    {
        m_spinner = Graphics.TextureManager.Load(GUIStyle.ResolveGUIPath("gms_logo_temp.png"));

        if(!m_spinner.IsLoaded)
        {
            // The handler unsubscribes itself and requests a render once the texture has loaded.
            m_spinner.OnLoad += _img =>
            {
                _img.OnLoad.RemoveThis();

                RequireRender = true;
            };
        }

        m_spinnerContainer = FindGadget("loading_container");
        if(m_spinnerContainer != null)
        {
            m_spinnerContainer.RequireRender = true;
            m_spinnerContainer.OnClientRender += RenderSpinner;
        }
    }

    void Tick(TimeSpan _deltatime)
    {
        // Turns 180 degrees per second: a 0.016 s frame adds about 2.9 degrees, and a full turn
        // takes 2 seconds.
        m_rotation += (float)_deltatime.TotalSeconds * 180.0f;

        if(m_spinnerContainer != null)
        {
            m_spinnerContainer.RequireRender = true;
        }
    }

    void RenderSpinner(TimeSpan _deltatime, rect _contentArea)
    {
        if(m_spinner == null)
        {
            return;
        }

        point centre = _contentArea.Centre();
        point imageCentre = new point(m_spinner.width * 0.5f, m_spinner.height * 0.5f);
        point renderOffset = new point(centre.x - imageCentre.x, centre.y - imageCentre.y);

        // Applied in this order, the transforms move the image centre to the origin, rotate about
        // Z, then move that centre to the centre of the content area, so the quad drawn at (0, 0)
        // spins in place.
        Graphics.Scene.PushMatrix(
            Matrix4.CreateTranslation(-imageCentre.x, -imageCentre.y, 0.0f) *
            Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(m_rotation)) *
            Matrix4.CreateTranslation(imageCentre.x + renderOffset.x, imageCentre.y + renderOffset.y, 0.0f)
        );

        Graphics.Scene.DrawTexturedQuad(m_spinner, new point(0.0f, 0.0f), Colour.White);

        Graphics.Scene.PopMatrix();
    }

    public static void Show()
    {
        // The handler removes itself so it runs only once, on the next post-layout pass.
        GUI.WindowManager.OnPostLayout += () =>
        {
            GUI.WindowManager.OnPostLayout.RemoveThis();

            ms_currentInstance = new ProjectConversionProgressWindow();
            WindowManager.AddWindow(ms_currentInstance, false, true);
        };
    }

    public static void Hide()
    {
        GUI.WindowManager.OnPostLayout += () =>
        {
            GUI.WindowManager.OnPostLayout.RemoveThis();

            // If no window exists when the handler runs, Hide does nothing.
            if(ms_currentInstance == null)
            {
                return;
            }

            WindowManager.RemoveWindow(ms_currentInstance);
            ms_currentInstance.Destroy();

            ms_currentInstance = null;
        };
    }
}
