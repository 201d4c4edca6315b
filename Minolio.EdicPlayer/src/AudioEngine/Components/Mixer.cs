/*
 * Downmixes interleaved audio in place, replacing each frame's samples with their average on the
 * first two channels and silence on any others.
 */
namespace Minolio.EdicPlayer.AudioEngine.Components
{
    class Mixer : AudioProcessor
    {
        public Mixer(AudioInfo info, AudioStream audioFileStream) : base(info, audioFileStream)
        {

        }


        public override void ProcessData(float[] data, int dataLength, long streamPosition)
        {
            // Disabled or mono input passes through unchanged; this also keeps the write at index
            // plus one inside the frame.
            if (!Enable || info.Channels <= 1)
            {
                return;
            }

            int iDataIndex = 0;

            // A trailing partial frame shorter than the channel count is left untouched.
            while (iDataIndex + info.Channels <= dataLength)
            {
                float fSum = 0;

                for (int channelIndex = 0; channelIndex < info.Channels; channelIndex++)
                {
                    fSum += data[iDataIndex + channelIndex];
                    data[iDataIndex + channelIndex] = 0;
                }

                // For example, stereo samples 0.4 and 0.2 both become 0.3.
                fSum /= info.Channels;

                data[iDataIndex] = fSum;
                data[iDataIndex + 1] = fSum;

                iDataIndex += info.Channels;
            }
        }


    }
}
