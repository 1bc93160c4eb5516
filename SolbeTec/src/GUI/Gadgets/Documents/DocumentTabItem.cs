/*
 * Represents an editor tab that ties an open document to a resource, and optionally to an inner
 * sub-resource such as an event. A static registry of live tabs lets the static finders look tabs
 * up by file path, resource or id, and lets CloseTabs close them in batches. Init registers the
 * tab, subscribes to the resource's delete and change notifications and derives DocumentType from
 * the resource's exact runtime type. Destroy reverses those steps. The Document setter moves the
 * rename listener onto the new DocumentRef, and the label methods keep tab label, tooltip and
 * resource name in step. AddMenuOptions builds a context menu whose entries depend on the document
 * type and on whether the parent window is fullscreen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets.TextEditor;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using ExecutableCommandFramework = SolbeTec.Resources.ExecutableCommandFramework;

namespace SolbeTec.GUI.Gadgets.Documents
{
	public class DocumentTabItem : TabItem
	{
		/// <summary>
		/// Marks the title as overridden after setting it, so later SetTabLabel calls triggered by
		/// document renames leave this label alone.
		/// </summary>
		public void SetTabTitle(string _localisedName, string _filename)
		{
			LocalisedLabel = _localisedName;

			SetToolTip(_filename);

			OverriddenTabTitle = true;

			if (OnLabelChanged.HasListeners)
				OnLabelChanged.Throw(TabControlGadget, this);
		}

		/// <summary>
		/// Once true, SetTabLabel returns early; nothing in this class sets it back to false.
		/// </summary>
		internal bool		OverriddenTabTitle;
		/// <summary>
		/// Gates SetToolTip; this class never sets it to true, so a tooltip appears only if a
		/// derived type enables it.
		/// </summary>
		protected bool		m_bHasTooltip;

		public virtual ResourceBase AssociatedResource
		{
			get;
			protected set;
		}

		/// <summary>
		/// The inner resource inside AssociatedResource, such as an object event, an extension
		/// function or a room instance; LookupResource prefers it.
		/// </summary>
		public virtual ResourceBase SubResource
		{
			get;
			protected set;
		}

		private DocumentRef		m_document = null;
		public DocumentRef Document
		{
			get
			{
				return m_document;
			}
			// Unhooks SetTabLabel from the old document before switching, so a replaced
			// DocumentRef can no longer relabel this tab; assigning null only detaches.
			protected set
			{
				if (m_document != null)
					m_document.DocumentRenamed.Remove(SetTabLabel);

				m_document = value;

				if (m_document != null)
					m_document.DocumentRenamed.DoEveryTime(SetTabLabel);
			}
		}

		/// <summary>
		/// For an object event tab this yields the GMEvent; for a script tab with no sub-resource
		/// it yields the GMScript itself.
		/// </summary>
		public ResourceBase LookupResource => SubResource ?? AssociatedResource;

		public eContentType ContentType
		{
			get;
			set;
		}

		public eDocumentType DocumentType
		{
			get;
			protected set;
		}

		internal object RestoreBookmark { get; set; }

		/// <summary>
		/// Returns null for a null or empty path, while the resource overloads return an empty
		/// list. The query is lazy and reads the live registry when enumerated.
		/// </summary>
		public static IEnumerable<DocumentTabItem> FindAllDocumentTabs(string _document)
		{
			if (string.IsNullOrEmpty(_document))
				return null;

			// Collapsing the project_dir macro lets an expanded path match a DocumentFile held in
			// collapsed form; the comparison below is exact and case-sensitive.
			_document = MacroExpansion.Collapse("project_dir", _document);

			return Tabs?.Where(_t => _t.Document != null && _t.Document.DocumentFile == _document);
		}
		
		public static DocumentTabItem FindDocumentTab(string _document)
		{
			if (string.IsNullOrEmpty(_document))
				return null;

			_document = MacroExpansion.Collapse("project_dir", _document);

			return Tabs?.FirstOrDefault(_t => _t.Document != null && _t.Document.DocumentFile == _document);
		}

		/// <summary>
		/// A document type of None on either side acts as a wildcard. A tab qualifies only if its
		/// parent is a DocumentWindow that is not chained under another window.
		/// </summary>
		public static DocumentTabItem FindDocumentTab(ResourceBase _res, eDocumentType _searchType = eDocumentType.None, bool _bFullscreenOnly = false, TabItem _targetWorkspace = null)
		{
			if (Tabs == null)
				return null;
			
			foreach (DocumentTabItem tab in Tabs)
			{
				if (_searchType == eDocumentType.None ||
				    tab.DocumentType == eDocumentType.None ||
				    _searchType == tab.DocumentType)
				{
					if (tab.LookupResource == _res)
					{
						DocumentWindow tabWindow = tab.GetParentWindow() as DocumentWindow;
						
						if (IDE.WindowManager.GetChainLinkParent(tabWindow) == null && tabWindow != null)
						{
							// A fullscreen-only search skips tabs in non-fullscreen windows. A
							// workspace search skips non-fullscreen tabs in other workspaces,
							// while fullscreen tabs pass whatever their workspace.
							if (_bFullscreenOnly || _targetWorkspace != null)
							{
								bool bIsFullscreen = tabWindow != null && tabWindow.IsFullscreen();
								
								if (!bIsFullscreen && _bFullscreenOnly)
									continue;
								else if (_targetWorkspace != null && !bIsFullscreen && IDE.WindowManager.FindContainingWorkspace(tab) != _targetWorkspace)
									continue;
							}
							
							return tab;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Unlike the ResourceBase overload, this skips the chain-link check and asks for the
		/// parent window only when a fullscreen or workspace filter is given.
		/// </summary>
		public static DocumentTabItem FindDocumentTab(Guid _resId, eDocumentType _searchType = eDocumentType.None, bool _bFullscreenOnly = false, TabItem _targetWorkspace = null)
		{
			if (Tabs == null)
				return null;
			
			foreach (DocumentTabItem tab in Tabs)
			{
				if (_searchType == eDocumentType.None ||
				    tab.DocumentType == eDocumentType.None ||
				    _searchType == tab.DocumentType)
				{
					if (_resId.Equals(tab.LookupResource))
					{
						if (_bFullscreenOnly || _targetWorkspace != null)
						{
							DocumentWindow tabWindow = tab.GetParentWindow() as DocumentWindow;
							bool bIsFullscreen = tabWindow != null && tabWindow.IsFullscreen();
							
							if (!bIsFullscreen && _bFullscreenOnly)
								continue;
							else if (_targetWorkspace != null && !bIsFullscreen && IDE.WindowManager.FindContainingWorkspace(tab) != _targetWorkspace)
								continue;
						}
						
						return tab;
					}
				}
			}

			return null;
		}
		
		/// <summary>
		/// Lazy over the registry, so callers that close tabs must copy the result first.
		/// </summary>
		public static IEnumerable<DocumentTabItem> FindAllDocumentTabs(ResourceBase _resId, eDocumentType _searchType = eDocumentType.None)
		{
			if (Tabs == null)
				return new List<DocumentTabItem>();

			return Tabs.Where(_tab => 
			{
				if (_searchType == eDocumentType.None ||
				    _tab.DocumentType == eDocumentType.None ||
				    _searchType == _tab.DocumentType)
					if (_resId.Equals(_tab.LookupResource))
						return true;

				return false;
			});
		}

		public static void CloseTabs(ResourceBase _resId, eDocumentType _searchType = eDocumentType.None, Action<bool> _onComplete = null)
		{
			// Copied with ToList because closing a tab runs Destroy, which removes it from Tabs
			// and would break a live enumeration.
			var found = FindAllDocumentTabs(_resId, _searchType).ToList();
			
			if (!found.Any())
			{
				_onComplete?.Invoke(false);
				return;
			}
			
			// Shared countdown captured by every OnDestroyed handler. With three tabs it goes 3,
			// 2, 1, 0, and _onComplete(true) fires at zero, only after every found tab was
			// destroyed.
			int destroyedCount = found.Count;
			
			foreach (var tab in found)
			{
				tab.OnDestroyed.DoEveryTime(delegate
				{
					if (--destroyedCount == 0)
						_onComplete?.Invoke(true);
				});
				
				tab.TabControlGadget.CloseTab(tab);
			}
		}

		public static void CloseTabs(string _document, Action<bool> _onComplete = null)
		{
			// The path finder returns null for an empty path; that is turned into an empty
			// sequence so _onComplete(false) still runs.
			var found = (FindAllDocumentTabs(_document) ?? Enumerable.Empty<DocumentTabItem>()).ToList();

			if (!found.Any())
			{
				_onComplete?.Invoke(false);
				return;
			}

			int destroyedCount = found.Count;

			foreach (var tab in found)
			{
				tab.OnDestroyed.DoEveryTime(delegate
				{
					if (--destroyedCount == 0)
						_onComplete?.Invoke(true);
				});

				tab.TabControlGadget.CloseTab(tab);
			}
		}

		public static IEnumerable<DocumentTabItem> FindAllDocumentTabs(Func<DocumentTabItem, bool> _predicate)
		{
			if (Tabs == null)
				return new List<DocumentTabItem>();

			return Tabs.Where(_predicate);
		}

		/// <summary>
		/// Does nothing when the tab is not hosted in a DocumentWindow.
		/// </summary>
		public void AddContextMenuOptions(ContextMenu _contextmenu)
		{
			DocumentWindow win = GetParentWindow() as DocumentWindow;

			if (win != null)
				win.AddMenuOptions(_contextmenu);
		}

		/// <summary>
		/// Undoes each subscription made in Init and the Document setter before base teardown, so
		/// no resource, document or language event can reach a destroyed tab.
		/// </summary>
		public override void Destroy()
		{
			Tabs.Remove(this);

			if (AssociatedResource != null)
			{
				AssociatedResource.OnDeleted -= OnResourceDeleted;
				AssociatedResource.StopWatchingForChange(OnResourceChanged);

				AssociatedResource = null; // setting to null as we may have cached functions using this resource
			}

			if (m_document != null)
			{
				m_document.DocumentRenamed.Remove(SetTabLabel);
				m_document.RemoveThisReference();
			}
			
			// Removes UpdateLocalisation from the language event only if SetEventTabLabel had
			// attached it.
			ListenForLanguageChange = false;

			base.Destroy();
		}

		/// <summary>
		/// Dragging the tab out and receiving dropped tabs are always switched together.
		/// </summary>
		public virtual void EnableTabTransfer(bool _bEnableTransfer)
		{
			AllowDrag = DragReceiveEvents = _bEnableTransfer;
		}

		/// <summary>
		/// Builds a checkbox submenu with one entry per shader type. HLSL9 is left out, and Gmsl11
		/// appears only when the current user passes the CanRunPlatform check. The entry whose enum
		/// name equals the shader's current type is pre-checked.
		/// </summary>
		public MenuEntry AddShaderTypeMenu(GMShader _shader, ContextMenu _menu, Action<eShaderType> _setCallback)
		{
			string currentType			= _shader.type.ToString();
			ContextMenu shaderTypes		= new ContextMenu();

			Action<eShaderType> changedCallback = null;

			foreach (var value in Enum.GetValues(typeof(eShaderType)))
			{
				var thisType = (eShaderType)value;

				// Skip hlsl9 as its not supported.
				if (thisType == eShaderType.HLSL9)
					continue;

				if (thisType == eShaderType.Gmsl11 && !IDE.CurrentUser.CanRunPlatform("ps4"))
					continue;

				var buttonStr = thisType.ToString();

				shaderTypes.AddLocalisedCheckBoxEntry("ShaderType_" + buttonStr, currentType == buttonStr, delegate(bool _value)
				{
					if (_value)
					{
						_shader.type = thisType;
						changedCallback?.Invoke(thisType);
					}
				});
			}

			// Assigned after the loop, but the entry delegates read this captured variable when
			// clicked, so they still invoke _setCallback, or nothing when it is null.
			changedCallback = _setCallback;
			return _menu.AddLocalisedSubMenuEntry("Shader_ChangeShaderType", shaderTypes);
		}

		/// <summary>
		/// Adds sections in a fixed order: the shader type submenu for shader documents, then
		/// restore-to-workspace when fullscreen, then object and event entries for event documents.
		/// bIsEmpty decides whether a separator goes before a section.
		/// </summary>
		public void AddMenuOptions(ContextMenu _menu)
		{
			if (DocumentType == eDocumentType.FragmentShader || DocumentType == eDocumentType.VertexShader)
			{
				if (AssociatedResource != null)
				{
					if (AssociatedResource is GMShader shader)
						AddShaderTypeMenu(shader, _menu, null);
				}
			}

			DocumentWindow docWin = GetParentWindow() as DocumentWindow;

			bool bIsEmpty = (_menu.EntryCount == 0);

			if (docWin != null && docWin.IsFullscreen())
			{
				if (!bIsEmpty)
					_menu.AddSeparator();

				bIsEmpty = true;

				// The entry is inactive unless a RestoreBookmark exists. The tab closes and the
				// bookmark is restored only after the resource saves successfully.
				_menu.AddLocalisedEntry("CodeWindow_RestoreToWorkspace", delegate
				{
					if (RestoreBookmark != null)
					{
						// The resource and bookmark are copied to locals because the save finishes
						// later. By then RestoreBookmark has been cleared below, and Destroy nulls
						// AssociatedResource.
						ResourceBase resCap = AssociatedResource;
						if (resCap != null)
						{
							object bm = RestoreBookmark;

							IDE.SaveSelectedResources(new List<ResourceBase>() { resCap }, delegate(bool _saveSuccess, Exception _serialiseException)
							{
								if (_saveSuccess)
								{
									CloseTab();
									Command.execute("restore_bookmark", bm);
								}
							});

							RestoreBookmark = null;
						}
					}
				}).Active = RestoreBookmark != null;
			}

			if (DocumentType == eDocumentType.Event)
			{
				GMObject obj = AssociatedResource as GMObject;
				if (obj != null)
				{
					if (!bIsEmpty)
						_menu.AddSeparator();

					// Objects from the current project open in their editor; objects from any
					// other project are shown in the inspector instead.
					if (AssociatedResource.project == ProjectInfo.Current)
						_menu.AddLocalisedEntry("CodeWindow_GotoObject", delegate
						{
							ResourcesHelper.OpenResourceEditor(AssociatedResource);
						});
					else
						_menu.AddLocalisedEntry("CodeWindow_InspectObject", delegate
						{
							InspectorManager.InspectSingle(AssociatedResource);

						});

					// FindInheritedEvent walks up to the parent that defines the same event and
					// reports it through parentObj. A parent from another project marks the event
					// as a prefab parent.
					GMEvent thisEvent = obj.eventList.Find(_ev => _ev == SubResource);
					GMEvent inheritedEvent = obj.FindInheritedEvent(thisEvent, out GMObject parentObj);
					bool isPrefabParent = parentObj != null && obj.project != parentObj.project;

					_menu.AddLocalisedEntry("CodeWindow_OpenInheritedEvent", delegate
					{
						if (inheritedEvent != null)
						{
							// In fullscreen the inherited event opens as a tab in this window,
							// reusing an existing one. Otherwise the object editor opens, but only
							// for parents in the same project, which matches the Active condition
							// below.
							if (docWin.IsFullscreen())
							{
								DocumentTabItem inheritedDoc = docWin.FindDocumentTab(inheritedEvent, eDocumentType.None, -1);

								if (inheritedDoc == null)
								{
									string eventDocPath = inheritedEvent.GetFullCodePath();
									inheritedDoc = docWin.OpenDocumentTab(parentObj, inheritedEvent, eventDocPath, -1, false, isPrefabParent);
								}

								inheritedDoc.ActivateTab();
							}
							else if (!isPrefabParent)
							{
								Command.execute("open_object_editor", parentObj, inheritedEvent);
							}
						}
					}).Active = (inheritedEvent != null && (!isPrefabParent || docWin.IsFullscreen()));
				}

				// The add-event submenu is offered only in fullscreen, and not when the event's
				// project differs from the current one. The early return ends the menu there.
				if (docWin != null && docWin.IsFullscreen())
				{
					// Don't show further options if event is in a prefab
					if (SubResource?.project != null && SubResource.project != ProjectInfo.Current)
						return;

					ContextMenu eventsMenu = ResourceMenuHelper.BuildObjectEventsContextMenu(this, delegate (int _eventId, int _subEventId, GMObject _collisionObjId)
					{
						AddNewEvent(_eventId, _subEventId, _collisionObjId);
					});
					_menu.AddLocalisedSubMenuEntry("CodeWindow_AddEvent", eventsMenu);

					// The events submenu is rebuilt on every call and is detached from its parent
					// when the context menu goes inactive.
					_menu.OnActiveStateChange.DoEveryTime(delegate (bool _active)
					{
						if (!_active)
							eventsMenu.RemoveFromParent();
					});
				}
			}
		}

		/// <summary>
		/// An existing event just opens its tab. A missing one is created in the language dialog's
		/// callback, which may first write a default header file through a source control action
		/// when the preference is on and the event is not drag-and-drop. The tab opens afterwards.
		/// </summary>
		protected void AddNewEvent(int _eventId, int _subEventId, GMObject _collisionObj)
		{
			GMObject obj = AssociatedResource as GMObject;
			GMEvent evnt = obj.FindEvent(_eventId, _subEventId, _collisionObj);

			if (evnt == null)
			{
				IDE.ScriptLangSelect.ShowDialog(delegate ()
				{
					evnt = obj.AddNewEvent(_eventId, _subEventId, _collisionObj);

					bool bAddHeader = PreferencesManager.Get<bool>("machine.Object Editor.showdefaulthelp", false);
					string header = PreferencesManager.Get<string>("machine.Object Editor.defaultcomment", false);

					if (bAddHeader && !evnt.isDnD)
					{
						SourceControlAction action = new SourceControlAction("SourceControlAction:SaveModel");
						string filename = evnt.GetFullCodePath((string)null);
						action.AddNewTextFile(filename, header);
						action.End(true);
					}

					OpenEventScriptTab(evnt);
				}, null, this, false);
			}
			else
			{
				OpenEventScriptTab(evnt);
			}
		}

		/// <summary>
		/// Does nothing unless the tab belongs to a GMObject, the event exists and the parent is a
		/// DocumentWindow. An existing tab for the event is reused before a new one is opened.
		/// </summary>
		private void OpenEventScriptTab(GMEvent evnt)
		{
			GMObject obj = AssociatedResource as GMObject;
			DocumentWindow parent = GetParentWindow() as DocumentWindow;

			if (obj == null || evnt == null || parent == null)
				return;

			DocumentTabItem docTab = parent.FindDocumentTab(evnt, eDocumentType.None, -1);

			if (docTab == null)
			{
				string eventDocPath = evnt.GetFullCodePath((string)null);
				docTab = parent.OpenDocumentTab(obj, evnt, eventDocPath, -1, false, false);
			}

			docTab.ActivateTab();
		}

		public delegate void TabCallback(TabControl _control, DocumentTabItem _docTab);

		/// <summary>
		/// Raised with the owning tab control and this tab when the label is set by SetTabTitle,
		/// SetTabLabel or a language update.
		/// </summary>
		public WeakEventStruct<TabCallback> OnLabelChanged = new WeakEventStruct<TabCallback>();

		/// <summary>
		/// Registry shared by all instances; Init adds and Destroy removes. It keeps insertion
		/// order, so the single-result finders return the earliest-created match.
		/// </summary>
		static readonly IList<DocumentTabItem> Tabs = new List<DocumentTabItem>();

		protected DocumentTabItem(ResourceBase _resource, ResourceBase _subRes)
		{
			Init(_resource, _subRes);
		}

		/// <summary>
		/// The resource fields are set first because the DocumentType mapping and SetEventTabLabel
		/// read them.
		/// </summary>
		protected void Init(ResourceBase _resource, ResourceBase _subRes)
		{
			AssociatedResource = _resource;
			SubResource = _subRes;

			StyleName = "code_tab_item";
			ButtonDown.StyleName = "active_code_tab_item";

			AllowDrag = true;
			DragReceiveEvents = true;

			// Dropping the tab outside any desktop moves it into a newly created editor desktop.
			OnGadgetDroppedOutsideDesktop.DoEveryTime(delegate (int _mx, int _my)
			{
				DocumentWindow.CreateNewEditorDesktop(this);
			});

			// DocumentType is mapped by exact type, so subclasses of these resource types do not
			// match. A GMRoom with a GMRInstance sub-resource becomes InstanceCreationCode, and
			// with none becomes RoomCreationCode. A GMRoomUI without an instance, and unlisted
			// types such as GMShader, leave DocumentType unchanged.
			if (_resource != null)
			{
				_resource.OnDeleted += OnResourceDeleted;
				_resource.StartWatchingForChange(OnResourceChanged);

				if (AssociatedResource.GetType() == typeof(GMObject))
					DocumentType = eDocumentType.Event;
				else if (AssociatedResource.GetType() == typeof(GMScript))
					DocumentType = eDocumentType.Script;
				else if (AssociatedResource.GetType() == typeof(GMTimeline))
					DocumentType = eDocumentType.TimelineMoment;
				else if (AssociatedResource.GetType() == typeof(GMRoom))
				{
					if (SubResource?.GetType() == typeof(GMRInstance))
						DocumentType = eDocumentType.InstanceCreationCode;
					else
						DocumentType = eDocumentType.RoomCreationCode;
				}
				else if (AssociatedResource.GetType() == typeof(GMNotes))
					DocumentType = eDocumentType.Note;
				else if (AssociatedResource.GetType() == typeof(GMExtension))
					DocumentType = eDocumentType.ExtensionFunction;
				else if (AssociatedResource.GetType() == typeof(GMRoomUI))
				{
					if (SubResource?.GetType() == typeof(GMRInstance))
						DocumentType = eDocumentType.InstanceCreationCode;
				}
			}

			Tabs.Add(this);

			SetEventTabLabel();
		}

		/// <summary>
		/// Hooks the inline label editor's completion to OnLabelEdit, so editing the tab title
		/// renames the resource.
		/// </summary>
		public override void CreateLabel()
		{
			base.CreateLabel();

			if (eso != null)
				eso.OnEditComplete.DoEveryTime(OnLabelEdit);
		}

		/// <summary>
		/// On a rename, recomputes Document.DocumentFile from the looked-up resource's new path for
		/// each document type. Extension functions keep their path. A shader type change refreshes
		/// the text editor's shader definitions for the current file.
		/// </summary>
		private void OnResourceChanged(object _sender, string _propertyname)
		{
			if (_propertyname == "name")
			{
				switch (DocumentType)
				{
					case eDocumentType.ExtensionFunction:
						break;

					case eDocumentType.Script:
						// The cast uses LookupResource, so for event and instance documents it is
						// the sub-resource, not the owning object or room, that supplies the path.
						Document.DocumentFile = (LookupResource as GMScript).GetFullScriptPath((string)null);
						break;

					case eDocumentType.Note:
						Document.DocumentFile = (LookupResource as GMNotes).GetFullNotesPath((string)null);
						break;

					case eDocumentType.VertexShader:
						Document.DocumentFile = (LookupResource as GMShader).GetFullVertexPath((string)null);
						break;

					case eDocumentType.FragmentShader:
						Document.DocumentFile = (LookupResource as GMShader).GetFullFragmentPath((string)null);
						break;

					case eDocumentType.Event:
						Document.DocumentFile = (LookupResource as GMEvent).GetFullCodePath((string)null);
						break;

					case eDocumentType.SequenceTrackEvent:
						Document.DocumentFile = (LookupResource as GMEvent).GetFullCodePath((string)null);
						break;

					case eDocumentType.TimelineMoment:
						Document.DocumentFile = (LookupResource as GMEvent).GetFullCodePath((string)null);
						break;

					case eDocumentType.RoomCreationCode:
						Document.DocumentFile = (LookupResource as GMRoom).GetFullCreationCodePath("${project_dir}", (string)null);
						break;

					case eDocumentType.InstanceCreationCode:
						Document.DocumentFile = (LookupResource as GMRInstance).GetFullCreationCodePath("${project_dir}", (string)null);
						break;
				}
			}
			else if (_propertyname == "type" && LookupResource.GetType() == typeof(GMShader))
			{
				TextEditorManager.UpdateShaderCodeDefinition(LookupResource as GMShader, Document.DocumentFile);
			}
		}

		/// <summary>
		/// Text tabs get a TextEditorPanel that links back to this tab and carries a status bar.
		/// Other tabs use the base panel with styling off, whatever _applyStyle says.
		/// </summary>
		protected override void CreateTabPanel(bool _applyStyle = true)
		{
			if (this is TextDocumentTabItem)
			{
				var panel = new TextEditor.TextEditorPanel();
				panel.AssociatedTab = this;
				TabPanel = panel;
				panel.AddStatusBar();
			}
			else
				base.CreateTabPanel(false);
		}

		/// <summary>
		/// Skipped when the tab is no longer in a tab control.
		/// </summary>
		protected virtual void OnResourceDeleted(object _sender)
		{
			if (TabControlGadget != null)
				TabControlGadget.CloseTab(this);
		}

		private bool m_bLanguageChangeAttached = false;

		/// <summary>
		/// Subscribes or unsubscribes only on a real change of value, so SetEventTabLabel can set
		/// it to true on every relabel without adding duplicate handlers.
		/// </summary>
		private bool ListenForLanguageChange
		{
			get
			{
				return m_bLanguageChangeAttached;
			}
			set
			{
				if (value != m_bLanguageChangeAttached)
				{
					if (value)
						Language.OnLanguageUpdated.DoEveryTime(UpdateLocalisation);
					else
						Language.OnLanguageUpdated.Remove(UpdateLocalisation);

					m_bLanguageChangeAttached = value;
				}
			}
		}

		/// <summary>
		/// Unlike the other label paths, this notifies without first checking HasListeners.
		/// </summary>
		private void UpdateLocalisation()
		{
			SetEventTabLabel();
			OnLabelChanged.Throw(TabControlGadget, this);
		}

		/// <summary>
		/// Object event tabs get the localised short event name and start following language
		/// changes. Extension function tabs get the function's name. Other tabs keep their label.
		/// The break leaves only the inner loop.
		/// </summary>
		protected void SetEventTabLabel()
		{
			if (AssociatedResource is GMObject)
			{
				GMEvent evnt = SubResource as GMEvent;
				if (evnt != null)
				{
					Label = ResourcesHelper.GetLocalisedShortName(evnt);
					ListenForLanguageChange = true;
					return;
				}
			}
			else if (AssociatedResource is GMExtension)
			{
				GMExtension extension = AssociatedResource as GMExtension;
				if (extension != null)
				{
					foreach (GMExtensionFile file in extension.files)
					{
						foreach (GMExtensionFunction func in file.functions)
						{
							if (func == SubResource)
							{
								this.Label = func.name;
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// For "${project_dir}/scripts/Foo/foo.gml" with resource name "Foo", the name "foo"
		/// matches ignoring case, so "Foo" is used. The extension is appended unless DocumentType
		/// is None. Event and extension labels are then re-applied over this.
		/// </summary>
		protected void SetTabLabel(string _docFilename)
		{
			if (_docFilename == null || OverriddenTabTitle)
				return;

			string label = RalvoVel.GetFileNameWithoutExtension(_docFilename);
			string extension = RalvoVel.GetExtension(_docFilename);

			string sub_res_name = AssociatedResource?.name;

			if (sub_res_name != null
			&& sub_res_name.Equals(label, StringComparison.OrdinalIgnoreCase))
			{
				label = sub_res_name;
			}

			this.Label = (DocumentType == eDocumentType.None) ? label : label + extension;

			SetEventTabLabel();

			SetToolTip(_docFilename);

			// Title editing is switched on only for these file-backed types, and it is never
			// switched off here.
			if (DocumentType == eDocumentType.Script 
			 || DocumentType == eDocumentType.Note 
			 || DocumentType == eDocumentType.FragmentShader
			 || DocumentType == eDocumentType.VertexShader)
			{
				AllowEditTitle = true;
			}

			if (OnLabelChanged.HasListeners)
				OnLabelChanged.Throw(TabControlGadget, this);
		}

		/// <summary>
		/// Removes the macro plus the separator after it: "${project_dir}/scripts/a.gml" becomes
		/// "scripts/a.gml".
		/// </summary>
		protected void SetToolTip(string _docFilename)
		{
			if (m_bHasTooltip)
			{
				string tooltipCap = _docFilename;
				if (tooltipCap.StartsWith("${project_dir}"))
					tooltipCap = tooltipCap.Substring("${project_dir}".Length + 1);

				ToolTipCaption = tooltipCap;
			}
		}

		/// <summary>
		/// "*Foo.gml" becomes "Foo", and "my.file.gml" becomes "my.file", since only the last
		/// extension and one leading asterisk are removed.
		/// </summary>
		private void OnLabelEdit(string _text, string _oldCaption)
		{
			ResourceBase updateResource = this.AssociatedResource;

			// Remove the extended filetype from the label
			int lastPeriodPosition = _text.LastIndexOf('.');
			string withoutExtensionFileName = _text;
			if (lastPeriodPosition != -1)
				withoutExtensionFileName = _text.Substring(0, lastPeriodPosition);

			if (withoutExtensionFileName.StartsWith("*"))
				withoutExtensionFileName = withoutExtensionFileName.Substring(1, withoutExtensionFileName.Length - 1);

			if (updateResource != null)
			{
				var save_name = updateResource.name;

				updateResource.name = withoutExtensionFileName;
				// If the resource name did not change, revert the edit and exit
				if (updateResource.name == save_name)
				{
					eso.Caption = _oldCaption;
				}
			}
		}

		/// <summary>
		/// Links the tab's document to resController. Each document update raises a "document"
		/// change on this tab's SubResource, or on resController if there is none. Closing a dirty
		/// current-project document runs its save commands unless changes are being discarded.
		/// Closing, or deleting the resource, removes all three handlers.
		/// </summary>
		protected void AssociateWithResource(DocumentTabItem _tab, ResourceBase resController)
		{
			if (resController != null)
			{
				if (resController == null)
				{
					YYDebug.BreakDebugger("Cannot associate document with weird resource");
				}
				else
				{
					DocumentRef document = _tab.Document;

					DocumentRef.DocumentClosedDelegate docClosedDel = null;
					DocumentRef.DocumentUpdatedDelegate docModDelegate = null;
					DeleteEventCallback resourceDeleted = null;

					// Nulls the captured references after unhooking; the null check then makes any
					// later call a no-op.
					Action ClearDelegates = delegate
					{
						if (document != null)
						{
							document.DocumentUpdated.Remove(docModDelegate);
							document.DocumentClosed.Remove(docClosedDel);
							resController.OnDeleted -= resourceDeleted;

							resController = null;
							document = null;
						}
					};

					docModDelegate = delegate (string a)
					{
						(SubResource ?? resController).Throw_Change("document");
					};

					docClosedDel = delegate (DocumentRef a)
					{
						if (resController.isDirty && resController?.project == ProjectInfo.Current && !IDE.DiscardChanges)
						{
							ExecutableCommandFramework.Runner.RunSequence(resController.adapter<IDEResourceAdapter>()?.GetSaveCommands());
						}

						ClearDelegates();
					};

					resourceDeleted = delegate (ResourceBase _o)
					{
						ClearDelegates();
					};

					document.DocumentUpdated.DoEveryTime(docModDelegate);
					document.DocumentClosed.DoEveryTime(docClosedDel);
					resController.OnDeleted += resourceDeleted;
				}
			}
		}
	}
}
