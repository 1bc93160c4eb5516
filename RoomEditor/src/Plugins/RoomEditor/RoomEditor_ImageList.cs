/*
 * Shows a room's items as a GUI layer, drawing each bound model either as a textured quad or as a
 * child gadget. When a watched model changes, a flag is set; the next post-input pass re-reads the
 * bound property and rebuilds the image list, then ticks animations and refits the layer's bounds.
 * Each rebuild keeps the previous textures and gadgets aside and moves across any that are still
 * used, then frees what is left. Dragging or painting source resources builds a separate preview
 * list, which is freed on leave, drop or paint end. Drops and paint steps create real models and
 * write the enlarged list back to the bound property; a drop does this inside an undo action.
 */
using System;
using System.Linq;
using System.Collections;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

using SolbeTec.Resources;

using SolbeTec;
using SolbeTec.GUI;

using SolbeTec.Graphics;
using SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces;

namespace SolbeTec.Plugins.RoomEditor
{
    /// <summary>
    /// Generic over the room model type it displays and the source resource type that can be
    /// dropped or painted onto it to create such models; subclasses supply the conversions through
    /// the abstract members.
    /// </summary>
    abstract class RoomEditor_ImageList<RoomItemController, SourceController> : GUIBase, IRoomLayerContents
        where RoomItemController : GMRItem
        where SourceController: ResourceBase
    {
        /// <summary>
        /// Fallback size in pixels, used for an object with no sprite and, in snap extents, for a
        /// resource that is neither a sprite nor a sequence.
        /// </summary>
        protected const int DefaultSpriteWidth = 16;
        protected const int DefaultSpriteHeight = 16;

        /// <summary>
        /// Set once the parent room's animation begin and stop events have been hooked, which
        /// happens on the first post-input pass that finds a parent room.
        /// </summary>
        bool                        m_foundparent   = false;
        /// <summary>
        /// Current play state, passed to every image's Update and UpdateDragged call.
        /// </summary>
        bool                        m_isplaying     = false;
        /// <summary>
        /// True from the first paint step that places items until EndPaintControllers; later steps
        /// snap relative to m_startPaintPos and skip positions equal to m_lastPaintPos.
        /// </summary>
        bool                        m_painting      = false;
        point                       m_lastPaintPos  = new point();
        point                       m_startPaintPos = new point();

        /// <summary>
        /// Guards against subscribing ProjectSavedEvent more than once while a save is pending.
        /// </summary>
        bool                        m_saveEventAttached = false;

        /// <summary>
        /// Set by Rebuild and cleared by UpdateBounds, so the layer's bounds are recomputed only
        /// after an image list has changed.
        /// </summary>
        protected bool              m_rebuildbounds = false;
        /// <summary>
        /// Set by ImageList_OnImageChanged and consumed on the next post-input pass, so many
        /// property changes in one input pass cause a single rebuild.
        /// </summary>
        protected bool              m_updateFromProperty    = false;

        /// <summary>
        /// Images for the bound models, in bound-list order, leaving out ignored items and
        /// texture-based items with no frames; hit testing walks it backwards so later entries win.
        /// </summary>
        protected List<ImageInfo>   m_images            = new List<ImageInfo>();
        /// <summary>
        /// Preview images shown while resources are dragged over or painted onto the layer; emptied
        /// on drag leave, drop and after each paint step.
        /// </summary>
        protected List<ImageInfo>   m_draggedimages     = new List<ImageInfo>();
        /// <summary>
        /// Images whose headPosition changed since the last rebuild; their Update call in
        /// SetFromBoundProperty gets true as its last argument, then the list is dropped.
        /// </summary>
        protected IList<ImageInfo>  m_resetHeadPosition = null;

        /// <summary>
        /// Models currently watched for changes; replaced only through the ModelList setter so
        /// subscriptions stay in step with it.
        /// </summary>
        protected List<RoomItemController> m_modelList = null;

        /// <summary>
        /// Textures for m_images keyed by macro-expanded file name; a name is loaded at most once
        /// per build and the same reference is shared by every frame that uses it.
        /// </summary>
        protected Dictionary<string, TextureRef> m_textures = new Dictionary<string, TextureRef>();
        /// <summary>
        /// Same as m_textures but for the preview images in m_draggedimages.
        /// </summary>
        protected Dictionary<string, TextureRef> m_draggedtextures = new Dictionary<string, TextureRef>();

        /// <summary>
        /// Id of the undo action opened by StartUndoAction, or Guid.Empty when none is open.
        /// </summary>
        Guid                                                m_undoActionId = Guid.Empty;

        /// <summary>
        /// Kept so Destroy can remove the post-input handler registered in the constructor.
        /// </summary>
        SystemWeakEventRegistration<PostInputEvent> m_registration_ImageList_OnPostInput;

        protected RoomEditor_Room ParentRoom { get; private set; }

        /// <summary>
        /// Starts at the origin with mouse handling off; the render, drag, layout, settings and
        /// post-input handlers hooked here drive all later work. The animation events are hooked
        /// later, in ImageList_OnPostInput, because the parent room's module is reached through
        /// ParentRoom.
        /// </summary>
        public RoomEditor_ImageList(string _style, RoomEditor_Room _parentRoom) : base("room_image_list")
        {
            ParentRoom = _parentRoom;

            Left = GUIMeasurement.NativePixels(0);
            Top = GUIMeasurement.NativePixels(0);

            StyleName = _style;

            HandleMouseEvents = false;
            OnRender.DoEveryTime(ImageList_OnRender);

            OnGadgetDropped.DoEveryTime(ImageList_GadgetDropped);
            OnDragOver.DoEveryTime(ImageList_GadgetDraggedOver);
            OnDragLeave.DoEveryTime(ImageList_GadgetDragLeave);
            OnWillAcceptDragGadget.DoEveryTime(ImageList_WillAcceptDragGadget);
            
            OnPostLayoutUpdate.DoEveryTime(ImageList_OnPostLayout);

            RoomEditorModule.OnSettingsChanged.DoEveryTime(Room_PreferencesUpdated);

            m_registration_ImageList_OnPostInput = WindowManager.OnPostInput.DoEveryTime(ImageList_OnPostInput);
        }

        /// <summary>
        /// Re-runs each image's update with the current play state and false as the last argument,
        /// so images pick up the new settings.
        /// </summary>
        private void Room_PreferencesUpdated(RoomEditorSettings _settings)
        {
            foreach (ImageInfo info in m_images)
            {
                if(info.Update != null)
                {
                    info.Update(info, m_isplaying, false);
                }
            }
        }

        /// <summary>
        /// Turns playback on and lets every image that has an update callback refresh itself for
        /// playback.
        /// </summary>
        private void BeginAnimation()
        {
            m_isplaying = true;

            foreach (ImageInfo info in m_images)
            {
                if (info.Update != null)
                {
                    info.Update(info, m_isplaying, false);
                }
            }
        }

        /// <summary>
        /// Unlike BeginAnimation and the settings handler, this passes true as the last argument to
        /// every image's update when playback stops.
        /// </summary>
        private void StopAnimation()
        {
            m_isplaying = false;

            foreach (ImageInfo info in m_images)
            {
                if (info.Update != null)
                {
                    info.Update(info, m_isplaying, true);
                }
            }
        }

        /// <summary>
        /// Disposes both texture maps and unhooks every handler this class added, including the
        /// animation handlers added on the first post-input pass and a pending project-saved
        /// handler, before the base teardown.
        /// </summary>
        public override void Destroy()
        {
            FreeUnusedTextures(m_draggedtextures);
            FreeUnusedTextures(m_textures);

            FreeImages(m_images);

            m_registration_ImageList_OnPostInput?.Remove();

            RoomEditorModule.OnSettingsChanged.Remove(Room_PreferencesUpdated);

            if (ParentRoom != null)
            {
                ParentRoom.OwnerModule.OnBeginAnimation.Remove(BeginAnimation);
                ParentRoom.OwnerModule.OnStopAnimation.Remove(StopAnimation);
            }

            if (m_saveEventAttached)
            {
                IDE.OnProjectSaved.Remove(ProjectSavedEvent);
                m_saveEventAttached = false;
            }

            base.Destroy();
        }

        /// <summary>
        /// Asks for a bounds refit and a redraw; the refit happens in UpdateBounds on the next
        /// post-input or post-layout pass.
        /// </summary>
        protected void Rebuild()
        {
            m_rebuildbounds = true;
            RequireRender = true;
        }

        /// <summary>
        /// Moves change watching to the new models. When both the old and the new list exist, only
        /// the difference is started or stopped, so a model that is in both keeps its single
        /// subscription. Example: old {A,B} and new {B,C} starts C and stops A. A null value stops
        /// watching every old model, and a null old list starts watching every new one.
        /// </summary>
        protected List<RoomItemController> ModelList
        {
            set
            {
                IEnumerable<RoomItemController> newmodels = value;
                IEnumerable<RoomItemController> removedmodels = m_modelList;

                if (value != null && m_modelList != null)
                {
                    newmodels = value.Except(m_modelList);
                    removedmodels = m_modelList.Except(value);
                }

                if (newmodels != null)
                {
                    foreach (RoomItemController item in newmodels)
                    {
                        item.StartWatchingForChange(ImageList_OnImageChanged);
                    }
                }

                if (removedmodels != null)
                {
                    foreach (RoomItemController item in removedmodels)
                    {
                        item.StopWatchingForChange(ImageList_OnImageChanged);
                    }
                }

                m_modelList = value;
            }
        }

        /// <summary>
        /// Rebuilds m_images from the bound list. Old images and textures are set aside first so
        /// anything still in use is moved across, and only what is left over is freed at the end.
        /// </summary>
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // A value of any other type leaves viewlist null, which clears the model list and
            // every image.
            ResourceList<RoomItemController> viewlist = _propertyValue as ResourceList<RoomItemController>;

            ModelList = viewlist?.ToList();

            // Snapshot taken before the clear so reusable gadgets can still be found below.
            List<ImageInfo> oldimages = new List<ImageInfo>(m_images);
            
            FreeImages(m_images);

            // Copy of the previous textures; GetTextureRef removes each name it reuses, so at the
            // end this holds only textures the new build does not use.
            Dictionary<string, TextureRef> oldimagelist = new Dictionary<string, TextureRef>(m_textures);
            
            m_textures.Clear();

            if (viewlist != null)
            {
                for (int i = 0; i < viewlist.Count; ++i)
                {
                    RoomItemController item = viewlist[i];

                    // skip any items that are ignorable in a room
                    if (item.ignore)
                    {
                        continue;
                    }

                    if (IsTextureBased(item))
                    {
                        // An item whose frame list is empty gets no image at all.
                        List<string> framelist = GetTextureFileNames(item);

                        if (framelist.Count > 0)
                        {
                            ImageInfo info = CreateImageInfo(item);
                            m_images.Add(info);

                            foreach (string filename in framelist)
                            {
                                // An empty file name keeps its slot as a null frame, so frame
                                // positions stay aligned with the file list.
                                TextureRef texref = !string.IsNullOrEmpty(filename) ? GetTextureRef(filename, m_textures, oldimagelist) : null;
                                info.Frames.Add(texref);
                            }
                        }
                    }
                    else
                    {
                        // make sure that we can't assign the same object to multiple gadgets
                        int existingindex = oldimages.FindIndex((ImageInfo _i) => _i.Controller == item);

                        // A gadget is reused only when an old image holds this same model and has
                        // a gadget. Reuse removes that old entry, so a model listed twice gets a
                        // new gadget the second time.
                        if (existingindex == -1 || oldimages[existingindex].Gadget == null)
                        {
                            ImageInfo info = CreateGadget(item);

                            // i counts every bound item, ignored and texture-based ones included,
                            // and is used as the child index for the gadget.
                            PostCreateGadget(i, info);

                            m_images.Add(info);
                        }
                        else
                        {
                            ImageInfo existingInfo = oldimages[existingindex];

                            // The last argument is true only for images that reported a
                            // headPosition change since the last rebuild.
                            existingInfo.Update(existingInfo, m_isplaying, m_resetHeadPosition != null && m_resetHeadPosition.Contains(existingInfo));
                            existingInfo.Gadget.RequireRender = true;

                            m_images.Add(existingInfo);

                            // Moves the reused gadget to index i unless it is already the child
                            // there.
                            PostUpdateGadget(i, existingInfo);

                            oldimages.RemoveAt(existingindex);
                        }
                    }
                }
            }

            // What is left in these two collections was not claimed by the new build, so it is
            // released here.
            FreeUnusedTextures(oldimagelist);

            DestroyUnusedGadgets(oldimages);

            Rebuild();
        }

        /// <summary>
        /// Only empties the list; textures and gadgets are released separately through
        /// FreeUnusedTextures and DestroyUnusedGadgets.
        /// </summary>
        private void FreeImages(List<ImageInfo> images)
        {
            images.Clear();
        }

        /// <summary>
        /// A configuration change can change macro-expanded texture paths, so the images are
        /// rebuilt from the bound property at once.
        /// </summary>
        protected void ConfigChangedEvent(string _newconfig, string _oldconfig)
        {
            RefreshTextureInfo();
        }

        /// <summary>
        /// Fires once: on a successful save it rebuilds from the bound property, and in every case
        /// it unhooks itself and clears the flag so a later rename can attach it again.
        /// </summary>
        protected void ProjectSavedEvent(bool _success, Exception _serialiseException)
        {
            if (_success == true)
            {
                RefreshTextureInfo();
            }

            IDE.OnProjectSaved.Remove(ProjectSavedEvent);
            m_saveEventAttached = false;
        }

        /// <summary>
        /// Subscribes at most once until the next save fires and removes the handler.
        /// </summary>
        protected void AttachProjectSavedEvent()
        {
            // need to make sure that if we change something on the model that affects the individual sprites we see the results immediately
            if (!m_saveEventAttached)
            {
                m_saveEventAttached = true;
                IDE.OnProjectSaved.DoEveryTime(ProjectSavedEvent);
            }
        }

        /// <summary>
        /// Rebuilds at once instead of waiting for the post-input pass.
        /// </summary>
        protected void RefreshTextureInfo()
        {
            object val = RetrieveBoundProperty();
            SetFromBoundProperty(val);
        }

        /// <summary>
        /// A change to name, or to any property ending in .name, defers the rebuild to the next
        /// successful project save and returns without setting the update flag. A headPosition
        /// change records the image for a head reset and then falls through. Every other property
        /// that does not contain ownerLayer, headPosition included, schedules a rebuild for the
        /// next post-input pass.
        /// </summary>
        protected void ImageList_OnImageChanged(object _sender, string _property)
        {
            if (_property == "name" || _property.EndsWith(".name") == true)
            {
                AttachProjectSavedEvent();
                return;
            }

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

            if (!_property.Contains(@"ownerLayer"))
            {
                m_updateFromProperty = true;
            }
        }

        /// <summary>
        /// Runs after each input pass. It hooks the animation events once a parent room exists,
        /// applies any pending rebuild, ticks both image lists, and then refits the bounds if
        /// Rebuild asked for it.
        /// </summary>
        protected void ImageList_OnPostInput()
        {
            if (m_foundparent == false)
            {
                SolbeTec.Plugins.RoomEditor.RoomEditor_Room parent = ParentRoom;

                if (parent != null)
                {
                    m_foundparent = true;

                    parent.OwnerModule.OnBeginAnimation.DoEveryTime(BeginAnimation);
                    parent.OwnerModule.OnStopAnimation.DoEveryTime(StopAnimation);
                }
            }

            if (m_updateFromProperty == true)
            {
                object val = RetrieveBoundProperty();

                // always need to push the update to the values as sprites and backgrounds need to be kept up to date with their properties themselves
                SetFromBoundProperty(val);

                m_updateFromProperty = false;
                // Cleared only after the rebuild, so the Update calls in SetFromBoundProperty can
                // still see which images to reset.
                m_resetHeadPosition = null;
            }

            ProcessList(m_images);
            ProcessList(m_draggedimages);

            // Null content means only this gadget's position and size change; the layout area is
            // not adjusted.
            UpdateBounds(null);
        }

        /// <summary>
        /// Passes the laid-out content rect, so UpdateBounds can also resize and shift the layout
        /// area by the difference from it.
        /// </summary>
        protected void ImageList_OnPostLayout(bool _updated, rect _content, rect _clip)
        {
            UpdateBounds(_content);
        }

        /// <summary>
        /// Nothing is ticked without a parent room and its module. Each image is ticked with the
        /// module's elapsed play time and its animation head, and the layer is redrawn if any tick
        /// returns true.
        /// </summary>
        protected void ProcessList(List<ImageInfo> _images)
        {
            RoomEditor_Room parentRoom = ParentRoom;

            if (parentRoom == null)
            {
                return;
            }

            RoomEditorModule module = parentRoom.OwnerModule;

            if (module == null)
            {
                return;
            }

            double fractionalseconds = module.PlayAnimation_ElapsedTime.TotalSeconds;
            double head = module.AnimationHead;

            foreach (ImageInfo info in _images)
            {
                // The |= keeps RequireRender set once any image asks for a redraw; the flag is
                // never cleared here.
                RequireRender |= info.TickAnimation(this, fractionalseconds, module.PlayAnimation_ElapsedTime, head);
            }
        }

        /// <summary>
        /// Committed images are drawn first and previews second, so previews appear over them.
        /// </summary>
        protected void ImageList_OnRender(TimeSpan _deltatime, rect _renderRect)
        {
            RenderImageList(_deltatime, m_images);
            RenderImageList(_deltatime, m_draggedimages);
        }

        /// <summary>
        /// Only dragged gadgets tagged with a SourceController count. The drop point is snapped to
        /// the first of them, and models are created inside an undo action. The previews are freed
        /// whether or not anything was created.
        /// </summary>
        protected void ImageList_GadgetDropped(List<GUIBase> _dragGadgets, float _mouseX, float _mouseY)
        {
            if (_dragGadgets != null)
            {
                List<SourceController> controllers = _dragGadgets.Where(_gadget => _gadget.Tag is SourceController).Select(_gadget => (SourceController)_gadget.Tag).ToList();

                if (controllers.Count > 0)
                {
                    ParentRoom.WindowInterface.SetFocus(ParentRoom ?? (GUIBase)this, false, false, false);
                    // The whole drop is snapped by the first controller's rules.
                    CalculateSnapPosition(ref _mouseX, ref _mouseY, controllers.First());

                    List<GMRItem> selecteditems = null;

                    // The first callback removes the created models from the bound list and
                    // deletes them, and the second restores and re-adds them. Each then rebuilds
                    // the images and writes the list back, so the view and the property stay in
                    // step.
                    ImageListAdd_UndoAction undo = new ImageListAdd_UndoAction((_items) =>
                        {
                            IList<RoomItemController> modelview = RetrieveBoundProperty() as IList<RoomItemController>;

                            if (modelview == null)
                            {
                                return;
                            }

                            foreach (GMRItem item in _items)
                            {
                                RoomItemController model = item as RoomItemController;

                                if (model != null)
                                {
                                    YYDebug.Assert(modelview.Contains(model));

                                    modelview.Remove(model);
                                    model.Delete();
                                }
                            }

                            SetFromBoundProperty(modelview);
                            SetBoundProperty(modelview);
                        }, 

                        (_items) =>
                        {
                            IList<RoomItemController> modelview = RetrieveBoundProperty() as IList<RoomItemController>;

                            if (modelview == null)
                            {
                                return;
                            }

                            foreach (GMRItem item in _items)
                            {
                                RoomItemController model = item as RoomItemController;

                                if (model != null)
                                {
                                    model.Restore();

                                    YYDebug.Assert(!modelview.Contains(model));

                                    modelview.Add(model);
                                }
                            }

                            SetFromBoundProperty(modelview);
                            SetBoundProperty(modelview);
                        });

                    // The action is opened before the models exist. CompleteUndoableAction then
                    // hands it the created items, so its callbacks know what to remove or restore.
                    Guid undoableAction = UndoManager.StartUndoableAction("Add room image item", undo);

                    selecteditems = CreateDraggedItemControllers(controllers, _mouseX, _mouseY);

                    undo.CompleteUndoableAction(selecteditems);

                    UndoManager.EndUndoableAction(undoableAction);
                }
            
            }

            FreeDraggedTextures();
        }

        /// <summary>
        /// Rebuilds the preview list on each drag-over, reusing textures and gadgets from the
        /// previous preview the same way SetFromBoundProperty does for committed images.
        /// </summary>
        protected void ImageList_GadgetDraggedOver(List<GUIBase> _dragGadgets, float _mouseX, float _mouseY)
        {
            List<ImageInfo> oldimages = new List<ImageInfo>(m_draggedimages);
            
            FreeImages(m_draggedimages);

            Dictionary<string, TextureRef> oldimagelist = new Dictionary<string, TextureRef>(m_draggedtextures);
            
            m_draggedtextures.Clear();

            if (_dragGadgets != null)
            {
                List<SourceController> controllers = _dragGadgets.Where(_gadget => _gadget.Tag is SourceController).Select(_gadget => (SourceController)_gadget.Tag).ToList();

                if (controllers.Count > 0)
                {
                    // The mouse position arrives in screen space here and is made relative to this
                    // layer's layout before snapping.
                    m_layout.ConvertScreenPositionToRelative(_mouseX, _mouseY, out _mouseX, out _mouseY);

                    CalculateSnapPosition(ref _mouseX, ref _mouseY, controllers.First());

                    CreateDraggedItems(controllers, _mouseX, _mouseY, oldimagelist, oldimages);
                }
            }

            FreeUnusedTextures(oldimagelist);

            DestroyUnusedGadgets(oldimages);

            Rebuild();
        }

        /// <summary>
        /// Leaving the layer discards every preview.
        /// </summary>
        protected void ImageList_GadgetDragLeave(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            FreeDraggedTextures();
        }

        /// <summary>
        /// True when at least one offered resource passes the subclass filter.
        /// </summary>
        public bool CanPaintControllers(List<ResourceBase> _controllers)
        {
            return FilterControllers(_controllers).Any();
        }

        /// <summary>
        /// Paint preview. Unlike drag-over, the position is used as given, and every resource of
        /// the source type is shown without a FilterControllers pass; the snap uses the first
        /// offered resource.
        /// </summary>
        public void PreviewPaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY)
        {
            List<ImageInfo> oldimages = new List<ImageInfo>(m_draggedimages);

            FreeImages(m_draggedimages);

            Dictionary<string, TextureRef> oldimagelist = new Dictionary<string, TextureRef>(m_draggedtextures);

            m_draggedtextures.Clear();

            if (_controllers != null)
            {
                CalculateSnapPosition(ref _mouseX, ref _mouseY, _controllers.FirstOrDefault());

                List<SourceController> compliantControllers = new List<SourceController>(_controllers.OfType<SourceController>());

                CreateDraggedItems(compliantControllers, _mouseX, _mouseY, oldimagelist, oldimages);
            }

            FreeUnusedTextures(oldimagelist);

            DestroyUnusedGadgets(oldimages);

            Rebuild();
        }

        /// <summary>
        /// Places the items for one paint step and returns them, or null when nothing was placed.
        /// The first step places at the snapped point and records it as the stroke start. Later
        /// steps snap onto a grid of the controllers' combined extent, measured from that start,
        /// and place only when the position differs from the last placement.
        /// </summary>
        public List<GMRItem> PaintControllers(List<ResourceBase> _controllers, float _mouseX, float _mouseY, List<GMRItem> _selectedItems)
        {
            List<GMRItem> items = null;

            if (_controllers != null)
            {
                List<SourceController> compliantControllers = FilterControllers(_controllers).ToList();

                if (compliantControllers.Count > 0)
                {
                    CalculateSnapPosition(ref _mouseX, ref _mouseY, compliantControllers.First());

                    if (m_painting == true)
                    {
                        int xsnap = 0;
                        int ysnap = 0;
                        int xoff = 0;
                        int yoff = 0;

                        // The snap cell is the controllers' combined extent, and the offsets run
                        // from their left and top edge to the origin.
                        CalculateControllerSnap(compliantControllers, ref xsnap, ref ysnap, ref xoff, ref yoff);
                        RoomEditor_Room parentRoom = ParentRoom;

                        // With grid snapping on, the cell is rounded up to whole grid cells.
                        // Example: a 20-pixel-wide cell on a 16-pixel grid becomes ceil(20/16)*16
                        // = 32.
                        if (parentRoom != null && parentRoom.SnapToGrid == true)
                        {
                            if (parentRoom.GridSnapX > 0)
                            {
                                xsnap = (int)Math.Ceiling(((float)xsnap / parentRoom.GridSnapX)) * parentRoom.GridSnapX;
                            }

                            if (parentRoom.GridSnapY > 0)
                            {
                                ysnap = (int)Math.Ceiling(((float)ysnap / parentRoom.GridSnapY)) * parentRoom.GridSnapY;
                            }
                        }

                        _mouseX += xoff;
                        _mouseY += yoff;

                        // The remainder from the stroke start is removed so positions land on
                        // start plus a whole number of cells. Example with zero offset: start x
                        // 100, cell 32 and mouse 150 give (150-100)%32 = 18, so x becomes 132.
                        float modx = (_mouseX - m_startPaintPos.x) % xsnap;
                        float mody = (_mouseY - m_startPaintPos.y) % ysnap;

                        // C# % keeps the sign of the dividend, so a point left of the start gives
                        // a negative remainder; adding the cell rounds it down to the cell below.
                        // Example: mouse 90, start 100, cell 32 gives -10, which becomes 22, so x
                        // becomes 68.
                        if (modx < 0)
                        {
                            modx += xsnap;
                        }

                        if (mody < 0)
                        {
                            mody += ysnap;
                        }

                        _mouseX -= modx;
                        _mouseY -= mody;
                    }

                    if (m_painting == false || _mouseX != m_lastPaintPos.x || _mouseY != m_lastPaintPos.y)
                    {
                        if (m_painting == false)
                        {
                            m_startPaintPos.x = _mouseX;
                            m_startPaintPos.y = _mouseY;
                            m_painting = true;
                        }

                        m_lastPaintPos.x = _mouseX;
                        m_lastPaintPos.y = _mouseY;

                        // No model is created for a controller when one of the selected items
                        // matches it at this point, as decided by IsMatch.
                        items = CreateDraggedItemControllers(compliantControllers, _mouseX, _mouseY, _selectedItems);
                    }
                }
            }

            // Previews are dropped after each step, and the next preview call rebuilds them.
            FreeDraggedTextures();

            return items;
        }

        /// <summary>
        /// Ends the stroke, so the next paint step starts fresh at its own point.
        /// </summary>
        public void EndPaintControllers()
        {
            // accept
            m_painting = false;

            FreeDraggedTextures();
        }

        /// <summary>
        /// Always reports no caption and no arguments.
        /// </summary>
        public void GetLayerStatusInfo(float _mouseX, float _mouseY, out string _localisedcaption, out string[] _localisedarguments)
        {
            _localisedcaption = null;
            _localisedarguments = null;
        }

        /// <summary>
        /// Resolves a texture for the macro-expanded file name. It first moves the texture out of
        /// the previous build's map, then reuses one already added in this build, and only then
        /// loads a new one. Moving it out of the old map keeps the later FreeUnusedTextures call
        /// from disposing it.
        /// </summary>
        protected TextureRef GetTextureRef(string _filename, Dictionary<string, TextureRef> _imagelist, Dictionary<string, TextureRef> _oldImagelist)
        {
            _filename = MacroExpansion.Expand(_filename);

            TextureRef texref = null;

            if (_oldImagelist.TryGetValue(_filename, out texref))
            {
                _oldImagelist.Remove(_filename);
                _imagelist.Add(_filename, texref);
                return texref;
            }
            else if (_imagelist.TryGetValue(_filename, out texref))
            {
                return texref;
            }
            else
            {
                texref = TextureManager.Load(_filename);
                _imagelist.Add(_filename, texref);
                return texref;
            }
        }

        /// <summary>
        /// Disposes every texture in the map but leaves the entries in place; callers clear any map
        /// they keep using.
        /// </summary>
        protected void FreeUnusedTextures(Dictionary<string, TextureRef> _freelist)
        {
            foreach (TextureRef texref in _freelist.Values)
            {
                texref.Dispose();
            }
        }

        /// <summary>
        /// Entries without a gadget are texture-based and have nothing to destroy here.
        /// </summary>
        protected void DestroyUnusedGadgets(IEnumerable<ImageInfo> _freelist)
        {
            foreach (ImageInfo info in _freelist)
            {
                if (info.Gadget != null)
                {
                    info.Gadget.Destroy();
                }
            }
        }
        
        /// <summary>
        /// Clears all preview state: disposes the preview textures, destroys the preview gadgets,
        /// empties the list and asks for a bounds refit.
        /// </summary>
        protected void FreeDraggedTextures()
        {
            FreeUnusedTextures(m_draggedtextures);
            m_draggedtextures.Clear();

            DestroyUnusedGadgets(m_draggedimages);

            FreeImages(m_draggedimages);

            Rebuild();
        }

        protected point[] CalculateItemArea(GUIBase _gadget, GMRItem _item)
        {
            return RoomItemHelper.CalculateItemArea(_gadget, _item);
        }

        /// <summary>
        /// Returns the four corners of where the resource would appear if placed at the mouse
        /// point, in the order origin corner, plus width, plus width and height, plus height. Other
        /// resource types give null. Example: a 32x32 sprite with origin (16,16) at mouse (100,50)
        /// gives corners from (84,34) to (116,66).
        /// </summary>
        protected point[] CalculateDraggedItemArea(GUIBase _gadget, ResourceBase _controller, float _mouseX, float _mouseY)
        {
            GMSprite sprite = _controller as GMSprite;

            if (sprite != null)
            {
                int xorigin = sprite.adapter<GMSpriteAdapter>()?.xorigin ?? 0;
                int yorigin = sprite.adapter<GMSpriteAdapter>()?.yorigin ?? 0;

                point screenpos = new point(_mouseX - xorigin, _mouseY - yorigin);

                float spritewidth = sprite.width;
                float spriteheight = sprite.height;

                return new point[]
                {
                    screenpos,
                    new point(screenpos.x + spritewidth, screenpos.y),
                    new point(screenpos.x + spritewidth, screenpos.y + spriteheight),
                    new point(screenpos.x, screenpos.y + spriteheight)
                };
            }

            GMObject obj = _controller as GMObject;

            if (obj != null)
            {
                GMSprite objSprite = obj.spriteId;
                
                // An object without a sprite uses the 16x16 default, with its origin at the mouse
                // point.
                point xoffset = objSprite != null ? new point(objSprite.width, 0) : new point(DefaultSpriteWidth, 0);
                point yoffset = objSprite != null ? new point(0, objSprite.height) : new point(0, DefaultSpriteHeight);
                
                point origin = new point(-(objSprite?.adapter<GMSpriteAdapter>()?.xorigin ?? 0), -(objSprite?.adapter<GMSpriteAdapter>()?.yorigin ?? 0));
                
                origin.x += _mouseX;
                origin.y += _mouseY;

                return new point[]
                {
                    origin,
                    origin + xoffset,
                    origin + xoffset + yoffset,
                    origin + yoffset
                };
            }

            GMSequence sequence = _controller as GMSequence;

            if (sequence != null)
            {
                // The area comes from the gadget, cast to a sequence canvas, and its x and y shift
                // the quad away from the sequence origin.
                rect sequenceArea = RoomSequenceHelper.GetSequenceArea(_gadget as SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas, 1f, 1f);

                point origin = new point(_mouseX - sequence.xorigin + sequenceArea.x, _mouseY - sequence.yorigin + sequenceArea.y);

                float spritewidth = sequenceArea.w;
                float spriteheight = sequenceArea.h;

                return new point[]
                {
                    origin,
                    new point(origin.x + spritewidth, origin.y),
                    new point(origin.x + spritewidth, origin.y + spriteheight),
                    new point(origin.x, origin.y + spriteheight)
                };
            }

            return null;
        }

        /// <summary>
        /// Without a parent room the position is left unsnapped.
        /// </summary>
        protected void CalculateSnapPosition(ref float _mouseX, ref float _mouseY, ResourceBase _item)
        {
            if (ParentRoom != null)
            {
                ParentRoom.CalculateSnapPosition(ref _mouseX, ref _mouseY, _item);
            }
        }

        #region // methods
        /// <summary>
        /// Draws texture-based images as two triangles each. Consecutive images that share a
        /// texture are batched into one primitive build; a texture change ends the current batch
        /// and resets the builder with the new texture. Gadget-based images are skipped here, as
        /// they are child gadgets.
        /// </summary>
        protected void RenderImageList(TimeSpan _deltatime, List<ImageInfo> _images)
        {
            TextureRef lasttexture = null;
            PrimitiveBuilder<VertexFormatXYCUV> geometry = null;

            foreach(ImageInfo image in _images)
            {
                if(image.TextureBased == true)
                {
                    TextureRef texture = image.LastRenderedTexture;

                    if (geometry == null || texture != lasttexture)
                    {
                        if (geometry != null)
                        {
                            geometry.End(false);
                            geometry.Reset().
                                SetTexture1(texture).
                                SetTexture2(null);
                        }
                        else
                        {
                            geometry = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 3072, "RoomEditor_Graphics");

                            geometry.SetTexture1(texture);
                        }
                        lasttexture = texture;
                    }

                    float left = 0;
                    float right = 1;
                    float top = 0;
                    float bottom = 1;
                    
                    // A texture region turns pixel coordinates into 0 to 1 UVs. Example: region
                    // left 32 and width 16 on a 64-wide texture gives u from 0.5 to 0.75.
                    if (image.TextureRegion != null)
                    {
                        float texturewidth = texture.width;

                        float textureheight = texture.height;

                        float one_width = 1f / texturewidth;
                        float one_height = 1f / textureheight;

                        left = image.TextureRegion.left * one_width;
                        right = left + image.TextureRegion.w * one_width;

                        top = image.TextureRegion.top * one_height;
                        bottom = top + image.TextureRegion.h * one_height;
                    }

                    Colour colour = image.Colour;
                    point[] area = image.Area;

                    // Two triangles, corners 0,1,2 and 2,3,0, cover the quad, with UVs matching
                    // the corner order.
                    geometry.AddXYCUV(area[0].x, area[0].y, colour, left, top);
                    geometry.AddXYCUV(area[1].x, area[1].y, colour, right, top);
                    geometry.AddXYCUV(area[2].x, area[2].y, colour, right, bottom);

                    geometry.AddXYCUV(area[2].x, area[2].y, colour, right, bottom);
                    geometry.AddXYCUV(area[3].x, area[3].y, colour, left, bottom);
                    geometry.AddXYCUV(area[0].x, area[0].y, colour, left, top);
                }
            }

            // Ends the last open batch; no builder is created when no image is texture-based.
            if (geometry != null)
            {
                geometry.End(true);
            }
        }

        /// <summary>
        /// By default every room mouse event is let through.
        /// </summary>
        public virtual bool AllowRoomMouseEvent(float _mx, float _my, eMouseButtons _buttons, bool _anyLayerSelectActive)
        {
            return true;
        }

        /// <summary>
        /// Searches from the last committed image back, so where quads overlap the one later in the
        /// list is returned.
        /// </summary>
        public ResourceBase FindMouseOverItem(float _mouseX, float _mouseY, bool _clearPrevious)
        {
            point pos = new point(_mouseX, _mouseY);

            for (int i = m_images.Count - 1; i >= 0; i--)
            {
                ImageInfo info = m_images[i];

                if (RoomItemHelper.IsPointWithinPoly(pos, info.Area) == true)
                {
                    return info.Controller; 
                }
            }

            return null;
        }

        /// <summary>
        /// Gives one axis-aligned rect for each committed image that is not excluded. Images whose
        /// CalculateAABounds returns null are left out, so the result can be shorter than the image
        /// count.
        /// </summary>
        public List<rect> GetItemAABounds(List<GMRItem> _exclusions)
        {
            int imageCount = m_images.Count;

            List<rect> Bounds = new List<rect>(imageCount);

            for (int i = 0; i < imageCount; i++)
            {
                ImageInfo info = m_images[i];
                if (_exclusions == null || _exclusions.Contains(info.Controller) == false)
                {
                    rect r = info.CalculateAABounds();
                    if (r != null)
                    {
                        Bounds.Add(r);
                    }
                }
            }

            return Bounds;
        }

        /// <summary>
        /// Lazily yields gadget-backed images whose gadget is exactly the given type, not a
        /// subclass of it; a null type yields every gadget-backed image.
        /// </summary>
        public IEnumerable<ImageInfo> GetImageInfos(Type _gadgetType)
        {
            foreach (ImageInfo info in m_images)
            {
                if (info?.Gadget != null && (info.Gadget.GetType() == _gadgetType || _gadgetType == null))
                {
                    yield return info;
                }
            }
        }

        /// <summary>
        /// A zero-size area is treated as a click and hit-tests its position; any other area
        /// selects the images whose quad overlaps the area's rectangle. Only committed images are
        /// considered.
        /// </summary>
        public List<ResourceBase> SelectItemsInArea(rect _area)
        {
            List<ResourceBase> items = new List<ResourceBase>();
            
            point[] polyCoords = 
            { 
                new point(_area.left, _area.top), 
                new point(_area.right, _area.top), 
                new point(_area.right, _area.bottom), 
                new point(_area.left, _area.bottom) 
            };

            bool singlePoint = _area.w == 0 && _area.h == 0;

            for (int i = 0, um = m_images.Count; i < um; i++)
            {
                ImageInfo image = m_images[i];

                if (!singlePoint)
                {
                    if (RoomItemHelper.DoPolysOverlap(image.Area, polyCoords) == true)
                    {
                        items.Add(image.Controller);
                    }
                }
                else if (RoomItemHelper.IsPointWithinPoly(_area.position, image.Area))
                {
                    items.Add(image.Controller);
                }
            }

            return items;
        }

        /// <summary>
        /// Copies the current bound list and appends one new model per controller, skipping
        /// controllers that a selected item matches and any for which CreateItemController returns
        /// null. It then rebuilds the images from the new list and stores it in the bound property.
        /// Only the newly created models are returned.
        /// </summary>
        protected List<GMRItem> CreateDraggedItemControllers(List<SourceController> _controllers, float _mouseX, float _mouseY, List<GMRItem> _selectedItems = null)
        {
            List<GMRItem> selecteditems = new List<GMRItem>();
            ResourceList<RoomItemController> viewlist = new ResourceList<RoomItemController>();

            ResourceList<RoomItemController> existing = RetrieveBoundProperty() as ResourceList<RoomItemController>;
            if (existing != null)
            {
                viewlist.AddRange(existing);
            }

            for (int i = 0, um = _controllers.Count; i < um; ++i)
            {
                SourceController controller = _controllers[i];
                
                if (_selectedItems == null || !_selectedItems.Any((_item) => IsMatch(_item as RoomItemController, controller, _mouseX, _mouseY)))
                {
                    RoomItemController item = CreateItemController(controller, _mouseX, _mouseY);

                    if (item != null)
                    {
                        viewlist.Add(item);
                        selecteditems.Add(item);
                    }
                }
            }

            SetFromBoundProperty(viewlist);
            SetBoundProperty(viewlist);

            return selecteditems;
        }

        /// <summary>
        /// Appends preview images for each controller. Texture-based ones get their frames through
        /// GetTextureRef against the preview maps. Others reuse a previous preview gadget for the
        /// same source when one exists, or else get a new gadget. Reused entries are removed from
        /// oldimages, so the caller is left with only the gadgets to destroy.
        /// </summary>
        protected void CreateDraggedItems(List<SourceController> _controllers, float _mouseX, float _mouseY, Dictionary<string, TextureRef> _oldTextures, List<ImageInfo> oldimages)
        {
            for (int i = 0; i < _controllers.Count; i++)
            {
                SourceController controller = _controllers[i];
                
                if (IsTextureBased(controller))
                {
                    List<string> framelist = GetTextureFileNames(controller);

                    if (framelist.Count > 0)
                    {
                        ImageInfo info = CreateImageInfo(controller, _mouseX, _mouseY);
                        m_draggedimages.Add(info);

                        foreach (string filename in framelist)
                        {
                            TextureRef texref = !string.IsNullOrEmpty(filename) ? GetTextureRef(filename, m_draggedtextures, _oldTextures) : null;
                            info.Frames.Add(texref);
                        }
                    }
                }
                else
                {
                    int existingIndex = oldimages.FindIndex((img) => img.Source == controller);

                    if (existingIndex < 0 || oldimages[existingIndex].Gadget == null)
                    {
                        ImageInfo info = CreateGadget(controller, _mouseX, _mouseY);

                        if (info != null)
                        {
                            // The index is offset by the current child count so previews are
                            // placed after the existing children.
                            PostCreateGadget(i + Gadgets.Count, info);
                            m_draggedimages.Add(info);
                        }
                    }
                    else
                    {
                        ImageInfo existingInfo = oldimages[existingIndex];

                        existingInfo.UpdateDragged(existingInfo, m_isplaying, _mouseX, _mouseY);
                        existingInfo.Gadget.RequireRender = true;

                        m_draggedimages.Add(existingInfo);

                        PostUpdateGadget(i + Gadgets.Count, existingInfo);

                        oldimages.RemoveAt(existingIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts the gadget as a child at the index and asks it to render.
        /// </summary>
        protected void PostCreateGadget(int _index, ImageInfo _info)
        {
            AddGadget(_info.Gadget, _index);

            _info.Gadget.RequireRender = true;
        }

        /// <summary>
        /// Leaves the gadget where it is if it is already the child at that index; otherwise it is
        /// removed and re-added there. An out-of-range index compares against null and so always
        /// re-adds.
        /// </summary>
        protected void PostUpdateGadget(int _index, ImageInfo _info)
        {
            GUIBase existingAtIndex = _index >= 0 && _index < Gadgets.Count ? Gadgets[_index] : null;

            if (existingAtIndex == _info.Gadget)
            {
                return;
            }

            RemoveGadget(_info.Gadget);

            AddGadget(_info.Gadget, _index);
        }

        /// <summary>
        /// Visits gadget-backed images, committed ones first and previews after.
        /// </summary>
        protected void ForEachGadget(Action<ImageInfo> _foreach)
        {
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

        /// <summary>
        /// Picks which offered resources this layer accepts; used by CanPaintControllers and
        /// PaintControllers.
        /// </summary>
        public abstract IEnumerable<SourceController> FilterControllers(List<ResourceBase> _controllers);

        protected abstract bool IsTextureBased(SourceController _source);

        protected abstract bool IsTextureBased(RoomItemController _item);

        /// <summary>
        /// Builds a gadget-backed image for a committed model; SetFromBoundProperty calls it only
        /// when no old gadget can be reused.
        /// </summary>
        protected abstract ImageInfo CreateGadget(RoomItemController _item);

        protected abstract ImageInfo CreateGadget(SourceController _controller, float _mouseX, float _mouseY);

        protected abstract List<string> GetTextureFileNames(RoomItemController _image);

        protected abstract List<string> GetTextureFileNames(SourceController _controller);

        /// <summary>
        /// Collects the composite path of each frame of a sprite, skipping frames with no path. A
        /// null or frameless sprite gives an empty list, which callers treat as no image.
        /// </summary>
        protected List<string> GetTextureFileNames(GMSprite _sprite)
        {
            List<string> framelist = new List<string>();

            if (_sprite != null && 0 < _sprite.frames.Count)
            {
                int framecount = _sprite.frames.Count;

                for (int i = 0; i < framecount; ++i)
                {
                    string filename = GetTextureFileName(_sprite, i);

                    if (!string.IsNullOrEmpty(filename))
                    {
                        framelist.Add(filename);
                    }
                }
            }

            return framelist;
        }

        /// <summary>
        /// Clamps the frame index to the last frame, so an index past the end gives the last
        /// frame's path; a null or frameless sprite gives null.
        /// </summary>
        protected string GetTextureFileName(GMSprite _sprite, int _frame)
        {
            if (_sprite != null && 0 < _sprite.frames.Count)
            {
                _frame = Math.Min(_frame, _sprite.frames.Count - 1);

                return _sprite.frames[_frame].GetFullCompositePath();
            }

            return null;
        }
        
        /// <summary>
        /// Seconds per frame. Zero frames or zero speed gives 0. Any speed type other than
        /// frames-per-game-frame gives 1/speed. Frames-per-game-frame also divides by the project's
        /// game speed; example: speed 0.5 at game speed 60 gives 1/30 of a second.
        /// </summary>
        protected double CalculateSpriteFrameLength(int _framecount, float _speed, eAnimSpeedType _speedType)
        {
            if (_framecount <= 0 || _speed == 0)
            {
                return 0;
            }

            if (_speedType != eAnimSpeedType.FramesPerGameFrame)
            {
                return 1.0 / (double)_speed;
            }
            else
            {
                return 1.0 / (_speed * SolbeTec.Resources.ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions().option_game_speed);
            }
        }

        /// <summary>
        /// Finds the box that holds all resources, measured from their origins, and always includes
        /// the origin because the bounds start at zero. Width and height are the box size, and the
        /// offsets are the distance from its left and top edge to the origin. Example: one 32x16
        /// sprite with origin (8,4) gives width 32, height 16 and offsets 8 and 4.
        /// </summary>
        protected void CalculateSpriteSnap(IEnumerable<ResourceBase> _resources, ref int _width, ref int _height, ref int _offX, ref int _offY)
        {
            int minx = 0;
            int maxx = 0;
            int miny = 0;
            int maxy = 0;

            foreach (ResourceBase item in _resources)
            {
                GMSprite sprite = item as GMSprite;

                if (sprite != null)
                {
                    // The origin is clamped to the sprite, so an origin beyond the right or bottom
                    // edge counts as its last pixel.
                    int xoffset = Math.Min(sprite.adapter<GMSpriteAdapter>().xorigin, sprite.width - 1);
                    int yoffset = Math.Min(sprite.adapter<GMSpriteAdapter>().yorigin, sprite.height - 1);

                    minx = Math.Min(-xoffset, minx);
                    maxx = Math.Max(sprite.width - xoffset, maxx);

                    miny = Math.Min(-yoffset, miny);
                    maxy = Math.Max(sprite.height - yoffset, maxy);
                }
                else
                {
                    GMSequence sequence = item as GMSequence;

                    if (sequence != null)
                    {
                        rect seqAABoundsFromOriginPoint = RoomSequenceHelper.GetSequenceArea(sequence);

                        minx = Math.Min(-sequence.xorigin, minx);
                        maxx = (int)Math.Max(seqAABoundsFromOriginPoint.w - sequence.xorigin, maxx);

                        miny = Math.Min(-sequence.yorigin, miny);
                        maxy = (int)Math.Max(seqAABoundsFromOriginPoint.h - sequence.yorigin, maxy);
                    }
                    else
                    {
                        // Any other resource counts as a 16x16 box that starts at the origin.
                        maxx = Math.Max(DefaultSpriteWidth, maxx);
                        maxy = Math.Max(DefaultSpriteHeight, maxy);
                    }
                }
            }

            _width = maxx - minx;
            _height = maxy - miny;
            _offX = -minx;
            _offY = -miny;
        }

        /// <summary>
        /// When a rebuild was requested, fits this gadget's position and size to the pixel box
        /// holding every committed and preview quad, rounded to whole pixels. If the top-left
        /// corner moved, each child gadget is shifted by the opposite amount so it stays in place
        /// on screen.
        /// </summary>
        protected void UpdateBounds(rect _content)
        {
            if (m_rebuildbounds == true)
            {
                m_rebuildbounds = false;

                // Holds min x, min y, max x and max y; they start at 0, so the box always reaches
                // the layer's origin point.
                float[] Dimensions = new float[4];
                
                foreach (ImageInfo info in m_images)
                {
                    point[] area = info.Area;

                    if (area == null)
                    {
                        return;
                    }

                    for (int i = 0; i < 4; ++i)
                    {
                        Dimensions[0] = Math.Min(Dimensions[0], area[i].x);
                        Dimensions[1] = Math.Min(Dimensions[1], area[i].y);
                        Dimensions[2] = Math.Max(Dimensions[2], area[i].x);
                        Dimensions[3] = Math.Max(Dimensions[3], area[i].y);
                    }
                }

                foreach (ImageInfo info in m_draggedimages)
                {
                    point[] area = info.Area;

                    for (int i = 0; i < 4; ++i)
                    {
                        Dimensions[0] = Math.Min(Dimensions[0], area[i].x);
                        Dimensions[1] = Math.Min(Dimensions[1], area[i].y);
                        Dimensions[2] = Math.Max(Dimensions[2], area[i].x);
                        Dimensions[3] = Math.Max(Dimensions[3], area[i].y);
                    }
                }

                for(int c=0; c<4; ++c)
                {
                    Dimensions[c] = (float)Math.Round(Dimensions[c]);
                }

                float width = Dimensions[2] - Dimensions[0];
                float height = Dimensions[3] - Dimensions[1];

                GUIMeasurement gwidth = new GUIMeasurement(width, eGUIMeasurementMode.Pixel);
                GUIMeasurement gheight = new GUIMeasurement(height, eGUIMeasurementMode.Pixel);

                GUIMeasurement gleft = new GUIMeasurement(Dimensions[0], eGUIMeasurementMode.Pixel);
                GUIMeasurement gtop = new GUIMeasurement(Dimensions[1], eGUIMeasurementMode.Pixel);

                // Nothing is updated when the rounded box already matches the current position and
                // size.
                if (gwidth != Width || gheight != Height || gtop != Top || gleft != Left)
                {
                    // Old position minus new; children get this added, cancelling the layer's
                    // move.
                    float xdiff = (Left == null ? 0.0f : Left.ToPixels(this)) - Dimensions[0];
                    float ydiff = (Top == null ? 0.0f : Top.ToPixels(this)) - Dimensions[1];

                    Width = gwidth;
                    Height = gheight;

                    Left = gleft;
                    Top = gtop;

                    if (_content != null)
                    {
                        // With a content rect, the layout area is resized and moved by how far the
                        // new box differs from it.
                        Layout.AdjustAreaDimensions(DPIPixelToScreenConversion, width - _content.w, height - _content.h);
                        Layout.AdjustAreaPositions(Dimensions[0] - _content.x, Dimensions[1] - _content.y);
                    }

                    parent.EarlyUpdateGadget(this, false, true);

                    if (xdiff != 0.0f || ydiff != 0.0f)
                    {
                        ForEachGadget((_item) =>
                        {
                            _item.Gadget.Left = new GUIMeasurement(_item.Gadget.Left.ToPixels(this) + xdiff, eGUIMeasurementMode.Pixel);
                            _item.Gadget.Top = new GUIMeasurement(_item.Gadget.Top.ToPixels(this) + ydiff, eGUIMeasurementMode.Pixel);

                            EarlyUpdateGadget(_item.Gadget, true, true);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Closes any open action first, so m_undoActionId tracks at most one action.
        /// </summary>
        protected void StartUndoAction(string _description, object _object)
        {
            EndUndoAction();
            m_undoActionId = UndoManager.StartUndoableAction(_description, _object);
        }

        /// <summary>
        /// Does nothing when no action is open.
        /// </summary>
        protected void EndUndoAction()
        {
            if (!m_undoActionId.Equals(System.Guid.Empty))
            {
                UndoManager.EndUndoableAction(m_undoActionId);
                m_undoActionId = System.Guid.Empty;
            }
        }
        
        protected abstract bool ImageList_WillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey);

        /// <summary>
        /// Fills the snap cell and origin offsets PaintControllers uses, the same four values
        /// CalculateSpriteSnap computes.
        /// </summary>
        protected abstract void CalculateControllerSnap(List<SourceController> _controllers, ref int _width, ref int _height, ref int _xOff, ref int _yOff);

        protected abstract ImageInfo CreateImageInfo(RoomItemController _image);

        protected abstract ImageInfo CreateImageInfo(SourceController _controller, float _mouseX, float _mouseY);

        /// <summary>
        /// A null result means no model is added for that controller.
        /// </summary>
        protected abstract RoomItemController CreateItemController(SourceController _controller, float _mouseX, float _mouseY);

        /// <summary>
        /// Decides whether an existing item already stands for a source at a point, so a paint step
        /// does not place it again.
        /// </summary>
        protected abstract bool IsMatch(RoomItemController _item, SourceController _source, float _x, float _y);
        #endregion
    }
}
