/*
 * Raw bundle entry read by GMPluginBundle; the @ lets the field be named required, and plugins
 * starts as an empty list.
 */
using System.Collections.Generic;

namespace SolbeTec.Plugins;

public class GMPluginBundleJSON
{
    public bool @required = false;
    public string name = "";
    public string bundle_version = "";
    public string bundle_description = "";
    public List<GMPluginJSON> plugins { get; set; } = new List<GMPluginJSON>();
    public string github_url = "";
}
