/*
 * Defines the data for Go To search results: a pair of float weights for name and type matching,
 * and a search result that carries the matched resource and its resource type.
 */
namespace SolbeTec.Plugins.CorePlugins
{
    using Core.Utils.FuzzySearch;
    using MVC;
    using MVCFormat;

    //=========================================================================================================
    public struct GoToSearchBias
    {
        public float    NameBias;
        public float    TypeBias;
        public GoToSearchBias(float _name, float _type)
        {
            NameBias = _name;
            TypeBias = _type;
        }
    }

    //=========================================================================================================
    public class GoToSearchResult : SearchResult
    {
        //.....................................................................................................
        public readonly GMResource_Controller Resource;
        public eResource ResourceType;
        /// <summary>
        /// Text and priority go to SearchResult, with priority defaulting to 0. ResourceType is
        /// derived from the resource's modelName, so the resource must be non-null.
        /// </summary>
        public GoToSearchResult(GMResource_Controller _resource,
                                string _text, int _priority = 0)
                                : base(_text, _priority)
        {
            this.Resource = _resource;
            this.ResourceType = ResourceHelper.GetTypeFromModelName(_resource.modelName);
        }
        
    }
}
