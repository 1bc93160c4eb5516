/*
 * Caches an icon texture and region for each resource key. Display comes from the resource itself,
 * or from its parent for DnD actions and events. On the first request it finds an icon path,
 * either from the resource's IDE adapter or from asset data looked up by type name. The path then
 * becomes a font glyph region on a texture page, or it starts an asynchronous image load. Until
 * that load's callback fills in the texture, lookups report no icon. Each sprite gets one watcher
 * on its iconPath, which drops its entry and rebuilds it.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
    public static class AssetIconCache
    {
        /// <summary>
        /// Keyed by the requested resource, not the resolved parent. The only removal is the sprite
        /// watcher's, so entries otherwise last for the process.
        /// </summary>
        private static readonly Dictionary<ResourceBase, ResourceIcon> ResourceIcons = new();

        /// <summary>
        /// Sprites whose iconPath is already being watched, so each gets a single watcher.
        /// </summary>
        private static readonly HashSet<ResourceBase> WatchedSprites = new();

        /// <summary>
        /// Either a pending image load (IconImageRef set, Texture null) or a finished result; after
        /// a failed load all three stay null.
        /// </summary>
        private sealed record ResourceIcon
        {
            public ImageRef? IconImageRef { get; set; }
            public TextureRef? Texture { get; set; }
            public irect? Region { get; set; }
        }

        /// <summary>
        /// Returns true only when a texture is ready. It returns false for a null key, a pending
        /// load, a failed load, or a glyph icon suppressed by a sprite.
        /// </summary>
        public static bool TryGetOrCreate(ResourceBase key, [NotNullWhen(true)] out TextureRef? texture, [MaybeNullWhen(false)] out irect region)
        {
            if (key is null)
            {
                texture = null;
                region = null;
                return false;
            }

            if (!ResourceIcons.TryGetValue(key, out var icon))
            {
                icon = new ResourceIcon();
                var resource = key;
                // Actions resolve first, then events, so an action whose parent is an event ends
                // up at the event's parent.
                if (resource is GMDnDAction)
                {
                    // A DnD action has no appearance of its own; it inherits its parent's.
                    resource = resource.parent;
                }
                if (resource is GMEvent)
                {
                    // Events similarly have no appearance of its own; they inherit their GMObject's.
                    resource = resource.parent;
                }
                string? iconPath = null;
                if (resource.adapter<IDEResourceAdapter>() is IDEResourceAdapter adapter)
                {
                    iconPath = adapter.iconPath;
                    // HashSet.Add returns false for a sprite already watched, so rebuilding its
                    // entry after a change adds no second watcher.
                    if (resource is GMSprite && WatchedSprites.Add(resource))
                    {
                        // Watch the iconPath prop for changes. If we ever generate a new thumbnail, we want
                        // it to be reflected within the context menu. To do this, remove the icon and
                        // repopulate the cache.
                        adapter.StartWatchingForChange(
                            (_, _) =>
                            {
                                // Removing first makes the recursive call miss the cache and
                                // rebuild the entry from the new iconPath.
                                ResourceIcons.Remove(resource);
                                TryGetOrCreate(resource, out _, out _);
                            }, nameof(IDEResourceAdapter.iconPath));
                    }
                }
                else if (IDEAssetData.GetData(resource.GetType().Name) is IDEAssetData data)
                {
                    // A font icon name takes precedence; otherwise the file path is resolved
                    // through the GUI style, then macro-expanded.
                    iconPath = data.fontIcon ?? MacroExpansion.Expand(GUIStyle.ResolveGUIPath(data.iconPath));
                }
                // A non-null result means the path names a font glyph; anything else is treated as
                // an image file path.
                var iconTtf = IconTTF.FromString(iconPath);
                if (iconTtf is not null)
                {
                    // This checks the requested key's parent rather than the resolved resource. It
                    // returns before caching, so the check repeats on every call.
                    if (key.parent is GMObject gmOjbect && gmOjbect.spriteId is not null)
                    {
                        // If this GMObject has an associated sprite, stop.
                        texture = null;
                        region = null;
                        return false;
                    }

                    iconTtf.FontSize = 24;
                    var glyph = iconTtf.GetGlyph();

                    icon.Region = new irect(glyph.slot.loc.x, glyph.slot.loc.y, glyph.width, glyph.height, true);
                    icon.Texture = TextureManager.Create(glyph.slot.TexturePage.GetActualTexture().ImageRef);
                }
                else
                {
                    // The callback sets texture and region only on success. It clears IconImageRef
                    // either way, which marks the load as finished.
                    icon.IconImageRef = ImageManager.Load(iconPath,
                        (image, success, _, _) =>
                        {
                            if (success && image is not null)
                            {
                                icon.Region = new irect(0, 0, image.width, image.height, false);
                                icon.Texture = TextureManager.Create(image);
                            }
                            icon.IconImageRef = null;
                        });
                }
                // Added while the load is still pending, so later calls find this entry instead of
                // starting another load.
                ResourceIcons.Add(key, icon);
            }

            // Load still in flight: report no icon for now, and callers get the texture on a later
            // call.
            if (icon.Texture is null && icon.IconImageRef is not null)
            {
                texture = null;
                region = null;
                return false;
            }

            texture = icon.Texture;
            region = icon.Region;

            // A finished but failed load leaves Texture null, so this stays false until the entry
            // is removed.
            return texture is not null;
        }
    }
}
