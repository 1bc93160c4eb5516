/*
 * Reports a failed create request. The "errors" array of a deserialized response is turned into
 * localized messages, and one "Create Error" line is written to the output module. When no error
 * yields a message, "<unknown>" is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Plugins.CorePlugins.Build
{
	public class ErrorMessageHandler
	{
		private readonly IOperaAuthorizedModule output;
		private Func<string, string>            getLocalizedStringStrategy;

		public ErrorMessageHandler(IOperaAuthorizedModule output, Func<string, string> getLocalizedStringStrategy)
		{
			// The output module is required; the localization delegate is stored as given.
			this.output                    = output               ?? throw new ArgumentNullException(nameof(output));
			this.getLocalizedStringStrategy = getLocalizedStringStrategy;
		}

		public void ShowErrorMessageFromResponseData(Dictionary<string, object> deserializedResponse)
		{
			string message = "<unknown>";
			if (deserializedResponse.TryGetValue("errors", out object errorsObjects))
			{
				if (errorsObjects is ArrayList errorsArray)
				{
					// Each error's code is looked up under the "gxc_err_" prefix. Errors without a
					// string code, and codes the lookup maps to null, are dropped, and the rest
					// are joined with "; ".
					IEnumerable<string> messages = errorsArray.ToArray().Select(ToErrorMessage).Where(message => message != null);
					if (messages.Count() > 0)
					{
						message = string.Join("; ", messages);
					}
				}
			}

			output.Output("Create Error: {0}", message);
		}

		private string ToErrorMessage(object errorObject)
		{
			if (errorObject is Dictionary<string, object> errorDictionary)
			{
				if (errorDictionary.TryGetValue("code", out object errorCode))
				{
					if (errorCode is string codeString)
					{
						return getLocalizedStringStrategy.Invoke("gxc_err_" + codeString);
					}
				}
			}

			return null;
		}
	}
}
