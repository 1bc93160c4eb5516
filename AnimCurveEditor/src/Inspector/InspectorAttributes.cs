using System;

namespace Core.Misc
{
    /// <summary>
    /// Marks an inspector extension as one of the inspector's custom controls. Nothing reads it:
    /// the inspector finds its extensions by their type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CustomInspectorControlAttribute : Attribute
    {
    }
}

namespace SolbeTec.GUI.WindowMgmt
{
    /// <summary>
    /// Marks a gadget as a user control with no owning window, under its layout's name. Nothing
    /// reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class OwnerlessUserControlAttribute : Attribute
    {
        public string LayoutName { get; }

        public OwnerlessUserControlAttribute(string _layoutName)
        {
            LayoutName = _layoutName;
        }
    }
}
