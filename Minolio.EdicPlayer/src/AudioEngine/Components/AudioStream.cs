/*
 * Wraps a BASS stream handle created from a file, trying the general decoder first and the FLAC
 * add-on second. Positions are counted in 4-byte samples over all channels and converted to BASS
 * byte positions. GetData pulls samples from a GettingData subscriber if there is one, otherwise
 * straight from the channel, and then raises GotData. Dispose raises Disposing before the handle
 * is stopped and freed.
 */
using System;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Flac;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal abstract class AudioStream : IDisposable
    {
        protected int streamHandle;

        private string path;
        private BASSFlag flags;

        private bool disposed;

        public delegate int GettingDataEventHandler(float[] data, int dataLength);

        public delegate void GotDataEventHandler(float[] data, int dataLength);

        public event GettingDataEventHandler GettingData;

        public event GotDataEventHandler GotData;

        public event EventHandler Disposing;

        /// <summary>
        /// Lets an AudioStream be passed wherever BASS expects a channel handle.
        /// </summary>
        public static implicit operator int(AudioStream audioStream)
        {
            return audioStream.streamHandle;
        }

        public long Position
        {
            get
            {
                if (streamHandle == 0)
                    return 0;
                // Dividing the byte position by 4 gives samples. A negative error value from BASS
                // is reported as 0.
                long p = Bass.BASS_ChannelGetPosition(streamHandle) / 4;
                if (p <= 0) return 0;
                return p;
            }
            set
            {
                if (streamHandle == 0)
                    return;
                if (value < 0)
                    return;
                // A missing handle or a negative value is ignored. Otherwise, 1000 samples seeks
                // to byte 4000.
                Bass.BASS_ChannelSetPosition(streamHandle, 4 * value);
            }
        }

        /// <summary>
        /// Counts samples decoded so far, which can run ahead of Position on a playing stream.
        /// BufferedReading uses it to place reads for output streams.
        /// </summary>
        public long DecodingPosition
        {
            get
            {
                if (streamHandle == 0)
                    return 0;
                long p = Bass.BASS_ChannelGetPosition(streamHandle, BASSMode.BASS_POS_DECODEBYTES) / 4;
                if (p <= 0) return 0;
                return p;
            }
        }

        public AudioStream(string path, BASSFlag flags)
        {
            this.path = path;
            this.flags = flags;

            try
            {
                streamHandle = Bass.BASS_StreamCreateFile(path, 0, 0, flags);

                if (streamHandle == 0)
                    streamHandle = BassFlac.BASS_FLAC_StreamCreateFile(path, 0, 0, flags);

                if (streamHandle == 0)
                {
                    throw new FileFormatIsNotSupportedException("Can't create stream", null);
                }    
            }
            catch (Exception e)
            {
                // Frees any handle that was created and raises Disposing before the exception
                // propagates.
                Dispose();
                throw e;
            }
        }

        /// <summary>
        /// Fills data with up to dataLength samples: from the GettingData handler where one is set
        /// (the processing chain), else straight from the stream. Returns the count, 0 at the end.
        /// </summary>
        public int GetData(float[] data, int dataLength)
        {
            int length;
            if (GettingData != null)
                length = OnGettingData(data, dataLength);
            else
                length = Math.Max(0, Bass.BASS_ChannelGetData(streamHandle, data, dataLength * 4) / 4);
            OnGotData(data, length);
            return length;
        }

        protected virtual int OnGettingData(float[] data, int dataLength)
        {
            if (GettingData != null)
                return GettingData(data, dataLength);
            return 0;
        }

        protected virtual void OnGotData(float[] data, int dataLength)
        {
            if (GotData != null)
                GotData(data, dataLength);
        }

        protected void OnDisposing()
        {
            if (Disposing != null)
                Disposing(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (!disposed)
            {
                // Subscribers run while the handle is still valid; for example, AudioDataFlow
                // removes its DSP here. The disposed flag makes later calls do nothing.
                OnDisposing();
                if (streamHandle != 0)
                {
                    Bass.BASS_ChannelStop(streamHandle);
                    Bass.BASS_StreamFree(streamHandle);
                }
                disposed = true;
            }
        }
    }
}
