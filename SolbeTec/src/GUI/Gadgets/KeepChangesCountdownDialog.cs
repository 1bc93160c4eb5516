/*
 * Builds a countdown dialog from a layout and adds it non-modally, with focus, to the host
 * window's desktop. A shared decisionMade flag lets only the first of keep, revert, timeout or
 * close run its callback. A per-frame pre-process handler updates the seconds shown on the revert
 * button and reverts at timeout. That handler's registration is removed when the window is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets;

public static class KeepChangesCountdownDialog
{
	public static void Show(WindowManager WM, Window hostWindow, int timeoutSeconds, string layoutId, Action onKeep, Action onRevert)
	{
		List<IGadget> list = null;
		list = LayoutManager.CreateLayout(layoutId);
		Window window = list[0] as Window;
		window.FindGadget<Label>("keep_label", true).WordWrap = true;
		Button button = window.FindGadget<Button>("keep_button", true);
		Button revertButton = window.FindGadget<Button>("revert_button", true);
		DateTime start = DateTime.Now;
		string initialRevertButtonCaption = revertButton.Label;
		int currentCount = timeoutSeconds;
		bool decisionMade = false;
		// Each handler sets decisionMade before closing, so if closing raises the close-begin
		// handler below, it skips a second onRevert.
		button.OnButtonClick.DoOnce(delegate
		{
			if (!decisionMade)
			{
				decisionMade = true;
				window.Close(eWindowCloseReason.Cancel);
				onKeep();
			}
		});
		string Get()
		{
			return initialRevertButtonCaption + "   (" + currentCount + "s)";
		}
		revertButton.Label = Get();
		revertButton.OnButtonClick.DoOnce(delegate
		{
			if (!decisionMade)
			{
				decisionMade = true;
				window.Close(eWindowCloseReason.Cancel);
				onRevert();
			}
		});
		SolbeTec.Core.Utils.SystemWeakEventRegistration<PreProcessEvent> onPreProcessRegistration;
		void OnUpdateTimer(TimeSpan elapsed)
		{
			// Rounds up: with a 10s timeout and 2.3s elapsed, (int)7.7 + 1 gives 8.
			int secondsLeft = (int)((double)timeoutSeconds - elapsed.TotalSeconds) + 1;
			// Relabels only when the whole second changes, not every frame.
			if (currentCount != secondsLeft)
			{
				currentCount = secondsLeft;
				revertButton.Label = Get();
			}
		}
		void CheckUpdateTimer(TimeSpan _delta)
		{
			if (!decisionMade)
			{
				TimeSpan elapsed = DateTime.Now - start;
				if (elapsed.TotalSeconds >= (double)timeoutSeconds)
				{
					decisionMade = true;
					window.Close(eWindowCloseReason.Cancel);
					onRevert();
				}
				else
				{
					OnUpdateTimer(elapsed);
				}
			}
		}
		onPreProcessRegistration = WindowManager.OnPreProcess.DoEveryTime(CheckUpdateTimer);
		window.OnCloseBegin.DoOnce(delegate
		{
			if (!decisionMade)
			{
				decisionMade = true;
				window.Close(eWindowCloseReason.Cancel);
				onRevert();
			}
		});
		window.OnDestroyed.DoOnce(delegate
		{
			// Unhooks the timer so polling stops once the window is gone.
			onPreProcessRegistration.Remove();
		});
		int createInDesktopId = hostWindow.FindDesktop().Id;
		WM.AddWindow(window, bModal: false, bSuppressFocus: true, createInDesktopId);
		WM.SetFocus(window, true);
	}
}
