/*
 * Defines the sprite resource model. GMSprite holds collision, texture and size settings, a list
 * of image layers (which may nest in folder layers), a list of frames and an optional sequence.
 * Each GMSpriteFrame owns one GMSpriteImage per flattened layer plus a composite image, and every
 * image links back to its frame and layer. After loading, GMSprite.PostDeserialise sets each
 * layer's and frame's parent before post-deserialising it, because a frame builds its images from
 * the flattened layers it reaches through its parent. Duplicate copies through the base class,
 * relinks the copy's images to the copy's layers by name, then runs PostDuplicate. GMAutoTileSet
 * is classified by how many tiles it holds.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{
	#region GMSprite
	/// <summary>
	/// Sprite resource and container of its layers and frames. Most data properties read a private
	/// m-field through GetValue and write it through a change-raising setter; the Bindings region
	/// instead forwards to the sequence.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class GMSprite : ResourceBase, IResourceContainer
	{
		/// <summary>
		/// Defaults come from the field initialisers: 64x64 size, a collision box with right and
		/// bottom at 63, rectangle collision kind, empty frame and layer lists and no sequence.
		/// </summary>
		public GMSprite()
		{
		}

		#region Data

		/// <summary>
		/// An enum representing the mask collision mode of the given sprite.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("SpriteEditor_CollisionMode", Category = "Inspector_Category_CollisionMask", Order = 300, AutoExpand = false)]
		public eBboxMode bboxMode
		{
			get { return GetValue<eBboxMode>(mBboxMode); }
			set { SetValueAndThrowChange<eBboxMode>(value, ref mBboxMode); }
		}
		private eBboxMode mBboxMode;

		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("SpriteEditor_CollisionType", Category = "Inspector_Category_CollisionMask", Order = 310, EnumOrder = new [] { 1, 5, 2, 3, 0, 4 })]
		public eSpriteColKind collisionKind
		{
			get { return GetValue<eSpriteColKind>(mCollisionKind); }
			set { SetValueAndThrowChange<eSpriteColKind>(value, ref mCollisionKind); }
		}
		/// <summary>
		/// Rectangle is the starting collision kind for a new sprite.
		/// </summary>
		private eSpriteColKind mCollisionKind = eSpriteColKind.Rectangle;

		/// <summary>
		/// The sprite type.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableIgnore]
		public eGMSpriteType type
		{
			get { return GetValue<eGMSpriteType>(mType); }
			set { SetValueAndThrowChange<eGMSpriteType>(value, ref mType); }
		}
		private eGMSpriteType mType;

		/// <summary>
		/// An enum representing the informed XOrigin/YOrigin params
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("", Category = "Inspector_Category_Properties", Order = 160)]
		public eOrigin origin
		{
			get { return GetValue<eOrigin>(mOrigin); }
			set { SetValueAndThrowChange<eOrigin>(value, ref mOrigin); }
		}
		private eOrigin mOrigin;

		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("SpriteEditor_Premultiply", Category = "Inspector_Category_TextureSettings", Order = 230, SameLine = true)]
		public bool preMultiplyAlpha
		{
			get { return GetValue<bool>(mPreMultiplyAlpha); }
			set { SetValueAndThrowChange<bool>(value, ref mPreMultiplyAlpha); }
		}
		private bool mPreMultiplyAlpha;

		/// <summary>
		/// Use linear interpolation in place of nearest neighbour image interpolation when scaling
		/// the Sprite in-game.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("SpriteEditor_EdgeFiltering", Category = "Inspector_Category_TextureSettings", Order = 240)]
		public bool edgeFiltering
		{
			get { return GetValue<bool>(mEdgeFiltering); }
			set { SetValueAndThrowChange<bool>(value, ref mEdgeFiltering); }
		}
		private bool mEdgeFiltering;

		/// <summary>
		/// Tolerance level for Precise collision masking.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableRange(LocalisedName = "SpriteEditor_Tolerance", MinRange = 0, MaxRange = 255, Slider = true, DataType = SolbeTec.Inspector.eInspectorRangeType.Integer, Category = "Inspector_Category_CollisionMask", Order = 320)]
		public uint collisionTolerance
		{
			get { return GetValue<uint>(mCollisionTolerance); }
			set { SetValueAndThrowChange<uint>(value, ref mCollisionTolerance); }
		}
		private uint mCollisionTolerance;


		/// <summary>
		/// Whether geometry hidden behind other shapes is clipped away when a vector sprite is
		/// built (the inspector's "clip hidden geometry"); kept with the sprite while it is open.
		/// </summary>
		public bool vectorHiddenGeoClipped
		{
			// Carries neither DataMember nor an inspector attribute, so data-contract
			// serialisation leaves it out, unlike the properties around it.
			get { return GetValue<bool>(mVectorHiddenGeoClipped); }
			set { SetValueAndThrowChange<bool>(value, ref mVectorHiddenGeoClipped); }
		}
		private bool mVectorHiddenGeoClipped;

		/// <summary>
		/// Serialised but has no inspector attribute, so it is not shown in the inspector; its
		/// starting value comes from the mSwfPrecision initialiser.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public float swfPrecision
		{
			get { return GetValue<float>(mSwfPrecision); }
			set { SetValueAndThrowChange<float>(value, ref mSwfPrecision); }
		}
		private float mSwfPrecision = 2.525F;

		/// <summary>
		/// The X coordinate for the left edge of the collision region.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("", Category = "Inspector_Category_CollisionMask", FieldName = "Inspector_Field_Left", Order = 330)]
		public int bbox_left
		{
			get { return GetValue<int>(mBbox_left); }
			set { SetValueAndThrowChange<int>(value, ref mBbox_left); }
		}
		private int mBbox_left;

		/// <summary>
		/// The X coordinate for the right edge of the collision region.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("", Category = "Inspector_Category_CollisionMask", FieldName = "Inspector_Field_Right", SameLine = true, Order = 340)]
		public int bbox_right
		{
			get { return GetValue<int>(mBbox_right); }
			set { SetValueAndThrowChange<int>(value, ref mBbox_right); }
		}
		/// <summary>
		/// The default of 63 goes with the default width of 64 and bbox_left of 0.
		/// </summary>
		private int mBbox_right = 63;

		/// <summary>
		/// The Y coordinate for the top edge of the collision region.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("", Category = "Inspector_Category_CollisionMask", FieldName = "Inspector_Field_Top", Order = 350)]
		public int bbox_top
		{
			get { return GetValue<int>(mBbox_top); }
			set { SetValueAndThrowChange<int>(value, ref mBbox_top); }
		}
		private int mBbox_top;

		/// <summary>
		/// The Y coordinate for the bottom edge of the collision region.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("", Category = "Inspector_Category_CollisionMask", FieldName = "Inspector_Field_Bottom", Order = 360)]
		public int bbox_bottom
		{
			get { return GetValue<int>(mBbox_bottom); }
			set { SetValueAndThrowChange<int>(value, ref mBbox_bottom); }
		}
		/// <summary>
		/// The default of 63 goes with the default height of 64 and bbox_top of 0.
		/// </summary>
		private int mBbox_bottom = 63;

		/// <summary>
		/// Whether the image should be Tileable along the X axis.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("SpriteEditor_TileHor", Category = "Inspector_Category_TextureSettings", AutoExpand = false, Order = 200)]
		public bool HTile
		{
			get { return GetValue<bool>(mHTile); }
			set { SetValueAndThrowChange<bool>(value, ref mHTile); }
		}
		private bool mHTile;

		/// <summary>
		/// Whether the image should be Tileable along the Y axis.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("SpriteEditor_TileVer", Category = "Inspector_Category_TextureSettings", Order = 210, SameLine = true)]
		public bool VTile
		{
			get { return GetValue<bool>(mVTile); }
			set { SetValueAndThrowChange<bool>(value, ref mVTile); }
		}
		private bool mVTile;

		/// <summary>
		/// Optimise the image for use in 3D (perspective/specular textures)
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("SpriteEditor_Use3D", Category = "Inspector_Category_TextureSettings", Order = 220)]
		public bool For3D
		{
			get { return GetValue<bool>(mFor3D); }
			set { SetValueAndThrowChange<bool>(value, ref mFor3D); }
		}
		private bool mFor3D;

		/// <summary>
		/// Uses the same inspector Order value, 220, as For3D.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("SpriteEditor_DynamicTexturePage", Category = "Inspector_Category_TextureSettings", Order = 220)]
		public bool DynamicTexturePage
		{
			get { return GetValue<bool>(mDynamicTexturePage); }
			set { SetValueAndThrowChange<bool>(value, ref mDynamicTexturePage); }
		}
		private bool mDynamicTexturePage;

		/// <summary>
		/// The stored width of the Sprite data.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableReadOnly(LocalisedName = "Inspector_Size", CustomLayout = "Inspector_SpriteResizePanel", Category = "Inspector_Category_Properties", FieldName = "Inspector_Field_WidthC", Order = 100)]
		public int width
		{
			// Read-only in the inspector; PostDeserialise resets width and height to 64 when
			// either loads as zero or negative.
			get { return GetValue<int>(mWidth); }
			set { SetValueAndThrowChange<int>(value, ref mWidth); }
		}
		private int mWidth = 64;

		/// <summary>
		/// The stored height of the Sprite data.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableReadOnly(LocalisedName = "Inspector_Size", CustomLayout = "Inspector_Label", Category = "Inspector_Category_Properties", FieldName = "Inspector_Field_HeightC", Order = 110)]
		public int height
		{
			get { return GetValue<int>(mHeight); }
			set { SetValueAndThrowChange<int>(value, ref mHeight); }
		}
		private int mHeight = 64;

		/// <summary>
		/// The name of the group in which this texture is held for texture page compression and management.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.Inspectable("SpriteEditor_TextureGroup", CustomLayout = "Inspector_TexGroupGadget", Category = "Inspector_Category_TextureSettings", Order = 250)]
		[Newtonsoft.Json.JsonConverter(typeof(ResourceLinkConverter))]
		public GMTextureGroup textureGroupId
		{
			// Uses the config getter and reference setter instead of GetValue and
			// SetValueAndThrowChange, and is serialised through ResourceLinkConverter.
			// PostDeserialise, PostImport and PostDuplicate all replace it when it is null or
			// belongs to another project.
			get { return GetConfigValue<GMTextureGroup>(mTextureGroup); }
			set { UpdateConfigResourceReference<GMTextureGroup>(value, ref mTextureGroup); }
		}
		private GMTextureGroup mTextureGroup;

		/// <summary>
		/// Which set of swatch colours was used to paint this sprite. Can be null.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableIgnore]
		public ResourceList<uint> swatchColours
		{
			// May be null, so SetIChangeableOwners checks it before assigning the owner.
			get { return GetValue<ResourceList<uint>>(mSwatchColours); }
			set { SetValueAndAlwaysThrowChange<ResourceList<uint>>(value, ref mSwatchColours); }
		}
		private ResourceList<uint> mSwatchColours;

		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableIgnore]
		public int gridX
		{
			get { return GetValue<int>(mGridX); }
			set { SetValueAndThrowChange<int>(value, ref mGridX); }
		}
		private int mGridX;

		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableIgnore]
		public int gridY
		{
			get { return GetValue<int>(mGridY); }
			set { SetValueAndThrowChange<int>(value, ref mGridY); }
		}
		private int mGridY;

		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableIgnore]
		public ResourceList<GMSpriteFrame> frames
		{
			get { return GetValue<ResourceList<GMSpriteFrame>>(mFrames); }
			set
			{
				// Stores the new list first. If the sprite is already in a project, it is then
				// removed from the project's Watcher and added back, so the Watcher registers it
				// again with the new frames. With no project, only the list is stored.
				SetValueAndAlwaysThrowChange<ResourceList<GMSpriteFrame>>(value, ref mFrames);

				if (project != null)
				{
					project.Watcher.DeleteResource(this);
					project.Watcher.AddResource(this);
				}
			}
		}
		/// <summary>
		/// Starts as an empty list, not null. PostDeserialise still treats a null list after
		/// loading as damaged data and recovers.
		/// </summary>
		private ResourceList<GMSpriteFrame> mFrames = new ResourceList<GMSpriteFrame>();

		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableIgnore]
		public GMSequence sequence
		{
			get { return GetValue<GMSequence>(mSequence); }
			set { SetValueAndThrowChange<GMSequence>(value, ref mSequence); }
		}
		private GMSequence mSequence;

		[SolbeTec.Inspector.InspectableIgnore]
		public bool frameCountIsLength
		{
			get { return mFrameCountIsLength; }
			set { }
		}
		private bool mFrameCountIsLength = true;

		[SolbeTec.Inspector.InspectableIgnore]
		public bool userSetLength
		{
			get { return mUserSetLength; }
			set { }
		}
		private bool mUserSetLength;

		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableIgnore]
		public ResourceList<GMImageLayer> layers
		{
			get { return GetValue<ResourceList<GMImageLayer>>(mLayers); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMImageLayer>>(value, ref mLayers); }
		}
		/// <summary>
		/// Top-level layers only; folder layers hold their own children, and GetFlatLayers walks
		/// into them.
		/// </summary>
		private ResourceList<GMImageLayer> mLayers = new ResourceList<GMImageLayer>();

		[System.Runtime.Serialization.DataMember]
		public GMNineSliceData nineSlice
		{
			get { return GetValue<GMNineSliceData>(mNineSlice); }
			set
			{
				// Reads the value back through the getter and makes this sprite its owner;
				// SetIChangeableOwners does the same.
				SetValueAndAlwaysThrowChange<GMNineSliceData>(value, ref mNineSlice);
				if (nineSlice != null)
					nineSlice.Owner = this;
			}
		}
		private GMNineSliceData mNineSlice;
		#endregion

		#region Bindings
		/// <summary>
		/// Each binding reads from the sequence and falls back to a fixed value when there is none.
		/// A write reaches the sequence only when one exists, and then raises a change under the
		/// binding's own name; with no sequence the write is dropped.
		/// </summary>
		[SolbeTec.Inspector.Inspectable("Inspector_TimeUnits", Category = "Inspector_Category_Properties", Order = 120)]
		public eAnimSpeedType sequencePlaybackSpeedType
		{
			get { return (null != sequence) ? sequence.playbackSpeedType : eAnimSpeedType.FramesPerGameFrame; }
			set
			{
				if (null != sequence)
				{
					sequence.playbackSpeedType = value;
					Throw_Change("sequencePlaybackSpeedType", null, true);
				}
			}
		}

		[SolbeTec.Inspector.InspectableRange(LocalisedName = "Sequence_Speed_Label", Category = "Inspector_Category_Properties", MinRange = 0, MaxRange = 999, Order = 130)]
		public float sequenceSpeed
		{
			// Reports 1 when there is no sequence.
			get { return (null != sequence) ? sequence.playbackSpeed : 1; }
			set
			{
				if (null != sequence)
				{
					sequence.playbackSpeed = value;
					Throw_Change("sequenceSpeed", null, true);
				}
			}
		}

		[SolbeTec.Inspector.Inspectable("Inspector_Origin", Category = "Inspector_Category_Properties", FieldName = "Inspector_Field_X", Order = 140)]
		public int xorigin
		{
			// Reports 0 when there is no sequence; the same holds for yorigin.
			get { return (null != sequence) ? sequence.xorigin : 0; }
			set
			{
				if (null != sequence)
				{
					sequence.xorigin = value;
					Throw_Change("xorigin", null, true);
				}
			}
		}

		[SolbeTec.Inspector.Inspectable("Inspector_Origin", Category = "Inspector_Category_Properties", FieldName = "Inspector_Field_Y", Order = 150)]
		public int yorigin
		{
			get { return (null != sequence) ? sequence.yorigin : 0; }
			set
			{
				if (null != sequence)
				{
					sequence.yorigin = value;
					Throw_Change("yorigin", null, true);
				}
			}
		}

		#endregion

		/// <summary>
		/// Joins "sprites" with the given name, else the sprite's own name, else an empty string. A
		/// sprite named spr_hero gives the path sprites/spr_hero.
		/// </summary>
		public override string GetDirectory(string _name = null) { return FileIO.PathCombine("sprites", (_name ?? name) ?? string.Empty); }

		/// <summary>
		/// Returns one path per frame, in frame order: the sprite directory plus the name of the
		/// frame that the composite image points to, plus ".png". If the composite image or its
		/// FrameId is null, the name part is null and the file name is just ".png".
		/// </summary>
		public System.Collections.Generic.List<string> GetCompositePaths(string _name = null)
		{
			System.Collections.Generic.List<string> result = new System.Collections.Generic.List<string>();
			foreach (GMSpriteFrame frame in frames)
				result.Add(FileIO.PathCombine(GetDirectory(_name), (frame.compositeImage?.FrameId?.name) + ".png"));
			return result;
		}

		/// <summary>
		/// Builds a path relative to the sprite directory: layers/&lt;frame name&gt;/&lt;layer
		/// name&gt;.png. The layer index selects from the top-level layers list, not the flattened
		/// list.
		/// </summary>
		public string GetFramePath(int layer, int frame)
		{
			return FileIO.PathCombine("layers", frames[frame]?.name, (layers[layer]?.name) + ".png");
		}

		/// <summary>
		/// Does nothing for a frame that is not in this sprite. Otherwise it needs a project, and
		/// pauses the Watcher for this sprite so that its own deletions are ignored, then resumes
		/// it.
		/// </summary>
		public void DeleteFrameData(GMSpriteFrame _frame)
		{
			int index = frames.IndexOf(_frame);
			if (index == -1)
				return;

			project.Watcher.IgnoreResource(this);
			string dir = FileIO.FolderName(ProjectInfo.GetProjectPath(project));
			// FolderName strips the .png from each layer's frame path, so the folder removed is
			// layers/<frame name> under the sprite directory, the same folder for every layer.
			for (int i = 0; i < layers.Count; ++i)
				FileIO.DeleteFolder(FileIO.FolderName(FileIO.PathCombine(dir, GetDirectory(), GetFramePath(i, index))));
			// Removes the frame's composite image, named after the frame.
			FileIO.DeleteFile(FileIO.PathCombine(dir, GetDirectory(), _frame.name + ".png"));
			project.Watcher.UnignoreResource(this);
		}

		/// <summary>
		/// Lists the sprite's own file first. With frames, it adds the composite images and then
		/// every layer/frame image. For example, 2 layers and 3 frames give 1 + 3 + 6 = 10 paths.
		/// </summary>
		public override System.Collections.Generic.List<string> GetAllFilePaths()
		{
			System.Collections.Generic.List<string> paths = new System.Collections.Generic.List<string>() { path };

			// Layers are counted before frames are checked, so the layers list must not be null
			// here.
			int numLayers = layers.Count;
			int numFrames = frames.Count;

			if (frames.Count == 0)
				return paths;

			// composite images, one per frame
			paths.AddRange(GetCompositePaths());

			for (int layer = 0; layer < numLayers; ++layer)
				for (int frame = 0; frame < numFrames; ++frame)
					paths.Add(FileIO.PathCombine(GetDirectory(), GetFramePath(layer, frame)));
			return paths;
		}

		/// <summary>
		/// Repairs the loaded sprite, then wires up its children. The texture group is fixed first.
		/// A null layers or frames list, or a non-positive size, marks the sprite for recovery.
		/// </summary>
		public override void PostDeserialise(GMProject _project)
		{
			bool lbRecovery = false;

			//Get our Texture Page
			if (textureGroupId == null)
			{
				MessageIO.ShowInfo(string.Concat("TextureGroup missing for Sprite - ", name, " - resetting to Default Texture Group"));
				// FirstOrDefault gives null when the project has no texture groups, which is why
				// AddReference below is null-conditional.
				textureGroupId = _project.TextureGroups.FirstOrDefault();
				SetDirty();
			}
			else if (textureGroupId.project != _project)
			{
				// A group from another project is replaced without a message.
				textureGroupId = _project.TextureGroups.FirstOrDefault();
				SetDirty();
			}
			textureGroupId?.AddReference(this);


			if (layers != null)
			{
				foreach (GMImageLayer layer in layers)
				{
					layer.parent = this;
					layer.PostDeserialise(_project);
				}
			}
			else
			{
				MessageIO.ShowInfo(("Sprite - " + name + " - has missing layers; resetting to default Sprite."));
				lbRecovery = true;
			}

			if (frames != null)
			{
				foreach (GMSpriteFrame frame in frames)
				{
					frame.parent = this;
					frame.PostDeserialise(_project);
				}
			}
			else
			{
				MessageIO.ShowInfo(("Sprite - " + name + " - has missing frames; resetting to default Sprite."));
				lbRecovery = true;
			}

			if ((width <= 0) || (height <= 0))
			{
				MessageIO.ShowInfo(("Sprite - " + name + " - has zero width/height; resetting to default Sprite."));
				// For example, a loaded size of 0x32 becomes 64x64 and triggers recovery.
				width = height = 64;
				lbRecovery = true;
			}

			if (lbRecovery)
			{
				// The backing fields are cleared directly, so no change is raised, before
				// AddedToProject runs on the emptied sprite.
				mLayers = null;
				mFrames = null;
				mSequence = null;
				AddedToProject(_project);
			}
			else if (sequence != null)
			{
				sequence.parent = this;
				sequence.spriteId = this; // Always belong to our sprite.
				sequence.PostDeserialise(_project);
				// Playback is forced to Loop. The sequence is marked dirty only when its value
				// actually changes, so loading a sprite that already loops leaves it clean.
				if (sequence.playback != eSequencePlayback.Loop)
				{
					sequence.playback = eSequencePlayback.Loop;
					sequence.SetDirty();
				}
			}
			base.PostDeserialise(_project);  // Must call after frames are created so it can find the sprite frame references.

			// Runs last, after base.PostDeserialise has handled references, including the ones
			// frames pass up to this sprite.
			RemoveBadReferences();
		}

		public override void PostImport(GMProject _project)
		{
			base.PostImport(_project);
			// Also true when textureGroupId is null. A group already in this project keeps its
			// place, and no reference is added here.
			if (textureGroupId?.project != _project)
			{
				textureGroupId = _project.TextureGroups.FirstOrDefault();
				textureGroupId?.AddReference(this);
				SetDirty();
			}
		}


		/// <summary>
		/// Every member is checked for null, because swatchColours and sequence may be null and
		/// recovery can clear frames and layers.
		/// </summary>
		protected override void SetIChangeableOwners()
		{
			if (swatchColours != null) swatchColours.Owner = this;
			if (frames != null) frames.Owner = this;
			if (layers != null) layers.Owner = this;
			if (nineSlice != null) nineSlice.Owner = this;
			if (sequence != null) sequence.Owner = this;
		}

		/// <summary>
		/// Used on a fresh copy. Each frame and its composite image are pointed back at that frame.
		/// Each image is relinked to the non-folder layer of this sprite whose name equals the name
		/// of the layer it currently references, or to null if none matches; if names repeat, the
		/// first match wins. The frame's compositeImage must not be null.
		/// </summary>
		private void FixFrameLayerIds()
		{
			ResourceList<GMImageLayer> flatLayers = GetFlatLayers(false);
			foreach (var frame in frames)
			{
				frame.parent = this;
				frame.compositeImage.FrameId = frame;
				foreach (var sprImage in frame.images)
				{
					sprImage.parent = this;
					sprImage.FrameId = frame;
					var match = flatLayers.Find(_layer => _layer.name == sprImage.LayerId?.name); ;
					sprImage.LayerId = match;
				}
			}
			if (sequence != null)
				sequence.spriteId = this;
		}

		/// <summary>
		/// The base copy runs with deferral so that FixFrameLayerIds can relink before any
		/// post-duplicate work. A caller who passes true must call PostDuplicate on the result
		/// itself.
		/// </summary>
		public override ResourceBase Duplicate(bool _deferPostDuplicate = false)
		{
			ResourceBase b = base.Duplicate(true);
			(b as GMSprite).FixFrameLayerIds();
			if (!_deferPostDuplicate)
				b.PostDuplicate(this);
			return b;
		}

		/// <summary>
		/// Runs on the copy. Each layer and frame is given this sprite as parent and
		/// post-deserialised with no project, so each frame appends one new bitmap image per
		/// flattened layer.
		/// </summary>
		public override void PostDuplicate(ResourceBase _from)
		{
			if (layers != null)
				foreach (var layer in layers)
				{
					layer.parent = this;
					layer.PostDeserialise(null);
				}
			if (frames != null)
				foreach (var frame in frames)
				{
					frame.parent = this;
					frame.PostDeserialise(null);
				}
			base.PostDuplicate(_from);
			// Takes the source sprite's texture group. If there is none, it takes the first group
			// of this project, which then needs a project.
			textureGroupId = ((_from as GMSprite)?.textureGroupId) ?? project.TextureGroups.FirstOrDefault();
		}

		/// <summary>
		/// Depth-first, with each folder placed before its contents. For layers [A, F{B, C}], true
		/// gives [A, F, B, C] and false gives [A, B, C].
		/// </summary>
		public ResourceList<GMImageLayer> GetFlatLayers(bool _includeFolders)
		{
			return RetrieveSubLayers(layers, _includeFolders);
		}

		/// <summary>
		/// Called recursively to get all sub layers
		/// </summary>
		/// <param name="_layers">layers to be searched recursively</param>
		/// <param name="_includeFolders">if true then bitmap folders are included in returned list. if false only layers</param>
		private ResourceList<GMImageLayer> RetrieveSubLayers(ResourceList<GMImageLayer> _layers, bool _includeFolders)
		{
			ResourceList<GMImageLayer> found = new ResourceList<GMImageLayer>();
			if (_layers != null)
				foreach (GMImageLayer layer in _layers)
				{
					// Children of a folder are always searched, whether or not the folder itself
					// is added to the result.
					GMImageFolderLayer folder = layer as GMImageFolderLayer;
					if (folder == null || _includeFolders)
						found.Add(layer);
					if (folder != null)
						found.AddRange(RetrieveSubLayers(folder.layers, _includeFolders));
				}
			return found;
		}

		public bool ContainsChildren() { return false; }
		public bool ContainsSubResources() { return true; }
		/// <summary>
		/// Collects the top-level layers, then the frames. When recursive, it also adds each folder
		/// layer's contents, unsorted; the whole list is sorted once by _sort at the end.
		/// </summary>
		public System.Collections.Generic.IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			List<ResourceBase> rblist = new List<ResourceBase>();
			if (layers != null)
				foreach (GMImageLayer rb in layers)
					rblist.Add(rb);
			if (frames != null)
				foreach (GMSpriteFrame rb in frames)
					rblist.Add(rb);
			if (_recursive)
			{
				// Unlike the loops above, this one does not check layers for null.
				foreach (GMImageLayer layer in layers)
					if (layer is GMImageFolderLayer folder)
						rblist.AddRange(folder.GetResources(new ContainerSortDelegate(ContainerSorting.None), _recursive));
			}
			return _sort(rblist);
		}

		/// <summary>
		/// Accepts only layers and frames. It rejects the sprite itself and anything already
		/// parented to it, and returns false for any other type or for an item already in its list.
		/// It only adds to the list and does not set the item's parent.
		/// </summary>
		public bool AddResource(ResourceBase _res)
		{
			if (_res == this)
				return false;  // can't add self. 
			if (_res.parent == this)
				return false;  // already added
			GMImageLayer l = _res as GMImageLayer;
			if (l != null)
				if ((ProjectInfo.Loading != null) || !layers.Contains(l))    // Skip list checking during loading - it can be very slow.
				{
					layers.Add(l);
					return true;
				}

			GMSpriteFrame f = _res as GMSpriteFrame;
			if (f != null)
				if ((ProjectInfo.Loading != null) || !frames.Contains(f))    // Skip list checking during loading - it can be very slow.
				{
					frames.Add(f);
					return true;
				}

			return false;
		}

		/// <summary>
		/// Searches only the top-level lists, so a layer nested inside a folder layer is not found
		/// and the call returns false.
		/// </summary>
		public bool RemoveResource(ResourceBase _res)
		{
			GMImageLayer l = _res as GMImageLayer;
			if (l != null)
				return layers.Remove(l);
			GMSpriteFrame f = _res as GMSpriteFrame;
			if (f != null)
				return frames.Remove(f);
			return false;
		}
		/// <summary>
		/// A non-blank path that differs from this sprite's hosted file path fails at once.
		/// Otherwise the name is matched against the sprite, then the top-level layers, then the
		/// frames, then, if recursive, the contents of folder layers. The first match wins.
		/// </summary>
		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			if (!string.IsNullOrWhiteSpace(_resourcePath) && (_resourcePath != GetHostedFilePath()))
			{
				_res = null;
				return false;
			}
			if (_resourceName == name)
			{
				_res = this;
				return true;
			}
			if (layers != null)
				foreach (GMImageLayer layer in layers)
					if (_resourceName == layer.name)
					{
						_res = layer;
						return true;
					}
			if (frames != null)
				foreach (GMSpriteFrame frame in frames)
					if (_resourceName == frame.name)
					{
						_res = frame;
						return true;
					}
			if (_recursive && layers != null)
				foreach (GMImageLayer layer in layers)
				{
					GMImageFolderLayer folder = layer as GMImageFolderLayer;
					if (folder != null && folder.GetResource(_resourceName, _resourcePath, _recursive, out _res))
						return true;
				}
			_res = null;
			return false;
		}
	}
	#endregion GMSprite

	#region GMSpriteBitmap
	/// <summary>
	/// A Sprite Image instance for bitmaps.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class GMSpriteBitmap : GMSpriteImage
	{
		/// <summary>
		/// Reports the same Bitmap type as the base image class.
		/// </summary>
		public override eGMSpriteType GetSpriteType() { return eGMSpriteType.Bitmap; }
	}
	#endregion GMSpriteBitmap

	#region GMSpriteFrame
	/// <summary>
	/// A single animation frame. It owns one image per flattened layer of its parent sprite, plus a
	/// composite image, and names the files kept for the frame.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class GMSpriteFrame : ResourceBase, IResourceContainer
	{ 
		public GMSpriteFrame()
		{
			// A new GUID string is the frame's name, and that name becomes the stem of its
			// composite .png and of its folder under layers.
			name = System.Guid.NewGuid().ToString();
			version = new SerialiseVersion(1, 1);
		}

		/// <summary>
		/// The full path of this frame's composite image: its .png in its sprite's folder of the project.
		/// </summary>
		public string GetFullCompositePath()
		{
			// The project folder, plus the parent sprite's directory, plus <frame name>.png. If
			// the parent is not a GMSprite, the middle part is null.
			return FileIO.PathCombine(FileIO.FolderName(ProjectInfo.GetProjectPath(project)), (parent as GMSprite)?.GetDirectory(), name + ".png");
		}

		/// <summary>The image holding the composite of the frame's layers.</summary>
		public GMSpriteImage GetCompositeImage() => compositeImage;
		/// <summary>
		/// This is a fake image that merely holds a composite of all the layers in the sprite
		/// For each frame.  Used when exporting the sprites and exposed in the resource tree.
		/// </summary>
		[SolbeTec.Inspector.InspectableIgnore]
		public GMSpriteImage compositeImage
		{
			get { return GetValue<GMSpriteImage>(mCompositeImage); }
			set { SetValueAndThrowChange<GMSpriteImage>(value, ref mCompositeImage); }
		}
		/// <summary>
		/// Every new frame starts with a bitmap composite image.
		/// </summary>
		private GMSpriteImage mCompositeImage = new GMSpriteBitmap();

		[SolbeTec.Inspector.InspectableIgnore]
		public ResourceList<GMSpriteImage> images
		{
			get { return GetValue<ResourceList<GMSpriteImage>>(mImages); }
			set { SetValueAndThrowChange<ResourceList<GMSpriteImage>>(value, ref mImages); }
		}
		private ResourceList<GMSpriteImage> mImages = new ResourceList<GMSpriteImage>();

		/// <summary>
		/// Returns an empty string whatever name is passed.
		/// </summary>
		public override string GetPath(string _name = null) { return string.Empty; }

		/// <summary>
		/// Needs a GMSprite parent; with any other parent the cast gives null and GetFlatLayers
		/// throws NullReferenceException. For a sprite with 3 non-folder layers, 3 new bitmaps are
		/// appended to images, each linked to this frame and one layer.
		/// </summary>
		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			ResourceList<GMImageLayer> flatLayers = (parent as GMSprite).GetFlatLayers(false);
			for (int i = 0; i < flatLayers.Count; i++)
			{
				//Importer version is 1.0 (ignoring sprite version) to trigger importer-specific backwards compat.
				var newImage = new GMSpriteBitmap(){loadedVersion=new SerialiseVersion(1,0),parent = this,FrameId = this, LayerId = flatLayers[i]};
				newImage.PostDeserialise(_project);
				images.Add(newImage);
			}
			// The first image's FrameId is this frame, so the composite points at this frame
			// whenever there is at least one layer. It has no layer either way.
			if (images.Count > 0)
				compositeImage.FrameId = images[0].FrameId;
			else
				compositeImage.FrameId=null;
			compositeImage.LayerId = null;
			compositeImage.parent = this;
			compositeImage.PostDeserialise(_project);
			// Passes this frame's pending reference patches up to the sprite's list, which the
			// sprite's base PostDeserialise processes after its frames.
			parent?.m_refPatchList.AddRange(m_refPatchList);
			RemoveBadReferences();
		}

		protected override void SetIChangeableOwners()
		{
			// Only the images list gets an owner; the composite image is not set here.
			if (mImages != null) mImages.Owner = this;
		}
		public bool ContainsChildren() { return false; }
		public bool ContainsSubResources() { return true; }

		/// <summary>
		/// Lists the layer images only, not the composite image, and ignores _recursive.
		/// </summary>
		public System.Collections.Generic.IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			List<ResourceBase> rblist = new List<ResourceBase>();
			foreach (GMSpriteImage rb in images)
				rblist.Add(rb);
			return _sort(rblist);
		}

		/// <summary>
		/// Follows the same rules as GMSprite.AddResource, for images only.
		/// </summary>
		public bool AddResource(ResourceBase _res)
		{
			if (_res == this)
				return false;  // can't add self. 
			if (_res.parent == this)
				return false;  // already added
			GMSpriteImage i = _res as GMSpriteImage;
			if (i != null)
				if ((ProjectInfo.Loading != null) || !images.Contains(i))    // Skip list checking during loading - it can be very slow.
				{
					images.Add(i);
					return true;
				}

			return false;
		}

		public bool RemoveResource(ResourceBase _res)
		{
			GMSpriteImage i = _res as GMSpriteImage;
			if (i != null)
				return images.Remove(i);
			return false;
		}
		/// <summary>
		/// Matches the frame's own name, then its images' names. The path and recursive arguments
		/// are not used.
		/// </summary>
		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			if (_resourceName == name)
			{
				_res = this;
				return true;
			}
			foreach (GMSpriteImage image in images)
				if (_resourceName == image.name)
				{
					_res = image;
					return true;
				}
			_res = null;
			return false;
		}
	}
	#endregion GMSpriteFrame

	#region GMSpriteImage
	/// <summary>
	/// A base Sprite Image instance.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class GMSpriteImage : ResourceBase
	{

		/// <summary>
		/// Links to the owning frame through UpdateResourceReference and is serialised as a link by
		/// ResourceLinkConverter; LayerId works the same way for the layer.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableIgnore]
		[Newtonsoft.Json.JsonConverter(typeof(ResourceLinkConverter))]
		public GMSpriteFrame FrameId
		{
			get { return GetValue<GMSpriteFrame>(mFrame); }
			set { UpdateResourceReference<GMSpriteFrame>(value, ref mFrame); }
		}
		private GMSpriteFrame mFrame;

		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableIgnore]
		[Newtonsoft.Json.JsonConverter(typeof(ResourceLinkConverter))]
		public GMImageLayer LayerId
		{
			get { return GetValue<GMImageLayer>(mLayer); }
			set { UpdateResourceReference<GMImageLayer>(value, ref mLayer); }
		}
		private GMImageLayer mLayer;

		/// <summary>
		/// The base type reports Bitmap; GMSpriteVector overrides it to report Vector.
		/// </summary>
		public virtual eGMSpriteType GetSpriteType() { return eGMSpriteType.Bitmap; }

		public override string GetPath(string _name = null) { return string.Empty; }
	}
	#endregion GMSpriteImage

	#region GMSpriteVector
	/// <summary>
	/// A Sprite Image instance for vectors.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class GMSpriteVector : GMSpriteImage
	{
		/// <summary>
		/// A public field rather than a property, so it bypasses GetValue and change notification,
		/// but it is still a DataMember.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		[SolbeTec.Inspector.InspectableIgnore]
		public GMShape shape;

		public override eGMSpriteType GetSpriteType() { return eGMSpriteType.Vector; }
	}
	#endregion GMSpriteVector

	#region GMAutotileSet
	/// <summary>
	/// A GMAutoTileSet instance.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class GMAutoTileSet : ResourceBase
	{
		[System.Runtime.Serialization.DataMember]
		public System.Collections.Generic.List<uint> tiles
		{
			get { return GetValue<List<uint>>(mTiles); }
			set { SetValueAndAlwaysThrowChange<List<uint>>(value, ref mTiles); }
		}
		private List<uint> mTiles = new List<uint>();

		[System.Runtime.Serialization.DataMember]
		public bool closed_edge
		{
			get { return GetValue<bool>(mClosed_edge); }
			set { SetValueAndThrowChange<bool>(value, ref mClosed_edge); }
		}
		private bool mClosed_edge;

		/// <summary>
		/// Classifies by tile count: exactly 16 gives Transition, exactly 47 gives Full, and any
		/// other count, including 0, gives None. A null tiles list would throw on Count.
		/// </summary>
		public eAutoTileType GetAutoTileType()
		{
			eAutoTileType type = eAutoTileType.None;
			switch (tiles.Count)
			{
				case 16:
					type = eAutoTileType.Transition;
					break;
				case 47:
					type = eAutoTileType.Full;
					break;
			}

			return type;
		}

		public override string GetPath(string _name = null) { return string.Empty; }
	}
	#endregion GMAutotileSet
} // namespace SolbeTec.Resources
