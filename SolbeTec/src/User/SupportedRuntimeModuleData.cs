/*
 * Holds a runtime module's target, an optional required feature and a receipt id that defaults to
 * the target in lowercase.
 */
namespace SolbeTec.User
{
    public class SupportedRuntimeModuleData
    {
        public string target;
        public string requiredFeature;
        public string reciptId;

        public SupportedRuntimeModuleData(string _target, string _requiredFeature, string _reciptId = null)
        {
            target = _target;
            requiredFeature = _requiredFeature;
            // Example: target "Windows" with a null or empty receipt id gives "windows"; in that
            // case a null target makes ToLower throw NullReferenceException.
            if (!string.IsNullOrEmpty(_reciptId))
            {
                reciptId = _reciptId;
                return;
            }
            reciptId = _target.ToLower();
        }
    }
}
