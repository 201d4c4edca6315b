/*
 * Encodes interleaved float samples to a FLAC file through the native LibFlac stream encoder. The
 * constructor creates the encoder, sets channels, bits per sample, sample rate and compression
 * level 5, and then opens the file. Write converts each block to integers and hands it over.
 * Dispose finishes and deletes the encoder, after which Write and Dispose do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal class FlacWriter : AudioStreamWriter, IDisposable
    {
        IntPtr context;
        int[] buffer;
        byte[] buffer8;
        [DllImport("LibFlac")]
        static extern IntPtr FLAC__stream_encoder_new();
        [DllImport("LibFlac")]
        static extern bool FLAC__stream_encoder_finish(IntPtr context);
        [DllImport("LibFlac")]
        static extern bool FLAC__stream_encoder_delete(IntPtr context);
        [DllImport("LibFlac")]
        static extern bool FLAC__stream_encoder_set_channels(IntPtr context, int value);
        [DllImport("LibFlac")]
        static extern bool FLAC__stream_encoder_set_bits_per_sample(IntPtr context, int value);
        [DllImport("LibFlac")]
        static extern bool FLAC__stream_encoder_set_sample_rate(IntPtr context, int value);
        [DllImport("LibFlac")]
        static extern bool FLAC__stream_encoder_set_compression_level(IntPtr context, int value);
        [DllImport("LibFlac", CharSet = CharSet.Ansi)]
        static extern int FLAC__stream_encoder_init_file(IntPtr context, string file, IntPtr progressCallBack, IntPtr userData);
        [DllImport("LibFlac")]
        private static extern bool FLAC__stream_encoder_process_interleaved(IntPtr context, int[] buffer, int samples);

        public FlacWriter(string path, int channels, int sampleRate, int bitDepth) : base(path, channels, sampleRate, bitDepth)
        {
            context = FLAC__stream_encoder_new();
            FLAC__stream_encoder_set_channels(context, channels);
            FLAC__stream_encoder_set_bits_per_sample(context, bitDepth);
            FLAC__stream_encoder_set_sample_rate(context, sampleRate);
            FLAC__stream_encoder_set_compression_level(context, 5);
            // The settings above are applied before init because libFLAC accepts them only on an
            // encoder that has not been initialised.
            FLAC__stream_encoder_init_file(context, path, IntPtr.Zero, IntPtr.Zero);
        }

        private void write(byte[] data, int length)
        {
            if (context == IntPtr.Zero) return;
            // The int buffer is reallocated only when the block length changes, and it is shared
            // with the path for depths above 8.
            if (buffer == null || buffer.Length != length)
                buffer = new int[length];
            for (int i = 0; i < buffer.Length; i++)
            {
                // Unsigned 8-bit values are centred by subtracting 128, so 255 becomes 127 and 0
                // becomes -128.
                buffer[i] = data[i] - 128;
            }
            // libFLAC counts samples per channel here, so the interleaved length is divided by
            // channels; 1024 stereo values are 512 frames.
            FLAC__stream_encoder_process_interleaved(context, buffer, length / channels);
        }

        public override void Write(float[] data, int length)
        {
            if (context == IntPtr.Zero) return;
            // Depths above 8 are scaled to the bit depth the encoder was told, e.g. 8388607 for 24.
            if (bitDepth <= 8)
            {
                if (buffer8 == null || buffer8.Length != length)
                    buffer8 = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    // Maps -1..1 to 0..255 with truncation, so -1 gives 0, 0 gives 127 and 1 gives
                    // 255.
                    buffer8[i] = (byte)((data[i] + 1) / 2 * 255);
                }
                write(buffer8, length);
            }
            else
            {
                if (buffer == null || buffer.Length != length)
                    buffer = new int[length];
                double scale = (1L << (bitDepth - 1)) - 1;
                for (int i = 0; i < length; i++)
                {
                    // Values are clamped to -1..1 before scaling, so 1.5 and 1.0 both give 32767
                    // at 16 bits.
                    buffer[i] = (int)(Math.Max(-1f, Math.Min(1f, data[i])) * scale);
                }
                FLAC__stream_encoder_process_interleaved(context, buffer, length / channels);
            }
        }

        public override void Dispose()
        {
            // A second call returns at once because the context is cleared. Finish flushes
            // buffered audio to the file before delete frees the encoder.
            if (context == IntPtr.Zero) return;
            FLAC__stream_encoder_finish(context);
            FLAC__stream_encoder_delete(context);
            context = IntPtr.Zero;
        }
    }
}
