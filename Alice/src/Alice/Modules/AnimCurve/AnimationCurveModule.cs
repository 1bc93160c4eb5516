/*
 * Opens and manages an editor window for a single animation curve. Initialise reads the package
 * parameters in one of two forms: an XmlNode restored from the project layout, or a resource list
 * with optional floating flag, window name, context owner and workspace tab. A static map from
 * curve to module lets a curve that already has an editor get its existing window focused instead
 * of a second one. The first new curve binds to this module, and each further curve is opened
 * through the "open_curve_editor" command. The AnimCurve setter moves change and delete
 * subscriptions and the window's model binding between curves. Closing the window or deleting the
 * curve runs CloseThisModule, and Dispose removes the map entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using CorePlugins.Attributes;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.GUI.Gadgets.Sequences;

namespace Alice.Modules.AnimCurve
{
	using GUIBase = SolbeTec.GUI.GUIBase;
	using Module = global::CorePlugins.Attributes.Module;
	/// <summary>
	/// This class implements the animation curve editor as a GameMaker: Studio 2 Module
	/// 
	/// </summary>
	[Module("Animation Curve", "")]
    public class AnimationCurveModule : IProvideIDE, IDisposable, IShortcutContext
    {
		/// <summary>
		/// Shared by every module instance. An entry is added by CreateEditor once the window
		/// exists and removed by Dispose(true). Dictionary.Add throws on a duplicate key, which is
		/// why the open paths check the map first.
		/// </summary>
		private static IDictionary<GMAnimCurve, AnimationCurveModule> m_openEditors = new Dictionary<GMAnimCurve, AnimationCurveModule>();

		/// <summary>
		/// ModuleInitialiser
		/// Implements the IProvideIDE interface for GameMaker: Studio 2
		/// </summary>
		private ModulePackage m_ide;
		public ModulePackage Package { get { return m_ide; } }

		/// <summary>
		/// The Animation curve we are editing
		/// </summary>
		private GMAnimCurve m_animCurve;

	    /// <summary>
	    /// The setter unsubscribes from the old curve before storing the new one, so a replaced
	    /// curve no longer calls AnimCurve_OnChange or AnimCurve_OnDelete here. Before CreateEditor
	    /// runs, m_window is null and only the subscriptions change; CreateEditor then binds the
	    /// window itself.
	    /// </summary>
	    private GMAnimCurve AnimCurve
	    {
	        get { return m_animCurve; }
	        set
	        {
	            if (m_animCurve != null)
	            {
	                // restore the old ones.
	                m_animCurve.StopWatchingForChange(AnimCurve_OnChange);
	                m_animCurve.OnDeleted -= AnimCurve_OnDelete;
	                if (m_window != null)
	                {
						m_window.UnbindModelObject();
	                }
	            }

	            m_animCurve = value;

	            if (m_animCurve != null)
	            {
					// and add the new ones
					m_animCurve.StartWatchingForChange(AnimCurve_OnChange);
	                m_animCurve.OnDeleted += AnimCurve_OnDelete;
	                if (m_window != null)
	                {
	                    m_window.BindModelObject(AnimCurve);
	                }
	            }
	        }
	    }
	    /// <summary>
	    /// Initialise
	    /// Called to initialise the plugin 
	    /// </summary>
	    public void Initialise(ModulePackage _ide)
		{
			// The package is stored even when it is null, before the null check below deactivates
			// the module.
			m_ide = _ide;

			if (m_ide == null || m_ide.Params == null)
			{
				PluginManager.ResourceEditorManager.DeactivateModule(typeof(AnimationCurveModule), this);
				return;
			}

			// The as cast yields null for anything that is not an XmlNode, which routes the call
			// to the resource-list branch.
			var layoutNode = m_ide.Params[0] as XmlNode;
			if (layoutNode != null)
			{
				LoadProjectLayout(layoutNode);
			}
			else
			{
				// Optional parameters are read by position and type. With Params = {list, true,
				// "Title"}, for example, restore is true, customwindowname is "Title", and
				// contextOwner is null because the length 3 is below 4.
				bool restore = m_ide.Params.Length >= 2 && m_ide.Params[1] is bool && (bool) m_ide.Params[1];
				string customwindowname = m_ide.Params.Length >= 3 && m_ide.Params[2] is string ? (string) m_ide.Params[2] : null;
				var contextOwner = m_ide.Params.Length >= 4
					? (m_ide.Params[3] as SolbeTec.GUI.IWindowInterface)
					: null;
				// The restore flag becomes the floating flag, so a true value opens the editor as
				// a free window instead of inside a workspace chain.
				if (!OpenResources(m_ide.Params[0] as IReadOnlyList<ResourceBase>, restore, customwindowname, contextOwner))
				{
					PluginManager.ResourceEditorManager.DeactivateModule(typeof(AnimationCurveModule), this);
				}
			}
		}

		private bool OpenResources(IReadOnlyList<ResourceBase> _controllers, bool _floating, string _windowName, SolbeTec.GUI.IWindowInterface _contextOwner)
		{
			if (_controllers == null || _controllers.Count == 0)
			{
				return false;
			}

			List<GMAnimCurve> newcurves = new List<GMAnimCurve>();
			// Cast throws for any element that is not a GMAnimCurve, so the list must hold only
			// curves.
			foreach (var enumerable in _controllers.Cast<GMAnimCurve>())
			{
				// A curve already in the map is not reopened. Its window gets focus, and the
				// context owner is reparented to it.
				if (m_openEditors.TryGetValue(enumerable, out AnimationCurveModule module))
				{
					m_ide.WindowManager.SetFocus(module.m_window);
					m_ide.WindowManager.PanToGadget(module.m_window);
					if (_contextOwner != null)
					{
						_contextOwner.SetOwner(module.m_window);
					}
				}
				else
				{
					// Open a new editor
					newcurves.Add(enumerable);
				}
			}

			if (newcurves.Count > 0)
			{


				// Cache the target workspace for creating further editors
				var workspace = m_ide.Params.Length > 4
					? m_ide.Params[4] as TabItem
					: null;
				if (workspace == null)
				{
					workspace = m_ide.WindowManager.ActiveTab;
				}

				// Assigned before CreateEditor, which uses AnimCurve for the window title, the map
				// key and the model binding.
				this.AnimCurve = newcurves[0];
				
				CreateEditor(workspace, _floating, _windowName: _windowName);
				if (_contextOwner != null)
				{
					_contextOwner.SetOwner(m_window);
				}

				// With three new curves, this module takes the first, and two commands each carry
				// a one-element list with the same floating flag, name, owner and workspace.
				foreach (var curve in newcurves.Skip(1))
				{
					Command.execute("open_curve_editor", new List<ResourceBase>() { curve }, _floating, _windowName, _contextOwner, workspace);
				}
				return true;
			}
			// Reached when every curve already had an editor. Initialise then deactivates this
			// module, which holds no curve.
			return false;
		}
		private Window m_window;

		private void CreateEditor(TabItem _workspace, bool _floating, string _windowName, WorkspaceChainInfo _chainInfo = null)
		{
			var gadgets = m_ide.WindowManager.CreateLayout("AnimCurveEditor");
			// The layout must produce exactly one gadget, and that gadget must be a Window;
			// anything else deactivates the module before any state changes.
			if (gadgets == null || gadgets.Count != 1)
			{
				YYDebug.MissingLayout("AnimCurveEditor", "CreateEditor");
				PluginManager.ResourceEditorManager.DeactivateModule(typeof(AnimationCurveModule), this);
				return;
			}

			// get the window and set its label name
			if (!(gadgets[0] is Window window))
			{
				YYDebug.MissingLayout("AnimCurveEditor", "CreateEditor");
				PluginManager.ResourceEditorManager.DeactivateModule(typeof(AnimationCurveModule), this);
				return;
			}

			// A window name that exists as a language key is replaced by its localised text; any
			// other name is used as given.
			if (_windowName != null && Language.HasString(_windowName))
			{
				_windowName = Language.GetString(_windowName);
			}
			SetWindowTitleIfAny(window, _windowName);

			if (_floating)
			{
				m_ide.WindowManager.AddWindow(window);
			}
			else
			{
				m_ide.WindowManager.AddChainRoot(window, _workspace);
			}

			m_ide.WindowManager.SetFocus(window);
			m_ide.WindowManager.PanToGadget(window);

			// Only the layout-restore path supplies chain information, so a freshly opened editor
			// keeps the default chain layout.
			if (_chainInfo != null)
			{
				m_ide.WindowManager.FindParentChain(window).RestoreWorkspaceChainInfo(_chainInfo);
			}

			// m_window is cleared before CloseThisModule runs, so that call takes the deactivate
			// branch instead of closing the window a second time.
			window.OnDestroyed.DoEveryTime(_ => 
			{
				m_window = null;
				CloseThisModule(true);
			});

			this.m_window = window;
			// Throws if the curve is already mapped, which is why both open paths filter out
			// curves with existing editors.
			m_openEditors.Add(AnimCurve, this);
			// The window is registered with ProjectLayout under "open_curve_editor", so
			// SaveProjectLayout runs when the project layout is saved.
			ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, "open_curve_editor");

			m_window.BindModelObject(AnimCurve);
		}

		/// <summary>
		/// A null _manualName falls back to the curve's name. A Window takes the name through
		/// LocaliseArgs and a TabItem through Label; any other gadget, including null, is left
		/// unchanged.
		/// </summary>
		private void SetWindowTitleIfAny(GUIBase _window, string _manualName)
		{
			if (_window is Window w)
			{
				w.LocaliseArgs = new[] { _manualName ?? AnimCurve.name };
				return;
			}

			if (_window is TabItem r)
			{
				r.Label = _manualName ?? AnimCurve.name;
			}
		}

		/// <summary>
		/// Only a name change retitles the window. Because null is passed, a custom name given at
		/// open time is replaced by the curve's name.
		/// </summary>
		private void AnimCurve_OnChange(object _sender, string _propertyname)
		{
			if (_propertyname == nameof(AnimCurve.name))
			{
				SetWindowTitleIfAny(m_window, null);
			}
		}
		/// <summary>
		/// Deleting the curve closes the editor without saving.
		/// </summary>
		private void AnimCurve_OnDelete(object _sender)
		{
			CloseThisModule(false);
		}
		/// <summary>
		/// Implements the cleanup required to close the module.
		/// </summary>
		private void CloseThisModule(bool _save)
		{
			if (m_disposed)
			{
				return;
			}

			if (_save && AnimCurve.isDirty)
			{
				// Save the animation curve
				IDE.SaveSelectedResources(new List<ResourceBase>() { AnimCurve });
			}

			// Destroying the window causes this to be called again, hence the early out if we are being re-entered
			if (m_window != null)
			{
				// The re-entered call finds m_window already cleared by the OnDestroyed handler
				// and deactivates the module.
				m_window?.Close(eWindowCloseReason.Cancel);
			}
			else
			{
				// if the window is no longer available, then clear down the docking system harness
				PluginManager.ResourceEditorManager.DeactivateModule(typeof(AnimationCurveModule), this);
			}
		}

		#region IDisposable Support

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~AnimationCurveModule()
		{
			Dispose(false);
		}

		private bool m_disposed = false;
		/// <summary>
		/// The attribute name is shared by SaveProjectLayout and LoadProjectLayout, so both sides
		/// read and write the same key.
		/// </summary>
		private const string LAYOUT_CURVE_ID = "curveId";

		/// <summary>
		/// m_disposed is set only on the managed path, so the finalizer's Dispose(false) changes
		/// nothing. The map entry is removed before AnimCurve is nulled because the curve is the
		/// key; nulling it also unsubscribes from the curve and unbinds the window.
		/// </summary>
		private void Dispose(bool _alsoManaged)
		{
			if (m_disposed)
			{
				return;
			}
			if (_alsoManaged)
			{
				if (AnimCurve != null)
				{
					m_openEditors.Remove(AnimCurve);
				}

				AnimCurve = null;
				m_disposed = true;
			}
		}
		#endregion

		/// <summary>
		/// Writes an AnimationCurveModule element carrying the curve name. When the window sits in
		/// a chain, that chain's layout is saved under the "WorkspaceChain" name that
		/// LoadProjectLayout looks for.
		/// </summary>
		private void SaveProjectLayout(System.Xml.XmlDocument _xmlDoc, System.Xml.XmlElement _layoutNode)
		{
			if (AnimCurve == null)
			{
				return;
			}
			XmlElement animCurveModuleNode;
			animCurveModuleNode = _xmlDoc.CreateElement("AnimationCurveModule");
			_layoutNode.AppendChild(animCurveModuleNode);

			animCurveModuleNode.SetAttribute(LAYOUT_CURVE_ID, AnimCurve.name);

			// embed opened workspace chain layout into the project layout
			var parentChain = m_ide.WindowManager.FindParentChain(m_window);
			if (parentChain != null)
			{
				var workspaceChainInfo = new WorkspaceChainInfo(parentChain, "WorkspaceChain");
				workspaceChainInfo.SaveLayout(_xmlDoc, animCurveModuleNode);
			}
		}

		/// <summary>
		/// The node passed in is itself the module element written by SaveProjectLayout. The curve
		/// is looked up by name; a missing curve, or one that already has an editor, leaves
		/// AnimCurve null.
		/// </summary>
		private void LoadProjectLayout(System.Xml.XmlNode _xmlNode)
		{
			XmlNode animCurveModuleNode = _xmlNode;
			if (animCurveModuleNode.Attributes == null)
			{
				return;
			}

			XmlAttribute curveIdAtt = animCurveModuleNode.Attributes[LAYOUT_CURVE_ID];
			if (curveIdAtt != null)
			{
				// A curve that already has an editor is left to it.
				AnimCurve = ProjectInfo.Current?.FindResourceByName(curveIdAtt.Value, typeof(GMAnimCurve)) is GMAnimCurve curve && !m_openEditors.ContainsKey(curve) ? curve : null;
			}

			// The active tab is captured now, before the deferred callback runs, and that captured
			// tab is the one the restored editor opens in.
			TabItem workspace = m_ide.WindowManager.ActiveTab;

			// 1. load embedded work space layouts
			WorkspaceChainInfo chainInfo = null;
			var embeddedChainLayout = animCurveModuleNode.SelectSingleNode("WorkspaceChain");
			if (embeddedChainLayout != null)
			{
				chainInfo = new WorkspaceChainInfo("WorkspaceChain");
				chainInfo.LoadLayout(embeddedChainLayout);
			}

			// 2. open editor windows after the project layout has been restored
			IDE.OnCompleteLayoutRestoreDo(() =>
			{
			if (AnimCurve != null)
				{
					CreateEditor(workspace, false, null, chainInfo);
			}
			else
			{
				// The curve is missing, so cancel this module load attempt
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
			}
			});

		}
	}
}
