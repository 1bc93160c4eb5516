/*
 * A stack panel holding a vertical separator followed by a title label, configured through CSS
 * properties and saved back to XML. The label may be a plain Label or a LinkLabel: IsLink swaps
 * one for the other, and OnClick and LinkStyle take effect only while it is a LinkLabel.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SmartAssembly.Attributes;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
	[DoNotObfuscateType]
	public class StartPageTitleLabel : StackPanel
	{
		/// <summary>
		/// Returns null and ignores assignments while the label is not a LinkLabel, so a handler
		/// set before IsLink becomes true is lost.
		/// </summary>
		public Action OnClick
		{
			get
			{
				var label = (m_label as LinkLabel);
				if (label != null)
					return label.OnClick;
				return null;
			}
			set
			{
				var label = (m_label as LinkLabel);
				if (label == null)
					return;
				label.OnClick = value;
			}
		}

		[CSS("caption", "Unlocalized caption")]
		public string Caption
		{
			get { return m_label.Caption; }
			set { m_label.Caption = value; }
		}

		[CSS("localise_caption", "Localized caption")]
		public string LocalisedCaption
		{
			get { return m_label.LocalisationCaption; }
			set { m_label.LocalisationCaption = value; }
		}

		[CSS("label_style", "Label stylename")]
		public string LabelStylename
		{
			get { return m_label.StyleName; }
			set
			{ 
				m_label.StyleName = value;
				// For a link, the same style name is also applied as its link style.
				LinkLabel label = (m_label) as LinkLabel;
				if (label != null)
					label.LinkStyle = value;
			}
		}

		[CSS("separator_style", "Separator stylename")]
		public string SeparatorStylename
		{
			get { return m_separator.StyleName; }
			set { m_separator.StyleName = value; }
		}

		[CSS("is_link", "Is this label a link?")]
		public bool IsLink
		{
			get { return m_label is LinkLabel; }
			set
			{
				// The values are read before the swap, because these getters read from whichever
				// label is current and that label is destroyed below.
				string caption = Caption;
				string localized = LocalisedCaption;
				string style = LabelStylename;

				if (value)
				{
					var link = m_label as LinkLabel;
					if (link != null)
						return;

					m_label.RemoveFromParent();
					m_label.Destroy();
					// The new link gets the fixed base style, and the previous label style becomes
					// its link style.
					m_label = link = new LinkLabel();

					m_label.StyleName = "sp_title_stack_label";
					m_label.Caption = caption;
					m_label.LocalisationCaption = localized;
					link.LinkStyle = style;
				}
				else
				{
					if(!(m_label is LinkLabel))
						return;

					m_label.RemoveFromParent();
					m_label.Destroy();
					m_label = new Label();

					m_label.StyleName = "sp_title_stack_label";
					// The base style is overwritten at once by the style captured from the link
					// label.
					m_label.StyleName = style;
					m_label.Caption = caption;
					m_label.LocalisationCaption = localized;
				}

				// The replacement is appended after the separator, keeping the
				// separator-then-label order set up in the constructor.
				AddChildGadget(m_label);
			}
		}
		
		private readonly VerticalSeparator m_separator = new VerticalSeparator();

		private Label m_label = new Label();

		public StartPageTitleLabel()
		{
			m_separator.StyleName = "sp_title_stack_separator";
			m_label.StyleName = "sp_title_stack_label";

			StyleName = "sp_title_stack";

			AddChildGadget(m_separator);
			AddChildGadget(m_label);
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			XmlElement createdElement = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);

			createdElement.SetAttribute("caption", Caption);
			createdElement.SetAttribute("localise_caption", LocalisedCaption);

			createdElement.SetAttribute("label_style", LabelStylename);
			createdElement.SetAttribute("separator_style", SeparatorStylename);
			createdElement.SetAttribute("is_link", IsLink.ToString());

			// Passes the internal label and separator to SaveStackPanel along with the created
			// element.
			SaveStackPanel(createdElement, _parentDocument, new List<GUIBase> {m_label, m_separator});

			return createdElement;
		}
	}
}
