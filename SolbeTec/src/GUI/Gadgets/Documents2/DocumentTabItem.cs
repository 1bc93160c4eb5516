/*
 * Keeps a static registry of open document tabs, each tied to one resource and the Document opened
 * for it, and offers lookups and bulk closing over that registry. Init, run from the constructor,
 * binds the resource, opens or creates the Document, wires drag, drop-outside and
 * resource-deletion handling, sets label and tooltip, and only then adds the tab to the registry;
 * Destroy undoes the registration and the deletion subscription. Editing the tab label renames the
 * resource, and title changes raise OnLabelChanged with the owning TabControl and the tab. Tabs
 * showing a GMObject can also create events and open their script tabs in the same DocumentWindow.
 */
using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;

namespace SolbeTec.GUI.Gadgets.Documents2
{
    public class DocumentTabItem : TabItem
    {
        public delegate void TabCallback(TabControl _control, DocumentTabItem _docTab);
		public WeakEvent<TabCallback> OnLabelChanged = new WeakEvent<TabCallback>();

		internal bool OverriddenTabTitle;
		protected bool m_bHasTooltip;

		/// <summary>
		/// Shared by every instance: Init adds each new tab and Destroy removes it, so all static
		/// Find and Close methods see only tabs that are alive.
		/// </summary>
		private static readonly IList<DocumentTabItem> Tabs = new List<DocumentTabItem>();

		#region Properties

		public virtual SolbeTec.Resources.ResourceBase AssociatedResource { get; protected set; }

		public Document Document
		{
			get { return m_document; }
			protected set { m_document = value; }
		}

		public SolbeTec.Resources.ResourceBase LookupResource => AssociatedResource;

		internal object RestoreBookmark { get; set; }

		private Document m_document;
		#endregion

		#region Open/Close

		/// <summary>
		/// Matches on the Document's SourceFile by exact, case-sensitive string equality; the
		/// result is a lazy Where over the shared list, so enumerating it later reflects tabs added
		/// or destroyed since.
		/// </summary>
		public static IEnumerable<DocumentTabItem> FindAllDocumentTabs(string sourceFile)
		{
			if (string.IsNullOrEmpty(sourceFile))
				return null;
			if (Tabs != null)
				return Tabs.Where((_t) => _t.Document != null && _t.Document.SourceFile == sourceFile);
			return null;
		}

		/// <summary>
		/// Searches for a document with the associated resource. Aims for the first best match. If you want to select or search for a
		/// particular document, please use FindAllDocumentTabs to get all existing choices and then implement your own selection logic.
		/// </summary>
		/// <param name="_document"></param>
		/// <returns></returns>
		public static DocumentTabItem FindDocumentTab(string _document)
		{
			// A null or empty path returns null rather than matching tabs whose Document has no
			// source file.
			if (string.IsNullOrEmpty(_document))
				return null;
			if (Tabs != null)
				return Tabs.FirstOrDefault((_t) => _t.Document != null && _t.Document.SourceFile == _document);
			return null;
		}

		/// <summary>
		/// Searches for a document with the associated resource. Aims for the first best match. If you want to select or search for a
		/// particular document, please use FindAllDocumentTabs to get all existing choices and then implement your own selection logic.
		/// </summary>
		/// <param name="_res"></param>
		/// <param name="_searchType"></param>
		/// <param name="_bFullscreenOnly"></param>
		/// <param name="_targetWorkspace"></param>
		/// <returns>DocumentTabItem or null</returns>
		public static DocumentTabItem FindDocumentTab(SolbeTec.Resources.ResourceBase _res, eDocumentType _searchType = eDocumentType.None, bool _bFullscreenOnly = false, TabItem _targetWorkspace = null)
		{
			// Returns the first registered tab for the resource that passes the window filters, in
			// registration order.
			if (Tabs == null)
				return null;

			foreach (DocumentTabItem tab in Tabs)
			{
				if (_searchType == eDocumentType.None && tab.LookupResource == _res)
				{
					if (_bFullscreenOnly || _targetWorkspace != null)
					{
						DocumentWindow win = tab.GetParentWindow() as DocumentWindow;
						bool isFullscreen = win != null && win.IsFullscreen();

						// A fullscreen-only search skips tabs whose DocumentWindow is not
						// fullscreen; a workspace search accepts fullscreen tabs anywhere but
						// non-fullscreen tabs only inside the target workspace. For example, with
						// both filters set a non-fullscreen tab is skipped whatever its workspace.
						if (_bFullscreenOnly && !isFullscreen || _targetWorkspace != null && !isFullscreen && IDE.WindowManager.FindContainingWorkspace(tab) != _targetWorkspace)
						{
							continue;
						}
					}
					return tab;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns ALL tabs for a given resource or resourceID. Each matching tab is returned as a
		/// DocumentTabItem.
		/// </summary>
		/// <param name="_resId">Resource to find matching tabs for.</param>
		/// <param name="_searchType">Type of document tab to look for.</param>
		/// <returns>IEnumerator containing all matching Document Tabs for the resource. </returns>
		public static IEnumerable<DocumentTabItem> FindAllDocumentTabs(SolbeTec.Resources.ResourceBase _resId, eDocumentType _searchType = eDocumentType.None)
		{
			if (Tabs == null)
				return new List<DocumentTabItem>();

			return Tabs.Where(_tab => _resId.Equals(_tab.LookupResource));
		}
		public static void CloseTabs(SolbeTec.Resources.ResourceBase _resId, eDocumentType _searchType = eDocumentType.None, Action<bool> _onComplete = null)
		{
			// The list is copied first so that Destroy, which removes tabs from the shared list,
			// cannot disturb this loop.
			IList<DocumentTabItem> tabs = FindAllDocumentTabs(_resId, _searchType).ToList();
			if (!tabs.Any())
			{
				if (_onComplete != null)
				{
					_onComplete(false);
				}
				return;
			}

			// Counts down once per destroyed tab, so _onComplete(true) fires once, after the last
			// tab is gone; if none matched, _onComplete(false) fires at once instead.
			int destroyedCount = tabs.Count;

			foreach (DocumentTabItem tab in tabs)
			{
				tab.OnDestroyed.DoEveryTime((GUIBase a) =>
				{
					--destroyedCount;
					if (destroyedCount == 0 && _onComplete != null)
					{
						_onComplete(true);
					}
				});
				// Remove tab
				tab.TabControlGadget.CloseTab(tab);
			}
		}
		public static void CloseTabs(string _document, Action<bool> _onComplete = null)
		{
			// Same countdown as the resource overload, but tabs are chosen by exact SourceFile
			// match.
			IList<DocumentTabItem> tabs = FindAllDocumentTabs(_document).ToList();
			if (!tabs.Any())
			{
				if (_onComplete != null)
				{
					_onComplete(false);
				}
				return;
			}

			int destroyedCount = tabs.Count;

			foreach (DocumentTabItem tab in tabs)
			{
				tab.OnDestroyed.DoEveryTime((GUIBase a) =>
				{
					--destroyedCount;
					if (destroyedCount == 0 && _onComplete != null)
					{
						_onComplete(true);
					}
				});
				// Remove tab
				tab.TabControlGadget.CloseTab(tab);
			}
		}

		public static IEnumerable<DocumentTabItem> FindAllDocumentTabs(Func<DocumentTabItem, bool> _predicate)
		{
			if (Tabs == null)
				return new List<DocumentTabItem>();

			return Tabs.Where(_predicate);
		}
		#endregion

		#region Functions

		/// <summary>
		/// Marking the title as overridden makes later SetTabLabel calls return early, so a
		/// file-derived label cannot replace this one.
		/// </summary>
		public void SetTabTitle(string _localisedName, string _filename)
		{
            LocalisedLabel = _localisedName;
            SetToolTip(_filename);
			OverriddenTabTitle = true;

			if (OnLabelChanged != null)
			{
				OnLabelChanged.Throw(new object[]
				{
					TabControlGadget,
					this
				});
			}
		}

		public void AddContextMenuOptions(ContextMenu _contextmenu)
		{
			if (GetParentWindow() is DocumentWindow docWindow)
				docWindow.AddMenuOptions(_contextmenu);
		}
		#endregion

		#region Override GUIBase Functions

		public override void Destroy()
		{
			// Unregisters before base.Destroy so lookups stop returning this tab, and drops the
			// OnDeleted handler that Init attached, so a deleted resource no longer reaches this
			// tab.
			Tabs.Remove(this);

			if (AssociatedResource != null)
			{
				AssociatedResource.OnDeleted -= OnResourceDeleted;
				AssociatedResource = null;
			}

			base.Destroy();
		}
		#endregion

		public virtual void EnableTabTransfer(bool _bEnableTransfer)
		{
			AllowDrag = DragReceiveEvents = _bEnableTransfer;
		}

		protected void AddNewEvent(int _eventId, int _subEventId, SolbeTec.Resources.GMObject _collisionObj)
		{
			SolbeTec.Resources.GMObject targetObj = AssociatedResource as SolbeTec.Resources.GMObject;
			SolbeTec.Resources.GMEvent fEvent = targetObj.FindEvent(_eventId, _subEventId, _collisionObj);

			// With no existing event, creation waits for the script language dialog's callback;
			// the new event may get a default comment file written through a source control action
			// before its tab is opened.
			if (fEvent == null)
			{
				IDE.ScriptLangSelect.ShowDialog(() =>
				{
					fEvent = targetObj.adapter<GMObjectAdapter>().AddNewEvent(_eventId, _subEventId, _collisionObj, null);

					bool createDefaultComment = PreferencesManager.Get<bool>("machine.Object Editor.showdefaulthelp");
					string defaultText = PreferencesManager.Get<string>("machine.Object Editor.defaultcomment");

					if (createDefaultComment && !fEvent.isDnD)
					{
						SourceControlAction sca = new SourceControlAction("SourceControlAction:SaveModel");
						string codePath = fEvent.adapter<GMEventAdapter>().GetCodePath();
						sca.AddNewTextFile(codePath, defaultText);
						sca.End();
					}

					OpenEventScriptTab(fEvent);
				}, null, this);
			}
			else OpenEventScriptTab(fEvent);
		}

		private void OpenEventScriptTab(SolbeTec.Resources.GMEvent evnt)
		{
			SolbeTec.Resources.GMObject targetObj = AssociatedResource as SolbeTec.Resources.GMObject;
			// Does nothing unless this tab shows a GMObject, the event is non-null and the tab
			// sits in a DocumentWindow.
			if (targetObj == null || evnt == null || GetParentWindow() is not DocumentWindow prntWin) return;

			// An already open tab for the event in this window is reused; otherwise a new one is
			// opened there, and either way it is activated.
			DocumentTabItem fTab = prntWin.FindDocumentTab(evnt);
			if (fTab == null)
			{
				evnt.adapter<GMEventAdapter>().GetCodePath();
				fTab = prntWin.OpenDocumentTab(evnt);
			}

			fTab.ActivateTab();
		}

		protected DocumentTabItem(ResourceBase _resource)
		{
			Init(_resource);
		}

		protected void Init(ResourceBase resource)
		{
			// A null resource throws, so every registered tab has a resource until Destroy clears
			// it.
			if (resource == null)
			{
				throw new ArgumentNullException(nameof(resource));
			}

			AssociatedResource = resource;

			// The Document comes from the manager, which returns an already open one for the
			// resource or a new one.
			Document = DocumentManager.OpenExistingOrNew(resource);

			StyleName = "code_tab_item";
			this.ButtonDown.StyleName = "active_code_tab_item";

			AllowDrag = true;
			DragReceiveEvents = true;

			// Dropping the tab outside any desktop moves it into a new editor desktop.
			OnGadgetDroppedOutsideDesktop.DoEveryTime((int _mx, int _my) =>
			{
				DocumentWindow.CreateNewEditorDesktop(this);
			});

			// Paired with the removal in Destroy; when the resource is deleted, OnResourceDeleted
			// closes this tab through its TabControl.
			resource.OnDeleted += OnResourceDeleted;

			m_bHasTooltip = true;
			AssociateWithResource(this, AssociatedResource);

			SetEventTabLabel();

			if (string.IsNullOrEmpty(this.Label))
				SetTabLabel(this.Document.SourceFile);
			if (this.Document != null) SetToolTip(this.Document.SourceFile);

			// Registration comes last, so a tab whose Init throws is never findable.
			Tabs.Add(this);
		}

		public override void CreateLabel()
		{
			base.CreateLabel();

			LabelGadget?.OnEditComplete.DoEveryTime(OnLabelEdit);
		}

		protected virtual void OnResourceDeleted(object _sender)
		{
			TabControlGadget?.CloseTab(this);
		}
		protected void SetEventTabLabel()
		{
            this.Label = "Code";
		}

		protected void SetTabLabel(string _docFilename)
		{
			// A null name or a title set through SetTabTitle leaves the label untouched.
			if (_docFilename == null || OverriddenTabTitle)
				return;

			string docFilename = Core.Utils.RalvoVel.GetFileNameWithoutExtension(_docFilename);

			string ex = Core.Utils.RalvoVel.GetExtension(_docFilename);

			string resourceName = AssociatedResource?.name;
			if (resourceName != null && resourceName.Equals(docFilename, StringComparison.OrdinalIgnoreCase))
				docFilename = resourceName;

			this.Label = _docFilename;
			SetEventTabLabel();
			SetToolTip(_docFilename);

			AllowEditTitle = true;

			if (OnLabelChanged != null)
			{
				OnLabelChanged.Throw(new object[]
				{
					TabControlGadget,
					this
				});
			}
		}

		protected void SetToolTip(string _docFilename)
		{
			if (m_bHasTooltip)
			{
				string path = _docFilename;
				// Strips the project directory token plus the one separator after it, so
				// "${project_dir}/scripts/a.gml" shows as "scripts/a.gml".
				if (path.StartsWith($"${{project_dir}}"))
					path = path.Substring($"${{project_dir}}".Length + 1);
				ToolTipCaption = path;
			}
		}

		private void OnLabelEdit(string _text, string _oldCaption)
		{
			ResourceBase resource = AssociatedResource;

			// Everything after the last dot is treated as an extension and dropped, then one
			// leading "*" is removed; "*player.gml" becomes "player".
			int lastIndexOfDot = _text.LastIndexOf('.');
			string newName = _text;

			if (lastIndexOfDot != -1)
				newName = _text.Substring(0, lastIndexOfDot);

			if (newName.StartsWith(@"*"))
				newName = newName.Substring(1, newName.Length - 1);

			if (resource != null)
			{
				string oldResourceName = resource.name;
				resource.name = newName;
				// If the resource's name is unchanged after assignment, the old caption is put
				// back on the label.
				if (resource.name == oldResourceName)
				{
					LabelGadget.Caption = _oldCaption;
				}
			}
		}

		protected void AssociateWithResource(DocumentTabItem _tab, ResourceBase resController)
		{
		}
	}
}
