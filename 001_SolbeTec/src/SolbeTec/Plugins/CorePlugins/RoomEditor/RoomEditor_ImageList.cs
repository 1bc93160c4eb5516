using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
  /// <summary>
  /// Animation and rendering state of an image shown in the room editor
  /// </summary>
  public class ImageInfo : IDisposable
  {
    /// <summary>
    /// Owned frames: Dispose releases each one and clears the list.
    /// </summary>
    public List<Graphics.TextureRef> Frames = new List<Graphics.TextureRef>();
    public int StartFrame;
    public double FrameLength;
    public Colour Colour;
    public float ImageSpeed = 1.0f;
    public Graphics.TextureRef LastRenderedTexture;
    public rect TextureRegion;
    public float PlaybackSpeed;
    public eAnimSpeedType PlaybackType;
    /// <summary>
    /// Cleared as soon as a Gadget is assigned, which moves ticking to sequence playback.
    /// </summary>
    public bool TextureBased = true;

    public delegate void UpdateGadgetBoundItem(ImageInfo _this, bool _playing, bool _resetHead);
    public delegate void UpdateDraggedGadgetBoundItem(ImageInfo _this, bool _playing, float _x, float _y);

    public UpdateGadgetBoundItem Update;
    public UpdateDraggedGadgetBoundItem UpdateDragged;

    private GUIBase m_gadget;
    public GMRItem Controller;
    public ResourceBase Source;

    public point[] Area { get; set; }

    /// <summary>
    /// The gadget responsible for rendering a bound resource (for sequences type it is either sequence graph or bg graph, depending on the type of the parent room)
    /// </summary>
    public GUIBase Gadget
    {
      get { return m_gadget; }
      // Assigning any gadget, null included, turns off texture-based animation.
      set { m_gadget = value; TextureBased = false; }
    }
    
    /// <summary>
    /// Offset added to the sequence head position
    /// </summary>
    public float m_headOffset;

    public void Dispose()
    {
      foreach (var texture in Frames)
      {
        texture.Dispose();
      }
      Frames.Clear();
    }

    public rect CalculateAABounds()
    {
      return RoomItemHelper.CalculateAABounds(Area);
    }

    private double time;
    private float m_sequenceHead;
    private TimeSpan m_lasttime;

    /// <summary>
    /// This function gets called every frame.
    /// It advances the current frame (or sequence head) and returns whether a re-render is needed.
    /// </summary>
    public bool TickAnimation(GUIBase _owner, double elapsedSeconds, TimeSpan elapsed, double totaltime)
    {
      if (TextureBased)
      {
        // Figure out which frame to render
        int index = StartFrame;
        // Length of each frame (in seconds)
        double duration = FrameLength;

        // Avoid divide by 0
        if (duration != 0)
        {
          // Iterate frames
          index = (index + (int)((elapsedSeconds / duration) * ImageSpeed)) % Frames.Count;
        }

        // Ensure no negative images
        while (index < 0)
        {
          index += Frames.Count;
        }

        // If the frame is different from the last, get that frame
        if (LastRenderedTexture != Frames[index])
        {
          LastRenderedTexture = Frames[index];
          if (!LastRenderedTexture.IsLoaded)
          {
            // The handler drops itself after the first load and skips owners destroyed in the
            // meantime.
            LastRenderedTexture.GetActualTexture().ImageRef.OnLoad += _img =>
            {
              /*...
                ...when loaded, tell the gui to re-render itself*/
              _img.OnLoad.RemoveThis();
              if (_owner.Destroyed)
              {
                return;
              }
              _owner.RequireRender = true;
            };
          }
          // A frame change always asks for a render, even before the texture has loaded.
          return true;
        }
      }
      else
      {
        float speed = PlaybackSpeed;
        if (PlaybackType == eAnimSpeedType.kSpeedFPSInGameSpeed)
        {
          // This type is in frames per game speed, so the project's game speed turns it into
          // frames per second.
          speed *= ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions().option_game_speed;
        }

        // Sequences
        GMSequence seq = Gadget.BoundObject as GMSequence;
        if (seq != null)
        {
          float oldhead = m_sequenceHead;
          // The head is absolute from total time, not stepped, so a paused or late tick does not
          // build up error. Example: StartFrame 0, offset 5, 2 s at 30 gives 65.
          m_sequenceHead = StartFrame + m_headOffset + (float)(totaltime * speed);

          // An unchanged head needs neither a redisplay nor a render.
          if (m_sequenceHead == oldhead)
          {
            return false;
          }

          return SetSequenceHead(m_sequenceHead);
        }
        else
        {
          time = totaltime;
          m_lasttime = elapsed;
        }
      }

      return false;
    }

    public float SequenceHead
    {
      get { return m_sequenceHead; }
      set
      {
        // Equal values return early so an unchanged head costs no redisplay.
        if (value == m_sequenceHead)
        {
          return;
        }
        m_sequenceHead = value;
        SetSequenceHead(value);
      }
    }

    private bool SetSequenceHead(float _head)
    {
      GMSequence seq = Gadget.BoundObject as GMSequence;
      if (seq != null)
      {
        //this is checking to see if there's a change in the headposition
        float oldpos = seq.headPosition;
        ((SequenceCanvas)Gadget).DisplaySequence(SequencePlayback.GetHead(seq, _head, eSequencePlayback.kSequencePlayback_Default));
        // Render is needed only if the displayed position actually moved.
        return oldpos != seq.headPosition;
      }
      return false;
    }
  }

  /// <summary>
  /// Wrapper for room item/bounds shape calculation
  /// </summary>
  public static class RoomItemHelper
  {
    private const int DefaultSpriteWidth  = 16;
    private const int DefaultSpriteHeight = 16;

    /// <summary>
    /// Calculates the bounds of an room item based on its rotation and scale
    /// </summary>
    /// <param name="_item">The item in the room that you want to process</param>
    /// <returns>A rect of X1, Y1, X2, Y2 based off the item's rotation and scale</returns>
    public static rect CalculateItemAABB(GMRItem _item)
    {
      return CalculateAABounds(CalculateItemArea(null, _item));
    }

    /// <summary>
    /// Calculates the Axis-Aligned Bounding Points from a collection of points
    /// </summary>
    /// <param name="pts">List of points to create a 2D box around</param>
    /// <returns>Rect object containing the axis-aligned bounding points</returns>
    public static rect CalculateAABounds(point[] pts)
    {
      // Null or empty input gives a null rect, not an empty one.
      if (pts != null && pts.Any())
      {
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;

        foreach (var pt in pts)
        {
          minX = Math.Min(pt.x, minX);
          maxX = Math.Max(pt.x, maxX);
          minY = Math.Min(pt.y, minY);
          maxY = Math.Max(pt.y, maxY);
        }

        return new rect(minX, minY, maxX, maxY);
      }

      return null;
    }

    /// <summary>
    /// Calculates the Points of the Rectangle that will encapsulate the provided RoomItem.
    /// </summary>
    /// <param name="_gadget">The gadget that's presenting _item</param>
    /// <param name="_item"></param>
    /// <returns>An array of 4 points defining the RoomItem's rectangle's corners</returns>
    public static point[] CalculateItemArea(GUIBase _gadget, GMRItem _item)
    {
      GMRGraphic bgGraphic = _item as GMRGraphic;
      if (bgGraphic != null)
      {
        // Plain graphics ignore rotation and scale: an axis-aligned box at x, y of size w by h.
        return new point[] { new point(_item.x, _item.y), new point(_item.x + bgGraphic.w, _item.y), new point(_item.x + bgGraphic.w, _item.y + bgGraphic.h), new point(_item.x, _item.y + bgGraphic.h) };
      }

      GMRSpriteGraphic spriteGraph = _item as GMRSpriteGraphic;
      if (spriteGraph != null)
      {
        GMSprite item = spriteGraph.spriteId.resource as GMSprite;

        point xvec = new point(spriteGraph.scaleX * item.width, 0); //for calculating, being the "X-Axis", capable of defining how long we want the sprite to get
        point yvec = new point(0, spriteGraph.scaleY * item.height);   //similarly, being the "Y-Axis", how tall do we want this to be

        point orig = new point(-item.adapter<GMSpriteAdapter>().xorigin * spriteGraph.scaleX, -item.adapter<GMSpriteAdapter>().yorigin * spriteGraph.scaleY); //setting up our origin point, or, the point we are determining as being the center of rotation

        float dir = spriteGraph.rotation; //rotation is in degrees
        if (dir != 0)
        {
          // The angle is negated because room y points down, so a positive rotation turns
          // counter-clockwise on screen.
          dir = MathHelper.DegreesToRadians(-dir);
          double cos = Math.Cos(dir);
          double sin = Math.Sin(dir);

          xvec = new point((float)(xvec.x * cos), (float)(xvec.x * sin));
          yvec = new point((float)(-yvec.y * sin), (float)(yvec.y * cos));

          // The origin offset is turned about the item's position so the sprite spins around its
          // origin, then moved to x, y.
          orig = new point((float)(orig.x * cos - orig.y * sin), (float)(orig.x * sin + orig.y * cos));
        }

        orig.x += spriteGraph.x;
        orig.y += spriteGraph.y;

        // Corners in order: origin, along x, opposite corner, along y.
        return new[] { orig, orig + xvec, orig + xvec + yvec, orig + yvec };
      }

      GMRInstance instance = _item as GMRInstance;
      if (instance != null)
      {
        //remember: the `origin` point is used for determining what's the "0, 0, 0" of the GMRItem
        GMSprite item = instance.objectId != null ? (instance.objectId.resource as GMObject)?.spriteId?.resource as GMSprite : null;
        // With no sprite the instance uses a 16 by 16 box placed at its position.
        point xvec = item != null ? new point(instance.scaleX * item.width, 0) : new point(instance.scaleX * DefaultSpriteHeight, 0);
        point yvec = item != null ? new point(0, instance.scaleY * item.height) : new point(0, instance.scaleY * DefaultSpriteWidth);
        point orig = item != null ? new point(-item.adapter<GMSpriteAdapter>().xorigin * instance.scaleX, -item.adapter<GMSpriteAdapter>().yorigin * instance.scaleY) : new point(0, 0); //fallback when the object has no sprite

        float dir = instance.rotation;
        if (instance.rotation != 0)
        {
          dir = MathHelper.DegreesToRadians(-instance.rotation);
          double cos = Math.Cos(dir);
          double sin = Math.Sin(dir);

          xvec = new point((float)(xvec.x * cos), (float)(xvec.x * sin));
          yvec = new point((float)(-yvec.y * sin), (float)(yvec.y * cos));

          orig = new point((float)(orig.x * cos - orig.y * sin), (float)(orig.x * sin + orig.y * cos));
        }

        orig.x += instance.x;
        orig.y += instance.y;
          
        return new[] { orig, orig + xvec, orig + xvec + yvec, orig + yvec };
      }

      GMRSequenceGraphic seqGraph = _item as GMRSequenceGraphic;
      if (seqGraph != null)
      {
        GMSequence item = seqGraph.sequenceId.resource as GMSequence;
        rect bounds;
        if (_gadget is SequenceCanvas)
        {
          // A live canvas gives exact bounds; otherwise the bounds come from the registered
          // playback for this graphic, or an empty rect if none.
          bounds = RoomSequenceHelper.GetSequenceArea(_gadget as SequenceCanvas, seqGraph.scaleX, seqGraph.scaleY);
        }
        else
        {
          bounds = RoomSequenceHelper.GetSequenceArea(seqGraph);
        }

        float width  = bounds.w;
        float height = bounds.h;

        // Sizes use absolute scale since the canvas bounds are already scaled.
        point xvec = new point(width  * Math.Abs(seqGraph.scaleX), 0);
        point yvec = new point(0, height * Math.Abs(seqGraph.scaleY));
        point orig = new point(-(item.xorigin * seqGraph.scaleX + bounds.x), -(item.yorigin * seqGraph.scaleY + bounds.y));

        float dir = seqGraph.rotation;
        if (seqGraph.rotation != 0)
        {
          dir = MathHelper.DegreesToRadians(-seqGraph.rotation);
          double cos = Math.Cos(dir);
          double sin = Math.Sin(dir);

          xvec = new point((float)(xvec.x * cos), (float)(xvec.x * sin));
          yvec = new point((float)(-yvec.y * sin), (float)(yvec.y * cos));

          orig = new point((float)(orig.x * cos - orig.y * sin), (float)(orig.x * sin + orig.y * cos));
        }

        orig.x += seqGraph.x;
        orig.y += seqGraph.y;

        return new[] { orig, orig + xvec, orig + xvec + yvec, orig + yvec };
      }

      // Unknown item types give null, which CalculateAABounds turns into a null rect.
      YYDebug.Assert(false, "Failed to calculate room item area, unknown type of room item");
      return null;
    }
  }
  
  /// <summary>
  /// Wrapper for the management and usage of sequence assets.
  /// </summary>
  public static class RoomSequenceHelper
  {
    private static readonly IDictionary<IdReference, rect> ms_cachedRects = new Dictionary<IdReference, rect>();
    public static readonly IList<ImageInfo> AllSequences = new List<ImageInfo>();

    public static rect GetSequenceArea(SequenceCanvas gadget, float xscale, float yscale)
    {
      // Bounds are refreshed first so the box follows the current head and transform.
      gadget.UpdateGlobalBounds();

      if (gadget.GlobalBounds == null)
      {
        return new rect();
      }

      rect rect = new rect(gadget.GlobalBounds);
      rect.x = Math.Abs(rect.left * xscale);
      rect.y = Math.Abs(rect.top * yscale);

      /*...
        ...cache this rect, performance shortcut*/
      GMSequence comp = gadget.Sequence;
      // Only unscaled bounds at head 0 are cached, and only the first time, so the cache holds the
      // resting bounds of each sequence.
      if (comp != null && gadget.Head == 0 && xscale == 1 && yscale == 1 && !ms_cachedRects.ContainsKey(comp.id))
      {
        ms_cachedRects[comp.id] = rect;
      }

      return rect;
    }

    public static rect GetSequenceArea(GMRSequenceGraphic graphic)
    {
      // Matched by controller; a graphic with no registered playback gets an empty rect.
      var image = AllSequences.FirstOrDefault(i => i.Controller == graphic);
      if (image == null)
      {
        return new rect();
      }

      return GetSequenceArea((SequenceCanvas)image.Gadget, graphic.scaleX, graphic.scaleY);
    }

    public static rect GetSequenceArea(IdReference _sequence)
    {
      rect bounds;
      // Unknown sequences give an empty rect rather than null.
      return ms_cachedRects.TryGetValue(_sequence, out bounds) ? bounds : new rect();
    }
  }
}
