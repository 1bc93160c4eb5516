using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using Image = SolbeTec.GUI.Gadgets.Image;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;


namespace SolbeTec.Sequences
{
    public static class SequenceHelper
    {
        public static void EvaluateTrack( GMBaseTrack          _track, float _head, float _length, Action<GMBaseTrack> _queryUnhandled,
              ref TrackEvalResult _result)
        {
            var tracks = _track.tracks;
            if (tracks == null)
                return;
            
            for (int j = 0; j < tracks.Count; ++j)
            {
                var track = tracks[j];

                var adapter = track.adapter<GMTrackAdapter>();
                
                if (adapter.hasModifier<DisableModifier>()) 
                    continue;
                
                switch (track.builtinName)
                {
                    case eBuiltinTrack.BlendAdd:
                        // Colour and transform tracks default to identity values: black with no
                        // alpha for add, white for multiply, 0 for rotation and position, 1 for
                        // scale.
                        _result.colorAdd = adapter.evalValue<Colour>(0, _head, _length, Colour.NOALPHA_Black);
                        break;
                    case eBuiltinTrack.BlendMultiply:
                        _result.colorMultiply = adapter.evalValue<Colour>(0, _head, _length, Colour.White);
                        break;
                    case eBuiltinTrack.Rotation:
                        _result.rotation = adapter.evalValue<float>(0, _head, _length, 0);    
                        break;
                    case eBuiltinTrack.Position:
                        _result.x = adapter.evalValue<float>(0, _head, _length, 0);
                        _result.y = adapter.evalValue<float>(1, _head, _length, 0);
                        break;
                    case eBuiltinTrack.Scale:
                        _result.xscale = adapter.evalValue<float>(0, _head, _length, 1);
                        _result.yscale = adapter.evalValue<float>(1, _head, _length, 1);
                        break;
                    case eBuiltinTrack.Origin:
                        // Origin falls back to the value already in _result rather than a
                        // constant, so the caller's seeded origin survives when the track gives no
                        // value.
                        _result.xorig = adapter.evalValue<float>(0, _head, _length, _result.xorig);
                        _result.yorig = adapter.evalValue<float>(1, _head, _length, _result.yorig);
                        break;
                    default:
                        // Non-builtin tracks go to the caller. A null callback means they are
                        // simply ignored.
                        _queryUnhandled?.Invoke(track);
                        break;
                }
            }
        }
        
        public static void RenderCanvasItemOnImageGadget(Image _sender, TimeSpan _deltatime, rect _contentarea, float dpiPixelToScreenConversion)
        {
            var left = _contentarea.left;
            var top = _contentarea.top;
            var right = _contentarea.right;
            var bottom = _contentarea.bottom;
        
            if (_sender.ImagePadding != null && _sender.ImagePadding.Length == 4) 
            {
                left   += _sender.ImagePadding[0]?.ToPixelsWithSpecificDpi(dpiPixelToScreenConversion) ?? 0f;
                top    += _sender.ImagePadding[1]?.ToPixelsWithSpecificDpi(dpiPixelToScreenConversion) ?? 0f;
                right  -= _sender.ImagePadding[2]?.ToPixelsWithSpecificDpi(dpiPixelToScreenConversion) ?? 0f;
                bottom -= _sender.ImagePadding[3]?.ToPixelsWithSpecificDpi(dpiPixelToScreenConversion) ?? 0f;
            }
        
            // we're just renders this directly rather than going through some caching route & refactoring the canvas out into something like an imagelist as the performance seems to be fine  
            var canvasItem = (CanvasItem)_sender.Tag; 
            
            canvasItem.RenderThumbnail(_deltatime, new rect(left, top, right, bottom));
        }

        public static IEnumerable<T> FilterOutChildren<T>( this IList<T> list, GenericTrackIterator<T> iter )
        {
            GMBaseTrack firstParent = null;
            bool hasFirstParent = false;
		        
            foreach (T b in list)
            {
                var track = iter(b);
                
                // If the track is null, this means we were passed a group, skip it
                if (track == null)
                    continue;

                // still pass the parent track
                if (track.parentTrack == firstParent || 
                    (!hasFirstParent && list.All(c => !track.adapter<GMTrackAdapter>().isChildOf(iter(c)))))
                {
                    hasFirstParent  = true;
                    firstParent     = track.parentTrack;
				    yield return b;
                }
            }
        }
        
        public static float GetAnimDistanceAtKey(SequenceCanvas _canvas, GMBaseTrack _track, float _startKey, float _key, float _length)
        {
            // _length is the length of the active track, so we need to get the root track I think, doesn't matter though as we're after a ratio
            
            var tmap = _track.adapter<GMTrackAdapter>().getParameterRemap("image_speed", 0); // another one with an extra 0 for count
            var atrack = tmap?.track as GMRealTrack;
            var atmap = atrack?.adapter<GMRealTrackAdapter>();
            
            if (atmap != null && !atmap.hasModifier<DisableModifier>())
            {
                float value = atmap.calculateAnimDistanceAtKey(0, _startKey, _key, _length, out bool bLoops);
                if (bLoops)
                    return value;
            }            
            // Without a looping image_speed remap, distance is just elapsed keys, e.g. start 10
            // and key 25 give 15.
            return _key - _startKey;
        }

        public static T GetInheritedParameter<T>(SequenceCanvas _canvas, GMBaseTrack _track, string _parameter, int _channel, float _key, float _length, JoinOp<T> _joinop, T _default)
        {
            TrackRemap.DestMap? map = _track.adapter<GMTrackAdapter>().getParameterRemap(_parameter, _channel);
            
            var track = map?.track as GMParameterTrack;
            var parentTrack = // I don't think this route will ever be hit, the parent is a group, so tracks will drop in to groups i.e you can't drag atrack inside another unless attached to a group
                _track.parent as GMBaseTrack ?? GetTrackInParentHierarchy(_canvas, _track);
            var adapter = track?.adapter<GMTrackAdapter>();
            
            // A missing remap recurses into the parent. A remap that exists but is disabled stops
            // here with _default and does not inherit.
            if (track == null || adapter.hasModifier<DisableModifier>())
            {
                if (parentTrack != null && track == null)
                {
                    return GetInheritedParameter(_canvas, parentTrack, _parameter, _channel, _key, _length, _joinop, _default);
                }
                else return _default;
            }

            T value = (T)Convert.ChangeType(adapter.evalValue<T>(map?.channel ?? 0, _key, _length, _default), typeof(T));
				
            if (parentTrack != null)
            {
                var joinValue = GetInheritedParameter( _canvas, parentTrack, _parameter, _channel, _key, _length, _joinop, _default );
                // The local value is combined with the whole inherited chain above it, so the join
                // is applied once per ancestor level.
                value = _joinop( value, joinValue );
            }

            return value;

        }
        /// <summary>
        /// Climbs through nested canvases until one contains the track, then returns the track that
        /// owns that canvas. It returns null when no canvas in the chain holds it.
        /// </summary>
        private static GMBaseTrack GetTrackInParentHierarchy( SequenceCanvas _canvas, GMBaseTrack _trackId )
		{
			while ( _canvas != null )
			{
				var item = _canvas.FindCanvasItem( _trackId );
				if ( item != null )
					return _canvas.ParentItemIfNested?.Track;

				_canvas = _canvas.ParentItemIfNested?.Canvas;
			}
	        
			return null;
		}
		
        /// <summary>
        /// Builds a forest of nodes from a flat item list, linking each item under its nearest
        /// ancestor that is also in the list. Items whose ancestor has not been seen yet are parked
        /// in incompleteBranches, keyed by that ancestor track, and attached once the ancestor's
        /// node is created, so input order does not matter.
        /// </summary>
        public static IList<CanvasItemHierarchyNode> SortItemHierarchy(this IList<CanvasItem> items)
        {
	        IList<CanvasItemHierarchyNode> nodes = 
		        new List<CanvasItemHierarchyNode>(items.Count);
	        
	        IDictionary<GMBaseTrack, CanvasItemHierarchyNode> branchLUT = null;
	        IDictionary<GMBaseTrack, IList<CanvasItemHierarchyNode>> incompleteBranches = null;

	        Action<CanvasItemHierarchyNode> tryApplyLeaf = delegate(CanvasItemHierarchyNode ci)
	        {
		        IList<CanvasItemHierarchyNode> leaves;
		        if (incompleteBranches == null || !incompleteBranches.TryGetValue(ci.Item.Track, out leaves))
			        return;
		        
		        ci.Nodes.AddRange(leaves);
		        incompleteBranches.Remove(ci.Item.Track);
	        };

	        Func<GMBaseTrack, CanvasItem, CanvasItemHierarchyNode> resolveAncestor = delegate( GMBaseTrack ancestor, CanvasItem ci )
	        {
		        var node = new CanvasItemHierarchyNode(ci);
		        
		        if (incompleteBranches == null)
			        incompleteBranches = new Dictionary<GMBaseTrack, IList<CanvasItemHierarchyNode>>(items.Count);

		        IList<CanvasItemHierarchyNode> ci_nodes;
		        if (!incompleteBranches.TryGetValue(ancestor, out ci_nodes))
		        {
			        ci_nodes = new List<CanvasItemHierarchyNode>(4);
			        incompleteBranches.Add(ancestor, ci_nodes);
		        }
		        ci_nodes.Add(node);

		        return node;
	        };

	        foreach (CanvasItem item in items)
	        {
		        // Go up the parent hierarchy until we reach a level at which point we can either:
		        //  Hit the root   and add to the root list
				//  Hit another CanvasItem  - See if the Item branch exists in case of re-ordering
				//                          - If the branch exists append & register a node for this element
				//                          - Else create a new branch & register the parent element
		        // We start at two since we've already ruled out ourselves as being the parent
		        GMBaseTrack nearestAncestor = null;
		        int level = int.MaxValue;

		        foreach (CanvasItem good_parent_candidate in items)
		        {
			        if (item == good_parent_candidate)
				        continue;
			        
			        // find if the good_parent_candidate is a parent of item, and how high up the tree said parent is
			        int parent_level = 1;
			        GMBaseTrack parent = item.Track;
			        // parent_level counts steps up from the item, so 2 means the candidate is the
			        // immediate parent. The walk stops early once it can no longer beat the best
			        // level found so far, so deeper matches are never followed.
			        while (parent != null && parent != good_parent_candidate.Track && ++parent_level < level)
				        parent = parent.parent as GMBaseTrack;

			        // a level of 2  means the candidate is our immediate parent, as we have determined either both
			        // exist at the same level if we still have a level of `int.MaxValue` meaning
			        // neither are parents of each other.
			        // in any case we never expect a candidate to be closer than it's immediate parent
			        // so if our new level is less than the previous level we are our best parent and can test for more
			        if (parent == null || parent_level >= level) 
				        continue;
			        
			        nearestAncestor = parent;
			        level = parent_level;

			        // Nothing can be closer than the immediate parent, so the search over
			        // candidates stops here.
			        if (parent_level == 2) 
				        break;
		        }

		        CanvasItemHierarchyNode node;

		        //item is at root level, add item as root
		        if (nearestAncestor == null)
		        {
			        node = new CanvasItemHierarchyNode(item);
			        nodes.Add(node);
		        }
		        // there is already a branch, append to the branch
		        else if (branchLUT != null)
		        {
			        CanvasItemHierarchyNode branchNode;
			        if (branchLUT.TryGetValue(nearestAncestor, out branchNode))
			        {
				        branchNode.Nodes.Add( node = new CanvasItemHierarchyNode(item) );
			        }
			        // our ancestor was not found, create a new branch and add ourselves to the pending branches
			        else node = resolveAncestor(nearestAncestor, item);
		        }
		        else
		        {
			        node = resolveAncestor(nearestAncestor, item);
		        }

		        if (node == null) 
			        continue;
		        // This node's track may already have children waiting for it, so they are pulled
		        // in now. Then the track is registered in branchLUT so that later children attach
		        // directly.
		        tryApplyLeaf(node);

		        if (branchLUT == null)
		        {
			        branchLUT = new Dictionary<GMBaseTrack, CanvasItemHierarchyNode>(items.Count);
		        }
		        // Add throws on a duplicate key, so two items sharing one Track would fail here.
		        branchLUT.Add(item.Track, node);
	        }
	        
	        return nodes;
        }

        public static rect GetBounds( this IEnumerable<CanvasItem> items )
        {
            // The seed is an inverted rectangle, so the first Union replaces it. An empty input
            // returns this inverted rectangle unchanged.
            var rect = new rect( float.MaxValue, float.MaxValue, float.MinValue, float.MinValue );
	        
            rect = items.Select( c => c.GlobalBounds ).Aggregate( rect, rect.Union );
	        
            return rect;
        }
        public static void GetAllChildTracksRecursive(GMBaseTrack _parent, IList<ResourceBase> _foundTracks)
        {
	        if( _parent == null || _parent.tracks == null )
		        return;
	        
	        foreach( var child in _parent.tracks )
	        {
		        // Order is depth-first pre-order: each child comes before its own descendants.
		        _foundTracks.AddXNull( child );

		        GetAllChildTracksRecursive( child, _foundTracks );
	        }
        }

        public static void AddTrackNearUppermostItem(List<GMBaseTrack> _items, GMBaseTrack _track, GMSequence _sequence, bool _undoable)
        {
	        GMBaseTrack uppermostTrack = null;
			if ( _items != null && _items.Count > 0 )
			{
				int uppermostIdx = int.MaxValue;
				foreach ( var item in _items )
				{
					// The item with the lowest hierarchy index is the uppermost one. On ties the
					// first item in the list wins.
					int idx = item.adapter<GMTrackAdapter>().indexInHierarchy();
					if ( idx < uppermostIdx )
					{
						uppermostIdx = idx;
						uppermostTrack = item;
					}
				}
			}

			// The new track takes the uppermost item's index in its parent list, so it lands
			// directly above that item. With no items, it goes to the top of the sequence.
			int insertIndex = 0;ResourceList<GMBaseTrack>   tracks;
			ResourceBase                                    owner;
			if ( uppermostTrack == null || uppermostTrack.parentTrack == null )
			{
				// A fresh list is used when none exists. It is assigned back to its owner inside
				// the action, so the list is created only when the action runs.
				tracks = _sequence.tracks ?? new ResourceList<GMBaseTrack>();
				owner = _sequence;
			}
			else
			{
				tracks = uppermostTrack.parentTrack.tracks ?? new ResourceList<GMBaseTrack>();
				owner = uppermostTrack.parentTrack;
			}

			if ( uppermostTrack != null )
				insertIndex = uppermostTrack.adapter<GMTrackAdapter>().indexInParent();

			if ( insertIndex < 0 )
				insertIndex = 0;

			var action = new Action(() =>
			{
				tracks.Insert( insertIndex, _track );
				
				if ( uppermostTrack == null || uppermostTrack.parentTrack == null )
					_sequence.tracks = tracks;
				else
					uppermostTrack.parentTrack.tracks = tracks;
			});

			if (_undoable) 
				UndoManager.DoUndoableAction("Add track", owner, action, null);
			else 
				action();
        }
    }

    public class CanvasItemHierarchyNode
    {
	    public readonly CanvasItem Item;
		public List<CanvasItemHierarchyNode> Nodes;

	    public CanvasItemHierarchyNode(CanvasItem item)
	    {
		    this.Item = item;
			this.Nodes = new List<CanvasItemHierarchyNode>(4);
	    }
    }
}
