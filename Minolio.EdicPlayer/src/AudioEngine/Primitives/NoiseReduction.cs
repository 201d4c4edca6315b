/*
 * Suppresses noise one channel at a time on interleaved 2048-sample blocks. The raw window's
 * spectrum is kept for resynthesis, while a Hann-windowed copy gives the power that is compared
 * bin by bin against a NoiseProfile's mean log power. The resulting 0/1 gate is blended over time,
 * isolated spikes are cleared, both spectrum halves are scaled, and the inverse transform is
 * Hann-windowed and written back in place. Splice averages the overlap of consecutive blocks.
 */
using System.Collections.Generic;
using System;

namespace Minolio.EdicPlayer.AudioEngine.Primitives {
	class NoiseReduction {
		int channels;
		public readonly int WinSize;
		int halfWinSize;
		int freqCount;
		float[] window;
		float[] power;
		FFT fft;

		/// <summary>
		/// Because this is a field, each bin's mask carries over from the previous channel and the
		/// previous call.
		/// </summary>
		float[] smoothing;
		float[] inr;
		float[] ini;
		float[] outr;
		float[] outi;

		public NoiseReduction(int channels) {
			this.channels = channels;

			WinSize = 2048;
			halfWinSize = WinSize >> 1;
			freqCount = halfWinSize + 1;

			window = new float[WinSize];
			power = new float[freqCount];

			fft = new FFT(WinSize);

			smoothing = new float[freqCount];

			inr = new float[WinSize];
			ini = new float[WinSize];
			outr = new float[WinSize];
			outi = new float[WinSize];
		}

		#region Common

		private void copyData(float[] buffer, float[] window, int channel) {
			for(int i = 0; i < window.Length; i++) {
				window[i] = buffer[(i * this.channels + channel)];
			}
		}

		private void copyDataInv(float[] window, float[] buffer, int channel) {
			for(int i = 0; i < window.Length; i++) {
				buffer[(i * this.channels + channel)] = window[i];
			}
		}

		#endregion

		/// <summary>
		/// The second half of data1 and the first half of data2 are replaced by their average, so
		/// overlapping blocks must overlap by half a window; for example, 0.2 and 0.4 both become
		/// 0.3.
		/// </summary>
		public void Splice(float[] data1, float[] data2) {
			float temp;
			for(int ch = 0; ch < channels; ch++) {
				for(int i = 0; i < WinSize / 2; i++) {
					temp = (data1[(i + WinSize / 2) * channels + ch]
						+ data2[i * channels + ch]) / 2;
					data1[(i + WinSize / 2) * channels + ch] = temp;
					data2[i * channels + ch] = temp;
				}
			}
		}

		#region NoiseReduction

		/// <summary>
		/// The noiseProfile argument takes the per-channel log means from
		/// NoiseProfile.NoiseProfileData, and data must hold WinSize samples for each of
		/// outputChannels channels.
		/// </summary>
		public void RemoveNoise(float[] data, float threshold, List<float[]> noiseProfile, int outputChannels) {
			float sig, curPower, noiseMaskValue;

			for(int ch = 0; ch < outputChannels; ch++) {
				// FFT signal
				copyData(data, window, ch);
				Array.Copy(window, inr, WinSize);
				// The unwindowed spectrum is kept in outr/outi because it is the one masked and
				// inverted later.
				fft.PerformFFT(0, inr, null, outr, outi);

				// Calculate power of reconstructed signal
				Array.Copy(window, inr, WinSize);
				// ReconstructHannWindow
				for(int i = 0; i < WinSize; i++) {
					inr[i] *= (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (WinSize - 1)));
				}
				fft.GetPowerSpectrum(inr, power);

				// Calculate smoothing mask
				for(int f = 0; f < freqCount; f++) {
					curPower = (float)Math.Log(power[f]);
					sig = noiseProfile[ch][f];

					// If 1.0 channel is forced, we take maximum of thresholds
					if(outputChannels == 1 && outputChannels < noiseProfile.Count) {
						for(int i = 1; i < noiseProfile.Count; i++)
							if(sig < noiseProfile[i][f])
								sig = noiseProfile[i][f];
					}
					// The threshold shifts the floor by (threshold - 0.5) * 8 in natural-log
					// units, so 0.5 compares against the mean itself and 1.0 compares against the
					// mean plus 4. Zero-power bins keep a mask of 1.
					if(power[f] != 0 && curPower < sig + (threshold - 0.5f) * 8.0) {
						noiseMaskValue = 0f;
					} else {
						noiseMaskValue = 1f;
					}
					// Each new 0/1 value is averaged with the previous one; for example, a
					// previous 0 followed by 1 gives 0.5, and a further 1 gives 0.75.
					smoothing[f] = noiseMaskValue * 0.5f + smoothing[f] * 0.5f;
				}

				// Smooth even more
				for(int f = 2; f < (freqCount - 2); f++) {
					// A value from 0.5 to 0.55 means a bin just turned on from below about 0.1; if
					// its two neighbours on each side stay below 0.1, it is treated as a lone
					// spike and zeroed.
					if(smoothing[f] >= 0.5 && smoothing[f] <= 0.55
						&& smoothing[f - 1] < 0.1 && smoothing[f - 2] < 0.1
						&& smoothing[f + 1] < 0.1 && smoothing[f + 2] < 0.1) {
						smoothing[f] = 0f;
					}
				}

				// Apply smoothing mask
				outr[0] *= smoothing[0];
				outi[0] *= smoothing[0];
				outr[freqCount - 1] *= smoothing[freqCount - 1];
				outi[freqCount - 1] *= smoothing[freqCount - 1];
				for(int f = 1; f < (freqCount - 1); f++) {
					// Bin f and its mirror WinSize - f get the same gain so the spectrum stays
					// symmetric; the DC and Nyquist bins have no mirror and are handled above.
					int complement = WinSize - f;
					float gain = smoothing[f];

					outr[f] *= gain;
					outi[f] *= gain;
					outr[complement] *= gain;
					outi[complement] *= gain;
				}

				// IFFT back
				fft.PerformFFT(1, outr, outi, inr, ini);

				// Restore after Hann window
				for(int i = 0; i < WinSize; i++) {
					// The output is windowed again so that halves blended by Splice fade in and
					// out.
					inr[i] *= (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (WinSize - 1)));
				}

				// Return reconstructed data
				Array.Copy(inr, window, WinSize);
				copyDataInv(window, data, ch);
			}
		}
		#endregion
	}
}
