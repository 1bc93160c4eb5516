/*
 * Provides the inspector panel for sound assets, with two buttons looked up in the panel's layout.
 * Once the layout exists, both buttons are found by name and given click handlers. Browse acts
 * only on the first inspected target, while the mixer button passes every sound target at once.
 * BindInspectable then turns the browse button on or off from the bound resource's state. It reads
 * m_browseButton, so the layout must already be created when a bind happens.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    class InspectorSoundInfoPanel : InspectorAssetInfoPanel
    {
        private Button m_browseButton;
        private Button m_mixerButton;

        protected override void ThisLayoutCreated()
        {
            base.ThisLayoutCreated();

            m_browseButton = this.FindGadget<Button>("browse_button", true);
            m_browseButton.OnButtonClick.DoEveryTime(BrowseButtonClicked);

            m_mixerButton = this.FindGadget<Button>("mixer_button", true);
            m_mixerButton.OnButtonClick.DoEveryTime(MixerButtonClicked);
        }

        private void BrowseButtonClicked()
        {
            // Only the first target counts. If there are no targets, or the first is not a
            // GMSound, the click does nothing.
            var sound = InspectableInvocationTargets.FirstOrDefault() as GMSound;

            if (sound == null)
                return;

            Command.execute( "stop_sound", sound );
            // The sound is stopped before the browse command runs. The trailing argument is an
            // action that does nothing.
            Command.execute( "browse_sound_file", sound, new System.Action( () => { } ) );
        }

        public void MixerButtonClicked()
        {
            // Targets that are not GMSound are dropped. An empty list is still sent to the mixer
            // command.
            List<GMSound> sounds = InspectableInvocationTargets
                .Where(t => t is GMSound)
                .Select(t => t as GMSound)
                .ToList();

            Command.execute("open_sound_mixer", sounds);
        }

        public override void BindInspectable(InspectableAttribute inspectable, bool recurse = true)
        {
            base.BindInspectable(inspectable, recurse);

            // res is null when nothing is bound or when the target is not a ResourceBase.
            ResourceBase res = BoundInspectable?.InvocationTarget as ResourceBase;

            // Each flag defaults to true when res or its project is missing, so the browse button
            // ends up disabled whenever the state cannot be checked.
            bool ghost = res?.IsGhost() ?? true;
            bool prefab = res?.IsInPrefabProject() ?? true;
            bool readOnly = res?.project?.isReadOnly ?? true;

            // If the selected asset is read-only, is a ghost or the project is readonly then
            // Disable the browse button
            m_browseButton.RequestDisabled = ghost || prefab || readOnly;

        }
    }
}
