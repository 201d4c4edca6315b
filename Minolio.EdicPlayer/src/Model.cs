/*
 * Owns one loaded audio file, the components built around it and their background threads.
 * Construction only hooks a loop to the delegate. The first Load builds the file and output
 * streams, the shared AudioInfo, the player and the workers, then starts the loop. Any later Load
 * starts a new process instead. PauseDetector, PeaksBuilder and AudioWriter share one file stream,
 * each moving its position, and report thread start, end and exceptions to the delegate. Detected
 * pauses train the noise profiles of both processing chains, and Dispose aborts the workers before
 * disposing the streams they read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Flac;
using Un4seen.Bass.AddOn.Fx;
using System.Windows.Forms;
using Minolio.EdicPlayer.AudioEngine.Components;
using Minolio.Common;
using System.Threading;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace Minolio.EdicPlayer {
    class Model : IDisposable {
        /// <summary>
        /// Callbacks the model raises: every loop turn, start and end of each worker thread, and
        /// exceptions from the loop and the workers. Program passes the controller in this role.
        /// </summary>
        internal interface ModelDelegate {
            void modelOnLoop(Object sender, EventArgs e);
            void modelWillStartThread(Object sender, EventArgs e);
            void modelDidEndThread(Object sender, EventArgs e);
            void modelGotThreadException(Object sender, ThreadExceptionEventArgs e);
        }

        readonly ModelDelegate modelDelegate;

        /// <summary>
        /// Created with the model but started only by the first Load.
        /// </summary>
        readonly internal Loop loop = new Loop();
        /// <summary>
        /// These members stay null until the first Load, which is why Dispose touches them only
        /// when loaded is set.
        /// </summary>
        internal AudioFileStream audioFileStream;
        internal AudioOutputStream audioOutputStream;
        internal readonly AudioDevice audioDevice = new AudioDevice();
        internal AudioInfo audioInfo;
        internal AudioPlayer audioPlayer;
        internal AutoPauseControl autoPauseControl;
        internal AudioWriter audioWriter;        
        internal PeaksBuilder peaksBuilder;
        /// <summary>
        /// Two processing chains over the same AudioInfo, one per stream, each trained from the
        /// same pause windows.
        /// </summary>
        internal AudioProcessing audioFileStreamProcessing;
        internal AudioProcessing audioOutputStreamProcessing;
        internal PauseDetector pauseDetector;


        /// <summary>
        /// Subscribes to the loop only; the loop does not run until Load.
        /// </summary>
        internal Model(ModelDelegate modelDelegate) {
            this.modelDelegate = modelDelegate;

            loop.loop += modelDelegate.modelOnLoop;
            loop.ThreadException += modelDelegate.modelGotThreadException;
        }


        /// <summary>
        /// Set at the end of the first Load that completes; every later Load hands the file to a
        /// new process.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// Reads the process command line: the first argument after the executable is the file
        /// path, and an optional "-trim pos-dur" sets the active region. For example "a.flac -trim
        /// 44100-88200" loads with index 44100 and length 88200. A missing or malformed value after
        /// -trim leaves both null, so the whole file is used.
        /// </summary>
        internal void LoadWithArguments() {
            Int64? position = null;
            Int64? length = null;

            List<String> args = new List<string>(Environment.GetCommandLineArgs());
            // Drops the executable path so args[0] is the first user argument, which must exist.
            args.RemoveAt(0);
            int index = args.IndexOf("-trim");
            if (index >= 0) {
                if (index + 1 < args.Count) {
                    // Both numbers must be plain digits; signs, spaces or any other separator make
                    // the match fail.
                    Regex regex = new Regex(@"^(?<pos>[0-9]+)-(?<dur>[0-9]+)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);
                    Match m = regex.Match(args[index + 1]);
                    if (m.Success) {
                        position = Int64.Parse(m.Groups["pos"].Value);
                        length = Int64.Parse(m.Groups["dur"].Value);
                    }
                }                
            }
            Load(args[0], position, length);
        }

        /// <summary>
        /// On the first call, builds every component for one file. On any later call, it spawns
        /// another instance of this executable with the file and returns. The region is passed on
        /// only when both index and length have values.
        /// </summary>
        internal void Load(String path, Int64? activeRegionIndex = null, Int64? activeRegionLength = null) {
            if (loaded) {
                var process = new Process();
                process.StartInfo.FileName = Assembly.GetExecutingAssembly().Location;
                process.StartInfo.Arguments = String.Format("\"{0}\" --nosplash", path);
                if (activeRegionIndex.HasValue && activeRegionLength.HasValue) {
                    process.StartInfo.Arguments += String.Format(" -trim {0}-{1}", activeRegionIndex, activeRegionLength);
                }
                process.StartInfo.Arguments += " --nosplah";
                process.Start();
                return;
            }


            // AudioInfo is built from the file stream and every later component takes AudioInfo,
            // so these constructions must keep this order.
            audioFileStream = new AudioFileStream(path);
            audioOutputStream = new AudioOutputStream(path);
            audioInfo = new AudioInfo(audioFileStream, activeRegionIndex, activeRegionLength);
            audioPlayer = new AudioPlayer(audioInfo, audioOutputStream);
            autoPauseControl = new AutoPauseControl(audioPlayer);
            audioWriter = new AudioWriter(audioInfo, audioFileStream);
            peaksBuilder = new PeaksBuilder(audioInfo, audioFileStream);
            audioFileStreamProcessing = new AudioProcessing(audioInfo, audioFileStream);
            audioOutputStreamProcessing = new AudioProcessing(audioInfo, audioOutputStream);
            pauseDetector = new PauseDetector(audioInfo, audioFileStream);
            // Each detected pause window trains both noise reducers, so file processing and live
            // output learn from the same quiet audio.
            pauseDetector.PauseDetected += (float[] data, Int32 dataLength, Int64 streamPosition) => {
                audioFileStreamProcessing.NR.NoiseProfile.TrainNoiseProfile(data);
                audioOutputStreamProcessing.NR.NoiseProfile.TrainNoiseProfile(data);
            };

            // All three workers report to the same delegate methods.
            pauseDetector.Begin += modelDelegate.modelWillStartThread;
            pauseDetector.End += modelDelegate.modelDidEndThread;
            pauseDetector.ThreadException += modelDelegate.modelGotThreadException;
            peaksBuilder.Begin += modelDelegate.modelWillStartThread;
            peaksBuilder.End += modelDelegate.modelDidEndThread;
            peaksBuilder.ThreadException += modelDelegate.modelGotThreadException;
            audioWriter.Begin += modelDelegate.modelWillStartThread;
            audioWriter.End += modelDelegate.modelDidEndThread;
            audioWriter.ThreadException += modelDelegate.modelGotThreadException;

            // The loop starts only after every component exists. loaded is set last, so a
            // constructor that throws leaves the model unloaded.
            loop.RunAsync();

            loaded = true;
        }


        /// <summary>
        /// Dispose runs its body at most once; the flags also let callers see whether teardown has
        /// started or finished.
        /// </summary>
        bool disposing = false;
        bool disposed = false;

        public bool Disposing {
            get { return disposing; }
        }

        public bool Disposed {
            get { return disposed; }
        }

        public void Dispose() {
            if (!disposed && !disposing) {
                disposing = true;
                // Workers are aborted before the streams they read are disposed, and the loop goes
                // last; without a completed Load these members are null.
                if (loaded) {
                    pauseDetector.Abort();
                    peaksBuilder.Abort();
                    audioWriter.Abort();
                    audioFileStream.Dispose();
                    audioOutputStream.Dispose();
                    loop.Abort();
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Background thread that calls the loop handler over and over until aborted, with no wait
        /// between calls.
        /// </summary>
        internal class Loop : BackgroundWorker {
            internal EventHandler loop;

            internal Loop()
                : base("loop") {
            }

            protected override void backgroundWork(object[] parameters) {
                while (!Aborting) {
                    if (loop != null) {
                        loop(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Each Model creates one as a field initialiser. It initialises the default output device
        /// at 44100 Hz and loads the FX and FLAC add-ons. A failed BASS_Init throws with the BASS
        /// error code.
        /// </summary>
        internal class AudioDevice {
            internal AudioDevice() {
                BassNet.Registration("registration@mail.example", "REGISTRATION_KEY");
                if (!Bass.BASS_Init(-1, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero)) {
                    throw new AudioDeviceProblemException(String.Format("Can't init audio device. Error code: {0}", Bass.BASS_ErrorGetCode().ToString()));                    
                }
                BassFx.LoadMe();
                BassFlac.LoadMe();
            }

            /// <summary>
            /// Frees the add-ons before the library itself, in reverse load order. Failures are
            /// only logged because an exception escaping a finalizer ends the process.
            /// </summary>
            ~AudioDevice() {
                try {
                    BassFlac.FreeMe();
                    BassFx.FreeMe();
                    Bass.BASS_Free();
                }
                catch (Exception exception) {
                    Program.log.Warn(exception);
                }
            }
        }

        /// <summary>
        /// Scans the start of the file in half-overlapping windows and, in each block of windows,
        /// marks the quietest spot as a pause, sending its samples to PauseDetected.
        /// </summary>
        internal class PauseDetector : BackgroundWorker {
            AudioInfo info;
            AudioStream audioStream;
            int progress = 0;

            /// <summary>
            /// Filled by the worker; once it holds markers, later runs return at once and keep
            /// them.
            /// </summary>
            internal List<Int64> PauseMarkers;

            public int Progress {
                get { return progress; }
            }

            internal PauseDetector(AudioInfo info, AudioFileStream audioStream)
                : base("PauseDetector") {
                this.info = info;
                this.audioStream = audioStream;
                this.PauseMarkers = new List<Int64>();
            }

            internal event Handlers.StreamDataHandler PauseDetected;

            protected virtual void OnPauseDetected(float[] data, Int32 dataLength, Int64 streamPosition) {
                if (PauseDetected != null) {
                    PauseDetected(data, dataLength, streamPosition);
                }
            }

            protected override void backgroundWork(object[] parameters) {
                progress = 0;

                if (this.PauseMarkers != null && this.PauseMarkers.Count > 0) {
                    return;
                }

                Int64 startPosition = 0;
                Int64 endPosition = info.Length;
                this.PauseMarkers = new List<Int64>();
                // Each window holds 2048 frames of interleaved samples and i moves by half of it,
                // so consecutive windows overlap by 1024 frames.
                float[] window = new float[info.Channels * 1024 * 2];
                float minLevel = Single.MaxValue;
                Int64 minLevelPosition = -1;
                int minLevelCounter = 0;
                // Lengths are counted in windows. At 44100 Hz, minPauseLength is 220500 / 1024 =
                // 215 and maxPauseLength is 441000 / 1024 = 430. Only windows after the 215th of
                // each 430-window block can become the marker.
                int minPauseLength = 5 * info.SampleRate / 1024;
                int maxPauseLength = 10 * info.SampleRate / 1024;
                // The scan stops after 60 * SampleRate * Channels positions, e.g. 5292000 for
                // 44100 Hz stereo, or at the file length, whichever comes first.
                int workingLimit = 60 * info.SampleRate * info.Channels;
                audioStream.Position = startPosition;
                for (int i = 0; i < endPosition && i < workingLimit; ) {
                    if (Aborting) {
                        return;
                    }
                    audioStream.Position = startPosition + i;
                    // Short reads, as at the end of the stream, are skipped without counting
                    // toward a block.
                    if (audioStream.GetData(window, window.Length) == window.Length) {
                        float level = getLevel(window);
                        if (level < minLevel && minLevelCounter >= minPauseLength) {
                            minLevel = level;
                            minLevelPosition = i;
                        }
                        // Once a block of maxPauseLength windows is over, its quietest position
                        // becomes a marker, sent with the window at that position.
                        if (++minLevelCounter == maxPauseLength) {
                            minLevelCounter = 0;
                            this.PauseMarkers.Add(minLevelPosition);
                            audioStream.Position = startPosition + minLevelPosition;
                            audioStream.GetData(window, window.Length);
                            OnPauseDetected(window, window.Length, minLevelPosition);
                            minLevelPosition = -1;
                            minLevel = Single.MaxValue;
                        }
                    }
                    i += window.Length / 2; //50% перекрытие
                    // Progress is measured against the whole file length, so a scan cut off by
                    // workingLimit can end below 100.
                    this.progress = (int)Math.Round(((float)(audioStream.Position - startPosition) / endPosition) * 100);
                }
                // If no block finished but one got past its first 215 windows, its quietest spot
                // still becomes the single marker.
                if (this.PauseMarkers.Count == 0 && minLevelPosition >= 0) {
                    this.PauseMarkers.Add(minLevelPosition);
                }
            }

            /// <summary>
            /// Averages the channels of each frame, then takes the root mean square over the
            /// frames. A stereo frame of 0.5 and -0.5 averages to 0, so opposite-phase content
            /// counts as quiet.
            /// </summary>
            private float getLevel(float[] window) {
                double sum = 0;
                for (int i = 0; i < window.Length; ) {
                    float levels = 0;
                    for (int c = 0; c < info.Channels; c++) {
                        levels += window[i + c];
                    }
                    levels /= info.Channels;                    
                    levels *= levels;
                    sum += levels;
                    i += info.Channels;
                }
                sum = Math.Sqrt(sum / (window.Length / info.Channels));
                return (float)sum;
            }
        }

        /// <summary>
        /// Writes the active region of the file stream to the WAV or FLAC path given as the first
        /// parameter, converting to the output channel count.
        /// </summary>
        internal class AudioWriter : BackgroundWorker {
            AudioInfo info;
            AudioStream audioStream;

            int progress = 0;

            public int Progress {
                get { return progress; }
            }

            internal AudioWriter(AudioInfo info, AudioFileStream audioStream)
                : base("AudioWriter") {
                this.info = info;
                this.audioStream = audioStream;
            }

            protected override void backgroundWork(object[] parameters) {
                String outputFilePath = (String)parameters[0];

                long availableFreeSpace = new DriveInfo(Path.GetPathRoot(Program.view.fileDialogs.saveFileDialog.FileName)).AvailableFreeSpace;
                // Region length times bytes per sample times output channels, plus 1000000 bytes.
                // For example, 1000000, 16 bits and 2 channels need 5000000 bytes.
                long bytesNeeded = Program.model.audioInfo.ActiveRegionLength * Program.model.audioInfo.BitDepth / 8L * Program.model.audioInfo.OutputChannels + 1000000L;
                if (bytesNeeded > availableFreeSpace) {
                    throw new InsufficientDiskSpaceException(String.Format("Insufficient disk space (free space - {0} Bytes, needed space - {1} Bytes)", availableFreeSpace, bytesNeeded));
                }

                // An existing file at the path is removed only for a format that can be written,
                // so an unsupported extension leaves it in place.
                if (File.Exists(outputFilePath) && (Path.GetExtension(outputFilePath).ToLower() == ".wav" || Path.GetExtension(outputFilePath).ToLower() == ".flac")) {
                    File.Delete(outputFilePath);
                }
                progress = 0;
                Int64 startPosition = info.ActiveRegionIndex;
                Int64 length = info.ActiveRegionLength;

                AudioStreamWriter writer;
                switch (Path.GetExtension(outputFilePath).ToLower()) {
                    case ".wav":
                        writer = new WavWriter(outputFilePath, info.OutputChannels, info.SampleRate, info.BitDepth);
                        break;
                    case ".flac":
                        writer = new FlacWriter(outputFilePath, info.OutputChannels, info.SampleRate, info.BitDepth);
                        break;
                    default:
                        throw new FileFormatIsNotSupportedException(String.Format("Can't save \"{0}\" file. Extension \"{1}\" is unknown.", outputFilePath, Path.GetExtension(outputFilePath).ToLower()), null);
                }

                // The writer is closed however the loop ends, so a failed write leaves no open file.
                try {
                    audioStream.Position = startPosition;
                    for (int i = 0; i < length; ) {
                        if (Aborting) {
                            return;
                        }
                        // One buffer of SampleRate * Channels values per pass. The final read is
                        // cut so no more than length values are written, and an empty read ends
                        // the loop early.
                        float[] data = new float[info.SampleRate * info.Channels];
                        int dataLength = audioStream.GetData(data, data.Length);
                        if (dataLength == 0) break;
                        if (i + dataLength >= length) {
                            dataLength = (int)(length - i);
                        }
                        if (dataLength <= 0) break;
                        // When channel counts differ, each input frame keeps its first value, and
                        // its second too for stereo output. For example, a 3-channel frame becomes
                        // 2 values, and the written count is dataLength / 3 * 2.
                        if (info.Channels != info.OutputChannels) {
                            float[] outputData = new float[info.SampleRate * info.OutputChannels];
                            for (int sample = 0; sample < dataLength; sample += info.Channels) {
                                int outputDataIndex = sample / info.Channels * info.OutputChannels;
                                outputData[outputDataIndex] = data[sample];
                                if (info.OutputChannels == 2) {
                                    outputData[outputDataIndex + 1] = data[sample + 1];
                                }
                            }
                            writer.Write(outputData, dataLength / info.Channels * info.OutputChannels);
                        } else {
                            writer.Write(data, dataLength);
                        }
                        i += dataLength;
                        progress = (int)Math.Round(((float)(audioStream.Position - info.ActiveRegionIndex) / info.ActiveRegionLength) * 100);
                    }
                } finally {
                    writer.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds the waveform overview: for each output channel, a min and max pair per peak
        /// across the active region.
        /// </summary>
        internal class PeaksBuilder : BackgroundWorker {
            AudioInfo info;
            AudioStream audioStream;
            private int progress = 0;

            internal List<float[]> Peaks;

            public int Progress {
                get { return progress; }
            }

            internal PeaksBuilder(AudioInfo info, AudioFileStream audioStream)
                : base("PeaksBuilder") {
                this.info = info;
                this.audioStream = audioStream;
            }

            protected override void backgroundWork(object[] parameters) {
                progress = 0;
                Int64 startPosition = info.ActiveRegionIndex;
                Int64 length = info.ActiveRegionLength;
                Peaks = new List<float[]>();
                // By default each peak covers one frame, which is kept when the region has no more
                // frames than the screen is wide.
                int peakSize = info.Channels;
                int width = SystemInformation.PrimaryMonitorSize.Width;
                // For long regions, about two peaks per screen pixel, rounded down to whole
                // frames but at least one. Example: 1920 px, stereo, 8 000 000 frames gives
                // 8000000 / 3840 = 2083 frames, so peakSize is 4166 samples.
                if (length / info.Channels > width) {
                    peakSize = (int)(Math.Max(1, length / info.Channels / (width * 2)) * info.Channels);
                }
                // The last peak may cover fewer samples. For example, length 10 with peakSize 4
                // gives 3 peaks, and the last one reads 2.
                int numberOfPeaks = (int)Math.Ceiling((double)length / peakSize);
                for (int c = 0; c < info.OutputChannels; c++) {
                    Peaks.Add(new float[numberOfPeaks * 2]);
                }
                float[] data = new float[info.Channels * info.SampleRate];
                audioStream.Position = startPosition;
                for (int i = 0, iPeak = 0; i < length; i += peakSize, iPeak += 2) {
                    if (Aborting) {
                        return;
                    }
                    int remainedDataLength = peakSize;
                    if (i + peakSize >= length) {
                        remainedDataLength = (int)(length - i);
                    }
                    for (int c = 0; c < Peaks.Count; c++) {
                        // Min starts at 1 and max at -1, so the first sample in range replaces
                        // both; a peak that gets no data keeps these inverted values.
                        Peaks[c][iPeak] = 1;
                        Peaks[c][iPeak + 1] = -1;
                    }
                    while (remainedDataLength > 0) {
                        int dataLength = data.Length;
                        if (remainedDataLength < dataLength) {
                            dataLength = remainedDataLength;
                        }
                        // A short read shrinks the count; when the stream returns nothing, as past
                        // its end, the rest of this peak stays unread.
                        dataLength = audioStream.GetData(data, dataLength);
                        if (dataLength == 0) break;

                        for (int c = 0; c < Peaks.Count; c++) {
                            // Channel c of the interleaved buffer starts at offset c and repeats
                            // every Channels values.
                            for (int j = c; j < dataLength; j += info.Channels) {
                                if (data[j] < Peaks[c][iPeak]) {
                                    Peaks[c][iPeak] = data[j];
                                }
                                if (data[j] > Peaks[c][iPeak + 1]) {
                                    Peaks[c][iPeak + 1] = data[j];
                                }
                            }
                        }

                        remainedDataLength -= dataLength;
                    }
                    progress = (int)Math.Round(((float)(audioStream.Position - startPosition) / length) * 100);
                }
            }
        }
    }
}
