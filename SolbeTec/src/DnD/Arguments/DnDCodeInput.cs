/*
 * Provides code input by forwarding everything to an inner gadget created from the static
 * ProxyType, which selects one of two nested forms. DnDCodeInput1 hosts a text editor panel on a
 * document registered with the shared code editor under a random .gml name. It keeps the document
 * text and InputValue in step in both directions, and after each change it parses the document to
 * offer that document's description as the override title. DnDCodeInput2 keeps the code only as
 * InputValue and holds an optional second editor panel. The outer gadget fills its parent and
 * passes values, saving, loading and destruction to the proxy.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
using SolbeTec.GUI.Styles;
using SolbeTec.TextEditor;
using FendaRen;

namespace SolbeTec.DnD.Arguments
{
	public sealed class DnDCodeInput : DnDGadget<string>
	{
		public sealed class DnDCodeInput1 : DnDGadget<string>
		{
			private readonly Document    m_document;
			private readonly DocumentView    m_documentView;
			private readonly TextEditorPanel textEditor;
			/// <summary>
			/// Set while text moves between the document and InputValue, so the reverse handler
			/// does not copy it back.
			/// </summary>
			private             bool         m_bIgnoreDocChange;

			/// <summary>
			/// A fresh GUID name per gadget keeps each document distinct in the shared code editor
			/// and lets OnDocumentParsed recognise results for its own file.
			/// </summary>
			readonly string m_filename = Guid.NewGuid() + ".gml";
			
			public DnDCodeInput1()
			{
				DefaultValue	=
				InputValue		= string.Empty;

				var layout = ApplyLayout("DnD_CodeInput");
			
				// find sub-gadgets
				textEditor = layout[0] as TextEditorPanel;

				if (textEditor != null)
				{
					textEditor.AllowConvertToDnD = false;
					textEditor.AddStatusBar();
					
					// get the document associated with this gadget
					m_document = TextEditorManager.TheCodeEditor.AddDocument(m_filename, null, null, DefaultValue, TextEditorManager.DefaultEditorSettings, null);
					// Syntax checking is off for this document; parsing for the description is
					// started explicitly by DoParseForDescription.
					m_document.AllowSyntaxCheck = false;
					
					// create document view for this gadget
					m_documentView = TextEditorManager.TheCodeEditor.AddDocumentView(m_document, textEditor);
					
					textEditor.DocumentView = m_documentView;
					
					// Document edits become InputValue; the flag also stops InputValueChanged from
					// writing the same text back into the document.
					m_document.OnDocumentChanged.DoEveryTime(
						_value =>
						{
							if (!m_bIgnoreDocChange)
							{
								m_bIgnoreDocChange = true;
								InputValue = m_document.GetText();
								m_bIgnoreDocChange = false;
							}
						}
					);
					AcceptSize(textEditor);
				}
				
				OnInputValueChanged.DoEveryTime(InputValueChanged);
			}

			#region C# callbacks

			protected override void DeactivatedChanged(bool _deactivated)
			{
				// Deactivation makes the editor read-only rather than disabling the panel.
				if (textEditor != null)
					textEditor.DocumentView.ReadOnly = _deactivated;
			}

		/// <summary>
		/// Removes and re-adds the handler so it stays attached only once, however many changes
		/// arrive before a parse finishes, then starts the parse.
		/// </summary>
		private void DoParseForDescription()
		{
			m_document.CodeDef.OnDocumentParsed.Remove(OnDocumentParsed);		// can only do one parse at once
			m_document.CodeDef.OnDocumentParsed.DoEveryTime(OnDocumentParsed);
			m_document.CodeDef.ParseSyntax(m_document);
		}

		private void OnDocumentParsed(string _obj)
		{
			// Parse results for other files are ignored; the handler detaches itself after
			// receiving its own file's result.
			if (_obj == m_filename)
			{
   				m_document.CodeDef.OnDocumentParsed.Remove(OnDocumentParsed);
				var description = m_document.CodeDef.GetCodeDescription(m_filename);
				SetDescription(description);
			}
		}

		private void SetDescription(string _description)
		{
			// An empty description is sent as null, which clears the override title; nothing is
			// sent if no one listens.
			if (OnPropertyChanged.HasListeners)
			{
				OnPropertyChanged.Throw(this, "override_title", string.IsNullOrEmpty(_description)?null:_description);
			}
		}


		void InputValueChanged(string _oldvalue, string _newvalue)
		{
			if (m_document != null)
			{
				if (!m_bIgnoreDocChange)
				{
					m_bIgnoreDocChange = true;
					// Null becomes empty text. The parse below runs even when the change came from
					// the document itself.
					m_document.SetText(_newvalue??string.Empty);
					m_bIgnoreDocChange = false;
				}

				// A failing parse is logged instead of escaping from the change event.
				try
				{
					DoParseForDescription();
				}
				catch (Exception e)
				{
					YYDebug.PrintException("DnDCodeInput exception", e);
				}
			}
		}

			#endregion

			public override Document GetDocument()
			{
				return m_document;
			}

			#region Overrides of DnDGadget<string>

			public override string Name { get { return "DnD_CodeInput"; } }

			public override string Organization { get { return "Northwind Works"; } }

			public override string LocalisedGadgetName { get { return "GMLVisual_Gadget_CodeInput"; } }

			public override string GetCodeString()
			{
				return InputValue;
			}

			public override void LoadFromCodeString(string _codeString)
			{
				// Unlike DnDCodeInput2, this writes to the document rather than directly to
				// InputValue.
				m_document.SetText(_codeString??string.Empty);
			}

			public override string SaveSupplementaryInfo()
			{
				return null;
			}

			public override void LoadSupplementaryInfo(string _info)
			{
			}

			public override void Load(XmlElement _node)
			{
				base.Load(_node);

				// The default is stored with escaped "\n" sequences, which become real newlines; a
				// saved input_value attribute, if present, replaces it unchanged.
				var code = DefaultValue;

				if (!string.IsNullOrEmpty(code))
				{
					code = code.Replace("\\n", "\n");
				}

				if (_node.HasAttribute("input_value"))
				{
					code = _node.GetAttribute("input_value");
				}

				InputValue = code;
			}

			public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
			{
				var gadgetNode = base.Save(_parentNode, _document);

				// An empty default is not written; an empty input is written only when the default is not empty.
				if (!string.IsNullOrEmpty(DefaultValue))
				{
					gadgetNode.SetAttribute("default_value", DefaultValue);
				}

				if (!string.IsNullOrEmpty(InputValue) || !string.IsNullOrEmpty(DefaultValue))
				{
					gadgetNode.SetAttribute("input_value", InputValue ?? string.Empty);
				}

				return gadgetNode;
			}

			public override bool IsLengthyInputOperation { get { return false; } }

			public override void Destroy()
			{
				base.Destroy();

				// The view is removed only while it still has a document; the parse handler is
				// detached so a late result cannot reach a destroyed gadget.
				if (m_documentView.GetDocument() != null)
					TextEditorManager.TheCodeEditor.RemoveDocumentView(m_documentView);
				
				m_document.CodeDef.OnDocumentParsed.Remove(OnDocumentParsed);
			}

		#endregion

		public override DocumentView GetDocumentView() => textEditor?.DocumentView;
	};

		/// <summary>
		/// The code editor 2 form (picked through ProxyType): the code is the input value, and
		/// Tep2 is the code editor 2 panel that shows it once a document window hosts one (null
		/// until then); the diagnostics list scrolls that panel to a message.
		/// </summary>
		public sealed class DnDCodeInput2 : DnDGadget<string>
		{
			public SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel Tep2 { get; set; }

			public DnDCodeInput2()
			{
				DefaultValue	=
				InputValue		= string.Empty;
			}

			public override string Name { get { return "DnD_CodeInput"; } }

			public override string Organization { get { return "Northwind Works"; } }

			public override string LocalisedGadgetName { get { return "GMLVisual_Gadget_CodeInput"; } }

			public override bool IsLengthyInputOperation { get { return false; } }

			public override string GetCodeString()
			{
				return InputValue;
			}

			public override void LoadFromCodeString(string _codeString)
			{
				InputValue = _codeString ?? string.Empty;
			}

			public override string SaveSupplementaryInfo()
			{
				return null;
			}

			public override void LoadSupplementaryInfo(string _info)
			{
			}
		}
		
		/// <summary>
		/// Created in the constructor and non-null afterwards, because construction throws if it
		/// cannot be made.
		/// </summary>
		private readonly DnDGadget<string> proxy;

		public override string Name => proxy.Name;

		public override string Organization => proxy.Organization;

		public override bool IsLengthyInputOperation => proxy.IsLengthyInputOperation;

		public override string LocalisedGadgetName => proxy.LocalisedGadgetName;

		public override string DefaultValue
		{
			get { return proxy.DefaultValue; }
			set { proxy.DefaultValue = value; }
		}

		public override string InputValue
		{
			get { return proxy.InputValue; }
			set { proxy.InputValue = value; }
		}

		/// <summary>
		/// Read when each outer gadget is constructed, so changing it affects only gadgets created
		/// afterwards.
		/// </summary>
		public static Type ProxyType { get; set; } = typeof(DnDCodeInput1);
		
		
		public DnDCodeInput()
		{
			// The outer gadget covers its parent at full size so the proxy child can lay itself
			// out inside it.
			Left = GUIMeasurement.NativePixels(0);
			Top =  GUIMeasurement.NativePixels(0);
			Width = GUIMeasurement.Percentage(100);
			Height = GUIMeasurement.Percentage(100);

			StyleName = "dnd_gadget";
			TagName = "code";

			proxy = EvdaRenActivator.CreateInstance(ProxyType) as DnDGadget<string>;

			if (proxy == null)
				throw new InvalidOperationException("DndCodeInput.ProxyType == null");
			
			// Copies the proxy's group, help tag and binding so the outer gadget presents them.
			GroupIndex = proxy.GroupIndex;

			HelpTag = proxy.HelpTag;
			BindPropertyName = proxy.BindPropertyName;

			AddChildGadget(proxy);
		}

		#region Inherited

		public override string GetCodeString()
		{
			return proxy.GetCodeString();
		}

		public override void LoadFromCodeString(string _codeString)
		{
			proxy.LoadFromCodeString(_codeString);
		}

		public override string SaveSupplementaryInfo()
		{
			return proxy.SaveSupplementaryInfo();
		}

		public override void LoadSupplementaryInfo(string _info)
		{
			proxy.LoadSupplementaryInfo(_info);
		}

		public override void Load(XmlElement _node)
		{
			proxy.Load(_node);
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
		{
			return proxy.Save(_parentNode, _document);
		}

		public override void Destroy()
		{
			// The proxy is destroyed first, which for DnDCodeInput1 removes its document view and
			// parse handler.
			proxy.Destroy();
			base.Destroy();
		}
		
		#endregion
	}
}
