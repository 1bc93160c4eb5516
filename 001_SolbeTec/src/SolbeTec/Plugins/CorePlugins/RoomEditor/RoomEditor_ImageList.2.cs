/*
 * Keeps a room layer's list of image entries (ImageInfo) in step with a bound list of room items,
 * and draws and hit-tests them. Texture-based items are drawn as batched quads. Other items are
 * child gadgets. SetFromBoundProperty rebuilds m_images from the bound list, reusing textures and
 * gadgets from the previous pass and disposing whatever was not reused. Change notifications from
 * watched items only set flags, and the per-frame ImageList_OnProcess handler acts on them: a
 * deferred rebuild, animation ticks, then a bounds update. Drag-over and paint previews live in a
 * separate dragged list that is freed on drop, leave or paint end. Drops and paints create item
 * controllers through subclass hooks and write the extended list back to the bound property, with
 * drops wrapped in an undoable action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.LCL;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
  /// <summary>
  /// RoomItemController is the item type held in the bound ResourceList. SourceController is the
  /// resource type whose gadgets can be dragged or painted onto the layer to create new items.
  /// </summary>
  abstract class RoomEditor_ImageList<RoomItemController, SourceController> : GUIBase, IRoomLayerContents
    where RoomItemController : GMRItem
    where SourceController : ResourceBase
  {
    /// <summary>
    /// Fallback 16x16 size for objects with no sprite and for resources that are neither sprites
    /// nor sequences in CalculateSpriteSnap.
    /// </summary>
    protected const int DefaultSpriteWidth = 16;
    protected const int DefaultSpriteHeight = 16;

    /// <summary>
    /// Set once ParentRoom is first found in ImageList_OnProcess, so the animation begin/stop
    /// handlers are attached only once.
    /// </summary>
    private  bool        m_foundparent = false;
    /// <summary>
    /// Play state mirrored from the owner module's animation events and passed to every
    /// ImageInfo.Update call.
    /// </summary>
    private  bool        m_isplaying = false;
    /// <summary>
    /// True from the first PaintControllers call until EndPaintControllers; while true, paint
    /// positions are stepped on a grid anchored at m_startPaintPos.
    /// </summary>
    private  bool        m_painting = false;
    /// <summary>
    /// Snapped position of the last painted item, used to skip painting again into the same cell.
    /// </summary>
    private  point       m_lastPaintPos = new point();
    private  point       m_startPaintPos = new point();
    /// <summary>
    /// Guards the one-shot IDE.OnProjectSaved subscription so it is attached at most once at a
    /// time.
    /// </summary>
    private  bool        m_saveEventAttached = false;
    /// <summary>
    /// Set by Rebuild and consumed by UpdateBounds, which recomputes this gadget's extents only
    /// when it is set.
    /// </summary>
    protected bool       m_rebuildbounds = false;
    /// <summary>
    /// Set by the item change callback so that several changes in one frame trigger a single
    /// rebuild in ImageList_OnProcess.
    /// </summary>
    protected bool       m_updateFromProperty = false;
    /// <summary>
    /// Entries for committed items, in bound-list order; the order matters for render batching and
    /// for hit-test priority.
    /// </summary>
    protected List<ImageInfo>  m_images = new List<ImageInfo>();
    protected List<ImageInfo>  m_draggedimages = new List<ImageInfo>();
    /// <summary>
    /// Textures for m_images keyed by macro-expanded file name, so frames that share a file share
    /// one TextureRef.
    /// </summary>
    protected Dictionary<string, TextureRef> m_textures = new Dictionary<string, TextureRef>();
    protected Dictionary<string, TextureRef> m_draggedtextures = new Dictionary<string, TextureRef>();
    /// <summary>
    /// Entries whose headPosition changed since the last deferred rebuild; the rebuild passes
    /// reset=true to their Update, and the list is then discarded.
    /// </summary>
    protected IList<ImageInfo>  m_resetHeadPosition = null;
    /// <summary>
    /// Items currently subscribed to with ImageList_OnImageChanged; only changed through the
    /// ModelList setter.
    /// </summary>
    protected List<RoomItemController>  m_modelList = null;
    /// <summary>
    /// Undo action opened by StartUndoAction, or Guid.Empty when none is open.
    /// </summary>
    private Guid m_undoActionId = Guid.Empty;

    /// <summary>
    /// Write-only setter that moves change subscriptions to the new list. When both lists exist,
    /// only the differences are touched. For example, old {A,B} and new {B,C} starts watching C,
    /// stops watching A and leaves B alone. When either side is null, the other list is treated
    /// wholesale as added or removed.
    /// </summary>
    protected List<RoomItemController> ModelList
    {
      set
      {
        IEnumerable<RoomItemController> removed = m_modelList;
        IEnumerable<RoomItemController> added = value;
        if (value != null && m_modelList != null)
        {
          added = value.Except(m_modelList);
          removed = m_modelList.Except(value);
        }

        if (added != null)
        {
          foreach (RoomItemController added_item in added)
          {
            added_item.StartWatchingForChange(ImageList_OnImageChanged);
          }
        }
        if (removed != null)
        {
          foreach (RoomItemController removed_item in removed)
          {
            removed_item.StopWatchingForChange(ImageList_OnImageChanged);
          }
        }
        m_modelList = value;
      }
    }

    /// <summary>
    /// Walks up the parent chain until it meets a RoomEditor_Room and returns null if there is
    /// none. The walk is repeated on every access, so callers that need it more than once cache it
    /// in a local.
    /// </summary>
    protected RoomEditor_Room ParentRoom
    {
      get
      {
        RoomEditor_Room result = null;
        GUIBase parent = this.parent;
        while (parent != null && result == null)
        {
          result = parent as RoomEditor_Room;
          parent = parent.parent;
        }
        return result;
      }
    }

    //
    // abstract functions
    //
      #region abstract functions
    //----------------------------------------------------------------------------------------------
    protected abstract bool IsTextureBased(SourceController _source);
    /// <summary>
    /// Subclass hooks. IsTextureBased picks the path: texture items get an ImageInfo filled with
    /// frames from GetTextureFileNames, and other items get a child gadget from CreateGadget.
    /// </summary>
    protected abstract bool IsTextureBased(RoomItemController _item);
    protected abstract ImageInfo CreateGadget(RoomItemController _item);
    protected abstract ImageInfo CreateGadget(SourceController _controller, float _mouseX, float _mouseY);
    protected abstract List<string> GetTextureFileNames(RoomItemController _image);
    protected abstract List<string> GetTextureFileNames(SourceController _controller);
    protected abstract ImageInfo CreateImageInfo(RoomItemController _image);
    protected abstract ImageInfo CreateImageInfo(SourceController _controller, float _mouseX, float _mouseY);
    protected abstract RoomItemController CreateItemController(SourceController _controller, float _mouseX, float _mouseY);
    /// <summary>
    /// Gives the paint step size and the offset from the origin for a set of sources;
    /// PaintControllers uses it to lay painted items on a regular grid.
    /// </summary>
    protected abstract void CalculateControllerSnap(List<SourceController> _controllers, ref int _width, ref int _height, ref int _xOff, ref int _yOff);
    /// <summary>
    /// Lets PaintControllers skip creating an item when an already selected item matches the source
    /// at that position.
    /// </summary>
    protected abstract bool IsMatch(RoomItemController _item, SourceController _source, float _x, float _y);
    /// <summary>
    /// Drop-acceptance test; the constructor registers it for OnWillAcceptDragGadget.
    /// </summary>
    protected abstract bool ImageList_WillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey);
    #endregion


    //
    // constructor/destructor
    //
      #region constructor/destructor
    //----------------------------------------------------------------------------------------------
    public RoomEditor_ImageList(string _style)
      : base("room_image_list")
    {
      // Starts at a fixed 0,0 position; UpdateBounds later moves and resizes the gadget to cover
      // all images. Mouse events are off because hit testing goes through FindMouseOverItem and
      // SelectItemsInArea. The two global subscriptions below are removed in Destroy. Animation
      // events are hooked later because the parent room is not known yet.
      Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Fixed_Pixel);
      Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Fixed_Pixel);
      StyleName = _style;
      HandleMouseEvents = false;
      OnRender += ImageList_OnRender;
      OnGadgetDropped += ImageList_GadgetDropped;
      OnDragOver += ImageList_GadgetDraggedOver;
      OnDragLeave += ImageList_GadgetDragLeave;
      OnWillAcceptDragGadget += ImageList_WillAcceptDragGadget;
      OnPostLayoutUpdate += ImageList_OnPostLayout;
      RoomEditorModule.OnSettingsChanged += Room_PreferencesUpdated;
      WindowManager.OnProcess += ImageList_OnProcess;
    }

    //----------------------------------------------------------------------------------------------
    private void Room_PreferencesUpdated(RoomEditorSettings _settings)
    {
      // Re-applies current settings to every entry with the current play state, without resetting
      // animations.
      foreach (ImageInfo image in m_images)
      {
        if (image.Update != null)
        {
          image.Update(image, m_isplaying, false);
        }
      }
    }

    //----------------------------------------------------------------------------------------------
    private void BeginAnimation() 
    {
      // Turns playback on and pushes it to every entry; reset is false so running animations keep
      // their position.
      m_isplaying = true;
      foreach (ImageInfo image in m_images)
      {
        if (image.Update != null)
        {
          // don't reset animations
          image.Update(image, m_isplaying, false);
        }
      }
    }

    //----------------------------------------------------------------------------------------------
    private void StopAnimation() 
    {
      // Unlike BeginAnimation, this passes reset=true to each entry's Update.
      m_isplaying = false;
      // make the images visible in the editor
      foreach (ImageInfo image in m_images)
      {
        if (image.Update != null)
        {
          image.Update(image, m_isplaying, true);
        }
      }
    }

    //----------------------------------------------------------------------------------------------
    public override void Destroy()
    {
      //destroying the tiles so sprites are unloaded
      FreeUnusedTextures(m_draggedtextures);
      // The main texture dictionary is also disposed here. Neither dictionary is cleared.
      FreeUnusedTextures(m_textures);
      // FreeImages only empties the list; it disposes and destroys nothing.
      FreeImages(m_images);

      // Removes the two global handlers added in the constructor.
      WindowManager.OnProcess -= ImageList_OnProcess;
      RoomEditorModule.OnSettingsChanged -= Room_PreferencesUpdated;
      // Detaches the animation handlers that ImageList_OnProcess attached once the parent room was
      // found.
      RoomEditor_Room room = ParentRoom;
      if (room != null)
      {
        room.OwnerModule.OnBeginAnimation -= BeginAnimation;
        room.OwnerModule.OnStopAnimation -= StopAnimation;
      }
      // A save handler is only attached while a name change is waiting for a project save.
      if (m_saveEventAttached)
      {
        IDE.OnProjectSaved -= ProjectSavedEvent;
        m_saveEventAttached = false;
      }

      base.Destroy();
    }
    #endregion

    //
    // int list functions
    //
        
      #region int list functions
    // Rebuild
    //----------------------------------------------------------------------------------------------
    protected void Rebuild()
    {
      // Does no rebuilding itself. It flags the bounds for the next UpdateBounds call and asks for
      // a redraw.
      m_rebuildbounds = true;
      RequireRender = true;
    }

    //----------------------------------------------------------------------------------------------
    protected override void SetFromBoundProperty(object _propertyValue)
    {
      // Any value that is not a ResourceList of the item type is treated as null: subscriptions
      // are dropped, and every image, texture and gadget is released.
      ResourceList<RoomItemController> image_list = _propertyValue as ResourceList<RoomItemController>;

      // Subscriptions are updated before the images are rebuilt, so later changes to newly bound
      // items set m_updateFromProperty.
      ModelList = image_list == null ? null : image_list.ToList();

      // Snapshots of the previous images and textures. Entries reused below are taken out of the
      // snapshots, so only unused leftovers are freed at the end.
      List<ImageInfo> images = new List<ImageInfo>(m_images);
      Dictionary<string, TextureRef> textures = new Dictionary<string, TextureRef>(m_textures);

      //clear out our current array.... 
      //images
      FreeImages(m_images);
      //textures
      m_textures.Clear();

      //if we have a valid list
      if (image_list != null)
      {
        //create a new array
        for (int index = 0; index < image_list.Count; index++)
        {
          RoomItemController item = image_list[index];
          // Items flagged ignore get no image and no gadget.
          if (item.ignore == false)
          {
            if (IsTextureBased(item) == true)
            {
              List<string> filenames = GetTextureFileNames(item);
              // A texture item with no file names gets no entry. An empty name inside the list
              // adds a null frame, which keeps frame positions aligned with the file list.
              if (filenames.Count > 0)
              {
                ImageInfo info = CreateImageInfo(item);
                m_images.Add(info);
                foreach (string tilefile in filenames)
                {
                  //get the tile
                  TextureRef image_file = string.IsNullOrEmpty(tilefile) ? null : GetTextureRef(tilefile, m_textures, textures);
                              
                  //add it to the list
                  info.Frames.Add(image_file);
                }
              }
            }
            else
            {
              // Looks for the previous entry with the same controller so its gadget can be kept
              // instead of recreated.
              int index_ = images.FindIndex(_i => _i.Controller == item);
              if (index_ == -1 || images[index_].Gadget == null)
              {
                // A new gadget is inserted at child index 'index', the item's position in the
                // bound list (ignored items still count).
                ImageInfo info = CreateGadget(item);
                PostCreateGadget(index, info);
                m_images.Add(info);
              }
              else
              {
                ImageInfo info = images[index_];
                // The head position is reset only for entries that ImageList_OnImageChanged
                // recorded after a headPosition change.
                info.Update(info, m_isplaying, m_resetHeadPosition != null && m_resetHeadPosition.Contains(info));
                info.Gadget.RequireRender = true;
                m_images.Add(info);
                // Moves the reused gadget to the item's bound-list position if it is elsewhere.
                PostUpdateGadget(index, info);

                // Removing the entry from the snapshot keeps DestroyUnusedGadgets from destroying
                // a gadget that is still in use.
                images.RemoveAt(index_);
              }
            }
          }
        }
      }

      // Whatever is left in the snapshots is no longer referenced: textures are disposed and
      // gadgets destroyed.
      FreeUnusedTextures(textures);
      DestroyUnusedGadgets(images);

      //trigger an update
      Rebuild();
    }

    //----------------------------------------------------------------------------------------------
    private void FreeImages(List<ImageInfo> images)
    {
        // Only clears the list; callers destroy gadgets and dispose textures themselves beforehand
        // when needed.
        images.Clear();
    }

    // event callbacks...
    //----------------------------------------------------------------------------------------------
    protected void ConfigChangedEvent(string _newconfig, string _oldconfig)
    {
      // Rebuilds everything from the current bound value, so texture paths are looked up again.
      RefreshTextureInfo();
    }

    //----------------------------------------------------------------------------------------------
    protected void ProjectSavedEvent(bool _success)
    {
      // One-shot handler. It refreshes only after a successful save, but unsubscribes itself
      // either way, so a failed save drops the pending refresh.
      if (_success)
      {
        RefreshTextureInfo();
      }
      IDE.OnProjectSaved.RemoveThis();
      m_saveEventAttached = false;
    }

    //----------------------------------------------------------------------------------------------
    protected void AttachProjectSavedEvent()
    {
      // Attaches at most once, however many name changes arrive before the save.
      if (m_saveEventAttached == false)
      {
        m_saveEventAttached = true;
        IDE.OnProjectSaved += ProjectSavedEvent;
      }
    }

    //----------------------------------------------------------------------------------------------
    protected void RefreshTextureInfo()
    {
      // Runs the rebuild at once rather than deferring it through m_updateFromProperty.
      SetFromBoundProperty(RetrieveBoundProperty());
    }

    //----------------------------------------------------------------------------------------------
    protected void ImageList_OnImageChanged(object _sender, string _property)
    {
      // Name changes, such as "name", "sprite.name" or a property starting with "sequenceId",
      // cause no rebuild now. The return skips the flags below, and the refresh waits for the next
      // successful project save.
      if (_property == "name" || _property.EndsWith(".name") || _property.StartsWith("sequenceId"))
      {
        AttachProjectSavedEvent();
        return;
      }
      // Records the entry so the next deferred rebuild resets its animation head; items without an
      // entry are ignored.
      if (_property == "headPosition")
      {
        ImageInfo imageInfo = m_images.FirstOrDefault(i => i.Controller == _sender);
        if (imageInfo != null) 
        {
          if (m_resetHeadPosition == null)
          {
            m_resetHeadPosition = new List<ImageInfo>();
          }
          m_resetHeadPosition.Add(imageInfo);
        }
      }

      // Any other property except ones mentioning ownerLayer, headPosition included, schedules one
      // rebuild for the next process tick.
      if (!_property.Contains("ownerLayer"))
      {
        m_updateFromProperty = true;
      }
    }

    //ImageList_OnProcess
    //----------------------------------------------------------------------------------------------
    protected void ImageList_OnProcess(TimeSpan _deltatime)
    {
      // The parent is not known at construction, so each tick tries to find it until it succeeds,
      // then attaches the animation handlers once.
      if (!m_foundparent)
      {
        RoomEditor_Room room = ParentRoom;
        if (room != null)
        {
          m_foundparent = true;
          room.OwnerModule.OnBeginAnimation += BeginAnimation;
          room.OwnerModule.OnStopAnimation += StopAnimation;        
        }
      }

      // Done here rather than in the change callback, so a burst of property changes costs one
      // rebuild. The head-reset list is dropped only after this rebuild has used it.
      if (m_updateFromProperty)
      {
        SetFromBoundProperty(RetrieveBoundProperty());
        m_updateFromProperty = false;
        m_resetHeadPosition = null;
      }

      // Both the committed and the dragged lists are ticked.
      ProcessList(m_images);
      ProcessList(m_draggedimages);

      //re-evaluate bounds
      UpdateBounds(null);
    }

    //----------------------------------------------------------------------------------------------
    protected void ImageList_OnPostLayout(bool _updated, rect _content, rect _clip)
    {
      //re-evaluate bounds
      UpdateBounds(_content);
    }
    
    //ProcessList
    //----------------------------------------------------------------------------------------------
    protected void ProcessList(List<ImageInfo> _images)
    {
      // Without a parent room or owner module, no entry is ticked.
      RoomEditor_Room room = ParentRoom;
      if (room == null)
      {
        return;
      }

      RoomEditorModule owner_module = room.OwnerModule;
      if (owner_module == null)
      {
        return;
      }

      // The elapsed time and head are read once, so every entry is ticked against the same values.
      double elapsed_time = owner_module.PlayAnimation_ElapsedTime.TotalSeconds;
      double animation_head = owner_module.AnimationHead;

      foreach (ImageInfo image in _images)
      {
        // OR-ed in, so any single entry reporting a change forces a redraw, and a false never
        // clears an earlier true.
        RequireRender |= image.TickAnimation(this, elapsed_time, owner_module.PlayAnimation_ElapsedTime, animation_head);
      }
    }

    //quad list called by the editorcontents class of the renderer
    //----------------------------------------------------------------------------------------------
    protected void ImageList_OnRender(TimeSpan _deltatime, rect _renderRect)
    {
      //fill in the quad list
      RenderImageList(_deltatime, m_images);
      // Dragged previews are drawn after the committed images.
      RenderImageList(_deltatime, m_draggedimages);
    }

    //----------------------------------------------------------------------------------------------
    protected void ImageList_GadgetDropped(List<GUIBase> _dragGadgets, float _mouseX, float _mouseY)
    {
      // Only dragged gadgets whose Tag is an IdReference to a SourceController are used; all
      // others are ignored.
      if (_dragGadgets != null)
      {
        List<SourceController> controllers = _dragGadgets.Where((_gadget) => (_gadget.Tag as IdReference)?.resource is SourceController)
                                                          .Select((_gadget) => (SourceController)(_gadget.Tag as IdReference)?.resource)
                                                          .ToList();

        if (controllers.Count > 0)
        {
          ParentRoom.WindowInterface.SetFocus((ParentRoom ?? (GUIBase)this), false, false, true);
          // Unlike drag-over, the drop position is snapped without converting from screen
          // coordinates first.
          CalculateSnapPosition(ref _mouseX, ref _mouseY);
          List<GMRItem> items = null;
          // The first callback takes the added items out of the bound list and deletes them. The
          // second restores them and adds them back. Both rebuild the local images before writing
          // the list back.
          ImageListAdd_UndoAction undo = new ImageListAdd_UndoAction(
            (_items) => 
            {
              IList<RoomItemController> bound_property = RetrieveBoundProperty() as IList<RoomItemController>;

              if (bound_property == null)
              {
                return;
              }

              foreach (GMRItem item in _items)
              {
                if (item is RoomItemController)
                {
                  RoomItemController item_d = item as RoomItemController;

                  // Debug check that the item being removed is still in the bound list.
                  YYDebug.Assert(bound_property.Contains(item_d), null, "ImageList_GadgetDropped");

                  bound_property.Remove(item_d);
                  ((ResourceBase)item_d).Delete();
                }
              }

              // The local images are rebuilt first, then the modified list is stored back into the
              // bound property.
              SetFromBoundProperty(bound_property);
              SetBoundProperty(bound_property);
            },
            (_items) =>
            {
              IList<RoomItemController> bound_property = RetrieveBoundProperty() as IList<RoomItemController>;

              if (bound_property == null)
              {
                return;
              }

              foreach (GMRItem item in _items)
              {
                if (item is RoomItemController)
                {
                  RoomItemController item_d = item as RoomItemController;

                  item_d.Restore();

                  YYDebug.Assert(!bound_property.Contains(item_d), null, "ImageList_GadgetDropped");

                  bound_property.Add(item_d);
                }
              }

              SetFromBoundProperty(bound_property);
              SetBoundProperty(bound_property);
            }
            );

          // Order matters: the action is opened, the items are created inside it, the undo object
          // is given the created items, and the action is closed.
          Guid undo_id = UndoManager.StartUndoableAction("Add room image item", undo);

          items = CreateDraggedItemControllers(controllers, _mouseX, _mouseY);
          undo.CompleteUndoableAction(items);

          UndoManager.EndUndoableAction(undo_id);
        }
      }

      // The preview is cleared whether or not anything was created.
      FreeDraggedTextures();
    }
    
    //----------------------------------------------------------------------------------------------
    protected void ImageList_GadgetDraggedOver(List<GUIBase> _dragGadgets, float _mouseX, float _mouseY)
    {
      // The preview is rebuilt on every move. The previous images and textures are kept in
      // snapshots so CreateDraggedItems can reuse them, and the leftovers are freed below.
      List<ImageInfo> oldimages = new List<ImageInfo>(m_draggedimages);
      FreeImages(m_draggedimages);
      Dictionary<string, TextureRef> oldtextures = new Dictionary<string, TextureRef>(m_draggedtextures);
      m_draggedtextures.Clear();

      if (_dragGadgets != null)
      {
        List<SourceController> controllers = _dragGadgets.Where(_gadget => (_gadget.Tag as IdReference)?.resource is SourceController)
                                                         .Select(_gadget => (SourceController)(_gadget.Tag as IdReference)?.resource)
                                                         .ToList();

        if (controllers.Count > 0)
        {
          // Drag positions arrive in screen space and are made relative to this layout before
          // snapping.
          m_layout.ConvertScreenPositionToRelative(_mouseX, _mouseY, out _mouseX, out _mouseY);
          CalculateSnapPosition(ref _mouseX, ref _mouseY);
          CreateDraggedItems(controllers, _mouseX, _mouseY, oldtextures, oldimages);
        }
      }

      FreeUnusedTextures(oldtextures);
      DestroyUnusedGadgets(oldimages);
      Rebuild();
    }

    //----------------------------------------------------------------------------------------------
    protected void ImageList_GadgetDragLeave(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
    {
      // Leaving the area removes the whole preview.
      FreeDraggedTextures();
    }

    //
    // IRoomLayerContents inheritance
    //
      
      #region IRoomLayerContents inheritance
    //----------------------------------------------------------------------------------------------
    public bool CanPaintControllers(List<ResourceBase> _controllers)
    {
      // True when at least one paintable source is present; a null list gives false.
      return _controllers != null ? _controllers.OfType<SourceController>().Any() : false;
    }

    //----------------------------------------------------------------------------------------------
    public void PreviewPaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY)
    {
      // Same preview cycle as drag-over, but the position is used as given, with no screen
      // conversion.
      List<ImageInfo> oldimages = new List<ImageInfo>(m_draggedimages);
      FreeImages(m_draggedimages);
      Dictionary<string, TextureRef> oldtextures = new Dictionary<string, TextureRef>(m_draggedtextures);
      m_draggedtextures.Clear();

      if (_controllers != null)
      {
        CalculateSnapPosition(ref _mouseX, ref _mouseY);
        CreateDraggedItems(_controllers.OfType<SourceController>().ToList(), _mouseX, _mouseY, oldtextures, oldimages);
      }

      FreeUnusedTextures(oldtextures);
      DestroyUnusedGadgets(oldimages);
      Rebuild();
    }

    //----------------------------------------------------------------------------------------------
    public List<GMRItem> PaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY, List<GMRItem> _selectedItems)
    {
      // Stays null when nothing is painted, either because no usable source exists or because the
      // snapped cell equals the last one.
      List<GMRItem> newitems = null;

      if (_controllers != null)
      {
        List<SourceController> controllers = _controllers.OfType<SourceController>().ToList();

        if (controllers.Count > 0)
        {
          CalculateSnapPosition(ref _mouseX, ref _mouseY);
          // While painting, positions are stepped to a grid of width by height anchored at the
          // first painted point. For example, with width 32, start x 10, no offset and mouse x 75:
          // (75-10)%32 = 1, giving x = 74 = 10+64. With mouse x 0, -10 becomes 22 after wrapping,
          // giving -22 = 10-32.
          if (m_painting)
          {
            int width = 0, height = 0, offx = 0, offy = 0;
            CalculateControllerSnap(controllers, ref width, ref height, ref offx, ref offy);

            RoomEditor_Room parentRoom = ParentRoom;
            if (parentRoom != null)
            {
              if (parentRoom.SnapToGrid)
              {
                if (parentRoom.GridSnapX > 0)
                {
                  // When grid snapping is on, the step is rounded up to whole grid cells, so a
                  // 20-wide source with snap 16 gets ceil(1.25)*16 = 32.
                  width = ((int)Math.Ceiling(width / (float)parentRoom.GridSnapX)) * parentRoom.GridSnapX;
                }
                if (parentRoom.GridSnapY > 0)
                {
                  height = ((int)Math.Ceiling(height / (float)parentRoom.GridSnapY)) * parentRoom.GridSnapY;
                }
              }
            }

            _mouseX += offx;
            _mouseY += offy;

            float x = (_mouseX - m_startPaintPos.x) % width;
            float y = (_mouseY - m_startPaintPos.y) % height;

            // C# % keeps the sign of the dividend, so negative remainders are wrapped to keep the
            // step below the mouse rather than toward the anchor.
            if (x < 0)
            {
              x += width;
            }
            if (y < 0)
            {
              y += height;
            }

            _mouseX -= x;
            _mouseY -= y;
          }
          
          // The first call always paints and sets the anchor. Later calls paint only when the
          // snapped cell changes, so holding still does not stack duplicates.
          if ((m_painting == false) || (_mouseX != m_lastPaintPos.x || _mouseY != m_lastPaintPos.y))
          {
            if (m_painting == false)
            {
              m_startPaintPos.x = _mouseX;
              m_startPaintPos.y = _mouseY;
              m_painting = true;
            }

            m_lastPaintPos.x = _mouseX;
            m_lastPaintPos.y = _mouseY;

            // Passing the selection lets IsMatch skip sources that already have a matching
            // selected item here.
            newitems = CreateDraggedItemControllers(controllers, _mouseX, _mouseY, _selectedItems);
          }
        }
      }

      FreeDraggedTextures();
      return newitems;
    }
    
    //----------------------------------------------------------------------------------------------
    public void EndPaintControllers()
    {
      // Ends the stroke, so the next PaintControllers call sets a new anchor.
      m_painting = false;
      FreeDraggedTextures();
    }

    //----------------------------------------------------------------------------------------------
    public void GetLayerStatusInfo(float _mouseX, float _mouseY, out string _localisedcaption, out string[] _localisedarguments)
    {
      // This layer reports no status text.
      _localisedcaption = null;
      _localisedarguments = null;
    }

    #endregion

    //
    // texture management
    //
      #region texture management
    // GetTextureRef
    //----------------------------------------------------------------------------------------------
    protected TextureRef GetTextureRef(string _filename, Dictionary<string, TextureRef> _imagelist, Dictionary<string, TextureRef> _oldImagelist)
    {
      // The macro-expanded name is the key. A texture is first reclaimed from the old dictionary
      // (moved across, so it escapes disposal), then looked up in the current one, and only then
      // loaded. Two frames naming the same file therefore share one TextureRef.
      _filename = MacroExpansion.Expand(_filename);

      TextureRef image;
      if (_oldImagelist.TryGetValue(_filename, out image))
      {
        //take this image and put it back in the list..      
        _oldImagelist.Remove(_filename);
        _imagelist.Add(_filename, image);
        return image;
      }

      //if this image already exists in the current list....
      if (_imagelist.TryGetValue(_filename, out image))
      {
        return image;
      }

      //create a new image
      image = TextureManager.Load(_filename);

      //add it to the list
      _imagelist.Add(_filename, image);

      return image;
    }
    
    //----------------------------------------------------------------------------------------------
    protected void FreeUnusedTextures(Dictionary<string, TextureRef> _freelist)
    {
      //go through the old list, and kill all those images...
      foreach (TextureRef image in _freelist.Values)
      {
        // Disposes every value but leaves the dictionary's entries in place; callers clear it when
        // it will be reused.
        image.Dispose();
      }
    }

    protected void DestroyUnusedGadgets(IEnumerable<ImageInfo> _freelist)
    {
      foreach (ImageInfo image in _freelist)
      {
        if (image.Gadget != null)
        {
          // Destroys the gadgets but leaves the list untouched.
          image.Gadget.Destroy();
        }
      }
    }

    protected void FreeDraggedTextures()
    {
      // Disposes and empties the dragged textures, destroys and drops the dragged gadgets, then
      // flags a rebuild so the bounds shrink back.
      FreeUnusedTextures(m_draggedtextures);
      m_draggedtextures.Clear();
      DestroyUnusedGadgets(m_draggedimages);
      FreeImages(m_draggedimages);
      Rebuild();
    }

    //----------------------------------------------------------------------------------------------
    protected point[] CalculateItemArea(GUIBase _gadget, GMRItem _item)
    {
      return RoomItemHelper.CalculateItemArea(_gadget, _item);
    }

    //----------------------------------------------------------------------------------------------
    protected point[] CalculateDraggedItemArea(GUIBase _gadget, ResourceBase _controller, float _mouseX, float _mouseY)
    {
      // Returns the four corners of the dragged item's box (top-left, top-right, bottom-right,
      // bottom-left) with the origin at the mouse. For example, a 32x16 sprite with origin (16,8)
      // at mouse (100,50) gives (84,42), (116,42), (116,58), (84,58).
      GMSprite sprite = _controller as GMSprite;
      if (sprite != null)
      {
        point topleft = new point(_mouseX - sprite.adapter<GMSpriteAdapter>().xorigin, _mouseY - sprite.adapter<GMSpriteAdapter>().yorigin);
        float w = sprite.width;
        float h = sprite.height;
        return new point[] { topleft, new point(topleft.x + w, topleft.y), new point(topleft.x + w, topleft.y + h), new point(topleft.x, topleft.y + h) };
      }

      GMObject gmobject = _controller as GMObject;
      if (gmobject != null)
      {
        // An object without a sprite gets a 16x16 box with its top-left at the mouse.
        sprite = gmobject.spriteId?.resource as GMSprite;
        point width = (sprite != null) ? new point((float)sprite.width, 0)                                   : new point(DefaultSpriteWidth, 0);
        point height = (sprite != null) ? new point(0, (float)sprite.height)                                 : new point(0, DefaultSpriteHeight);
        point origin = (sprite != null) ? new point((float)-sprite.adapter<GMSpriteAdapter>().xorigin, (float)-sprite.adapter<GMSpriteAdapter>().yorigin) : new point(0, 0);
        origin.x += _mouseX;
        origin.y += _mouseY;
        return new point[] { origin, origin + width, origin + width + height, origin + height };
      }

      GMSequence sequence = _controller as GMSequence;
      if (sequence != null)
      {
        // The gadget must be a SequenceCanvas here. The sequence's bounds are offset by its
        // origin, the same way a sprite's are.
        rect bounds = RoomSequenceHelper.GetSequenceArea((SequenceCanvas)_gadget);
        point topleft = new point(_mouseX - sequence.xorigin + bounds.x, _mouseY - sequence.yorigin + bounds.y);
        float w = bounds.w;
        float h = bounds.h;
        return new point[] { topleft, new point(topleft.x + w, topleft.y), new point(topleft.x + w, topleft.y + h), new point(topleft.x, topleft.y + h) };
      }
      
      // Any other resource type has no drag area.
      return null;
    }

    //----------------------------------------------------------------------------------------------
    protected void CalculateSnapPosition(ref float _mouseX, ref float _mouseY)
    {
      // Without a parent room the position is left unsnapped.
      if (ParentRoom != null)
      {
        ParentRoom.CalculateSnapPosition(ref _mouseX, ref _mouseY);
      }
    }

    //----------------------------------------------------------------------------------------------
    protected void RenderImageList(TimeSpan _deltatime, List<ImageInfo> _images)
    {
      // Texture-based entries are batched: consecutive entries with the same texture share one
      // builder. When the texture changes, the current batch is ended and the builder is reset to
      // the new texture, and the final batch is ended with true. Gadget-based entries are skipped
      // here, and only neighbours batch together, so list order affects how many batches are
      // drawn.
      TextureRef last_image = null;
      PrimitiveBuilder builder = null;

      foreach (ImageInfo info in _images)
      {
        if (info.TextureBased)
        {
          TextureRef image = info.LastRenderedTexture;

          if (builder == null || image != last_image)
          {
            if (builder != null)
            {
              builder.End(false);
              builder.Reset(image, null);
            }
            else
            {
              builder = new PrimitiveBuilder(ePrimType.TriList, image, VertexFormat.Standard2D, 3072, "RoomEditor_Graphics");
            }
            last_image = image;
          }

          // The whole texture is used by default. A TextureRegion in pixels is turned into UVs:
          // left 32 and width 16 on a 128-wide texture gives u1 0.25 and u2 0.375.
          float u1 = 0;
          float u2 = 1;
          float v1 = 0;
          float v2 = 1;
          if (info.TextureRegion != null)
          {
            float tw = image.width;
            float th = image.height;
            float rw = 1f / tw;
            float rh = 1f / th;
            u1 = info.TextureRegion.left * rw;
            u2 = u1 + info.TextureRegion.w * rw;
            v1 = info.TextureRegion.top * rh;
            v2 = v1 + info.TextureRegion.h * rh;
          }

          Colour clr = info.Colour;
          point[] p = info.Area;

          // Each entry emits two triangles, p0-p1-p2 and p2-p3-p0, so Area must hold four corners
          // in order around the quad.
          builder.Position(p[0].x, p[0].y);
          builder.Colour(clr);
          builder.TextureCoordinate(u1, v1);

          builder.Position(p[1].x, p[1].y);
          builder.Colour(clr);
          builder.TextureCoordinate(u2, v1);

          builder.Position(p[2].x, p[2].y);
          builder.Colour(clr);
          builder.TextureCoordinate(u2, v2);

          builder.Position(p[2].x, p[2].y);
          builder.Colour(clr);
          builder.TextureCoordinate(u2, v2);

          builder.Position(p[3].x, p[3].y);
          builder.Colour(clr);
          builder.TextureCoordinate(u1, v2);

          builder.Position(p[0].x, p[0].y);
          builder.Colour(clr);
          builder.TextureCoordinate(u1, v1);
        }
      }

      if (builder != null)
      {
        builder.End(true);
      }
    }
    #endregion

    // click selection
    //
    #region click selection
    public bool AllowRoomMouseEvent(float _mx, float _my, eMouseButtons _buttons, bool _anyLayerSelectActive)
    {
      // This layer never blocks room mouse handling.
      return true;
    }
    //----------------------------------------------------------------------------------------------
    public ResourceBase FindMouseOverItem(float _mouseX, float _mouseY, bool _clearPrevious)
    {
      // Scans from the end of m_images, so where entries overlap, the later one in the list (drawn
      // later) is returned.
      point check = new point(_mouseX, _mouseY);

      //sprites_chooser
      //check if a sprite overlapped...
      //sort of hacked in the order...
      for (int image_index = m_images.Count - 1; image_index >= 0; image_index--)
      {
        ImageInfo info = m_images[image_index];
        if (IsPointWithinPoly(check, info.Area) == true)
        {
          return info.Controller;
        }
      }

      return null;
    }
    //----------------------------------------------------------------------------------------------
    public List<rect> GetItemAABounds(List<GMRItem> _exclusions)
    {
      // Skips excluded controllers and entries whose bounds come back null, so the result can be
      // shorter than m_images.
      int imagecount = m_images.Count;
      List<rect> aabounds = new List<rect>(imagecount);
      for (int index = 0; index < imagecount; index++)
      {
        ImageInfo info = m_images[index];
        if (_exclusions == null || !_exclusions.Contains(info.Controller))
        {
          rect aa = info.CalculateAABounds();
          if (aa != null)
          {
            aabounds.Add(aa);
          }
        }
      }
      return aabounds;    
    }
    //----------------------------------------------------------------------------------------------
    public List<ResourceBase> SelectItemsInArea(rect _area)
    {
      // A zero-size rectangle is treated as a click and tests its corner point. Any other
      // rectangle selects every entry whose quad overlaps it.
      List<ResourceBase> selected = new List<ResourceBase>();
      point[] area = new point[] { new point(_area.left, _area.top), new point(_area.right, _area.top), new point(_area.right, _area.bottom), new point(_area.left, _area.bottom) };
      bool point_check = (_area.w == 0 && _area.h == 0);

      int count = m_images.Count;
      for (int index = 0; index < count; index++)
      {
        ImageInfo info = m_images[index];
        
        if (point_check == false)
        {
          if (DoPolysOverlap(info.Area, area) == true)
          {
            selected.Add(info.Controller);
          }
        }
        else
        {
          if (IsPointWithinPoly(_area.position, info.Area) == true)
          {
            selected.Add(info.Controller);
          }
        }
      }

      return selected;
    }
    #endregion

    //
    // creation
    //
      #region creation
    //----------------------------------------------------------------------------------------------
    protected List<GMRItem> CreateDraggedItemControllers(List<SourceController> _controllers, float _mouseX, float _mouseY, List<GMRItem> _selectedItems = null)
    {
      // Builds a new list holding the existing bound items followed by the new ones, rebuilds the
      // local images from it and writes it back. Only the newly created items are returned, which
      // is what the drop undo action records.
      List<GMRItem> items = new List<GMRItem>();
      ResourceList<RoomItemController> ilist = new ResourceList<RoomItemController>();
      ResourceList<RoomItemController> oldList = RetrieveBoundProperty() as ResourceList<RoomItemController>;

      //transfer the resources for the image list
      if (oldList != null)
      {
        ilist.AddRange(oldList);
      }

      foreach (SourceController controller in _controllers)
      {
        // Without a selection every source creates an item. With one, a source is skipped when any
        // selected item matches it at this position, and a null from CreateItemController adds
        // nothing.
        if (_selectedItems == null || !_selectedItems.Any(_item => IsMatch(_item as RoomItemController, controller, _mouseX, _mouseY)))
        {
          RoomItemController item = CreateItemController(controller, _mouseX, _mouseY);
          if (item != null)
          {
            ilist.Add(item);
            items.Add(item);
          }
        }
      }

      SetFromBoundProperty(ilist);
      SetBoundProperty(ilist);

      return items;
    }
    /// <summary>
    /// Preview counterpart of SetFromBoundProperty for sources. Texture sources fill
    /// m_draggedtextures and reclaim from the old textures. Gadget sources reuse an old preview
    /// entry with the same Source, moved to the mouse with UpdateDragged.
    /// </summary>
    protected void CreateDraggedItems(List<SourceController> _controllers, float _mouseX, float _mouseY, Dictionary<string, TextureRef> _oldTextures, List<ImageInfo> oldimages)
    {
      for (int i = 0; i < _controllers.Count; i++)
      {
        SourceController controller = _controllers[i];
        if (IsTextureBased(controller) == true)
        {
          List<string> filenames = GetTextureFileNames(controller);
          if (filenames.Count > 0)
          {
            ImageInfo info = CreateImageInfo(controller, _mouseX, _mouseY);
            m_draggedimages.Add(info);
            foreach (string tilefile in filenames)
            {
              //get the tile
              TextureRef image_file = string.IsNullOrEmpty(tilefile) ? null : GetTextureRef(tilefile, m_draggedtextures, _oldTextures);
                
              //add it to the list
              info.Frames.Add(image_file);
            }
          }
        }
        else
        {
          int oldindex = oldimages.FindIndex(_img => _img.Source == controller);
          if (oldindex == -1 || oldimages[oldindex].Gadget == null)
          {
            ImageInfo info = CreateGadget(controller, _mouseX, _mouseY);
            if (info != null)
            {
              // Preview gadgets get child indexes offset by the current child count, which places
              // them after the existing children.
              PostCreateGadget(i + Gadgets.Count, info);
              m_draggedimages.Add(info);
            }
          }
          else
          {
            ImageInfo info = oldimages[oldindex];
            info.UpdateDragged(info, m_isplaying, _mouseX, _mouseY);
            info.Gadget.RequireRender = true;
            m_draggedimages.Add(info);
            PostUpdateGadget(i + Gadgets.Count, info);

            // Taken out of the snapshot so the caller's DestroyUnusedGadgets leaves this reused
            // gadget alive.
            oldimages.RemoveAt(oldindex);
          }
        }
      }
    }

    //----------------------------------------------------------------------------------------------
    protected void PostCreateGadget(int _index, ImageInfo _info)
    {
      // Adds the entry's gadget as a child at the given index and asks it to redraw.
      AddGadget(_info.Gadget, _index);
      _info.Gadget.RequireRender = true;
    }

    //----------------------------------------------------------------------------------------------
    protected void PostUpdateGadget(int _index, ImageInfo _info)
    {
      // Leaves the gadget alone when it is already at the index; otherwise it is removed and
      // re-added there.
      if (Gadgets.IndexOf(_info.Gadget) == _index)
      {
        return;
      }

      RemoveGadget(_info.Gadget);
      AddGadget(_info.Gadget, _index);
    }
    
    //----------------------------------------------------------------------------------------------
    protected void ForEachGadget(Action<ImageInfo> _foreach)
    {
      // Visits only gadget-backed entries, committed ones first and then dragged ones.
      if (m_images != null)
      {
        foreach (ImageInfo item in m_images)
        {
          if (item.Gadget != null)
          {
            _foreach(item);
          }
        }
      }
      if (m_draggedimages != null)
      {
        foreach (ImageInfo item in m_draggedimages)
        {
          if (item.Gadget != null)
          {
            _foreach(item);
          }
        }
      }
    }
    #endregion

    //
    // polygon collision detection
    //
      #region polygon collision detection
    //----------------------------------------------------------------------------------------------
    //given a convex 2d polygon and a point, check if the point is inside
    protected bool IsPointWithinPoly(point _point, point[] _vertices)
    {
      // A point is inside a convex polygon when it lies on the same side of every edge as the
      // winding given by the first three vertices. Because >= 0 counts as one side, points exactly
      // on an edge count as inside. For example, (5,5) is inside the square (0,0), (10,0),
      // (10,10), (0,10), and (15,5) fails at the right edge.
      int count = _vertices.Length;
      if (count < 3)
      {
        return false;
      }

      bool clockwise = AreVerticesClockwise(_vertices[0], _vertices[1], _vertices[2]);
      for (int index = 0; index < count; index++)
      {
        point vertex1 = _vertices[index];
        point vertex2 = _vertices[(index + 1) % count];
        if (AreVerticesClockwise(vertex1, vertex2, _point) != clockwise)
        {
          return false;
        }
      }

      return true;
    }

    //----------------------------------------------------------------------------------------------
    protected bool AreVerticesClockwise(point _a, point _b, point _c)
    {
      //determinant 
      //a.x, a.y, 1
      //b.x, b.y, 1
      //c.x, c.y, 1
      //so.... 1 * (b.x * c.y - b.y * c.x) - a.x * (c.y - b.y) + a.y * (c.x - b.x)
      return ((_b.x * _c.y - _b.y * _c.x) - (_a.x * _c.y - _a.y * _c.x) + (_a.x * _b.y - _a.y * _b.x) >= 0);
    }

    //----------------------------------------------------------------------------------------------
    //given two overlapping polygons, check if there is a point of one within the other
    // also handles degenerate cases where one polygon is contained within another
    protected bool DoPolysOverlap(point[] _a, point[] _b)
    {
      // Returns true if the first vertex of either polygon lies inside the other, which covers
      // full containment. Otherwise it searches every edge of both polygons for a separating axis
      // and reports overlap only if none is found. Fewer than three vertices on either side gives
      // false.
      int acount = _a.Length;
      int bcount = _b.Length;
      if ((acount < 3) || (bcount < 3))
      {
        return false;
      }

      //take a test point from _a, see if it's contained in _b      
      //because the the following bit only checks for individual points and not
      //line intersection, we need to check both to ensure complete overlap
      if (IsPointWithinPoly(_a[0], _b))
      {
        return true;
      }

      //and the same in reverse 
      if (IsPointWithinPoly(_b[0], _a))
      {
        return true;
      }

      //so the points from one polygon do not overlap the others, so we must check whether any of 
      //the line segments overlap
      //
      //check _b line segments against _a
      for (int index = 0; index < acount; index++)
      {
        // p3, the vertex after the edge, marks which side of the edge the polygon's interior is
        // on.
        point p1 = _a[index];
        point p2 = _a[(index + 1) % acount];
        point p3 = _a[(index + 2) % acount];
        
        //so the expectation is that _b points will all be tucked on one side of the line, we have our input....
        //by definition if there is an intersecting line the input will all be on the one side but 'convexity' will be the other,
        //which means that there exists a separating axis
        if (IsSeparatingAxis(p1, p2, p3, _b) == true)
        {
          return false;
        }
      }

      for (int index = 0; index < bcount; index++)
      {
        point p1 = _b[index];
        point p2 = _b[(index + 1) % bcount];
        point p3 = _b[(index + 2) % bcount];

        //so the expectation is that _b points will all be tucked on one side of the line, we have our input....
        //by definition if there is an intersecting line the input will all be on the one side but 'convexity' will be the other,
        //which means that there exists a separating axis
        if (IsSeparatingAxis(p1, p2, p3, _a) == true)
        {
          return false;
        }
      }

      return true;
    }

    //----------------------------------------------------------------------------------------------
    protected bool IsSeparatingAxis(point _a1, point _a2, point _a3, point[] _b)
    {
      //basically whether a line is a separating axis is a question of whether all the points of _b are on one side of the line
      // (line is defined by _a1, _a2), with the direction dependant on whether _a3 is on the line via _a1 _a2
      //AxisX = _a2.y - _a1.y;     (vector along axis)
      //AxisY = _a1.x - _a2.x;     (vector along axis)
      //so.... if 
      // (_a3.x - _a1.x)* AxisX + (_a3.y - _a1.y) * AxisY > 0
      // and... there is at least one element of _b where
      // (_x - _a1.x)* AxisX + (_y - _a1.y) * AxisY < 0
      // then there's an overlap

      point axis = new point(-(_a2.y - _a1.y), (_a2.x - _a1.x));
      // The axis is the edge's perpendicular, and a3side records which side the polygon's own
      // interior lies on. The edge separates only if every point of _b is strictly on the other
      // side. For edge (0,0)-(10,0) with a3 (10,10), the axis is (0,10) and a3 scores 100, so a
      // point with y = 0 already counts as the same side and is not separated.
      bool a3side = ((_a3.x - _a1.x) * axis.x + (_a3.y - _a1.y) * axis.y) >= 0;

      foreach (point pos in _b)
      {
        bool bside = ((pos.x - _a1.x) * axis.x + (pos.y - _a1.y) * axis.y) >= 0;
        if (a3side == bside)
        {
          return false;
        }
      }

      return true;
    }
    #endregion

    //
    // sprite texture utility functions
    //
      #region sprite texture utility functions
    //----------------------------------------------------------------------------------------------
    protected List<string> GetTextureFileNames(GMSprite _sprite)
    {
      // Frames with an empty composite path are skipped, so the list can be shorter than the frame
      // count, and a null sprite or one with no frames gives an empty list.
      List<string> names = new List<string>();
      if (_sprite != null && _sprite.frames.Count > 0)
      {
        int framecount = _sprite.frames.Count;
        for (int frame = 0; frame < framecount; frame++)
        {
          string filename = GetTextureFileName(_sprite, frame);
          if (string.IsNullOrEmpty(filename) == false)
          {
            names.Add(filename);
          }
        }
      }
      return names;
    }

    //----------------------------------------------------------------------------------------------
    protected string GetTextureFileName(GMSprite _sprite, int _frame)
    {
      if (_sprite != null && _sprite.frames.Count > 0)
      {
        // A frame index past the end is clamped to the last frame.
        _frame = Math.Min(_frame, _sprite.frames.Count - 1);
        return _sprite.frames[_frame].adapter<GMSpriteFrameAdapter>().GetCompositePath();
      }
      return null;
    }

    //----------------------------------------------------------------------------------------------
    protected double CalculateSpriteFrameLength(int _framecount, float _speed, eAnimSpeedType _speedType)
    {
      // Returns the reciprocal of the speed: 15 per second gives 1/15. For per-game speeds the
      // game speed option is multiplied in first, so 0.5 at a game speed of 60 gives 1/30. Zero
      // frames or zero speed returns 0.
      if (_framecount > 0 && _speed != 0)
      {
        if (_speedType == eAnimSpeedType.SPEED_PER_GAME)
        {
          //value is speed per game, so we must get the game speed.....
          return (1.0 / (_speed * ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions().option_game_speed));
        }
        else
        {
          return (1.0 / _speed);
        }
      }
      return 0;
    }

    //----------------------------------------------------------------------------------------------
    protected void CalculateSpriteSnap(IEnumerable<ResourceBase> _resources, ref int _width, ref int _height, ref int _offX, ref int _offY)
    {
      // Builds one box around every resource's extent relative to its origin. The box starts at
      // zero, so it always contains the origin point. For example, a 32x16 sprite with origin
      // (40,8) has its x origin clamped to 31, giving left -31, right 1, top -8, bottom 8, so
      // width 32, height 16, offX 31 and offY 8. An empty input yields all zeros.
      int left = 0;
      int right = 0;
      int top = 0;
      int bottom = 0;

      foreach (ResourceBase resource in _resources)
      {
        GMSprite sprite = resource as GMSprite;
        if (sprite != null)
        {
          int cX = Math.Min(sprite.adapter<GMSpriteAdapter>().xorigin, sprite.width - 1);
          int cY = Math.Min(sprite.adapter<GMSpriteAdapter>().yorigin, sprite.height - 1);

          left = Math.Min(-cX, left);
          right = Math.Max(sprite.width - cX, right);

          top = Math.Min(-cY, top);
          bottom = Math.Max(sprite.height - cY, bottom);
        }
        else if (resource is GMSequence)
        {
          GMSequence sequence = resource as GMSequence;

          // Sequence extents come from the sequence area looked up by resource id, shifted by the
          // sequence origin.
          rect seqArea = RoomSequenceHelper.GetSequenceArea(resource.id);

          left = Math.Min(-sequence.xorigin, left);
          right = (int)Math.Max(seqArea.w - sequence.xorigin, right);

          top = Math.Min(-sequence.yorigin, top);
          bottom = (int)Math.Max(seqArea.h - sequence.yorigin, bottom);
        }
        else
        {
          // Other resources count as 16x16 boxes whose top-left is at the origin.
          right = Math.Max(DefaultSpriteWidth, right);
          bottom = Math.Max(DefaultSpriteHeight, bottom);
        }
      }

      _width = right - left;
      _height = bottom - top;
      _offX = -left;
      _offY = -top;
    }
    #endregion

    protected void UpdateBounds(rect _content)
    {
      // The flag is cleared before measuring. An entry with no Area yet ends the pass early, and
      // the bounds then wait for the next Rebuild.
      if (m_rebuildbounds == true)
      {
        m_rebuildbounds = false;

        // Min and max both start at 0, so the gadget's box always contains the layer origin even
        // when every image lies elsewhere.
        float[] measurements = new float[4];

        //find out the extents
        foreach (ImageInfo info in m_images)
        {
          point[] area = info.Area;
          if (area == null)
          {
            return;
          }

          for (int i = 0; i < 4; i++)
          {
            measurements[0] = Math.Min(measurements[0], area[i].x);
            measurements[1] = Math.Min(measurements[1], area[i].y);
            measurements[2] = Math.Max(measurements[2], area[i].x);
            measurements[3] = Math.Max(measurements[3], area[i].y);
          }
        }

        //for dragging
        foreach (ImageInfo info in m_draggedimages)
        {
          point[] area = info.Area;
          for (int i = 0; i < 4; i++)
          {
            measurements[0] = Math.Min(measurements[0], area[i].x);
            measurements[1] = Math.Min(measurements[1], area[i].y);
            measurements[2] = Math.Max(measurements[2], area[i].x);
            measurements[3] = Math.Max(measurements[3], area[i].y);
          }
        }

        for (int measIndex = 0; measIndex < 4; ++measIndex)
        {
          // Extents are rounded to whole pixels before they become fixed-pixel alignments.
          measurements[measIndex] = (float)Math.Round(measurements[measIndex]);
        }

        float width = measurements[2] - measurements[0];
        float height = measurements[3] - measurements[1];
        GUIAlignmentInput w = new GUIAlignmentInput(width, eGUIAlignmentMode.Fixed_Pixel);
        GUIAlignmentInput h = new GUIAlignmentInput(height, eGUIAlignmentMode.Fixed_Pixel);

        GUIAlignmentInput l = new GUIAlignmentInput(measurements[0], eGUIAlignmentMode.Fixed_Pixel);
        GUIAlignmentInput t = new GUIAlignmentInput(measurements[1], eGUIAlignmentMode.Fixed_Pixel);

        // Layout is changed only when a rounded size or position actually differs.
        if ((w != Width) || (h != Height) || (t != Top) || (l != Left))
        {
          // How far the gadget's left and top move. Children are shifted back by the same amount
          // so they keep their place on screen: if Left was 0 and the new minimum x is -20, xdiff
          // is 20 and every child gadget moves 20 to the right inside the gadget.
          float xdiff = (Left == null ? 0 : Left.value) - measurements[0];
          float ydiff = (Top == null ? 0 : Top.value) - measurements[1];

          Width = w;
          Height = h;
          Left = l;
          Top = t;
          
          if (_content != null)
          {
            // When called after layout, the layout's area is adjusted by the change in size and
            // position compared with the given content rect.
            Layout.AdjustAreaDimensions(width - _content.w, height - _content.h, true);
            Layout.AdjustAreaPositions(measurements[0] - _content.x, measurements[1] - _content.y);
          }

          // Updates this gadget in the parent immediately, before the children are shifted.
          parent.EarlyUpdateGadget(this, false, true);

          if ((xdiff != 0) || (ydiff != 0))
          {
            ForEachGadget(_item =>
            {
              _item.Gadget.Left = new GUIAlignmentInput(_item.Gadget.Left.value + xdiff, eGUIAlignmentMode.Fixed_Pixel);
              _item.Gadget.Top = new GUIAlignmentInput(_item.Gadget.Top.value + ydiff, eGUIAlignmentMode.Fixed_Pixel);
              EarlyUpdateGadget(_item.Gadget, true, true);
            });
          }
        }
      }
    }
    #endregion

    /// <summary>
    /// Any undo action still open is closed before a new one starts, so at most one is tracked.
    /// </summary>
    protected void StartUndoAction(string _description, object _object)
    {
      EndUndoAction();
      m_undoActionId = UndoManager.StartUndoableAction(_description, _object);
    }
    protected void EndUndoAction()
    {
      // Does nothing when no action is open and resets the id after closing one, so calling it
      // twice is harmless.
      if (!m_undoActionId.Equals(Guid.Empty))
      {
        UndoManager.EndUndoableAction(m_undoActionId);
        m_undoActionId = Guid.Empty;
      }
    }
  }
}
