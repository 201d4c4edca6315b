using System;
using Un4seen.Bass;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    /// <summary>
    /// Plays the output stream. Its data flow hands each played block to the output chain: the
    /// block is replaced by what the stream's GetData gives for it.
    /// </summary>
    internal class AudioPlayer : AudioComponent
    {
        private readonly AudioDataFlow audioDataFlow;

        public AudioPlayer(AudioInfo info, AudioOutputStream audioStream) : base(info, audioStream)
        {
            audioDataFlow = new AudioDataFlow(this.info, this.audioStream);
            audioDataFlow.GetData += audioDataFlow_GetData;
            this.audioStream.Position = this.info.ActiveRegionIndex;
        }

        public bool ActivePlaying
        {
            get
            {
                return Bass.BASS_ChannelIsActive(audioStream) == BASSActive.BASS_ACTIVE_PLAYING;
            }
        }

        /// <summary>
        /// 0..1.
        /// </summary>
        public float Volume
        {
            get
            {
                float volume = 1;
                Bass.BASS_ChannelGetAttribute(audioStream, BASSAttribute.BASS_ATTRIB_VOL, ref volume);
                return volume;
            }
            set
            {
                Bass.BASS_ChannelSetAttribute(audioStream, BASSAttribute.BASS_ATTRIB_VOL, value);
            }
        }

        /// <summary>
        /// Play position in seconds from the file's start.
        /// </summary>
        public double Seconds
        {
            get
            {
                return Bass.BASS_ChannelBytes2Seconds(audioStream, audioStream.Position * 4);
            }
        }

        /// <summary>
        /// Peak of the last played block, 0..1; the level word holds left low and right high.
        /// </summary>
        public float LeftLevel
        {
            get
            {
                return (Bass.BASS_ChannelGetLevel(audioStream) & 0xFFFF) / 32768f;
            }
        }

        public float RightLevel
        {
            get
            {
                return ((Bass.BASS_ChannelGetLevel(audioStream) >> 16) & 0xFFFF) / 32768f;
            }
        }

        public void PlayPause()
        {
            if (ActivePlaying)
                Bass.BASS_ChannelPause(audioStream);
            else
                Bass.BASS_ChannelPlay(audioStream, false);
        }

        private void audioDataFlow_GetData(float[] data, int dataLength, long streamPosition)
        {
            int length = audioStream.GetData(data, dataLength);
            // Past the end of the file the rest of the block is silence.
            Array.Clear(data, length, dataLength - length);
        }
    }
}
