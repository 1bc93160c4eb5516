/*
 * Finds which option sets in a project the current user's license covers, and recreates licensed
 * sets that are missing once the project has loaded. License categories, plus the test platform
 * value, become type names of the form GM<category>Options. These names are matched, ignoring
 * case, against the project's option objects or against serialisation metadata. A type carrying
 * the marker attribute counts as deprecated and is never recreated.
 */
namespace SolbeTec.Resources;

using System.Collections.Generic;
using System.Linq;
using static SolbeTec.IDE;
using SolbeTec.User;

public class DeprecatedOptionAttribute : System.Attribute
{
}

public static class OptionsAdapterExtensions
{
    /// <summary>
    /// A null resource gives false; otherwise the result depends only on whether the adapter's
    /// runtime type has the marker attribute.
    /// </summary>
    public static bool IsDeprecated(this ResourceBase _resource) => _resource?.adapter<ResourceAdapter>().GetType() switch
    {
        null => false,
        var type => type.IsDeprecated(),
    };
    public static bool IsDeprecated(this ResourceMetaData metaData) => metaData.adapterType.IsDeprecated();
    public static bool IsDeprecated(this System.Type type) => System.Attribute.GetCustomAttributes(type, typeof(DeprecatedOptionAttribute)).Length > 0;
}

public class GMProjectAdapter : IDEResourceAdapter
{
    public GMProjectAdapter(ResourceBase _res) : base(_res)
    {
    }

    /// <summary>
    /// Only an exact GMMainOptions type matches, so a subclass instance would not be returned.
    /// </summary>
    public GMMainOptions? GetMainOptions() =>
        (Resource as GMProject)?.Options.FirstOrDefault(x => x.GetType() == typeof(GMMainOptions)) as GMMainOptions;

    public List<GMOptionsBase> GetLicensedOptions()
    {
        var project = Resource as GMProject;
        var options = new List<GMOptionsBase>();
        // Main options are placed first and keep that place through Distinct below.
        options.Add(GetMainOptions());

        var licensed = UserManager.GetCurrentUser()?.License?.GetLicensedCategories()?.ToList() ?? new List<string>();
        licensed.Add(TargetManager.TestPlatform_Actual.ToLower());
        foreach (var category in licensed)
        {
            // For example, category "Windows" gives "gmwindowsoptions", which is compared with
            // each option's lower-cased type name.
            var typename = ("GM" + category + "Options").ToLower();
            var option = project?.Options?.FirstOrDefault(x => x?.GetType()?.Name.ToLower() == typename);
            if (option != null)
            {
                options.Add(option);
            }
        }

        // Removes repeats, such as when the test platform is also a licensed category, keeping
        // first-seen order.
        return options.Distinct().ToList();
    }

    public override void PostDeserialise(GMProject _project) => VerifyLicensedOptions();

    public void VerifyLicensedOptions()
    {
        var project = Resource as GMProject;
        var licensed = UserManager.GetCurrentUser()?.License?.GetLicensedCategories()?.ToList() ?? new List<string>();
        licensed.Add(TargetManager.TestPlatform_Actual.ToLower());
        // Adding "main" makes the main options set count as licensed in this check.
        licensed.Add("main");
        // Keeps metadata whose type name equals GM<category>Options for some licensed category,
        // ignoring case.
        var licensedOptions = SerialiseInfo.MetaData().Where(_meta => licensed.Find(_x => _meta.type.Name.ToLower() == ("GM" + _x + "Options").ToLower()) != null);
        foreach (var md in licensedOptions)
        {
            // The existing set is found by the metadata's name, not its type name.
            var option = project.Options.FirstOrDefault(x => x?.GetType().Name.ToLower() == md.name.ToLower());
            var rmd = md as ResourceMetaData;
            // Retired sets are never recreated, even when licensed and absent.
            // A new set is made live in the project as a loaded one is, so its config values apply,
            // and marked changed, so the save that links it writes its file.
            if (option == null && !rmd.IsDeprecated() && rmd.createResource() is { } resource && project.AddResourceToStorage(resource, false))
            {
                resource.PostDeserialise(project);
                resource.SetDirty();
            }
        }
    }
}
