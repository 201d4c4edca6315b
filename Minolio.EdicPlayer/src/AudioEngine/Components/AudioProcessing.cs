/*
 * Builds the processing chain for a stream. Reads from the stream are redirected to
 * BufferedReading, which fills a large buffer from a second file stream. Each time that buffer
 * refills, DC, Mixer, NR and AGC run over it in that order. The AudioProcessors list holds the
 * same four instances.
 */
using System.Collections.Generic;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal class AudioProcessing : AudioComponent
    {
        private const int FftWinSize = 2048;
        
        public readonly List<AudioProcessor> AudioProcessors;
        public readonly BufferedReading BufferedReading;
        public readonly DC DC;
        public readonly Mixer Mixer;
        public readonly NR NR;
        public readonly AGC AGC;

        public AudioProcessing(AudioInfo info, AudioStream audioStream) : base(info, audioStream)
        {
            AudioProcessors = new List<AudioProcessor>();

            this.audioStream.GettingData += audioStream_GettingData;

            BufferedReading = new BufferedReading(this.info, this.audioStream);
            // The buffer holds about five seconds, rounded down to whole 2048-sample windows and
            // multiplied by the channel count, and the padding is half a window per channel. At
            // 44100 Hz stereo, 220500/2048 = 107, so the buffer is 107*2048*2 = 438,272 samples
            // and the padding is 2048.
            BufferedReading.Init(5 * this.info.SampleRate / FftWinSize * FftWinSize * this.info.Channels, FftWinSize * this.info.Channels / 2);
            DC = new DC(this.info, this.audioStream);
            AudioProcessors.Add(DC);
            Mixer = new Mixer(this.info, this.audioStream);
            AudioProcessors.Add(Mixer);
            NR = new NR(this.info, this.audioStream);
            AudioProcessors.Add(NR);
            AGC = new AGC(this.info, this.audioStream);
            AudioProcessors.Add(AGC);

            BufferedReading.UpdatedBuffer += BufferedReading_UpdatedBuffer;
        }

        private void BufferedReading_UpdatedBuffer(float[] data, int dataLength, long streamPosition)
        {
            DC.ProcessData(data, dataLength, streamPosition);
            Mixer.ProcessData(data, dataLength, streamPosition);
            NR.ProcessData(data, dataLength, streamPosition);
            AGC.ProcessData(data, dataLength, streamPosition);

            // For output streams with more than one channel, when DC or Mixer is enabled, channel
            // 0 is copied over channel 1 in every full frame, so frame [a, b] becomes [a, a].
            if (audioStream.GetType() == typeof(AudioOutputStream) && info.Channels > 1)
            {
                if (DC.Enable || Mixer.Enable)
                    for (int i = 0; i + info.Channels <= dataLength; i += info.Channels)
                        data[i + 1] = data[i];
            }
        }

        private int audioStream_GettingData(float[] data, int dataLength)
        {
            return BufferedReading.ReadData(data, dataLength);
        }
    }
}
