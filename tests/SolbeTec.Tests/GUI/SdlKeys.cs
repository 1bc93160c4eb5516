using Core.CoreOS.Input;
using Core.CoreOS.System;
using SolbeTec.Graphics;

namespace SolbeTec.Tests.GUI
{
	/// <summary>Keys as SDL hands them to the current desktop's window, then the main loop's input steps (SDL's events read, the window manager's keyboard tick).</summary>
	internal static class SdlKeys
	{
		// the keyboard state IDE.Initialise makes at start
		static SdlKeys() => SolbeTec.GUI.KeyboardManager.Initialise();

		public static void Send(bool _down, Key _key, Scancode _scancode, KeyModifiers _modifiers = KeyModifiers.None)
		{
			// the shortcut manager's state IDE.Initialise starts (the keyboard tick hands it each key)
			if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
				SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
			var e = new SDL2.SDL.SDL_Event { type = _down ? SDL2.SDL.SDL_EventType.SDL_KEYDOWN : SDL2.SDL.SDL_EventType.SDL_KEYUP };
			e.key.windowID = (uint)DesktopManager.Current.WindowDetails.WindowId;
			e.key.state = _down ? (byte)1 : (byte)0;
			e.key.keysym.sym = (SDL2.SDL.SDL_Keycode)_key;
			e.key.keysym.scancode = (SDL2.SDL.SDL_Scancode)_scancode;
			e.key.keysym.mod = (SDL2.SDL.SDL_Keymod)_modifiers;
			SDL2.SDL.SDL_PushEvent(ref e);
			SystemPlatform.Update();
			SolbeTec.IDE.WindowManager.TickKeyboard();
		}

		/// <summary>Text typed, as SDL's text input events bring it (up to 31 bytes of UTF-8 each).</summary>
		public static unsafe void Type(string _text)
		{
			for (int at = 0; at < _text.Length;)
			{
				int count = 0;
				while (at + count < _text.Length && System.Text.Encoding.UTF8.GetByteCount(_text.Substring(at, count + 1)) <= 31)
					count++;
				var e = new SDL2.SDL.SDL_Event { type = SDL2.SDL.SDL_EventType.SDL_TEXTINPUT };
				e.text.windowID = (uint)DesktopManager.Current.WindowDetails.WindowId;
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(_text.Substring(at, count));
				for (int i = 0; i < bytes.Length; i++)
					e.text.text[i] = bytes[i];
				SDL2.SDL.SDL_PushEvent(ref e);
				SystemPlatform.Update();
				SolbeTec.IDE.WindowManager.TickKeyboard();
				at += count;
			}
		}

		/// <summary>A key pressed and released; the left Ctrl, Shift and Alt _modifiers name are held down around it.</summary>
		public static void Press(Key _key, Scancode _scancode, KeyModifiers _modifiers = KeyModifiers.None)
		{
			var held = new[] { (KeyModifiers.LeftControl, Key.LeftControl, Scancode.LeftControl), (KeyModifiers.LeftShift, Key.LeftShift, Scancode.LeftShift), (KeyModifiers.LeftAlt, Key.LeftAlt, Scancode.LeftAlt) };
			foreach (var (modifier, key, scancode) in held)
				if ((_modifiers & modifier) != 0)
					Send(true, key, scancode, _modifiers);
			Send(true, _key, _scancode, _modifiers);
			Send(false, _key, _scancode, _modifiers);
			foreach (var (modifier, key, scancode) in held)
				if ((_modifiers & modifier) != 0)
					Send(false, key, scancode);
		}
	}
}
