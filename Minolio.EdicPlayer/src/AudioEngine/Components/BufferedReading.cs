using System;
using Un4seen.Bass;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    /// <summary>
    /// Performs buffered reading 
    /// </summary>
    internal class BufferedReading : AudioComponent
    {
        /// <summary>
        /// A separate stream over the same file, so read-ahead seeks do not move the playing
        /// stream.
        /// </summary>
        private readonly AudioFileStream backgroundAudioFileStream;

        /// <summary>
        /// Buffer that is filled in background threads.
        /// </summary>
        private float[] buffer;

        /// <summary>
        /// Length of data present in the buffer.
        /// </summary>
        private int bufferDataLength;

        /// <summary>
        /// Position of the beginning of the data in the buffer in the context of the data read from the source file stream.
        /// </summary>
        private long bufferDataPosition;

        /// <summary>
        /// Padding(amount of samples) between the beginnings of next and previous buffers that have been filled.
        /// </summary>
        private int bufferPadding;

        public event Handlers.StreamDataHandler UpdatedBuffer;

        /// <summary>
        /// Directly initializes instance of BufferedReading class.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="audioStream"></param>
        public BufferedReading(AudioInfo info, AudioStream audioStream) : base(info, audioStream)
        {
            backgroundAudioFileStream = new AudioFileStream(this.info.FileName);
            this.audioStream.Disposing += delegate
            {
                backgroundAudioFileStream.Dispose();
            };

            buffer = new float[5 * this.info.SampleRate * this.info.Channels];
        }

        protected virtual void OnUpdatedBuffer(float[] data, int dataLength, long streamPosition)
        {
            if (UpdatedBuffer != null)
                UpdatedBuffer(data, dataLength, streamPosition);
        }

        public void Init(int bufferSize, int bufferPadding)
        {
            buffer = new float[bufferSize];
            this.bufferPadding = bufferPadding;
        }

        /// <summary>
        /// Serves a block from the buffer, refilling it when the request comes within bufferPadding
        /// of either buffer edge. Returns the number of samples copied, which is 0 or short at end
        /// of file.
        /// </summary>
        public int ReadData(float[] data, int dataLength)
        {
            long streamPosition = 0;
            if (audioStream.GetType() == typeof(AudioOutputStream))
                streamPosition = audioStream.DecodingPosition - dataLength;
            if (audioStream.GetType() == typeof(AudioFileStream))
                streamPosition = audioStream.Position;

            if (streamPosition < bufferDataPosition + bufferPadding || 
                streamPosition + dataLength > bufferDataPosition + bufferDataLength - bufferPadding)
            {
                // The refill starts bufferPadding before the request, so processors get preceding
                // context.
                bufferDataPosition = streamPosition - bufferPadding;

                backgroundAudioFileStream.Position = bufferDataPosition < 0 ? 0 : bufferDataPosition;
                bufferDataLength = Bass.BASS_ChannelGetData(backgroundAudioFileStream, buffer, buffer.Length * 4) / 4;

                int shiftedPastLengthCount = 0;
                // Near the file start the position is negative. Data is shifted right by the
                // part before the start and the front is filled with zeros, so indexes still match
                // stream positions. Example: at position -2048, buffer[0..2047] are zeros.
                if (bufferDataPosition < 0)
                    for (int i = bufferDataLength - 1; i >= 0; i--)
                    {
                        if (i >= -bufferDataPosition)
                        {
                            buffer[i] = buffer[i + bufferDataPosition];
                            if (bufferDataLength - i <= -bufferDataPosition) shiftedPastLengthCount++;
                        }
                        else
                            buffer[i] = 0.0f;
                    }
                // shiftedPastLengthCount counts the shifted samples pushed past the read length, so
                // the length drops to the samples actually present.
                bufferDataLength -= shiftedPastLengthCount;

                // Processors run once per refill on the whole buffer, not once per ReadData call.
                OnUpdatedBuffer(buffer, bufferDataLength, bufferDataPosition);
            }

            int unreadCount = (int)(bufferDataPosition + bufferDataLength - streamPosition);
            if (unreadCount < 0)
                unreadCount = 0;

            int samplesCountToCopy = unreadCount < dataLength ? unreadCount : dataLength;
            Array.Copy(buffer, streamPosition - bufferDataPosition, data, 0, samplesCountToCopy);

            // File streams are advanced manually because the data did not come from their own
            // decoder.
            if (audioStream.GetType() == typeof(AudioFileStream))
                audioStream.Position = streamPosition + samplesCountToCopy;

            return samplesCountToCopy;
        }
    }
}
