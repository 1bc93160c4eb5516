/*
 * Wraps splash-screen text at word boundaries with no automatic ellipsis or auto-sizing, measuring
 * against the single TTF font the record is built with.
 */
using Core.CoreOS.FileAPI;
using Markdig;
using QRCoder;
using Core.CoreOS;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using Task = System.Threading.Tasks.Task;

namespace SolbeTec;

internal sealed record SplashScreenTextWrappingData(FontTTF Font) : IWrappableLabel
{
	public bool SplitWordsOnly => true;

	public bool AutoEllipsis => false;

	public bool AutoSize => false;

	public string GetTextWithEllipsis(string _text, float _w, bool _forceEllipsis = false)
	{
		// Measurement goes to the shared Label helper, passing this record's font so truncation
		// widths are computed for the font that was supplied.
		return Label.GetTextWithEllipsis(_text, _w, Font, _forceEllipsis);
	}
}
