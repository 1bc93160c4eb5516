/*
 * Exercises the generated GM*_Model classes through the shared SolbeTec.IDE.ModelManager. An
 * MVCUndoAction snapshots the writes made between SetDomainObjects and StoreState, then replays
 * them on Undo and Redo, and CommitChanges makes a deletion final. JSON saving keeps base values
 * in the model and per-config values in separate delta strings, and the test gives a loaded model
 * those deltas before it calls Finalise. Finalise also upgrades data written at mvc layout 1.0.
 * Each test destroys what it creates.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using Xunit;

namespace SolbeTec.Tests.MVC
{
	// The jobs of the model layer on the generated GM*_Model classes themselves (ModelTests.cs
	// covers ModelBase's own rules on a model written like them).
	public class FormatModelTests
	{
		[Fact]
		public void PropertyChangeThroughControllerIsUndoneAndRedone()
		{
			GMCurvePoint_Model point = SolbeTec.IDE.ModelManager.CreateObject<GMCurvePoint_Model>("GMCurvePoint");
			point.controller.x = 1;

			// The action is bound before the writes, so Undo returns x to 1, the value present at
			// SetDomainObjects. StoreState fixes 7, the last write before it, as the Redo value.
			MVCUndoAction action = new MVCUndoAction();
			action.SetDomainObjects(point.controller);
			point.controller.x = 5;
			point.controller.x = 7;
			action.Context = new UndoContext();
			action.StoreState();
			Assert.True(action.HasChanges());
			point.controller.x = 9; // after the action: no longer recorded

			List<string> heard = new List<string>();
			ChangedEventCallback handler = (_sender, _property) => heard.Add(_property);
			// The listener is attached only after StoreState, so heard collects just the two
			// restores: one "x" for Undo and one for Redo.
			point.view.OnChange = new WeakEvent<ChangedEventCallback>();
			point.view.OnChange.DoEveryTime(handler);

			action.RestoreState(eRestoreType.Undo);
			Assert.Equal(1, point.view.x);
			action.RestoreState(eRestoreType.Redo);
			Assert.Equal(7, point.view.x);
			Assert.Equal(new[] { "x", "x" }, heard);
			// Keeps the handler reachable until the asserts are done, since the WeakEvent
			// subscription would otherwise be its only holder.
			GC.KeepAlive(handler);
			point.Destroy();
		}

		[Fact]
		public void SubModelRemovedAndDeletedComesBackOnUndoAndGoesAgainOnRedo()
		{
			GMExtensionFile_Model file = SolbeTec.IDE.ModelManager.CreateObject<GMExtensionFile_Model>("GMExtensionFile");
			GMExtensionFunction_Model function = SolbeTec.IDE.ModelManager.CreateObject<GMExtensionFunction_Model>("GMExtensionFunction");
			file.functions = new List<GMExtensionFunction_Model> { function };

			MVCUndoAction action = new MVCUndoAction();
			// The array mixes a non-model entry with the model; file is still restored below.
			action.SetDomainObjects(new object[] { file, "not a model" });
			// Both the delete and the list change fall between SetDomainObjects and StoreState, so
			// Undo reverses both and Redo repeats both.
			function.Delete();
			file.functions = new List<GMExtensionFunction_Model>();
			action.Context = new UndoContext();
			action.StoreState();

			action.RestoreState(eRestoreType.Undo);
			Assert.Same(function, Assert.Single(file.functions));
			Assert.False(function.deleted);
			action.RestoreState(eRestoreType.Redo);
			Assert.Empty(file.functions);
			Assert.True(function.deleted);

			// Committing after a Redo that left the function deleted unregisters it from the
			// manager, so only file is destroyed afterwards.
			action.CommitChanges();
			Assert.False(SolbeTec.IDE.ModelManager.IsObjectRegistered(function.id));
			file.Destroy();
		}

		[Fact]
		public void UndoActionRefusesBadTargetsAndACancelledOneKeepsNothing()
		{
			GMCurvePoint_Model point = SolbeTec.IDE.ModelManager.CreateObject<GMCurvePoint_Model>("GMCurvePoint");
			// A bare int is refused as a domain object with ArgumentException.
			Assert.Throws<ArgumentException>(() => new MVCUndoAction().SetDomainObjects(3));

			MVCUndoAction action = new MVCUndoAction();
			action.SetDomainObjects(point);
			point.x = 2;
			Assert.Throws<NullReferenceException>(() => action.StoreState()); // no context yet
			// Cancel while the action is still being created throws away the pending write, so
			// HasChanges is false.
			action.Cancel();
			Assert.False(action.HasChanges());
			Assert.Throws<NotSupportedException>(() => action.Cancel()); // no longer creating
			point.Destroy();
		}

		[Fact]
		public void ExtensionFileSavedAndLoadedKeepsValuesPerConfig()
		{
			GMExtensionFile_Model file = SolbeTec.IDE.ModelManager.CreateObject<GMExtensionFile_Model>("GMExtensionFile");
			file.controller.kind = 4;
			file.controller.init = "ext_init";
			file.controller.uncompress = true;
			file.copyToTargets = 7;
			// copyToTargets is written as 7 in the base config and as 9 under Release; the other
			// three fields are set only in the base.
			file.PushConfig("Release");
			file.copyToTargets = 9;
			file.PopConfig();

			// The JSON carries the base values. The per-config values are taken separately as one
			// serialized delta string per config name, looked up by this file's id.
			string json = JsonConvert.SerializeObject(file);
			Dictionary<string, string> deltas = new Dictionary<string, string>();
			foreach (var config in file.GetConfigDeltasForSave())
			{
				deltas[config.Key] = config.Value[file.id].Serialize();
			}
			// The source is destroyed before loading, so everything checked below can only come
			// from the JSON and the delta strings.
			file.Destroy();

			GMExtensionFile_Model loaded = JsonConvert.DeserializeObject<GMExtensionFile_Model>(json);
			foreach (var config in deltas)
			{
				// Each delta is rebuilt for its config name and the model type, filled from its
				// string against the loaded model, and attached before Finalise.
				ConfigDelta delta = new ConfigDelta(config.Key, typeof(GMExtensionFile_Model));
				delta.Deserialize(config.Value, loaded);
				loaded.SetConfigDelta(delta);
			}
			loaded.Finalise();

			Assert.Equal(file.id, loaded.id);
			Assert.Equal(4, loaded.view.kind);
			Assert.Equal("ext_init", loaded.view.init);
			Assert.True(loaded.view.uncompress);
			Assert.Equal(7, loaded.view.copyToTargets);
			// Pushing Release shows the delta's 9; popping returns to the base 7.
			loaded.controller.PushConfig("Release");
			Assert.Equal(9, loaded.view.copyToTargets);
			loaded.controller.PopConfig();
		}

		[Fact]
		public void OlderSpriteFrameImagesUpgradeToBitmaps()
		{
			Guid frameId = Guid.NewGuid(), imageId = Guid.NewGuid(), layerId = Guid.NewGuid();
			// The JSON claims layout 1.0 and lists one image with only id, FrameId and LayerId.
			// Finalise is expected to replace it with a GMSpriteBitmap_Model that keeps those
			// three values.
			string json = "{\"id\":\"" + frameId + "\",\"mvc\":\"1.0\",\"images\":[{\"id\":\"" + imageId
				+ "\",\"FrameId\":\"" + frameId + "\",\"LayerId\":\"" + layerId + "\"}]}";
			GMSpriteFrame_Model frame = JsonConvert.DeserializeObject<GMSpriteFrame_Model>(json);
			SolbeTec.IDE.ModelManager.RegisterObject(frame);
			Assert.True(frame.MVCVersion < "1.1");

			frame.Finalise();

			GMSpriteBitmap_Model bitmap = Assert.IsType<GMSpriteBitmap_Model>(Assert.Single(frame.images));
			Assert.Equal(imageId, bitmap.id);
			Assert.Equal(frameId, bitmap.FrameId);
			Assert.Equal(layerId, bitmap.LayerId);
			// The new bitmap is registered under the old image's id, so a lookup by that id finds
			// it; it is destroyed on its own below.
			Assert.Same(bitmap, SolbeTec.IDE.ModelManager.FindObject<GMSpriteBitmap_Model>(imageId));
			frame.Destroy();
			bitmap.Destroy();
		}

		[Fact]
		public void CurrentSpriteFrameKeepsItsImagesOnFinalise()
		{
			Guid frameId = Guid.NewGuid(), imageId = Guid.NewGuid();
			// At layout 1.1 the same data is left alone, so the very same image object stays in
			// the list after Finalise.
			string json = "{\"id\":\"" + frameId + "\",\"mvc\":\"1.1\",\"images\":[{\"id\":\"" + imageId
				+ "\",\"FrameId\":\"" + frameId + "\"}]}";
			GMSpriteFrame_Model frame = JsonConvert.DeserializeObject<GMSpriteFrame_Model>(json);
			SolbeTec.IDE.ModelManager.RegisterObject(frame);
			GMSpriteImage_Model image = Assert.Single(frame.images);

			frame.Finalise();

			Assert.Same(image, Assert.Single(frame.images));
			frame.Destroy();
		}

		[Fact]
		public void CopiedCurveRelaysChangesOfItsOwnChannels()
		{
			GMAnimCurve_Model source = SolbeTec.IDE.ModelManager.CreateObject<GMAnimCurve_Model>("GMAnimCurve");
			GMAnimCurveChannel_Model channel = SolbeTec.IDE.ModelManager.CreateObject<GMAnimCurveChannel_Model>("GMAnimCurveChannel");
			source.channels = new List<GMAnimCurveChannel_Model> { channel };
			GMAnimCurve_Model copy = SolbeTec.IDE.ModelManager.CreateObject<GMAnimCurve_Model>("GMAnimCurve");
			// Copy gives copy its own channel objects rather than sharing source's, as the NotSame
			// check below shows.
			copy.Copy(source);

			List<string> heard = new List<string>();
			ChangedEventCallback handler = (_sender, _property) => heard.Add(_property);
			copy.OnChange = new WeakEvent<ChangedEventCallback>();
			copy.OnChange.DoEveryTime(handler);
			Assert.NotSame(channel, Assert.Single(copy.channels));
			// A write on the copied channel reaches copy's listeners as "channels.iterations", the
			// list name joined to the channel's property name.
			copy.channels[0].iterations = 5;

			Assert.Contains("channels.iterations", heard);
			GC.KeepAlive(handler);
			copy.Destroy();
			source.Destroy();
		}

		[Fact]
		public void OlderExtensionFileConfigOptionsBecomePerConfigTargets()
		{
			// Layout 1.0 kept targets in ConfigOptions. After Finalise the Default entry becomes
			// the base copyToTargets (3), and the Release entry becomes that config's value (12).
			GMExtensionFile_Model file = JsonConvert.DeserializeObject<GMExtensionFile_Model>(
				"{\"id\":\"" + Guid.NewGuid() + "\",\"mvc\":\"1.0\",\"ConfigOptions\":{\"Default\":3,\"Release\":12}}");
			file.Finalise();

			Assert.Equal(3, file.copyToTargets);
			file.PushConfig("Release");
			Assert.Equal(12, file.copyToTargets);
			file.PopConfig();
		}
	}
}
