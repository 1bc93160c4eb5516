/*
 * Builds a submenu for changing the shader type of the selected non-ghost shaders, with one
 * checkbox entry per available type. The list always holds GLSLES, GLSL and HLSL11, and PSSL is
 * added when the user's allowed platforms include the matching identifiers. A type is checked when
 * any selected shader already uses it. Choosing an entry sets that type on every selected shader.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.User;

namespace SolbeTec.Plugins.AssetBrowser.Extensions;

class GMShader_MenuExtension : IAssetMenuExtension
{
    private readonly Type[] m_supportedTypes = new Type[] { typeof(GMShader) };
        
    public Type[] SupportedTypes => m_supportedTypes;

    public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<ResourceBase> _selectedAssets, ResourceBase _primaryAsset, ContextMenu _menu)
    {
        var shaders = _selectedAssets.Select(_id => _id as GMShader).Where(_res => _res != null && !_res.IsGhost()).ToList();
        if (shaders.Any())
        {
            var changeTypeMenu = new ContextMenu();
                
            var shaderTypes = new List<eShaderType>
            {
                eShaderType.GLSLES,
                eShaderType.GLSL,
                eShaderType.HLSL11,
            };
            if (TargetManager.UserAllowedPlatforms.Contains("ps4"))
                shaderTypes.Add(eShaderType.PSSL);
            if (TargetManager.UserAllowedPlatforms.Contains("ps5"))
                shaderTypes.Add(eShaderType.PSSL);
            var enumerable = shaders.ToArray();
            // This is a deferred query, so it is re-evaluated each time Contains or Count is
            // called in the loop below.
            var existingShaderTypes = enumerable.Select(_shader => _shader.type).Distinct();
            foreach (var stype in shaderTypes)
            {
                var selected = existingShaderTypes.Contains(stype);
                var menuItem = changeTypeMenu.AddLocalisedCheckBoxEntry("ShaderType_"+stype, false, _checked =>
                {
                    // The checked state passed to the callback is ignored; any click applies stype
                    // to the whole selection.
                    SetShaderType(enumerable, stype);
                });
                menuItem.CheckBox.SetChecked(selected);

                // When the selection mixes types, several entries are checked at once; for
                // example, one GLSL and one HLSL11 shader check both, so the checkboxes switch to
                // the inactive style.
                if (existingShaderTypes.Count() > 1)
                {
                    // Multiple shader types selected. Relies on the shaders of the same type and not duplicates.
                    menuItem.CheckBox.CheckBoxStyle = "menu_entry_checkbox_inactive";
                    menuItem.CheckBox.HandleMouseEvents = true;
                }
            }

            _menu.AddLocalisedSubMenuEntry("Shader_ChangeShaderType", changeTypeMenu);
        }
    }

    private void SetShaderType(IEnumerable<GMShader> _shaderList,eShaderType _shaderType)
    {
        foreach (GMShader shader in _shaderList)
        {
            Console.WriteLine("Shader:{0} type->{1}", shader.name, _shaderType);
            shader.type = _shaderType;
        }
    }
}
