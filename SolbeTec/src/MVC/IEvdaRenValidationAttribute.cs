/*
 * Contract for validation attributes that name a warning-suppression preference.
 */
using QRCoder;
using System.Runtime.CompilerServices;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC
{
    public interface IEvdaRenValidationAttribute
    {
        string DontShowWarningPreference { get; }
    }
}
