/*
 * Wraps Android Proguard options in a proxy whose one property is stored as a JSON preference,
 * while the inner type holds a single boolean preference.
 */
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.GUI.Gadgets.Settings
{
   public class AndroidProguardOptionsProxy
   {

      [Prefs("game.Android.Packaging.Proguard", int.MaxValue, "Proguard Options", "Proguard", ePrefType.JSON)]
      public AndroidProguardOptions Proguard { get; set; }

      public AndroidProguardOptionsProxy()
      {
         // Creates the inner options at construction, so Proguard is not null and Proxy starts
         // false.
         this.Proguard = new AndroidProguardOptions();
      }
   }

   public class AndroidProguardOptions
   {
      [Prefs("Proxy", int.MaxValue, "Proxy", null, ePrefType.boolean)]
      public bool Proxy { get; set; }

      public AndroidProguardOptions()
      {
         this.Proxy = false;
      }
   }
}
