/*
 * Draws a bookmark icon in the text editor gutter beside each bookmarked line of the open
 * document, with the bookmark's _id printed over it in small black text. The icon texture is
 * loaded once from the current skin in the static constructor. Each instance reuses its two rect
 * fields, overwriting them for every bookmark instead of allocating new ones.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor2;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.MiscPlugins
{
	public sealed class BookmarkComponent: TextEditorComponent
	{
		private readonly rect texPos;
		private readonly rect texUv;
		private static readonly TextureRef BookmarkTexture;
		
		public override int Priority => 58;
		public override int GutterRail => 10;
		
		static BookmarkComponent()
		{
			BookmarkTexture = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/Window/bookmark_icon_small.png"));
		}

		public BookmarkComponent(TextEditorPanel panel)
			: base(panel)
		{
			texPos = new rect();
			texUv = new rect();
		}

		/// <summary>
		/// The rail is one icon (see RenderGutter) plus 2 px wide, bookmarks or not.
		/// </summary>
		public override float GutterWidth => (int)Math.Min(TextEditorPanel.Theme.LineHeight - 4f * SolbeTec.GUI.GUILayout.DPIPixelToScreenConversion, 16f * SolbeTec.GUI.GUILayout.DPIPixelToScreenConversion) + 2;

		public override void RenderGutter(System.TimeSpan deltaTime, rect contentArea, SolbeTec.TextEditor2.Folding.VirtualPage page)
		{
			float dpiScale = SolbeTec.GUI.GUILayout.DPIPixelToScreenConversion;
			// Icon width is the line height less 4 scaled pixels, capped at 16 scaled pixels: at
			// DPI scale 1 with line height 18 that is min(14, 16) = 14, the same formula
			// GutterWidth uses.
			int maximumIconSize = (int)Math.Min(TextEditorPanel.Theme.LineHeight - 4f * dpiScale, 16f * dpiScale);
			
			IReadOnlyList<Document2Bookmark> vs = IDE.BookmarkManager.GetDocument2Bookmarks(Document.Link.Resource);
			// If the document's resource has no bookmark list, nothing is drawn.
			if (vs == null) return;

			texPos.x = contentArea.x + 1;
			texPos.w = maximumIconSize;
			texPos.h = TextEditorPanel.Theme.LineHeight;

			texUv.w = BookmarkTexture.ActualTexture.width;
			texUv.h = BookmarkTexture.ActualTexture.height;

			for (int i = 0; i < vs.Count; i++)
			{
				Document2Bookmark bookmark = vs[i];
				
				texPos.y = contentArea.y + bookmark.Line * Panel.LineHeight;
				
				Scene.DrawTexturedQuadRegion(BookmarkTexture, texPos, texUv);

				int numberx = (int)texPos.x + 3, numbery = (int)texPos.y - 1;
				global::Graphics.Text.Text.Draw(numberx, numbery, bookmark._id.ToString("G"), global::Graphics.Text.HbFontManager.DefaultFace, 8, Colour.Black);
			    
			}
			
		}
	}
}
