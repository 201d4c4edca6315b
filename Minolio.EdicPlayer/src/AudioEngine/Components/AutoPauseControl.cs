/*
 * Drives a cycle of automatic pauses for an AudioPlayer. UpdateProgress receives elapsed time;
 * progress grows while playing and shrinks while paused. Passing AutoPauseDuration pauses
 * playback, and dropping below zero resumes it.
 */
namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal class AutoPauseControl
    {
        private AudioPlayer audioPlayer;

        /// <summary>
        /// The interval total that corresponds to a progress of 1.0; AutoPauseDuration is a
        /// fraction of it, so 0.3 means 3000.
        /// </summary>
        public readonly int AutoPauseDurationLimit = 10000;
        private float progress;
        private bool paused;
        private float autoPauseDuration;

        private bool activated;

        public float Progress
        {
            get
            {
                return progress;
            }
        }

        public bool Paused
        {
            get
            {
                return paused;
            }
        }

        public float AutoPauseDuration
        {
            get
            {
                return autoPauseDuration;
            }
            set
            {
                if (value < 0)
                {
                    autoPauseDuration = 0;
                    return;
                }
                if (value > 1.0f)
                {
                    autoPauseDuration = 1.0f;
                    return;
                }

                autoPauseDuration = value;
            }
        }

        public AutoPauseControl(AudioPlayer audioPlayer)
        {
            this.audioPlayer = audioPlayer;
        }

        public void UpdateProgress(int interval)
        {
            // Durations up to 1000/10000 = 0.1 switch the feature off and reset progress.
            if (autoPauseDuration <= 1000f/AutoPauseDurationLimit)
            {
                progress = 0;
                return;
            }

            if (audioPlayer.ActivePlaying || paused)
            {
                // With interval 100, each call adds 0.01 while playing, so at duration 0.3
                // playback pauses after about 30 calls. While paused, progress falls by 0.01 per
                // call until it goes below 0 and play resumes.
                progress += paused ? -(float)interval / AutoPauseDurationLimit : (float)interval / AutoPauseDurationLimit;

                if (progress < 0)
                {
                    paused = false;
                    if (!audioPlayer.ActivePlaying)
                        audioPlayer.PlayPause();
                }

                if (progress > AutoPauseDuration)
                {
                    paused = true;
                    if (audioPlayer.ActivePlaying)
                        audioPlayer.PlayPause();
                }
            }
        }
    }
}
