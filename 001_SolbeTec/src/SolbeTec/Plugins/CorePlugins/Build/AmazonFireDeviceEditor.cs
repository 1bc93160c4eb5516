/*
 * Turns the Android device editor into a device editor for the "amazonfire" platform. It reuses
 * the Android layout, wires the add, detect and clear buttons, and removes the AVD button and adb
 * label. Detect collects every adb-visible device from the configured SDK. RemoveNonAmazonDevices
 * then queries each device's manufacturer through adb and keeps only those whose output contains
 * "Amazon". Both warning dialogs share the m_warning field, which is reset when a dialog is
 * destroyed, so one warning is open at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EvdaRen.Plugins.Enums;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.DataGridView;
using SolbeTec.GUI.Manager;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Windows;
using SolbeTec.OTF;
using Microsoft.Win32;
using Preferences = SolbeTec.Preferences;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [Attributes.ModuleName("Amazon Fire Device Editor", "Allows management of devices for each platform")]
    class AmazonFireDeviceEditor : AndroidDeviceEditor
    {
        public AmazonFireDeviceEditor()
        {
            // Sets the platform id in the constructor so base-class logic keyed on mPlatform uses
            // this editor's id.
            mPlatform = "amazonfire";
        }

        ~AmazonFireDeviceEditor()
        {
            Dispose(false);
        }

        public override string GetPlatformName()
        {
            return "AmazonFire";
        }

        public override void AddGadgets(ScrollPanel parent)
        {
            List<IGadget> gadgets = m_windowManager.CreateLayout("AndroidDeviceEditor");
            // The layout must yield exactly one root gadget; a null result, an empty list or
            // several gadgets all throw.
            if (gadgets == null || gadgets.Count != 1)
            {
                throw new Exception();
            }
            // Only the first call builds and wires the gadget tree; later calls reattach the
            // cached m_base, so button handlers are never subscribed twice.
            if (m_base == null)
            {
                m_base = gadgets[0] as GUIBase;
                
                // Forwards destruction of the root gadget to the editor's own OnDestroyed.
                m_base.OnDestroyed += _ => { this.OnDestroyed(); };
                parent.AddChildGadget(m_base);

                Button btnAdd = m_base.FindGadget<Button>("add");
                Button btnDetect = m_base.FindGadget<Button>("detect");
                Button btnRunAVD = m_base.FindGadget<Button>("run_avd");
                Label lblSelected = m_base.FindGadget<Label>("adb_label");

                if (btnAdd != null)
                {
                    btnAdd.OnButtonClick += new ButtonClick(AddDevice);
                    // Add and detect both get a fixed absolute width of 49.
                    btnAdd.Width = new GUIAlignmentInput(49.0f, eGUIAlignmentMode.POS_ABSOLUTE, false);
                }

                if (btnDetect != null)
                {
                    btnDetect.OnButtonClick += new ButtonClick(Detect);
                    btnDetect.Width = new GUIAlignmentInput(49.0f, eGUIAlignmentMode.POS_ABSOLUTE, false);
                }

                if (btnRunAVD != null)
                {
                    // The AVD launch button and the adb label are destroyed, so this editor offers
                    // neither.
                    btnRunAVD.Destroy();
                }

                if (lblSelected != null)
                {
                    lblSelected.Destroy();
                }

                Button btnClear = m_base.FindGadget<Button>("clear");
                if (btnClear != null)
                {
                    btnClear.OnButtonClick += new ButtonClick(ClearDevices);
                }
                // Populates the device list once, after all handlers are wired.
                UpdateList();
            }
            else
            {
                parent.AddChildGadget(m_base);
            }
        }

        protected override void Detect()
        {
            // Clearing first stops devices from a previous detection from surviving this run.
            m_detectedDevices.Clear();
            m_windowManager.UpdateProgressBar("detecting_devices", 0.0f);
            AmazonFirePreferences android_preferences = Preferences.amazonfire_preferences;

            // Fills m_detectedDevices with every device adb reports; the filter below narrows it.
            GetAllAndroidDevices(android_preferences.sdk_location);
            // Remove all non-Amazon devices.
            RemoveNonAmazonDevices();
            m_windowManager.CompleteProgressBar("detecting_devices");

            StackPanel panel = m_base.FindGadget<StackPanel>("device_stack");
            if (panel != null)
            {
                // Shows each remaining device in device_stack; if that panel is missing, the
                // filtered results are still stored but nothing is displayed.
                foreach (KeyValuePair<string, Dictionary<string, object>> dev in m_detectedDevices)
                {
                    AddExistingDevice(panel, dev.Value);
                }
            }
        }

        private void RemoveNonAmazonDevices()
        {
            // Checked collects the devices to keep, because m_detectedDevices cannot be modified
            // while it is being enumerated.
            Dictionary<string, Dictionary<string, object>> Checked = new Dictionary<string, Dictionary<string, object>>();
            AmazonFirePreferences android_preferences = Preferences.amazonfire_preferences;
            // Runs adb only when the platform-tools check returns 0; otherwise it shows the SDK
            // warning and keeps no devices.
            if (SolbeTec.FileAPI.FileSystem.DirectoryExists(RalvoVel.Combine(android_preferences.sdk_location, "platform-tools")).wait() == 0)
            {
                int count = 0;
                foreach (KeyValuePair<string, Dictionary<string, object>> dev in m_detectedDevices)
                {
                    // Progress is the fraction of devices finished before the current one: with 4
                    // devices it reads 0, 0.25, 0.5 and 0.75, and Detect completes the bar.
                    m_windowManager.UpdateProgressBar("detecting_devices", (float)count / m_detectedDevices.Count);
                    count++;
                    Process adb = new Process();
                    adb.StartInfo.FileName = RalvoVel.Combine(android_preferences.sdk_location, "platform-tools","adb");
                    // -s targets the device by its dictionary key, and getprop reads its
                    // manufacturer property.
                    adb.StartInfo.Arguments = string.Format("-s \"{0}\" shell getprop ro.product.manufacturer", dev.Key);
                    adb.StartInfo.RedirectStandardOutput = true;
                    adb.StartInfo.RedirectStandardInput = true;
                    adb.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    adb.StartInfo.UseShellExecute = false;
                    adb.StartInfo.CreateNoWindow = true;
                    adb.StartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;

                    adb.Start();

                    using (System.IO.StreamReader sr = adb.StandardOutput)
                    {
                        // Reads all output before waiting for exit, so adb cannot stall on a full
                        // pipe; the "Amazon" match is case-sensitive.
                        string tmp = sr.ReadToEnd();
                        if (tmp.Contains("Amazon"))
                        {
                            Checked.Add(dev.Key, dev.Value);
                        }
                    }

                    // Polls every millisecond until adb exits, then disposes it.
                    while (!adb.HasExited)
                    {
                        Thread.Sleep(1);
                    }
                    adb.Dispose();
                }
            }
            else
            {
                // If a warning is already open, it is focused instead of stacking a second dialog.
                if (m_warning == null)
                {
                    m_warning = MessageDialog.ShowWarning("platformdevice_androidsettings_title",
                                                                  "platformdevice_androidsettings_sdk_misconfigured", null, true);
                    m_warning.OnDestroyed += _ => { m_warning = null; };
                }
                else
                {
                    m_windowManager.SetFocus(m_warning);
                }
            }
            // Warns only when no device was kept and m_existing is also empty; if the SDK warning
            // is still open, it is focused instead.
            if (Checked.Count == 0 && m_existing.Count == 0)
            {
                if (m_warning == null)
                {
                    m_warning = MessageDialog.ShowWarning("amazonfire_nodevices_title",
                                                                  "amazonfire_nodevices_messages", null, true);
                    m_warning.OnDestroyed += _ => { m_warning = null; };
                }
                else
                {
                    m_windowManager.SetFocus(m_warning);
                }
            }
            // Replaces the detected set rather than editing it; it ends up empty when the SDK
            // check failed.
            m_detectedDevices = Checked;
        }
    }
}
