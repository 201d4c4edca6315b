/*
 * Base for file writers: keeps the target channel count, sample rate and bit depth, and derived
 * writers convert float blocks to that format and write them.
 */
namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal abstract class AudioStreamWriter
    {
        protected int bitDepth;
        protected int channels;
        protected int sampleRate;

        public abstract void Write(float[] data, int length);

        public abstract void Dispose();

        public AudioStreamWriter(string path, int channels, int sampleRate, int bitDepth)
        {
            this.bitDepth = bitDepth;
            this.channels = channels;
            this.sampleRate = sampleRate;
        }
    }
}
