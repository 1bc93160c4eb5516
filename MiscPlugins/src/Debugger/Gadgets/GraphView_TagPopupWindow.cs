/*
 * Shows the distinct debug tags recorded at one graph tick in a popup, with a link that opens the
 * same list in a separate IDE window. SetTags stores the tick and tags and rebuilds the popup
 * list. OpenInWindow later reuses those stored values to fill a window it creates on demand. Both
 * lists deduplicate by tag type plus name and colour each row through the owning graph view. The
 * window reference is cleared when the window is destroyed and closed when the popup is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using GmDebug = SolbeTec.GMDebug.Debugger;

namespace SolbeTec.Plugins.MiscPlugins.Debugger.Gadgets
{
    class GraphView_TagPopupWindow : PopupWindow
    {
        private readonly Debugger_GraphView m_graphView;
        /// <summary>
        /// Tags from the last SetTags call, read again by OpenInWindow.
        /// </summary>
        private GmDebug.DebugTag[] m_currentTags;

        private LinkLabel m_linkLabel;
        private ListBox m_listBox;

        /// <summary>
        /// Null until the link is first clicked, and set back to null by the window's destroyed
        /// handler.
        /// </summary>
        private Window m_tagWindow;
        private int m_tick;

        /// <summary>
        /// The layout is added and LayoutCreated called before the gadget lookups, because
        /// "list_box" and "label" must already exist for the click subscription below.
        /// </summary>
        public GraphView_TagPopupWindow(Debugger_GraphView _graphView)
        {
            m_graphView = _graphView;
            StyleName = "debugger_graph_view_tag_popup";
            DisableCloseAnimation = true;

            AddLayout(GUI.Layout.LayoutManager.RetrieveLayout(GUI.Layout.LayoutManager.RetrieveLayoutID("Debugger_GraphView_Popup")), null);
            LayoutCreated();

            ClientPanel.ContentColour = new Core.Utils.Colour(0, 0, 0, 0);

            m_listBox = FindGadget<ListBox>("list_box");
            m_linkLabel = FindGadget<LinkLabel>("label");

            m_linkLabel.OnClick += OpenInWindow;
        }

        /// <summary>
        /// Creates the window only when none is open; otherwise the existing one is refilled and
        /// focused. Rows here show the bare tag name without the duplicate count the popup adds.
        /// </summary>
        private void OpenInWindow()
        {
            if (m_tagWindow == null)
            {
                IList<IGadget> layout = DebuggerModule.Ide.WindowManager.CreateLayout("Debugger_GraphView_TagList");
                if (layout == null)
                {
                    Core.Utils.YYDebug.MissingLayout("Debugger_GraphView_TagList", "OpenInWindow");
                    return;
                }

                m_tagWindow = layout[0] as Window;
                if (m_tagWindow == null)
                {
                    Core.Utils.YYDebug.MissingLayout("Debugger_GraphView_TagList", "OpenInWindow");
                    return;
                }

                m_tagWindow.WindowFlags = eWindowFlags.CloseButton
                                           | eWindowFlags.MinimizeButton
                                           | eWindowFlags.ResizeButton
                                           | eWindowFlags.MaximizeButton;

                // Clearing the field lets the next click build a fresh window after the user
                // closes this one.
                m_tagWindow.OnDestroyed.DoEveryTime((_gadget) =>
                {
                    m_tagWindow = null;
                });

                DebuggerModule.Ide.WindowManager.SetOwner(m_tagWindow);
                DebuggerModule.Ide.WindowManager.AddWindow(m_tagWindow, false);
            }

            // The stored tick is passed as a localisation argument for the window's text.
            m_tagWindow.LocaliseArgs = new[] { m_tick.ToString() };

            ListBox listBox = m_tagWindow.FindGadget<ListBox>("listbox");
            listBox.RemoveAllListItems();

            IList<string> addedTags = new List<string>();
            foreach (var tag in m_currentTags)
            {
                string name = tag.Type + tag.TagName;
                if (addedTags.Contains(name) == false)
                {
                    addedTags.Add(name);
                    GUIBase gadget = CreateTagItem();
                    GUIBase type = gadget.FindGadget("type");
                    Label label = gadget.FindGadget<Label>("label");

                    type.ContentColour = m_graphView.GetTagColor(tag);
                    label.Caption = tag.TagName;
                    type.ToolTipCaption = tag.TagName;

                    listBox.AddListItem(gadget);
                }
            }

            DebuggerModule.Ide.WindowManager.SetFocus(m_tagWindow, true);
        }

        /// <summary>
        /// Replaces the popup contents with the tags for one tick. A null or empty array leaves the
        /// list empty and disables the link, though m_currentTags is still updated.
        /// </summary>
        public void SetTags(int _tick, GmDebug.DebugTag[] _tags)
        {
            m_tick = _tick;
            m_currentTags = _tags;
            m_listBox.RemoveAllListItems();

            if (_tags == null || _tags.Length == 0)
            {
                m_linkLabel.RequestDisabled = true;
                return;
            }

            m_linkLabel.RequestDisabled = false;

            IList<string> addedTags = new List<string>();
            foreach (var tag in _tags)
            {
                // The key joins type and name, so the same name under two types gives two rows.
                string name = tag.Type + tag.TagName;
                if (addedTags.Contains(name) == false)
                {
                    addedTags.Add(name);
                    string tooltip = tag.TagName;
                    // The count matches on name only. Example: tags (A,"foo"), (A,"foo"),
                    // (B,"foo") give two rows, both captioned "foo (x3)".
                    int dupCount = _tags.Count(_d => _d.TagName == tooltip);
                    if (dupCount > 1)
                    {
                        tooltip += " (x" + dupCount + ")";
                    }

                    GUIBase gadget = CreateTagItem();
                    GUIBase type = gadget.FindGadget("type");
                    Label label = gadget.FindGadget<Label>("label");

                    type.ContentColour = m_graphView.GetTagColor(tag);
                    label.Caption = tooltip;
                    type.ToolTipCaption = tag.TagName;

                    m_listBox.AddListItem(gadget);
                }
            }

            // At least one row exists here because the first tag is never a duplicate, so Items[0]
            // scrolls back to the top.
            m_listBox.ScrollToItem(m_listBox.Items[0]);
        }

        /// <summary>
        /// Builds one row from the "Debugger_GraphView_TagListItem" layout, returning null when
        /// that layout yields nothing.
        /// </summary>
        private static GUIBase CreateTagItem()
        {
            IList<IGadget> layouts = DebuggerModule.Ide.WindowManager.CreateLayout("Debugger_GraphView_TagListItem");
            if (layouts == null || layouts.Count == 0)
            {
                Core.Utils.YYDebug.MissingLayout("Debugger_GraphView_TagListItem", "CreateTagItem");
                return null;
            }

            GUIBase gadget = (GUIBase)layouts[0];
            // The label is made to ignore mouse input; the tag name tooltip sits on the "type"
            // gadget instead.
            gadget.FindGadget("label").HandleMouseEvents = false;
            return gadget;
        }

        /// <summary>
        /// Closes any detached tag window along with the popup, so it does not outlive the popup
        /// that filled it.
        /// </summary>
        public override void Destroy()
        {
            if (m_tagWindow != null)
            {
                m_tagWindow.Close(GUI.Gadgets.eWindowCloseReason.Cancel);
            }

            base.Destroy();
        }
    }
}
