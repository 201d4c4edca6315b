/*
 * Drives the player end to end inside the test process. start fills Program's static resources,
 * view and model in the program's startup order, optionally loading a recording that the test
 * writes through Helpers. The tests then act through the controller's handlers, just as the view's
 * events would, and check the model's audio info, streams, player and background workers.
 * Positions and lengths count interleaved samples, so one stereo second is Rate * 2. Because view
 * and model are process-wide statics, Dispose tears them down so that the next test can start
 * again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Minolio.EdicPlayer.AudioEngine.Components;
using Minolio.EdicPlayer.AudioEngine.Primitives;
using Xunit;
using Player = Minolio.EdicPlayer;

namespace Minolio.Tests {
	/// <summary>
	/// The Player set up as its Program.Main does, on recordings the tests write.
	/// </summary>
	public class PlayerTests : IDisposable {
		/// <summary>
		/// All written recordings use this rate, so 4 s of stereo is 4 × 8000 × 2 = 64000 samples.
		/// </summary>
		const int Rate = 8000;
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own temporary folder.
		/// </summary>
		readonly string folder = Helpers.TempFolder();
		/// <summary>
		/// Typed as the view's delegate so the tests call the same handlers that the view calls.
		/// </summary>
		Player.View.ViewDelegate controller;

		/// <summary>
		/// Read through Program so they always reflect the latest start.
		/// </summary>
		static Player.View view { get { return Player.Program.view; } }
		static Player.Model model { get { return Player.Program.model; } }

		void start(string path = null, long? index = null, long? length = null) {
			// Synchronization object and resources come first, then the controller, then view and
			// model, each of which is handed the controller.
			Player.Program.interprocessSynchronizationObject = Helpers.Iso;
			Player.Program.resources = new Player.Resources();
			var playerController = new Player.Controller();
			controller = playerController;
			Player.Program.view = new Player.View(playerController);
			Player.Program.model = new Player.Model(playerController);
			// Reading Handle makes the main form create its window without showing it; most tests
			// drive the form while it stays hidden.
			Assert.NotEqual(IntPtr.Zero, view.mainForm.Handle);
			if (path != null)
				model.Load(path, index, length);
		}

		/// <summary>
		/// Seconds become frames at Rate: 4 s gives 32000 frames, and Wav writes frames × channels
		/// samples.
		/// </summary>
		string recording(string name, double seconds, Func<int, int, double> signal, int channels = 2, int bits = 16, DateTime? date = null) {
			return Helpers.Wav(Path.Combine(folder, name), (int)(seconds * Rate), signal, Rate, channels, bits, date: date);
		}

		void click(object sender) {
			controller.viewGotClickEvent(sender, EventArgs.Empty);
		}

		/// <summary>
		/// Key presses are sent as coming from the main form.
		/// </summary>
		void key(Keys key) {
			controller.viewGotKeyDownEvent(view.mainForm, new KeyEventArgs(key));
		}

		/// <summary>
		/// GetData may return fewer samples than asked, so this loops until count are read; a zero
		/// return fails the test instead of looping forever.
		/// </summary>
		static float[] read(AudioStream stream, long position, int count) {
			var data = new float[count];
			var block = new float[count];
			stream.Position = position;
			for (int read = 0, got; read < count; read += got) {
				got = stream.GetData(block, count - read);
				Assert.NotEqual(0, got);
				Array.Copy(block, 0, data, read, got);
			}
			return data;
		}

		/// <summary>
		/// RMS over count samples starting at from; count -1 means up to the end. A sine of
		/// amplitude 0.5 gives about 0.354.
		/// </summary>
		static double rms(float[] data, int from = 0, int count = -1) {
			if (count < 0) count = data.Length - from;
			return Math.Sqrt(data.Skip(from).Take(count).Sum(x => (double)x * x) / count);
		}

		/// <summary>
		/// Waits up to 30 s for all three workers to be idle, then runs the message loop 100 ms
		/// more so messages queued as they finish get handled.
		/// </summary>
		void waitForWorkers() {
			Assert.True(Helpers.Pump(() => !model.pauseDetector.IsBusy && !model.peaksBuilder.IsBusy && !model.audioWriter.IsBusy, 30000));
			Helpers.Pump(() => false, 100);
		}

		/// <summary>
		/// Guarded because some tests never call start, and PeaksCoverAShortRegionAndOnePastTheEnd
		/// calls this itself; clearing model makes a second call do nothing.
		/// </summary>
		public void Dispose() {
			if (Player.Program.model != null) {
				model.Dispose();
				view.mainForm.Dispose();
				Player.Program.model = null;
			}
		}

		[Theory]
		[InlineData("wav", 8, false)]
		[InlineData("wav", 16, false)]
		[InlineData("wav", 24, true)]
		[InlineData("wav", 32, false)]
		[InlineData("float", 32, true)]
		[InlineData("aiff", 16, false)]
		[InlineData("flac", 24, false)]
		public void LoadsEachFormatWithItsRateChannelsDepthAndLength(string format, int bits, bool extensible) {
			var signal = Helpers.Tone(Rate, 0.5);
			string path = Path.Combine(folder, "tone." + format);
			// Half a second: 4000 frames, so Length must be 8000 samples and Duration 0.5.
			int frames = Rate / 2;
			if (format == "aiff")
				Helpers.Aiff(path, frames, signal, Rate, 2);
			else if (format == "flac") {
				var writer = new FlacWriter(path, 2, Rate, bits);
				var data = new float[frames * 2];
				// The FLAC data is interleaved: index i is frame i / 2 and channel i % 2.
				for (int i = 0; i < data.Length; i++) data[i] = (float)signal(i / 2, i % 2);
				writer.Write(data, data.Length);
				writer.Dispose();
			} else
				Helpers.Wav(path, frames, signal, Rate, 2, bits, format == "float", extensible);
			start(path);

			Assert.Equal(Rate, model.audioInfo.SampleRate);
			Assert.Equal(2, model.audioInfo.Channels);
			Assert.Equal(bits, model.audioInfo.BitDepth);
			Assert.Equal(frames * 2, model.audioInfo.Length);
			Assert.Equal(0.5, model.audioInfo.Duration, 3);
			var samples = read(model.audioFileStream, 0, 400);
			for (int i = 0; i < samples.Length; i++)
				Assert.Equal(signal(i / 2, 0), samples[i], bits == 8 ? 0.01 : 0.0005);
		}

		[Theory]
		[InlineData("tone.mp3", 44100, 1)]
		[InlineData("tone.ogg", 22050, 2)]
		public void LoadsACompressedFile(string name, int sampleRate, int channels) {
			start(Path.Combine(Helpers.BinFolder, "data", name));
			Assert.Equal(sampleRate, model.audioInfo.SampleRate);
			Assert.Equal(channels, model.audioInfo.Channels);
			Assert.Equal(16, model.audioInfo.BitDepth);
			Assert.InRange(model.audioInfo.Duration, 1.0, 1.1);
			// Starts half a second in, counted in samples: 44100 / 2 × 1 = 22050 for the mono file
			// and 22050 / 2 × 2 = 22050 for the stereo one.
			Assert.InRange(rms(read(model.audioFileStream, sampleRate / 2 * channels, 4410)), 0.3, 0.4);
		}

		[Fact]
		public void LoadTakesTheTrimRegionAndStartsThere() {
			// In a 4 s stereo file, the region starts 1 s in (16000 samples) and lasts 1 s.
			start(recording("region.wav", 4, Helpers.Tone(Rate, 0.3)), Rate * 2, Rate * 2);
			Assert.Equal(Rate * 2, model.audioInfo.ActiveRegionIndex);
			Assert.Equal(Rate * 2, model.audioInfo.ActiveRegionLength);
			// Length stays the whole file, 4 × 8000 × 2 = 64000, while the region limits playback.
			Assert.Equal(Rate * 4 * 2, model.audioInfo.Length);
			Assert.Equal(Rate * 2, model.audioOutputStream.Position);
		}

		[Fact]
		public void UnsupportedFilesAreRefusedWithAWarning() {
			string text = Path.Combine(folder, "notes.wav");
			File.WriteAllText(text, "not a recording");
			start();
			Assert.Throws<Player.FileFormatIsNotSupportedException>(() => model.Load(text));

			string warning = null;
			// The answer is armed first because the message box is modal; the timer ticks inside
			// its loop, closes it and hands back its text.
			Helpers.AnswerMessageBox(DialogResult.OK, message => warning = message);
			view.fileDialogs.openFileDialog.FileName = text;
			var opening = new System.ComponentModel.CancelEventArgs();
			controller.viewWillChanged(view.fileDialogs.openFileDialog, opening);
			Assert.True(opening.Cancel);
			Assert.Contains(Player.Program.resources.localizedStrings["M_FileFormatException"], warning);

			// This runner's command line names Tests.exe, which is no recording: the window shows
			// the warning and closes, and nothing fails after that.
			warning = null;
			Helpers.AnswerMessageBox(DialogResult.OK, message => warning = message);
			view.mainForm.Show();
			// Runs the message loop up to 15 s until the form is gone or hidden.
			Assert.True(Helpers.Pump(() => view.mainForm.IsDisposed || !view.mainForm.Visible, 15000));
			Assert.Contains(Player.Program.resources.localizedStrings["M_FileFormatException"], warning);
		}

		[Fact]
		public void ShiftsStayInTheRegion() {
			// A 20 s file whose region starts at 2 s (32000 samples) and lasts 10 s (160000); a
			// shift is 5 s, or 80000 samples.
			start(recording("shift.wav", 20, Helpers.Tone(Rate, 0.3)), Rate * 2 * 2, Rate * 2 * 10);
			long regionStart = model.audioInfo.ActiveRegionIndex;
			// Left at the region start stays there.
			key(Keys.Left);
			Assert.Equal(regionStart, model.audioOutputStream.Position);
			key(Keys.Right);
			Assert.Equal(regionStart + Rate * 2 * 5, model.audioOutputStream.Position);
			key(Keys.Right);
			key(Keys.Right);
			// After 15 s of shifts the position is clamped to the last stereo frame, Length - 2
			// samples into the region.
			Assert.Equal(regionStart + model.audioInfo.ActiveRegionLength - 2, model.audioOutputStream.Position);
			key(Keys.Left);
			Assert.Equal(regionStart + model.audioInfo.ActiveRegionLength - 2 - Rate * 2 * 5, model.audioOutputStream.Position);
		}

		[Fact]
		public void PlayPauseRunsAndHoldsThePosition() {
			start(recording("play.wav", 4, Helpers.Tone(Rate, 0.3)));
			key(Keys.Space);
			Assert.True(model.audioPlayer.ActivePlaying);
			// Waits until the player reports more than 0.3 s played.
			Assert.True(Helpers.Pump(() => model.audioPlayer.Seconds > 0.3, 3000));
			key(Keys.Space);
			Assert.False(model.audioPlayer.ActivePlaying);
			long paused = model.audioOutputStream.Position;
			// 200 ms of message loop while paused must not move the position, and the level must
			// drop to zero.
			Helpers.Pump(() => false, 200);
			Assert.Equal(paused, model.audioOutputStream.Position);
			Assert.Equal(0, model.audioPlayer.LeftLevel);
		}

		[Fact]
		public void LevelsFollowTheSignalAndTheVolume() {
			// Left 0.5 and right 0.25; each level is expected to match that amplitude within 0.03.
			start(recording("levels.wav", 4, (i, c) => (c == 0 ? 0.5 : 0.25) * Math.Sin(2 * Math.PI * 440 * i / Rate)));
			Assert.Equal(1f, model.audioPlayer.Volume);
			model.audioPlayer.PlayPause();
			Assert.True(Helpers.Pump(() => model.audioPlayer.LeftLevel > 0, 3000));
			Assert.Equal(0.5, model.audioPlayer.LeftLevel, 0.03);
			Assert.Equal(0.25, model.audioPlayer.RightLevel, 0.03);

			// Track bar value 50 gives Volume 0.5, and the left level halves to 0.25, so levels
			// are measured after the volume.
			view.playbackControl.volumeTrackBar.Value = 50;
			controller.viewDidChanged(view.playbackControl.volumeTrackBar, EventArgs.Empty);
			Assert.Equal(0.5f, model.audioPlayer.Volume);
			Helpers.Pump(() => false, 200);
			Assert.Equal(0.25, model.audioPlayer.LeftLevel, 0.03);
		}

		[Fact]
		public void AutoPausePlaysAndPausesInTurns() {
			start(recording("turns.wav", 20, Helpers.Tone(Rate, 0.3)));
			// With the duration set from value 20, 21 progress steps of 100 cross into the pause,
			// and 21 more resume playback.
			view.playbackControl.autoPauseTrackBar.Value = 20;
			controller.viewDidChanged(view.playbackControl.autoPauseTrackBar, EventArgs.Empty);
			model.audioPlayer.PlayPause();

			for (int i = 0; i < 21; i++)
				model.autoPauseControl.UpdateProgress(100);
			Assert.True(model.autoPauseControl.Paused);
			Assert.False(model.audioPlayer.ActivePlaying);
			for (int i = 0; i < 21; i++)
				model.autoPauseControl.UpdateProgress(100);
			Assert.False(model.autoPauseControl.Paused);
			Assert.True(model.audioPlayer.ActivePlaying);
		}

		[Fact]
		public void IndicatorClickTogglesRecordingAndElapsedTime() {
			var date = new DateTime(2026, 12, 13, 10, 15, 0);
			// Recording date in the bext chunk; the region covers 2 s to 6 s (32000 and 32000
			// samples).
			start(recording("dated.wav", 10, Helpers.Tone(Rate, 0.3), date: date), Rate * 2 * 2, Rate * 2 * 4);
			click(view.playbackControl.positionIndicator);
			// Each click switches the title between elapsed times within the file and clock times
			// computed from the recording date plus the same offsets.
			Assert.Equal("\"dated\" [00:00:02 - 00:00:06]", view.mainForm.Text);
			click(view.playbackControl.positionIndicator);
			Assert.Equal(string.Format("\"dated\" [{0} - {1}] {2}", date.AddSeconds(2).ToLongTimeString(), date.AddSeconds(6).ToLongTimeString(), date.ToLongDateString()), view.mainForm.Text);
		}

		[Fact]
		public void AxisClickSeeks() {
			start(recording("seek.wav", 10, Helpers.Tone(Rate, 0.3)), Rate * 2 * 2, Rate * 2 * 4);
			// The axis spans the region: 0.5 of its 4 s from the 2 s start is 4 s, or 64000
			// samples.
			view.axisCanvas.DrawCursor(0.5f);
			controller.viewDidChanged(view.axisCanvas, EventArgs.Empty);
			Assert.Equal(Rate * 2 * 4, model.audioOutputStream.Position);
		}

		[Fact]
		public void AnalysisFindsPausesAndTrainsTheNoiseProfile() {
			// Speech repeats 2 s of tone and 1 s of gap, so a pause marker's time in seconds,
			// taken modulo 3, must fall within 2.0 to 2.75, inside a gap.
			start(recording("speech.wav", 14, Helpers.Speech(Rate)));
			model.pauseDetector.RunAsync();
			waitForWorkers();

			Assert.NotEmpty(model.pauseDetector.PauseMarkers);
			foreach (long marker in model.pauseDetector.PauseMarkers)
				Assert.InRange((double)marker / 2 / Rate % 3, 2.0, 2.75);
			// The same run also trains the noise profile of both chains and builds the peaks.
			Assert.True(model.audioFileStreamProcessing.NR.NoiseProfile.NoiseProfileExist);
			Assert.True(model.audioOutputStreamProcessing.NR.NoiseProfile.NoiseProfileExist);
			Assert.NotNull(model.peaksBuilder.Peaks);
		}

		[Fact]
		public void PeaksOfAToneAreItsAmplitude() {
			// At 1000 Hz and 8000 Hz the samples hit ±1 of the sine exactly, so the peaks should
			// equal the amplitudes 0.6 and 0.3.
			start(recording("peaks.wav", 3, (i, c) => (c == 0 ? 0.6 : 0.3) * Math.Sin(2 * Math.PI * 1000 * i / Rate)));
			model.peaksBuilder.RunAsync();
			waitForWorkers();

			Assert.Equal(2, model.peaksBuilder.Peaks.Count);
			var left = model.peaksBuilder.Peaks[0];
			// The left channel's peaks alternate, with minima at even indexes and maxima at odd
			// ones.
			Assert.Equal(-0.6, left.Where((value, i) => i % 2 == 0).Average(), 0.05);
			Assert.Equal(0.6, left.Where((value, i) => i % 2 == 1).Average(), 0.05);
			Assert.Equal(0.3, model.peaksBuilder.Peaks[1].Max(), 0.02);
		}

		[Fact]
		public void PeaksCoverAShortRegionAndOnePastTheEnd() {
			// Between one and two screen widths of frames, then a region twice as long as the file.
			foreach (long length in new long[] { SystemInformation.PrimaryMonitorSize.Width * 3, Rate * 2 * 4 }) {
				// Each pass rewrites the same 2 s file; the Dispose call below clears the model so
				// start can run again.
				start(recording("short.wav", 2, Helpers.Tone(Rate, 0.5)), 0, length);
				model.peaksBuilder.RunAsync();
				waitForWorkers();
				Assert.Equal(0.5, model.peaksBuilder.Peaks[0].Where((value, i) => i % 2 == 1).Max(), 0.01);
				Dispose();
			}
		}

		[Fact]
		public void LongSelectionOpensItsRegionInANewPlayer() {
			string path = recording("select.wav", 10, Helpers.Tone(Rate, 0.3));
			start(path);
			// 0.25 to 0.75 of 10 s selects 2.5 s to 7.5 s, which is 40000 samples in at a length
			// of 80000, as the -trim argument expects.
			view.waveCanvas.DrawSelection(0.25f, 0.75f);
			controller.viewDidChanged(view.waveCanvas, EventArgs.Empty);
			Assert.True(view.mainForm.selectionMenu.Visible);
			view.mainForm.selectionMenu.Close();

			click(view.mainForm.openInNewWindowItem);
			// WaitForProcess also kills the new player once it finds it; afterwards the selection
			// is cleared.
			Assert.NotNull(Helpers.WaitForProcess("EdicPlayer.exe", path, "-trim 40000-80000"));
			Assert.Equal(0, view.waveCanvas.SelectionStop);

			// A 1.5 s selection is dropped: both ends fall back to 0.
			view.waveCanvas.DrawSelection(0.25f, 0.4f);
			controller.viewDidChanged(view.waveCanvas, EventArgs.Empty);
			Assert.Equal(0, view.waveCanvas.SelectionStart);
			Assert.Equal(0, view.waveCanvas.SelectionStop);
		}

		[Fact]
		public void EditMenuSwitchesPlaybackAndFileChains() {
			start(recording("edit.wav", 3, (i, c) => c == 0 ? 0.4 : -0.2));
			var chains = new[] { model.audioFileStreamProcessing, model.audioOutputStreamProcessing };

			// click calls the handler directly, so the item's checked state is set by hand first.
			view.mainMenu.ToMonoItem.Checked = true;
			click(view.mainMenu.ToMonoItem);
			Assert.All(chains, chain => Assert.True(chain.DC.Enable));
			// Mono output leaves one output channel, so the rebuilt peaks hold a single channel.
			Assert.Equal(1, model.audioInfo.OutputChannels);
			waitForWorkers();
			Assert.Single(model.peaksBuilder.Peaks);

			view.mainMenu.nrItem.Checked = true;
			click(view.mainMenu.nrItem);
			Assert.All(chains, chain => Assert.True(chain.NR.Enable));
			// Enabling noise removal sets the slider to 5; 8 maps to an intensity of 0.8, and 0
			// disables it on both chains and unchecks the item.
			Assert.Equal(5, view.mainMenu.nrTrackBar.Value);
			view.mainMenu.nrTrackBar.Value = 8;
			controller.viewDidChanged(view.mainMenu.nrTrackBar, EventArgs.Empty);
			Assert.All(chains, chain => Assert.Equal(0.8f, chain.NR.Intensity));
			view.mainMenu.nrTrackBar.Value = 0;
			controller.viewDidChanged(view.mainMenu.nrTrackBar, EventArgs.Empty);
			Assert.All(chains, chain => Assert.False(chain.NR.Enable));
			Assert.False(view.mainMenu.nrItem.Checked);

			view.mainMenu.agcItem.Checked = true;
			click(view.mainMenu.agcItem);
			Assert.All(chains, chain => Assert.True(chain.AGC.Enable));
			// Autogain starts at 20; slider value 30 becomes a threshold of -30.
			Assert.Equal(20, view.mainMenu.agcTrackBar.Value);
			view.mainMenu.agcTrackBar.Value = 30;
			controller.viewDidChanged(view.mainMenu.agcTrackBar, EventArgs.Empty);
			Assert.All(chains, chain => Assert.Equal(-30f, chain.AGC.Threshold));
			waitForWorkers();
		}

		[Fact]
		public void MixingChannelsGivesTheirMixOnBothChains() {
			start(recording("mix.wav", 3, (i, c) => c == 0 ? 0.4 : -0.2));
			model.audioFileStreamProcessing.Mixer.Enable = model.audioOutputStreamProcessing.Mixer.Enable = true;
			// With the mixer on, every sample becomes (0.4 + -0.2) / 2 = 0.1.
			Assert.All(read(model.audioFileStream, 1000, 100), x => Assert.Equal(0.1, x, 0.001));
		}

		[Fact]
		public void NoiseRemovalLowersTheNoiseBetweenWords() {
			start(recording("noisy.wav", 14, Helpers.Speech(Rate, 0.02), channels: 1));
			model.pauseDetector.RunAsync();
			waitForWorkers();
			// 5.2 s lies in a gap (5.2 mod 3 = 2.2), and 3.5 s in a word (0.5); 4096 samples last
			// 0.512 s, so both windows stay inside.
			long gap = (long)(5.2 * Rate), word = (long)(3.5 * Rate);
			double gapBefore = rms(read(model.audioFileStream, gap, 4096)), wordBefore = rms(read(model.audioFileStream, word, 4096));

			model.audioFileStreamProcessing.NR.Enable = true;
			// The chain processes a buffer when it is filled, so the next reads fill new ones.
			read(model.audioFileStream, model.audioInfo.Length - 4096, 4096);
			double gapAfter = rms(read(model.audioFileStream, gap, 4096)), wordAfter = rms(read(model.audioFileStream, word, 4096));
			Assert.True(gapAfter < gapBefore / 2, gapBefore + " -> " + gapAfter + "; " + wordBefore + " -> " + wordAfter);
			// The gap must lose at least half its RMS while the word keeps at least 80%.
			Assert.True(wordAfter > wordBefore * 0.8, wordBefore + " -> " + wordAfter);
		}

		[Fact]
		public void AutogainRaisesAQuietPassageWithoutClipping() {
			// Mono; the first 3 s have amplitude 0.01 and the rest 0.9. The 2 s to 3 s window must
			// be raised into 0.05 to 0.2 with no sample beyond ±1.
			start(recording("quiet.wav", 6, (i, c) => (i < 3 * Rate ? 0.01 : 0.9) * Math.Sin(2 * Math.PI * 300 * i / Rate), channels: 1));
			model.audioFileStreamProcessing.AGC.Enable = true;
			var data = read(model.audioFileStream, 0, 6 * Rate);
			Assert.InRange(rms(data, 2 * Rate, Rate), 0.05, 0.2);
			Assert.All(data, x => Assert.InRange(x, -1f, 1f));
		}

		[Theory]
		[InlineData(".wav")]
		[InlineData(".flac")]
		public void SavingWritesTheRegionProcessedAndReadsBack(string extension) {
			var signal = Helpers.Tone(Rate, 0.7, 250);
			// A 24-bit 4 s file whose region covers 1 s to 3 s (16000 and 32000 samples).
			start(recording("source.wav", 4, signal, bits: 24), Rate * 2, Rate * 2 * 2);
			string output = Path.Combine(folder, "saved" + extension);
			// An existing file at the target makes the save dialog ask about replacing it;
			// answering No must cancel the dialog.
			File.WriteAllText(output, "");
			view.fileDialogs.saveFileDialog.FileName = output;
			Helpers.AnswerMessageBox(DialogResult.No);
			var replacing = new System.ComponentModel.CancelEventArgs();
			controller.viewWillChanged(view.fileDialogs.saveFileDialog, replacing);
			Assert.True(replacing.Cancel);

			// The writer runs straight on the path, bypassing the dialog, and writes only the
			// region: 32000 samples, 24 bit.
			model.audioWriter.RunAsync(output);
			waitForWorkers();
			using (var saved = new AudioFileStream(output)) {
				var info = new AudioInfo(saved);
				Assert.Equal(24, info.BitDepth);
				Assert.Equal(2, info.Channels);
				Assert.Equal(Rate * 2 * 2, info.Length);
				var samples = read(saved, 0, 2000);
				for (int i = 0; i < samples.Length; i++)
					Assert.Equal(signal(Rate + i / 2, 0), samples[i], 0.0001);
			}
		}

		[Fact]
		public void SavedSamplesPastFullScaleAreClipped() {
			start();
			string path = Path.Combine(folder, "loud.wav");
			var writer = new WavWriter(path, 1, Rate, 16);
			// Both samples lie past full scale and must read back clipped to ±1.
			writer.Write(new[] { 1.02f, -1.02f }, 2);
			writer.Dispose();
			using (var saved = new AudioFileStream(path)) {
				var samples = read(saved, 0, 2);
				Assert.Equal(1, samples[0], 0.01);
				Assert.Equal(-1, samples[1], 0.01);
			}
		}

		[Fact]
		public void PropertiesDescribeTheFile() {
			var date = new DateTime(2026, 12, 13, 10, 15, 0);
			string path = recording("props.wav", 4, Helpers.Tone(Rate, 0.3), date: date);
			start(path);
			// updatePropertyDialog is private, so it is called by reflection.
			typeof(Player.Controller).GetMethod("updatePropertyDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(controller, null);
			var rows = view.propertyDialog.Table.Items.Cast<ListViewItem>().ToDictionary(item => item.Text, item => item.SubItems[1].Text);
			var strings = Player.Program.resources.localizedStrings;

			Assert.Equal("props.wav", rows[strings["V_FileName"]]);
			// The size is whole kilobytes by integer division.
			Assert.Equal(new FileInfo(path).Length / 1024 + " KB", rows[strings["V_FileSize"]]);
			Assert.Equal("00:00:04", rows[strings["V_Duration"]]);
			// The stop date is the bext date plus the 4 s duration.
			Assert.Equal(date.AddSeconds(4).ToLongTimeString() + " " + date.ToLongDateString(), rows[strings["V_RecordStopDate"]]);
			// Bit rate is bytes × 8 / 4 s / 1000, rounded.
			Assert.Equal((int)Math.Round(new FileInfo(path).Length * 8 / 4.0 / 1000) + " kbit/s", rows[strings["V_Bitrate"]]);
			Assert.Equal("8000 Hz", rows[strings["V_SampleRate"]]);
			Assert.Equal("16 bit", rows[strings["V_BitDepth"]]);
			Assert.Equal("Stereo", rows[strings["V_Channels"]]);
		}

		[Fact]
		public void FileOpenStartsAnotherPlayerAndExitClosesRememberingTheSize() {
			start(recording("exit.wav", 2, Helpers.Tone(Rate, 0.3)));
			click(view.mainMenu.OpenFileItem);
			// Found by words in its command line; WaitForProcess kills it once found.
			Assert.NotNull(Helpers.WaitForProcess("mono", "EdicPlayer.exe"));

			view.mainForm.Size = new System.Drawing.Size(1000, 500);
			// Exit disposes the model and stores the width and maximized state in the settings.
			click(view.mainMenu.ExitItem);
			Assert.True(model.Disposed);
			Assert.Equal("1000", Player.Program.resources.settings["viewWidth"]);
			Assert.Equal("False", Player.Program.resources.settings["viewIsMaximized"]);
		}

		[Fact]
		public void AnUnhandledErrorShowsAMessageBeforeTheEnd() {
			// Without the audio library the model can't be made, and the error message waits.
			string copy = Helpers.CopyOfBin("Bass.Net.dll");
			var player = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(copy, "EdicPlayer.exe") + "\"") { UseShellExecute = false, RedirectStandardError = true });
			// Still running after 6 s means the process is waiting on its error message; it is
			// then killed.
			Assert.False(player.WaitForExit(6000));
			player.Kill();
		}

		[Fact]
		public void ChainRulesHoldOnTheirOwn() {
			start(recording("rules.wav", 3, Helpers.Tone(Rate, 0.5)));
			var info = model.audioInfo;

			// By default each frame keeps its first sample and zeroes its second.
			var dc = new DC(info, model.audioFileStream) { Enable = true };
			var data = new float[] { 0.5f, 0.2f, 0.25f, 0.1f, -0.5f, 0.3f, 0.1f, 0.1f };
			dc.ProcessData(data, data.Length, 0);
			Assert.Equal(new[] { 0.5f, 0f, 0.25f, 0f, -0.5f, 0f, 0.1f, 0f }, data);
			// At 90 degrees the first channel is delayed by a fraction of a frame.
			var delay = new DC(info, model.audioFileStream) { Enable = true, Alpha = 90 };
			data = new float[] { 0.5f, 0.2f, 0.25f, 0.1f, -0.5f, 0.3f, 0.1f, 0.1f };
			delay.ProcessData(data, data.Length, 0);
			// 8000 / 27500 ≈ 0.291, so frame 1's first sample becomes 0.25 + 0.291 × 0.25 ≈
			// 0.3227, moved toward frame 0's value.
			Assert.Equal(0.25 + Rate / 27500.0 * (0.5 - 0.25), data[2], 4);

			var reading = new BufferedReading(info, model.audioFileStream);
			reading.Init(4096, 512);
			var block = new float[1000];
			model.audioFileStream.Position = 0;
			Assert.Equal(1000, reading.ReadData(block, 1000));
			// block[2] is frame 1's first channel, so reading from position 0 adds no offset.
			Assert.Equal(0.5 * Math.Sin(2 * Math.PI * 440 * 1 / Rate), block[2], 0.0001);
			model.audioFileStream.Position = info.Length - 100;
			// With 100 samples left, the first read returns 100 and the next returns 0.
			Assert.Equal(100, reading.ReadData(block, 1000));
			Assert.Equal(0, reading.ReadData(block, 1000));
			var nearStart = new BufferedReading(info, model.audioFileStream);
			nearStart.Init(4096, 512);
			model.audioFileStream.Position = 100;
			nearStart.ReadData(block, 1000);
			// Position 100 is frame 50, so block[2] is frame 51.
			Assert.Equal(0.5 * Math.Sin(2 * Math.PI * 440 * 51 / Rate), block[2], 0.0001);

			var profile = new NoiseProfile(1);
			// 64 whole cycles in 2048 samples put the hum's energy in bin 64, which must stand
			// more than 5 above bin 300.
			var hum = Enumerable.Range(0, 2048).Select(i => (float)Math.Sin(2 * Math.PI * 64 * i / 2048)).ToArray();
			profile.TrainNoiseProfile(hum);
			Assert.True(profile.NoiseProfileExist);
			Assert.True(profile.NoiseProfileData[0][64] > profile.NoiseProfileData[0][300] + 5);
			profile.ResetNoiseProfile();
			Assert.False(profile.NoiseProfileExist);
			// Reset zeroes every value and clears NoiseProfileExist.
			Assert.All(profile.NoiseProfileData[0], x => Assert.Equal(0f, x));

			var fft = new FFT(2048);
			var real = new float[2048];
			var imag = new float[2048];
			var back = new float[2048];
			// Direction 0 runs the transform with no imaginary input, and direction 1 runs it
			// back; the result must equal the hum within 0.0001.
			fft.PerformFFT(0, hum, null, real, imag);
			fft.PerformFFT(1, real, imag, back, new float[2048]);
			for (int i = 0; i < hum.Length; i++)
				Assert.Equal(hum[i], back[i], 0.0001);

			var autoPause = model.autoPauseControl;
			autoPause.AutoPauseDuration = 2;
			// AutoPauseDuration is clamped to 0..1: 2 becomes 1 and -1 becomes 0.
			Assert.Equal(1f, autoPause.AutoPauseDuration);
			autoPause.AutoPauseDuration = -1;
			Assert.Equal(0f, autoPause.AutoPauseDuration);
			autoPause.AutoPauseDuration = 0.1f;
			model.audioPlayer.PlayPause();
			autoPause.UpdateProgress(5000);
			// A single step of 5000 at duration 0.1 leaves Progress at 0 and playback running.
			Assert.Equal(0f, autoPause.Progress);
			Assert.True(model.audioPlayer.ActivePlaying);
		}
	}
}
