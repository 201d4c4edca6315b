/*
 * Runs NoiseReduction over a block in overlapping windows of WinSize interleaved samples,
 * advancing half a window each time. Each output half-window is the first half of the current
 * processed window plus the second half of the previous one.
 */
using System;
using Minolio.EdicPlayer.AudioEngine.Primitives;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal class NR : AudioProcessor
    {
        public readonly int WinSize;
        public NoiseProfile NoiseProfile;

        private NoiseReduction noiseReduction;

        private float[] window;
        private float[] prevWindow;

        public float Intensity;

        public NR(AudioInfo info, AudioStream audioStream) : base(info, audioStream)
        {
            NoiseProfile = new NoiseProfile(info.Channels);

            noiseReduction = new NoiseReduction(info.Channels);
            // WinSize counts interleaved samples: the algorithm's window size times the channel
            // count.
            WinSize = noiseReduction.WinSize * info.Channels;
            window = new float[WinSize];
            prevWindow = new float[WinSize];
            Intensity = 0.5f;
        }

        public override void ProcessData(float[] data, int dataLength, long streamPosition)
        {
            if (!Enable)
                return;

            // Clearing prevWindow stops overlap from carrying across blocks, so each block's first
            // half-window gets only its own window.
            for (int i = 0; i < prevWindow.Length; i++)
                prevWindow[i] = 0;

            for (int i = 0; i < dataLength; i += window.Length)
            {
                // A tail shorter than a window gets the second half of the last processed window
                // for up to half a window, and zeros after that.
                if (dataLength - i < window.Length)
                {
                    for (int j = i; j < dataLength; j++)
                    {
                        if (j - i < window.Length / 2)
                            data[j] = prevWindow[j - i + window.Length / 2];
                        else
                            data[j] = 0;
                    }
                    break;
                }

                Array.Copy(data, i, window, 0, window.Length);

                //processing of window by algorithm
                noiseReduction.RemoveNoise(window, Intensity, NoiseProfile.NoiseProfileData, info.OutputChannels);

                for (int j = 0; j < window.Length / 2; j++)
                {
                    data[i + j] = prevWindow[window.Length / 2 + j] + window[j];
                }

                Array.Copy(window, prevWindow, window.Length);
                // Combined with the loop's increment, this advances by half a window; a 4096
                // window gives starts 0, 2048, 4096 and so on.
                i -= window.Length / 2;
            }
        }
    }
}
