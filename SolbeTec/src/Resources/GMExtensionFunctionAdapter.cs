/*
 * Produces a parenthesised argument signature for an extension function. It reads the signature
 * from its help text, or builds it from its numeric argument type codes when help is empty.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
	public class GMExtensionFunctionAdapter : IDEResourceAdapter
	{
		public string GetArgsString()
		{
			GMExtensionFunction extFunction = (GMExtensionFunction)Resource;
			string signature = "(";
			if (string.IsNullOrEmpty(extFunction.help))
			{
				IEnumerator<int> enumerator = extFunction.args.GetEnumerator();
				if (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					// Code 1 maps to string and every other code to number, so args {1, 2} gives
					// "(string, number)" and no args gives "()".
					signature += ((current == 1) ? "string" : "number");
					while (enumerator.MoveNext())
					{
						current = enumerator.Current;
						signature += ((current == 1) ? ", string" : ", number");
					}
				}
			}
			else
			{
				int openParen = extFunction.help.IndexOf('(');
				if (openParen > -1)
				{
					// Finds the first ')' from the start, so help "f(a, b)" gives "(a, b)" with
					// spaces kept, while a ')' placed before the '(' leaves "()".
					int closeParen = extFunction.help.IndexOf(')');
					if (closeParen > openParen)
					{
						var length = closeParen - openParen - 1;
						signature += extFunction.help.Substring(openParen + 1, length);
					}
				}
				else
				{
					// Without a '(' all spaces are stripped, so "a, b" becomes "(a,b)".
					signature += extFunction.help.Replace(" ", string.Empty);
				}
			}
			return signature + ")";
		}
		public GMExtensionFunctionAdapter(ResourceBase _res)
			: base(_res)
		{
		}
	}
}
