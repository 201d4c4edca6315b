/*
 * Hooks a BASS DSP callback onto the stream's channel. Each block BASS hands over is copied into a
 * float array, passed to GetData subscribers with the position of its first sample, and copied
 * back, so subscribers can change samples in place. The callback is removed when the stream raises
 * Disposing.
 */
using System;
using System.Runtime.InteropServices;
using Un4seen.Bass;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal class AudioDataFlow : AudioComponent
    {
        private DSPPROC dspProc;
        private int dsp;

        public delegate void GetDataEventHandler(float[] data, int dataLength, long streamPosition);

        public event GetDataEventHandler GetData;

        protected void OnGetData(float[] data, int dataLength, long streamPosition)
        {
            if (GetData != null)
                GetData(data, dataLength, streamPosition);
        }

        public AudioDataFlow(AudioInfo info, AudioStream audioStream) : base(info, audioStream)
        {
            // The delegate is kept in a field so it stays referenced while BASS holds the
            // callback. 10 is the DSP priority passed to BASS.
            dspProc = new DSPPROC(dspMethod);
            dsp = Bass.BASS_ChannelSetDSP(this.audioStream, dspProc, new IntPtr(), 10);

            this.audioStream.Disposing += delegate
            {
                if (dsp != 0)
                {
                    Bass.BASS_ChannelRemoveDSP(audioStream, dsp);
                    dsp = 0;
                }
            };
        }

        private void dspMethod(int handle, int channel, IntPtr buffer, int length, IntPtr user)
        {
            // The length is in bytes, and samples are 4-byte floats, so 4096 bytes give 1024
            // samples. The decode position is already past this block, so subtracting the block
            // length gives the block's first sample.
            int dataLength = length / 4;
            long streamPosition = (Bass.BASS_ChannelGetPosition(audioStream, BASSMode.BASS_POS_DECODEBYTES)) / 4 - dataLength;

            float[] data = new float[dataLength];
            Marshal.Copy(buffer, data, 0, dataLength);
            OnGetData(data, dataLength, streamPosition);
            Marshal.Copy(data, 0, buffer, dataLength);
        }

        private void processData(float[] data)
        {
        }

        private void mixData(float[] data)
        {
            for (int i = 0; i < data.Length; i += info.Channels)
            {
                float a = 0;
                for (int j = 0; j < info.Channels; j++)
                    a += data[i + j];
                a /= info.Channels;
                data[i] = a;
            }
        }
    }
}
