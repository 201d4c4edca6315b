/*
 * Reads a stream's tags and channel info through BassTags and rejects files whose channel count or
 * bit depth falls outside the accepted sets. It exposes format, sample rate, length and tag
 * fields, with Length counting 4-byte samples over all channels. For wav files it also scans the
 * RIFF chunks of the file on disk for an origination date, and checks that the stream can seek to
 * its last frame. The active region is the whole length unless the second constructor narrows it.
 * Any failure while reading surfaces as FileFormatIsNotSupportedException.
 */
using System;
using System.IO;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;

namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal class AudioInfo
    {
        private readonly TAG_INFO tags;

        /// <summary>
        /// Starts equal to Channels and, unlike the other fields, stays writable after
        /// construction.
        /// </summary>
        public int OutputChannels;
        public readonly long Length;
        public readonly DateTime? originationDate;
        public readonly long ActiveRegionIndex;
        public readonly long ActiveRegionLength;

        /// <summary>
        /// Takes the extension of the tagged file name, removes dots and lower-cases it, so
        /// "Song.WAV" gives "wav".
        /// </summary>
        public string Format
        {
            get
            {
                return Path.GetExtension(tags.channelinfo.filename).Replace(".", "").ToLower();
            }
        }

        public string FileName
        {
            get
            {
                return tags.channelinfo.filename;
            }
        }

        public int SampleRate
        {
            get
            {
                return tags.channelinfo.freq;
            }
        }

        /// <summary>
        /// A zero original resolution is reported as 16 for mp3, mp2, mp1 and ogg and 0 otherwise. A 0
        /// then fails the bit-depth check in the constructor.
        /// </summary>
        public int BitDepth
        {
            get
            {
                if (tags.channelinfo.origres == 0)
                {
                    if (Format == "mp3" || Format == "mp2" || Format == "mp1" || Format == "ogg") return 16;
                    return 0;
                }
                return tags.channelinfo.origres;
            }
        }

        public int Channels
        {
            get
            {
                return tags.channelinfo.chans;
            }
        }

        public double Duration
        {
            get
            {
                return tags.duration;
            }
        }

        public string Title
        {
            get
            {
                return tags.title;
            }
        }

        public string Artist
        {
            get
            {
                return tags.artist;
            }
        }

        public string Genre
        {
            get
            {
                return tags.genre;
            }
        }

        public string Year
        {
            get
            {
                return tags.year;
            }
        }

        public string Comment
        {
            get
            {
                return tags.comment;
            }
        }

        public AudioInfo(AudioStream audioStream)
        {
            try
            {
                tags = new TAG_INFO();
                BassTags.BASS_TAG_GetFromFile(audioStream, tags);

                if (Format == "wav")
                {
                    originationDate = getOriginationDate(tags.channelinfo.filename);
                }

                // Throws here are caught at the end of this block and rethrown as
                // FileFormatIsNotSupportedException, like every other failure in it.
                if (Channels != 1 && Channels != 2 && Channels != 4 && Channels != 6 && Channels != 8)
                    throw new Exception(string.Format("{0} is unexpected number of channels", Channels));

                if (BitDepth != 8 && BitDepth != 16 && BitDepth != 24 && BitDepth != 32)
                    throw new Exception(string.Format("{0} is unexpected bit depth value", BitDepth));

                // BASS reports the length in bytes, and dividing by 4 gives samples across all
                // channels. For example, 10 s of 44100 Hz stereo is 3,528,000 bytes, which gives
                // 882,000 samples.
                Length = Bass.BASS_ChannelGetLength(audioStream) / 4;
                if (Format == "wav")
                {
                    // Seeks to the first sample of the last frame and reads the position back. A
                    // mismatch means the reported length can't be reached, so the file is
                    // rejected. The previous position is restored afterwards.
                    long position = audioStream.Position;
                    audioStream.Position = Length - Channels;
                    if (audioStream.Position != (Length - Channels))
                        throw new Exception(string.Format("{0} is unexpected length(in samples) of file", Length));
                    audioStream.Position = position;
                }

                ActiveRegionIndex = 0;
                ActiveRegionLength = Length;

                OutputChannels = Channels;
            }
            catch (Exception e)
            {
                throw new FileFormatIsNotSupportedException("Error while reading metadata", e);
            }
        }

        /// <summary>
        /// Opens the file separately and walks its chunks as little-endian 32-bit id and size
        /// pairs, looking for a date in two chunk layouts. Returns null when no date is found, when
        /// the fields don't form a valid DateTime, or when any read fails.
        /// </summary>
        private DateTime? getOriginationDate(string path)
        {
            DateTime? date = null;
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    int id = r.ReadInt32();
                    int size = r.ReadInt32();
                    if (id == 1179011410) //RIFF
                    {
                        // Skips the 4-byte form type that follows the RIFF size, which puts the
                        // reader at the first sub-chunk header.
                        r.BaseStream.Position += 4;
                        while (r.BaseStream.Position < r.BaseStream.Length)
                        {
                            id = r.ReadInt32();
                            size = r.ReadInt32();
                            // In the chunk matched here, year and month are 16-bit values 88 bytes
                            // past the header. One 16-bit value is then skipped before day, hour,
                            // minute and second. The scan stops here whether or not they form a
                            // valid date.
                            if (id == 1645807649)
                            {
                                r.BaseStream.Position += 88;
                                int y = r.ReadInt16(), M = r.ReadInt16();
                                r.ReadInt16();
                                int d = r.ReadInt16(), h = r.ReadInt16(), m = r.ReadInt16(), s = r.ReadInt16();
                                try
                                {
                                    date = new DateTime(y, M, d, h, m, s);
                                } catch
                                {
                                    // ignored
                                }
                                break;
                            }
                            // find bext chunk in WAVE container
                            if (date == null && id == 1954047330 && size >= 338)
                            {
                                // The size check ensures the 320 skipped bytes plus 18 characters
                                // fit in the chunk. Date characters 0-3, 5-6 and 8-9 and time
                                // characters 0-1, 3-4 and 6-7 are parsed as year, month, day,
                                // hour, minute and second. The separators are not checked.
                                r.BaseStream.Position += 320;
                                string datestring = new string(r.ReadChars(10));
                                string timestring = new string(r.ReadChars(8));
                                try
                                {
                                    int y = int.Parse(datestring.Substring(0, 4));
                                    int M = int.Parse(datestring.Substring(5, 2));
                                    int d = int.Parse(datestring.Substring(8, 2));
                                    int h = int.Parse(timestring.Substring(0, 2));
                                    int m = int.Parse(timestring.Substring(3, 2));
                                    int s = int.Parse(timestring.Substring(6, 2));
                                    date = new DateTime(y, M, d, h, m, s);
                                }
                                catch
                                {
                                    // ignored
                                }
                                // Moves past the rest of the chunk: 320 + 18 bytes have already
                                // been consumed. An odd-sized chunk is followed by a pad byte.
                                r.BaseStream.Position += size - 338 + (size & 1);
                                continue;
                            }
                            // skip chunk
                            r.BaseStream.Position += size + (size & 1);
                        }
                    }
                }
            } 
            catch (Exception)
            {
                // Any I/O or parse failure yields null, so a bad date never fails the constructor.
                date = null;
            }
            return date;
        }

        /// <summary>
        /// Constructor chaining runs the main constructor first, which is why the readonly region
        /// fields can be set again here. Null arguments keep the defaults: start 0 and the full
        /// Length.
        /// </summary>
        public AudioInfo(AudioStream audioStream, long? activeRegionIndex, long? activeRegionLength) : this(audioStream)
        {
            ActiveRegionIndex = activeRegionIndex.HasValue ? activeRegionIndex.Value : 0;
            ActiveRegionLength = activeRegionLength.HasValue ? activeRegionLength.Value : Length;
        }
    }
}
