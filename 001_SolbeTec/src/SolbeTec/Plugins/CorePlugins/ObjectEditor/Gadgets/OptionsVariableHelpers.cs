using System;
using SolbeTec.Core.Assets;
using SolbeTec.GUI;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    /// <summary>
    /// Interface declaring methods for populating and updating the contents of an options portion of the Object Editor.
    /// </summary>
    interface IOptionsHelper
    {

        /// <summary>
        /// Binds the helper to a window, its root GUI element and the property it shows.
        /// </summary>
        void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _property);

        /// <summary>
        /// Refreshes the shown contents from the bound property.
        /// </summary>
        void Update();
        
    }

    interface IVariableHelper
    {
        /// <summary>
        /// Binds to the base property before any override is applied.
        /// </summary>
        void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _base);

        /// <summary>
        /// Shows the overridden value in place of the base one.
        /// </summary>
        void Override(GMOverriddenProperty_Controller _override);

        /// <summary>
        /// Drops the override and returns to the base property.
        /// </summary>
        void Revoke();

    }
}
