/*
 * Base for audio components: holds the AudioInfo and AudioStream that each derived component reads
 * from and hooks into.
 */
namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal abstract class AudioComponent
    {
        protected AudioInfo info;
        protected AudioStream audioStream;

        public AudioComponent(AudioInfo info, AudioStream audioStream)
        {
            this.info = info;
            this.audioStream = audioStream;
        }
    }
}
