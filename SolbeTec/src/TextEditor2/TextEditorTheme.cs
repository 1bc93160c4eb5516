/*
 * Stores the code editor's font and TextMate theme settings as registered preferences, and turns a
 * scope path into colours, a font face and a style. The resolved theme is cached and rebuilt
 * lazily whenever ThemeName changes or the instance is marked dirty, and each rebuild recomputes
 * space width and line height. LoadFromPreferences hooks the instance to preference changes and
 * theme refreshes so it stays current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Graphics.Text;
using SharpFont;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.TextEditor2 {
	
	public class TextEditorTheme {
		
		public const String ThemeNamespace = "cloud.Code Editor 2.Theme";

		[Prefs(ThemeNamespace + ".font", 1, "Font", "codeeditor_font", ePrefType.font)]
		public FontFaceInfo Font { get; set; }

		private string fontName;
		private int fontSize = 0;
		private bool useLigatures = false;

		[Prefs(ThemeNamespace + ".themeName", 4, "Theme", "codeeditor_theme", ePrefType.textMateTheme)]
		public String ThemeName {
			get => themeName;
			set {
				// Assigning the same name leaves the cached theme in place instead of forcing a
				// rebuild.
				if (themeName == value) {
					return;
				}

				themeName = value;
				isDirty = true;
			}
		}

		private String themeName;
		public int LineHeight { get; private set; }
		
		public int SpaceWidth { get; private set; } = 1;

		private TextMateTheme tmTheme;
		public TextMateTheme TmTheme {
			get {
				if (isDirty || tmTheme == null) {
					// An unknown or missing theme name falls back to the default theme.
					tmTheme = TextMateThemeManager.GetThemeViaName(ThemeName) ?? TextMateThemeManager.Default;
					isDirty = false;
					// The theme is stored and isDirty cleared first, because the refresh calls
					// MatchRule, which reads TmTheme again and would otherwise rebuild
					// recursively.
					RefreshCachedProperties();
				}
				
				return tmTheme;
			}
		}

		private bool isDirty;

		public TextEditorTheme() {
			HbFontManager.ResolvePlatformSpecificMonospaceFont(out String a, out int b);
			Font = new FontFaceInfo() { Face = a, Size = b, UseLigatures = false};
			ThemeName = TextMateThemeManager.Default.Name;
		}

		public void MatchRule(IReadOnlyList<String> path, out Colour fgColor, out Colour bgColor, out HbFontFace font, out FontStyle fontStyle)
		{
			var rule = this.TmTheme.Match(path);

			// Only Bold and Italic affect face selection; the full style is still returned through
			// fontStyle.
			StyleFlags flags = 0;
			if (rule.FontStyle != FontStyle.Unset)
			{
				if ((rule.FontStyle & FontStyle.Bold) != 0)
				{
					flags |= StyleFlags.Bold;
				}

				if ((rule.FontStyle & FontStyle.Italic) != 0)
				{
					flags |= StyleFlags.Italic;
				}
			}

			// Falls back from the styled face to the plain face, then to the default face.
			font = HbFontManager.GetFont(this.Font.Face, flags);
			if (font is null)
			{
				font = HbFontManager.GetFont(this.Font.Face, 0);
			}

			if (font is null)
			{
				font = HbFontManager.DefaultFace;
			}

			fontStyle = rule.FontStyle;
			fgColor = rule.Foreground ?? this.TmTheme.Foreground;
			// Background has no theme fallback, unlike foreground.
			bgColor = rule.Background;
		}

		void RefreshCachedProperties() {
			HbFontFace font;
			
			MatchRule(null, out _, out _, out font, out _);

			// The glyph width is truncated to an int.
			SpaceWidth = (int)font.GetGlyphWidth(' ', Font.Size);
			LineHeight = font.GetLineHeight(Font.Size);
		}

		public void DirtyTextEditorTheme() {
			isDirty = true;
		}

		void PreferencesManager_OnChange(List<string> changed) {
			if (changed.Any(str => str.StartsWith(ThemeNamespace))) {
				TextEditorTheme prefs = PreferencesManager.Get<TextEditorTheme>();
				
				// Copies values into the existing Font object rather than replacing it.
				Font.Face = prefs.Font.Face;
				Font.Size = prefs.Font.Size;
				Font.UseLigatures = prefs.Font.UseLigatures;
				ThemeName = prefs.ThemeName;

				// Clears the cache and rebuilds immediately so line metrics follow the new font.
				tmTheme = null;
				isDirty = true;
				
				RefreshCachedProperties();
			}
		}

		public static TextEditorTheme LoadFromPreferences() {
			TextEditorTheme prefs = PreferencesManager.Get<TextEditorTheme>();
			PreferencesManager.OnChange.DoEveryTime(prefs.PreferencesManager_OnChange);
			TextMateThemeManager.OnThemesRefreshed.DoEveryTime(prefs.DirtyTextEditorTheme);
			return prefs;
		}

		public static void Register() {
			PreferencesManager.Register(typeof(TextEditorTheme));
		}
	}

}
