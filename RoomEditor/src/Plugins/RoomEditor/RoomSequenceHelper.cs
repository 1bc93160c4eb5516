/*
 * Computes on-screen bounds for sequences placed in a room and caches unscaled results per
 * sequence. A canvas's global bounds become a rect whose x/y are the scaled absolute left/top. The
 * graphic overload finds its canvas through AllSequences and falls back to the sequence adapter.
 * The GMSequence overload only reads the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor;

public static class RoomSequenceHelper
{
	/// <summary>
	/// Filled only from calls at head 0 and scale 1; an entry is never replaced once stored.
	/// </summary>
	private static readonly IDictionary<ResourceBase, rect> ms_cachedRects = new Dictionary<ResourceBase, rect>();

	public static readonly IList<ImageInfo> AllSequences = new List<ImageInfo>();

	public static rect GetSequenceArea(SequenceCanvas gadget, float xscale, float yscale)
	{
		gadget.UpdateGlobalBounds();
		if (gadget.GlobalBounds == null)
		{
			return new rect();
		}
		rect result = default(rect);
		result = new rect(gadget.GlobalBounds);
		// The sign is dropped: left -20 with xscale 2 gives x 40.
		result.x = Math.Abs(result.left * xscale);
		result.y = Math.Abs(result.top * yscale);
		GMSequence sequence = gadget.Sequence;
		if (sequence != null && gadget.Head == 0f && xscale == 1f && yscale == 1f && !ms_cachedRects.ContainsKey(sequence))
		{
			ms_cachedRects[sequence] = result;
		}
		return result;
	}

	public static rect GetSequenceArea(GMRSequenceGraphic graphic)
	{
		ImageInfo imageInfo = AllSequences.FirstOrDefault((ImageInfo i) => i.Controller == graphic);
		if (imageInfo == null)
		{
			// Without a tracked gadget, the adapter is asked instead, and an empty rect is
			// returned when it gives null.
			return graphic.sequenceId.adapter<GMSequenceAdapter>().GetSequenceArea(null) ?? new rect();
		}
		SequenceCanvas sequenceCanvas;
		if (imageInfo.Gadget is UIItemGadget uIItemGadget)
		{
			sequenceCanvas = uIItemGadget.SequenceCanvas;
		}
		else
		{
			sequenceCanvas = imageInfo.Gadget as SequenceCanvas;
		}
		return GetSequenceArea(sequenceCanvas, graphic.scaleX, graphic.scaleY);
	}

	public static rect GetSequenceArea(GMSequence _sequence)
	{
		// Returns an empty rect when the sequence has not been cached yet.
		if (ms_cachedRects.TryGetValue(_sequence, out var value))
		{
			return value;
		}
		return new rect();
	}
}
