/*
 * Checks that the handler sorts added load warnings into separate warning and error lists by their
 * IsError flag, while a combined list keeps both in the order they were added.
 */
using PluginWarningHandler;
using Xunit;
using Handler = SolbeTec.Plugins.PluginWarningHandler.PluginWarningHandler;

namespace SolbeTec.Tests.PluginWarnings {
	public class PluginWarningHandlerTests {
		/// <summary>
		/// One warning class whose error flag is chosen per instance, so it can produce both kinds.
		/// </summary>
		sealed class LoadProblem : BaseLoadWarning {
			readonly bool m_error;
			public LoadProblem(bool _error) { m_error = _error; }
			public override uint ErrorCode => 1;
			public override eWarningLevel WarningLevel => eWarningLevel.PluginError;
			public override bool IsError => m_error;
		}

		[Fact]
		public void WarningsAndErrorsAreCollectedApart() {
			var warning = new LoadProblem(false);
			var error = new LoadProblem(true);
			Handler.AddWarning(warning);
			Handler.AddWarning(error);

			Assert.Contains(warning, Handler.Warnings);
			Assert.DoesNotContain(error, Handler.Warnings);
			Assert.Contains(error, Handler.Errors);
			Assert.DoesNotContain(warning, Handler.Errors);
			// Only the last two entries are compared because the handler is static, so earlier
			// tests may already have added entries.
			Assert.Equal(new BaseLoadWarning[] { warning, error }, Handler.AllWarningsAndErrors.GetRange(Handler.AllWarningsAndErrors.Count - 2, 2));
		}
	}
}
