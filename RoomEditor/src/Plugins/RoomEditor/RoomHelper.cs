/*
 * Builds a room item for a project asset at a given position and registers it with the current
 * project. The single method tests the asset's runtime type in a fixed order: object, sprite,
 * sequence, particle system, then font. The first match creates the matching room item, gives it a
 * unique name, parents it to the layer if one is given, floors its coordinates, links it to the
 * asset and adds it to the project. It returns null when the asset or the current project is null,
 * or when the asset matches none of these types.
 */
using System;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    internal static class RoomHelper
    {
        public static GMRItem CreateInstanceForAsset(ResourceBase _resource, ResourceBase parentLayer, float _xpos, float _ypos)
        {
            if (_resource == null)
            {
                return null;
            }

            // With no current project there is nothing to add the item to, so the method returns
            // before creating anything.
            GMProject project = Resources.ProjectInfo.Current;

            if (project == null)
            {
                return null;
            }

            GMObject obj = _resource as GMObject;

            if (obj != null)
            {
                GMRInstance _instance = new GMRInstance();

                // Object instances are named through a different helper from the one the other
                // item kinds use below.
                _instance.name = GMRoomHelper.CreateUniqueInstanceName(_instance);
                // When no layer is passed, parent keeps whatever value the new item starts with.
                if (parentLayer != null)
                {
                    _instance.parent = parentLayer;
                }

                // Math.Floor rounds toward negative infinity, so 12.7 gives 12 and -0.3 gives -1,
                // and the int cast keeps a whole number; every branch applies the same rule to
                // both coordinates.
                _instance.x = (float)(int)Math.Floor(_xpos);
                _instance.y = (float)(int)Math.Floor(_ypos);

                _instance.objectId = obj;

                // In each branch, adding the item to the project comes last, after every field has
                // been set.
                _instance.AddToProject(project);
                return _instance;
            }

            GMSprite sprite = _resource as GMSprite;

            if (sprite != null)
            {
                GMRSpriteGraphic _instance = new GMRSpriteGraphic();

                _instance.name = GMRoomHelper.CreateUniqueAssetName(_instance);
                if (parentLayer != null)
                {
                    _instance.parent = parentLayer;
                }

                _instance.x = (float)(int)Math.Floor(_xpos);
                _instance.y = (float)(int)Math.Floor(_ypos);

                // Sprite graphics take their animation speed from a preferences setting rather
                // than a fixed value.
                _instance.animationSpeed = PreferencesManager.GetSetting<float>("cloud.Sprite Editor.DefaultAnimAssetSpeed");

                _instance.spriteId = sprite;

                _instance.AddToProject(project);
                return _instance;
            }

            GMSequence sequence = _resource as GMSequence;

            if (sequence != null)
            {
                GMRSequenceGraphic _instance = new GMRSequenceGraphic();

                _instance.name = GMRoomHelper.CreateUniqueAssetName(_instance);

                if (parentLayer != null)
                {
                    _instance.parent = parentLayer;
                }

                _instance.x = (float)(int)Math.Floor(_xpos);
                _instance.y = (float)(int)Math.Floor(_ypos);

                _instance.sequenceId = sequence;

                _instance.AddToProject(project);
                return _instance;
            }

            GMParticleSystem ps = _resource as GMParticleSystem;

            if (ps != null)
            {
                GMRParticleSystem _instance = new GMRParticleSystem();

                _instance.name = GMRoomHelper.CreateUniqueAssetName(_instance);

                if (parentLayer != null)
                {
                    _instance.parent = parentLayer;
                }

                _instance.x = (float)(int)Math.Floor(_xpos);
                _instance.y = (float)(int)Math.Floor(_ypos);

                _instance.particleSystemId = ps;

                _instance.AddToProject(project);
                return _instance;
            }

            GMFont font = _resource as GMFont;

            if (font != null)
            {
                GMRTextItem _instance = new GMRTextItem();
                // The text is set from preferences before the unique name is generated.
                string _txt = PreferencesManager.Get<string>("cloud.Room Editor.textItemDefaultText", false);
                _instance.text = _txt;
                _instance.name = GMRoomHelper.CreateUniqueAssetName(_instance);

                if (parentLayer != null)
                {
                    _instance.parent = parentLayer;
                }

                _instance.x = (float)(int)Math.Floor(_xpos);
                _instance.y = (float)(int)Math.Floor(_ypos);

                _instance.fontId = font;

                _instance.AddToProject(project);
                return _instance;
            }


            // Any other resource type returns null without changing the project.
            return null;
        }

    }
}
