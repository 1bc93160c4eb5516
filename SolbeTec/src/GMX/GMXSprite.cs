/*
 * Imports one sprite resource from its GMX XML into a new sprite model and copies the files it
 * refers to into the project. ReadFromXml creates the model with default playback settings and
 * hands every child of the sprite element to ParseSpriteNodes. It then sets the sequence length
 * from the frames that were added and registers the result. ParseSpriteNodes can also fill any
 * sprite model from a node list on its own, copying frame images, SWF data, or a Spine JSON with
 * its atlas and textures. It may defer the texture-group patch until project loading completes,
 * tracking pending patches in a static counter shared by every sprite.
 */
namespace SolbeTec.GMX
{
    using global::Core.CoreOS.FileAPI;
    using Core.Utils;
    using FileAPI;
    using MVC;
    using MVCFormat;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    internal class GMXSprite : GMXResource
    {
        /// <summary>
        /// Number of texture-group patches queued across all sprites and not yet applied. When the
        /// last queued handler brings it to zero or below, GMSprite_Model.PatchCompleted runs.
        /// </summary>
        private static int SpritePatchCount = 0;

        /// <summary>
        /// True when _path resolves to a location under _folder. Both paths are made absolute
        /// first, so ".." segments are resolved before comparing. One separator is appended to the
        /// folder so that a sibling such as "images2/a.png" does not count as inside "images". The
        /// comparison is ordinal, so it is case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string _folder, string _path)
        {
            var folderFull = Path.GetFullPath(_folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(_path).StartsWith(folderFull, StringComparison.Ordinal);
        }

        internal override string GetResFileExt()
        {
            return (".sprite.gmx");
        }
        
        /// <summary>
        /// isImporting stays true while the nodes are applied. By the time parsing returns,
        /// frameCount reflects every frame added, so the sequence can be sized from it before
        /// ResourceImported places the sprite at its tree path and index.
        /// </summary>
        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            var res = IDE.ModelManager.CreateObject<GMSprite_Model>("GMSprite");

            res.isImporting = true;
            res.name = ValidateResourceName(this.Name);
            res.sequenceSpeed = 1.0f;
            res.sequencePlaybackSpeedType = eAnimSpeedType.FramesPerGameFrame;

            ParseSpriteNodes(_doc.SelectNodes("/sprite/*"), res, _gmx, this);

            // Only SWF and Spine sprites get the external-editor command; other types keep the
            // model's own edit command.
            if (res.type == eGMSpriteType.SWF || res.type == eGMSpriteType.Spine)
            {
                res.edit_command = "open_external_editor";
            }

            // The sequence length follows the frame count: for example, three frame nodes give a
            // length of 3. SyncSequenceToFrames is called only after that value is set.
            res.frameCountIsLength = true;
            res.sequence.length = res.frameCount;
            res.SyncSequenceToFrames();

            res.isImporting = false;

            ResourceManager.ResourceImported(res, ResourceTreePath, ResourceIndex);         
        }

        /// <summary>
        /// Applies each node by name, in document order. Numeric values go straight through
        /// Convert, so text that is not a number throws. A layer is added before the loop so that
        /// frame copies can target flatLayers[0].
        /// </summary>
        internal static void ParseSpriteNodes(XmlNodeList _nodes, GMSprite_Model _sprite, GMXFile _gmx, GMXResource _gmxRes)
        {
            _sprite.isImporting = true;

            bool xmlSepMasks = false;
            string img_Path;
            // Length of the "TextureGroup" prefix, which is 12. It is used to cut the numeric
            // index from child names, so "TextureGroup3" gives 3.
            int textureGroupsInt = "TextureGroup".Length;

            _sprite.ImportProcess_AddLayer();

            foreach (XmlNode node in _nodes)
            {
                switch(node.Name)
                {
                    case "type":
                        _sprite.type = (eGMSpriteType)Convert.ToInt32(node.InnerText);
                        break;
                    case "xorig":
                        _sprite.xorig = Convert.ToInt32(node.InnerText);
                        break;
                    case "yorigin":
                        _sprite.yorig = Convert.ToInt32(node.InnerText);
                        break;
                    case "width":
                        _sprite.width = Convert.ToInt32(node.InnerText);
                        break;
                    case "height":
                        _sprite.height = Convert.ToInt32(node.InnerText);
                        break;
                    case "colkind":
                        _sprite.collisionKind = (eSpriteColKind)Convert.ToInt32(node.InnerText);
                        break;
                    case "coltolerance":
                        _sprite.coltolerance = Convert.ToUInt32(node.InnerText);
                        break;
                    case "sepmasks":
                        xmlSepMasks = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "bboxmode":
                        _sprite.bboxMode = (eBboxMode)Convert.ToInt32(node.InnerText);
                        break;
                    case "bbox_left":
                        _sprite.bbox_left = Convert.ToInt32(node.InnerText);
                        break;
                    case "bbox_right":
                        _sprite.bbox_right = Convert.ToInt32(node.InnerText);
                        break;
                    case "bbox_top":
                        _sprite.bbox_top = Convert.ToInt32(node.InnerText);
                        break;
                    case "bbox_bottom":
                        _sprite.bbox_bottom = Convert.ToInt32(node.InnerText);
                        break;
                    case "HTile":
                        _sprite.HTile = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "VTile":
                        _sprite.VTile = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "For3D":
                        _sprite.For3D = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "DynamicTexturePage":
                        _sprite.DynamicTexturePage = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "SWFfile":
                        // One frame is added, and the named file from the sprites folder is copied
                        // to the SWF path that frames[0] exposes.
                        _sprite.ImportProcess_AddFrame();
                        img_Path = _sprite.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.SWF)[0];
                        FileSystem.CopyFile(RalvoVel.Combine(_gmx.m_GMXPath, "sprites", node.InnerText), img_Path).wait();
                        break;
                    case "SWFprecision":
                        _sprite.swfPrecision = Convert.ToSingle(node.InnerText);
                        break;

                    case "SpineFile":
                        // Only a Spine entry ending in .json, in any case, is imported. Any other
                        // extension skips the node through continue and adds no frame.
                        if (node.InnerText.ToLower().EndsWith(".json") == false)
                        {
                            continue;
                        }
                        _sprite.ImportProcess_AddFrame();
                        //Copy the JSON file...
                        img_Path = _sprite.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.Json)[0];
                        FileSystem.CopyFile(RalvoVel.Combine(_gmx.m_GMXPath, "sprites", node.InnerText), img_Path).wait();

                        //...and the Atlas file, with the same name.
                        img_Path = _sprite.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.Atlas)[0];
                        // The atlas shares the JSON's base name: the last five characters
                        // (".json") are cut, so "hero.json" becomes "hero.atlas".
                        var atlas_file = node.InnerText.Substring(0, node.InnerText.Length - 5) + ".atlas";
                        FileSystem.CopyFile(RalvoVel.Combine(_gmx.m_GMXPath, "sprites", atlas_file), img_Path).wait();

                        //At this point, load in the textures within the Atlas file
                        var atlas_contents = String.Empty;
                        // Reads back the copied atlas. The error callback does nothing, so a
                        // failed read leaves atlas_contents empty and texture copying is skipped.
                        FileSystem.ReadText(img_Path, (a, b) => { atlas_contents = (String)a; }, (FileError a, String b, object c) => {}).wait();
                        if (String.IsNullOrEmpty(atlas_contents) == false)
                        {
                            atlas_contents = atlas_contents.Replace("\r\n", "\n"); //We need to do this because for some reason the below line only removes
                                                                                   //'\n' characters keeping the files '\r'
                            var atlas_lines = atlas_contents.Split('\n');

                            //The name of each texture image follows a blank line
                            var first_blank = false;
                            foreach (var atlas_line in atlas_lines)
                            {
                                if (atlas_line == string.Empty)
                                {
                                    first_blank = true;
                                    continue;
                                }

                                if (first_blank == true)
                                {
                                    //At this point we have got our image file
                                    var texture_path = RalvoVel.Combine(_gmx.ProjectBase, "sprites", _sprite.name, atlas_line);
                                    var atlas_texture = RalvoVel.Combine(_gmx.m_GMXPath, "sprites", "images", atlas_line);

                                    // A texture is copied only if the destination stays under the
                                    // sprite's project folder, the source stays under the GMX
                                    // images folder, and the source exists. A name such as
                                    // "../x.png" fails the check and is skipped without any
                                    // message.
                                    if (IsInsideFolder(RalvoVel.Combine(_gmx.ProjectBase, "sprites", _sprite.name), texture_path)
                                        && IsInsideFolder(RalvoVel.Combine(_gmx.m_GMXPath, "sprites", "images"), atlas_texture)
                                        && FileSystem.FileExists(atlas_texture, null, null).wait() == FileError.OK)
                                    { 
                                        FileSystem.CopyFile(atlas_texture, texture_path).wait();
                                    }
                                    
                                    first_blank = false;
                                    continue;
                                }
                            }
                        }
                        break;

                    case "TextureGroups":
                        var textureGroups = new List<int>();
                        // The list is pre-sized to the number of children so each child can write
                        // to its own index. For example, TextureGroup0=2 and TextureGroup1=5 give
                        // [2, 5]. A slot that no child names stays 0, and a suffix at or beyond
                        // the child count throws.
                        for (int i = 0; i < node.ChildNodes.Count; i++)
                        {
                            textureGroups.Add(0);
                        }

                        foreach (XmlNode clip in node.ChildNodes)
                        {
                            var index = Convert.ToInt32(clip.Name.Substring(textureGroupsInt));
                            textureGroups[index] = Convert.ToInt32(clip.InnerText);
                        }
                        // An empty TextureGroups element yields an empty list, and the node is
                        // skipped without patching.
                        if (textureGroups.Count <= 0)
                        {
                            continue; // ignore if it wasn't read.
                        }

                        // While the project is still loading, and this is not an extension import,
                        // the patch is queued on OnProjectLoaded and counted; otherwise it is
                        // applied at once. Each lambda captures its own sprite and list, so a
                        // queued handler patches only that sprite.
                        if (!IDE.IsProjectLoadingComplete && !_gmx.ExtensionImport)
                        {
                            SpritePatchCount++;
                            IDE.OnProjectLoaded += () =>
                            {
                                IDE.OnProjectLoaded.RemoveThis();
                                _sprite.PatchProperty("textureGroups", textureGroups);
                                if (--SpritePatchCount <= 0)
                                {
                                    GMSprite_Model.PatchCompleted();
                                }
                            };
                        }
                        else
                        {
                            _sprite.PatchProperty("textureGroups", textureGroups);
                        }
                        break;

                    case "frames":
                        // Frame images are read only when the sprite's type is Bitmap at this
                        // point; for other types the node is skipped.
                        if (_sprite.type != eGMSpriteType.Bitmap)
                        {
                            continue; // ignore other types.
                        }
                        // Guards the case where the model has no layers, because the copies below
                        // target flatLayers[0].
                        if (_sprite.layers == null || !_sprite.layers.Any())
                        {
                            _sprite.ImportProcess_AddLayer();
                        }
                        foreach (XmlNode frame in node.SelectNodes("frame"))
                        {
                            var f = _sprite.ImportProcess_AddFrame();

                            // Only the file name of each frame entry is kept, and it is looked up
                            // in the resource's images folder. The same image is copied to both
                            // the first layer's path and the frame's composite path.
                            var filename = RalvoVel.GetFileName(frame.InnerText);
                            var imageSource = RalvoVel.Combine(_gmx.m_GMXPath, _gmxRes.GmxFilePath, "images", filename);
                            FileSystem.CopyFile(imageSource, f.GetLayerPath(_sprite.flatLayers[0].id)).wait();
                            FileSystem.CopyFile(imageSource, f.GetCompositePath()).wait();
                        }
                        break;

                    // Single-image form: one frame is added, and its image path is taken from the
                    // node text relative to the resource's GMX file path. It is copied to the
                    // layer and composite paths as above.
                    case "data": // 1.0 version of "frames".
                        if (_sprite.layers == null || !_sprite.layers.Any())
                        {
                            _sprite.ImportProcess_AddLayer();
                        }

                        var frameOne = _sprite.ImportProcess_AddFrame();
                        var frameImg = RalvoVel.Combine(_gmx.m_GMXPath, _gmxRes.GmxFilePath, node.InnerText);
                        FileSystem.CopyFile(frameImg, frameOne.GetLayerPath(_sprite.flatLayers[0].id)).wait();
                        FileSystem.CopyFile(frameImg, frameOne.GetCompositePath()).wait();
                        break;

                    // Skipped without logging, because the frame count comes from the frames
                    // actually added.
                    case "SWFnumframes":
                        continue;

                    default:
                        GMXHelper.LogUnknownNode("GMSprite", node);
                        break;
                }
            }

            // Precise collision with separate masks becomes PrecisePerFrame. This is done after
            // the loop because colkind and sepmasks can appear in either order.
            if (_sprite.collisionKind == eSpriteColKind.Precise & xmlSepMasks)
            {
                _sprite.collisionKind = eSpriteColKind.PrecisePerFrame;
            }

            _sprite.isImporting = false;
        }
    }
}
