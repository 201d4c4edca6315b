// Stand-in for the audio library Un4seen.Bass: the decoders behind its streams. WAV (PCM 8-32 bit,
// IEEE float, extensible) and AIFF are read from the file as asked; MP3 (through NLayer), Ogg Vorbis
// (through NVorbis) and FLAC (through Debian's libFLAC) are decoded whole into memory when the stream
// is made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Un4seen.Bass
{
    internal abstract class Decoder : IDisposable
    {
        public string FileName;
        public int SampleRate, Channels, BitsPerSample;
        /// <summary>Interleaved samples in the whole stream.</summary>
        public long Length;

        /// <summary>Copies up to count samples from position on; returns how many, 0 at the end.</summary>
        public abstract int Read(long position, float[] buffer, int offset, int count);

        public virtual void Dispose() { }

        /// <summary>The decoder for the file, or null with the error code set.</summary>
        public static Decoder Open(string path, bool flac)
        {
            Decoder decoder = null;
            try
            {
                var head = new byte[12];
                using (var file = File.OpenRead(path)) file.Read(head, 0, head.Length);
                string magic = Encoding.ASCII.GetString(head, 0, 4), form = Encoding.ASCII.GetString(head, 8, 4);
                // Only a file beginning with the fLaC marker opens as FLAC here, so FLAC in an Ogg
                // container, which BASSFLAC also plays, fails with BASS_ERROR_FORMAT.
                if (flac)
                    decoder = magic == "fLaC" ? FlacDecoder.Decode(path) : null;
                else if (magic == "RIFF" && form == "WAVE")
                    decoder = new PcmDecoder(path, false);
                else if (magic == "FORM" && form == "AIFF")
                    decoder = new PcmDecoder(path, true);
                else if (magic.StartsWith("ID3") || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0))
                    decoder = Mp3Decoder(path);
                else if (magic == "OggS")
                    decoder = OggDecoder(path);
            }
            catch (IOException)
            {
                Bass.Fail(BASSError.BASS_ERROR_FILEOPEN);
                return null;
            }
            catch (Exception)
            {
                decoder = null;
            }
            if (decoder == null || decoder.Channels <= 0 || decoder.SampleRate <= 0)
            {
                // Any file the checks above don't recognise sets BASS_ERROR_FORMAT, where BASS
                // reports an unrecognised file with BASS_ERROR_FILEFORM.
                Bass.Fail(BASSError.BASS_ERROR_FORMAT);
                return null;
            }
            decoder.FileName = path;
            return decoder;
        }

        static Decoder Mp3Decoder(string path)
        {
            using (var mpeg = new NLayer.MpegFile(path))
                return new MemoryDecoder(ReadAll(mpeg.ReadSamples), mpeg.SampleRate, mpeg.Channels, 0);
        }

        static Decoder OggDecoder(string path)
        {
            using (var vorbis = new NVorbis.VorbisReader(path))
                return new MemoryDecoder(ReadAll(vorbis.ReadSamples), vorbis.SampleRate, vorbis.Channels, 0);
        }

        static float[] ReadAll(Func<float[], int, int, int> read)
        {
            var samples = new List<float>();
            var block = new float[65536];
            int count;
            while ((count = read(block, 0, block.Length)) > 0)
                for (int i = 0; i < count; i++) samples.Add(block[i]);
            return samples.ToArray();
        }
    }

    internal class MemoryDecoder : Decoder
    {
        readonly float[] samples;

        public MemoryDecoder(float[] samples, int sampleRate, int channels, int bitsPerSample)
        {
            this.samples = samples;
            SampleRate = sampleRate;
            Channels = channels;
            BitsPerSample = bitsPerSample;
            Length = samples.Length;
        }

        public override int Read(long position, float[] buffer, int offset, int count)
        {
            int n = (int)Math.Max(0, Math.Min(count, Length - position));
            if (n > 0) Array.Copy(samples, position, buffer, offset, n);
            return n;
        }
    }

    /// <summary>Integer PCM (little-endian in WAV, big-endian in AIFF) and IEEE float WAV.</summary>
    internal class PcmDecoder : Decoder
    {
        readonly FileStream file;
        readonly long dataStart;
        readonly bool bigEndian, ieeeFloat;
        readonly int bytesPerSample;
        byte[] bytes = new byte[0];

        public PcmDecoder(string path, bool aiff)
        {
            file = File.OpenRead(path);
            var reader = new BinaryReader(file);
            bigEndian = aiff;
            file.Position = 12;
            long dataLength = -1;
            while (file.Position + 8 <= file.Length && dataLength < 0)
            {
                string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                long size = aiff ? BigEndian(reader.ReadBytes(4)) : reader.ReadUInt32();
                long next = file.Position + size + (size & 1);
                if (!aiff && id == "fmt ")
                {
                    int tag = reader.ReadUInt16();
                    Channels = reader.ReadUInt16();
                    SampleRate = reader.ReadInt32();
                    reader.ReadBytes(6);
                    BitsPerSample = reader.ReadUInt16();
                    if (tag == 0xFFFE && size >= 26) { reader.ReadBytes(8); tag = reader.ReadUInt16(); }
                    // Only integer PCM and IEEE float WAV open here; any other codec tag throws,
                    // which Open turns into BASS_ERROR_FORMAT, while BASS on Windows can also
                    // decode such files through installed ACM codecs.
                    if (tag != 1 && tag != 3) throw new NotSupportedException();
                    ieeeFloat = tag == 3;
                }
                else if (aiff && id == "COMM")
                {
                    Channels = (int)BigEndian(reader.ReadBytes(2));
                    reader.ReadBytes(4);
                    BitsPerSample = (int)BigEndian(reader.ReadBytes(2));
                    SampleRate = (int)Extended(reader.ReadBytes(10));
                }
                else if (id == "data" || id == "SSND")
                {
                    dataStart = file.Position;
                    dataLength = Math.Min(size, file.Length - file.Position);
                    if (aiff) { dataStart += 8 + BigEndian(reader.ReadBytes(4)); dataLength -= 8; }
                }
                if (dataLength < 0) file.Position = next;
            }
            bytesPerSample = BitsPerSample / 8;
            if (dataLength < 0 || Channels == 0 || bytesPerSample < 1 || bytesPerSample > 4 || (ieeeFloat && bytesPerSample != 4))
            {
                file.Dispose();
                throw new NotSupportedException();
            }
            Length = dataLength / (bytesPerSample * Channels) * Channels;
        }

        static long BigEndian(byte[] bytes)
        {
            long value = 0;
            foreach (var b in bytes) value = value << 8 | b;
            return value;
        }

        /// <summary>The 80-bit extended float of AIFF's sample rate.</summary>
        static double Extended(byte[] bytes)
        {
            int exponent = (int)BigEndian(new[] { bytes[0], bytes[1] }) & 0x7FFF;
            ulong mantissa = (ulong)BigEndian(new[] { bytes[2], bytes[3], bytes[4], bytes[5], bytes[6], bytes[7], bytes[8], bytes[9] });
            return mantissa * Math.Pow(2, exponent - 16383 - 63);
        }

        public override int Read(long position, float[] buffer, int offset, int count)
        {
            int n = (int)Math.Max(0, Math.Min(count, Length - position));
            if (n == 0) return 0;
            if (bytes.Length < n * bytesPerSample) bytes = new byte[n * bytesPerSample];
            file.Position = dataStart + position * bytesPerSample;
            int got = 0;
            for (int r; got < n * bytesPerSample && (r = file.Read(bytes, got, n * bytesPerSample - got)) > 0; ) got += r;
            n = got / bytesPerSample;
            for (int i = 0; i < n; i++)
            {
                int at = i * bytesPerSample;
                if (ieeeFloat) { buffer[offset + i] = BitConverter.ToSingle(bytes, at); continue; }
                if (bytesPerSample == 1 && !bigEndian) { buffer[offset + i] = (bytes[at] - 128) / 128f; continue; }
                int value = 0;
                for (int b = 0; b < bytesPerSample; b++)
                    value |= bytes[at + (bigEndian ? bytesPerSample - 1 - b : b)] << (8 * b + 32 - 8 * bytesPerSample);
                buffer[offset + i] = value / 2147483648f;
            }
            return n;
        }

        public override void Dispose() { file.Dispose(); }
    }

    /// <summary>FLAC through libFLAC's stream decoder.</summary>
    internal static class FlacDecoder
    {
        delegate int WriteCallback(IntPtr decoder, IntPtr frame, IntPtr buffer, IntPtr client);
        delegate void ErrorCallback(IntPtr decoder, int status, IntPtr client);

        /// <summary>
        /// If this library can't be loaded, the DllNotFoundException from the first call is caught
        /// in Open, so every FLAC file fails with BASS_ERROR_FORMAT, unlike BASSFLAC, which decodes
        /// FLAC itself.
        /// </summary>
        const string LibFlac = "libFLAC.so.12";
        [DllImport(LibFlac)] static extern IntPtr FLAC__stream_decoder_new();
        [DllImport(LibFlac)] static extern int FLAC__stream_decoder_init_file(IntPtr decoder, string file, WriteCallback write, IntPtr metadata, ErrorCallback error, IntPtr client);
        [DllImport(LibFlac)] static extern bool FLAC__stream_decoder_process_until_end_of_stream(IntPtr decoder);
        [DllImport(LibFlac)] static extern bool FLAC__stream_decoder_finish(IntPtr decoder);
        [DllImport(LibFlac)] static extern void FLAC__stream_decoder_delete(IntPtr decoder);

        public static Decoder Decode(string path)
        {
            var samples = new List<float>();
            int rate = 0, channels = 0, bits = 0;
            bool failed = false;
            WriteCallback write = (decoder, frame, buffer, client) =>
            {
                // The frame header starts with blocksize, sample rate, channels, channel
                // assignment and bits per sample, each 32 bits.
                int blocksize = Marshal.ReadInt32(frame, 0);
                rate = Marshal.ReadInt32(frame, 4);
                channels = Marshal.ReadInt32(frame, 8);
                bits = Marshal.ReadInt32(frame, 16);
                var planes = new int[channels][];
                for (int c = 0; c < channels; c++)
                {
                    planes[c] = new int[blocksize];
                    Marshal.Copy(Marshal.ReadIntPtr(buffer, c * IntPtr.Size), planes[c], 0, blocksize);
                }
                float scale = (float)Math.Pow(2, bits - 1);
                for (int i = 0; i < blocksize; i++)
                    for (int c = 0; c < channels; c++)
                        samples.Add(planes[c][i] / scale);
                return 0;
            };
            ErrorCallback error = (decoder, status, client) => failed = true;
            IntPtr flac = FLAC__stream_decoder_new();
            try
            {
                if (FLAC__stream_decoder_init_file(flac, path, write, IntPtr.Zero, error, IntPtr.Zero) != 0
                    || !FLAC__stream_decoder_process_until_end_of_stream(flac) || failed || channels == 0)
                    return null;
                FLAC__stream_decoder_finish(flac);
            }
            finally
            {
                FLAC__stream_decoder_delete(flac);
                GC.KeepAlive(write);
                GC.KeepAlive(error);
            }
            return new MemoryDecoder(samples.ToArray(), rate, channels, bits);
        }
    }
}
