// Stand-in for the audio library Un4seen.Bass: its add-ons Fx, Flac, Tags and Misc, own code
// written from the Player's calls.
using System;
using System.IO;

namespace Un4seen.Bass.AddOn.Fx
{
    public static class BassFx
    {
        /// <summary>
        /// LoadMe loads nothing and always returns true here, while the Bass.Net add-on tries to
        /// load its native library and returns false when that fails; FreeMe likewise frees
        /// nothing.
        /// </summary>
        public static bool LoadMe() { return true; }
        public static bool FreeMe() { return true; }
    }
}

namespace Un4seen.Bass.AddOn.Flac
{
    public static class BassFlac
    {
        public static bool LoadMe() { return true; }
        public static bool FreeMe() { return true; }

        /// <summary>
        /// offset and length are ignored here, so the whole file is always decoded, while BASSFLAC
        /// streams only the given part of the file when length is nonzero.
        /// </summary>
        public static int BASS_FLAC_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            return Bass.CreateStream(Decoder.Open(file, true), flags);
        }
    }
}

namespace Un4seen.Bass.AddOn.Tags
{
    public class BASS_CHANNELINFO
    {
        public string filename = "";
        public int freq, chans, origres;
    }

    public class TAG_INFO
    {
        public BASS_CHANNELINFO channelinfo = new BASS_CHANNELINFO();
        public double duration;
        public string title = "", artist = "", genre = "", year = "", comment = "";
    }

    public static class BassTags
    {
        /// <summary>Fills the channel info and duration from the stream; the text tags stay empty.</summary>
        public static bool BASS_TAG_GetFromFile(int handle, TAG_INFO tags)
        {
            var decoder = Bass.DecoderOf(handle);
            if (decoder == null) return false;
            tags.channelinfo.filename = decoder.FileName;
            tags.channelinfo.freq = decoder.SampleRate;
            tags.channelinfo.chans = decoder.Channels;
            tags.channelinfo.origres = decoder.BitsPerSample;
            tags.duration = (double)decoder.Length / decoder.Channels / decoder.SampleRate;
            return true;
        }
    }
}

namespace Un4seen.Bass.Misc
{
    /// <summary>Writes a RIFF/WAVE file; Close completes the header's sizes.</summary>
    public class WaveWriter
    {
        readonly BinaryWriter writer;
        readonly int bitsPerSample;
        long dataBytes;

        public WaveWriter(string fileName, int channels, int sampleRate, int bitsPerSample, bool rewrite)
        {
            this.bitsPerSample = bitsPerSample;
            writer = new BinaryWriter(new FileStream(fileName, rewrite ? FileMode.Create : FileMode.CreateNew));
            int blockAlign = channels * bitsPerSample / 8;
            writer.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            writer.Write(0);
            writer.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            writer.Write(16);
            writer.Write((short)(bitsPerSample == 32 ? 3 : 1));
            writer.Write((short)channels);
            writer.Write(sampleRate);
            writer.Write(sampleRate * blockAlign);
            writer.Write((short)blockAlign);
            writer.Write((short)bitsPerSample);
            writer.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            writer.Write(0);
        }

        /// <summary>8-bit PCM; length in bytes.</summary>
        public void Write(byte[] buffer, int length)
        {
            writer.Write(buffer, 0, length);
            dataBytes += length;
        }

        /// <summary>16-bit PCM; length in bytes.</summary>
        public void Write(short[] buffer, int length)
        {
            for (int i = 0; i < length / 2; i++) writer.Write(buffer[i]);
            dataBytes += length / 2 * 2;
        }

        /// <summary>Floats converted to the writer's bits (32 stays IEEE float); length in bytes.</summary>
        public void Write(float[] buffer, int length)
        {
            for (int i = 0; i < length / 4; i++)
            {
                float sample = Math.Max(-1f, Math.Min(1f, buffer[i]));
                switch (bitsPerSample)
                {
                    case 8: writer.Write((byte)Math.Round((sample + 1) * 127.5f)); break;
                    case 16: writer.Write((short)Math.Round(sample * 32767)); break;
                    case 24:
                        int value = (int)Math.Round(sample * 8388607);
                        writer.Write((byte)value); writer.Write((byte)(value >> 8)); writer.Write((byte)(value >> 16));
                        break;
                    default: writer.Write(buffer[i]); break;
                }
                dataBytes += bitsPerSample / 8;
            }
        }

        public void Close()
        {
            if ((dataBytes & 1) != 0) writer.Write((byte)0);
            writer.Seek(4, SeekOrigin.Begin);
            writer.Write((int)(36 + dataBytes + (dataBytes & 1)));
            writer.Seek(40, SeekOrigin.Begin);
            writer.Write((int)dataBytes);
            writer.Close();
        }
    }
}
