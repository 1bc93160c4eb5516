using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;

namespace SolbeTec.User
{
	/// <summary>
	/// The build target the user has chosen (platform, runtime, device), which platforms the
	/// user's licence allows, and the target saved with the project layout.
	/// </summary>
	public static class TargetManager
	{
		private const string ATTR_PLATFORM = "TargetPlatform";
		private const string ATTR_RUNTIME = "TargetRuntime";
		private const string ATTR_DEVICE = "TargetDevice";

		public static string Platform { get; private set; } = TestPlatform_Actual;
		public static string Runtime { get; private set; } = "VM";
		public static string Device { get; private set; } = "";

		/// <summary>
		/// The platform name of the desktop the IDE runs on, which the "Test" target stands for.
		/// </summary>
		public static string TestPlatform_Actual
		{
			get
			{
				switch (global::Core.CoreOS.System.Platform.OSType)
				{
					case global::Core.CoreOS.System.OSType.MacOS: return "Mac";
					case global::Core.CoreOS.System.OSType.Linux: return "Linux";
					default: return "Windows";
				}
			}
		}

		public static string LocalisedPlatform => Language.GetString("Platform_" + Platform);

		/// <summary>
		/// The platforms (and platform modules) the current user's validated licence lists;
		/// empty without one.
		/// </summary>
		public static List<string> UserAllowedPlatforms { get; private set; } = new List<string>();

		/// <summary>
		/// Every target platform the IDE knows (the runtime targets table).
		/// </summary>
		public static List<string> AllPlatforms => global::A.RuntimeTargets.GetTargetPlatforms();

		public static WeakEventStruct<Action> OnTargetChanged = new WeakEventStruct<Action>();
		public static WeakEventStruct<Action> OnTargetInstalled = new WeakEventStruct<Action>();

		/// <summary>
		/// Sets the target; a null or empty part keeps its current value. Listeners of
		/// OnTargetChanged hear of a change.
		/// </summary>
		public static void SetTarget(string _platform, string _runtime, string _device)
		{
			string platform = string.IsNullOrEmpty(_platform) ? Platform : _platform;
			string runtime = string.IsNullOrEmpty(_runtime) ? Runtime : _runtime;
			string device = _device ?? Device;
			if (platform == Platform && runtime == Runtime && device == Device)
				return;

			Platform = platform;
			Runtime = runtime;
			Device = device;
			if (OnTargetChanged.HasListeners)
				OnTargetChanged.Throw();
		}

		/// <summary>
		/// Reads the allowed platforms again from the current user's licence.
		/// </summary>
		public static void CalcUserAllowedPlatforms()
		{
			var license = IDE.UserManager?.GetCurrentUser()?.License;
			UserAllowedPlatforms = license != null && license.Validated ? license.GetModules().ToList() : new List<string>();
		}

		/// <summary>
		/// Project layout save: the target goes into the project node.
		/// </summary>
		public static void TargetManager_SaveTargetInfo(XmlElement _rootNode)
		{
			_rootNode.SetAttribute(ATTR_PLATFORM, Platform ?? "");
			_rootNode.SetAttribute(ATTR_RUNTIME, Runtime ?? "");
			_rootNode.SetAttribute(ATTR_DEVICE, Device ?? "");
		}

		/// <summary>
		/// Project layout load: the target saved in the project node, where there is one.
		/// </summary>
		public static void TargetManager_LoadTargetInfo(XmlElement _rootNode)
		{
			if (_rootNode == null || !_rootNode.HasAttribute(ATTR_PLATFORM))
				return;
			SetTarget(_rootNode.GetAttribute(ATTR_PLATFORM), _rootNode.GetAttribute(ATTR_RUNTIME), _rootNode.GetAttribute(ATTR_DEVICE));
		}
	}
}
