/*
 * Static helpers for the inspector. They turn identifiers into display labels and compare values,
 * recursing through collections. They also map a coalesce state to a gadget's enabled state and
 * tooltip, and place a popup gadget beside another gadget within the window.
 */
using System.Collections;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Inspector
{
   public static class InspectorHelper
   {
	  /// <summary>
	  /// Builds a label one character at a time. Characters that are not letters or digits are
	  /// dropped, and a space is added in their place. A space is also added before an uppercase
	  /// letter that follows a lowercase one. Runs of capitals are lowercased after their first
	  /// letter. For example, "myValue_x" becomes "My Value X" and "URL" becomes "Url".
	  /// </summary>
	  public static string PrettyPrint(string _label)
      {
		  // Starts true so that a capital right after the first character is lowercased rather
		  // than split off.
		  var previousCharWasAnUpper = true;
		  var previousCharWasNonAlphaNumeric = false;
		  var label = "";
		  
		  for (var i = 0; i < _label.Length; i++)
		  {
			  var isAlphaNumeric = char.IsLetterOrDigit(_label[i]);
			  if (!isAlphaNumeric)
			  {
				  previousCharWasNonAlphaNumeric = true;
				  continue;
			  }

			  if (label.Length == 0)
			  {
				  label += char.ToUpper(_label[i]);
				  previousCharWasNonAlphaNumeric = false;
				  continue;
			  }

			  var currentCharIsUpper = char.IsUpper(_label[i]);

			  if (previousCharWasNonAlphaNumeric || label.Length > 0 && currentCharIsUpper && !previousCharWasAnUpper)
			  {
				  label += " " + char.ToUpper(_label[i]);
				  previousCharWasNonAlphaNumeric = false;
				  previousCharWasAnUpper = currentCharIsUpper;
				  continue;
			  }

			  label += label.Length > 0 && currentCharIsUpper ? char.ToLower(_label[i]) : _label[i];
			  previousCharWasAnUpper = currentCharIsUpper;
		  }
		  return label;
      }
	  
      /// <summary>
      /// Two references that are equal, or both null, match. A null and a non-null value, or
      /// different runtime types, never match. Collections, including strings, are compared element
      /// by element first. If that comparison fails, the result falls back to object.Equals.
      /// </summary>
      public static bool Compare(object _a, object _b)
      {
	      bool retVal;
	      
        if (_a == _b)
        {
	        retVal = true;
        }
        else if ((_a == null) != (_b == null))
        {
	        retVal = false;
        }
        else if (_a.GetType() != _b.GetType())
        {
	        retVal = false;
        }
        else if ((_a is System.Collections.IEnumerable) &&
                 CompareEnumerables((System.Collections.IEnumerable)_a, (System.Collections.IEnumerable)_b))
        {
	        retVal = true;
        }
        else if (!object.Equals(_a, _b))
        {
	        retVal = false;
        }
        else
        {
	        retVal = true;
        }

        return retVal;
      }

      /// <summary>
      /// Walks both sequences in step and stops at the first pair of elements that differs.
      /// </summary>
      public static bool CompareEnumerables(IEnumerable _a, IEnumerable _b)
      {
	      if (_a == null || _b == null)
        {
            if (_a != _b)
            {
	            return false;
            }
        }
        else
        {
            IEnumerator a = _a.GetEnumerator();
            IEnumerator b = _b.GetEnumerator();
            bool bNextA, bNextB;

            do
            {
                bNextA = a.MoveNext();
                bNextB = b.MoveNext();

                if (!bNextA || !bNextB)
                {
                    break;  
                }

                if (!Compare(a.Current, b.Current))
                {
	                return false;                    
                }
            }
            while (true);

            // If the loop ended because one sequence ran out before the other, only that one
            // counts as finished, so sequences of different lengths do not match.
            bool aHasFinished = !bNextA && !a.MoveNext();
            bool bHasFinished = !bNextB && !b.MoveNext();

            if (aHasFinished != bHasFinished)
				{
	            return false;
				}
        }

		  return true;
      }

      /// <summary>
      /// Error and Disallowed disable the gadget; Identical and Differing keep it enabled.
      /// Identical is the only state that clears the tooltip. Any other value leaves the gadget
      /// unchanged.
      /// </summary>
      public static void BasicApplyInspectorState(GUIBase _gadget, eInspectorCoalesceState _state)
      {
         switch (_state)
         {
            case eInspectorCoalesceState.Error:
               {
                  _gadget.Deactivated = true;
                  _gadget.ToolTipLocalisationCaption = "InspectorGadget_Coalescing_Error_Tooltip";
                  break;
               }
            case eInspectorCoalesceState.Identical:
               {
                  _gadget.Deactivated = false;
                  _gadget.ToolTipLocalisationCaption = null;
                  break;
               }
            case eInspectorCoalesceState.Differing:
               {
                  _gadget.Deactivated = false;
                  _gadget.ToolTipLocalisationCaption = "InspectorGadget_Coalescing_Differ_Tooltip";
                  break;
               }
            case eInspectorCoalesceState.Disallowed:
               {
                  _gadget.Deactivated = true;
                  _gadget.ToolTipLocalisationCaption = "InspectorGadget_Coalescing_Disallowed_Tooltip";
                  break;
               }
         }
      }

      public static void PositionGadget(GUIBase _g, GUIBase _nextTo)
      {
         float width = _g.Width.ToPixels(_nextTo);
         float height = _g.Height.ToPixels(_nextTo);
         float spacing = _g.DPIPixelToScreenConversion;

         // The anchor rectangle is grown by 32 DPI-scaled pixels so the popup does not touch the
         // gadget it belongs to.
         rect targetRect = _nextTo.AbsoluteContentRect.Extrude(32 * spacing);

         float halfSpacing = 16 * spacing;
         rect screenRect = new rect(
            halfSpacing,
            halfSpacing,
            IDE.WindowManager.Width - halfSpacing,
            IDE.WindowManager.Height - halfSpacing,
            false);

         float leftSpace = targetRect.x;
         float rightSpace = screenRect.right - targetRect.right;
         float topSpace = targetRect.bottom;
         float bottomSpace = screenRect.bottom - targetRect.y;

         float x;
         float y;

         // The popup opens on whichever side has more room. On the left side, its right edge meets
         // the anchor's left edge.
         if (leftSpace > rightSpace)
         {
            x = targetRect.x - width;
         }
         else
         {
            x = targetRect.right;
         }

         // When there is more room above, the popup's bottom lines up with the anchor's bottom and
         // it grows upward; otherwise its top lines up with the anchor's top.
         if (topSpace > bottomSpace)
         {
            y = targetRect.bottom - height;
         }
         else
         {
            y = targetRect.y;
         }

         // Clamping keeps the whole popup inside the screen rectangle even when neither side has
         // enough room.
         x = MathHelper.Clamp(x, screenRect.left, screenRect.right - width);
         y = MathHelper.Clamp(y, screenRect.top, screenRect.bottom - height);

         _g.Left = new GUIMeasurement(x, eGUIMeasurementMode.Pixel);
         _g.Top = new GUIMeasurement(y, eGUIMeasurementMode.Pixel);
      }
   }

   public static class InspectorResourceBaseExtensions
   {
	   /// <summary>
	   /// The ghost check comes first, so a ghost resource in a prefab project gets GhostEdit, not
	   /// ViewOnly.
	   /// </summary>
	   public static InspectableEditKind GetInspectableEditKind(this ResourceBase thisRes) =>
		   thisRes.IsGhost() ? InspectableEditKind.GhostEdit :
		   thisRes.IsInPrefabProject() ? InspectableEditKind.ViewOnly :
		   InspectableEditKind.FullEdit;
   }
}
