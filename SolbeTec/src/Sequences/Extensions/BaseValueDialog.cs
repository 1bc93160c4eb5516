/*
 * Shared driver for keyframe value dialogs: it opens the ShowValueDialog window, shows one tab per
 * keyframe channel, and on OK collects a value per tab. It then hands the key, the length and
 * those values to the caller's save callback. Subclasses supply a per-channel layout name and the
 * four abstract hooks. SetupValueDialog fills a freshly created channel layout,
 * GetValueDialogResult reads one back, and the two close hooks run when the window is destroyed.
 * m_userAccepted is set by the OK handler and read on destruction to pick which close hook runs.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public abstract class BaseValueDialog : IKeyframeValueDialog
    {
        protected bool m_userAccepted = false;
        protected GUIBase m_gadget;
        /// <summary>
        /// Name of the layout built once per channel tab; when it is null, every channel gadget
        /// creation fails with a missing-layout report.
        /// </summary>
        protected readonly string m_layoutname;

        protected abstract IKeyframeData GetValueDialogResult(GUIBase _gadget, out int _channel);

        protected abstract void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel);

        protected abstract void OnClosedAfterAccept();

        protected abstract void OnClosedAfterCancel();

        public BaseValueDialog(string layoutname)
        {
            m_layoutname = layoutname;
        }

        /// <summary>
        /// Reports and returns null when the ShowValueDialog layout does not yield exactly one
        /// Window. The window title gets the key as invariant-culture text, so 2.5 shows as "2.5"
        /// in every locale.
        /// </summary>
        public GUIBase CreateGadget(IWindowInterface _interface, IKeyframe _keyframe, float _key, ValueDialogCallback _save)
        {
            IList<IGadget> result = _interface.CreateLayout("ShowValueDialog");
            if (result == null || result.Count != 1)
            {
                YYDebug.MissingLayout("ShowValueDialog", "CreateGadget");
                return null;
            }
            Window win = result[0] as Window;
            if (win == null)
            {
                YYDebug.MissingLayout("ShowValueDialog", "CreateGadget");
                return null;
            }
            win.LocaliseArgs = new string[] { _key.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            // Runs on every kind of close, including the OK path, which is why the accept flag
            // rather than the close reason decides the hook.
            win.OnDestroyed.DoEveryTime((GUIBase _self) =>
            {
                if (m_userAccepted)
                {
                    OnClosedAfterAccept();
                }
                else
                {
                    OnClosedAfterCancel();
                }
            });
            Button btnCancel = win.FindGadget<Button>("btn_cancel");
            if (btnCancel != null)
            {
                btnCancel.OnButtonClick.DoEveryTime(() =>
                {
                    win.Close(eWindowCloseReason.Cancel); 
                });
            }
            // Tabs and handlers are built before the window is added and focused, so they exist
            // when it is first shown.
            Setup(_interface, win, _keyframe, _key, _save);
            _interface.AddWindow(win, false, false);
            _interface.SetFocus(win, true);
            m_gadget = win;
            return win;
        }

        /// <summary>
        /// Fills the key and length boxes, rebuilds the tabs from the keyframe's channels, and
        /// wires OK. Without a btn_ok gadget it reports and returns before any channel tab is
        /// created.
        /// </summary>
        private void Setup(IWindowInterface _interface, Window _gadget, IKeyframe _keyframe, float _key, ValueDialogCallback _save)
        {
            NumericTextBox textboxKey = _gadget.FindGadget<NumericTextBox>("textbox_key");
            if (textboxKey != null)
            {
                textboxKey.Value = _key;
                // Keeps the window title in step with the key as the user edits it.
                textboxKey.OnUpdate.DoEveryTime(() =>
                {
                    _gadget.LocaliseArgs = new string[] { textboxKey.ValueToString() };
                });
            }
            NumericTextBox textboxLength = _gadget.FindGadget<NumericTextBox>("textbox_length");
            if (textboxLength != null)
            {
                // A new keyframe, passed as null, defaults to length 1.
                textboxLength.Value = _keyframe?.Length ?? 1;
            }
            TabControl tabControl = _gadget.FindGadget<TabControl>("tabcontrol");
            // Clears any tabs the layout defines, so the only tabs are the ones built for channels
            // below.
            tabControl.CloseAllTabs();
            
            Button btnOk = _gadget.FindGadget<Button>("btn_ok");
            if (btnOk == null)
            {
                YYDebug.MissingLayout("ShowValueDialog", "Setup");
                return;
            }
            btnOk.OnButtonClick.DoEveryTime(() =>
            {
                m_userAccepted = true;
                // Values are keyed by the channel number each tab reports from its own textbox,
                // not by the tab's position.
                ChannelValueCollection<IKeyframeData> data = new ChannelValueCollection<IKeyframeData>(tabControl.TabCount);
                foreach (TabItem item in tabControl.TabItems)
                {
                    IKeyframeData val = GetValueDialogResult(item, out int channel);
                    data[channel] = val;
                }
                // Length defaults to 1 when the layout has no length box, and the key falls back
                // to the value originally passed in.
                float lenVal = 1.0f;
                if (textboxKey != null)
                {
                    _key = textboxKey.Value;
                }
                if (textboxLength != null)
                {
                    lenVal = textboxLength.Value;
                }
                // Which close hook runs depends on m_userAccepted, set above, and not on the
                // reason passed here.
                _gadget.Close(eWindowCloseReason.Cancel);
                _save(_key, lenVal, data);
            });

            // Existing channels are added before the OnTabAdded handler is attached, so they are
            // not built twice. Tabs added afterwards take the channel after the highest one in use.
            SetupChannels(_interface, tabControl, _keyframe);
            // Example: existing channels 0 and 3 give nextChannel 4, so the next tab the user adds
            // becomes channel 4; with no keyframe it starts at 0.
            int nextChannel = 0;
            if (_keyframe != null)
            {
                foreach (int existingChannel in _keyframe.GetChannels())
                {
                    nextChannel = Math.Max(nextChannel, existingChannel + 1);
                }
            }
            tabControl.OnTabAdded.DoEveryTime((TabControl _tabcontrol, TabItem _tabitem) =>
            {
                // The captured counter is shared by all later tabs and closing a tab never lowers
                // it, so each added tab gets a fresh number.
                int index = nextChannel++;
                IKeyframeData val = _keyframe?.GetValue(index);
                GUIBase panel = CreateChannelGadget(val, _interface, index);
                CreateTabItem(_tabitem, panel, index);
            });
            // A dialog with no tabs yet starts with one empty tab, so index 0 exists below.
            if (tabControl.TabCount == 0)
            {
                tabControl.AddTab();
            }
            // Stops the user from closing the first tab, so the dialog keeps at least that
            // channel.
            tabControl[0].EnableCloseButton(false);
            tabControl.ActivateTab(tabControl[0]);
        }

        /// <summary>
        /// Adds one tab per existing channel in the order GetChannels gives. If a channel's layout
        /// fails to build, it stops there and the remaining channels get no tab.
        /// </summary>
        private void SetupChannels(IWindowInterface _interface, TabControl _tabControl, IKeyframe _keyframe)
        {
            if (_keyframe == null)
            {
                return;
            }
            foreach (int channel in _keyframe.GetChannels())
            {
                IKeyframeData val = _keyframe.GetValue(channel);
                GUIBase panel = CreateChannelGadget(val, _interface, channel);
                if (panel == null)
                {
                    return;
                }
                TabItem tabItem = _tabControl.AddTab();
                CreateTabItem(tabItem, panel, channel);
            }
        }

        private void CreateTabItem(TabItem _tabItem, GUIBase _gadget, int _channel)
        {
            _tabItem.AllowEditTitle = false;
            _tabItem.LocalisedLabel = "ValueDialog_TabTitle";
            // The tab title is built from the channel number, so channel 2 gets the argument "2".
            _tabItem.LocalisationArguments = new string[] { _channel.ToString() };
            _tabItem.AddChildGadget(_gadget, true);
        }

        /// <summary>
        /// Builds the subclass's layout and lets SetupValueDialog fill it. Any exception from
        /// building or filling is logged and turned into null, as is a result that is not exactly
        /// one GUIBase.
        /// </summary>
        private GUIBase CreateChannelGadget(IKeyframeData _data, IWindowInterface _interface, int _channel)
        {
            if (m_layoutname == null)
            {
                YYDebug.MissingLayout("BaseValueDialog is missing value dialog layout", "CreateChannelGadget");
                return null;
            }
            try
            {
                IList<IGadget> result = _interface.CreateLayout(m_layoutname);
                if (result == null || result.Count != 1)
                {
                    return null;
                }
                if (!(result[0] is GUIBase layout))
                {
                    YYDebug.MissingLayout(m_layoutname, "CreateChannelGadget");
                    return null;
                }
                SetupValueDialog(_interface, layout, _data, _channel);
                return layout;
            }
            catch (Exception e)
            {
                YYDebug.PrintException("IKeyframeData value dialog error", e, "CreateChannelGadget");
            }
            return null;
        }
    }
}
