/*
 * Builds one error line from a deserialized response dictionary and writes it through the output
 * module. Each "errors" entry that is a dictionary with a string "code" is localized under the key
 * "gxc_err_" plus that code, and the messages are joined with "; ". "<unknown>" is written when
 * the key is missing, is not an ArrayList, or yields no messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Plugins.Build;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
	public class ErrorMessageHandler
	{
		public ErrorMessageHandler(IOperaAuthorizedModule output, Func<string, string> getLocalizedStringStrategy)
		{
			this.output = output ?? throw new ArgumentNullException(nameof(output));
			this.getLocalizedStringStrategy = getLocalizedStringStrategy;
		}

		public void ShowErrorMessageFromResponseData(Dictionary<string, object> deserializedResponse)
		{
			string errorsString = "<unknown>";

			if (deserializedResponse.TryGetValue("errors", out object value))
			{
				if (value is ArrayList array)
				{
					var errors = array.ToArray()
						.Select(ToErrorMessage)
						.Where(message => message != null);

					if (errors.Count() > 0)
					{
						errorsString = string.Join("; ", errors);
					}
				}
			}

			output.Output("Create Error: {0}", errorsString);
		}
		
		/// <summary>
		/// Returns null for non-dictionary entries, missing codes and non-string codes; null
		/// results from the localizer are also filtered out by the caller.
		/// </summary>
		private string ToErrorMessage(object errorObject)
		{
			if (errorObject is Dictionary<string, object> errorPairs)
			{
				string localizedMessage;
				if (errorPairs.TryGetValue("code", out object codeObject))
				{
					if (!(codeObject is string codeString))
					{
						return null;
					}
					
					string localizationKey = "gxc_err_" + codeString;
					localizedMessage = getLocalizedStringStrategy(localizationKey);
					return localizedMessage;
				}
				return null;
			}

			return null;
		}
		 
		private readonly IOperaAuthorizedModule output;
		private Func<string, string> getLocalizedStringStrategy;
	}
}
