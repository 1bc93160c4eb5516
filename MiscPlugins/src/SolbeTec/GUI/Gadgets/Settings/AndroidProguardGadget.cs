using Core.CoreOS.FileAPI;
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// A Proxy object so we can nest options objects and not have collisions
    /// </summary>
    public class AndroidProguardOptionsProxy
    {
        /// <summary>
        /// Int32.MaxValue here and below is passed as the Prefs ordering or limit argument as it
        /// stands.
        /// </summary>
        [Prefs("game.Android.Packaging.Proguard", Int32.MaxValue, "Proguard Options", "Proguard", ePrefType.children)]
        public AndroidProguardOptions Proguard { get; set; }

        public AndroidProguardOptionsProxy()
        {
            Proguard = new AndroidProguardOptions();
        }
    }

    /// <summary>
    /// Android ProGuard options
    /// </summary>
    public class AndroidProguardOptions
    {
        /// <summary>
        /// The Bool preference named "Proxy" defaults to false in the constructor.
        /// </summary>
        [Prefs("Proxy", Int32.MaxValue, "Proxy", null, ePrefType.boolean)]
        public bool Proxy { get; set; }

        public AndroidProguardOptions()
        {
            Proxy = false;
        }
    }
}
