/*
 * Asks whether new scripts should be written as code or visually, and records the answer.
 * ShowDialog runs the accept action at once unless a choice is needed; otherwise it builds the
 * window from the ScriptPref_Dialog layout and reuses it while it exists. OK stores the choice in
 * ProjectInfo.NewScriptType and, depending on the two check boxes, in the project and in saved
 * preferences, then runs the accept action and destroys the window.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec
{
	public class ScriptLangSelectDialog
	{
		private Window m_window = null;
		private Button m_okButton = null;
		private Button m_cancelButton = null;
		private RadioButton m_codeRadio = null;
		private RadioButton m_visualRadio = null;
		private GUIBase m_codePanel = null;
		private GUIBase m_visualPanel = null;
		private CheckBox m_dontShowProject = null;
		private CheckBox m_dontShowEver = null;
		private Action m_callback = null;
		private Action m_cancelCallback = null;

		public GUIBase ShowDialog(Action _onAccept, System.Type _resType = null, GUIBase _srcGadget = null, bool _skip = false, Action _onCancel = null)
		{
			if ((_resType != null && _resType != typeof(GMScript)) || _skip)
			{
				if (_onAccept != null) _onAccept();
				return null;
			}

			// With no current project the null-conditional yields null, which is not None, so the
			// dialog is skipped then too.
			if (ProjectInfo.Current?.defaultScriptType != eDefaultScriptType.None)
			{
				if (_onAccept != null) _onAccept();
				return null;
			}

			if (m_window == null) CreateWindow();
			// If the layout doesn't yield a Window, m_window stays null and the accept action runs
			// as if the dialog were skipped.
			if (m_window != null)
			{
				IDE.WindowManager.SetFocus(m_window, true);
				// Callbacks are replaced on each call, so a second call while the window is open
				// takes over the earlier caller's actions.
				m_callback = _onAccept;
				m_cancelCallback = _onCancel;
				if (_srcGadget != null)
				{
					// Destroying the source gadget closes the dialog with it.
					_srcGadget.OnDestroyed.DoEveryTime((g) => m_window?.Destroy());
				}

				return m_window;
			}

			if (_onAccept != null) _onAccept();
			return null;
		}

		private void CreateWindow()
		{
			Window w = LayoutManager.CreateLayout("ScriptPref_Dialog")[0] as Window;
			if (w == null)
				return;
			
			m_window = w;
			
			m_okButton = w.FindGadget<Button>("button_ok");
			m_cancelButton = w.FindGadget<Button>("button_cancel");
			m_codeRadio = w.FindGadget<RadioButton>("code_radio");
			m_visualRadio = w.FindGadget<RadioButton>("visual_radio");
			m_codePanel = w.FindGadget("code_panel");
			m_visualPanel = w.FindGadget("visual_panel");
			m_dontShowProject = w.FindGadget<CheckBox>("show_check_project");
			m_dontShowEver = w.FindGadget<CheckBox>("show_check_ever");

			// Checking the 'ever' box also checks the project box, so a global choice is stored
			// for the current project as well.
			m_dontShowEver.OnUpdated.DoEveryTime((_checked) =>
			{
				if (_checked) m_dontShowProject.SetChecked(true);
			});
			
			m_okButton.OnButtonClick.DoEveryTime(() =>
			{
				eDefaultScriptType scriptType = m_visualRadio.Selected ? eDefaultScriptType.GMLVisual : eDefaultScriptType.GML;
				
				ProjectInfo.NewScriptType = scriptType;

				if (m_dontShowProject.Checked && ProjectInfo.Current != null)
				{
					ProjectInfo.Current.defaultScriptType = scriptType;
				}

				if (m_dontShowEver.Checked)
				{
					PreferencesManager.Set("cloud.Languages.default_script_pref", scriptType);
					PreferencesManager.Save();
				}
				
				// Accept runs before the window is destroyed; the OnDestroyed handler then clears
				// m_window and m_callback.
				m_callback?.Invoke();
				m_window?.Destroy();
			});

			m_cancelButton.OnButtonClick.DoEveryTime(() =>
			{
				m_window?.Destroy();
				m_cancelCallback?.Invoke();
			});
			
			// Closing the window runs the cancel action, just as the Cancel button does.
			m_window.OnCloseBegin.DoEveryTime(() => m_cancelCallback?.Invoke());

			m_codeRadio.OnSelected.DoEveryTime(() => SelectScriptType(true));
			m_visualRadio.OnSelected.DoEveryTime(() => SelectScriptType(false));
			
			m_codePanel.OnEnter.DoEveryTime((x, y, b) => HighlightPanel(m_codePanel, true));
			m_codePanel.OnLeave.DoEveryTime((x, y, b) => HighlightPanel(m_codePanel, false));
			
			m_visualPanel.OnEnter.DoEveryTime((x, y, b) => HighlightPanel(m_visualPanel, true));
			m_visualPanel.OnLeave.DoEveryTime((x, y, b) => HighlightPanel(m_visualPanel, false));
			
			m_codePanel.OnMouseDown.DoEveryTime((x, y, b) => SelectScriptType(true));
			m_visualPanel.OnMouseDown.DoEveryTime((x, y, b) => SelectScriptType(false));
			
			m_window.OnDestroyed.DoEveryTime((_g) =>
			{
				// Clearing m_window makes the next ShowDialog build a fresh window.
				if (_g == m_window)
				{
					m_window = null;
					m_callback = null;
				}
			});
			// Code is the preselected choice each time the window is built.
			SelectScriptType(true);
			
			IDE.WindowManager.AddWindow(m_window);
		}

		private void HighlightPanel(GUIBase _panel, bool _highlight)
		{
			// Hover styling only changes the panel that isn't selected, so the selected one keeps
			// its down style.
			bool selected = (_panel == m_codePanel ? m_codeRadio.Selected : m_visualRadio.Selected);
			if (!selected) _panel.StyleName = _highlight ? "sp_box_frame_over" : "sp_box_frame";
		}

		private void SelectScriptType(bool _code)
		{
			// Keeps the two radios mutually exclusive and gives the chosen panel the down style
			// and the other the plain one.
			m_codeRadio.Selected = _code;
			m_visualRadio.Selected = !_code;
			
			m_codePanel.StyleName = _code ? "sp_box_frame_down" : "sp_box_frame";
			m_visualPanel.StyleName = !_code ? "sp_box_frame_down" : "sp_box_frame";
		}
	}
}
