/*
 * Adds a change-shader-type submenu with one checkbox entry per offered shader type for the
 * selected shaders. GLSLES, GLSL and HLSL9 are always offered, and PSSL is added when the user's
 * allowed platforms include ps4 or ps5. Each checkbox shows whether any selected shader uses that
 * type. Choosing an entry sets that type on every selected shader.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.User;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Extensions
{
    internal class GMShader_MenuExtension : IAssetMenuExtension
    {
        #region IAssetMenuExtension Members

        public Type[] SupportedTypes
        {
            get { return m_supportedTypes; }
        }

        public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<IdReference> _selectedAssets, IdReference _primaryAsset, ContextMenu _menu)
        {
            IEnumerable<GMShader> shaders = _selectedAssets.Select( _id => _id.resource as GMShader ).Where( _res => _res != null );
            if ( shaders.Any() )
            {
                // This is not efficient but we will not expect 1000s of shaders...

                ContextMenu shaderTypeMenu = new ContextMenu();
                
                List<eShaderType> availableShaderTypes = new List<eShaderType>() {eShaderType.GLSLES, eShaderType.GLSL, eShaderType.HLSL9};
                if (TargetManager.UserAllowedPlatforms.Contains("ps4") )
                {
                    availableShaderTypes.Add( eShaderType.PSSL );
                }
                if (TargetManager.UserAllowedPlatforms.Contains("ps5") )
                {
                    availableShaderTypes.Add( eShaderType.PSSL );
                }

                // Deferred query over the selection: it is evaluated again for every Contains and
                // Count call in the loop.
                var shaderTypes = shaders.Select( _shader => _shader.type ).Distinct();
                foreach ( eShaderType stype in availableShaderTypes )
                {
                    bool shaderUsesType = shaderTypes.Contains( stype );
                    // The entry is created unchecked and then set from the selection. The callback
                    // ignores the checkbox value and always applies stype to all selected shaders.
                    var entry = shaderTypeMenu.AddLocalisedCheckBoxEntry( "ShaderType_" + stype,  false,
                                                                        checked_ => SetShaderType( shaders, stype ) );

                    // Make checkbox reflect current state (just in case multiple items are selected and they have different types)
                    entry.CheckBox.SetChecked(shaderUsesType);

                    if ( shaderTypes.Count() > 1 )
                    {
                        // If we have more than one unique type, then we want tristate style checkboxes so the user sees they are not all the same
                        entry.CheckBox.CheckBoxStyle = "menu_entry_checkbox_inactive";
                        entry.CheckBox.HandleMouseEvents = true;
                    }
                }

                _menu.AddLocalisedSubMenuEntry( "Shader_ChangeShaderType", shaderTypeMenu );
            }
        }

        /// <summary>
        /// Writes the new type straight onto each shader and logs each change. Unlike the group
        /// assignments, it does not go through the undo manager.
        /// </summary>
        private void SetShaderType(IEnumerable<GMShader> _shaderList, eShaderType _shaderType)
        {
            foreach ( GMShader shader in _shaderList )
            {
                Console.WriteLine("Shader:{0} type->{1}", shader.name, _shaderType);
                shader.type = _shaderType;
            }
        }
        #endregion // IAssetMenuExtension Members

        #region Private Member Data

        private Type[] m_supportedTypes = new Type[] { typeof( GMShader ) };

        #endregion // Private Member Data



    }
}
