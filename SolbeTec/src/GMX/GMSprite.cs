/*
 * Imports sprite and timeline resources from GMX XML into new models. GMSprite.ReadFromXml creates
 * a sprite model, sets playback defaults, passes every child of the sprite root to
 * ParseSpriteNodes, marks SWF and Spine sprites for an external editor, and then registers the
 * model with ResourceManager. ParseSpriteNodes maps each known node to a model property, or copies
 * image, SWF or Spine files next to new frames after checking the source paths with
 * IsRelativeWithinBase. Texture groups are patched at once, or later if the project is still
 * loading. GMTimeline.ReadFromXml registers an empty timeline first, then adds one moment per
 * entry and writes that moment's code to disk.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;

using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;

using IDE = global::SolbeTec.IDE;
using SolbeTec.MVCFormat;
using SolbeTec.MVC;

namespace SolbeTec.GMX
{
    internal sealed class GMSprite : GMXResource
    {
        internal override String GetResFileExt()
        {
            return ".sprite.gmx";
        }

        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            // The model is filled in place, and ResourceManager is told about it only at the end,
            // after every node has been parsed.
            GMSprite_Model sprite = IDE.ModelManager.CreateObject<GMSprite_Model>("GMSprite");
            sprite.isImporting = true;
            sprite.name = ValidateResourceName(Name);
            sprite.playbackSpeed = 1.0f;   // gm does not store this in the gmx file.. so it must be an internal gm setting
            sprite.playbackSpeedType = eAnimSpeedType.FramesPerGameFrame;   // gm also does not store this in the gmx file, gm must assume that it is using frames per games frame

            XmlNodeList _nodes = _doc.SelectNodes("/sprite/*");
            GMSprite.ParseSpriteNodes(_nodes, sprite, _gmx, this);

            // This runs after parsing because the type comes from the "type" node, which can
            // appear anywhere among the children.
            if (sprite.type == eGMSpriteType.SWF || sprite.type == eGMSpriteType.Spine)
            {
                sprite.edit_command = "open_external_editor";
            }

            sprite.isImporting = false;
            ResourceManager.ResourceImported(sprite, ResourceTreePath, ResourceIndex);
        }

        /// <summary>
        /// This counter is shared by all sprites and counts texture-group patches still waiting for
        /// the project to load. For example, three sprites imported during loading raise it to 3,
        /// and the third handler to run brings it to 0 and calls PatchCompleted.
        /// </summary>
        static int SpritePatchCount = 0;

        /// <summary>
        /// A path passes only if it is non-empty, does not start with a slash or backslash, has no
        /// colon, and has no segment of two or more characters made only of dots and spaces. So
        /// "sub/a.png" and "./a.png" pass, but "../a.png", "/a.png" and "C:a.png" fail.
        /// </summary>
        private static bool IsRelativeWithinBase(string _path)
        {
            if (String.IsNullOrEmpty(_path)) return false;
            if (_path.StartsWith("/") || _path.StartsWith("\\") || _path.Contains(":")) return false;
            foreach (string part in _path.Split('/', '\\'))
            {
                string trimmed = part.Trim();
                // A lone "." is one character long and is allowed. ".." or ". ." trims to nothing
                // at length 2 or more and is rejected.
                if (trimmed.Length > 1 && trimmed.Trim('.', ' ').Length == 0) return false;
            }
            return true;
        }


        /// <summary>
        /// Nodes are handled in document order, so the "frames" case sees only a type set by an
        /// earlier "type" node. Non-numeric text in a numeric node makes Convert throw, which stops
        /// the whole parse.
        /// </summary>
        internal static void ParseSpriteNodes(XmlNodeList _nodes, GMSprite_Model _sprite, GMXFile _gmx, GMXResource _gmxRes)
        {
            _sprite.isImporting = true;
            // One layer is added up front. The "frames" and "data" cases add another only if the
            // layer list is null or empty.
            _sprite.ImportProcess_AddLayer();
            // This is 12, the length of the name prefix in front of each texture-group index.
            int lengthOfTextureGroup = "TextureGroup".Length;
            // The value is held locally and applied after the loop, because "colkind" may come
            // before or after "sepmasks".
            bool bSepMasks = false;
            foreach (XmlNode child in _nodes)
            {
                switch (child.Name)
                {

                    case "yorigin":
                        _sprite.yorig = Convert.ToInt32(child.InnerText);
                        break;
                    case "bbox_bottom":
                        _sprite.bbox_bottom = Convert.ToInt32(child.InnerText);
                        break;
                    case "VTile":
                        _sprite.VTile = GMXHelper.GetBoolean(child.InnerText);
                        break;
                    case "HTile":
                        _sprite.HTile = GMXHelper.GetBoolean(child.InnerText);
                        break;
                    case "bboxmode":
                        _sprite.bboxMode = (eBboxMode)Convert.ToInt32(child.InnerText);
                        break;
                    case "bbox_left":
                        _sprite.bbox_left = Convert.ToInt32(child.InnerText);
                        break;
                    case "colkind":
                        _sprite.collisionKind = (eSpriteColKind)Convert.ToInt32(child.InnerText);
                        break;

                    case "coltolerance":
                        _sprite.coltolerance = Convert.ToUInt32(child.InnerText);
                        break;
                    case "sepmasks":
                        bSepMasks = GMXHelper.GetBoolean(child.InnerText);
                        break;
                    case "type":
                        _sprite.type = (eGMSpriteType)Convert.ToInt32(child.InnerText);
                        break;
                    case "SWFprecision":
                        _sprite.swfPrecision = Convert.ToSingle(child.InnerText);
                        break;
                    case "TextureGroups":
                        // The list is filled with zeros first so that children can be stored by
                        // index in any order; unlisted slots stay 0.
                        List<int> textureGroups = new List<int>();
                        for (int tgi = 0; tgi < child.ChildNodes.Count; tgi++)
                            textureGroups.Add(0);
						foreach (XmlNode tg in child.ChildNodes) {
							// "TextureGroup1" with text 4 and "TextureGroup0" with text 2 give [2,
							// 4]. Each index must be below the child count, or the list indexer
							// throws.
							int index = Convert.ToInt32(tg.Name.Substring(lengthOfTextureGroup));
							textureGroups[index] = Convert.ToInt32(tg.InnerText);
                        }
                        if (textureGroups.Count > 0)
                        {
                            // While the project is still loading, the patch is queued on
                            // OnProjectLoaded and counted. Otherwise it is applied at once.
                            if (!IDE.IsProjectLoadingComplete)
                            {
                                SpritePatchCount++;
                                IDE.OnProjectLoaded += () =>
                                {
                                    IDE.OnProjectLoaded.RemoveThis();
                                    _sprite.PatchProperty("textureGroups", textureGroups);

                                    // Only the handler that brings the shared count to zero or
                                    // below calls PatchCompleted.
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
                        }
                        break;
                    case "For3D":
                        _sprite.For3D = GMXHelper.GetBoolean(child.InnerText);
                        break;

                    case "SpineFile":
                        // Only a relative ".json" path (matched in any letter case) is imported.
                        // Any other value is skipped without adding a frame.
                        if (child.InnerText.ToLower().EndsWith(".json") && IsRelativeWithinBase(child.InnerText))
                        {
                            _sprite.ImportProcess_AddFrame();
                            // The files go to the first frame's associated paths, which is the new
                            // frame only if no frame existed before.
                            string jsonPath = _sprite.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.Json)[0];
                            FileSystem.CopyFile(RalvoVel.Combine(_gmx.m_GMXPath, "sprites", child.InnerText), jsonPath).wait();

							// hook up the texture atlas
							string atlasPath = _sprite.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.Atlas)[0];
							// Removing the five characters of ".json" and adding ".atlas" turns
							// "hero.json" into "hero.atlas".
							string sAtlasSourceFile = child.InnerText.Substring(0, child.InnerText.Length - 5) + ".atlas";
							FileSystem.CopyFile(RalvoVel.Combine(_gmx.m_GMXPath, "sprites", sAtlasSourceFile), atlasPath).wait();
							
							string atlasText = string.Empty;
                            // The failure callback is empty, so a failed read leaves atlasText
                            // empty and the case ends at the check below.
                            FileSystem.ReadText(atlasPath, 
                                (a, b) =>
                                {
                                    atlasText = (string)a;
                                },
                                (a, b, c) =>
                                {
                                    
                                }).wait();

							atlasText = atlasText.Replace("\r\n", "\n");
							string[] atlasLines = atlasText.Split('\n');

							string sPNGFile = null;
							// The loop stops at the first non-empty line. If every line is empty,
							// the last line, also empty, is left in sPNGFile and rejected below.
							foreach (var line in atlasLines)
							{
								sPNGFile = line;
								if (sPNGFile != String.Empty)
								{
									break;
								}
							}

							if (String.IsNullOrEmpty(sPNGFile) || !IsRelativeWithinBase(sPNGFile))
							{
								// This break leaves the switch case, so no texture is copied.
								break;
							}

							// atlasPath is reused here as the destination of the texture, inside a
							// folder named after the sprite.
							atlasPath = RalvoVel.Combine(_gmx.ProjectBase, "sprites", _sprite.name, sPNGFile);
							string pngFile = RalvoVel.Combine(_gmx.m_GMXPath, "sprites", "images", sPNGFile);

							// If the texture file is missing, it is skipped without an error.
							if (FileSystem.FileExists(pngFile).wait() == FileError.OK)
							{			
								FileSystem.CopyFile(pngFile, atlasPath).wait();
							}

						}
                        break;
                    case "frames":
                        // For SWF and Spine sprites this node is ignored, provided "type" was read
                        // earlier.
                        if (_sprite.type == eGMSpriteType.Bitmap)
                        {
                            // read in all the frames and create a new frame in the sprite for each one
                            if (_sprite.layers == null || !_sprite.layers.Any())
                                _sprite.ImportProcess_AddLayer();
                            foreach (XmlNode frameNode in child.SelectNodes("frame"))
                            {
                                GMSpriteFrame_Controller spriteFrame = _sprite.ImportProcess_AddFrame();
                                string sourceFileName = RalvoVel.GetFileName(frameNode.InnerText);
                                string sourceFile = RalvoVel.Combine(_gmx.m_GMXPath, _gmxRes.GmxFilePath, "images", sourceFileName);
                                // copy into layer image
                                string sourcetgtFile = spriteFrame.GetLayerPath(_sprite.flatLayers[0].id);
                                FileSystem.CopyFile(sourceFile, sourcetgtFile).wait();
                                // copy into composite image (the image on the timeline)
                                sourcetgtFile = spriteFrame.GetCompositePath();
                                FileSystem.CopyFile(sourceFile, sourcetgtFile).wait();
                            }
                        }
                        break;
                    case "SWFfile":
                        // The frame is added before the path check, so a rejected path still
                        // leaves a frame with no SWF copied.
                        _sprite.ImportProcess_AddFrame();
                        string tgtFile = _sprite.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.SWF)[0];
                        if (IsRelativeWithinBase(child.InnerText))
                            FileSystem.CopyFile(RalvoVel.Combine(_gmx.m_GMXPath, "sprites", child.InnerText), tgtFile).wait();
                        break;

                    case "bbox_top":
                        _sprite.bbox_top = Convert.ToInt32(child.InnerText);
                        break;
                    case "bbox_right":
                        _sprite.bbox_right = Convert.ToInt32(child.InnerText);
                        break;
                    case "width":
                        _sprite.width = Convert.ToInt32(child.InnerText);
                        break;
                    case "xorig":
                        _sprite.xorig = Convert.ToInt32(child.InnerText);
                        break;
                    case "data":
                        if (_sprite.layers == null || !_sprite.layers.Any())
                            _sprite.ImportProcess_AddLayer();
                        // As with "SWFfile", the frame exists even when the path check below
                        // rejects the source.
                        GMSpriteFrame_Controller spriteFrame2 = _sprite.ImportProcess_AddFrame();
                        if (!IsRelativeWithinBase(child.InnerText))
                            break;
                        string sourceFile2 = RalvoVel.Combine(_gmx.m_GMXPath, _gmxRes.GmxFilePath, child.InnerText);
                        // copy into layer image
                        string sourcetgtFile2 = spriteFrame2.GetLayerPath(_sprite.flatLayers[0].id);
                        FileSystem.CopyFile(sourceFile2, sourcetgtFile2).wait();
                        // copy into composite image (the image on the timeline)
                        sourcetgtFile2 = spriteFrame2.GetCompositePath();
                        FileSystem.CopyFile(sourceFile2, sourcetgtFile2).wait();
                        break;
                    case "height":
                        _sprite.height = Convert.ToInt32(child.InnerText);
                        break;

                    // This node is matched so that it is not logged as unknown, but its value is
                    // not used.
                    case "SWFnumframes": break;

                    default:
                        // Unknown nodes are logged and skipped, so they do not stop the import.
                        GMXHelper.LogUnknownNode("GMSprite", child);
                        break;
                }
            }
            // Fix collision kind:
            if (_sprite.collisionKind == eSpriteColKind.Precise & bSepMasks)
                _sprite.collisionKind = eSpriteColKind.PrecisePerFrame;

            // When called from ReadFromXml, this clears the flag before the SWF/Spine check there,
            // which then clears it again.
            _sprite.isImporting = false;
        }
    }



    internal sealed class GMTimeline : GMXResource
    {
        internal override String GetResFileExt()
        {
            return ".timeline.gmx";
        }

        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            GMTimeline_Model timeline = IDE.ModelManager.CreateObject<GMTimeline_Model>("GMTimeline");
            timeline.name = ValidateResourceName(Name);

            timeline.momentList = new List<GMMoment_Model>();
            // The timeline is registered while its moment list is still empty. The moments added
            // afterwards are announced by Throw_OnChange at the end.
            ResourceManager.ResourceImported(timeline, ResourceTreePath, ResourceIndex);

            // Process the Child-Nodes:
            XmlNodeList entries = _doc.SelectNodes("/timeline/entry");
            foreach (XmlNode child in entries)
            {
                // Every entry needs both "step" and "event" children, or InnerText is read on a
                // null node.
                int step = Convert.ToInt32(child.SelectSingleNode("step").InnerText);
                XmlNode _nevent = child.SelectSingleNode("event");
                // An entry whose event text is empty gets no moment and no code file.
                if (!String.IsNullOrEmpty(_nevent.InnerText))
                {
                    // store the code
                    string CodePath = ResourceManager.GetTimelineCodePath(timeline.id, step);
                    string code;
                    // The event's code comes back through the out parameter and is written to
                    // CodePath below, after its directory has been created.
                    GMEvent_Model _event = GMEvent.ReadFromXmlNode(_nevent, _gmx, CodePath, timeline.id, out code);
                    _event.enumb = step;

                    GMMoment_Model momentNode = IDE.ModelManager.CreateObject<GMMoment_Model>("GMMoment");
                    momentNode.moment = step;
                    momentNode.evnt = _event;
                    timeline.momentList.Add(momentNode);

                    FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(CodePath)).wait();
                    FileSystem.WriteText(CodePath, code).wait();
                }
            }
            // This is raised once, after all moments are in the list.
            timeline.Throw_OnChange("momentList");
        }
    }
}
