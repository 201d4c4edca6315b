/*
 * Builds a per-channel noise floor from interleaved audio blocks. Each TrainNoiseProfile call
 * takes every channel's 2048-sample window, computes its power spectrum, adds the natural log of
 * each bin to running sums and counts, and refreshes the per-bin means exposed by
 * NoiseProfileData. ResetNoiseProfile zeroes this state, and Clone copies it.
 */
using System.Collections.Generic;
using System;

namespace Minolio.EdicPlayer.AudioEngine.Primitives {
	class NoiseProfile {
		/// <summary>
		/// True once TrainNoiseProfile has run at least once since construction or the last
		/// ResetNoiseProfile.
		/// </summary>
		public bool NoiseProfileExist { get { return noiseProfileMainCounter != 0; } }

		int channels;
		public readonly int WinSize;
		int halfWinSize;
		int freqCount;
		float[] window;
		float[] power;
		FFT fft;

		int noiseProfileMainCounter = 0;
		/// <summary>
		/// Each list holds one array per channel with one entry per bin: the sum of log power, the
		/// number of frames in which that bin had positive power, and their mean.
		/// </summary>
		List<float[]> noiseProfileSums;
		List<int[]> noiseProfileCounters;
		List<float[]> noiseProfileData;

		public List<float[]> NoiseProfileData {
			get {
				return noiseProfileData;
			}
		}

		#region Constructors and clone

		public NoiseProfile(int channels) {
			this.channels = channels;

			WinSize = 2048;
			halfWinSize = WinSize >> 1;
			// With 2048 samples this gives 1024 + 1 = 1025 bins, from DC up to Nyquist inclusive.
			freqCount = halfWinSize + 1;

			window = new float[WinSize];
			power = new float[freqCount];

			fft = new FFT(WinSize);

			noiseProfileSums = new List<float[]>();
			noiseProfileCounters = new List<int[]>();
			noiseProfileData = new List<float[]>();

			for(int ch = 0; ch < channels; ch++) {
				noiseProfileSums.Add(new float[freqCount]);
				noiseProfileCounters.Add(new int[freqCount]);
				noiseProfileData.Add(new float[freqCount]);
			}
		}

		/// <summary>
		/// The new instance gets its own FFT and buffers, and every sum, count and mean is copied
		/// element by element, so training one afterwards leaves the other unchanged.
		/// </summary>
		public NoiseProfile Clone() {
			NoiseProfile profile = new NoiseProfile(channels);

			profile.noiseProfileMainCounter = noiseProfileMainCounter;
			for(int ch = 0; ch < noiseProfileSums.Count; ch++) {
				for(int f = 0; f < profile.noiseProfileSums[ch].Length; f++) {
					profile.noiseProfileSums[ch][f] = noiseProfileSums[ch][f];
				}
			}
			for(int ch = 0; ch < noiseProfileCounters.Count; ch++) {
				for(int f = 0; f < profile.noiseProfileCounters[ch].Length; f++) {
					profile.noiseProfileCounters[ch][f] = noiseProfileCounters[ch][f];
				}
			}
			for(int ch = 0; ch < noiseProfileData.Count; ch++) {
				for(int f = 0; f < profile.noiseProfileData[ch].Length; f++) {
					profile.noiseProfileData[ch][f] = noiseProfileData[ch][f];
				}
			}

			return profile;
		}

		#endregion

		/// <summary>
		/// The buffer is interleaved, so sample i of a channel is at i*channels+channel, and the
		/// buffer must hold at least WinSize*channels samples.
		/// </summary>
		private void copyData(float[] buffer, float[] window, int channel) {
			for(int i = 0; i < window.Length; i++) {
				window[i] = buffer[(i * this.channels + channel)];
			}
		}

		#region NoiseReduction

		public void TrainNoiseProfile(float[] data) {
			for(int ch = 0; ch < channels; ch++) {
				copyData(data, window, ch);

				fft.GetPowerSpectrum(window, power);

				for(int f = 0; f < freqCount; f++) {
					// Zero-power bins are skipped because the log of 0 is negative infinity, so
					// each bin's mean covers only the frames where it had energy.
					if(power[f] > 0) {
						noiseProfileSums[ch][f] += (float)Math.Log(power[f]);
						noiseProfileCounters[ch][f]++;
					}
				}
			}
			for(int ch = 0; ch < channels; ch++) {
				for(int f = 0; f < freqCount; f++) {
					// The mean is the average log power over all trained frames; for example, log
					// powers -4 and -6 give -5.
					noiseProfileData[ch][f] = (noiseProfileCounters[ch][f] != 0) ?
						(noiseProfileSums[ch][f] / noiseProfileCounters[ch][f])
						: 0.0f;
				}
			}

			noiseProfileMainCounter++;
		}

		public void ResetNoiseProfile() {
			noiseProfileMainCounter = 0;
			for(int ch = 0; ch < channels; ch++) {
				for(int f = 0; f < freqCount; f++) {
					noiseProfileSums[ch][f] = 0.0f;
					noiseProfileCounters[ch][f] = 0;
					noiseProfileData[ch][f] = 0.0f;
				}
			}
		}

		#endregion
	}
}
