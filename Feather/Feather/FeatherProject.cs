/*
 * Builds a project-wide analysis model from the open GameMaker project and keeps it in step with
 * later edits. FromCurrentProject creates the instance and feeds every resource through
 * Resource_OnAdd with parsing suppressed. It then registers all contexts with the dependency
 * walker and runs one full Parse, which visits contexts in dependency order. Resource_OnAdd turns
 * each primary resource into resource contexts, or into extension function and constant entries,
 * and hooks change watchers. Those watcher handlers later add or remove contexts, evict cached
 * files, or request reparses. The shared surpressParsing flag lets bulk loading and renames skip
 * those reparses and defer a single parse to the caller.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.GUI;
using DalroMex.Feather.GUI.Windows;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Rewriting;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace DalroMex.Feather
{
	/// <summary>
	/// The constructor is private and is only called from FromCurrentProject, so every instance is
	/// built and subscribed to project events through that path.
	/// </summary>
	public sealed class FeatherProject
	{
		public delegate void DelOnParseAllComplete(object sender);

		/// <summary>
		/// Event fired at the end of a parse
		/// </summary>
		public event DelOnParseAllComplete OnParseAllComplete;

		/// <summary>
		/// Raised after each context of this project is parsed, with the context that owns its script.
		/// </summary>
		public event Action<ResourceContext> OnContextParsed;

		/// <summary>
		/// Internal so other classes can raise the event; it does nothing when nothing is
		/// subscribed.
		/// </summary>
		internal void RaiseContextParsed(ResourceContext context) => OnContextParsed?.Invoke(context);
		/// <summary>
		/// All known resource contexts
		/// </summary>
		public ResourceContextCollection Contexts { get; }
		/// <summary>
		/// Global defined GML macros, macro-name:value
		/// </summary>
		public Dictionary<string, GmlMacro> Macros { get; }
		/// <summary>
		/// Increments (by 1) whenever the macro dictionary changes.
		/// </summary>
		public int MacrosVersion { get; set; }
		/// <summary>
		/// Global defined enums name:ResourceContext
		/// </summary>
		public Dictionary<string, ResourceContext> Enums { get; }
		/// <summary>
		/// A list of parent resource contexts for every function, mapped by FunctionName:(Contexts)
		/// </summary>
		public Dictionary<string, HashSet<string>> FunctionParentContexts { get; }
		/// <summary>
		/// Last-known resource names
		/// </summary>
		public Dictionary<ResourceBase, string> ResourceNames { get; }
		/// <summary>
		/// All GameMaker extension-defined functions
		/// </summary>
		public Dictionary<string, GMExtensionFunctionContext> ExtensionFunctions { get; }
		/// <summary>
		/// All GameMaker extension-defined variables
		/// </summary>
		public Dictionary<string, GMExtensionConstant> ExtensionConstants { get; }
		/// <summary>
		/// A struct-typed context named "global" with no container, created once per project rather
		/// than per resource.
		/// </summary>
		public ResourceContext Global { get; }
		public DependencyWalker Dependencies { get; }

		/// <summary>
		/// The capacity argument, the resource count in FromCurrentProject, sizes the per-resource
		/// collections; the macro, enum and extension tables start at a fixed 128.
		/// </summary>
		private FeatherProject(int capacity = 0)
		{
			Contexts = new ResourceContextCollection(this, capacity);
			ResourceNames = new Dictionary<ResourceBase, string>(capacity);
			Macros = new Dictionary<string, GmlMacro>(128);
			MacrosVersion = 0;
			Enums = new Dictionary<string, ResourceContext>(128);
			FunctionParentContexts = new Dictionary<string, HashSet<string>>(capacity);
			ExtensionFunctions = new Dictionary<string, GMExtensionFunctionContext>(128);
			ExtensionConstants = new Dictionary<string, GMExtensionConstant>(128);
			Global = new ResourceContext(ContextType.Struct, null, this, "global");
			Dependencies = new DependencyWalker(this);
			surpressParsing = false;
			// Resource_OnAdd ignores any resource whose resourceType is not in this set.
			primaryResourceTypes = new(ResourcesHelper.GetPrimaryResourceTypes(false).Select(x => x.typeName));
		}

		/// <summary>
		/// Analyzes this project, resolving dependencies and finding all assets and definitions
		/// </summary>
		/// <param name="mandatory">If true, the parse will occur regardless of any queued GML</param>
		public void Parse(bool mandatory)
		{
			// Returns without reporting progress or raising OnParseAllComplete; while the flag is
			// set, the code that set it runs the parse afterwards.
			if (surpressParsing) { return; }

			SetAnalysisProgress(0.15f);
			// Every context is rediscovered before the dependency order is computed, so the order
			// is taken after that pass.
			Contexts.Rediscover(Contexts);
			List<ResourceContext> dependencyOrder = Dependencies.ResolveDependencyOrder();

			try
			{
				for (int i = 0; i < dependencyOrder.Count; i++)
				{
					ResourceContext context = dependencyOrder[i];
					// Progress continues from the 0.15 used for loading; with 20 contexts, i = 10
					// reports 0.15 + 0.5 * 0.85 = 0.575.
					SetAnalysisProgress(0.15f + (float)i / dependencyOrder.Count * 0.85f);
					context.Parse(mandatory);
				}
			}
			catch (Exception e)
			{
				// An exception ends the loop, so contexts later in the order are not parsed in
				// this pass, but progress still reaches 1 and the completion event still fires.
				YYDebug.PrintException("Error in FeatherProject.Parse", e);
				// Crude fallback: a console log
				UiDispatcher.Invoke(() => StudioConsole.WriteLine($"Error in FeatherProject.Parse: {e}"));
			}

			SetAnalysisProgress(1.0f);
			OnParseAllComplete?.Invoke(this);
			FeatherRuntime.HACK_LintMessageModule_Refresh(true);
		}

		/// <summary>
		/// Switches changes from being parsed incrementally to deferring a full parse at the end
		/// </summary>
		private bool surpressParsing;

		/// <summary>
		/// Set of all primary resource types
		/// </summary>
		private readonly HashSet<string> primaryResourceTypes;

		/// <summary>
		/// Ignores null and non-primary resources, records the name for later rename checks, hooks
		/// watchers, and builds the contexts that match the resource's type.
		/// </summary>
		private void Resource_OnAdd(ResourceBase resource)
		{
			try
			{
				if (resource == null || !primaryResourceTypes.Contains(resource.resourceType)) { return; }
				// Dictionary.Add throws if the resource is already tracked, and the empty catch
				// then ends the call before any contexts are created again.
				ResourceNames.Add(resource, resource.name);
				HookResourceModificationWatch(resource);
				IReadOnlyList<ResourceContext> createdContexts = null;

				switch (resource)
				{
					case GMScript script:
						createdContexts = new[] { new ResourceContext(ContextType.Script, script, this) };
						break;
					case GMObject obj:
						// The object's own context sits at index 0 and one context per event
						// follows it, so an object with 3 events yields 4 contexts.
						ResourceContext[] contexts = new ResourceContext[obj.eventList.Count + 1];
						contexts[0] = new ResourceContext(ContextType.Object, obj, this);
						for (int i = 0; i < obj.eventList.Count; i++)
						{
							contexts[i + 1] = new(ContextType.Event, obj.eventList[i], this);
						}

						createdContexts = contexts;
						break;
					case GMTimeline timeline:
						// A timeline gets no context of its own, only one per moment, keyed by the
						// moment's event.
						ResourceContext[] momentContexts = new ResourceContext[timeline.momentList.Count];
						for (int i = 0; i < timeline.momentList.Count; i++)
						{
							momentContexts[i] = new(ContextType.Moment, timeline.momentList[i].evnt, this);
						}

						createdContexts = momentContexts;
						break;
					case GMRoom room:
						// Room creation code comes first, followed by one context per instance
						// returned by AllInstances.
						List<ResourceContext> roomContexts = new(4) { new(ContextType.RoomCreationCode, room, this) };
						roomContexts.AddRange(room.AllInstances().Select(x => new ResourceContext(ContextType.InstanceCreationCode, x, this)));
						createdContexts = roomContexts;
						break;
					// Extensions create no contexts; a function or constant whose name is already
					// present is overwritten, so the last file processed wins.
					case GMExtension extension:
						// Add extension setups
						for (int m = 0; m < extension.files.Count; m++)
						{
							var file = extension.files[m];
							bool usesRunnerInterface = file.usesRunnerInterface;
							for (int f = 0; f < file.functions.Count; f++)
							{
								var func = file.functions[f];
								ExtensionFunctions[func.name] = new(func, this, usesRunnerInterface);
							}

							for (int c = 0; c < file.constants.Count; c++)
							{
								var constant = file.constants[c];
								ExtensionConstants[constant.name] = constant;
							}
						}
						break;
				}

				if (createdContexts != null) { Contexts.AddRange(createdContexts); }
				// When suppressed, the new contexts are still added but are neither rediscovered
				// nor parsed here.
				if (!surpressParsing)
				{
					if (createdContexts != null)
					{
						Contexts.Rediscover(createdContexts);
					}
					FeatherRuntime.ParseProject(true);
				}
			}
			catch { }
		}

		/// <summary>
		/// Name, document and refresh watchers are hooked for every resource; the remaining
		/// watchers depend on the resource's type.
		/// </summary>
		private void HookResourceModificationWatch(ResourceBase resource)
		{
			resource.StartWatchingForChange(Resource_NameChanged, nameof(ResourceBase.name));
			resource.StartWatchingForChange(Resource_DocumentChanged, "document");
			resource.OnRefreshed += Resource_OnRefreshed;
			if (resource is GMObject)
			{   // Fire for any property on a GMObject if an entire event group or the properties are changed
				resource.StartWatchingForChange(Resource_EventListChanged, nameof(GMObject.eventList));
				resource.StartWatchingForChange(Resource_ObjectPropertiesChanged, nameof(GMObject.properties));
			}

			if (resource is GMRoom)
			{
				resource.StartWatchingForChange(Resource_InstanceCreationOrderChanged, nameof(GMRoom.instanceCreationOrder));
			}

			if (resource is GMTimeline)
			{
				resource.StartWatchingForChange(Resource_MomentListChanged, nameof(GMTimeline.momentList));
			}

			if (resource is GMExtension)
			{
				resource.StartWatchingForChange(Resource_ExtensionFilesChanged, "*");
			}
		}

		/// <summary>
		/// Stops each type-specific watcher regardless of the resource's type, so no type check is
		/// needed here.
		/// </summary>
		private void UnhookResourceModificationWatch(ResourceBase resource)
		{
			resource.StopWatchingForChange(Resource_NameChanged, nameof(ResourceBase.name));
			resource.StopWatchingForChange(Resource_EventListChanged, nameof(GMObject.eventList));
			resource.StopWatchingForChange(Resource_ObjectPropertiesChanged, nameof(GMObject.properties));
			resource.StopWatchingForChange(Resource_InstanceCreationOrderChanged, nameof(GMRoom.instanceCreationOrder));
			resource.StopWatchingForChange(Resource_MomentListChanged, nameof(GMTimeline.momentList));
			resource.StopWatchingForChange(Resource_ExtensionFilesChanged, "*");
		}

		/// <summary>
		/// Both extension tables are rebuilt from every extension in the current project rather
		/// than patched for the sender alone.
		/// </summary>
		private void Resource_ExtensionFilesChanged(object sender, string _property)
		{
			try
			{
				ExtensionFunctions.Clear();
				ExtensionConstants.Clear();
				foreach (GMExtension extension in ProjectInfo.Current.GetResourcesByType<GMExtension>())
				{
					foreach (var file in extension.files)
					{
						bool usesRunnerInterface = file.usesRunnerInterface;
						foreach (var func in file.functions)
						{
							ExtensionFunctions[func.name] = new(func, this, usesRunnerInterface);
						}

						foreach (var constant in file.constants)
						{
							ExtensionConstants[constant.name] = constant;
						}
					}
				}

				if (!surpressParsing)
				{
					FeatherRuntime.ParseProject(true);
				}
			}
			catch { }
		}

		/// <summary>
		/// New moments are those whose event has no context yet. A moment context is stale only
		/// when no moment of any timeline in the project still holds its container.
		/// </summary>
		private void Resource_MomentListChanged(object sender, string _property)
		{
			try
			{
				var resource = sender as GMTimeline;
				if (resource == null) { return; }
				var moments = resource.momentList.Where(x => !Contexts.Contains(x.evnt)).ToList();
				// The stale contexts are copied into a list before removal, so Contexts is not
				// changed while it is being enumerated.
				foreach (var momentContext in Contexts.Where(x =>
				{
					if (x.Type != ContextType.Moment) { return false; }
					return ProjectInfo.Current.GetResourcesByType<GMTimeline>().OfType<GMTimeline>().All(t => t.momentList.All(y => y.evnt != x.Container));
				}).ToList())
				{
					Contexts.Remove(momentContext);
				}

				Contexts.AddRange(moments.Select(x => x.evnt).Select(x => new ResourceContext(ContextType.Moment, x, this)));
				FeatherRuntime.ParseProject(false);
			}
			catch { }
		}

		/// <summary>
		/// The same scheme as for moments, applied to room instances: stale instance contexts are
		/// checked against the instances of every room.
		/// </summary>
		private void Resource_InstanceCreationOrderChanged(object sender, string _property)
		{
			try
			{
				var resource = sender as GMRoom;
				if (resource == null) { return; }
				var instances = resource.AllInstances().Where(x => !Contexts.Contains(x)).ToList();
				foreach (var instanceContext in Contexts.Where(x =>
				{
					if (x.Type != ContextType.InstanceCreationCode) { return false; }
					return ProjectInfo.Current.GetResourcesByType<GMRoom>().OfType<GMRoom>().All(r => r.AllInstances().All(y => y != x.Container));
				}).ToList())
				{
					Contexts.Remove(instanceContext);
				}

				Contexts.AddRange(instances.Select(x => new ResourceContext(ContextType.InstanceCreationCode, x, this)));
				FeatherRuntime.ParseProject(false);
			}
			catch { }
		}

		/// <summary>
		/// Only this object's event contexts are considered; a context is stale when its
		/// container's parent is this object but the container is no longer in eventList.
		/// </summary>
		private void Resource_EventListChanged(object sender, string _property)
		{
			try
			{
				var resource = sender as GMObject;
				if (resource == null) { return; }
				var events = resource.eventList.Where(x => !Contexts.Any(y => y.Type == ContextType.Event && y.Container == x)).ToList();
				foreach (var eventContext in Contexts.Where(x =>
				{
					if (x.Type != ContextType.Event || x.Container.parent != resource) { return false; }
					return resource.eventList.All(y => y != x.Container);
				}).ToList())
				{
					Contexts.Remove(eventContext);
				}

				Contexts.AddRange(events.Select(x => new ResourceContext(ContextType.Event, x, this)));
				FeatherRuntime.ParseProject(true);
			}
			catch { }
		}

		/// <summary>
		/// The indexer returns null for an untracked resource; only the object's own context is
		/// reparsed, not its event contexts.
		/// </summary>
		private void Resource_ObjectPropertiesChanged(object sender, string property)
		{
			try
			{
				var resource = sender as GMObject;
				if (resource == null) { return; }
				var context = Contexts[resource];
				if (context == null) { return; }
				FeatherRuntime.ParseContext(context);
			}
			catch { }
		}

		/// <summary>
		/// Compares against the last-known name in ResourceNames and returns when the resource is
		/// untracked or its name is unchanged.
		/// </summary>
		private void Resource_NameChanged(object sender, string _property)
		{
			try
			{
				var resource = sender as ResourceBase;
				if (resource == null) { return; }
				if (!ResourceNames.TryGetValue(resource, out var oldName) || resource.name == oldName) { return; }
				var context = Contexts[resource];
				// Built from the old name before the contexts are recreated, so the rewriter can
				// still match references to the old asset name.
				GmlVariable oldContext = new(oldName, context);

				// Remove ALL contexts that belong to this project type
				var oldParsing = surpressParsing;
				try
				{
					// Remove followed by Add re-creates the contexts, re-hooks the watchers and
					// stores the new name. Suppression stops either step from parsing, and finally
					// restores the earlier flag even if they throw.
					surpressParsing = true;
					Resource_OnRemove(resource);
					Resource_OnAdd(resource);
				}
				finally
				{
					surpressParsing = oldParsing;
				}

				if (FeatherRuntime.Settings.RefactorAssetNamesOnRename)
				{
					FeatherRuntime.Rewriter.ApplyToAll(new RenameIdentifierRewriter(oldContext, resource.name)
					{
						RenamedAssets = { { oldName, resource } }
					}, false);
				}
				else
				{
					// We no longer need a full re-discovery in this mode
					FeatherRuntime.ParseProject(true);
				}
			}
			catch { }
		}

		/// <summary>
		/// A document change only evicts the cached file; no reparse is requested here.
		/// </summary>
		private void Resource_DocumentChanged(object sender, string _property)
		{
			try
			{
				var resource = sender as ResourceBase;
				if (resource == null) { return; }
				FileCache.Remove(resource);
			}
			catch { }
		}

		/// <summary>
		/// Evicts the cached file first, so the reparse of the resource's own context reads fresh
		/// content.
		/// </summary>
		private void Resource_OnRefreshed(object sender)
		{
			try
			{
				var resource = sender as ResourceBase;
				if (resource == null) { return; }
				FileCache.Remove(resource);
				var context = Contexts[resource];
				if (context != null)
				{
					FeatherRuntime.ParseContext(context);
				}
			}
			catch { }
		}

		/// <summary>
		/// ResourceNames holds only resources accepted by Resource_OnAdd, so anything else is
		/// ignored here.
		/// </summary>
		private void Resource_OnRemove(ResourceBase resource)
		{
			try
			{
				if (resource == null || !ResourceNames.ContainsKey(resource)) { return; }
				ResourceNames.Remove(resource);
				Contexts.Remove(resource);
				UnhookResourceModificationWatch(resource);
				if (resource is GMExtension extension)
				{
					foreach (GMExtensionFile file in extension.files)
					{
						foreach (GMExtensionFunction func in file.functions)
						{
							// Entries are removed by name alone.
							ExtensionFunctions.Remove(func.name);
						}
						foreach (GMExtensionConstant constant in file.constants)
						{
							ExtensionConstants.Remove(constant.name);
						}
					}
				}

				if (!surpressParsing)
				{   // We don't rebuild the list if parsing is disabled, because the contexts are initialized before parsing
					FeatherRuntime.ParseProject(true);
				}
			}
			catch { }
		}

		/// <summary>
		/// Every script-owning context is marked dirty and rerun through discovery. All contexts
		/// are then re-added to the dependency walker and a project parse is requested, with
		/// progress reset to 0 and then set to 0.15 as in Parse.
		/// </summary>
		private void ActiveConfig_OnChange(string _config)
		{
			SetAnalysisProgress(0);
			foreach (ResourceContext context in Contexts.ToList())
			{
				if (!context.OwnsScript) { continue; }
				context.SetDirty(); // Clear any cache in the context
				GmlCompilerDiscovery discovery = new(context, true);
				context.Visit<int>(discovery);
			}

			SetAnalysisProgress(0.15f);
			Dependencies.AddRange(Contexts);
			FeatherRuntime.ParseProject(true);
		}

		/// <summary>
		/// Returns null when no project is open or Feather is disabled. The project events are
		/// subscribed only after the loading task, including its full parse, has finished.
		/// </summary>
		public async static Task<FeatherProject> FromCurrentProject()
		{
			if (ProjectInfo.Current == null || !FeatherRuntime.IsEnabled) { return null; }
			var controllers = ProjectInfo.Current.GetResources(ContainerSorting.None, true).ToList();
			FeatherProject project = new(controllers.Count);

			await Task.Factory.StartNew(() =>
			{
				// With suppression on, each Resource_OnAdd only builds contexts; progress moves
				// from 0 to 0.15 while resources are added.
				project.surpressParsing = true;
				SetAnalysisProgress(0f);
				for (int i = 0; i < controllers.Count; i++)
				{
					SetAnalysisProgress((float)i / controllers.Count * 0.15f);
					project.Resource_OnAdd(controllers[i]);
				}

				// The contexts must be registered with the dependency walker before Parse, because
				// Parse takes its order from Dependencies.
				project.Dependencies.AddRange(project.Contexts);
				project.surpressParsing = false;
				project.Parse(true);
			}, TaskCreationOptions.LongRunning);

			ProjectInfo.Current.OnResourceAdded += project.Resource_OnAdd;
			ProjectInfo.Current.OnResourceRemoved += project.Resource_OnRemove;
			ProjectInfo.Current.OnActiveConfigChanged += project.ActiveConfig_OnChange;
			return project;
		}

		/// <summary>
		/// Every progress report from this class uses the same key.
		/// </summary>
		private static void SetAnalysisProgress(float progress)
		{
			FeatherRuntime.SetAnalysisProgress(progress, "Feather_ParseProject");
		}
	}
}
