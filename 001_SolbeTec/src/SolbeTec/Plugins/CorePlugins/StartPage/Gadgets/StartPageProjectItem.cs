/*
 * Shows one recent-project entry on the start page: a scroll panel holding a title label and a
 * path label, which grows on hover and raises OnOpenRecentProject with its path when clicked.
 * Every instance registers itself in a static list on construction and leaves it in Destroy, so
 * hovering one item can restyle all the others. Mouse enter calls ExpandItem, which widens the
 * shared ParentPanel, applies the hover styles and starts the enter animation. Leaving the item,
 * or moving far enough right of its centre, calls CollapseItem, which restores the parent width
 * captured when ParentPanel was assigned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SmartAssembly.Attributes;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
	[DoNotObfuscateType]
	public class StartPageProjectItem : ScrollPanel
	{
		#region Data

		private readonly StackPanel m_stack = new StackPanel();
		private readonly Label m_labelTitle = new Label();
		private readonly Label m_labelPath = new Label();

		/// <summary>
		/// Animation currently running on this item, if any; it is aborted before a new one begins
		/// and cleared by the animation's completion callback.
		/// </summary>
		private AnimationSequence m_anim;

		private string m_title;
		private string m_path;

		/// <summary>
		/// Cursor handle from the window manager, or -1 when this item holds none, so the pointer
		/// cursor is added at most once per hover.
		/// </summary>
		private int m_cursorId = -1;

		/// <summary>
		/// Height resolved once in the constructor; Scale sizes the item from this base rather than
		/// from the current Height.
		/// </summary>
		private readonly float m_originalHeight;

		private float m_scale = 1;
		#endregion

		#region Properties

		[CSS("title", "The project title")]
		public string Title
		{
			get { return m_title; }
			set 
			{
				if (m_title == value)
					return;

				m_title = value;
				// The stored title is kept bare and only the displayed caption is wrapped in
				// typographic quotes.
				m_labelTitle.Caption = "‘" + m_title + "’";
			}
		}

		[CSS("path", "The project path")]
		public string Path
		{
			// Reads the label caption, while the setter compares against m_path.
			get { return m_labelPath.Caption; }
			set 
			{
				if (m_path == value)
					return;

				m_path = value;
				m_labelPath.Caption = m_path;
			}
		}

		[CSS("mouse_leave_style", "The mouse leave style")]
		public string MouseLeaveStyle { get; set; }

		[CSS("hover_style", "The mouse over style")]
		public string HoverStyle { get; set; } 

		[CSS("hover_other_style", "The style applied to this item when another item is under the mouse")]
		public string HoverOtherStyle { get; set; } 

		[CSS("stackpanel_style", "The stack panel style")]
		public string StackPanelStyle
		{
			get { return m_stack.StyleName; }
			set { m_stack.StyleName = value; } 
		}

		[CSS("label_title_style", "The title label style")]
		public string LabelTitleStyle
		{
			get { return m_labelTitle.StyleName; }
			set { m_labelTitle.StyleName = value; }
		}

		[CSS("label_path_style", "The path label style")]
		public string LabelPathStyle
		{
			get { return m_labelPath.StyleName; }
			set { m_labelPath.StyleName = value; }
		}

		[CSS("first_item_margin_top", "Margin top added to the first item in the stack")]
		public GUIAlignmentInput FirstItemMarginTop { get; set; } 

		[CSS("hover_size", "Size of parent panel when hovering over a recent project")]
		public GUIAlignmentInput HoverSizeExtension { get; set; } 

		/// <summary>
		/// True only when this item is the first StartPageProjectItem under its parent, which makes
		/// it take FirstItemMarginTop.
		/// </summary>
		private bool m_firstChild;

		[CSS("layout_scale", "The clip scale")]
		public float Scale
		{
			get { return m_scale; }
			set
			{
				// Does nothing if the constructor could not resolve a positive height.
				if (m_originalHeight <= 0)
					return;

				m_scale = value; 

				// Shifts the item up by half of its growth so it stays centred: with a height of
				// 40 and a scale of 1.2, the growth is 48 - 40 = 8 and the top margin becomes -4.
				float marginTop = ((m_originalHeight * m_scale) - m_originalHeight) * -0.5f;
				if (FirstItemMarginTop != null && m_firstChild)
					marginTop += GUILayout.CalculateValue(FirstItemMarginTop, 0, 0, 1);
				MarginTop = new GUIAlignmentInput(marginTop, eGUIAlignmentMode.Relative, false);
				Height = new GUIAlignmentInput(m_originalHeight*m_scale, eGUIAlignmentMode.Relative, false);
			}
		}

		[CSS("anim_enter", "Enter animation")]
		public string AnimEnter { get; set; } 

		[CSS("anim_leave", "Leave animation")]
		public string AnimLeave { get; set; }

		public WeakEvent<OpenRecentProjectCallback> OnOpenRecentProject;

		/// <summary>
		/// Enabled only after the first layout pass following an expand, so MouseOver_LeaveGadget
		/// does not collapse the item before its new size is laid out.
		/// </summary>
		private bool m_doHitMask;

		/// <summary>
		/// Shared by all instances so that hover styling can be applied to every other item.
		/// </summary>
		private static IList<StartPageProjectItem> m_items = new List<StartPageProjectItem>();

		private static GUIBase m_parentPanel = null;

		public static GUIBase ParentPanel
		{
			get { return m_parentPanel; }
			set
			{
				if (m_parentPanel == value)
					return;

				m_parentPanel = value;
				// Remembers the panel's width at the time of assignment so CollapseItem can
				// restore it after a hover has widened it.
				m_parentPanelWidth = new GUIAlignmentInput(value.Width);
			}
		} 
		private static GUIAlignmentInput m_parentPanelWidth;

		#endregion

		public StartPageProjectItem()
		{
			m_items.Add(this);
	
			StyleName = "sp_scrollpanel_project_item";

			AddChildGadget(m_stack);
			m_stack.AddChildGadget(m_labelTitle);
			m_stack.AddChildGadget(m_labelPath);

			OnMouseUp += MouseClick;
			OnEnter += OnMouseEnter;
			OnMouseOver += MouseOver_LeaveGadget;
			OnLeave += OnMouseLeave;

			OnSetParent += ParentUpdated;

			m_originalHeight = GUILayout.CalculateValue(Height, 0.0f, 0.0f, 1.0f);
		}

		private bool m_collapsed = true;

		private void MouseOver_LeaveGadget(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if(!m_doHitMask)
				return;
			
			// With a content centre at x = 200 the mask is 205, so the item collapses once the
			// mouse moves more than 2.5% past its horizontal centre.
			float mask = (RelativeContentRect.Centre().x * 1.025f);
			if (_mousex > mask)
				CollapseItem();
		}

		private void ParentUpdated(GUIBase _newparent)
		{
			if (_newparent == null)
				return;

			// The loop returns at the first project item that is not this one, so the flag and
			// margin are set only when this item comes first among its siblings.
			foreach (StartPageProjectItem item in _newparent.ChildGadgets.OfType<StartPageProjectItem>())
			{
				if (item != this)
					return;
				m_firstChild = true;
				MarginTop = new GUIAlignmentInput(FirstItemMarginTop);
			}
		}

		private void MouseClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if ((SysFlags & GUIFlags.Disabled) != GUIFlags.Disabled)
				return;

			if (OnOpenRecentProject != null)
				OnOpenRecentProject.Throw(Path);
		}

		private void OnMouseEnter(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (m_cursorId == -1 && StartPageModule.Ide != null)
				m_cursorId = StartPageModule.Ide.WindowManager.AddCursor("Pointer");

			ExpandItem();
		}

		private void OnMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (m_cursorId != -1 && StartPageModule.Ide != null)
			{
				StartPageModule.Ide.WindowManager.RemoveCursor(m_cursorId);
				m_cursorId = -1;
			}

			// A leave event can arrive while the pointer is still inside the content rectangle, so
			// the collapse is deferred to a per-input check instead.
			if (RelativeContentRect.Contains(_mousex, _mousey))
			{
				WindowManager.OnPostInput += OnPostInput_TestCollapse;
				return;
			}

			CollapseItem();
		}

		private void OnPostInput_TestCollapse()
		{
			float mouseX, mouseY;
			Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out mouseX, out mouseY);

			if (!RelativeContentRect.Contains(mouseX, mouseY))
			{
				// Unsubscribes itself once the pointer is outside, so the check runs only until
				// the collapse happens.
				WindowManager.OnPostInput.RemoveThis();
				CollapseItem();
			}
		}

		private void ExpandItem()
		{
			if(!m_collapsed)
				return;

			m_collapsed = false;
			if (!string.IsNullOrEmpty(HoverStyle))
				StyleName = HoverStyle;

			if (ParentPanel != null)
			{
				// The parent panel is widened to the hover size while any item is expanded.
				ParentPanel.Width = new GUIAlignmentInput(HoverSizeExtension);
				if (!string.IsNullOrEmpty(HoverOtherStyle))
				{
					foreach (var item in m_items)
					{
						if (item == this)
							continue;
						item.StyleName = HoverOtherStyle;
					}
				}
			}

			if (!string.IsNullOrEmpty(AnimEnter))
			{
				if (m_anim != null)
					AnimationManager.Abort(m_anim);
				m_anim = AnimationManager.Begin(this, AnimEnter, () => { m_anim = null; }, null, eAnimationTier.Gui);
			}

			// One-shot handler: it removes itself on the first post-layout pass and arms the hit
			// mask only if no collapse happened in the meantime.
			WindowManager.OnPostLayout += new PostLayoutEvent(() =>
			{
				WindowManager.OnPostLayout.RemoveThis();
				if (!m_collapsed)
					m_doHitMask = true;
			});
		}

		private void CollapseItem()
		{
			if (m_collapsed)
				return;

			m_collapsed = true;
			m_doHitMask = false;
			
			if(ParentPanel != null)
			{
				ParentPanel.Width = new GUIAlignmentInput(m_parentPanelWidth);

				foreach (StartPageProjectItem item in m_items)
				{
					// Every registered item, this one included, returns to the leave style,
					// undoing HoverOtherStyle on the siblings.
					item.StyleName = MouseLeaveStyle;
				}
			}
			else
				StyleName = MouseLeaveStyle;

			if (!string.IsNullOrEmpty(AnimLeave))
			{
				if (m_anim != null)
					AnimationManager.Abort(m_anim);
				m_anim = AnimationManager.Begin(this, AnimLeave, () => { m_anim = null; }, null, eAnimationTier.Gui);
			}
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			XmlElement createdElement = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);

			// Title and path are written only when non-empty, so blank values leave no attribute.
			if (!string.IsNullOrEmpty(m_title))
				createdElement.SetAttribute("title", m_title);

			if (!string.IsNullOrEmpty(m_path))
				createdElement.SetAttribute("path", m_path);

			return createdElement;
		}

		public override void Destroy()
		{
			base.Destroy();
			// The deferred collapse check may still be subscribed from OnMouseLeave, so it is
			// detached here along with the running animation and the list entry.
			WindowManager.OnPostInput -= OnPostInput_TestCollapse;
			if (m_anim != null)
				AnimationManager.Abort(m_anim);

			m_items.Remove(this);

			if (m_cursorId == -1)
				return;

			if (StartPageModule.Ide == null)
				return;

			StartPageModule.Ide.WindowManager.RemoveCursor(m_cursorId);
			m_cursorId = -1;
		}
	}
}
