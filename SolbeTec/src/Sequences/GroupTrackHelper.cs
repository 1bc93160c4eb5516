/*
 * Helpers for group tracks. One fills a new group with the built-in parameter tracks and seeds
 * their default values. Another moves a group's position to the centre of the combined canvas
 * bounds of its new child tracks and their descendants, using a recursive walk that joins
 * rectangles and skips tracks without bounds.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences; 
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;

namespace SolbeTec.Sequences
{
	public class GroupTrackHelper
	{
		/// <summary>
		/// A null group is ignored.
		/// </summary>
		public static void AddGroupCreationTracks(GMGroupTrack groupTrack)
		{
			if (groupTrack == null)
			{
				return;
			}
			
			// When the preference is true, AddParameterTrack receives false for its third
			// argument.
			bool collapseDefaultTracks = PreferencesManager.Get<bool>("machine.Sequences.Create Default Parameter Tracks", false);
			
			foreach (SequenceParameter param in SequenceExtensionManager.GetBuiltInParameters())
			{
				GMBaseTrack track = SequenceExtensionManager.AddParameterTrack(groupTrack, param, !collapseDefaultTracks);
				
				// Seeds one keyframe at time 0 for each key channel, holding that channel's
				// default value.
				for (int parameter = param.KeyChannels.Length, i = 0; i < parameter; i++)
				{
					track.adapter<GMTrackAdapter>().setKeyframe(0.0f, i, param.KeyChannels[i].DefaultValue, false);
				}
			}
		}

		/// <summary>
		/// Returns null when the track or canvas is null. Otherwise it starts from _bounds and
		/// joins in each child's descendants and then the child's own global bounds. The running
		/// rectangle is passed down the recursion, so each result already contains what came
		/// before. The first rectangle found is copied instead of holding a child's own object.
		/// </summary>
		private static rect GetBoundsOfChildrenRecursive(rect _bounds, GMBaseTrack _track, SequenceCanvas _canvas)
		{
			if (_track == null || _canvas == null)
			{
				return null;
			}
			
			rect bounds = _bounds;
			
			IReadOnlyList<GMBaseTrack> children = _track.adapter<GMTrackAdapter>().GetChildren();
			foreach (GMBaseTrack child in children)
			{
				rect childBounds = GetBoundsOfChildrenRecursive(bounds, child, _canvas);
				
				if (childBounds != null)
				{
					if (bounds == null)
					{
						bounds = childBounds.Clone();
					}
					else
					{
						bounds = rect.Union(bounds, childBounds);
					}
				}
				
				CanvasItem ci = _canvas.FindCanvasItem(child);
				if (bounds == null)
				{
					bounds = ci?.GlobalBounds?.Clone();
				}
				else if (ci?.GlobalBounds != null)
				{
					bounds = rect.Union(bounds, ci.GlobalBounds);
				}
			}
			
			return bounds;
		}
		
		/// <summary>
		/// Does nothing for a null group or for a group without children. Only the tracks in
		/// _newChildren are measured, not the group's other children.
		/// </summary>
		public static void PositionGroupTrackToMidPoint(GMGroupTrack _groupTrack, List<GMBaseTrack> _newChildren, SequenceCanvas _canvas)
		{
			if (_groupTrack == null)
			{
				return;
			}
			
			if (_groupTrack != null && !_groupTrack.ContainsChildren())
			{
				return;
			}
			
			rect bounds = null;
			
			// Get the bounds of the children tracks
			foreach (GMBaseTrack track in _newChildren)
			{
				rect childBounds = GetBoundsOfChildrenRecursive(bounds, track, _canvas);
				if (childBounds != null)
				{
					if (bounds == null)
					{
						bounds = childBounds.Clone();
					}
					else
					{
						bounds = rect.Union(bounds, childBounds);
					}
				}

				CanvasItem item = _canvas.FindCanvasItem(track);
				if (bounds == null)
				{
					bounds = item?.GlobalBounds?.Clone();
				}
				else if (item?.GlobalBounds != null)
				{
					bounds = rect.Union(bounds, item.GlobalBounds);
				}
			}

			// Nothing to centre on when no child has bounds
			if (bounds == null)
			{
				return;
			}

			// Position the group track in the middle
			point childCentre = bounds.Centre();
			
			// Writes channels 0 and 1 of the position parameter at time 0, recorded per the
			// canvas's auto-record setting. Example: children spanning x 0 to 100 and y 0 to 50
			// put the group at (50, 25).
			_groupTrack.adapter<GMTrackAdapter>().setParameter("position", 0.0f, 0, childCentre.x, _canvas.AutoRecord);
			_groupTrack.adapter<GMTrackAdapter>().setParameter("position", 0.0f, 1, childCentre.y, _canvas.AutoRecord);
		}
	}
}
