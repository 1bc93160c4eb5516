using System.IO;
using System.Linq;

namespace Core.CoreOS.System
{
    /// <summary>
    /// Whether the machine is a laptop and runs on its battery, read from the power supplies the
    /// OS reports (Linux: /sys/class/power_supply). Where the OS reports none, the answer is no.
    /// </summary>
    public static class Laptop
    {
        const string PowerSupplies = "/sys/class/power_supply";

        public static bool IsRunningOnLaptop => Batteries().Any();

        public static bool IsRunningOnBattery => Batteries().Any(_battery => ReadValue(_battery, "status") == "Discharging");

        private static string[] Batteries()
        {
            if (!Directory.Exists(PowerSupplies)) return new string[0];
            return Directory.GetDirectories(PowerSupplies).Where(_supply => ReadValue(_supply, "type") == "Battery").ToArray();
        }

        private static string ReadValue(string _supply, string _name)
        {
            try
            {
                return File.ReadAllText(Path.Combine(_supply, _name)).Trim();
            }
            catch (IOException)
            {
                return "";
            }
        }
    }
}
