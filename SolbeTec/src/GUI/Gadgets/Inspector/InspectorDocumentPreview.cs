/*
 * Shows a read-only preview of the file path bound through the inspector, either in a text editor
 * panel or, when the first invocation target is a GMScript with isDnD set, as a drag-and-drop node
 * preview. SetDocument is the single decision point and runs again when targets are set, bound or
 * coalesced, when the parent collapsible panel expands, and when the script's isDnD property
 * changes. Each Set*Document method disposes the other kind of preview first, so only one is kept.
 * The ScriptResource and DocRef setters manage the subscriptions on the watched objects. While the
 * parent panel is collapsed, both previews are torn down.
 */
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Inspector;
using SolbeTec.Resources;

using System;
using System.Collections.Generic;
using System.Linq;

using FendaRen;
using SolbeTec.TextEditor;
using SolbeTec.GUI.Gadgets.TextEditor;
using SolbeTec.Utils;

using SolbeTec.GUI;

using SolbeTec.FileAPI;
using SolbeTec.DnD;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;

	public class InspectorDocumentPreview : Grid, IInspectorSearchableEx, IImageLoadCompletionListener
	{
		/// <summary>
		/// Editor panel used for the text preview, with the gutter and the current-line highlight
		/// turned off.
		/// </summary>
		public class PreviewTextEd : TextEditorPanel
		{
			public PreviewTextEd()
				: base()
			{
				ShowGutter = false;
				DrawCurrentLineHighlight = false;
			}

			/// <summary>
			/// Wires render, focus, key, mouse and scroll bar focus handlers on the panel, and
			/// layout, input and process handlers on the global WindowManager events. Conversion to
			/// DnD is turned off and flow keys are overridden. Keyboard bindings are installed
			/// last.
			/// </summary>
			protected override void InitTextEd()
			{
				base.AllowConvertToDnD = false;
				this.AcceptsFlow = true;
				this.StyleName = "text_editor_panel";
				this.CodeIndicatorArrow.StyleName = "text_editor_line_indicator_arrow";
				this.CodeIndicatorLine.StyleName = "text_editor_line_indicator";

				this.OnClientRender.DoEveryTime(new RenderCallback(this.TextEditorPanel_Render));
				WindowManager.OnPostLayout.DoEveryTime(new PostLayoutEvent(this.TextEditorPanel_ProcessText));
				this.OnFocus.DoEveryTime(new FocusCallback(this.TextEditorPanel_FocusEvent));
				WindowManager.OnPostInput.DoEveryTime(new PostInputEvent(this.TextEditorPanel_ProcessInput));
				WindowManager.OnProcess.DoEveryTime(new ProcessEvent(this.TextEditorPanel_ProcessPlugins));
				this.OnKeyDown.DoEveryTime(new KeyDownCallback(this.TextEditorPanel_KeyDownEvent));
				this.OnMouseDown.DoEveryTime(new MouseCallback(this.TextEditorPanel_MouseDownEvent));
				this.OnMouseUp.DoEveryTime(new MouseCallback(this.TextEditorPanel_MouseUpEvent));
				this.OnLeave.DoEveryTime(new MouseCallback(this.TextEditorPanel_MouseLeaveEvent));
				this.OnMouseMove.DoEveryTime(new MouseCallback(this.TextEditorPanel_MouseMoveEvent));

				base.OverridesFlowKey = true;

				foreach (var sb in this.ScrollBars)
				{
					sb.OnFocus.DoEveryTime(new FocusCallback(this.ScrollBar_SetFocus));
				}

				InitKeyboardBindings();
			}
		}

		protected PreviewTextEd m_textEditor;
		protected InspectorDndPreview m_dndPreview;

		private GMScript m_scriptResource;
		/// <summary>
		/// Moves the "isDnD" change watch from the old script to the new one, so toggling a script
		/// between text and DnD rebuilds the preview through IsDndChanged. Assigning the same
		/// script does nothing, which keeps a second watch from being added.
		/// </summary>
		private GMScript ScriptResource
		{
			get => m_scriptResource;
			set
			{
				if (value != m_scriptResource)
				{
					if (m_scriptResource != null)
					{
						m_scriptResource.StopWatchingForChange(IsDndChanged, "isDnD");
					}
					m_scriptResource = value;

					if (m_scriptResource != null)
					{
						m_scriptResource.StartWatchingForChange(IsDndChanged, "isDnD");
					}
				}
			}
		}

		protected void IsDndChanged(object _sender, string _property)
		{
			SetDocument();
		}

		private DocumentRef m_docRef;
		/// <summary>
		/// Before replacing the reference, unhooks DocumentUpdated from the old one and calls
		/// RemoveThisReference on it. Assigning null only releases the current reference.
		/// </summary>
		private DocumentRef DocRef
		{
			get => m_docRef;
			set
			{
				if (value != m_docRef)
				{
					if (m_docRef != null)
					{
						m_docRef.DocumentUpdated.Remove(DocRefUpdated);
						m_docRef.RemoveThisReference();
					}

					m_docRef = value;

					if (m_docRef != null)
					{
						m_docRef.DocumentUpdated.DoEveryTime(DocRefUpdated);
					}
				}
			}
		}
		
		public InspectorDocumentPreview() : base()
		{
			AllowInspectableBinding = true;
		}

		/// <summary>
		/// Clearing both properties through their setters drops the script watch and the document
		/// reference before the base teardown.
		/// </summary>
		public override void Destroy()
		{
			ScriptResource = null;
			DocRef = null;

			if (parentPanel != null)
			{
				parentPanel.OnExpanded.Remove(OnParentExpanded);
			}

			base.Destroy();
		}

		public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
		{
			base.SetInspectableTargets(_objects, _recurse);

			SetDocument();
		}

		CollapsibleInspectorPanel parentPanel = null;
		bool isHooked = false;

		/// <summary>
		/// Returns early for the same inspectable. Otherwise walks up the parent chain to the
		/// nearest CollapsibleInspectorPanel, keeps it, and hooks OnExpanded so that expanding the
		/// panel reruns SetDocument.
		/// </summary>
		public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
			if (BoundInspectable == _inspectable)
			{
				return;
			}

			base.BindInspectable(_inspectable, _recurse);

			//find the parent CollapsibleInspectorPanel
			for (GUIBase p = this; p != null; p = p.parent)
			{
				CollapsibleInspectorPanel parentPanel = p as CollapsibleInspectorPanel;
				if (parentPanel != null)
				{
					this.parentPanel = parentPanel;
					break;
				}
			}

			if (parentPanel != null)
			{
				parentPanel.OnExpanded.DoEveryTime(OnParentExpanded); //hook up expanding event
			}

			SetDocument();
		}

		void OnParentExpanded(ICollapsiblePanel _panel, bool _expanded)
		{
			SetDocument();
		}

		public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
		{
			// Coalescing always passes false for recursion, whatever the caller asked for.
			base.CoalesceInspectables(_objects, false);
			SetDocument();
		}

		protected virtual void SetDocument()
		{
			//get the file path

			string filePath = null;

			// The path is read only when there is no parent panel or it is expanded. A collapsed
			// panel therefore yields null and disposes both previews. A bound value that is not a
			// string also counts as null.
			CollapsibleInspectorPanel parentPanel = this.parentPanel;
			if (parentPanel == null || parentPanel.IsExpanded)
			{
				filePath = RetrieveBoundInspectable(out _) as string;
			}

			if (filePath != null)
			{
				bool isDnD = false;
				ResourceBase _res = null;

				// Only the first invocation target decides the mode. A non-script resource still
				// goes to SetTextDocument as _res.
				if ((InspectableInvocationTargets?.Any() == true))
				{
					_res = InspectableInvocationTargets[0] as ResourceBase;
				}
				ScriptResource = _res as GMScript;

				if (ScriptResource != null && ScriptResource.isDnD)
				{
					isDnD = true;
				}


				if (isDnD)
				{
					SetDndDocument(filePath, _res);
				}
				else
				{
					SetTextDocument(filePath, _res);
				}
			}
			else
			{
				DisposeTextPreview();
				DisposeDndPreview();
			}
		}

		/// <summary>
		/// Safe to call repeatedly; it does nothing once the editor is gone.
		/// </summary>
		protected void DisposeTextPreview()
		{
			if (m_textEditor != null)
			{
				m_textEditor.Destroy();
				m_textEditor = null;
			}
		}

		/// <summary>
		/// Also releases DocRef, so a disposed DnD preview stops reacting to document updates.
		/// </summary>
		protected void DisposeDndPreview()
		{
			if (m_dndPreview != null)
			{
				m_dndPreview.Destroy();
				m_dndPreview = null;
			}
			DocRef = null;
		}

		/// <summary>
		/// Grid row that receives whichever preview is created; subclasses can override it to place
		/// the preview elsewhere.
		/// </summary>
		protected virtual int DocumentRow => 0;

		protected void SetTextDocument(string filePath, ResourceBase _res, ResourceBase _subRes = null)
		{
			DisposeDndPreview();

			// An existing view is reused if TextEditorManager has one. Otherwise the file is read
			// and a read-only view is created in the success callback, and wait() blocks until
			// that callback has run, so view is set before the check below. On failure a message
			// is logged, view stays null and the text preview is disposed.
			DocumentView view = TextEditorManager.RequestDocumentView(filePath);
			if (view == null)
			{
				IDocumentSettings settings = TextEditorManager.DefaultEditorSettings;
				FileSystem.ReadText(filePath,
					(a, b) =>
				{
					view = TextEditorManager.RequestDocumentView(filePath, _res, _subRes, (string)a, settings, _readonly: true, false);
				},
				(error, _, _) =>
				{
					Console.WriteLine("...Failed to load doc preview:{0}", filePath);
				}).wait();
			}

			if (view != null)
			{
				// The editor is created once and reused across documents; only its DocumentView is
				// swapped.
				if (m_textEditor == null)
				{
					m_textEditor = new PreviewTextEd();
					AddChildGadget(m_textEditor, DocumentRow, 0);
				}

				m_textEditor.DocumentView = view;
				view.ReadOnly = true;
				view.Viewer = m_textEditor;
			}
			else
			{
				DisposeTextPreview();
			}
		}

		protected void SetDndDocument(string filePath, ResourceBase res, ResourceBase _subRes = null)
		{
			DisposeTextPreview();

			if (m_dndPreview == null)
			{
				m_dndPreview = new InspectorDndPreview();
				AddChildGadget(m_dndPreview, DocumentRow, 0);
			}

			// The path is collapsed against the "project_dir" macro before the DocumentRef is
			// created.
			filePath = SolbeTec.Core.Utils.MacroExpansion.Collapse("project_dir", filePath);
			DocRef = DocumentRef.Create(filePath, res, _subRes);
			// The callback re-checks m_dndPreview because the preview can be disposed, by a switch
			// to text or a collapse, before the nodes arrive.
			DnDManager.LoadFromDocument(DocRef, (nodes) =>
			{
				if (m_dndPreview != null)
				{
					m_dndPreview.SetSourceNodes(nodes);
				}
			});
		}

		/// <summary>
		/// Reloads the nodes whenever the referenced document changes. The contents argument is not
		/// used, and nothing happens if the DnD preview is gone.
		/// </summary>
		private void DocRefUpdated(string _contents)
		{
			if (m_docRef != null)
			{
				if (m_dndPreview != null)
				{
					DnDManager.LoadFromDocument(m_docRef, (nodes) =>
					{
						if (m_dndPreview != null)
						{
							m_dndPreview.SetSourceNodes(nodes);
						}
					});
				}
			}
		}

		/// <summary>
		/// No fixed search elements; searching goes through FindMatches instead.
		/// </summary>
		public IEnumerable<InspectorSearchElement> SearchElements => null;

		/// <summary>
		/// Searches only the text preview's document text. Returns null when the DnD preview or no
		/// preview is shown.
		/// </summary>
		public IEnumerable<object> FindMatches(string _searchFor)
		{
			var view = m_textEditor?.DocumentView;
			return view != null ? SearchReplace.FindOccurrences(view.GetDocument().GetText(), _searchFor) : null;
		}

		/// <summary>
		/// A null match cancels the selection; an Occurrence selects its line, character and match
		/// length; any other object is ignored.
		/// </summary>
		public void ShowSearchMatch(object _match)
		{
			var view = m_textEditor?.DocumentView;
			if (view != null)
			{
				if (_match == null)
				{
					view.CancelSelection();
				}
				else if (_match is SearchReplace.Occurrence o)
				{
					view.SelectSearchResult(o.lineNum, o.charNum, o.matched.Length);
				}
			}
		}
	}
}
