using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
	public class GMExtensionFunctionAdapter : IDEResourceAdapter
	{
		/// <summary>
		/// Builds a signature such as "(string, number)": from help text when there is any, or else
		/// from argument type codes where 1 means string and every other code means number.
		/// </summary>
		public string GetArgsString()
		{
			GMExtensionFunction item = (GMExtensionFunction)Resource;
			string text = "(";
			if (string.IsNullOrEmpty(item.help))
			{
				IEnumerator<int> enumerator = item.args.GetEnumerator();
				// No arguments give "()".
				if (enumerator.MoveNext())
				{
					int current = enumerator.Current;
					text += ((current == 1) ? "string" : "number");
					while (enumerator.MoveNext())
					{
						current = enumerator.Current;
						text += ((current == 1) ? ", string" : ", number");
					}
				}
			}
			else
			{
				// From help like "f(a, b)" this takes "a, b"; a ')' before the '(' or no ')' at
				// all gives "()".
				int num = item.help.IndexOf('(');
				if (num > -1)
				{
					int num2 = item.help.IndexOf(')');
					if (num2 > num)
					{
						var length = num2 - num - 1;
						text += item.help.Substring(num + 1, length);
					}
				}
				else
				{
					// Help with no parenthesis has every space removed and is used whole.
					text += item.help.Replace(" ", string.Empty);
				}
			}
			return text + ")";
		}
		public GMExtensionFunctionAdapter(ResourceBase _res)
			: base(_res)
		{
		}
	}
}
