/*
 * Shows a remote worker's settings as an editable list and posts edits back to the worker.
 * SetWorker builds the settings URL from the worker info's "hostname" entry and starts an
 * asynchronous GET. The JSON reply, an object of string pairs, is re-keyed in descending key order
 * and handed to BuildSettingsUI on the next WindowManager process tick, which adds one
 * label/textbox row per setting. Row edits write into the shared m_settings dictionary and enable
 * the submit button. SubmitChanges sends every setting, not only the changed ones, as a
 * form-encoded POST to the settings URL plus "/edit". Connection errors are logged and routed to
 * OnConnectionFailed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using System.Diagnostics;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets.RemoteWorker
{
    internal sealed class RemoteWorkerSettings : GUIBase
    {
        /// <summary>
        /// Info given to SetWorker; only its "hostname" entry is read here.
        /// </summary>
        private Dictionary<string, object> m_workerInfo;

        /// <summary>
        /// The dictionary passed to BuildSettingsUI; row edits write into it and SubmitChanges
        /// posts all of its entries.
        /// </summary>
        private IDictionary<string, string> m_settings;

        private string m_settingsUrl;

        private StackPanel m_settingsPanel;

        private string m_workerName;

        private Button m_submitButton;

        /// <summary>
        /// Set by any row edit and cleared on submit, so an unchanged list is never posted.
        /// </summary>
        private bool m_dirty;

        /// <summary>
        /// One settings row: a label named from the setting key and a textbox holding its value,
        /// with text changes re-raised through OnValueChanged.
        /// </summary>
        private sealed class RemoteWorkerSettingGadget : GUIBase, IGadget
        {
            private Label m_label;

            private TextBox m_textbox;

            public WeakEvent<InputValueChanged> OnValueChanged;

            public RemoteWorkerSettingGadget(string _name, string _value)
            {
                StyleName = "remote_worker_setting";
                AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("RemoteWorkerUISetting")), null);
                m_label = this.FindGadget<Label>("name", true);
                m_textbox = this.FindGadget<TextBox>("value", true);
                if (m_label != null)
                {
                    // Uses the localised string "remote_worker_<key>" when it exists; otherwise
                    // debug builds assert, and the caption falls back to the key with spaces, e.g.
                    // "max_jobs" becomes "max jobs".
                    if (!Language.HasString("remote_worker_" + _name))
                    {
                        Debug.Assert(false, "Add remote_worker_" + _name + " to localisation!");
                        m_label.Caption = _name.Replace("_", " ");
                    }
                    else
                    {
                        m_label.LocalisationCaption = "remote_worker_" + _name;
                    }
                }
                if (m_textbox != null)
                {
                    m_textbox.Text = _value;
                    m_textbox.OnTextChanged += TextChanged;
                }
            }

            public void Load(XmlElement _node)
            {
                LayoutManager.BasicLoad<RemoteWorkerSettingGadget>(this, _node);
            }

            public void AddLayout(XmlElement _node, LayoutInstanceID _layout)
            {
                LayoutManager.BasicAddLayout<RemoteWorkerSettingGadget>(this, _node, _layout, true);
            }

            public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
            {
                return LayoutManager.BasicSave(this, _parentNode, _document);
            }

            /// <summary>
            /// Fires on every keystroke; the panel's handler in BuildSettingsUI records the value.
            /// </summary>
            private void TextChanged(string _value)
            {
                OnValueChanged.Throw(_value);
            }
        }

        public RemoteWorkerSettings()
        {
            ScrollPanel scrollPanel = new ScrollPanel();
            scrollPanel.Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false);
            scrollPanel.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
            scrollPanel.Right = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
            scrollPanel.Top = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
            // The 32-pixel bottom inset leaves a strip below the scroll area for the submit
            // button.
            scrollPanel.Bottom = new GUIAlignmentInput(32f, eGUIAlignmentMode.Pixel, true);
            scrollPanel.ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.AdjustToScrollBars;

            m_submitButton = new Button();
            m_submitButton.Bottom = new GUIAlignmentInput(2f, eGUIAlignmentMode.Pixel, true);
            m_submitButton.Left = null;
            m_submitButton.Right = null;
            m_submitButton.Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Pixel, true);
            m_submitButton.LocalisedLabel = "RemoteWorker_Submit";
            m_submitButton.OnButtonClick += SubmitChanges;
            // Starts disabled; the first row edit enables it.
            m_submitButton.Deactivated = true;

            m_settingsPanel = new StackPanel();
            m_settingsPanel.StackOrder = eStackOrder.TopToBottom;
            m_settingsPanel.Top = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
            m_settingsPanel.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
            m_settingsPanel.Right = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
            m_settingsPanel.ResizeMode = eStackPanelResizeMode.ResizeHeight;

            scrollPanel.AddChildGadget(m_settingsPanel, -1);
            AddChildGadget(scrollPanel, -1);
            AddChildGadget(m_submitButton, -1);
        }

        private void SubmitChanges()
        {
            if (!m_dirty)
            {
                return;
            }
            // Cleared before sending, so edits made while the request is in flight mark the panel
            // dirty again.
            m_dirty = false;
            m_submitButton.Deactivated = true;

            StringBuilder builder = new StringBuilder();
            bool first = true;
            foreach (KeyValuePair<string, string> setting in m_settings)
            {
                if (!first)
                {
                    builder.Append("&");
                }
                else
                {
                    first = false;
                }
                // Only values are URL-encoded; keys go in as they are. Example: threads=4 and
                // mode=fast give "fronkensteen_threads=4&fronkensteen_mode=fast", in the
                // dictionary's enumeration order.
                builder.Append("fronkensteen_" + setting.Key + "=" + EvdaRenHttpUtility.UrlEncode(setting.Value));
            }
            string postData = builder.ToString();
            try
            {
                // UploadStringAsync starts the POST without waiting for the reply, so only errors
                // raised while starting it reach this catch.
                using (WebClient client = new WebClient())
                {
                    client.UploadStringAsync(new Uri(m_settingsUrl + "/edit", UriKind.Absolute), "POST", postData);
                }
            }
            catch (Exception e)
            {
                YYDebug.PrintException("Unable to send altered settings to remote worker", e, "SubmitChanges", "c:\\hudson\\ZeusBase\\ZeusGreen\\SolbeTec\\IDE\\Core\\IDE\\GUI\\Gadgets\\RemoteWorker\\RemoteWorkerSettings.cs", 81);
                OnConnectionFailed();
            }
        }

        /// <summary>
        /// _info must contain "hostname", or the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        public void SetWorker(string _name, Dictionary<string, object> _info)
        {
            m_workerName = _name;
            m_workerInfo = _info;
            m_settingsUrl = "http://" + m_workerInfo["hostname"] + "/settings";
            // Returns at once; the rows are built later, when the download completes.
            GetSettingsAsync(BuildSettingsUI);
        }

        private void BuildSettingsUI(IDictionary<string, string> _settings)
        {
            Debug.Assert(IDE.IsMainThread, "Can't generate UI -- not on UI thread");
            m_settings = _settings;
            foreach (KeyValuePair<string, string> setting in _settings)
            {
                string key = setting.Key;
                RemoteWorkerSettingGadget gadget = new RemoteWorkerSettingGadget(key, setting.Value);
                // Each row's handler captures its own key, so an edit updates only that setting.
                gadget.OnValueChanged += (string _value) =>
                {
                    m_submitButton.Deactivated = false;
                    m_dirty = true;
                    m_settings[key] = _value;
                };
                m_settingsPanel.AddChildGadget(gadget, -1);
            }
        }

        /// <summary>
        /// Only the download sits inside the try; on failure the callback is never called.
        /// </summary>
        private async void GetSettingsAsync(Action<IDictionary<string, string>> _onLoaded)
        {
            string json;
            try
            {
                using (WebClient client = new WebClient())
                {
                    json = await client.DownloadStringTaskAsync(m_settingsUrl);
                }
            }
            catch (Exception e)
            {
                YYDebug.PrintException("Unable to connect to remote worker [change settings]", e, "GetSettingsAsync", "c:\\hudson\\ZeusBase\\ZeusGreen\\SolbeTec\\IDE\\Core\\IDE\\GUI\\Gadgets\\RemoteWorker\\RemoteWorkerSettings.cs", 132);
                OnConnectionFailed();
                return;
            }

            // Expects a flat JSON object with string values, e.g. {"b":"1","a":"2"}.
            IDictionary<string, string> settings = JsonConvert.DeserializeObject<IDictionary<string, string>>(json);
            // Sorts keys in descending order (a, c, b become c, b, a) and inserts them into a new
            // dictionary in that order.
            List<KeyValuePair<string, string>> sorted = settings.OrderByDescending(_pair => _pair.Key).ToList();
            settings = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> setting in sorted)
            {
                settings[setting.Key] = setting.Value;
            }

            // Defers the callback to the next WindowManager process tick, the thread
            // BuildSettingsUI asserts is the UI thread. The handler unsubscribes first, so it runs
            // only once.
            WindowManager.OnProcess += (TimeSpan _delta) =>
            {
                WindowManager.OnProcess.RemoveThis();
                _onLoaded(settings);
            };
        }

        /// <summary>
        /// Called after a failed GET or a POST that could not be started; it has no body.
        /// </summary>
        private void OnConnectionFailed()
        {
        }
    }
}
