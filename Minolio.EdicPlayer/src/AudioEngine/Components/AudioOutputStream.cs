using Un4seen.Bass;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    /// <summary>
    /// The played float stream over the same file.
    /// </summary>
    internal class AudioOutputStream : AudioStream
    {
        public AudioOutputStream(string path) : base(path, BASSFlag.BASS_SAMPLE_FLOAT)
        {
        }
    }
}
