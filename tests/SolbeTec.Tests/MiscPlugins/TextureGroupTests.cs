using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.CorePluginsTests;
using Xunit;

namespace SolbeTec.Tests.MiscPlugins
{
	[Collection("CoreOS SDL")]
	public class TextureGroupTests
	{
		// The texture groups' window (manage_texture_groups): its add button makes a group; the asset
		// explorer its explorer button opens puts the sprite picked there in it (the project's spr_enemy,
		// in its second row below spr_apple), and its tree lists it.
		[Fact]
		public void ATextureGroupMadeAndASpritePutInIt()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				// this part's styles (the size of the explorer's items), as the skin's bundle gives them
				string styles = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Styles", "MiscProject.json");
				StyleManager.Load(styles).wait();
				try
				{
					// IDE.Initialise's shortcut manager (the explorer's list reads held hotkeys), once per process
					if (KeyboardShortcutManager.CurrentCombo == null)
						KeyboardShortcutManager.Initialize();
					misc.Project.Project.AddResource(new GMSprite { name = "spr_apple" });
					// the workspace the window opens in
					misc.Desk.Manager.OpenLocalisedWorkspaceTab("TextureGroups_Title");
					Command.execute("manage_texture_groups");
					misc.Pump(() => misc.Find<Button>("btn_addnew") != null);
					misc.Click(misc.Find<Button>("btn_addnew"));
					GMTextureGroup group = misc.Project.Project.TextureGroups.Single(_g => _g.name == "texgroup");

					misc.Click(misc.Find<Button>("btn_explorer"));
					GMSprite sprite = ResourcesHelper.RetrieveResourceListByType<GMSprite>().Single(_s => _s.name == "spr_enemy");
					var items = new List<GUIBase>();
					misc.Pump(() => { items.Clear(); misc.Details.OnTopWindowList.Concat(misc.Details.WindowList).ToList().ForEach(_w => _w.FindGadgets(typeof(ListViewItem), items, true, true)); return items.Count > 1 && items.Any(_i => _i.Tag == sprite); });
					misc.Click(items.First(_i => _i.Tag == sprite));

					Assert.True(items.First(_i => _i.Tag == sprite).AbsoluteContentRect.y > items.Min(_i => _i.AbsoluteContentRect.y));
					Assert.Same(group, sprite.textureGroupId);
					var sprites = misc.Find<TreeViewNode>("node_sprites");
					misc.Pump(() => sprites.Nodes.Any(_n => _n.Tag == sprite));
				}
				finally { StyleManager.Unload(styles).wait(); }
			});
		}

		// The project layout saved with the texture or audio groups' window open on a group made there: its windows closed and
		// the layout loaded back, the window reopens.
		[Theory]
		[InlineData("manage_texture_groups")]
		[InlineData("manage_audio_groups")]
		public void AGroupsWindowInTheSavedProjectLayoutReopensWhenTheLayoutIsLoaded(string _command)
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string styles = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Styles", "MiscProject.json");
				StyleManager.Load(styles).wait();
				try
				{
					if (KeyboardShortcutManager.CurrentCombo == null)
						KeyboardShortcutManager.Initialize();
					var create = Command.GetCommands()["ide_loaded"].Single(_f => _f.description == "Create the project layout management module");
					typeof(Command).GetMethod("CreateModule", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { create, new object[0], null });
					misc.Desk.Manager.OpenLocalisedWorkspaceTab("TextureGroups_Title");
					Command.execute(_command);
					misc.Pump(() => misc.Find<Button>("btn_addnew") != null);
					misc.Click(misc.Find<Button>("btn_addnew"));

					ProjectJobsTests.WithPickedFile(Path.Combine(misc.Dir, "layout.xml"), () =>
					{
						Command.execute("save_project_layout");
						Command.execute("close_project_layout");
						misc.Pump(() => misc.Find<Button>("btn_addnew") == null);

						Command.execute("load_project_layout");
					});
					misc.Pump(() => misc.Find<Button>("btn_addnew") != null);
				}
				finally { StyleManager.Unload(styles).wait(); }
			});
		}

		// The audio groups' window (manage_audio_groups) opens; a group its add button makes takes
		// the sound picked in the asset explorer, and the sound is saved in it.
		[Fact]
		public void AnAudioGroupMadeAndASoundPutInItIsSaved()
		{
			ProjectJobsTests.WithMisc(misc =>
			{
				string styles = Path.Combine(PluginManagerLoadTests.IdeOutput, "Plugins", "Skin", "Dark", "Styles", "MiscProject.json");
				StyleManager.Load(styles).wait();
				try
				{
					if (KeyboardShortcutManager.CurrentCombo == null)
						KeyboardShortcutManager.Initialize();
					var sound = new GMSound { name = "snd_bell" };
					misc.Project.Project.AddResource(sound);
					misc.Desk.Manager.OpenLocalisedWorkspaceTab("AudioGroups_Title");
					Command.execute("manage_audio_groups");
					misc.Pump(() => misc.Find<Button>("btn_addnew") != null);
					misc.Click(misc.Find<Button>("btn_addnew"));
					GMAudioGroup group = misc.Project.Project.AudioGroups.Last();

					misc.Click(misc.Find<Button>("btn_explorer"));
					var items = new List<GUIBase>();
					misc.Pump(() => { items.Clear(); misc.Details.OnTopWindowList.Concat(misc.Details.WindowList).ToList().ForEach(_w => _w.FindGadgets(typeof(ListViewItem), items, true, true)); return items.Any(_i => _i.Tag == sound); });
					misc.Click(items.First(_i => _i.Tag == sound));
					Assert.Same(group, sound.audioGroupId);

					SolbeTec.IDE.SaveSelectedResources(new List<ResourceBase> { sound });
					Assert.Contains("\"" + group.name + "\"", File.ReadAllText(Path.Combine(misc.Project.Dir, "sounds", "snd_bell", "snd_bell.yy")));
				}
				finally { StyleManager.Unload(styles).wait(); }
			});
		}
	}
}
