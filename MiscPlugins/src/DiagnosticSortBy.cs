/*
 * Lists diagnostic sort orders by code, message or resource, each also in a descending form.
 */
using System.IO.Compression;

namespace SolbeTec.Plugins.MiscPlugins
{
	public enum DiagnosticSortBy
	{
		Code,
		CodeDescending,
		Message,
		MessageDescending,
		Resource,
		ResourceDescending,
	}
}
