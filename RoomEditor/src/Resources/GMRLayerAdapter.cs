/*
 * Adapts a room layer for the IDE and carries a public locked flag. Construction copies the global
 * grid spacing preferences onto the layer. LayersChanged raises change notifications for both
 * "layers" and "inheritSubLayers".
 */
namespace SolbeTec.Resources
{
    using FileIO;
    using SolbeTec.Core.Utils.Preferences;

    public class GMRLayerAdapter : IDEResourceAdapter
    {
        public bool locked = false;

        public void LayersChanged()
        {
            GMRLayer adapterRes = Resource as GMRLayer;
            // Both notifications are raised, so listeners on either property refresh.
            adapterRes.Throw_Change("layers", null, true);
            adapterRes.Throw_Change("inheritSubLayers", null, true);
        }

        public GMRLayerAdapter(ResourceBase _res)
            : base(_res)
        {
            // apply global grid settings
            GMRLayer adapterRes = Resource as GMRLayer;
            // This overwrites whatever gridX and gridY the layer held, each time an adapter is
            // created.
            adapterRes.gridX = PreferencesManager.Get<int>("cloud.Room Editor.Grid Settings.XSpacing", false);
            adapterRes.gridY = PreferencesManager.Get<int>("cloud.Room Editor.Grid Settings.YSpacing", false);
        }
    }
}
