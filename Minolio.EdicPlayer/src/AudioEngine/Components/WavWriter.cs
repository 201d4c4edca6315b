/*
 * Writes interleaved float samples to a wav file through the Bass.Net WaveWriter. Samples are
 * converted to unsigned 8-bit or signed 16-bit integers for those depths and passed through as
 * floats above 16 bits. Dispose closes the writer once.
 */
using System;
using Un4seen.Bass.Misc;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal class WavWriter : AudioStreamWriter, IDisposable
    {
        WaveWriter waveWriter;
        byte[] buffer8;
        short[] buffer16;

        bool disposed;

        public WavWriter(string path, int channels, int sampleRate, int bitDepth) : base(path, channels, sampleRate, bitDepth)
        {
            waveWriter = new WaveWriter(path, channels, sampleRate, bitDepth, true);
        }

        private void write(byte[] data, int length)
        {
            waveWriter.Write(data, length);
        }
        private void write(short[] data, int length)
        {
            // The byte count passed on is twice the sample count for 16-bit data and four times
            // for floats, so 1024 samples give 2048 and 4096 bytes.
            waveWriter.Write(data, length * 2);
        }
        private void write(float[] data, int length)
        {
            waveWriter.Write(data, length * 4);
        }

        public override void Write(float[] data, int length)
        {
            if (bitDepth <= 8)
            {
                if(buffer8 == null || buffer8.Length != length)
                    buffer8 = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    // Clamped to -1..1 and then mapped to 0..255, so -1 gives 0, 0 gives 127 and 1
                    // gives 255.
                    buffer8[i] = (byte)((Math.Max(-1f, Math.Min(1f, data[i])) + 1) / 2 * 255);
                }
                write(buffer8, length);
            }
            else if (bitDepth > 8 && bitDepth <= 16)
            {
                if (buffer16 == null || buffer16.Length != length)
                    buffer16 = new short[length];
                for (int i = 0; i < length; i++)
                {
                    // Scaled by 32767, so 1 gives 32767 and -1 gives -32767, and -32768 is never
                    // produced.
                    buffer16[i] = (short)(Math.Max(-1f, Math.Min(1f, data[i])) * 32767);
                }
                write(buffer16, length);
            }
            else if (bitDepth > 16)
            {
                write(data, length);
            }
        }

        public override void Dispose()
        {
            if (!disposed)
            {
                waveWriter.Close();
                disposed = true;
            }
        }
    }
}
