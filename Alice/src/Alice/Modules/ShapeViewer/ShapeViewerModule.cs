/*
 * Opens vector sprites in shape viewer windows, one window per sprite. Initialise either restores
 * a viewer from a saved project layout node or opens the sprites it is given. The first new sprite
 * is taken by this module, and each further one goes through the "yy_open_shape_viewer" command,
 * creating another module. The static m_openEditors map keeps one viewer per sprite: opening a
 * sprite that is already shown focuses its window instead, and Dispose removes the entry. The
 * Sprite property moves the change and delete subscriptions and the window binding between
 * sprites, and changes to name, type or frames retitle the window, close the viewer or reset the
 * frame index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.User.UserPrefs;

using CorePlugins.Attributes;

namespace Alice.Modules.ShapeViewer
{
    [global::CorePlugins.Attributes.Module("Shape Viewer", "")]
    public class ShapeViewerModule : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Attribute name under which the sprite's name is saved to the project layout and read
        /// back on restore.
        /// </summary>
        private const string LAYOUT_CURVE_ID            = "spriteId";

        private ModulePackage m_ide;

        #region IProvideIDE
        public ModulePackage Package { get { return m_ide; } }
        #endregion

        /// <summary>
        /// -1 when the sprite has no frames. Otherwise it is set to 0 when the editor is created
        /// and whenever the frames change.
        /// </summary>
        private int m_frameIndex = -1;
        private GMSprite m_sprite;
        
        private Window m_window;
        private GUIBase m_view;
        private TextureRef m_background;

        /// <summary>
        /// Shared by all instances. Entries are added in CreateEditor and removed in Dispose.
        /// </summary>
        private static IDictionary<GMSprite, ShapeViewerModule> m_openEditors = new Dictionary<GMSprite, ShapeViewerModule>();
        private bool m_disposed;

        #region Initialisation
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            // With no package or no parameters there is nothing to open, so the module deactivates
            // itself.
            if(m_ide == null || m_ide.Params == null) {
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(ShapeViewerModule), this);
                return;
            }

            // Params[0] is an XML node on layout restore and a resource list on a normal open.
            // Anything else casts to null, so OpenResources returns false and the module
            // deactivates.
            if(m_ide.Params[0] is XmlNode) {
                // Created via a project layout restore - Continue any setup
                LoadProjectLayout((XmlNode)m_ide.Params[0]);
                return;
            }
            else if(!OpenResources(m_ide.Params[0] as IReadOnlyList<ResourceBase>)) {
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(ShapeViewerModule), this);
            }            
        }


        #region Open new resource
        /// <summary>Open vector sprites into shape viewer windows</summary>
        private bool OpenResources(IReadOnlyList<ResourceBase> _controllers)
        {
            if(_controllers == null || _controllers.Count == 0) {
                return false;
            }

            List<GMSprite> remaining = new List<GMSprite>();
            foreach(GMSprite sprite in _controllers) {
                // Only vector sprites can be viewed here
                if(sprite == null || sprite.type != eGMSpriteType.Vector) {
                    continue;
                }
                ShapeViewerModule editor;
                // A sprite that already has a viewer only brings that window into focus and view.
                // It is not opened again.
                if(m_openEditors.TryGetValue(sprite, out editor)) {
                    m_ide.WindowManager.SetFocus(editor.m_window);
                    m_ide.WindowManager.PanToGadget(editor.m_window);
                }
                else {
                    remaining.Add(sprite);
                }
            }

            // For example, opening three new sprites makes this module show the first and runs the
            // open command twice, once for each of the others, all in the same workspace.
            if(remaining.Count > 0) {
                // Params[2], when present and a TabItem, picks the workspace. Otherwise the
                // current workspace is used.
                TabItem workspace = m_ide.Params.Length > 2 ? m_ide.Params[2] as TabItem : null;
                if(workspace == null) {
                    workspace = m_ide.WindowManager.CurrentWorkspace;
                }

                // Assigning through the setter subscribes to the sprite's events before
                // CreateEditor reads m_sprite.
                Sprite = remaining[0];
                CreateEditor(workspace);
                foreach(GMSprite sprite in remaining.Skip(1)) {
                    Command.execute("yy_open_shape_viewer", new List<ResourceBase> { sprite }, null, workspace);
                }
                return true;
            }

            // Returns false when every sprite was skipped or already open, and Initialise then
            // deactivates this module.
            return false;
        }
        #endregion

        #region Create UI
        private void CreateEditor(TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
        {
            // Create new editor UI
            IList<IGadget> gadgets = m_ide.WindowManager.CreateLayout("ShapeViewerEditor");
            // The layout must yield exactly one gadget, and it must be a Window. Otherwise the
            // missing layout is reported and the module deactivates.
            if(gadgets == null || gadgets.Count != 1) {
                YYDebug.MissingLayout("ShapeViewerEditor");
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(ShapeViewerModule), this);
                return;
            }

            Window window = gadgets[0] as Window;
            if(window == null) {
                YYDebug.MissingLayout("ShapeViewerEditor");
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(ShapeViewerModule), this);
                return;
            }

            SetWindowTitleIfAny(window);

            m_ide.WindowManager.AddChainRoot(window, _workspace);

            m_ide.WindowManager.SetFocus(window);
            m_ide.WindowManager.PanToGadget(window);

            // Restore chain layout
            if(_chainInfo != null) {
                // The saved chain info is applied only after the window has been added as a chain
                // root, since the lookup finds its parent chain.
                m_ide.WindowManager.FindParentChain(window).RestoreWorkspaceChainInfo(_chainInfo);        
            }

            // m_window is cleared before CloseThisModule runs, so that method takes its deactivate
            // path instead of closing the window again.
            window.OnDestroyed.DoEveryTime(
                (GUIBase a) => {
                    m_window = null;
                    CloseThisModule(true);
                }
            );

            // Needs to come after creating the editors
            m_view = window.FindGadget("view");
            
            if(m_view != null) {

                if(m_sprite.frames.Count > 0) {
                    m_frameIndex = 0;
                }
                else {
                    m_frameIndex = -1;
                }

                // Create the backdrop
                m_background = TextureManager.Load(GUIStyle.ResolveGUIPath("Alice/alpha_bg.png"));
                // If the texture is not loaded yet, its image is loaded right away from its own
                // filename.
                if(!m_background.IsLoaded) {
                    ImageRef tRef = m_background.GetActualTexture().ImageRef;
                    tRef.Load(tRef.filename);
                }

                // Clear the area behind the view area
                m_view.OnRender.DoEveryTime(RenderBackground);

                // Render the view contents
                m_view.OnClientRender.DoEveryTime(RenderViewPortal);
            }

            m_window = window;

            // Dictionary.Add throws on a duplicate key. OpenResources and LoadProjectLayout only
            // pass sprites that are not already in the map.
            m_openEditors.Add(m_sprite, this);

            // Register to save project layout
            ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, "yy_open_shape_viewer");

            // Bind here so that we know the window is correctly set for an initial name update
            window.BindModelObject(m_sprite);
        }

        private void RenderBackground(TimeSpan _deltatime, rect _contentarea)
        {
            // The source region is offset by the view's clip offset and divided by its clip scale,
            // so the backdrop follows panning and zoom. For example, a 400x300 area at ClipScale 2
            // samples a 200x150 region.
            Scene.DrawTexturedQuadRegion(m_background, _contentarea, new rect(m_view.Layout.ClipOffsetX, m_view.Layout.ClipOffsetY, _contentarea.w / m_view.Layout.ClipScale, _contentarea.h / m_view.Layout.ClipScale, true));
        }

        private void RenderViewPortal(TimeSpan _deltatime, rect _contentarea)
        {
        }

        private void SetWindowTitleIfAny(GUIBase _window)
        {
            Window window = _window as Window;
            if(window != null) {
                // The sprite's name is passed as a localisation argument for the window title.
                window.LocaliseArgs = new string[] { m_sprite.name };
            }
        }
        #endregion
        #endregion

        #region Event Handling
        private void Sprite_OnChange(object _sender, string _propertyname)
        {
            // A name change retitles the window, a type change away from Vector closes the viewer,
            // and a frames change resets the frame index.
            if(_propertyname == "name") {
                SetWindowTitleIfAny(m_window);
            }
            else if(_propertyname == "type") { // Theoretical change of type to become no-longer a vector sprite
                if(m_sprite.type != eGMSpriteType.Vector) {
                    CloseThisModule(false);
                }
            }
            else if(_propertyname == "frames") {
                if(m_sprite.frames.Count > 0) {
                    m_frameIndex = 0;
                }
                else {
                    m_frameIndex = -1;
                }
            }
        }

        private void Sprite_OnDelete(object _sender)
        {
            CloseThisModule(false);
        }

        private void CloseThisModule(bool _save)
        {
            // With a window open, the window is closed. Otherwise the module is deactivated
            // directly, which is the path taken from the OnDestroyed handler because it clears
            // m_window first.
            if(m_window != null) {
                m_window?.Close();
            }
            else {
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(ShapeViewerModule), this);
            }
        }
        #endregion


        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ShapeViewerModule()
        {
            Dispose(false);
        }

        void Dispose(bool _alsoManaged)
        {
            // m_disposed makes a second managed dispose do nothing.
            if(m_disposed) {
                return;
            }

            // Managed cleanup frees the backdrop texture and removes this sprite's entry from
            // m_openEditors, so the sprite can be opened in a new viewer.
            if(_alsoManaged) {
                #region Dispose Managed Resources
                if(m_background != null) {
                    m_background.Dispose();
                }

                if(m_sprite != null) {
                    m_openEditors.Remove(m_sprite);
                }

                #endregion

                m_disposed = true;
            }
        }
        #endregion

        #region ProjectLayout
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            // Nothing is written when no sprite is set.
            if(m_sprite == null) {
                return;
            }

            XmlElement moduleNode = _xmlDoc.CreateElement("ShapeViewerModule");
            _layoutNode.AppendChild(moduleNode);
            moduleNode.SetAttribute(LAYOUT_CURVE_ID, m_sprite.name);

            // The workspace chain placement is saved under the module node so LoadProjectLayout
            // can restore it with CreateEditor.
            WorkspaceChain chain = m_ide.WindowManager.FindParentChain(m_window);
            if(chain != null) {
                WorkspaceChainInfo chainInfo = new WorkspaceChainInfo(chain, "WorkspaceChain");
                chainInfo.SaveLayout(_xmlDoc, moduleNode);
            }
        }

        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            XmlNode containerNode = _xmlNode;
            if(containerNode.Attributes == null) {
                return;
            }

            XmlAttribute attr = containerNode.Attributes[LAYOUT_CURVE_ID];
            // A missing attribute, an unknown name or an already viewed sprite leaves Sprite null,
            // which later deactivates the module.
            if(attr != null) {
                // A sprite that already has a viewer is left to it.
                Sprite = ProjectInfo.Current?.FindResourceByName(attr.Value, typeof(GMSprite)) is GMSprite sprite && !m_openEditors.ContainsKey(sprite) ? sprite : null;
            }

            // The workspace is captured now, before the layout restore finishes.
            TabItem workspace = m_ide.WindowManager.CurrentWorkspace;

            // Node contains workspace chain info
            XmlNode xmlChain = containerNode.SelectSingleNode("WorkspaceChain");
            WorkspaceChainInfo chainInfo = null;
            if(xmlChain != null) {
                chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                chainInfo.LoadLayout(xmlChain);
            }

            // Editor creation waits until the whole layout restore completes.
            SolbeTec.IDE.OnCompleteLayoutRestoreDo(
                delegate() {
                    if(m_sprite != null) {
                        CreateEditor(workspace, chainInfo);
                    }
                    else {
                        // The sprite might have been deleted
                        PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);                        
                    }
                }
            );
        }
        #endregion


        #region Properties
        private GMSprite Sprite
        {
            get { return m_sprite; }
            set
            {
                // The old sprite is detached before the new one is attached, so only the current
                // sprite drives this module's handlers and the window binding.
                if(m_sprite != null) {
                    m_sprite.StopWatchingForChange(Sprite_OnChange);
                    m_sprite.OnDeleted -= Sprite_OnDelete;
                    if(m_window != null) {
                        m_window.UnbindModelObject();
                    }
                }
                m_sprite = value;
                if(m_sprite != null) {
                    m_sprite.StartWatchingForChange(Sprite_OnChange);
                    m_sprite.OnDeleted += Sprite_OnDelete;
                    // m_window is still null when OpenResources and the restore path assign the
                    // sprite, so in those cases the binding happens at the end of CreateEditor.
                    if(m_window != null) {
                        m_window.BindModelObject(m_sprite);
                    }
                }
            }
        }
        #endregion
    }
}
