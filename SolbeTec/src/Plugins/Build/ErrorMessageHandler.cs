/*
 * Pulls error codes out of a JSON response whose "errors" member is an array of objects that each
 * carry a string "code", and turns those codes into localized text for an output module.
 * ExtractErrorCodesFromResponse is static and starts from raw text, and any parse failure gives an
 * empty list. ShowErrorMessageFromResponseData starts from an already deserialized dictionary and
 * maps each entry through ToErrorMessage. ToErrorMessage builds a "gxc_err_" key and passes it to
 * the delegate given at construction. Entries that aren't objects, lack a string code or localize
 * to null are dropped.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.Core.Utils.FileAPI;
using System.Web;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.Build
{
	public class ErrorMessageHandler
    {
        private readonly IOperaAuthorizedModule output;

        /// <summary>
        /// Maps a resource key to display text; it is invoked only by ToErrorMessage, with keys of
        /// the form "gxc_err_" plus the error code.
        /// </summary>
        private Func<string, string> getLocalizedStringStrategy;

        public ErrorMessageHandler(IOperaAuthorizedModule output, Func<string, string> getLocalizedStringStrategy )
        {
            this.output = output ?? throw new ArgumentNullException(nameof(output));
            this.getLocalizedStringStrategy = getLocalizedStringStrategy;
        }

        public static List<string> ExtractErrorCodesFromResponse(string response)
        {
            List<string> errors = new List<string>();

            try
            {
                // The cast expects JSON objects as Dictionary<string, object> and arrays as
                // ArrayList; a failure here, including a top-level value that isn't an object,
                // ends in the catch with an empty list.
                var deserializedResponse = (Dictionary<string, object>)JsonHelper.DeserializeObject(response);

                object errorsObject;
                if (deserializedResponse.TryGetValue("errors", out errorsObject))
                {
                    ArrayList errorArray = errorsObject as ArrayList;
                    if (errorArray != null)
                    {
                        // Every test below uses "as", so malformed entries are skipped rather than
                        // thrown on; for example {"errors":[{"code":"a"},{"code":5},"x"]} yields
                        // just ["a"].
                        foreach (var el in errorArray.ToArray())
                        {
                            var errorObject = el as Dictionary<string, object>;
                            if (errorObject != null)
                            {
                                object codeObject;
                                if (errorObject.TryGetValue("code", out codeObject))
                                {
                                    var code = codeObject as string;
                                    if (code != null)
                                    {
                                        errors.Add(code);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Parse error or something wrong, let the other functions deal with it
            }

            return errors;
        }

        public void ShowErrorMessageFromResponseData(Dictionary<string, object> deserializedResponse)
        {
            // Kept when there is no errors array or when every entry is dropped.
            string errorMessage = "<unknown>";

            object errorsObject;
            if (deserializedResponse.TryGetValue("errors", out errorsObject))
            {
                var errorArray = errorsObject as ArrayList;
                if (errorArray != null)
                {
                    var messages = errorArray.ToArray()
                        .Select(ToErrorMessage)
                        .Where(message => message != null);

                    if (messages.Count() > 0)
                    {
                        // For example, two entries whose codes localize to "Bad name" and "Too
                        // big" give "Bad name; Too big".
                        errorMessage = string.Join("; ", messages);
                    }
                }
            }

            output.Output("Create Error: {0}", errorMessage);
        }

        private string ToErrorMessage(object errorObject)
        {
            var error = (errorObject as Dictionary<string, object>);
            object code;
            if (error != null && error.TryGetValue("code", out code))
            {
				if ( !( code is string ) )
                {
                    return null;
                }
				// For example, code "timeout" becomes the key "gxc_err_timeout".
				string inner = "gxc_err_" + ( code as string );
                return getLocalizedStringStrategy.Invoke( inner );
            }

            return null;
        }
    }
}
