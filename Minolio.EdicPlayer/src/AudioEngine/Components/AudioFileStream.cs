using Un4seen.Bass;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    /// <summary>
    /// The decoding float stream over the file, read by the workers and the processing chain.
    /// </summary>
    internal class AudioFileStream : AudioStream
    {
        public AudioFileStream(string path) : base(path, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT)
        {
        }
    }
}
