/*
 * Provides a stack panel holding a separator followed by a title label, where the label can be
 * switched between a plain label and a clickable link. The caption, style and click properties
 * forward to whichever label is current, and Save writes them as attributes so the layout can be
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
	// StackPanel with built-in title & separator
	public class StartScreenTitleLabel : StackPanel
	{
		/// <summary>
		/// Click handlers exist only on the link form: while the label is plain the getter returns
		/// null and the setter does nothing, so IsLink must be set before OnClick.
		/// </summary>
		public Action OnClick { get { LinkLabel link = m_label as LinkLabel; return link != null ? link.OnClick : null; } set { LinkLabel link = m_label as LinkLabel; if (link != null) link.OnClick = value; } }

		private Label m_label = new Label();
		private readonly VerticalSeparator m_separator = new VerticalSeparator();

		[CSS("caption", "Unlocalized caption", eCSSMode.Style)]
		public string Caption { get => m_label.Caption; set => m_label.Caption = value; }

		[CSS("localise_caption", "Localized caption", eCSSMode.Style)]
		public string LocalisedCaption { get => m_label.LocalisationCaption; set => m_label.LocalisationCaption = value; }

		/// <summary>
		/// For a link it reads LinkStyle and sets both StyleName and LinkStyle; for a plain label
		/// it reads and sets StyleName.
		/// </summary>
		[CSS("label_style", "Label stylename", eCSSMode.Style)]
		public string LabelStylename { get { LinkLabel link = m_label as LinkLabel; return link != null ? link.LinkStyle : m_label.StyleName; } set { m_label.StyleName = value; LinkLabel link = m_label as LinkLabel; if (link != null) link.LinkStyle = value; } }

		[CSS("separator_style", "Separator stylename", eCSSMode.Style)]
		public string SeparatorStylename { get => m_separator.StyleName; set => m_separator.StyleName = value; }

		[CSS("is_link", "Is this label a link?", eCSSMode.Style)]
		public bool IsLink {
			get => m_label is LinkLabel;
			set
			{
				// Caption, localised caption and style are read from the old label before it is
				// destroyed, then copied onto the new one.
				var caption = Caption;
				var localisedCaption = LocalisedCaption;
				var labelStyleName = LabelStylename;
				if (value)
				{
					// Asking for the mode already in use returns early, so the existing label and
					// its click handler are kept.
					if (m_label is LinkLabel)
						return;

					m_label.RemoveFromParent();
					m_label.Destroy();
					m_label = new LinkLabel();
					m_label.StyleName = "sp_title_stack_label";
					m_label.Caption = caption;
					m_label.LocalisationCaption = localisedCaption;
					((LinkLabel)m_label).LinkStyle = labelStyleName;
				} else
				{
					if (!(m_label is LinkLabel))
						return;

					m_label.RemoveFromParent();
					m_label.Destroy();
					m_label = new Label();
					m_label.StyleName = "sp_title_stack_label";
					m_label.StyleName = labelStyleName;
					m_label.Caption = caption;
					m_label.LocalisationCaption = localisedCaption;
				}
				// The new label is appended after the separator, matching the order the
				// constructor uses.
				AddChildGadget(m_label);
			}
		}

		public StartScreenTitleLabel()
		{
			m_separator.StyleName = "sp_title_stack_separator";
			m_label.StyleName = "sp_title_stack_label";
			StyleName = "sp_title_stack";
			AddChildGadget(m_separator);
			AddChildGadget(m_label);
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			var xmlNode = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
			xmlNode.SetAttribute("caption", Caption);
			xmlNode.SetAttribute("localise_caption", LocalisedCaption);
			xmlNode.SetAttribute("label_style", LabelStylename);
			xmlNode.SetAttribute("separator_style", SeparatorStylename);
			// Stored as bool.ToString, i.e. "True" or "False".
			xmlNode.SetAttribute("is_link", IsLink.ToString());
			SaveStackPanel(xmlNode, _parentDocument, new List<GUIBase> { m_label, m_separator });
			return xmlNode;
		}

	}
}
