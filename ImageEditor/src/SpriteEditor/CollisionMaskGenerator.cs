/*
 * Builds and caches the collision-mask textures the sprite editor shows for a sprite, and keeps
 * them in step with the sprite while at least one watcher is registered. The extension methods
 * keep one CollisionMaskGenerator per sprite adapter in a weak table, creating it on the first
 * registration and hooking it to the sprite's change notifications. The generator turns on with
 * its first watcher and off with its last, which frees its textures and the image references it
 * took. Sprite property changes and frame image loads mark masks stale through
 * DirtyCollisionMasks, which rebuilds at once for Rectangle masks (and RectangleRotation with an
 * automatic bounding box), defers to the next WindowManager process tick otherwise, or holds the
 * update while generation is paused. A rebuild makes one bitmap mask for rectangle kinds and, for
 * precise kinds, one mask merged over all frames or one per frame, each generated only once the
 * frame textures it needs are loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Core.CoreOS;
using Core.CoreOS.FileAPI;
using Core.CoreOS.System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Plugins.SpriteEditor;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Utils;
using Core.CoreOS.Graphics;
using SolbeTec.Plugins.SpriteEditor;

namespace SolbeTec.Resources
{
    /// <summary>
    /// The sprite editor's collision mask textures for a sprite, made while someone watches them:
    /// the adapter members the editor calls, with one generator per sprite adapter.
    /// </summary>
    public static class GMSpriteAdapterMaskExtensions
    {
        /// <summary>
        /// Keyed weakly on the adapter, so the table keeps no adapter alive; a generator lives as
        /// long as its adapter does.
        /// </summary>
        private static readonly ConditionalWeakTable<GMSpriteAdapter, CollisionMaskGenerator> s_generators = new ConditionalWeakTable<GMSpriteAdapter, CollisionMaskGenerator>();

        /// <summary>
        /// The generator is created lazily and follows the sprite's changes from then on.
        /// </summary>
        public static void RegisterMaskWatcher(this GMSpriteAdapter _adapter, object _watcher)
        {
            // GetValue runs the factory only when the adapter has no generator yet; later calls
            // reuse it and only add the watcher.
            s_generators.GetValue(_adapter, _a =>
            {
                var sprite = _a.Resource as GMSprite;
                var generator = new CollisionMaskGenerator(sprite);
                // The sprite subscription is made once, with the generator, not per watcher;
                // SpriteOnChange ignores it while the generator is disabled.
                sprite.StartWatchingForChange(generator.SpriteOnChange, null);
                return generator;
            }).RegisterWatcher(_watcher);
        }

        /// <summary>
        /// Does nothing when no watcher was ever registered for this adapter.
        /// </summary>
        public static void UnregisterMaskWatcher(this GMSpriteAdapter _adapter, object _watcher)
        {
            if (s_generators.TryGetValue(_adapter, out var generator))
                generator.UnregisterWatcher(_watcher);
        }

        /// <summary>
        /// Null when no generator exists, when the frame index is out of range, or when no precise
        /// masks are built.
        /// </summary>
        public static TextureRef GetCollisionMaskTexture(this GMSpriteAdapter _adapter, int frameIndex)
        {
            return s_generators.TryGetValue(_adapter, out var generator) ? generator.GetMaskTexture(frameIndex) : null;
        }

        public static TextureRef GetBitmapMaskTexture(this GMSpriteAdapter _adapter)
        {
            return s_generators.TryGetValue(_adapter, out var generator) ? generator.GetBitmapMaskTexture() : null;
        }
    }

/// <summary>
/// One sprite's mask state; it works only between its first watcher and its last (m_enabled), and
/// every rebuild goes through DoUpdate.
/// </summary>
internal class CollisionMaskGenerator
{
    private GMSprite m_sprite;
    private bool m_enabled = false;
    private List<ImageRef> m_loadedImages = new List<ImageRef>();
    /// <summary>
    /// Images whose reference count this generator raised because nobody held them; each gets its
    /// reference back in Deactivate.
    /// </summary>
    private List<ImageRef> m_forceLoadedImages = new List<ImageRef>();

    /// <summary>
    /// One mask per frame for PrecisePerFrame, else a single mask at index 0.
    /// </summary>
    private TextureRef[] m_preciseMasks = null;
    /// <summary>
    /// Parallel to m_preciseMasks; null means every mask is stale.
    /// </summary>
    private bool[] m_preciseMaskUpToDate = null;
    private TextureRef m_bitmapMask = null;

    private List<object> m_watchers;

    /// <summary>
    /// Largest mask side once a sprite's area exceeds kMaxMaskSize squared; see
    /// CalculateMaskTextureSize.
    /// </summary>
    private static int kMaxMaskSize = 1024;

    private bool m_bPauseMaskGeneration = false;
    private bool m_bUpdatedFlagged = false; //We dont want to create LOTS of masks when adjusting settings with keyboard

    /// <summary>
    /// While true, DirtyCollisionMasks only records that an update is owed; turning it off runs
    /// that update at once.
    /// </summary>
    public bool PauseMaskGeneration
    {
        get { return m_bPauseMaskGeneration; }
        set
        {
            if (value != m_bPauseMaskGeneration)
            {
                m_bPauseMaskGeneration = value;

                if (!m_bPauseMaskGeneration && m_bUpdatedFlagged)
                {
                    DoUpdate();
                }
            }
        }
    }

    public CollisionMaskGenerator(GMSprite _sprite)
    {
        m_sprite = _sprite;
        m_watchers = new List<object>();
    }

    public void RegisterWatcher(object _watcher)
    {
        // A watcher already in the list is ignored, and only a registration that finds the
        // generator disabled activates it.
        if (!m_watchers.Contains(_watcher))
        {
            m_watchers.Add(_watcher);

            if (!m_enabled)
            {
                Activate();
            }
        }
    }

    public void UnregisterWatcher(object _watcher)
    {
        // Only removing the last watcher deactivates; an unknown watcher changes nothing.
        if (m_watchers.Remove(_watcher))
        {
            if (!m_watchers.Any())
            {
                Deactivate();
            }
        }
    }

    public TextureRef GetMaskTexture(int frameIndex)
    {
        if (m_preciseMasks != null && frameIndex >= 0 && frameIndex < m_preciseMasks.Length)
        {
            return m_preciseMasks[frameIndex];
        }

        return null;
    }

    private void Activate()
    {
        m_enabled = true;
        m_bUpdatedFlagged = false;

        ListenToImageLoadEvents();
        // Clearing the flags makes the first DoUpdate regenerate every precise mask.
        m_preciseMaskUpToDate = null;
        DoUpdate();
    }

    private void Deactivate()
    {
        m_enabled = false;

        RemoveImageLoad();

        // Gives back the one reference taken on each image in m_forceLoadedImages.
        foreach (var image in m_forceLoadedImages)
        {
            image.DecRefCount();
        }
        m_forceLoadedImages.Clear();

        if (m_bitmapMask != null)
        {
            m_bitmapMask.Dispose();
            m_bitmapMask = null;
        }

        if (m_preciseMasks != null)
        {
            foreach(var precMask in m_preciseMasks.Where(_t => _t != null))
            {
                precMask.Dispose();
            }
            m_preciseMasks = null;
        }
    }

    /// <summary>
    /// Reacts only to this generator's sprite and only while enabled; properties not listed are
    /// ignored.
    /// </summary>
    public void SpriteOnChange(object _sender, string _property)
    {
        if (!m_enabled || _sender != m_sprite)
            return;

        switch (_property)
        {
            case "width":
            case "height":
                // Size and frame changes reload the frames' images and listen to them again before
                // every mask is dirtied.
                ListenToImageLoadEvents();
                DirtyCollisionMasks();
                break;
            case "frames":
                ListenToImageLoadEvents();
                DirtyCollisionMasks();
                break;
            case "collisionKind":
            case "collisionTolerance":
            case "bboxMode":
                DirtyCollisionMasks();
                break;

            case "bbox_top":
            case "bbox_left":
            case "bbox_right":
            case "bbox_bottom":
            case "swfPrecision":
                DirtyCollisionMasks();
                break;
        }
    }

    private void ListenToImageLoadEvents()
    {
        if (m_sprite.frames.Count == 0)
            return;

        RemoveImageLoad();

        // Each frame's composite image is loaded and kept in m_loadedImages so RemoveImageLoad can
        // later unhook its handler.
        for (int i = 0; i < m_sprite.frames.Count; ++i)
        {
            ImageRef image = ImageManager.Load(m_sprite.frames[i].GetFullCompositePath());
            image.OnLoad.DoEveryTime(ImageLoaded);
            m_loadedImages.Add(image);
        }
    }

    private void RemoveImageLoad()
    {
        foreach (ImageRef image in m_loadedImages)
        {
            image.OnLoad.Remove(ImageLoaded);
        }
        m_loadedImages = new List<ImageRef>();
    }
    
    private void ImageLoaded(SolbeTec.Core.Utils.ImageRef _image)
    {
        // With no sprite the handler unhooks itself from the image instead of dirtying anything.
        if (m_sprite == null)
        {
            _image.OnLoad.Remove(ImageLoaded);
            return;
        }

        // Frames are matched by their composite FrameId name against the loaded file name without
        // extension; no match gives -1, which dirties every frame.
        var frameNames = m_sprite.frames.Select(_f => _f.compositeImage.FrameId?.name).ToList();
        string fname = RalvoVel.GetFileNameWithoutExtension(_image.filename);
        int frameIx = frameNames.FindIndex(_f => _f == fname);

        DirtyCollisionMasks(frameIx);
    }

    public void DirtyCollisionMasks(int _frameIx = -1)
    {
        // A merged Precise mask depends on all frames, so it and an unknown frame (-1) stale
        // everything; otherwise only the given frame's flag clears, when the array covers it.
        if (_frameIx < 0 || m_sprite.collisionKind == eSpriteColKind.Precise)
        {
            m_preciseMaskUpToDate = null;
        }
        else if (m_preciseMaskUpToDate != null && _frameIx < m_preciseMaskUpToDate.Length)
        {
            m_preciseMaskUpToDate[_frameIx] = false;
        }

        // While paused nothing is built; the flag makes the unpause run DoUpdate.
        if (PauseMaskGeneration)
        {
            m_bUpdatedFlagged = true;
            return;
        }

        // && binds before ||: Rectangle, and RectangleRotation with an automatic bounding box,
        // rebuild right away; every other case waits for the next process tick.
        if (m_sprite.collisionKind == eSpriteColKind.Rectangle || m_sprite.collisionKind == eSpriteColKind.RectangleRotation && m_sprite.bboxMode == eBboxMode.Automatic)
        {
            DoUpdate();
        }
        else
        {
            FlagForUpdate();
        }
    }

    private void FlagForUpdate()
    {
        // At most one deferred update is queued; calls while it waits add nothing.
        if (!m_bUpdatedFlagged)
        {
            m_bUpdatedFlagged = true;

            // The queued update re-checks m_enabled, since the last watcher may have left before
            // the tick.
            WindowManager.OnProcess.DoOnce((TimeSpan _delta) =>
            {                                                           
                m_bUpdatedFlagged = false;
                if(m_enabled)
                { 
                    DoUpdate();
                }
            });
        }
    }

    private void DoUpdate()
    {
        if (!m_enabled)
            return;

        m_bUpdatedFlagged = false;

        CreateBitmapMask();
        UpdatePreciseCollisionMasks();
    }

    /// <summary>
    /// Sprites up to kMaxMaskSize squared in area keep their size; larger ones are cut into parts
    /// at most kMaxMaskSize per side and the mask takes one part's size. For 3000x500: 1,500,000
    /// exceeds 1,048,576, parts are 3 by 1, so the mask is 1000x500.
    /// </summary>
    private void CalculateMaskTextureSize()
    {
        if (((m_sprite.width * m_sprite.height) <= (kMaxMaskSize * kMaxMaskSize)))
        {
            m_maskTexW = m_sprite.width;
            m_maskTexH = m_sprite.height;
            return;
        }

        int numPartsX = ((m_sprite.width - 1) / kMaxMaskSize + 1);
        int numPartsY = ((m_sprite.height - 1) / kMaxMaskSize + 1);

        m_maskTexW = (int)Math.Ceiling(m_sprite.width / (double)numPartsX);
        m_maskTexH = (int)Math.Ceiling(m_sprite.height / (double)numPartsY);
    }

    private void CreatePreciseMaskTextures(bool _recreate)
    {
        int numMasks = m_sprite.collisionKind == eSpriteColKind.PrecisePerFrame ? m_sprite.frames.Count : 1;

        // A fresh flag array leaves every mask stale, so rebuilt textures are always regenerated.
        m_preciseMaskUpToDate = new bool[numMasks];

        if (m_preciseMasks == null)
        {
            m_preciseMasks = new TextureRef[numMasks];
        }
        else if(m_preciseMasks.Length != numMasks)
        {
            // When shrinking, textures past the new count are disposed before Array.Resize drops
            // them; when growing, the new slots stay null for the loop below.
            for(int i = numMasks; i < m_preciseMasks.Length; ++i)
            {
                m_preciseMasks[i]?.Dispose();
                m_preciseMasks[i] = null;
            }

            Array.Resize(ref m_preciseMasks, numMasks);
        }

        CalculateMaskTextureSize();

        for (int i = 0; i < m_preciseMasks.Length; ++i)
        {
            var mask = m_preciseMasks[i];

            // Only missing textures or ones of the wrong size are recreated, as empty
            // nearest-filtered textures.
            if (mask == null || mask.width != m_maskTexW || mask.height != m_maskTexH)
            {
                mask?.Dispose();
                m_preciseMasks[i] = TextureManager.CreateEmpty(new SolbeTec.Core.Utils.ImageRef(m_maskTexW, m_maskTexH), RendererTextureFlags.Nearest);
            }
        }
    }

    /// <summary>
    /// A null array and out-of-range indices count as stale.
    /// </summary>
    private bool IsMaskUpToDate(int _frameIx)
    {
        return m_preciseMaskUpToDate != null && _frameIx >= 0 && _frameIx < m_preciseMaskUpToDate.Length && m_preciseMaskUpToDate[_frameIx];
    }

    private void SetMaskUpToDate(int _frameIx)
    {
        if (m_preciseMaskUpToDate != null && _frameIx >= 0 && _frameIx < m_preciseMaskUpToDate.Length)
        {
            m_preciseMaskUpToDate[_frameIx] = true;
        }
    }

    private void UpdatePreciseCollisionMasks()
    {
        if (m_sprite.collisionKind != eSpriteColKind.Precise && m_sprite.collisionKind != eSpriteColKind.PrecisePerFrame)
            return;

        if (m_sprite.frames.Count == 0)
            return;

        if (!m_enabled)
            return;

        int numMasks = m_sprite.collisionKind == eSpriteColKind.PrecisePerFrame ? m_sprite.frames.Count : 1;

        // Textures are rebuilt when absent, when the first has no backing texture, or when size or
        // count no longer match; the size compared is the one last computed, 0 before the first
        // build.
        if (m_preciseMasks == null || m_preciseMasks[0].GetActualTexture() == null || m_preciseMasks[0].width != m_maskTexW || m_preciseMasks[0].height != m_maskTexH || numMasks != m_preciseMasks.Length)
        {
            CreatePreciseMaskTextures(true);
        }

        if (m_sprite.collisionKind != eSpriteColKind.PrecisePerFrame)
        {
            if (IsMaskUpToDate(0))
                return;

            var newlist = new List<TextureRef>(m_sprite.frames.Count);

            for (int i = 0; i < m_sprite.frames.Count; i++)
            {
                GMSpriteImage img = m_sprite.frames[i].GetCompositeImage(); 

                if (img == null)
                    YYDebug.BreakDebugger();
                else
                { 
                    TextureRef tex = img.adapter<GMSpriteImageAdapter>().GetTexture();
                    if (tex != null)
                    {
                        var imageRef = tex.GetActualTexture()?.ImageRef;
                        // An image nobody references is kept loaded by taking one reference, once
                        // per image, noted in m_forceLoadedImages until Deactivate.
                        if (imageRef != null && imageRef.RefCount <= 0 && !m_forceLoadedImages.Contains(imageRef))
                        {
                            m_forceLoadedImages.Add(imageRef);
                            imageRef.IncRefCount();
                        }
                        newlist.Add(tex);
                    }
                }
            }

            Action generateMask = delegate ()
            {
                // The bounding box is passed as left, top, right, bottom.
                SpriteMaskHelper.TextureByMergedAlphaTolerance(newlist, m_sprite.collisionTolerance, m_preciseMasks[0],
                            new rect(m_sprite.bbox_left, m_sprite.bbox_top, m_sprite.bbox_right, m_sprite.bbox_bottom));

                foreach (TextureRef tex in newlist)
                {
                    tex.Dispose();
                }
                SetMaskUpToDate(0);
            };

            // The merged mask is made only when every gathered texture is loaded and at the
            // sprite's size; otherwise it stays stale until an image load dirties it again.
            if (newlist.Any() && newlist.Count(_tex => _tex.IsLoaded && _tex.width == m_sprite.width && _tex.height == m_sprite.height) == newlist.Count)
            {
                generateMask();
            }
        }
        else
        {
            // Each stale frame is built on its own, so a frame still loading does not hold the
            // others back.
            for (int i = 0; i < m_sprite.frames.Count; i++)
            {
                if (!IsMaskUpToDate(i))
                {
                    GMSpriteImage img = m_sprite.frames[i].GetCompositeImage();
                    if (img == null)
                        YYDebug.BreakDebugger();
                    else
                    { 
                        TextureRef tex = img.adapter<GMSpriteImageAdapter>().GetTexture();
                        if (tex == null)
                            YYDebug.BreakDebugger();
                        else if (tex.IsLoaded)
                        {
                            // A loaded texture of the wrong size is disposed unused and its frame
                            // stays stale.
                            if (tex.width == m_sprite.width && tex.height == m_sprite.height)
                            {
                                SpriteMaskHelper.TextureByAlphaTolerance(tex.GetActualTexture(), m_sprite.collisionTolerance, m_preciseMasks[i],
                                    new rect(m_sprite.bbox_left, m_sprite.bbox_top, m_sprite.bbox_right, m_sprite.bbox_bottom));

                                SetMaskUpToDate(i);
                            }
                            tex.Dispose();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Size of each precise mask texture, set by CalculateMaskTextureSize.
    /// </summary>
    int m_maskTexW = 0;
    int m_maskTexH = 0;



    /// <summary>
    /// Builds the mask on demand; still null for non-rectangle kinds, for a sprite with no frames,
    /// or off the main thread.
    /// </summary>
    public TextureRef GetBitmapMaskTexture()
    {
        if (m_bitmapMask == null)
        {
            CreateBitmapMask();
        }
        return m_bitmapMask;
    }

    private void CreateBitmapMask()
    {
        if ((m_sprite.collisionKind != eSpriteColKind.Rectangle && m_sprite.collisionKind != eSpriteColKind.RectangleRotation) || m_sprite.frames.Count == 0)
        {
            return;
        }

        // Off the main thread nothing is built and the mask is left as it was.
        if(!IDE.IsMainThread)
        {
            return;
        }

        // Bounding-box size, ends inclusive, at least 1: left 4 and right 11 give 8; left 10 and
        // right 3 give |3-10+1| = 6.
        int w = Math.Max(1, Math.Abs(m_sprite.bbox_right - m_sprite.bbox_left + 1));
        int h = Math.Max(1, Math.Abs(m_sprite.bbox_bottom - m_sprite.bbox_top + 1));

        // The render target is reused while the box size holds and replaced when it changes.
        if (m_bitmapMask == null || m_bitmapMask.width != w || m_bitmapMask.height != h)
        {
            if (m_bitmapMask != null)
            {
                m_bitmapMask.Dispose();
            }
            m_bitmapMask = TextureManager.CreateRenderTarget(new SolbeTec.Core.Utils.ImageRef(w, h), RendererTextureFlags.Nearest, false);
        }
        
        var newlist = new List<TextureRef>(m_sprite.frames.Count);

        for (int i = 0; i < m_sprite.frames.Count; i++)
        {
            var texture = m_sprite.frames[i].GetCompositeImage().adapter<GMSpriteImageAdapter>().GetTexture();
            if (texture != null)
            {
                var imageRef = texture.GetActualTexture()?.ImageRef;
                // Same forced-reference rule as the merged precise mask, sharing
                // m_forceLoadedImages.
                if (imageRef != null && imageRef.RefCount <= 0 && !m_forceLoadedImages.Contains(imageRef))
                {
                    m_forceLoadedImages.Add(imageRef);
                    imageRef.IncRefCount();
                }
                newlist.Add(texture);
            }
        }

        Action makeMask = delegate ()
        {
            SpriteMaskHelper.TextureByShapeTolerance(newlist, m_sprite, m_bitmapMask);
            foreach (var tex in newlist)
            {
                tex.Dispose();
            }
        };

        // makeMask runs once, when the loaded count reaches the number gathered: at once if all
        // are loaded, else from the load callback completing the set; with no textures it never
        // runs.
        int loadedCount = 0;
        int texCount = newlist.Count;
        foreach(var tex in newlist)
        {
            if(tex.IsLoaded)
            {
                if(++loadedCount >= texCount)
                {
                    makeMask();
                }
            }
            else
            {
                // An unloaded texture is counted when its OnLoad callback fires.
                tex.OnLoad.DoOnce(_imgRef =>
                {
                    if (++loadedCount >= texCount)
                    {
                        makeMask();
                    }
                });
            }
        }
    }
}
}
