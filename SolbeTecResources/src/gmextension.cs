/*
 * Describes one extension resource of a project: its metadata, target flags, build flags,
 * injection snippets, option definitions, and child files and framework entries, each exposed as a
 * serialised property routed through the base class's value and change helpers. The three
 * code-injection properties hold tagged text blobs, and every read or write reparses the blob with
 * HtmlAgilityPack and copies each tag's contents into the older per-field properties (gradle,
 * manifest, plist, CocoaPods). After loading, PostDeserialise sets each child's parent and
 * converts older per-field values into the blobs once. It then loads per-extension option values
 * from a JSON file under the project's options/extensions folder, and Save writes that file back
 * before the base save. The class also acts as a container, so lookups, adds and removes reach its
 * files and framework entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HtmlAgilityPack;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMExtension : ResourceBase, IResourceContainer
	{
		#region Fields

		/// <summary>
		/// Folder names for per-platform source inside an extension.
		/// </summary>
		public const string			kExtAndroidSourceDir			= "AndroidSource";

		public const string			kExtIOSSourceDir				= "iOSSource";
		public const string			kExtIOSSourceFromMacDir			= "iOSSourceFromMac";

		public const string			kExtTVOSSourceDir				= "tvOSSource";
		public const string			kExtTVOSSourceFromMacDir		= "tvOSSourceFromMac";
		
		#region SERIALISED

		/// <summary>
		/// Backing fields below are read and written only through the DataMember properties further
		/// down, which pass them to the base class helpers.
		/// </summary>
		string						mOptionsFile					= "options.json";
		ResourceList<GMExtensionOption>	mOptions					= new ResourceList<GMExtensionOption>();

		bool						mExportToGame					= true; //used to be required
		/// <summary>
		/// Starts at -1, a long with every bit set.
		/// </summary>
		long						mSupportedTargets				= -1; //previously "targets"
		string						mVersion						= ""; //previously "version"

		string						mPackageId						= "";
		string						mProductId						= "";

		string						mAuthor							= "";
		/// <summary>
		/// Defaults to the local time at which the object is constructed.
		/// </summary>
		DateTime					mDate							= DateTime.Now;
		string						mLicense						= "";
		string						mDescription					= "";
		string						mHelpfile						= "";

		bool						mIosProps						= false;
		bool						mTvosProps						= false;
		bool						mAndroidProps					= false;
		bool						mHtml5Props						= false;

		string						mInstallDir						= "";
		
		ResourceList<GMExtensionFile>	mFiles						= new ResourceList<GMExtensionFile>();

		// gcc and jni are depricated and replaced by classname, iosdelegatename, androidclassname and sourcedir
		// gcc - The extension init class the GCC compiler will compile and link so your must overide its static constructor
		string						mClassname						= "";		// android, mac, ios & tvos: name the static class defined in the file added above that must have a static constructor
		/// <summary>
		/// No initialiser, so this and the next field stay null until assigned, unlike their
		/// neighbours, which start as "".
		/// </summary>
		string						mTvosclassname;								// AVAILABLE. DO NOT USE !
		string						mTvosdelegatename;							// AVAILABLE. DO NOT USE !
		string						mIosdelegatename				= "";		// a secondary static class defined in the file added above that must have a static constructor for adding UIApplicationDelegates to Apple's NS_APPLICATION_MAIN directly rather than GameMaker via UIApplicationMain(...)
		string						mAndroidclassname				= "";		// android only! DO NOT USE!
		string						mSourcedir						= "";		// android only! DO NOT USE!
		
		// mac/ios/tvos compile options
		string						mMacsourcedir					= "";       // Path within extension from where to compile: Needed because of relative paths during compile. DO NOT USE!
		string						mAndroidsourcedir				= "";		// android only! DO NOT USE!
		
		// mac/ios/tvos compile options
		string						mMaccompilerflags				= "";		// flags passed to the gcc compiler when compiling for Mac
		string						mTvosmaccompilerflags			= "";		// flags passed to the gcc compiler when compiling for Mac Catalyst. Use this for both tvOS and Mac Catalyst
		
		// mac/ios/tvos linker options
		string						mMaclinkerflags					= "";		// flags passed to the gcc linker when compiling for Mac
		string						mTvosmaclinkerflags				= "";		// flags passed to the gcc linker when compiling for Mac Catalyst. Use this for both tvOS and Mac Catalyst

		// ios/tvlos options
		string						mIosplistinject;							// AVAIL!! USE iosCodeInjection <YYIosPlist></YYIosPlist>

		// tvos options
		string						mTvosplistinject;							// AVAIL!! USE tvosCodeInjection <YYTvosPlist></YYTvosPlist>

		// android options


		#region Android specific injection
		// YY Added for new framework injection
		string						mAndroidinject;								// AVAIL!! USE androidCodeInjection 	<YYAndroidManifestApplicationInject></YYAndroidManifestApplicationInject>
		string						mAndroidmanifestinject;						// AVAIL!! USE androidCodeInjection 	<YYAndroidManifestManifestInject></YYAndroidManifestManifestInject>
		string						mAndroidactivityinject;						// AVAIL!! USE androidCodeInjection 	<YYAndroidManifestActivityInject></YYAndroidManifestActivityInject>
		string						mGradleinject;								// AVAIL!! USE androidCodeInjection 	<YYAndroidGradleDependencies></YYAndroidGradleDependencies>

		#endregion AndroidInjection
		/// <summary>
		/// Tagged blobs that hold the Android, iOS and tvOS injection text; the refresh methods
		/// parse them into the older per-field injection strings.
		/// </summary>
		string mAndroidCodeInjection = "";
		string mIosCodeInjection = "";
		string mTvosCodeInjection = "";
		/// <summary>
		/// Becomes true once the older per-field injection values have been folded into the blobs,
		/// so PostDeserialise converts only once per resource.
		/// </summary>
		bool mHasConvertedCodeInjection;

		/// <summary>
		/// Child lists; PostDeserialise gives each entry this extension as parent, and
		/// SetIChangeableOwners makes this the owner of each list.
		/// </summary>
		ResourceList<GMExtensionFrameworkEntry>	mIosSystemFrameworkEntries			= new ResourceList<GMExtensionFrameworkEntry>();
		ResourceList<GMExtensionFrameworkEntry>	mTvosSystemFrameworkEntries			= new ResourceList<GMExtensionFrameworkEntry>();
		ResourceList<GMExtensionFrameworkEntry>	mIosThirdPartyFrameworkEntries		= new ResourceList<GMExtensionFrameworkEntry>();
		ResourceList<GMExtensionFrameworkEntry>	mTvosThirdPartyFrameworkEntries		= new ResourceList<GMExtensionFrameworkEntry>();
		ResourceList<string>					mIncludedResources					= new ResourceList<string>();
		ResourceList<string>					mAndroidPermissions					= new ResourceList<string>();
		#endregion

		#region We make our own class defs

		[DataMember]
		public string					optionsFile
		{
			get { return GetValue<string>(mOptionsFile); }
			set { SetValueAndThrowChange<string>(value, ref mOptionsFile); }
		}

		[DataMember]
		public ResourceList<GMExtensionOption>			options
		{
			get { return GetValue<ResourceList<GMExtensionOption>>(mOptions); }
			// List-valued properties use the AlwaysThrowChange setter variant, while the scalar
			// properties use SetValueAndThrowChange.
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionOption>>(value, ref mOptions); }
		}
		#endregion

		[DataMember]
		public bool						exportToGame
		{
			get { return GetValue<bool>(mExportToGame); }
			set { SetValueAndThrowChange<bool>(value, ref mExportToGame); }
		}
		
		[DataMember]
		public long						supportedTargets
		{
			get { return GetValue<long>(mSupportedTargets); }
			set { SetValueAndThrowChange<long>(value, ref mSupportedTargets); }
		}

		[DataMember]
		public string					extensionVersion
		{
			get { return GetValue<string>(mVersion); }
			set { SetValueAndThrowChange<string>(value, ref mVersion); }
		}

		[DataMember]
		public string					packageId
		{
			get { return GetValue<string>(mPackageId); }
			set { SetValueAndThrowChange<string>(value, ref mPackageId); }
		}

		[DataMember]
		public string					productId
		{
			get { return GetValue<string>(mProductId); }
			set { SetValueAndThrowChange<string>(value, ref mProductId); }
		}

		[DataMember]
		public string					author
		{
			get { return GetValue<string>(mAuthor); }
			set { SetValueAndThrowChange<string>(value, ref mAuthor); }
		}

		[DataMember]
		public DateTime					date
		{
			get { return GetValue<DateTime>(mDate); }
			set { SetValueAndThrowChange<DateTime>(value, ref mDate); }
		}

		[DataMember]
		public string					license
		{
			get { return GetValue<string>(mLicense); }
			set { SetValueAndThrowChange<string>(value, ref mLicense); }
		}

		[DataMember]
		public string					description
		{
			get { return GetValue<string>(mDescription); }
			set { SetValueAndThrowChange<string>(value, ref mDescription); }
		}

		[DataMember]
		public string					helpfile
		{
			get { return GetValue<string>(mHelpfile); }
			set { SetValueAndThrowChange<string>(value, ref mHelpfile); }
		}

		[DataMember]
		public bool						iosProps
		{
			get { return GetValue<bool>(mIosProps); }
			set { SetValueAndThrowChange<bool>(value, ref mIosProps); }
		}

		[DataMember]
		public bool						tvosProps
		{
			get { return GetValue<bool>(mTvosProps); }
			set { SetValueAndThrowChange<bool>(value, ref mTvosProps); }
		}

		[DataMember]
		public bool						androidProps
		{
			get { return GetValue<bool>(mAndroidProps); }
			set { SetValueAndThrowChange<bool>(value, ref mAndroidProps); }
		}

		// the extension editor's HTML5 check box is bound to it
		[DataMember]
		public bool						html5Props
		{
			get { return GetValue<bool>(mHtml5Props); }
			set { SetValueAndThrowChange<bool>(value, ref mHtml5Props); }
		}

		[DataMember]
		public string					installdir
		{
			get { return GetValue<string>(mInstallDir); }
			set { SetValueAndThrowChange<string>(value, ref mInstallDir); }
		}
		
		/// <summary>
		/// Files are added and removed through AddResource and RemoveResource rather than edited in
		/// place.
		/// </summary>
		[DataMember]
		[InspectableReadOnly]
		public ResourceList<GMExtensionFile>		files
		{
			get { return GetValue<ResourceList<GMExtensionFile>>(mFiles); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionFile>>(value, ref mFiles); }
		}
		
		[DataMember]
		public string					classname
		{
			get { return GetValue<string>(mClassname); }
			set { SetValueAndThrowChange<string>(value, ref mClassname); }
		}

		[DataMember]
		public string					tvosclassname
		{
			get { return GetValue<string>(mTvosclassname); }
			set { SetValueAndThrowChange<string>(value, ref mTvosclassname); }
		}

		[DataMember]
		public string					tvosdelegatename
		{
			get { return GetValue<string>(mTvosdelegatename); }
			set { SetValueAndThrowChange<string>(value, ref mTvosdelegatename); }
		}
		
		[DataMember]
		public string					iosdelegatename
		{
			get { return GetValue<string>(mIosdelegatename); }
			set { SetValueAndThrowChange<string>(value, ref mIosdelegatename); }
		}

		[DataMember]
		public string					androidclassname
		{
			get { return GetValue<string>(mAndroidclassname); }
			set { SetValueAndThrowChange<string>(value, ref mAndroidclassname); }
		}
		
		[DataMember]
		public string					sourcedir
		{
			get { return GetValue<string>(mSourcedir); }
			set { SetValueAndThrowChange<string>(value, ref mSourcedir); }
		}
		
		[DataMember]
		public string					androidsourcedir
		{
			get { return GetValue<string>(mAndroidsourcedir); }
			set { SetValueAndThrowChange<string>(value, ref mAndroidsourcedir); }
		}

		[DataMember]
		public string					macsourcedir
		{
			get { return GetValue<string>(mMacsourcedir); }
			set { SetValueAndThrowChange<string>(value, ref mMacsourcedir); }
		}
		
		[DataMember]
		public string					maccompilerflags
		{
			get { return GetValue<string>(mMaccompilerflags); }
			set { SetValueAndThrowChange<string>(value, ref mMaccompilerflags); }
		}

		[DataMember]
		public string					tvosmaccompilerflags
		{
			get { return GetValue<string>(mTvosmaccompilerflags); }
			set { SetValueAndThrowChange<string>(value, ref mTvosmaccompilerflags); }
		}

		[DataMember]
		public string					maclinkerflags
		{
			get { return GetValue<string>(mMaclinkerflags); }
			set { SetValueAndThrowChange<string>(value, ref mMaclinkerflags); }
		}

		[DataMember]
		public string					tvosmaclinkerflags
		{
			get { return GetValue<string>(mTvosmaclinkerflags); }
			set { SetValueAndThrowChange<string>(value, ref mTvosmaclinkerflags); }
		}
		
		[DataMember]
		public string					iosplistinject
		{
			get { return GetValue<string>(mIosplistinject); }
			set { SetValueAndThrowChange<string>(value, ref mIosplistinject); }
		}

		[DataMember]
		public string					tvosplistinject
		{
			get { return GetValue<string>(mTvosplistinject); }
			set { SetValueAndThrowChange<string>(value, ref mTvosplistinject); }
		}

		[DataMember]
		public string					androidinject
		{
			get { return GetValue<string>(mAndroidinject); }
			set { SetValueAndThrowChange<string>(value, ref mAndroidinject); }
		}

		[DataMember]
		public string					androidmanifestinject
		{
			get { return GetValue<string>(mAndroidmanifestinject); }
			set { SetValueAndThrowChange<string>(value, ref mAndroidmanifestinject); }
		}
		
		[DataMember]
		public string					androidactivityinject
		{
			get { return GetValue<string>(mAndroidactivityinject); }
			set { SetValueAndThrowChange<string>(value, ref mAndroidactivityinject); }
		}
		
		[DataMember]
		public string					gradleinject
		{
			get { return GetValue<string>(mGradleinject); }
			set {	SetValueAndThrowChange<string>(value, ref mGradleinject); }
		}
		
		[DataMember]
		public string					androidcodeinjection
		{
			get 
			{ 
				// Reading has a side effect: every get reparses the blob and reassigns the four
				// Android injection properties through their setters.
				var cachedValue = GetConfigValue<string>(mAndroidCodeInjection);
				android_injection_vars_refresh(cachedValue);
				return cachedValue;
			}
			set 
			{ 
				// Stores the blob, then reparses it so the per-field properties match it
				// immediately.
				SetConfigValueAndThrowChange<string>(value, ref mAndroidCodeInjection);
				android_injection_vars_refresh(GetConfigValue<string>(mAndroidCodeInjection));
				// Outside the PostDeserialise conversion, and only on an active resource, any edit
				// counts as a converted blob, so the conversion is never run again over it.
				if (canConvertCodeInjection)
				{
					hasConvertedCodeInjection = true;
				}
			}
		}

		[DataMember]
		public bool						hasConvertedCodeInjection
		{
			get { return GetValue<bool>(mHasConvertedCodeInjection); }
			set { SetValueAndThrowChange<bool>(value, ref mHasConvertedCodeInjection); }
		}

		/// <summary>
		/// False while PostDeserialise is converting, so its own writes to the blob properties do
		/// not set the converted flag partway through.
		/// </summary>
		bool							canConvertCodeInjection => 
											State == ResourceState.Active && !isConvertingCodeInjection;

		bool							isConvertingCodeInjection;

		/// <summary>
		/// Parses the Android blob and copies each known tag into its legacy property; a tag that
		/// is missing or empty sets that property to "". If parsing throws, the error is written to
		/// the console and every property keeps its old value.
		/// </summary>
		private void android_injection_vars_refresh(string str)
		{
			var doc = new HtmlDocument();
			try
			{
				doc.LoadHtml(str);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Android Extension XML ERROR: " + ex.Message);
				return;
			}

			// Gradle dependencies are taken as inner text, while the three manifest snippets keep
			// their inner markup. For example, "<YYAndroidGradleDependencies>\r\nimplementation
			// 'a:b:1'\r\n</YYAndroidGradleDependencies>" gives "\r\nimplementation 'a:b:1'\r\n".
			gradleinject = XML_getvalue(doc, "YYAndroidGradleDependencies", true);
			androidactivityinject = XML_getvalue(doc, "YYAndroidManifestActivityInject", false);
			androidmanifestinject = XML_getvalue(doc, "YYAndroidManifestManifestInject", false);
			androidinject = XML_getvalue(doc, "YYAndroidManifestApplicationInject", false);
		}

		[DataMember]
		public string					ioscodeinjection
		{
			get 
			{ 
				// As with Android, each read reparses the blob and rewrites the iOS plist and
				// CocoaPods properties.
				var cachedValue = GetConfigValue<string>(mIosCodeInjection);
				ios_injection_vars_refresh(cachedValue);
				return cachedValue; 
			}
			set
			{
				SetConfigValueAndThrowChange<string>(value, ref mIosCodeInjection);
				ios_injection_vars_refresh(GetConfigValue<string>(mIosCodeInjection));
				if (canConvertCodeInjection)
				{
					hasConvertedCodeInjection = true;
				}
			}
		}
		
		/// <summary>
		/// Fills the iOS plist snippet as markup and both CocoaPods values as plain text; on a
		/// parse exception it logs and leaves them unchanged.
		/// </summary>
		private void ios_injection_vars_refresh(string str)
		{
			var doc = new HtmlDocument();
			try
			{
				doc.LoadHtml(str);
			}
			catch (Exception ex)
			{
				Console.WriteLine("iOS Extension XML ERROR: " + ex.Message);
				return;
			}

			iosplistinject		= XML_getvalue(doc, "YYIosPlist", false);

			iosCocoaPods			= XML_getvalue(doc, "YYIosCocoaPods", true);
			iosCocoaPodDependencies	= XML_getvalue(doc, "YYIosCocoaPodsDependencies", true);
		}

		[DataMember]
		public string					tvoscodeinjection
		{
			get 
			{
				// Each read reparses the tvOS blob and rewrites the tvOS plist and CocoaPods
				// properties.
				var cachedValue = GetConfigValue<string>(mTvosCodeInjection);
				tvos_injection_vars_refresh(cachedValue);
				return cachedValue; 
			}
			set
			{
				SetConfigValueAndThrowChange<string>(value, ref mTvosCodeInjection);
				tvos_injection_vars_refresh(GetConfigValue<string>(mTvosCodeInjection));
				if (canConvertCodeInjection)
				{
					hasConvertedCodeInjection = true;
				}
			}
		}
		
		/// <summary>
		/// Fills the tvOS plist snippet as markup and both CocoaPods values as plain text, keeping
		/// old values if parsing throws.
		/// </summary>
		private void tvos_injection_vars_refresh(string str)
		{
			var doc = new HtmlDocument();
			try
			{
				doc.LoadHtml(str);
			}
			catch (Exception ex)
			{
				Console.WriteLine("iOS Extension XML ERROR: " + ex.Message);
				return;
			}

			tvosplistinject			= XML_getvalue(doc, "YYTvosPlist", false);

			tvosCocoaPods			= XML_getvalue(doc, "YYTvosCocoaPods", true);
			tvosCocoaPodDependencies	= XML_getvalue(doc, "YYTvosCocoaPodsDependencies", true);
		}

		/// <summary>
		/// Returns the inner text (text true) or inner markup of the first element named key, or ""
		/// when the element is missing, has no children, or the lookup throws.
		/// </summary>
		private static string XML_getvalue(HtmlDocument doc, string key, bool text)
		{
			// Makes inner markup keep the original case of the snippet's tags; it is set on the
			// shared document before each read of InnerHtml.
			doc.OptionOutputOriginalCase = true;
			// HtmlAgilityPack stores parsed element names in lower case, so a mixed-case tag such
			// as YYIosPlist is found only under its lower-case name.
			key = key.ToLower();
		
			try
			{
				// A bare name as the XPath selects only direct children of the document node, so a
				// tag nested inside another element is not found.
				var node = doc.DocumentNode.SelectSingleNode(key);
				if (node == null)
				{ return ""; }
				
				if (!node.HasChildNodes)
				{ return ""; }

				string s = text ? node.InnerText : node.InnerHtml;

				return s;
			}
			catch 
			{ 
				return "";
			}
		}
		
		[DataMember]
		public ResourceList<GMExtensionFrameworkEntry>			iosSystemFrameworkEntries
		{
			get { return GetValue<ResourceList<GMExtensionFrameworkEntry>>(mIosSystemFrameworkEntries); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionFrameworkEntry>>(value, ref mIosSystemFrameworkEntries); }
		}

		[DataMember]
		public ResourceList<GMExtensionFrameworkEntry>			tvosSystemFrameworkEntries
		{
			get { return GetValue<ResourceList<GMExtensionFrameworkEntry>>(mTvosSystemFrameworkEntries); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionFrameworkEntry>>(value, ref mTvosSystemFrameworkEntries); }
		}

		[DataMember]
		public ResourceList<GMExtensionFrameworkEntry>			iosThirdPartyFrameworkEntries
		{
			get { return GetValue<ResourceList<GMExtensionFrameworkEntry>>(mIosThirdPartyFrameworkEntries); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionFrameworkEntry>>(value, ref mIosThirdPartyFrameworkEntries); }
		}

		[DataMember]
		public ResourceList<GMExtensionFrameworkEntry>			tvosThirdPartyFrameworkEntries
		{
			get { return GetValue<ResourceList<GMExtensionFrameworkEntry>>(mTvosThirdPartyFrameworkEntries); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionFrameworkEntry>>(value, ref mTvosThirdPartyFrameworkEntries); }
		}


		[DataMember]
		public ResourceList<string>				IncludedResources
		{
			get { return GetValue<ResourceList<string>>(mIncludedResources); }
			set { SetValueAndAlwaysThrowChange<ResourceList<string>>(value, ref mIncludedResources); }
		}

		[DataMember]
		public ResourceList<string>				androidPermissions
		{
			get { return GetValue<ResourceList<string>>(mAndroidPermissions); }
			set { SetValueAndAlwaysThrowChange<ResourceList<string>>(value, ref mAndroidPermissions); }
		}

		[DataMember]
		[InspectableIgnore]
		public long						copyToTargets
		{
			// Uses the config-aware getter and setter, like the injection blobs, and is hidden
			// from the inspector.
			get { return GetConfigValue<long>(mCopyToTargets); }
			set { SetConfigValueAndThrowChange<long>(value, ref mCopyToTargets); }
		}

		long							mCopyToTargets                  = -1;
		string							mIosCocoaPods					= "";
		string							mTvosCocoaPods					= "";

		string							mIosCocoaPodDependencies		= "";
		string							mTvosCocoaPodDependencies		= "";

		/// <summary>
		/// These four are written by the iOS and tvOS refresh methods whenever their blobs are read
		/// or set, and are blanked by Upgrade for older versions.
		/// </summary>
		[DataMember]
		public string					iosCocoaPods
		{
			get { return GetValue<string>(mIosCocoaPods); }
			set { SetValueAndThrowChange<string>(value, ref mIosCocoaPods); }
		}

		[DataMember]
		public string					tvosCocoaPods
		{
			get { return GetValue<string>(mTvosCocoaPods); }
			set { SetValueAndThrowChange<string>(value, ref mTvosCocoaPods); }
		}

		[DataMember]
		public string					iosCocoaPodDependencies
		{
			get { return GetValue<string>(mIosCocoaPodDependencies); }
			set { SetValueAndThrowChange<string>(value, ref mIosCocoaPodDependencies); }
		}

		[DataMember]
		public string					tvosCocoaPodDependencies
		{
			get { return GetValue<string>(mTvosCocoaPodDependencies); }
			set { SetValueAndThrowChange<string>(value, ref mTvosCocoaPodDependencies); }
		}

		#endregion

		#region ResourceBase
		/// <summary>
		/// Both checks compare the hosted file path against the modified-file list, ignoring case.
		/// </summary>
		protected override bool isInterestedInModifications()
		{
			return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
		}

		protected override bool isInterestedInDeletions()
		{
			return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
		}

		
		/// <summary>
		/// Appends ".yy" to the given name or the resource name, e.g. "MyExt" gives "MyExt.yy";
		/// with both null the result is ".yy".
		/// </summary>
		public override string GetPath(string _name = null)
		{
			return (_name ?? name ?? string.Empty) + ".yy";
		}

		/// <summary>
		/// Combines "extensions" with the given or current name, e.g. "extensions" and "MyExt".
		/// </summary>
		public override string GetDirectory(string _name = null)
		{
			return FileIO.PathCombine(new [] {"extensions", _name ?? name ?? string.Empty});
		}
		
		/// <summary>
		/// Copies each option's external values into the config set by guid and writes the options
		/// file before the base save. If writing throws, base.Save is not reached.
		/// </summary>
		public override void Save(OnLoadSaveSuccess _onSuccess, OnLoadSaveUpdate _onUpdate, OnLoadSaveFailed _onFailed)
		{
			foreach (var option in options)
			{
				ExtensionOptionsConfigSet.SetExternalConfig(option.guid, option.ExternalConfigValues);
			}
			SaveExternalConfig();
			base.Save(_onSuccess, _onUpdate, _onFailed);
		}

		/// <summary>
		/// Base work runs first, then every child list gets this as parent and is
		/// post-deserialised, with options last.
		/// </summary>
		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);

			foreach (var file in files)
			{
				file.parent = this;
				file.PostDeserialise(_project);
			}

			foreach (var entry in iosSystemFrameworkEntries)
			{
				entry.parent = this;
				entry.PostDeserialise(_project);
			}

			foreach (var entry in tvosSystemFrameworkEntries)
			{
				entry.parent = this;
				entry.PostDeserialise(_project);
			}

			foreach (var entry in iosThirdPartyFrameworkEntries)
			{
				entry.parent = this;
				entry.PostDeserialise(_project);
			}

			foreach (var entry in tvosThirdPartyFrameworkEntries)
			{
				entry.parent = this;
				entry.PostDeserialise(_project);
			}

			foreach (var option in options)
			{
				option.parent = this;
				option.PostDeserialise(_project);
			}

			RemoveBadReferences();

			// Runs once per resource; the flag is set at the end even when nothing needed
			// converting.
			if (!hasConvertedCodeInjection)
			{
				isConvertingCodeInjection = true;
				var newInjection = "";
				// Resources loaded at version 1.3 skip the conversion and are only marked
				// converted.
				if (loadedVersion != "1.3")
				{
					if (string.IsNullOrWhiteSpace(gradleinject) && string.IsNullOrWhiteSpace(androidmanifestinject) && 
					string.IsNullOrWhiteSpace(androidactivityinject) && string.IsNullOrWhiteSpace(androidinject))
					{
						// Don't need to set it
					}
					else
					{
						// First, gradle dependencies
						if (!string.IsNullOrWhiteSpace(gradleinject))
						{
							// Each non-blank legacy value is wrapped in its tag with CRLF on both
							// sides and a blank line after, e.g. gradle text G alone gives
							// "<YYAndroidGradleDependencies>\r\nG\r\n</YYAndroidGradleDependencies>\r\n\r\n".
							newInjection += "<YYAndroidGradleDependencies>\r\n" + gradleinject + "\r\n</YYAndroidGradleDependencies>\r\n\r\n";
						}
						if (!string.IsNullOrWhiteSpace(androidmanifestinject))
						{
							newInjection += "<YYAndroidManifestManifestInject>\r\n" + androidmanifestinject + "\r\n</YYAndroidManifestManifestInject>\r\n\r\n";
						}
						if (!string.IsNullOrWhiteSpace(androidactivityinject))
						{
							newInjection += "<YYAndroidManifestActivityInject>\r\n" + androidactivityinject + "\r\n</YYAndroidManifestActivityInject>\r\n\r\n";
						}
						if (!string.IsNullOrWhiteSpace(androidinject))
						{
							newInjection += "<YYAndroidManifestApplicationInject>\r\n" + androidinject + "\r\n</YYAndroidManifestApplicationInject>\r\n\r\n";
						}
						// Assigning the blob reparses it, so the legacy fields are rewritten from
						// the wrapped text, now carrying the added CRLFs.
						androidcodeinjection = newInjection;
					}

					if (string.IsNullOrWhiteSpace(iosplistinject) && string.IsNullOrWhiteSpace(iosCocoaPods) && string.IsNullOrWhiteSpace(iosCocoaPodDependencies))
					{
						// Don't need to set it
					}
					else
					{
						// iOS, first set the injection
						newInjection = "";
						if (!string.IsNullOrWhiteSpace(iosplistinject))
						{
							newInjection += "<YYIosPlist>\r\n" + iosplistinject + "\r\n</YYIosPlist>\r\n\r\n";
						}
						if (!string.IsNullOrWhiteSpace(iosCocoaPods))
						{
							newInjection += "<YYIosCocoaPods>\r\n" + iosCocoaPods + "\r\n</YYIosCocoaPods>\r\n\r\n";
						}
						if (!string.IsNullOrWhiteSpace(iosCocoaPodDependencies))
						{
							newInjection += "<YYIosCocoaPodsDependencies>\r\n" + iosCocoaPodDependencies + "\r\n</YYIosCocoaPodsDependencies>\r\n\r\n";
						}
						ioscodeinjection = newInjection;
					}
					
					if (string.IsNullOrWhiteSpace(tvosplistinject) && string.IsNullOrWhiteSpace(tvosCocoaPods) && string.IsNullOrWhiteSpace(tvosCocoaPodDependencies))
					{
						// Don't need to set it
					}
					else
					{
						// tvOS, first set the injection
						newInjection = "";
						if (!string.IsNullOrWhiteSpace(tvosplistinject))
						{
							newInjection += "<YYTvosPlist>\r\n" + tvosplistinject + "\r\n</YYTvosPlist>\r\n\r\n";
						}
						if (!string.IsNullOrWhiteSpace(tvosCocoaPods))
						{
							newInjection += "<YYTvosCocoaPods>\r\n" + tvosCocoaPods + "\r\n</YYTvosCocoaPods>\r\n\r\n";
						}
						if (!string.IsNullOrWhiteSpace(tvosCocoaPodDependencies))
						{
							newInjection += "<YYTvosCocoaPodsDependencies>\r\n" + tvosCocoaPodDependencies + "\r\n</YYTvosCocoaPodsDependencies>\r\n\r\n";
						}
						tvoscodeinjection = newInjection;
					}
				}
				// Cleared before the flag is set, so later edits go back through the normal
				// converted-flag rule.
				isConvertingCodeInjection = false;
				hasConvertedCodeInjection = true;
			}
			
			// External option values are loaded after conversion and then handed to each option by
			// guid.
			LoadExternalConfig();

			foreach (var option in options)
			{
				Dictionary<string, Dictionary<string, string>> optionExternalConfig;
				// The return value is ignored, so an option with no saved entry receives whatever
				// the out parameter was left as.
				ExtensionOptionsConfigSet.TryGetExternalConfig(option.guid, out optionExternalConfig);
				option.ExternalConfigValues = optionExternalConfig;
			}
		}

		/// <summary>
		/// Makes this extension the owner of each of its eight lists, skipping any that are null.
		/// </summary>
		protected override void	SetIChangeableOwners()
		{
			if (options != null)
			{
				options.Owner = this;
			}

			if (files != null)
			{
				files.Owner = this;
			}

			if (iosSystemFrameworkEntries != null)
			{
				iosSystemFrameworkEntries.Owner = this;
			}

			if (tvosSystemFrameworkEntries != null)
			{
				tvosSystemFrameworkEntries.Owner = this;
			}

			if (iosThirdPartyFrameworkEntries != null)
			{
				iosThirdPartyFrameworkEntries.Owner = this;
			}

			if (tvosThirdPartyFrameworkEntries != null)
			{
				tvosThirdPartyFrameworkEntries.Owner = this;
			}

			if (IncludedResources != null)
			{
				IncludedResources.Owner = this;
			}


			if (androidPermissions != null)
			{
				androidPermissions.Owner = this;
			}
		}
		#endregion

		#region IResourceContainer

		/// <summary>
		/// Has no child resources of its own kind, but does expose sub-resources: files and
		/// framework entries.
		/// </summary>
		public bool						ContainsChildren() { return false; }
		public bool						ContainsSubResources() { return true; }

		/// <summary>
		/// Collects files, then iOS system, tvOS system, iOS third-party and tvOS third-party
		/// framework entries, in that order; options are not included.
		/// </summary>
		public IEnumerable<ResourceBase>	GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			List<ResourceBase> res = new List<ResourceBase>();

			// first, add all files
			foreach (var file in files)
				res.Add(file);

			// first, add all ios system frameworks
			foreach (var entry in iosSystemFrameworkEntries)
				res.Add(entry);

			// first, add all tvos system frameworks
			foreach (var entry in tvosSystemFrameworkEntries)
				res.Add(entry);

			// first, add all ios 3rd party frameworks
			foreach (var entry in iosThirdPartyFrameworkEntries)
				res.Add(entry);

			// first, add all tvos 3rd party frameworks
			foreach (var entry in tvosThirdPartyFrameworkEntries)
				res.Add(entry);

			if (_recursive)
			{
				// Nested resources of each file are gathered unsorted, and _sort is applied once
				// to the combined list.
				foreach (var file in files)
				{
					res.AddRange(file.GetResources(new ContainerSortDelegate(ContainerSorting.None), _recursive));
				}
			}

			// return sorted list
			return _sort(res);
		}

		/// <summary>
		/// Accepts only a GMExtensionFile that is not this and not already parented here; it does
		/// not set the file's parent.
		/// </summary>
		public bool						AddResource(ResourceBase _res)
		{
			if (_res == this)
				return false;

			if (_res.parent == this)
				return false;

			// Compares the exact type name, so a subclass of GMExtensionFile is refused.
			if (_res.GetType().Name != nameof(GMExtensionFile))
			{
				return false;
			}

			var extFile = _res as GMExtensionFile;

			// The duplicate check is skipped while a project is loading, so the same file can be
			// added twice then.
			if (ProjectInfo.Loading == null && files.Contains(extFile))
			{
				return false;
			}

			files.Add(extFile);
			return true;
		}

		/// <summary>
		/// Only extension files can be removed; any other resource, or a file not in the list,
		/// returns false.
		/// </summary>
		public bool						RemoveResource(ResourceBase _res)
		{
			var resAsExtFile = _res as GMExtensionFile;
			return resAsExtFile != null && files.Remove(resAsExtFile);
		}

		/// <summary>
		/// Matches by exact, case-sensitive name, first against this extension, then files, then
		/// the four framework lists in the GetResources order; the first match wins.
		/// </summary>
		public bool						GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			// A non-blank path must equal the hosted file path exactly, unlike the
			// case-insensitive checks in isInterestedInModifications.
			if (!string.IsNullOrWhiteSpace(_resourcePath) && _resourcePath != GetHostedFilePath())
			{
				_res = null;
				return false;
			}

			if (_resourceName == name)
			{
				_res = this;
				return true;
			}

			// look in our files
			var file = files.Find(x => x.name == _resourceName);
			if (file != null)
			{
				_res = file;
				return true;
			}

			// look through our system ios frameworks
			var iosSystemFramework = iosSystemFrameworkEntries.Find(x => x.name == _resourceName);
			if (iosSystemFramework != null)
			{
				_res = iosSystemFramework;
				return true;
			}

			// look through our system tvos frameworks
			var tvosSystemFramework = tvosSystemFrameworkEntries.Find(x => x.name == _resourceName);
			if (tvosSystemFramework != null)
			{
				_res = tvosSystemFramework;
				return true;
			}

			// look through our ios 3rd party frameworks
			var iosThirdPartyFramework = iosThirdPartyFrameworkEntries.Find(x => x.name == _resourceName);
			if (iosThirdPartyFramework != null)
			{
				_res = iosThirdPartyFramework;
				return true;
			}

			// look through our tvos 3rd party frameworks
			var tvosThirdPartyFramework = tvosThirdPartyFrameworkEntries.Find(x => x.name == _resourceName);
			if (tvosThirdPartyFramework != null)
			{
				_res = tvosThirdPartyFramework;
				return true;
			}

			// With _recursive, each file's own sub-resources are searched in list order, and the
			// first hit is returned.
			if (_recursive)
			{
				foreach (var ef in files)
				{
					if (ef.GetResource(_resourceName, _resourcePath, _recursive, out _res))
						return true;
				}
			}

			_res = null;
			return false;
		}
		#endregion

		#region Methods


		/// <summary>
		/// Makes a new option parented here with a unique default name, appends it and raises an
		/// "options" change.
		/// </summary>
		public GMExtensionOption CreateOption()
		{
			var option = new GMExtensionOption();
			option.parent = this;
			option.optName = GetUniqueOptionName("option_name");
			options.Add(option);

			Throw_Change("options");

			return option;
		}

		/// <summary>
		/// Also drops the option's saved external values from the config set by guid, so they are
		/// not written on the next save.
		/// </summary>
		public void RemoveOption(GMExtensionOption option)
		{
			options.Remove(option);
			ExtensionOptionsConfigSet.RemoveExternalConfig(option.guid);
			Throw_Change("options");
		}

		/// <summary>
		/// True when no option other than _except has a name equal to _name.
		/// </summary>
		bool IsOptionNameUnique(string _name, GMExtensionOption _except = null)
		{
			return !options.Where(o => o != _except).Any(o => o.name == _name);
		}

		/// <summary>
		/// Tries _name, then _name1, _name2 and so on; with "option_name" and "option_name1" taken,
		/// the result is "option_name2".
		/// </summary>
		public string GetUniqueOptionName(string _name, GMExtensionOption _except = null)
		{
			var strOut = _name;
			var idx = 1;

			while (!IsOptionNameUnique(strOut, _except))
				strOut = _name + idx++;

			return strOut;
		}
		

		/* Public */
		public GMExtensionConfigSet ExtensionOptionsConfigSet = new GMExtensionConfigSet();

		/// <summary>
		/// Reads &lt;project folder&gt;/options/extensions/&lt;name&gt;.json. A missing folder,
		/// missing file or blank text gives a fresh config set bound to this extension.
		/// </summary>
		public void LoadExternalConfig()
		{
			try
			{
				var projectFolder = Path.GetDirectoryName(ProjectInfo.GetProjectPath(project));
				var extOptionsFolder = FileIO.PathCombine(new[] {projectFolder, "options", "extensions"});

				if (!FileIO.CheckFolderExists(extOptionsFolder))
				{
					ExtensionOptionsConfigSet = new GMExtensionConfigSet
					{
						extensionId = this
					};
					return;
				}

				var savedOptionsFile = FileIO.PathCombine(new[] {extOptionsFolder, name + ".json"});
				if (!FileIO.CheckFileExists(savedOptionsFile))
				{
					ExtensionOptionsConfigSet = new GMExtensionConfigSet
					{
						extensionId = this
					};
					return;
				}

				var text = FileIO.ReadTextFile(savedOptionsFile);

				if (string.IsNullOrWhiteSpace(text))
				{
					ExtensionOptionsConfigSet = new GMExtensionConfigSet
					{
						extensionId = this
					};
					return;
				}

				// A deserialised set is used as read; extensionId is not assigned here as it is
				// for the fresh sets.
				ExtensionOptionsConfigSet = JsonConvert.DeserializeObject<GMExtensionConfigSet>(text, JSONSerialiseInfo.DefaultSettings);
			}
			catch (Exception e)
			{
				// Any failure, including from the default-set paths, is rethrown as a plain
				// Exception carrying only the original message.
				throw new Exception("Failed to load extension user options with error: '" + e.Message + "'");
			}
		}

		/// <summary>
		/// Writes the whole config set as JSON to the same path LoadExternalConfig reads, creating
		/// the folder if needed and replacing any existing file.
		/// </summary>
		public void SaveExternalConfig()
		{
			try
			{
				var projectFolder = Path.GetDirectoryName(ProjectInfo.GetProjectPath(project));
				var extOptionsFolder = FileIO.PathCombine(new[] {projectFolder, "options", "extensions"});

				if (!FileIO.CheckFolderExists(extOptionsFolder))
				{
					FileIO.CreateFolder(extOptionsFolder);
				}

				var savedOptionsFile = FileIO.PathCombine(new[] {extOptionsFolder, name + ".json"});

				var text = JsonConvert.SerializeObject(ExtensionOptionsConfigSet, JSONSerialiseInfo.DefaultSettings);

				FileIO.WriteTextFile(savedOptionsFile, text);
			}
			catch (Exception e)
			{
				throw new Exception("Failed to save extension user options with error: '" + e.Message + "'");
			}
		}



		#region Upgrader

		public GMExtension()
		{
			// New instances are stamped with serialise version 1.2.
			version = new SerialiseVersion(1, 2);

		}

		/// <summary>
		/// Blanks the CocoaPods values on this object for versions below 1.1 and the CocoaPods
		/// dependencies below 1.2. The JSON text itself changes only in its resourceVersion entry
		/// before being reserialised.
		/// </summary>
		public override string Upgrade(string _object)
		{
		    var file = JObject.Parse(_object);
			if (loadedVersion < "1.1")
			{
				iosCocoaPods = "";
				tvosCocoaPods = "";
			}

			if (loadedVersion < "1.2")
			{
				iosCocoaPodDependencies = "";
				tvosCocoaPodDependencies = "";
			}

			file["resourceVersion"] = resourceVersion.ToString();
			return JsonConvert.SerializeObject(file, JSONSerialiseInfo.DefaultSettings);
		}

		/// <summary>
		/// Passes the rename to the base, every file and every option; |= does not short-circuit,
		/// so all of them run, and the result is true if any reported a change.
		/// </summary>
		internal override bool ConfigRenamed(string _oldName, string _newName)
		{
			var result = base.ConfigRenamed(_oldName, _newName);

			if (files != null)
			{
				foreach (var file in files)
				{
					result |= file.ConfigRenamed(_oldName, _newName);
				}
			}

			if (options != null)
			{
				foreach (var option in options)
				{
					result |= option.ConfigRenamed(_oldName, _newName);
				}
			}

			return result;
		}

		#endregion
		#endregion
	}
}
