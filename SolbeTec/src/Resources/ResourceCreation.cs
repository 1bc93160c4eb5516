/*
 * Supplies a default factory for each of nine resource types and installs them into the
 * serialisation metadata. New sprites, sounds, rooms, curves, tile sets, sequences, fonts, scripts
 * and particle systems therefore start from preference-driven or fixed defaults.
 * SetCreationCallbacks walks every metadata entry and assigns the factory whose type matches;
 * types missing from the Callbacks table keep whatever createResource they already had. Several
 * factories attach the project's first audio or texture group, which is the default value when
 * that list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Utils;

namespace SolbeTec.Resources
{
	public static class ResourceCreation
	{
		/// <summary>
		/// The name that will be given to the automatically created Background layer for new Rooms.
		/// The name should not be changed here, instead edit in the Setup properties.
		/// </summary>
		public const string kDefaultRoomBackgroundLayerName = "Background";

		/// <summary>
		/// The name that will be given to the automatically created Instance layer for new Rooms.
		/// The name should not be changed here, instead edit in the Setup properties.
		/// </summary>
		public const string kDefaultRoomInstanceLayerName = "Instances";

		public static void SetCreationCallbacks()
		{
			foreach (var m in SerialiseInfo.MetaData())
			{
				ResourceCreateCallback callback;
				if (Callbacks.TryGetValue(m.type, out callback))
				{
					(m as ResourceMetaData).createResource = callback;
				}
			}
		}

		/// <summary>
		/// Keys are matched against the exact type from the metadata, so a subclass of a listed
		/// type gets no factory here.
		/// </summary>
		private static Dictionary<Type, ResourceCreateCallback> Callbacks = new Dictionary<Type, ResourceCreateCallback>
		{
			{ typeof(GMSprite), Sprite },
			{ typeof(GMSound), Sound },
			{ typeof(GMRoom), Room },
			{ typeof(GMAnimCurve), AnimCurve },
			{ typeof(GMTileSet), TileSet },
			{ typeof(GMSequence), Sequence },
			{ typeof(GMFont), Font },
			{ typeof(GMScript), Script },
			{ typeof(GMParticleSystem), ParticleSystem }
		};

		private static ResourceBase Sound()
		{
			return new GMSound() { audioGroupId = ProjectManager.Current.AudioGroups.FirstOrDefault() };
		}

		private static ResourceBase Sprite()
		{
			GMSprite spr = new GMSprite();
			var settings = PreferencesManager.Get<ResourceSettings>();
			// Clamping keeps the preferred size between 1 and the maximum texture size: a
			// preferred width of 0 becomes 1, and one above the limit becomes the limit.
			spr.width = MathHelper.Clamp(settings.Sprite_DefaultWidth, 1, TextureHelper.GetTextureMaxSize());
			spr.height = MathHelper.Clamp(settings.Sprite_DefaultHeight, 1, TextureHelper.GetTextureMaxSize());
			spr.collisionKind = settings.DefaultSpriteCollisionMaskKind;
			spr.swfPrecision = GMSpriteAdapter.GetSWFPrecisionValueFromQuality(settings.Sprite_DefaultSWFQuality);
			spr.textureGroupId = ProjectManager.Current.TextureGroups.FirstOrDefault();
			spr.Finalise();
			return spr;
		}

		private static ResourceBase Script()
		{
			var script = new GMScript();
			// New scripts take the project's DnD mode from ProjectInfo.
			script.isDnD = ProjectInfo.isDnD;
			return script;
		}

		private static ResourceBase Room()
		{
			var settings = PreferencesManager.Get<ResourceSettings>();
			GMRoom room = new GMRoom();
			room.roomSettings.Width = settings.Room_DefaultWidth;
			room.roomSettings.Height = settings.Room_DefaultHeight;

			//Add default views - a new GMProject should have these too, but just to be safe...
			for (int i = 0; i < 8; i++)
			{
				// Eight views are added, and each one's view and port both match the room's width
				// and height.
				GMRView newView = new GMRView();
				newView.wview = newView.wport = room.roomSettings.Width;
				newView.hview = newView.hport = room.roomSettings.Height;
				room.views.Add(newView);
			}

			if (settings.Room_AddDefaultLayers)
			{
				GMRBackgroundLayer backgroundLayer = new GMRBackgroundLayer();
				backgroundLayer.name = kDefaultRoomBackgroundLayerName;
				backgroundLayer.depth = 100;
				backgroundLayer.colour = settings.Room_DefaultBackgroundColour.Value;
				backgroundLayer.parent = room;
				GMRInstanceLayer instanceLayer = new GMRInstanceLayer();
				instanceLayer.name = kDefaultRoomInstanceLayerName;
				instanceLayer.parent = room;
				// Grid spacing is read directly from the room editor's grid preferences, so a new
				// instance layer matches the editor grid.
				instanceLayer.gridX = PreferencesManager.Get<int>("cloud.Room Editor.Grid Settings.XSpacing", false);
				instanceLayer.gridY = PreferencesManager.Get<int>("cloud.Room Editor.Grid Settings.YSpacing", false);
				// Preference is on, add Background
				room.layers.Add(instanceLayer);
				// The instance layer is added before the background layer, so the room lists them
				// in that order, and each layer is finalised only after it is in the list.
				room.layers.Add(backgroundLayer);
				instanceLayer.Finalise();
				backgroundLayer.Finalise();
			}

			return room;
		}

		private static ResourceBase AnimCurve()
		{
			GMAnimCurve curve = new GMAnimCurve();
			GMAnimCurveChannel channel = new GMAnimCurveChannel();
			// The first channel takes the first default colour and a name formatted from the
			// localised template with "1".
			channel.colour = curve.DefaultChannelColours[0];
			var channelDefaultName = Language.GetString("AnimCurve_DefaultChannelName");
			channel.name = string.Format(channelDefaultName, "1");
			channel.points = new ResourceList<CurvePoint>()
			{
				new CurvePoint(0.0f,0.0f, -0.1f,0.0f, 0.1f,0.0f),
				new CurvePoint(1.0f,0.0f, -0.1f,0.0f, 0.1f,0.0f)
			};
			curve.AddChannel(channel, -1);
			return curve;
		}

		private static ResourceBase TileSet()
		{
			return new GMTileSet() { textureGroupId = ProjectManager.Current.TextureGroups.FirstOrDefault() };
		}

		private static ResourceBase Sequence()
		{
			GMSequence sequence = new GMSequence();
			var settings = PreferencesManager.Get<ResourceSettings>();
			// Backdrop visibility and size come from resource preferences.
			sequence.showBackdrop = settings.DefaultShowBackdrop;
			sequence.backdropWidth = settings.DefaultBackdropWidth;
			sequence.backdropHeight = settings.DefaultBackdropHeight;
			return sequence;
		}

		private static ResourceBase Font()
		{
			// Fonts start as Arial at size 12 with two character ranges, plus the project's first
			// texture group.
			GMFont font = new GMFont()
			{
				fontName = "Arial",
				size = 12,
				ranges = { new FontRange(32, 127), new FontRange(9647, 9647) },
				textureGroupId = ProjectManager.Current.TextureGroups.FirstOrDefault(),
			};
			return font;
		}

		private static ResourceBase ParticleSystem()
		{
			GMParticleSystem system = new GMParticleSystem();
			// A new particle system starts with one emitter named "Emitter".
			system.AddEmitter("Emitter", 0);
			return system;
		}
	}
}
