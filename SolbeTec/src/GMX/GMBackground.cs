/*
 * Converts a background resource read from XML into a sprite, plus a tileset when the background
 * is flagged as one. ReadFromXml first reads the tile-specific child nodes and removes each one it
 * handles from the document. GMSprite.ParseSpriteNodes then parses the remaining /background
 * children as sprite fields. The sprite is imported under "sprites", with a leading "backgrounds"
 * in the tree path renamed to "tilesets". Any tileset is imported under the renamed path, shares
 * the same resource index, and points at the sprite's view.
 */
using System;
using System.Xml;

namespace SolbeTec.GMX
{
    sealed class GMBackground : GMXResource
    {
        internal override string GetResFileExt()
        {
            return ".background.gmx";
        }

        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            bool bIsTileset = false;
            // Defaults apply when the XML omits a field: 1×1 tiles with no offset and no
            // separation.
            int tileWidth = 1, tileHeight = 1;
            int tileXOff = 0, tileYOff = 0;
            int tileHSep = 0, tileVSep = 0;
            foreach (XmlNode n in _doc.SelectNodes("/background/*"))
            {
                // Assumes the node is a tile field; the default case clears the flag so unknown
                // nodes stay for the sprite parser.
                bool bParsedSprite = true;
                switch (n.Name)
                {
                    case "istileset":
                        bIsTileset = GMXHelper.GetBoolean(n.InnerText);
                        break;
                    case "tilexoff":
                        tileXOff = Convert.ToInt32(n.InnerText);
                        break;
                    case "tileyoff":
                        tileYOff = Convert.ToInt32(n.InnerText);
                        break;
                    case "tilewidth":
                        tileWidth = Convert.ToInt32(n.InnerText);
                        break;
                    case "tileheight":
                        tileHeight = Convert.ToInt32(n.InnerText);
                        break;
                    case "tilehsep":
                        tileHSep = Convert.ToInt32(n.InnerText);
                        break;
                    case "tilevsep":
                        tileVSep = Convert.ToInt32(n.InnerText);
                        break;
                    default:
                        bParsedSprite = false;
                        break;
                }
                // Removing handled nodes keeps tile fields out of the sprite parse that follows.
                if (bParsedSprite)
                {
                    if (n.ParentNode != null)
                        n.ParentNode.RemoveChild(n);
                    else
                        _doc.RemoveChild(n);
                }
            }

            MVCFormat.GMSprite_Model bkgSprite = IDE.ModelManager.CreateObject<MVCFormat.GMSprite_Model>("GMSprite");
            // The sprite gets the validated name, while the tileset below uses the raw Name plus
            // "_tileset".
            bkgSprite.name = ValidateResourceName(Name);
            GMSprite.ParseSpriteNodes(_doc.SelectNodes("/background/*"), bkgSprite, _gmx, this);

            string treepath = ResourceTreePath;
            // Example: "backgrounds\forest" loses its first 11 characters, which are exactly
            // "backgrounds", and becomes "tilesets\forest". A null path is left null.
            if (treepath != null && treepath.StartsWith("backgrounds"))
            {
                treepath = "tilesets" + treepath.Substring(11);
            }
            MVC.ResourceManager.ResourceImported(bkgSprite, Core.Utils.RalvoVel.Combine("sprites", treepath), ResourceIndex);

            // The tile values gathered in the loop are used only here.
            if (bIsTileset == true)
            {
                MVCFormat.GMTileSet_Model tileModel = IDE.ModelManager.CreateObject<MVCFormat.GMTileSet_Model>("GMTileSet");
                tileModel.name = Name + "_tileset";
                tileModel.tilewidth = tileWidth;
                tileModel.tileheight = tileHeight;
                tileModel.spriteView = bkgSprite.view;
                tileModel.tilexoff = tileXOff;
                tileModel.tileyoff = tileYOff;
                tileModel.tilehsep = tileHSep;
                tileModel.tilevsep = tileVSep;
                tileModel.sprite_no_export = false;
                MVC.ResourceManager.ResourceImported(tileModel, treepath, ResourceIndex);
            }
        }
    }
}
