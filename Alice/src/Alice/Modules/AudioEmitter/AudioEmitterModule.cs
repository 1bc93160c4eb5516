using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CorePlugins.Attributes;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;

namespace Alice.Modules.AudioEmitter
{
	[global::CorePlugins.Attributes.Module("Audio Emitter", "")]
	public class AudioEmitterModule : IProvideIDE, IDisposable, IShortcutContext
	{
		private ModulePackage m_ide;
		private GMAudioEmitter m_audioEmitter;
		private Window m_window;
		
		/// <summary>
		/// This map is shared by every instance. CreateEditor adds the entry and Dispose removes
		/// it, with the emitter as key.
		/// </summary>
		private static IDictionary<GMAudioEmitter, AudioEmitterModule> m_openEditors = new Dictionary<GMAudioEmitter, AudioEmitterModule>();

		public ModulePackage Package
		{
			get { return m_ide; }
		}

		private GMAudioEmitter AudioEmitter
		{
			get
			{
				return m_audioEmitter;
			}
			// The old emitter's handlers and window binding are released before the new ones are
			// attached, so a replaced emitter stops calling into this module.
			set
			{
				if (m_audioEmitter != null)
				{
					m_audioEmitter.StopWatchingForChange(AudioEmitter_OnChange);
					m_audioEmitter.OnDeleted -= AudioEmitter_OnDelete;

					if (m_window != null)
					{
						m_window.UnbindModelObject();
					}
				}

				m_audioEmitter = value;

				if (m_audioEmitter != null)
				{
					m_audioEmitter.StartWatchingForChange(AudioEmitter_OnChange);  // Where "change" means "name".
					m_audioEmitter.OnDeleted += AudioEmitter_OnDelete;

					if (m_window != null)
					{
						m_window.BindModelObject(this.AudioEmitter);
					}
				}
			}
		}

		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;

			if (m_ide == null || m_ide.Params == null)
			{
				PluginManager.ResourceEditorManager.DeactivateModule(typeof(AudioEmitterModule), this);
				return;
			}

			// Params[0] holds either a saved-layout node or the list of resources to open.
			if (m_ide.Params[0] is XmlNode projectLayoutNode)
			{
				//
				//     OPEN FROM SAVED LAYOUT
				//
				LoadProjectLayout(projectLayoutNode);
			}
			else
			{
				//
				//     OPEN NEW RESOURCE
				//
				if (!OpenResources(m_ide.Params[0] as IReadOnlyList<ResourceBase>))
				{
					PluginManager.ResourceEditorManager.DeactivateModule(typeof(AudioEmitterModule), this);
				}
			}
		}

		private bool OpenResources(IReadOnlyList<ResourceBase> _controllers)
		{
			if (_controllers == null || _controllers.Count == 0)
				return false;

			var resourcesToOpen = new List<GMAudioEmitter>();

			// Each item must be a GMAudioEmitter, because the foreach cast throws on any other
			// resource.
			foreach (GMAudioEmitter resource in _controllers)
			{
				if (m_openEditors.TryGetValue(resource, out var editor))
				{
					m_ide.WindowManager.SetFocus(editor.m_window);
					m_ide.WindowManager.PanToGadget(editor.m_window);
					continue;
				}

				resourcesToOpen.Add(resource);
			}

			// This instance takes the first emitter. Each remaining one goes through the command
			// so it gets its own module instance. When every emitter is already open, the method
			// returns false and the caller deactivates this instance.
			if (resourcesToOpen.Count > 0)
			{
				//
				// Open new editors for each audio emitter we haven't got open yet.
				//
				var workspace = m_ide.Params.Length > 2 ? m_ide.Params[2] as TabItem : null;
				if (workspace == null)
				{
					workspace = m_ide.WindowManager.ActiveTab;
				}

				// Create initial editor
				AudioEmitter = resourcesToOpen.First();
				CreateEditor(workspace);

				// Create the rest of the new tabs
				foreach (var resource in resourcesToOpen.Skip(1))
				{
					Command.execute("open_audio_emitter_editor", new List<ResourceBase> { resource }, null, workspace);
				}

				return true;
			}

			// All the resources provided were already open, so nothing to do
			return false;
		}

		private void CreateEditor(TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
		{
			// Create the layout
			var layout = m_ide.WindowManager.CreateLayout("AudioEmitterEditor");
			// The layout must yield exactly one gadget, and that gadget must be a Window.
			if (layout == null || layout.Count != 1)
			{
				YYDebug.MissingLayout("AudioEmitterEditor");
				PluginManager.ResourceEditorManager.DeactivateModule(typeof(AudioEmitterModule), this);
				return;
			}

			// Grab the main window
			if (!(layout[0] is Window window))
			{
				YYDebug.MissingLayout("AudioEmitterEditor");
				PluginManager.ResourceEditorManager.DeactivateModule(typeof(AudioEmitterModule), this);
				return;
			}

			SetWindowTitleIfAny(window);

			m_ide.WindowManager.AddChainRoot(window, _workspace);
			m_ide.WindowManager.SetFocus(window);
			m_ide.WindowManager.PanToGadget(window);

			if (_chainInfo != null)
			{
				m_ide.WindowManager.FindParentChain(window).RestoreWorkspaceChainInfo(_chainInfo);
			}

			// m_window is cleared first so CloseThisModule deactivates the module instead of
			// closing the window a second time.
			window.OnDestroyed.DoEveryTime(delegate
			{
				m_window = null;
				CloseThisModule(true);
			});
			m_window = window;

			// Add to dictionary so we don't create multiple module instances for the same audio emitter.
			m_openEditors.Add(AudioEmitter, this);

			// Register for project level layout saving
			ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, "open_audio_emitter_editor");

			// The emitter was assigned while m_window was still null, so the setter did not bind
			// it. The binding has to happen here.
			m_window.BindModelObject(this.AudioEmitter);
		}

		private void SetWindowTitleIfAny(GUIBase _window)
		{
			if (_window is Window editorWindow)
			{
				editorWindow.LocaliseArgs = new []{ AudioEmitter.name };
			}
		}

		private void AudioEmitter_OnChange(object _sender, string _propertyname)
		{
			if (_propertyname == "name")
				SetWindowTitleIfAny(m_window);
		}

		/// <summary>
		/// A deleted emitter has nothing left to save, so the editor closes without saving.
		/// </summary>
		private void AudioEmitter_OnDelete(object _sender)
		{
			// Audio Emitter's been deleted, so close the editor.
			CloseThisModule(false);
		}

		private bool m_disposed;

		private void CloseThisModule(bool _save)
		{
			if (m_disposed)
				return;

			if (_save && AudioEmitter.isDirty)
				IDE.SaveSelectedResources(new List<ResourceBase>{AudioEmitter});

			// Closing the window raises OnDestroyed, which calls back here with m_window null and
			// so deactivates the module.
			if (m_window != null)
				m_window?.Close();
			else
				PluginManager.ResourceEditorManager.DeactivateModule(typeof(AudioEmitterModule), this);
		}

		#region IDisposable Implementation

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize(this);
		}
		~AudioEmitterModule()
		{
			Dispose( false );
		}
		/// <summary>
		/// Only the managed path removes the map entry and sets m_disposed. The entry is removed
		/// before AudioEmitter is cleared because it is the key.
		/// </summary>
		private void Dispose( bool _alsoManaged )
		{
			if (m_disposed)
				return;

			if (_alsoManaged)
			{
				// Release manually refcounted resources here
				if (AudioEmitter != null)
					m_openEditors.Remove(AudioEmitter);

				AudioEmitter = null;

				m_disposed = true;
			}
		}

		#endregion

		#region Project Layout

		private const string LAYOUT_EMITTER_ID = "emitterId";

		/// <summary>
		/// The element name and the emitterId attribute are the keys LoadProjectLayout reads back.
		/// </summary>
		private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
		{
			if (AudioEmitter == null) return;
			// Create module node
			XmlElement moduleNode = _xmlDoc.CreateElement("AudioEmitterModule"); 	// WARNING: Do not translate, it will be used as a key if/when we load the layout back in
			_layoutNode.AppendChild(moduleNode);

			// Store audio emitter name
			moduleNode.SetAttribute(LAYOUT_EMITTER_ID, AudioEmitter.name);

			// Store chain info
			var workspaceChain = m_ide.WindowManager.FindParentChain(m_window);
			if (workspaceChain != null)
			{
				var workspaceChainInfo = new WorkspaceChainInfo(workspaceChain, "WorkspaceChain");
				workspaceChainInfo.SaveLayout(_xmlDoc, moduleNode);
			}
		}

		private void LoadProjectLayout(XmlNode _xmlNode)
		{
			XmlNode moduleNode = _xmlNode;
			if (moduleNode.Attributes == null) return;

			// Load emitter name; an emitter that already has an editor is left to it
			XmlAttribute emitterIdAttribute = moduleNode.Attributes[LAYOUT_EMITTER_ID];
			if (emitterIdAttribute != null)
				AudioEmitter = ProjectInfo.Current?.FindResourceByName(emitterIdAttribute.Value, typeof(GMAudioEmitter)) is GMAudioEmitter emitter && !m_openEditors.ContainsKey(emitter) ? emitter : null;

			// Capture tab to spawn editor on on load.
			var workspace = m_ide.WindowManager.ActiveTab;

			// Capture layout information, if any
			var chainNode = moduleNode.SelectSingleNode("WorkspaceChain");
			WorkspaceChainInfo chainInfo = null;
			if (chainNode != null)
			{
				chainInfo = new WorkspaceChainInfo("WorkspaceChain");
				chainInfo.LoadLayout(chainNode);
			}

			// Time to actually spawn the editor
			IDE.OnCompleteLayoutRestoreDo(() =>
			{
				if (AudioEmitter != null)
				{
					CreateEditor(workspace, chainInfo);
				}
				else
				{
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				}
			});
		}

		#endregion
	}
}
