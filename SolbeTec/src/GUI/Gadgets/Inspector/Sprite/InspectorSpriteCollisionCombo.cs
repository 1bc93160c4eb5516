/*
 * Provides a combo box listing sprite collision kinds. Entries are created once and then enabled
 * or disabled according to the sprite types among the inspected targets. A non-nine-slice sprite
 * disables RecTrue. A nine-slice sprite disables every kind except RecTrue and Precise. In a mixed
 * selection, Precise is the only kind left active.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector.Sprite
{
    public class InspectorSpriteCollisionCombo : ComboBox
    {
        /// <summary>
        /// Keyed by collision kind, which prevents duplicate entries when the combo is bound again.
        /// </summary>
        Dictionary<eSpriteColKind, GUIBase> m_collisionEntries = new Dictionary<eSpriteColKind, GUIBase>();
        
        public InspectorSpriteCollisionCombo() : base()
        {
            StyleName = "inspector_enum";
        }

        public override void BindInspectable(SolbeTec.Inspector.InspectableAttribute _inspectable, bool _recurse = true)
        {
            // Entries are added on the first bind, with the dictionary keeping the gadget for
            // each kind.
            foreach (eSpriteColKind entry in new[] { eSpriteColKind.Precise, eSpriteColKind.Rectangle, eSpriteColKind.RectangleRotation, eSpriteColKind.Ellipse, eSpriteColKind.Disabled, eSpriteColKind.Diamond, eSpriteColKind.RecTrue })
            {
                if (m_collisionEntries.ContainsKey(entry))
                    continue;
                GUIBase item = ListBox.MakeEnumItem(typeof(eSpriteColKind), entry.ToString());
                m_collisionEntries[entry] = item;
                AddItem(item);
            }

            base.BindInspectable(_inspectable, _recurse);

            // Runs after the base bind so the deactivation reflects the targets that are now
            // inspected.
            UpdateCollisionEntries();
        }

        public override void SetInspectableTargets( IEnumerable<object> _objects, bool _recurse = true )
        {
            foreach(var entry in m_collisionEntries)
            {
                // Every entry is reactivated before the new targets are applied and the rules are
                // re-evaluated.
                entry.Value.Deactivated = false;
            }

            base.SetInspectableTargets(_objects, _recurse);

            UpdateCollisionEntries();
        }

        private void UpdateCollisionEntries()
        {
            // Targets that are not GMSprite are ignored. If there are no sprites, both flags are
            // false and every entry stays active.
            var sprites = InspectableInvocationTargets.Select(_obj => _obj as GMSprite).Where(_s => _s != null);

            bool containsNineslice = sprites.Any(_s => _s.type == eGMSpriteType.NineSlice);
            bool containsNonNineslice = sprites.Any(_s => _s.type != eGMSpriteType.NineSlice);

            foreach(var entry in m_collisionEntries)
            {
                // For example, one nine-slice and one normal sprite disable RecTrue through this
                // line and every kind but Precise and RecTrue through the next.
                bool isDeactivated = containsNonNineslice && entry.Key == eSpriteColKind.RecTrue;
                isDeactivated |= containsNineslice && entry.Key != eSpriteColKind.RecTrue && entry.Key != eSpriteColKind.Precise;

                entry.Value.Deactivated = isDeactivated;
            }
        }
    }
}
