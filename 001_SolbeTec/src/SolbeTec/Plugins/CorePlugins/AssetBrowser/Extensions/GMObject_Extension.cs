/*
 * Gives GMObject assets their info icon style, a double-click behaviour and an open-events context
 * menu entry in the asset browser. Double-click opens the object's events only when the browser
 * preference asks for it, and it reports whether it handled the click. The menu entry opens the
 * events of all selected objects together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Extensions
{
    internal class GMObject_Extension : IAssetExtension, IAssetMenuExtension
    {
        #region Implementation of IAssetExtension

        public Type ResourceType
        {
          get { return typeof(GMObject); }
        }

        public IconParams InfoIconStyle(IdReference assetId)
        {
          // Every object gets the same fixed icon style, whatever the asset id.
          IconParams iconParams = new IconParams { StyleName = "ab_object_blob_icon" };
          return iconParams;
        }

        public bool DoubleClickFunction(IdReference _resId)
        {
            // The method returns false, meaning the click was not handled here, for a non-object,
            // when the preference is off, or when opening the events fails.
            GMObject obj = _resId.resource as GMObject;
            if (obj != null && AssetBrowserModule.Preferences.openObjectEventsOnDoubleClick)
            {
                if (ResourcesHelper.OpenObjectEvents(new List<GMObject> {obj}))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion // Implementation of IAssetExtension

        #region IAssetMenuExtension Members

        public Type[] SupportedTypes
        {
            get { return m_supportedTypes; }
        }

        public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<IdReference> _selectedAssets, IdReference _primaryAsset, ContextMenu _menu)
        {
            // The query is deferred, so the selection is read and filtered again when the entry is
            // clicked.
            IEnumerable<GMObject> objects = _selectedAssets.Select( _resId => _resId.resource as GMObject ).Where( _res => _res != null );
            if ( objects.Any() )
            {
                _menu.AddLocalisedEntry( "ResourceNode_OpenObjectEvents",
                                        () => ResourcesHelper.OpenObjectEvents(objects.ToList()) );
            }
        }

        #endregion // IAssetMenuExtension Members

        #region Private Member Functions

        private void AssignSpriteToObject(GMSprite _sprite)
        {
            Console.WriteLine("Assign sprite {0} to object ?", _sprite.name);
        }

        #endregion // Private Member Functions

        #region Private Member Data

        /// <summary>
        /// Entries are added only when the selection holds at least one GMObject, whichever types
        /// are listed here.
        /// </summary>
        private Type[] m_supportedTypes = new Type[] { typeof(GMObject), typeof(GMSprite) };

        #endregion // Private Member Data
    }
}
