/*
 * Routes device editing for the Amazon Fire target to its own editor command; everything else
 * comes from the Android device manager.
 */
using SolbeTec;
using SolbeTec.Core.Adb;
using SolbeTec.Core.NDK;
using SolbeTec.Core.TSClient;
using SolbeTec.GUI;
using SolbeTec.MVCFormat;
using SolbeTec.Resources;
namespace SolbeTec.Plugins.CorePlugins.Build
{
    class AmazonFireDeviceManager : AndroidDeviceManager 
    {

        public override void EditDevices() 
        {

            SolbeTec.MVC.Command.execute("amazonfire_device_editor");

        }
    }
}
