// Stand-in for the audio library Un4seen.Bass (core): own code, written from the Player's calls.
// Every stream is a float stream: lengths and positions are bytes of interleaved 32-bit floats.
// The device is silent: a played stream is decoded on a clock thread, handed to its DSPs and
// measured for the level meters, then dropped.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Un4seen.Bass
{
    public enum BASSInit { BASS_DEVICE_DEFAULT = 0 }

    [Flags]
    public enum BASSFlag { BASS_DEFAULT = 0, BASS_SAMPLE_FLOAT = 0x100, BASS_STREAM_DECODE = 0x200000 }

    public enum BASSMode { BASS_POS_BYTES = 0, BASS_POS_DECODEBYTES = 1 }

    public enum BASSActive { BASS_ACTIVE_STOPPED, BASS_ACTIVE_PLAYING, BASS_ACTIVE_STALLED, BASS_ACTIVE_PAUSED }

    public enum BASSAttribute { BASS_ATTRIB_VOL }

    public enum BASSError { BASS_OK, BASS_ERROR_FILEOPEN, BASS_ERROR_HANDLE, BASS_ERROR_FORMAT, BASS_ERROR_POSITION, BASS_ERROR_INIT, BASS_ERROR_NOPLAY, BASS_ERROR_DECODE, BASS_ERROR_ENDED, BASS_ERROR_ILLPARAM }

    public delegate void DSPPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);

    public static class BassNet
    {
        /// <summary>Keeps no key and checks none.</summary>
        public static void Registration(string email, string key) { }
    }

    public static class Bass
    {
        const int TickMilliseconds = 20;

        class Dsp { public int Handle; public DSPPROC Proc; public IntPtr User; public int Priority; }

        class Channel
        {
            public int Handle;
            public Decoder Decoder;
            public bool Decode;
            public long DecodePosition, PlayPosition; // in floats
            public BASSActive State = BASSActive.BASS_ACTIVE_STOPPED;
            public float Volume = 1;
            public int Level;
            public readonly List<Dsp> Dsps = new List<Dsp>();
            public readonly Stopwatch Clock = new Stopwatch();
            public long Played; // frames handed on since the clock started
        }

        static readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
        static int lastHandle;
        [ThreadStatic] static BASSError error;
        static Thread clock;

        internal static bool Fail(BASSError code) { error = code; return false; }

        static Channel Get(int handle)
        {
            lock (channels)
            {
                Channel channel;
                if (channels.TryGetValue(handle, out channel)) return channel;
            }
            Fail(BASSError.BASS_ERROR_HANDLE);
            return null;
        }

        internal static Decoder DecoderOf(int handle)
        {
            var channel = Get(handle);
            return channel == null ? null : channel.Decoder;
        }

        public static BASSError BASS_ErrorGetCode() { return error; }

        /// <summary>
        /// Here device, freq, flags and win are ignored and every call returns true, even a repeat
        /// call, which BASS refuses with BASS_ERROR_ALREADY; streams can also be made before this
        /// call, which BASS refuses with BASS_ERROR_INIT, but played streams only advance once the
        /// first call has started the clock thread.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            lock (channels)
                if (clock == null)
                {
                    clock = new Thread(Tick) { IsBackground = true, Name = "Bass clock" };
                    clock.Start();
                }
            return true;
        }

        /// <summary>
        /// Nothing is freed here: the clock thread and every stream stay alive, where BASS frees
        /// all its streams and the device.
        /// </summary>
        public static bool BASS_Free() { return true; }

        internal static int CreateStream(Decoder decoder, BASSFlag flags)
        {
            if (decoder == null) return 0;
            lock (channels)
            {
                channels[++lastHandle] = new Channel { Handle = lastHandle, Decoder = decoder, Decode = (flags & BASSFlag.BASS_STREAM_DECODE) != 0 };
                return lastHandle;
            }
        }

        /// <summary>
        /// offset and length are ignored, and the flags only choose between a decoding and a played
        /// stream; samples are floats even without BASS_SAMPLE_FLOAT, where BASS would give 16-bit
        /// data.
        /// </summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            return CreateStream(Decoder.Open(file, false), flags);
        }

        public static bool BASS_StreamFree(int handle)
        {
            var channel = Get(handle);
            if (channel == null) return false;
            lock (channel)
            {
                lock (channels) channels.Remove(handle);
                channel.State = BASSActive.BASS_ACTIVE_STOPPED;
                channel.Decoder.Dispose();
            }
            return true;
        }

        public static long BASS_ChannelGetLength(int handle)
        {
            var channel = Get(handle);
            return channel == null ? -1 : channel.Decoder.Length * 4;
        }

        public static long BASS_ChannelGetPosition(int handle)
        {
            var channel = Get(handle);
            if (channel == null) return -1;
            lock (channel) return 4 * (channel.Decode ? channel.DecodePosition : channel.PlayPosition);
        }

        public static long BASS_ChannelGetPosition(int handle, BASSMode mode)
        {
            var channel = Get(handle);
            if (channel == null) return -1;
            if (mode == BASSMode.BASS_POS_BYTES) return BASS_ChannelGetPosition(handle);
            lock (channel) return 4 * channel.DecodePosition;
        }

        /// <summary>Moves the decode and the play position to the sample at pos.</summary>
        public static bool BASS_ChannelSetPosition(int handle, long pos)
        {
            var channel = Get(handle);
            if (channel == null) return false;
            lock (channel)
            {
                long samples = pos / 4;
                if (pos < 0 || samples > channel.Decoder.Length) return Fail(BASSError.BASS_ERROR_POSITION);
                channel.DecodePosition = channel.PlayPosition = samples - samples % channel.Decoder.Channels;
                RestartClock(channel);
            }
            return true;
        }

        /// <summary>
        /// Reads the next samples of a decoding stream; length is in bytes. -1 once it has ended.
        /// </summary>
        public static int BASS_ChannelGetData(int handle, float[] buffer, int length)
        {
            // Unlike BASS, length is read as a plain byte count with no BASS_DATA flags, and on a
            // played stream this read consumes samples from the same decode position the clock
            // thread plays from, where BASS returns the data being played without moving playback.
            var channel = Get(handle);
            if (channel == null) return -1;
            lock (channel)
            {
                int read = channel.Decoder.Read(channel.DecodePosition, buffer, 0, Math.Min(length / 4, buffer.Length));
                if (read <= 0) { Fail(BASSError.BASS_ERROR_ENDED); return -1; }
                channel.DecodePosition += read;
                return read * 4;
            }
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long pos)
        {
            var channel = Get(handle);
            if (channel == null) return -1;
            return pos / 4.0 / channel.Decoder.Channels / channel.Decoder.SampleRate;
        }

        public static int BASS_ChannelSetDSP(int handle, DSPPROC proc, IntPtr user, int priority)
        {
            var channel = Get(handle);
            if (channel == null) return 0;
            lock (channel)
            {
                int dsp;
                lock (channels) dsp = ++lastHandle;
                channel.Dsps.Add(new Dsp { Handle = dsp, Proc = proc, User = user, Priority = priority });
                return dsp;
            }
        }

        public static bool BASS_ChannelRemoveDSP(int handle, int dsp)
        {
            var channel = Get(handle);
            if (channel == null) return false;
            lock (channel) return channel.Dsps.RemoveAll(d => d.Handle == dsp) > 0 || Fail(BASSError.BASS_ERROR_HANDLE);
        }

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            var channel = Get(handle);
            if (channel == null) return false;
            lock (channel)
            {
                if (channel.Decode) return Fail(BASSError.BASS_ERROR_DECODE);
                if (restart) channel.DecodePosition = channel.PlayPosition = 0;
                channel.State = BASSActive.BASS_ACTIVE_PLAYING;
                RestartClock(channel);
            }
            return true;
        }

        public static bool BASS_ChannelPause(int handle)
        {
            var channel = Get(handle);
            if (channel == null) return false;
            lock (channel)
            {
                if (channel.State != BASSActive.BASS_ACTIVE_PLAYING) return Fail(BASSError.BASS_ERROR_NOPLAY);
                channel.State = BASSActive.BASS_ACTIVE_PAUSED;
                channel.Level = 0;
            }
            return true;
        }

        public static bool BASS_ChannelStop(int handle)
        {
            var channel = Get(handle);
            if (channel == null) return false;
            lock (channel)
            {
                channel.State = BASSActive.BASS_ACTIVE_STOPPED;
                channel.Level = 0;
            }
            return true;
        }

        /// <summary>
        /// A decoding stream always reads as stopped here, since only play, pause, stop and the
        /// clock thread change State, while BASS reports a decoding stream as playing until it has
        /// ended.
        /// </summary>
        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            var channel = Get(handle);
            if (channel == null) return BASSActive.BASS_ACTIVE_STOPPED;
            lock (channel) return channel.State;
        }

        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value)
        {
            var channel = Get(handle);
            if (channel == null) return false;
            if (value < 0 || value > 1) return Fail(BASSError.BASS_ERROR_ILLPARAM);
            lock (channel) channel.Volume = value;
            return true;
        }

        public static bool BASS_ChannelGetAttribute(int handle, BASSAttribute attrib, ref float value)
        {
            var channel = Get(handle);
            if (channel == null) return false;
            lock (channel) value = channel.Volume;
            return true;
        }

        /// <summary>Peak of the last played block: left in the low word, right in the high word.</summary>
        public static int BASS_ChannelGetLevel(int handle)
        {
            // A paused or stopped channel reads 0 here, where BASS returns -1 with
            // BASS_ERROR_NOPLAY.
            var channel = Get(handle);
            if (channel == null) return -1;
            lock (channel) return channel.State == BASSActive.BASS_ACTIVE_PLAYING ? channel.Level : 0;
        }

        static void RestartClock(Channel channel)
        {
            channel.Played = 0;
            channel.Clock.Restart();
        }

        static void Tick()
        {
            while (true)
            {
                Thread.Sleep(TickMilliseconds);
                Channel[] playing;
                lock (channels) playing = channels.Values.Where(c => !c.Decode).ToArray();
                foreach (var channel in playing)
                    lock (channel)
                        if (channel.State == BASSActive.BASS_ACTIVE_PLAYING)
                            Play(channel);
            }
        }

        /// <summary>Decodes what the elapsed time covers, passes it through the DSPs and measures it.</summary>
        static void Play(Channel channel)
        {
            var decoder = channel.Decoder;
            long due = (long)(channel.Clock.Elapsed.TotalSeconds * decoder.SampleRate) - channel.Played;
            if (due <= 0) return;
            var block = new float[due * decoder.Channels];
            int read = decoder.Read(channel.DecodePosition, block, 0, block.Length);
            if (read <= 0)
            {
                channel.State = BASSActive.BASS_ACTIVE_STOPPED;
                channel.Level = 0;
                return;
            }
            channel.Played += due;
            channel.DecodePosition += read;
            IntPtr buffer = Marshal.AllocHGlobal(read * 4);
            try
            {
                Marshal.Copy(block, 0, buffer, read);
                foreach (var dsp in channel.Dsps.OrderByDescending(d => d.Priority).ToArray())
                    dsp.Proc(dsp.Handle, channel.Handle, buffer, read * 4, dsp.User);
                Marshal.Copy(buffer, block, 0, read);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            float left = 0, right = 0;
            for (int i = 0; i < read; i += decoder.Channels)
            {
                left = Math.Max(left, Math.Abs(block[i]));
                right = Math.Max(right, Math.Abs(block[decoder.Channels > 1 ? i + 1 : i]));
            }
            channel.Level = (int)Math.Min(32768, left * channel.Volume * 32768) | (int)Math.Min(32768, right * channel.Volume * 32768) << 16;
            // The play position jumps to the decode position after each 20 ms tick, so it has no
            // buffer latency, where BASS's play position lags its decode position by the playback
            // buffer.
            channel.PlayPosition = channel.DecodePosition;
        }
    }
}
