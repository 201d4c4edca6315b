using System;

namespace Minolio.EdicPlayer.AudioEngine.Primitives {
	/// <summary>
	/// Radix-2 FFT of one power-of-two size. The forward transform is unscaled and the inverse is
	/// scaled by 1/N, so inverse(forward(x)) gives x back.
	/// </summary>
	class FFT {
		readonly int size;
		readonly int[] bitReversed;
		readonly double[] cosTable;
		readonly double[] sinTable;
		readonly float[] realBuffer;
		readonly float[] imagBuffer;

		public FFT(int size) {
			this.size = size;

			int bits = 0;
			while((1 << bits) < size)
				bits++;
			bitReversed = new int[size];
			for(int i = 0; i < size; i++)
				for(int b = 0; b < bits; b++)
					if((i >> b & 1) != 0)
						bitReversed[i] |= 1 << (bits - 1 - b);

			cosTable = new double[size / 2];
			sinTable = new double[size / 2];
			for(int k = 0; k < size / 2; k++) {
				cosTable[k] = Math.Cos(2 * Math.PI * k / size);
				sinTable[k] = Math.Sin(2 * Math.PI * k / size);
			}

			realBuffer = new float[size];
			imagBuffer = new float[size];
		}

		/// <summary>
		/// imagIn may be null for a real input. The outputs must be other arrays than the inputs.
		/// </summary>
		public void PerformFFT(int inverse, float[] realIn, float[] imagIn, float[] realOut, float[] imagOut) {
			for(int i = 0; i < size; i++) {
				realOut[bitReversed[i]] = realIn[i];
				imagOut[bitReversed[i]] = imagIn == null ? 0 : imagIn[i];
			}

			double sign = inverse != 0 ? 1 : -1;
			for(int blockSize = 2; blockSize <= size; blockSize <<= 1) {
				int half = blockSize / 2;
				int step = size / blockSize;
				for(int start = 0; start < size; start += blockSize) {
					for(int k = 0; k < half; k++) {
						double wr = cosTable[k * step];
						double wi = sign * sinTable[k * step];
						int a = start + k;
						int b = a + half;
						double tr = wr * realOut[b] - wi * imagOut[b];
						double ti = wr * imagOut[b] + wi * realOut[b];
						realOut[b] = (float)(realOut[a] - tr);
						imagOut[b] = (float)(imagOut[a] - ti);
						realOut[a] = (float)(realOut[a] + tr);
						imagOut[a] = (float)(imagOut[a] + ti);
					}
				}
			}

			if(inverse != 0) {
				for(int i = 0; i < size; i++) {
					realOut[i] /= size;
					imagOut[i] /= size;
				}
			}
		}

		/// <summary>
		/// re² + im² of the forward transform of the real input, for bins 0 to N/2.
		/// </summary>
		public void GetPowerSpectrum(float[] input, float[] power) {
			PerformFFT(0, input, null, realBuffer, imagBuffer);
			for(int f = 0; f <= size / 2; f++)
				power[f] = realBuffer[f] * realBuffer[f] + imagBuffer[f] * imagBuffer[f];
		}
	}
}
