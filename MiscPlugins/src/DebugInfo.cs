/*
 * Docks a debug panel in the IDE that shows frame timing, mouse positions, details of the focused
 * gadget and window, and tools for DPI override, skin reload, bounds highlighting and a native
 * crash test. Initialise builds the window from the "DebugInfo" layout and wires every callback.
 * Each frame, WindowManager.OnProcess runs EnsureRender, which samples FPS and asks the render
 * panel to redraw; that redraw runs DebugInfo_Render to build and draw the text. Focus changes
 * move the green bounds overlay from the old gadget to the new one. Because the window field is
 * static, a second activation only refocuses the existing window, and destroying the window
 * unhooks the global handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using global::Core.CoreOS.FileAPI;
using global::Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using Laptop = global::Core.CoreOS.System.Laptop;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using FontManager = SolbeTec.Graphics.FontManager;
using RalvoVel = SolbeTec.Core.Utils.RalvoVel;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("Debug Info", "Shows some simple IDE debug information")]
    public class DebugInfo : IProvideIDE, IDisposable, IShortcutContext
    {
        public void Dispose()
        {
            // Dispose(bool) only sets the disposed flag, so this call releases nothing; the
            // finalizer is suppressed after it.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Static, so it is shared by every instance: while it is non-null, Initialise treats the
        /// panel as already open.
        /// </summary>
        static Window m_window;
        ModulePackage m_ide;
        FontTTF m_debugFont;
        GUIBase m_renderPanel;
        /// <summary>
        /// Set from the "check_count" checkbox; when false, DebugInfo_Render skips
        /// GUIBase.GetGadgetCount.
        /// </summary>
        bool m_trackGadgetCount;

        /// <summary>
        /// The gadget that may carry the RenderGadgetBounds post-render hook; the hook must be
        /// removed from it before this field is reassigned.
        /// </summary>
        GUIBase m_activeGadget;
        CheckBox m_showBoundsCheckbox;
        CheckBox m_showDimensionsCheckbox;
        Button m_selectParentBtn;
        /// <summary>
        /// Both shortcut fields hold the result of the last KeyboardShortcutManager lookup made on
        /// a focus change, and are shown as text at render time.
        /// </summary>
        GUIBase m_shortcutGadget;
        IProvideIDE m_shortcutModule;

        public ModulePackage Package { get { return m_ide; } }

        [DllImport("IDENativeLib", EntryPoint = "DieDieDie")]
        public static extern void DieDieDie();
        /// <summary>
        /// Logs before and after calling the native export, so a managed exception from the call is
        /// written to the developer log instead of propagating to the button handler.
        /// </summary>
        static void DebugInfo_Die()
        {
            Log.WriteLine(eLog.Developer, "Crash Test....");
            try
            {
                DieDieDie();
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Developer, "DebugInfo_Die(): {0}", e.Message);
            }
        }

        public void Initialise(ModulePackage _ide)
        {
            // A window already exists, so this new instance is deactivated at once and only the
            // existing window gets focus.
            if (m_window != null)
            {
                _ide.WindowManager.SetFocus(m_window, true);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }

            m_ide = _ide;
            // Only the first element of the created layout is used; if it is not a Window, the
            // module deactivates itself.
            m_window = m_ide.WindowManager.CreateLayout("DebugInfo")[0] as Window;
            if (m_window == null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }
            m_ide.WindowManager.AddWindow(m_window, false);
            var dpiBox = m_window.FindGadget<NumericTextBox>("textbox_dpi");
            // Starts from the horizontal DPI of the desktop under the mouse; any edit applies the
            // same value to both axes through OverrideDPI.
            dpiBox.Value = DesktopManager.Get(WindowManager.MouseOverDesktopID).DpiX.dpi;
            dpiBox.OnValueChanged.DoEveryTime(_value =>
            {
                SolbeTec.IDE.OverrideDPI((int)dpiBox.Value, (int)dpiBox.Value);
            });

            var tracksw = m_window.FindGadget<CheckBox>("check_count");
            if (tracksw != null)
            {
                tracksw.OnUpdated.DoEveryTime(_checked =>
                {
                    m_trackGadgetCount = _checked;
                    m_window.RequireRender = true;
                });
            }

            var crashButton = m_window.FindGadget<Button>("crash_button");
            if (crashButton != null)
                crashButton.OnButtonClick.DoEveryTime(DebugInfo_Die);

            var skinSelectList = m_window.FindGadget<ComboBox>("skin_select");
            var skinButton = m_window.FindGadget<Button>("skin_button");
            if (skinSelectList != null)
            {
                UpdateSkinList(skinSelectList);
                if (skinButton != null)
                {
                    skinButton.OnButtonClick.DoEveryTime(() => {
                        // When the chosen skin differs from the saved one, only the flag and the
                        // preference are set; when they match, the stored value would not change,
                        // so ReloadSkin is called directly with the expanded current skin path.
                        if (skinSelectList.SelectionListBox.SelectedCaption() != PreferencesManager.Get<string>("machine.General Settings.Skin", false))
                        {
                            SolbeTec.IDE.IsDevSkinReload = true;
                            PreferencesManager.Set<string>("machine.General Settings.Skin", skinSelectList.SelectionListBox.SelectedCaption());
                        }
                        else
                            SolbeTec.IDE.ReloadSkin(MacroExpansion.Expand("${current_skin}"));
                    });
                }
            }
            // The layout is updated before docking on the right, and the "rpanel" gadget is then
            // required, because its render callback is hooked without a null check.
            m_window.UpdateLayout(false);
            m_ide.WindowManager.GetDock(eDockContainerType.eRight).DockGadget(m_window);
            m_renderPanel = m_window.FindGadget("rpanel");
            m_renderPanel.OnClientRender.DoEveryTime(DebugInfo_Render);

            // These handlers are static and global, so they stay active until the OnDestroyed
            // handler below removes them.
            WindowManager.OnFocusChange.DoEveryTime(OnFocusGadgetChanged);
            WindowManager.OnProcess.DoEveryTime(EnsureRender);
            m_window.OnDestroyed.DoEveryTime(gadget =>
            {
                // Clearing the static field first lets a later Initialise build a fresh window;
                // the bounds hook is also removed so no gadget keeps drawing the overlay.
                m_window = null;
                UpdateFocusGadgetDebugBounds(m_activeGadget, false);
                m_activeGadget = null;
                WindowManager.OnProcess.Remove(EnsureRender);
                WindowManager.OnFocusChange.Remove(OnFocusGadgetChanged);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            });
            m_debugFont = FontManager.GetFont(SolbeTec.IDE.DefaultFont, SolbeTec.IDE.DefaultFontSize, SolbeTec.IDE.DefaultFontStyle, SolbeTec.IDE.DefaultFontStyleAA, SolbeTec.IDE.DefaultFontStyleName);

            m_showBoundsCheckbox = m_window.FindGadget<CheckBox>("show_bounds_checkbox");
            if (m_showBoundsCheckbox != null)
            {
                m_showBoundsCheckbox.OnUpdated.DoEveryTime(_checked =>
                {
                    UpdateFocusGadgetDebugBounds(m_activeGadget, _checked);
                });
            }
            m_selectParentBtn = m_window.FindGadget<Button>("select_parent_btn");
            if (m_selectParentBtn != null)
            {
                m_selectParentBtn.OnButtonClick.DoEveryTime(OnSelectParentClicked);
            }
            // This checkbox has no handler; DebugInfo_Render reads its Checked state on each draw.
            m_showDimensionsCheckbox = m_window.FindGadget<CheckBox>("show_dimensions_checkbox");
        }

        void UpdateSkinList(ComboBox skin_select_list)
        {
            // "Dark" is the fallback list only if the first callback never runs; wait() blocks
            // until each directory listing completes, so the two steps run in order.
            string[] skins = { "Dark" };
            FileSystem.GetDirectoryEntries("${skin_path}", "*", SearchOption.TopDirectoryOnly, new FileOpCompleteCallback((_res, _ud) =>
            {
                skins = _res as string[];
                for (int i = 0; i < skins.Length; i++) skins[i] = Path.GetFileName(skins[i]);
            }), null).wait();
            FileSystem.GetDirectoryEntries("${user_skin_path}", "*", SearchOption.TopDirectoryOnly, new FileOpCompleteCallback((_res, _ud) =>
            {
                var s = _res as string[];
                // User skins are appended after the built-in ones. For example, 2 entries in the
                // skin path and 1 in the user path give a 3-element array of bare file names.
                int i = skins.Length;
                Array.Resize(ref skins, i + s.Length);
                for (int ii = 0; ii < s.Length; ii++) skins[i + ii] = Path.GetFileName(s[ii]);
            }), null).wait();
            skin_select_list.SelectionListBox.AddList(skins, false);
            // The item matching the saved skin preference is preselected.
            skin_select_list.SelectionListBox.SelectSingleListItem(PreferencesManager.Get<string>("machine.General Settings.Skin", false));
        }
        void OnFocusGadgetChanged(GUIBase _activegadget, GUIBase _activewindow)
        {
            // Focus landing on the panel's own parent button or bounds checkbox is ignored, so
            // clicking them leaves the inspected gadget unchanged.
            if (_activegadget == m_selectParentBtn || _activegadget == m_showBoundsCheckbox)
                return;
            // The overlay is detached from the previous gadget before the new one gets it, and it
            // is added only while the bounds checkbox is checked.
            UpdateFocusGadgetDebugBounds(m_activeGadget, false);
            m_activeGadget = _activegadget;
            UpdateFocusGadgetDebugBounds(m_activeGadget, m_showBoundsCheckbox.Checked);

            m_shortcutGadget = null;
            m_shortcutModule = null;
            (m_shortcutGadget, m_shortcutModule) = KeyboardShortcutManager.Debug_GetFirstGadgetsWithShortcuts(_activegadget);
        }

        /// <summary>
        /// On a null gadget nothing happens; otherwise the hook is added or removed and
        /// RequireRender makes the overlay appear or vanish on the next frame.
        /// </summary>
        void UpdateFocusGadgetDebugBounds(GUIBase _gadget, bool _enabled)
        {
            if (_gadget != null)
            {
                if (_enabled)
                {
                    _gadget.OnPostRender.DoEveryTime(RenderGadgetBounds);
                }
                else
                {
                    _gadget.OnPostRender.Remove(RenderGadgetBounds);
                }
                _gadget.RequireRender = true;
            }
        }

        void OnSelectParentClicked()
        {
            // SetFocus raises OnFocusChange, so OnFocusGadgetChanged moves the overlay and the
            // shortcut info to the parent.
            if (m_activeGadget != null && m_activeGadget.parent != null)
            {
                m_ide.WindowManager.SetFocus(m_activeGadget.parent);
            }
        }

        void RenderGadgetBounds(TimeSpan _deltatime, rect _contentArea)
        {
            // Draws a green quad at 20% alpha over the area passed to the post-render callback.
            SolbeTec.Graphics.Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, new Colour(0, 1, 0, 0.2f));
        }

        /// <summary>
        /// Runs every frame. One sample is 1/delta, so a 16 ms frame adds 62.5. When the window is
        /// minimised, the samples are cleared, so the average restarts when it is shown again.
        /// </summary>
        void EnsureRender(TimeSpan _delta)
        {
            if (m_window.Minimized == false)
            {
                m_renderPanel.RequireRender = true;
                m_fpsrange.Add(1.0 / _delta.TotalSeconds);
                // The list is trimmed after each add, so it holds at most 128 samples, with the
                // oldest removed first.
                if (m_fpsrange.Count > 128)
                {
                    m_fpsrange.RemoveAt(0);
                }
            }
            else
            {
                m_fpsrange.Clear();
            }
        }

        IList<double> m_fpsrange = new List<double>(128);
        void DebugInfo_Render(TimeSpan _delta, rect _content)
        {
            // Nothing is drawn until a font has been obtained.
            if (m_debugFont != null)
            {
                string sleepStr = "";
                if (SolbeTec.IDE.Slept)
                    sleepStr += " *";
                // The result reads as count, then the loop count as 8 hex digits, then " *" if the
                // IDE slept, then delta ms. For example, 3, 255 and a sleep give "3 (000000FF) * "
                // followed by the milliseconds, with " (B)" added on battery.
                sleepStr = SolbeTec.IDE.SleptCount.ToString() + " (" + SolbeTec.IDE.FPSLoopCount.ToString("X8") + ")" + sleepStr + " " + SolbeTec.IDE.DeltaTime.TotalMilliseconds.ToString();
                if (Laptop.IsRunningOnBattery)
                    sleepStr += " (B)";

                var ypath = ProjectInfo.Current.pathToYYP;
                // The project directory is passed only when a project path is set; otherwise
                // ImageManager receives null.
                var ypj_path = !string.IsNullOrEmpty(ypath) ? RalvoVel.GetDirectoryName(ypath) : null;
                string debugInfoString = ImageManager.GetDebugInfo(ypj_path);

                debugInfoString += "\nFPS: " + (1.0 / _delta.TotalSeconds).ToString("F4");
                // Average() throws on an empty sequence, so an empty sample list shows 0.
                debugInfoString += "\nSampled FPS: " + (m_fpsrange.Count > 0 ? m_fpsrange.Average() : 0.0).ToString("F4");
                debugInfoString += "\nSleeps: " + sleepStr;


                // One line per desktop in depth order, each giving the screen mouse position
                // converted to that desktop's client coordinates.
                foreach (var ix in DesktopManager.DesktopDepthOrder)
                {
                    var point = DesktopManager.PointToClient(ix, DesktopManager.ScreenMouse);
                    debugInfoString += "\nMouse: " + point.x.ToString() + ", " + point.y.ToString() + " on desktop " + ix.ToString();
                }


                // This reads the live focus, not m_activeGadget, so it can show the panel's own
                // button or checkbox while the overlay stays on the previously inspected gadget.
                var activeGadget = m_ide.WindowManager.ActiveGadget;
                var activeWindow = m_ide.WindowManager.ActiveWindow as Window;
                if (activeGadget != null)
                {
                    rect content = activeGadget.RelativeContentRect;
                    debugInfoString += "\nGadget: " + activeGadget.Type + " : " + activeGadget.GetType().Name;
                    debugInfoString += "\n   Style: " + activeGadget.StyleName;
                    debugInfoString += "\n   Content: " + content;
                    debugInfoString += "\n   Name: " + activeGadget.LayoutID?.Name;
                    // The ID is shown only when LayoutID is a UniqueIDHelper<string>; otherwise
                    // the line ends empty.
                    debugInfoString += "\n   ID: " + (activeGadget.LayoutID as UniqueIDHelper<string>)?.ID.ToString();

                    // The detailed layout values are added only while the dimensions checkbox
                    // exists and is checked.
                    if (m_showDimensionsCheckbox != null && m_showDimensionsCheckbox.Checked)
                    {
                        debugInfoString += "\n   Width: " + activeGadget.Width?.ToString();
                        debugInfoString += "\n   Height: " + activeGadget.Height?.ToString();
                        debugInfoString += "\n   Left: " + activeGadget.Left?.ToString();
                        debugInfoString += "  Right: " + activeGadget.Right?.ToString();
                        debugInfoString += "\n   Top: " + activeGadget.Top?.ToString();
                        debugInfoString += "  Bottom: " + activeGadget.Bottom?.ToString();
                        debugInfoString += $"  Margins: L:{activeGadget.MarginLeft?.ToString()} R:{activeGadget.MarginRight?.ToString()} T:{activeGadget.MarginTop?.ToString()} B:{activeGadget.MarginBottom?.ToString()}";
                        debugInfoString += "\n   MinWidth: " + activeGadget.MinWidth?.ToString();
                        debugInfoString += "\n   MinHeight: " + activeGadget.MinHeight?.ToString();
                        debugInfoString += "\n   MaxWidth: " + activeGadget.MaxWidth?.ToString() + " MaxHeight: " + activeGadget.MaxHeight?.ToString();
                        debugInfoString += "\n   RelativeClipRect: " + activeGadget.RelativeClipRect?.ToString();
                        debugInfoString += "\n   AbsoluteContentRect: " + activeGadget.AbsoluteContentRect?.ToString();
                        debugInfoString += "\n   AbsoluteClipRect: " + activeGadget.AbsoluteClipRect?.ToString();
                    }

                    if (m_trackGadgetCount)
                    {
                        debugInfoString += "\n   Gadget#: " + GUIBase.GetGadgetCount(activeGadget).ToString();
                    }
                }
                if (activeWindow != null)
                {
                    rect content = activeWindow.RelativeContentRect;
                    debugInfoString += "\nWindow: " + activeWindow.Title;
                    debugInfoString += "\n   Style: " + activeWindow.StyleName;
                    debugInfoString += "\n   Content: " + content;
                    debugInfoString += "\n   Name: " + activeWindow.LayoutID?.Name;
                    debugInfoString += "\n   ID: " + (activeWindow.LayoutID as UniqueIDHelper<string>)?.ID.ToString();
                    debugInfoString += "\n   Left: " + activeWindow.Left?.ToString();
                    debugInfoString += "  Right: " + activeWindow.Right?.ToString();
                    debugInfoString += "\n   Top: " + activeWindow.Top?.ToString();
                    debugInfoString += "  Bottom: " + activeWindow.Bottom?.ToString();
                    if (m_trackGadgetCount)
                    {
                        debugInfoString += "\n   Gadget#: " + GUIBase.GetGadgetCount(activeWindow).ToString();
                    }
                }
                // Both shortcut lines reflect the gadget focused at the last accepted focus
                // change, not necessarily the current one.
                if (m_shortcutGadget != null)
                {
                    debugInfoString += "\nShortcut Gadget: " + m_shortcutGadget.Type + " : " + m_shortcutGadget.GetType().Name;
                }
                if (m_shortcutModule != null)
                {
                    debugInfoString += "\nShortcut Module: " + m_shortcutModule.ToString();
                }

                // The whole text is drawn as one left-aligned block from the top-left of the
                // panel's content area.
                TextRenderer.DrawText(debugInfoString, _content.x, _content.y, m_debugFont, eFontAlign.Left, eFontAlign.Left, null);
            }
        }

        /// <summary>
        /// Only this flag is tracked; both Dispose(true) and the finalizer path merely set it once.
        /// </summary>
        private bool disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }
        ~DebugInfo()
        {
            Dispose(false);
        }
    }
}
