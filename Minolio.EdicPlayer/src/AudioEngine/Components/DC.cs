/*
 * Moves each channel in time by a whole-plus-fraction number of samples taken from an angle alpha,
 * then keeps only channel 0 of each frame. In mode 0 the angle is Alpha. In modes 1 to 3, angles
 * from -90 to 90 are tried in steps of 90, 60 or 15, and the one whose channel average over the
 * block's second half has the largest mean absolute value is kept. Samples moved past a block's
 * end are carried into the next call.
 */
using System;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal class DC : AudioProcessor
    {
        private double shift;
        private int alpha;
        private int optAlpha;

        private float[] prevBlocks32;
        private float[] lastBlocks32;

        private float[] prevBlock32;
        private float[] lastBlock32;

        private int mode;

        private float[] buffer32;

        /// <summary>
        /// Writes are ignored while DisableControlling is set.
        /// </summary>
        public int Alpha
        {
            get
            {
                return alpha;
            }
            set
            {
                if (DisableControlling)
                    return;
                alpha = value;
            }
        }

        private double maxShift
        {
            get
            {
                return info.SampleRate/(double)27500;
            }
        }

        /// <summary>
        /// Writes are ignored while DisableControlling is set.
        /// </summary>
        public int Mode
        {
            get
            {
                return mode;
            }
            set
            {
                if (DisableControlling)
                    return;
                mode = value;
            }
        }

        public DC(AudioInfo info, AudioStream audioFileStream) : base(info, audioFileStream)
        {
            buffer32 = new float[info.SampleRate * info.Channels * 5];
            shift = 0;
            alpha = 0;
            mode = 0;

            prevBlock32 = new float[info.Channels];
            lastBlock32 = new float[info.Channels];

            // Sized for the largest whole-sample move any channel can get, (channels -
            // 1)*SampleRate/27500 truncated, times channels. Stereo at 44100 Hz gives 1*2 = 2
            // values, and mono gives 0.
            int prevBlocks32Length = info.Channels * (int)((info.Channels - 1) * Math.Abs(maxShift));

            prevBlocks32 = new float[prevBlocks32Length];
            lastBlocks32 = new float[prevBlocks32Length];
        }

        public override void ProcessData(float[] data, int dataLength, long streamPosition)
        {
            if (!Enable)
                return;

            int length = dataLength;

            // Blocks longer than five seconds at this rate and channel count pass through
            // unchanged.
            if (length > buffer32.Length)
                return;

            //optimization
            if (mode != 0)
            {
                int step = 0;
                switch (mode)
                {
                    case 1: step = 90; break;
                    case 2: step = 60; break;
                    case 3: step = 15; break;
                }
                Array.Copy(data, 0, buffer32, 0, length);

                int maxOptAlpha = 0;
                double level, maxLevel = double.MinValue;
                // Step 60 tries -90, -30, 30 and 90, and step 15 tries 13 angles. Each trial
                // starts from a fresh copy of data, and the strict comparison keeps the earliest
                // angle on ties.
                for (int a = -90; a <= 90; a += step)
                {
                    Array.Copy(data, 0, buffer32, 0, length);
                    move32(buffer32, length, alphaToShift(a));
                    level = getLevel32(buffer32, length);
                    if (level > maxLevel)
                    {
                        maxOptAlpha = a;
                        maxLevel = level;
                    }
                }
                optAlpha = maxOptAlpha;
                shift = alphaToShift(maxOptAlpha);
            }

            if (mode == 0)
            {
                shift = alphaToShift(alpha);
            }

            //Shifting
            Array.Copy(data, 0, buffer32, 0, length);
            move32(buffer32, length, shift);
            // Carry-over is saved only after the final move with the chosen shift. Trial moves in
            // the search overwrite lastBlocks32 and lastBlock32 but never reach the prev arrays.
            Array.Copy(lastBlock32, prevBlock32, prevBlock32.Length);
            Array.Copy(lastBlocks32, prevBlocks32, prevBlocks32.Length);
            Array.Copy(buffer32, 0, data, 0, length);

            //Minimization of stereo differences.
            for (int streamPos = 0; streamPos + info.Channels <= length; streamPos += info.Channels)
            {
                // Only channel 0 of each full frame keeps its value, and a trailing partial frame
                // is left as is.
                for (int i = 1; i < info.Channels; i++)
                {
                    data[streamPos + i] = 0;
                }
            }
        }

        private double alphaToShift(int alpha)
        {
            // cos((270 - alpha) degrees) equals -sin(alpha), so the shift is
            // -SampleRate*sin(alpha)/27500. At 44100 Hz, alpha 90 gives about -1.604, alpha -90
            // about +1.604, and alpha 0 about zero, which takes the non-positive branch of move32.
            return info.SampleRate * Math.Cos(Math.PI * 2 * (180 - alpha + 90) / 360) / 27500;
        }

        /// <summary>
        /// Averages the channels of each frame in the second half of the block, takes the absolute
        /// value, and divides the sum by half the frame count. For 1000 frames, frames 500 to 999
        /// are summed and divided by 500.
        /// </summary>
        private double getLevel32(float[] data, int dataLength)
        {
            int channels = info.Channels;
            int blocksCount = dataLength / channels;
            double result = 0;
            for (int i = blocksCount / 2; i < blocksCount; i++)
            {
                double blockResult = 0;
                for (int j = 0; j < channels; j++)
                {
                    blockResult += data[i * channels + j];
                }
                blockResult /= channels;
                blockResult = Math.Abs(blockResult);
                result += blockResult;
            }
            result /= blocksCount / 2;
            return result;
        }

        /// <summary>
        /// Moves every channel in place by its own amount. Samples pushed past the end go to
        /// lastBlocks32 and lastBlock32, and the front is filled from the prev arrays saved for the
        /// previous block. Blocks of one frame or less are left unchanged once lastBlocks32 has
        /// been cleared.
        /// </summary>
        private void move32(float[] data, int dataLength, double shift)
        {
            //cleanin lastBuffers
            for (int i = 0; i < lastBlocks32.Length; i++)
                lastBlocks32[i] = 0;


            int channels = info.Channels;
            int blocksCount = dataLength / channels;
            int lastBlocksCount = lastBlocks32.Length / channels;

            if (blocksCount <= 1)
                return;

            if (shift > 0)
            {
                for (int channel = 0; channel < channels; channel++)
                {
                    // Channel c moves by c*shift, split into whole samples pos and a fraction
                    // kBlock. Because fullPos < pos + 1, fullPos % pos equals fullPos - pos, so
                    // 1.6 gives pos 1 and kBlock 0.6.
                    double fullPos = channel * shift;

                    int pos = (int)fullPos;
                    double kBlock;
                    if (pos != 0) kBlock = fullPos % pos;
                    else kBlock = fullPos;

                    if (pos != 0)
                    {
                        // Walks from the end so each sample is moved before its slot is
                        // overwritten. Samples landing past the block go to lastBlocks32, and the
                        // first pos slots take samples carried from the previous block.
                        for (int i = lastBlocksCount - 1 - pos; i >= 0; i--)
                            lastBlocks32[(i + pos) * channels + channel] = lastBlocks32[i * channels + channel];
                        for (int i = blocksCount - 1; i >= 0; i--)
                        {
                            if (i + pos >= blocksCount)
                                lastBlocks32[(i + pos - blocksCount) * channels + channel] = data[i * channels + channel];
                            else
                                data[(i + pos) * channels + channel] = data[i * channels + channel];
                            if (i < pos)
                                data[i * channels + channel] = prevBlocks32[i * channels + channel];
                        }
                    }

                    // The last sample is saved before the one-sample delay below drops it. The
                    // fraction step then blends each sample with its successor, so pos 1 and
                    // kBlock 0.6 give 0.4*x[i-2] + 0.6*x[i-1].
                    lastBlock32[channel] = data[(blocksCount - 1) * channels + channel];
                    //biggest chunk with static start position
                    for (int i = blocksCount - 1; i > 0; i--)
                        data[i * channels + channel] = data[(i - 1) * channels + channel];

                    data[channel] = prevBlock32[channel];
                    //kBlock chunk
                    for (int i = 0; i < blocksCount - 1; i++)
                    {
                        float newBlockData = (float)(kBlock * (data[(i + 1) * channels + channel] - data[i * channels + channel]));
                        data[i * channels + channel] += newBlockData;
                    }
                    float lastBlockData = (float)(kBlock * (lastBlock32[channel] - data[(blocksCount - 1) * channels + channel]));
                    data[(blocksCount - 1) * channels + channel] += lastBlockData;

                }
            }
            else
            {
                for (int channel = 0; channel < channels; channel++)
                {
                    // For non-positive shifts the order is reversed: the last channel does not
                    // move, and channel c moves by (channels - 1 - c)*|shift|.
                    double fullPos = (channels - 1 - channel) * -shift;

                    int pos = (int)fullPos;
                    double kBlock;
                    if (pos != 0) kBlock = fullPos % pos;
                    else kBlock = fullPos;

                    if (pos != 0)
                    {
                        for (int i = lastBlocksCount - 1 - pos; i >= 0; i--)
                            lastBlocks32[(i + pos) * channels + channel] = lastBlocks32[i * channels + channel];
                        for (int i = blocksCount - 1; i >= 0; i--)
                        {
                            if (i + pos >= blocksCount)
                                lastBlocks32[(i + pos - blocksCount) * channels + channel] = data[i * channels + channel];
                            else
                                data[(i + pos) * channels + channel] = data[i * channels + channel];
                            if (i < pos)
                                data[i * channels + channel] = prevBlocks32[i * channels + channel];
                        }
                    }

                    // Here each sample is blended with its predecessor, walking from the end so
                    // the predecessor is still unmodified, and the first sample blends with
                    // prevBlock32. Pos 1 and kBlock 0.6 give 0.4*x[i-1] + 0.6*x[i-2].
                    lastBlock32[channel] = data[(blocksCount - 1) * channels + channel];
                    //biggest chunk with static start position
                    for (int i = blocksCount - 1; i > 0; i--)
                        data[i * channels + channel] += (float)(kBlock * (data[(i - 1) * channels + channel] - data[i * channels + channel]));

                    data[channel] += (float)(kBlock * (prevBlock32[channel] - data[channel]));
                }
            }
        }
    }
}
