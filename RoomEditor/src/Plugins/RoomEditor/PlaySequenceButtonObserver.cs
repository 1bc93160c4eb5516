/*
 * Counts how many sequences are playing, from the canvas notifications, and releases the play
 * button once that count falls back to zero. Each Update from a playing canvas adds one and each
 * from a stopped canvas takes one away, so overlapping sequences keep the button pressed until the
 * last one stops.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;

namespace SolbeTec.Plugins.RoomEditor
{
    public class PlaySequenceButtonObserver : ISequenceIsPlayingObserver
    {
        public Button PlayAnimationButton { get; set; }
        int runningSequences = 0;

        public void Update(SequenceCanvas canvas)
        {
            if (canvas.IsSequencePlaying)
            {
                OnSequenceStarted();
            }
            else
            {
                OnSequenceStopped();
            }
        }

        private void OnSequenceStarted()
        {
            runningSequences++;
        }

        private void OnSequenceStopped()
        {
            // The count is lowered before the button check, so it stays balanced even while no
            // button is attached.
            runningSequences--;
            if (PlayAnimationButton == null)
            {
                return;
            }
            if (runningSequences > 0)
            {
                return;
            }
            PlayAnimationButton.Pressed = false;
        }
    }
}
