/*
 * Runs the shared keyframe value dialog: a window with key and length boxes and one tab per
 * channel, each tab holding a gadget built from the subclass's layout. CreateGadget builds the
 * window. Setup then fills the tabs through SetupChannels and CreateChannelGadget. The OK handler
 * asks GetValueDialogResult for each tab's value and passes the key, length and per-channel values
 * to the save callback. Subclasses supply only the per-tab setup and readback plus the two close
 * hooks, which run from the window's destroy event according to m_userAccepted.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.DnD.Arguments;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Dialogs;
using SolbeTec.GUI.Gadgets.Tree;
using SolbeTec.GUI.Gadgets.Table;
using SolbeTec.GUI.Events;
using SolbeTec.GUI.Input;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public abstract class BaseValueDialog : IKeyframeValueDialog
    {
        /// <summary>
        /// Set by the OK handler and read when the window is destroyed, to choose between
        /// OnClosedAfterAccept and OnClosedAfterCancel.
        /// </summary>
        protected bool m_userAccepted = false;
        protected GUIBase m_gadget = null;
        /// <summary>
        /// Layout created once per channel tab; if it is null, every channel gadget fails to build.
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

        public GUIBase CreateGadget(IWindowInterface _interface, IKeyframe _keyframe, float _key, ValueDialogCallback _save)
        {
            // The layout must yield exactly one gadget, and that gadget must be a Window.
            // Otherwise the failure is logged and null is returned, with nothing added to the
            // interface.
            IList<IGadget> uncastedGadget = _interface.CreateLayout("ShowValueDialog");
            if (uncastedGadget == null || uncastedGadget.Count != 1)
            {
                YYDebug.MissingLayout("ShowValueDialog", "CreateGadget");
                return null;
            }
            Window window = uncastedGadget[0] as Window;
            if (window == null)
            {
                YYDebug.MissingLayout("ShowValueDialog", "CreateGadget");
                return null;
            }
            // The key is formatted with the invariant culture, so a key like 1.5 appears with a
            // dot whatever the user's locale.
            window.LocaliseArgs = new string[]{
                _key.ToString(CultureInfo.InvariantCulture)
            };
            window.OnDestroyed.DoEveryTime((_self) => {
                if (m_userAccepted)
                {
                    OnClosedAfterAccept();
                }
                else
                {
                    OnClosedAfterCancel();
                }
            });

            Button   cancelButton = window.FindGadget<Button>("btn_cancel");
            if (cancelButton != null)
            {
                cancelButton.OnButtonClick.DoEveryTime(() => { window.Close(eWindowCloseReason.Cancel); });
            }

            // Setup runs before the window is added and focused, so the tabs and handlers exist
            // when the window first appears.
            Setup(_interface, window, _keyframe, _key, _save);

            _interface.AddWindow(window);
            _interface.SetFocus(window, true);
            m_gadget = window;
            return window;
        }

        private void Setup(IWindowInterface _interface, Window _gadget, IKeyframe _keyframe, float _key, ValueDialogCallback _save)
        {
            NumericTextBox textboxKey = _gadget.FindGadget<NumericTextBox>("textbox_key");
            if (textboxKey != null)
            {
                textboxKey.Value = _key;
                // Keeps the window's localised arguments in step with the key box, replacing the
                // invariant key string set in CreateGadget.
                textboxKey.OnUpdate.DoEveryTime(() => { _gadget.LocaliseArgs = new string[]{textboxKey.ValueToString()}; });
            }

            NumericTextBox textboxLength = _gadget.FindGadget<NumericTextBox>("textbox_length");
            if (textboxLength != null)
            {
                // A new keyframe defaults to length 1.
                textboxLength.Value = (_keyframe?.Length ?? 1f);
            }

            TabControl tabControl = _gadget.FindGadget<TabControl>("tabcontrol");
            tabControl.CloseAllTabs();
            
            Button okButton   = _gadget.FindGadget<Button>("btn_ok");
            if (okButton == null)
            {
                YYDebug.MissingLayout("ShowValueDialog", "Setup");
                return;
            }
            okButton.OnButtonClick.DoEveryTime(() => {
                // Set before closing, so the destroy hook takes the accept path.
                m_userAccepted = true;

                // Each tab writes its value at the channel it reports, so if two tabs report the
                // same channel, only the later tab's value remains.
                ChannelValueCollection<IKeyframeData> channelValueCollection = new ChannelValueCollection<IKeyframeData>(tabControl.TabCount);
                foreach(TabItem gadget in tabControl.TabItems)
                {
                    int channel;
                    IKeyframeData keyframeData = GetValueDialogResult(gadget, out channel);
                    channelValueCollection[channel] = keyframeData;
                }

                float length = 1f;
                if (textboxKey != null)
                {
                    _key = textboxKey.Value;
                }
                if (textboxLength != null)
                {
                    length = textboxLength.Value;
                }
                // The window is closed before the save callback runs. The key and length passed on
                // are read from the boxes when OK is pressed, falling back to the original key and
                // to 1 if a box is missing.
                _gadget.Close(eWindowCloseReason.Cancel);
                _save(_key, length, channelValueCollection);
            });

            // Tabs for channels already in the keyframe are added before the OnTabAdded handler
            // below is attached, so SetupChannels builds their content itself.
            SetupChannels(_interface, tabControl, _keyframe);

            int nextChannel = 0;
            if (_keyframe != null)
            {
                foreach (int existingChannel in _keyframe.GetChannels())
                {
                    // With existing channels 0 and 2 this yields 3, so the next added tab gets
                    // channel 3.
                    nextChannel = Math.Max(nextChannel, existingChannel + 1);
                }
            }

            tabControl.OnTabAdded.DoEveryTime((_tabcontrol, _tabitem) => {
                // A newly added tab takes the channel after the highest one in use.
                int channel = nextChannel++;

                IKeyframeData data = _keyframe?.GetValue(channel);
                GUIBase gadget = CreateChannelGadget(data, _interface, channel);
                CreateTabItem(_tabitem, gadget, channel);
            });
            // A dialog with no tabs yet starts with one empty tab, so index 0 exists below.
            if (tabControl.TabCount == 0)
            {
                tabControl.AddTab();
            }

            // The first tab has no close button, so the user cannot close it that way.
            tabControl[0].EnableCloseButton(false);
            tabControl.ActivateTab(tabControl[0]);
        }

        private void SetupChannels(IWindowInterface _interface, TabControl _tabControl, IKeyframe _keyframe)
        {
            if (_keyframe == null)
            {
                return;
            }

            IList<int> channels = _keyframe.GetChannels();
            foreach(int channel in channels)
            {
                IKeyframeData channelData = _keyframe.GetValue(channel);
                GUIBase smartGadget = CreateChannelGadget(channelData, _interface, channel);
                if (smartGadget == null)
                {
                    return;
                }

                TabItem newTab = _tabControl.AddTab();
                CreateTabItem(newTab, smartGadget, channel);
            }
        }

        private void CreateTabItem(TabItem _tabItem, GUIBase _gadget, int _channel)
        {
            _tabItem.AllowEditTitle = false;
            // Tab titles cannot be edited and are localised with the channel number as their
            // argument.
            _tabItem.LocalisedLabel = "ValueDialog_TabTitle";
            _tabItem.LocalisationArguments = new string[]{
                _channel.ToString()
            };
            _tabItem.AddChildGadget(_gadget);
        }

        private GUIBase CreateChannelGadget(IKeyframeData _data, IWindowInterface _interface, int _channel)
        {
            if (m_layoutname == null)
            {
                YYDebug.MissingLayout("BaseValueDialog is missing value dialog layout", "CreateChannelGadget");
                return null;
            }

            // Exceptions from creating the layout or from the subclass's SetupValueDialog are
            // logged and turned into a null return.
            try
            {
                IList<IGadget> uncastedGadget = _interface.CreateLayout(m_layoutname);
                if (uncastedGadget == null || uncastedGadget.Count != 1)
                {
                    return null;
                }
                GUIBase gadget = uncastedGadget[0] as GUIBase;
                if (gadget == null)
                {
                    YYDebug.MissingLayout(m_layoutname, "CreateChannelGadget");
                    return null;
                }

                SetupValueDialog(_interface, gadget, _data, _channel);
                return gadget;
            }
            catch(Exception _ex)
            {
                YYDebug.PrintException("IKeyframeData value dialog error", _ex);
                return null;
            }
        }
    }
}
