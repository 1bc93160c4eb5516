using System;
using System.Reflection;
using SolbeTec.TextEditor;
using FendaRen;

namespace DalroMex.Feather.GUI.Intellisense
{
	/// <summary>
	/// Manages intellisense integration.
	/// </summary>
	public sealed class IntellisenseManager
	{
		/// <summary>
		/// Holds the user's delay so it can be restored when the project closes. It is only
		/// meaningful after a project has loaded.
		/// </summary>
		private int previousCodeCompletionDelay;

		/// <summary>
		/// Registers all event listeners so that the manager can start handling changes.
		/// </summary>
		public void Initialize()
		{
			FeatherModule.Instance.OnProjectLoaded += Feather_OnProjectLoaded;
			FeatherModule.Instance.OnProjectClosed += Feather_OnProjectClosed;
		}

		private void Feather_OnProjectLoaded()
		{
			if (FeatherModule.Instance.Project == null)
				return;

			// The provider is swapped in before the delay setting changes. A missing project
			// returns early, so the user's delay is never overwritten in that case.
			SetIntellisenseProvider(new FeatherIntellisenseProvider());

			// The current delay is read before it is overwritten with 150. Reversing these two
			// steps would save 150 as the "previous" value.
			previousCodeCompletionDelay = SolbeTec.Core.Utils.Preferences.PreferencesManager.GetSetting<int>(
				"cloud.Text Editors.CodeCompletionDelay");
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("cloud.Text Editors.CodeCompletionDelay", 150);
		}

		private void Feather_OnProjectClosed()
		{
			// If no project had loaded since startup, this restores the field's default of 0
			// rather than a saved value.
			SolbeTec.Core.Utils.Preferences.PreferencesManager.Set("cloud.Text Editors.CodeCompletionDelay",
				previousCodeCompletionDelay);

			// CreateStudioDefaultIntellisenseProvider returns null on failure.
			// SetIntellisenseProvider then throws ArgumentNullException before its try block, and
			// the exception reaches this handler.
			SetIntellisenseProvider(CreateStudioDefaultIntellisenseProvider());
		}

		/// <summary>
		/// Sets the static intellisense provider through reflection.
		/// </summary>
		private static void SetIntellisenseProvider(IIntellisenseProvider provider)
		{
			if (provider == null)
				throw new ArgumentNullException(nameof(provider));

			try
			{
				// The editor's completion object is held in a private static field, so the field
				// is found by name through reflection. If the field is renamed, the method returns
				// without doing anything.
				var field = TextEditorManager.TheCodeEditor.GetType().GetField("m_codeCompletion",
					BindingFlags.NonPublic | BindingFlags.Static);
				if (field == null)
					return;

				object codeCompInstance = field.GetValue(TextEditorManager.TheCodeEditor);

				var field2 = codeCompInstance.GetType().GetField("m_ISProvider", BindingFlags.NonPublic |
					BindingFlags.Instance);
				if (field2 == null)
					return;

				// Any exception from reflection is swallowed, so a failed swap leaves the previous
				// provider in place.
				field2.SetValue(codeCompInstance, provider);
			}
			catch
			{
				// Do nothing (code completion/signature help/data tips temporarily disabled instead of crashing)
			}
		}

		private static IIntellisenseProvider CreateStudioDefaultIntellisenseProvider()
		{
			try
			{
				// The built-in provider type is looked up by name in the editor assembly. A
				// missing type gives null, so the GetConstructor call throws and the catch returns
				// null.
				var yyStudioType = typeof(IIntellisenseProvider).Assembly.GetType("FendaRen.SimpleISProvider");

				ConstructorInfo ctor = yyStudioType.GetConstructor(Type.EmptyTypes);
				if (ctor == null)
					return null;

				return (IIntellisenseProvider)ctor.Invoke(null);
			}
			catch
			{
				// Do nothing (code completion/signature help/data tips temporarily disabled instead of crashing)
				return null;
			}
		}
	}
}
