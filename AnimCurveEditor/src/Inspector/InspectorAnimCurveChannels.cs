/*
 * Shows the inspector panel for an anim curve, with buttons to open the full editor and to add a
 * channel, plus a ChannelStack listing the curve's channels. Binding a curve through
 * BindInspectable or SetInspectableTargets goes through the AnimCurve setter. That setter
 * subscribes to the curve and builds a fresh AnimCurveEditorBase and ChannelStack inside the
 * channels cell. Unbinding, or binding a different curve, unsubscribes and destroys the old stack.
 * A change to the curve's channels repopulates the stack, and a change of point selection in the
 * editor base only flags it for redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.WindowMgmt;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Inspector;

using Path = System.IO.Path;

#pragma warning disable 169

namespace SolbeTec.Plugins.AnimCurveEditor.Inspector
{
    [OwnerlessUserControl("dalf_inspector_animcurve")]
    internal class InspectorAnimCurveChannels : Grid, IInspectorRootGadget
	{
        private Button m_btnOpenEditor;
        private Button m_btnAddCurve;
        private GUIBase m_channelsCell;
        private ChannelStack m_channelStack = null;

        private AnimCurveEditorBase m_editorBase;

        private IProvideIDE m_ownerModule;

        /// <summary>
        /// Resolved lazily on first use and then cached; while FindOwnerModule returns null, each
        /// read tries again.
        /// </summary>
        private IProvideIDE OwnerModule
        {
            get
            {
                if (m_ownerModule == null)
                {
                    m_ownerModule = FindOwnerModule();
                }
                return m_ownerModule;
            }
        }

        private Resources.GMAnimCurve m_animCurve;

        internal Resources.GMAnimCurve AnimCurve
        {
            get
            {
                return m_animCurve;
            }
            // Unsubscribes and destroys the old stack before the new curve is stored, then
            // subscribes and builds a new stack, so at most one stack exists and it always belongs
            // to the bound curve. Re-binding the same curve is a no-op.
            private set
            {
                if (value != m_animCurve)
                {
                    if (m_animCurve != null)
                    {
                        m_animCurve.StopWatchingForChange(OnAnimCurveChanged);
                        m_channelStack?.Destroy();
                        m_channelStack = null;
                    }
                    m_animCurve = value;
                    if (m_animCurve != null)
                    {
                        m_animCurve.StartWatchingForChange(OnAnimCurveChanged);
                        CreateChannelStack();
                    }
                }
            }
        }

        /// <summary>
        /// Only a change to the curve's own channels property repopulates the stack; other
        /// properties and other senders are ignored.
        /// </summary>
        private void OnAnimCurveChanged(object _sender, string _property)
        {
            if ((_sender is Resources.GMAnimCurve))
            {
                if (_property == "channels")
                {
                    PopulateChannels();
                }
            }
        }

		public InspectorAnimCurveChannels()
		{
			// The layout gadgets are looked up once, here; CreateChannelStack uses m_channelsCell,
			// so a curve must be bound only after this has run.
			OnLayoutCreated.DoOnce(ThisLayoutCreated);
		}

		public override void Destroy()
		{
			base.Destroy();
            // Clearing AnimCurve after the base teardown unsubscribes from the curve and destroys
            // the channel stack.
            AnimCurve = null;
		}

		private void ThisLayoutCreated()
		{
            m_btnOpenEditor = FindGadget<Button>("btn_open_editor", true);
            if (m_btnOpenEditor != null)
            {
                m_btnOpenEditor.OnButtonClick.DoEveryTime(delegate ()
                {
                    // The full editor opens only while a curve is bound; otherwise the click does
                    // nothing.
                    if (AnimCurve != null)
                    {
                        ResourcesHelper.OpenResourceEditor(AnimCurve);
                    }
                });
            }

            m_btnAddCurve = FindGadget<Button>("btn_add_curve", true);
            if (m_btnAddCurve != null)
            {
                m_btnAddCurve.OnButtonClick.DoEveryTime(AddNewChannel);
            }

            m_channelsCell = this.FindGadget("channels_cell", true);
        }

        // --- Channel functions ---
        private void CreateChannelStack()
		{
            // A new editor base and channel stack are created for each curve that is bound, and
            // the stack is given the owner's window manager when one is found.
            m_editorBase = new AnimCurveEditorBase(AnimCurve, OwnerModule);

            m_channelStack = new ChannelStack(AnimCurve, m_editorBase, m_channelsCell, OwnerModule?.Package?.WindowManager);

            m_channelStack.LayoutID = new LayoutID("InspectorChannelStack");

            m_channelsCell.StyleName = "ab_panel_style"; // to match the track panel
            m_channelStack.Top = GUIMeasurement.NativePixels(0.0f);
            m_channelStack.MarginBottom = GUIMeasurement.DpiPixels(28.0f);

            m_channelsCell.HandleMouseEvents = true;
            m_channelsCell.AddChildGadget(m_channelStack);

            // Populated only after the stack has been added to the cell, with the maximised item
            // grid and content layouts.
            PopulateChannels();

            m_editorBase.OnSelectedPointsChanged.DoEveryTime(delegate ()
            {
                // Selection changes only trigger a redraw; the stack can be null between bindings,
                // hence the check.
                if (m_channelStack != null)
                {
                    m_channelStack.RequireRender = true;
                }
            });
        }

        private void PopulateChannels()
        {
            if (m_channelStack != null)
            {
                m_channelStack.Populate("channel_item_grid_max", "ChannelItemContent_Max");
            }
        }

        /// <summary>
        /// Does nothing without a bound curve and stack. Expanding the slot at channels.Count
        /// before the add targets the slot the next channel takes if it is appended, e.g. slot 3
        /// when three channels exist.
        /// </summary>
        private void AddNewChannel()
        {
            if (m_animCurve == null || m_channelStack == null)
            {
                return;
            }

            // We need to expand the channelstack to see the new channel though as by default it is hidden
            m_channelStack.SetExpandState(m_animCurve.channels.Count, true);

            Resources.GMAnimCurveChannel new_chan = m_animCurve.adapter<Resources.GMAnimCurveAdapter>().AddNewChannel();
            // The new channel is selected only if the adapter actually returned one.
            if (new_chan != null && m_channelStack != null)
            {
                m_channelStack.SelectChannel(new_chan, true);
            }
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // The inspector is only allowed to inspect resources. Function inspectors will not have a root gadget, and cause problems here
            //   Root gadget is classified by having the dalf_inspector_animcurve user control above, and the interface above
            Resources.GMAnimCurve resource = _inspectable.InvocationTarget as Resources.GMAnimCurve;
            // Any target that is not a GMAnimCurve yields null, which unbinds the current curve
            // and destroys its stack.
            AnimCurve = resource;
        }

        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            // This is a bit lazy. At the moment the only object we expect is the animcurve
            //   Since this is single-object inspector we should never get lists passed here
            //   but this is the way to do it anyway
            Resources.GMAnimCurve resource = _objects.FirstOrDefault() as Resources.GMAnimCurve;
            // Only the first object is used; an empty sequence gives null and so clears the
            // binding.
            AnimCurve = resource;
        }

        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            // this should never be called as the root gadget only inspects one at a time
            AnimCurve = null;
        }

        /// <summary>
        /// Name and tooltip calls are accepted and ignored, and this gadget has no name gadget, so
        /// IsNameGadget always answers false.
        /// </summary>
        public bool IsExpanded { get; set; }

        public void SetNameAndTooltip(string _name, string _tooltip)
        {
        }

        public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
        {
        }

        public bool IsNameGadget(GUIBase _gadget)
        {
            return false;
        }
    }
}
