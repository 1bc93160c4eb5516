using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Core.CoreOS;
using DalroMex.Feather.GML;
using DalroMex.Feather.GUI;
using SolbeTec;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Utils;
using FendaRen;

namespace DalroMex.Feather
{
	/// <summary>
	/// Utility class for abstracting accessing GML scripts from the current project
	/// </summary>
	public abstract class DocumentHandler
	{
		/// <summary>
		/// Resolves a handler for a resource
		/// </summary>
		/// <param name="context">The context of the resource</param>
		/// <returns>A Document Handler for the specified resource</returns>
		/// <exception cref="ArgumentNullException">If <paramref name="context"/> is <c>null</c></exception>
		public static DocumentHandler ResolveFor(ResourceContext context)
		{
			if (context == null) {
				throw new ArgumentNullException(nameof(context));
			}
			// A null Container is passed on to the other overload as is; only the context itself
			// is checked here.
			return ResolveFor(context.Container);
		}

		/// <summary>
		/// Resolves a handler for a resource
		/// </summary>
		/// <param name="controller">The resource to resolve</param>
		/// <returns>A Document Handler for the specified resource</returns>
		public static DocumentHandler ResolveFor([NotNull]ResourceBase controller)
		{
			// A host that registered its own activators (the language server) is asked first, in order.
			if (activators.Count > 0) {
				foreach (var activator in activators) {
					DocumentHandler handler = activator(controller);
					if (handler != null) {
						return handler;
					}
				}
				return null;
			}

			// an active document takes precedence, is live and always refreshed
			DocumentHandler resolved = ActiveDocumentHandler.TryCreate(controller);

			// if we found no active document, we resolve by using the raw files and caching
			if (resolved == null) {
				// InactiveDocumentHandler.TryCreate never returns null, so the result of this
				// method is never null either.
				resolved = InactiveDocumentHandler.TryCreate(controller);
			}

			return resolved;
		}

		/// <summary>
		/// The resource this handler references
		/// </summary>
		[NotNull]public ResourceBase Resource { get; }

		private static readonly System.Collections.Generic.List<Func<ResourceBase, DocumentHandler>> activators = new();

		/// <summary>
		/// Adds a way to make a handler for a resource; once any is added, ResolveFor tries them in order instead
		/// of the code editor's documents and the files.
		/// </summary>
		public static void AddActivator(Func<ResourceBase, DocumentHandler> activator)
		{
			activators.Add(activator);
		}

		/// <summary>
		/// The path of the script file behind this handler, where it has one.
		/// </summary>
		public virtual string Path => null;

		protected DocumentHandler([NotNull]ResourceBase resource)
		{
			Resource = resource ?? throw new ArgumentException("Resource ID cannot be empty", nameof(resource));
		}
		
		/// <summary>
		/// Gets the contents of the script this handler references
		/// </summary>
		/// <returns></returns>
		public abstract string GetContents();
		
		/// <summary>
		/// Sets the contents of the script this handler references
		/// </summary>
		/// <param name="value"></param>
		public abstract void SetContents([NotNull] string value);
		
		[System.Runtime.InteropServices.DllImport("Shlwapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		static extern bool PathFileExists(string path);

		/// <summary>
		/// Safely and quickly checks if a file exists
		/// </summary>
		/// <param name="path">Relative or absolute path to the file to check for existence.</param>
		/// <returns><c>true</c> if path points to a file that exists, otherwise <c>false</c>.</returns>
		internal static bool SafeAndFastPathFileExists(string path) => Core.CoreOS.System.Platform.OSType == Core.CoreOS.System.OSType.Windows ? PathFileExists(path) : FileIO.CheckFileExists(path); // use WIN32 API on windows as it's faster
			
		/// <summary>
		/// Handler for a script that is open in the code editor; reads and writes go straight to
		/// the live editor document.
		/// </summary>
	}

		public sealed class ActiveDocumentHandler : DocumentHandler
		{
			[NotNull]private readonly Document document;

			private ActiveDocumentHandler([NotNull]ResourceBase resource, [NotNull]Document document) : base(resource)
			{
				this.document = document ?? throw new ArgumentNullException(nameof(document));
			}

			public override string GetContents()
			{
				// this.DocumentViewer.GetText() doesn't seem to work properly, we seem to get an inconsistent document state if we call that method.
				return document.GetText();
			}

			public override void SetContents(string value)
			{
				if (value == null) {
					throw new ArgumentNullException(nameof(value));
				}

				// The text is written through the first view that isn't read-only; with no such
				// view the call silently does nothing.
				var docView = document.Views.FirstOrDefault(x => !x.ReadOnly);
				if (docView == null) {
					return;
				}

				// Splitting on '\n' and trimming a trailing '\r' accepts both LF and CRLF input,
				// so "a\r\nb" becomes the lines "a" and "b".
				string[] lines = value.Split('\n');
				for (int i = 0; i < lines.Length; ++i) {
					lines[i] = lines[i].TrimEnd('\r');
				}

				// The delete and insert sit between BeginEdit and EndEdit on the same view, so the
				// whole replacement is grouped as one edit.
				var editInfo = docView.BeginEdit(false);
				document.TextBuffer.DeleteLines(0, document.GetLineCount());
				document.TextBuffer.InsertLines(0, lines);
				docView.EndEdit(editInfo);
				document.Modified = true;
				// Marking the document modified before recolouring lets the editor treat the new
				// text as an unsaved change.
				document.RecolourChangedLines();
				
				var viewer = docView.Viewer;

				// focus back on text editor
				if (viewer is TextEditorPanel focusable) {
					// The focus change runs through UiDispatcher because this method may be called
					// from a thread other than the UI one.
					UiDispatcher.Invoke(delegate {
						FeatherModule.Instance.Ide.WindowManager.SetFocus(focusable);
					});
				}

				// A subresource such as an event takes priority over its owning resource when
				// raising the change notification.
				if (document.Subresource != null) {
					document.Subresource.Throw_Change("SetContents", null, true);
				} else if (document.Resource != null) {
					document.Resource.Throw_Change("SetContents", null, true);
				}

				// Any cached file read for this resource is dropped, so a later handler made for a
				// closed document won't return stale text.
				FeatherRuntime.HACK_FileCache_Remove(Resource);
			}

			[CanBeNull]
			public static ActiveDocumentHandler TryCreate(ResourceBase controller)
			{
				Document document = TextEditorManager.TheCodeEditor.GetDocument(controller);
				if (document == null) {
					return null;
				}

				return new ActiveDocumentHandler(controller, document);
			}
		}

		/// <summary>
		/// Handler for a script that isn't open; reads come from FileCache and writes are queued
		/// for FileCache.ProcessContentToSave.
		/// </summary>
		public sealed class InactiveDocumentHandler : DocumentHandler
		{
			public static InactiveDocumentHandler TryCreate(ResourceBase controller)
			{
				return new InactiveDocumentHandler(controller);
			}

			/// <summary>
			/// One shared builder serves all calls, so every use of it must stay inside the lock
			/// below.
			/// </summary>
			/// <summary>
			/// The project's folder, the root of the script paths.
			/// </summary>
			public static string ProjectDirectory { get; set; }

			private readonly static StringBuilder sbScriptPath = new StringBuilder(128);

			private static string ResolveScriptPath([NotNull]ResourceBase resource)
			{
				if (resource == null) {
					throw new ArgumentNullException(nameof(resource));
				}

				// The room and instance cases return from inside the lock; only the script and
				// event cases fall through to add ".gml".
				string path = "";
				lock (sbScriptPath) {
					sbScriptPath.Clear();
					sbScriptPath.Append(ProjectDirectory);
					sbScriptPath.Append('/');

					switch (resource) {
						case GMScript _:
							sbScriptPath.Append("scripts/");
							sbScriptPath.Append(resource.name);
							sbScriptPath.Append('/');
							sbScriptPath.Append(resource.name);
							break;
						// An event whose parent is neither GMObject nor GMMoment adds no name,
						// which leaves the path as the project directory plus "/.gml".
						case GMEvent evnt:
							switch (evnt.parent) {
								case GMObject _:
									sbScriptPath.Append("objects/");
									sbScriptPath.Append(evnt.parent.name);
									sbScriptPath.Append('/');
									sbScriptPath.Append(EventToString.GetEventName_Simple(evnt.eventType, evnt.eventNum, evnt.collisionObjectId?.name));
									break;
								case GMMoment _:
									sbScriptPath.Append(evnt.GetDirectory());
									sbScriptPath.Append('/');
									sbScriptPath.Append("moment_");
									sbScriptPath.Append(evnt.eventNum);
									break;
							}
							break;
						case GMRoom _:
							sbScriptPath.Append("rooms/");
							sbScriptPath.Append(resource.name);
							sbScriptPath.Append('/');
							sbScriptPath.Append("RoomCreationCode.gml");

							var rawRoomCodePath = sbScriptPath.ToString();
							// Room creation code is optional, so a missing file yields null and
							// GetContents then returns an empty string.
							return SafeAndFastPathFileExists(rawRoomCodePath) ? rawRoomCodePath : null;
						case GMRInstance inst: {
							// An instance with no creation code has no file, so null is returned
							// and reads give an empty string.
							if (!inst.hasCreationCode) {
								return null;
							}

							sbScriptPath.Append("rooms/");
							sbScriptPath.Append(inst.OwnerRoom.name);
							sbScriptPath.Append('/');
							sbScriptPath.Append(inst.GetCodePath());
							return sbScriptPath.ToString();
						}
						default:
							throw new InvalidOperationException($"Unable to retrieve script contents for resource type '{resource.name}'");
					}

					sbScriptPath.Append(".gml");
					path = sbScriptPath.ToString();
				}
				return path;
			}

			private string scriptPath = null;
			/// <summary>
			/// The path is worked out on first use and then reused; a null result isn't stored, so
			/// it is worked out again on the next use.
			/// </summary>
			private string ScriptPath => scriptPath ?? (scriptPath = ResolveScriptPath(Resource));

			public override string Path => ScriptPath;

			private InactiveDocumentHandler([NotNull] ResourceBase resource) : base(resource)
			{
			}

			public override string GetContents()
			{
				return FileCache.GetContent(Resource, ScriptPath);
			}

			public override void SetContents(string value)
			{
				if (value == null) {
					throw new ArgumentNullException(nameof(value));
				}

				try {
					// The text is only queued here, and nothing reaches disk until
					// ProcessContentToSave runs; exceptions from queueing or cache removal are
					// passed on to the caller.
					FileCache.AddContentToSave(ScriptPath, value);
					FileCache.Remove(Resource);
				} catch {
					throw;
				}
			}
		}
	
}
