using System;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    /// <summary>
    /// Automatic gain control: brings the RMS level of each block of 1024 frames toward Threshold
    /// (dBFS). The gain is limited to MaxGain, moves a fifth of the way per block, ramps within the
    /// block, and never drives a sample past ±1. Near-silent blocks keep the gain.
    /// </summary>
    internal class AGC : AudioProcessor
    {
        private const int BlockFrames = 1024;
        private const float MaxGain = 10f;
        private const float SilenceLevel = 0.0001f;

        private float gain;

        public float Threshold;

        public AGC(AudioInfo info, AudioStream audioStream) : base(info, audioStream)
        {
            Threshold = -20;
            gain = 1;
        }

        public override void ProcessData(float[] data, int dataLength, long streamPosition)
        {
            if (!Enable)
                return;

            float target = (float)Math.Pow(10, Threshold / 20);
            int blockLength = BlockFrames * info.Channels;

            for (int start = 0; start < dataLength; start += blockLength)
            {
                int end = Math.Min(start + blockLength, dataLength);
                double sum = 0;
                float peak = 0;
                for (int i = start; i < end; i++)
                {
                    sum += data[i] * data[i];
                    peak = Math.Max(peak, Math.Abs(data[i]));
                }
                float rms = (float)Math.Sqrt(sum / (end - start));

                float wanted = rms > SilenceLevel ? Math.Min(MaxGain, target / rms) : gain;
                float next = gain + (wanted - gain) * 0.2f;
                float from = gain;
                if (peak > 0)
                {
                    next = Math.Min(next, 1 / peak);
                    from = Math.Min(from, 1 / peak);
                }

                for (int i = start; i < end; i++)
                {
                    float sample = data[i] * (from + (next - from) * (i - start) / (end - start));
                    data[i] = Math.Max(-1f, Math.Min(1f, sample));
                }
                gain = next;
            }
        }

        public override void Reset()
        {
            gain = 1;
        }
    }
}
