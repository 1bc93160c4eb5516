/*
 * Defines NoteModel with its controller and view over ModelBase, written the way the generated
 * models are, and uses it along with a few generated models to pin down ModelBase's rules. The
 * covered paths are notifications from a controller write to the model, controller and view;
 * writes refused on locked or deleted models; per-config values with fallback to the base; list
 * deltas; JSON and delta round trips; upgrades on Finalise; cloning; the config tree; and
 * BuildVersion. Each test instance owns a fresh ModelManager, while ConfigTree and
 * ModelBase.FindModel are reached statically.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using Xunit;

namespace SolbeTec.Tests.MVC
{
	// A model written the way the generated GM*_Model classes are, over ModelBase.
	[DataContract]
	public class NoteModel : ModelBase
	{
		/// <summary>
		/// Starting values of a new note; 10 is what the locked and deleted test expects to survive
		/// refused writes.
		/// </summary>
		private int m_size = 10;
		private string m_title = "";

		/// <summary>
		/// Both of these constructors name the model and mark it as layout 1.1; the cloning
		/// constructor sets neither itself.
		/// </summary>
		public NoteModel() { m_modelName = "Note"; m_mvcversion = MVCVersion.Parse("1.1"); }
		public NoteModel(Guid _id, ModelManager _mm) : base(_id, _mm) { m_modelName = "Note"; m_mvcversion = MVCVersion.Parse("1.1"); }
		public NoteModel(Guid _id, ModelManager _mm, NoteModel _clone) : base(_id, _mm, _clone) { }

		/// <summary>
		/// controller and view are created on first use and hide the base members with typed
		/// versions.
		/// </summary>
		public new NoteController controller { get { if (m_controller == null) CreateController(); return (NoteController)m_controller; } }
		public new NoteView view { get { if (m_view == null) CreateView(); return (NoteView)m_view; } }

		/// <summary>
		/// Configurable marks size as a per-config value; title carries no such mark.
		/// </summary>
		[DataMember, Configurable("size")]
		public int size
		{
			// Reads through GetConfigProperty with m_size as the fallback, so under a pushed
			// config a stored value can stand in for the field.
			get { return (int)GetConfigProperty("size", m_size); }
			// The write is dropped when the model is locked or deleted, or when the value equals
			// the current one. Only a real change is stored and raises OnChange, so setting the
			// same value twice notifies once.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, size)) { SetConfigProperty("size", value, ref m_size); Throw_OnChange("size"); } }
		}

		[DataMember]
		public string title
		{
			get { return (string)GetConfigProperty("title", m_title); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, title)) { SetConfigProperty("title", value, ref m_title); Throw_OnChange("title"); } }
		}

		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			NoteModel copy = _copyModel as NoteModel;
			// The fields are copied directly rather than through the setters, so no change events
			// fire for them whatever _sendEvents says.
			if (copy != null) { m_size = copy.m_size; m_title = copy.m_title; }
		}

		// Data of layout 1.0 held the title under "caption".
		public override void FixDeprecatedValues()
		{
			// Only data older than 1.1 that still has a caption is touched. The caption is parsed
			// from extension data into OldFormat and written through the title setter, and the
			// version is then raised so that a second call does nothing.
			if (MVCVersion < "1.1" && HasExtensionData("caption"))
			{
				title = ((OldFormat)ParseExtensionData(typeof(OldFormat), GetType())).caption;
				m_mvcversion = MVCVersion.Parse("1.1");
			}
		}

		[DataContract]
		public class OldFormat { [DataMember] public string caption; }

		protected override void CreateController() { m_controller = CreateAccess(typeof(NoteController)); }
		protected override void CreateView() { m_view = CreateAccess(typeof(NoteView)); }
	}

	public class NoteController : ControllerBase
	{
		private NoteModel objectModel { get { return (NoteModel)m_pObject; } }
		public NoteController(NoteModel _model) : base(_model) { }
		/// <summary>
		/// The controller checks locked itself and then writes through the model's setter, which
		/// checks again.
		/// </summary>
		public int size { get { return objectModel.size; } set { if (!objectModel.locked) objectModel.size = value; } }
	}

	public class NoteView : ViewBase
	{
		private NoteModel objectModel { get { return (NoteModel)m_pObject; } }
		public NoteView(NoteModel _model) : base(_model) { }
		/// <summary>
		/// The view only reads.
		/// </summary>
		public int size { get { return objectModel.size; } }
	}

	public class ModelTests
	{
		private readonly ModelManager m_manager = new ModelManager();

		/// <summary>
		/// Gives the model, controller or view a fresh OnChange event and records each change as
		/// sender type name plus property, e.g. "GMCurvePoint_View.x". The handler is handed back
		/// so the caller can keep it alive.
		/// </summary>
		private static List<string> Listen(IModelAccess _access, out ChangedEventCallback _handler)
		{
			List<string> heard = new List<string>();
			_handler = (_sender, _property) => heard.Add(_sender.GetType().Name + "." + _property);
			_access.OnChange = new WeakEvent<ChangedEventCallback>();
			_access.OnChange.DoEveryTime(_handler);
			return heard;
		}

		[Fact]
		public void ControllerSetNotifiesModelControllerAndViewAndViewReadsIt()
		{
			GMCurvePoint_Model point = m_manager.CreateObject<GMCurvePoint_Model>("GMCurvePoint");
			List<string> onModel = Listen(point, out var h1), onController = Listen(point.controller, out var h2), onView = Listen(point.view, out var h3);

			point.controller.x = 42;
			point.controller.x = 42; // equal value: no second notification

			// One real write gives exactly one entry on each of the three listeners, each tagged
			// with its own sender type, and marks the controller dirty.
			Assert.Equal(42, point.view.x);
			Assert.Equal(new[] { "GMCurvePoint_Model.x" }, onModel);
			Assert.Equal(new[] { "GMCurvePoint_Controller.x" }, onController);
			Assert.Equal(new[] { "GMCurvePoint_View.x" }, onView);
			Assert.True(point.controller.IsDirty());
			GC.KeepAlive(new object[] { h1, h2, h3 });
		}

		[Fact]
		public void LockedOrDeletedModelIgnoresWritesUntilRestored()
		{
			NoteModel model = m_manager.CreateObject<NoteModel>("Note");
			// While locked, the controller's write is ignored and size keeps its default of 10.
			model.controller.locked = true;
			model.controller.size = 5;
			Assert.Equal(10, model.size);

			model.controller.locked = false;
			// After Delete, even a direct write on the model is dropped.
			model.controller.Delete();
			model.size = 6;
			Assert.True(model.view.deleted);
			Assert.Equal(10, model.size);

			// Restore clears the deleted state, so the next write takes effect.
			model.Restore(null);
			model.size = 7;
			Assert.Equal(7, model.size);
		}

		[Fact]
		public void ConfigValueDiffersPerConfigAndFallsBackToDefault()
		{
			GMExtensionOption_Model option = m_manager.CreateObject<GMExtensionOption_Model>("GMExtensionOption");
			GMExtensionOption_Controller controller = option.controller;
			// Under Release, value is stored for that config, but name is not configurable, so the
			// name write lands in the base and every config sees it.
			controller.PushConfig("Release");
			controller.value = "on";
			controller.name = "not_configurable";
			// PopConfig returns true when a pushed config was popped and false once nothing is
			// left to pop, as the extra pop below shows.
			Assert.True(controller.PopConfig());

			controller.PushConfig("Debug");
			// A config with no value of its own shows the base "default".
			Assert.Equal("default", option.view.value);
			controller.value = "off";
			controller.PopConfig();

			// Back at the base, Debug's "off" is not visible.
			Assert.Equal("default", option.view.value);
			Assert.Equal("not_configurable", option.view.name);
			controller.PushConfig("Release");
			Assert.Equal("on", option.view.value);
			controller.PopConfig();
			Assert.False(controller.PopConfig());

			// The saved deltas are keyed by config name and then by model id, and both configs'
			// values are there.
			var saved = controller.GetConfigDeltasForSave();
			Assert.Equal("on", saved["Release"][option.id].AsDictionary()["value"]);
			Assert.Equal("off", saved["Debug"][option.id].AsDictionary()["value"]);
		}

		[Fact]
		public void ConfigListChangesApplyOnPushAndRevertOnPop()
		{
			List<string> list = new List<string> { "a", "b" };
			ConfigDelta delta = new ConfigDelta("Release", typeof(NoteModel));
			// This first call comes before anything is recorded; the Add that follows stands for
			// an edit made while the config is pushed.
			delta.RestoreListChanges(list, "files");
			list.Add("c");
			// EnumerateListChanges records the added c and takes it back out, as a pop would,
			// leaving a and b. The next RestoreListChanges puts c back, as a push would, and files
			// counts as an active property.
			delta.EnumerateListChanges(list, "files");
			Assert.Equal(new[] { "a", "b" }, list);

			delta.RestoreListChanges(list, "files");
			Assert.Equal(new[] { "a", "b", "c" }, list);
			Assert.Contains("files", delta.ActiveProperties());
		}

		[Fact]
		public void ModelSavedAndLoadedKeepsValuesAndDeltaRoundTrips()
		{
			NoteModel model = m_manager.CreateObject<NoteModel>("Note");
			model.size = 33;
			model.title = "shopping";

			// A JSON round trip keeps the id, both property values and the mvc version string.
			NoteModel loaded = JsonConvert.DeserializeObject<NoteModel>(JsonConvert.SerializeObject(model));
			Assert.Equal(model.id, loaded.id);
			Assert.Equal(33, loaded.size);
			Assert.Equal("shopping", loaded.title);
			Assert.Equal("1.1", loaded.mvcVersion);

			// A delta holding size 12 survives Serialize and Deserialize against the model.
			ConfigDelta delta = new ConfigDelta("undo", typeof(NoteModel));
			delta.SetProperty("size", 12);
			ConfigDelta back = new ConfigDelta("undo", typeof(NoteModel));
			back.Deserialize(delta.Serialize(), model);
			Assert.Equal(12, back.AsDictionary()["size"]);
		}

		[Fact]
		public void OlderVersionDataUpgradesOnFinalise()
		{
			// caption is not a member of NoteModel, so it stays as extension data until Finalise;
			// FixDeprecatedValues above then turns it into title and raises the version.
			NoteModel loaded = JsonConvert.DeserializeObject<NoteModel>("{\"id\":\"" + Guid.NewGuid() + "\",\"mvc\":\"1.0\",\"caption\":\"old title\",\"size\":3}");
			Assert.True(loaded.MVCVersion < "1.1");
			loaded.Finalise();
			Assert.Equal("old title", loaded.title);
			Assert.Equal(3, loaded.size);
			Assert.True(loaded.MVCVersion >= MVCVersion.Parse("1.1"));
		}

		[Fact]
		public void CloneIsRegisteredWithNewIdAndOwnValues()
		{
			NoteModel model = m_manager.CreateObject<NoteModel>("Note");
			model.size = 4;
			// The clone gets a new id and is registered in the same manager. The original stays
			// findable through the static ModelBase.FindModel, and the clone's write leaves the
			// original at 4.
			NoteModel clone = (NoteModel)model.Clone();
			clone.size = 5;

			Assert.NotEqual(model.id, clone.id);
			Assert.Same(clone, m_manager.FindObject<NoteModel>(clone.id));
			Assert.Same(model, ModelBase.FindModel(model.id));
			Assert.Equal(4, model.size);

			// Destroy takes the clone out of the manager.
			clone.Destroy();
			Assert.False(m_manager.IsObjectRegistered(clone.id));
		}

		[Fact]
		public void ConfigTreeStacksMergesIntoParentAndRefusesBadNames()
		{
			// ConfigTree is static, so the configs added here live beyond this test and are
			// deleted again at its end.
			Assert.Equal(eConfigTreeResult.OK, ConfigTree.AddConfig("Mobile", null));
			Assert.Equal(eConfigTreeResult.OK, ConfigTree.AddConfig("MobileDemo", "Mobile"));
			// Duplicate names, the reserved Default, names with a space and parents that don't
			// exist are each refused with their own result.
			Assert.Equal(eConfigTreeResult.DuplicateEntry, ConfigTree.AddConfig("Mobile", "default"));
			Assert.Equal(eConfigTreeResult.ConfigNameReserved, ConfigTree.AddConfig("Default", null));
			Assert.Equal(eConfigTreeResult.ConfigNameInvalid, ConfigTree.AddConfig("bad name", null));
			Assert.Equal(eConfigTreeResult.ConfigDoesNotExist, ConfigTree.AddConfig("Orphan", "Nowhere"));
			// A config's stack runs from itself through its parents down to "default".
			Assert.Equal(new[] { "MobileDemo", "Mobile", "default" }, ConfigTree.GetConfigStack("MobileDemo").ToArray());

			GMExtensionOption_Model model = m_manager.CreateObject<GMExtensionOption_Model>("GMExtensionOption");
			model.PushConfig("MobileDemo");
			model.copyToTargets = 5;
			model.PopConfig();
			// Merging MobileDemo into Mobile removes MobileDemo and carries its value of 5 over to
			// Mobile.
			Assert.Equal(eConfigTreeResult.OK, ConfigTree.MergeConfigs("MobileDemo", "Mobile"));

			Assert.DoesNotContain("MobileDemo", ConfigTree.GetAvailableConfigs());
			model.PushConfig("Mobile");
			Assert.Equal(5, model.copyToTargets);
			model.PopConfig();

			// Deleting Mobile leaves only default and drops Mobile's delta from the model.
			ConfigTree.DeleteConfig("Mobile");
			Assert.Equal(new[] { "default" }, ConfigTree.GetAvailableConfigs());
			Assert.False(model.ConfigDeltas.ContainsKey("Mobile"));
		}

		[Fact]
		public void BuildVersionParsesComparesAndIncrements()
		{
			BuildVersion current = new BuildVersion("1.2.3", 4);
			BuildVersion next = new BuildVersion(current);
			next.Increment();
			Assert.Equal("1.2.3.1", next.ToString());
			Assert.True(next > current);
			// A version of "0" counts as zero.
			Assert.True(new BuildVersion("0", 3).IsZero);
			// With majorminorbuild_only set, ToString leaves out the fourth part.
			next.majorminorbuild_only = true;
			Assert.Equal("1.2.3", next.ToString());
		}
	}
}
