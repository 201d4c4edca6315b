using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Minolio.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Minolio.Tests {
	/// <summary>
	/// What the tests share: the one synchronization object of this process (a second one would
	/// make every Controller end the process), recordings they write, and a message pump.
	/// </summary>
	static class Helpers {
		public static readonly InterprocessSynchronizationObject Iso = new InterprocessSynchronizationObject();

		public static string BinFolder { get { return Path.GetDirectoryName(typeof(Helpers).Assembly.Location); } }

		public static string TempFolder() {
			string path = Path.Combine(Path.GetTempPath(), "edic-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>A copy of the output folder, programs, libraries and Resources/, less some files.</summary>
		public static string CopyOfBin(params string[] leftOut) {
			string folder = TempFolder();
			Directory.CreateDirectory(Path.Combine(folder, "Resources"));
			foreach (var file in Directory.GetFiles(BinFolder).Concat(Directory.GetFiles(Path.Combine(BinFolder, "Resources"))))
				if (!leftOut.Contains(Path.GetFileName(file)))
					File.Copy(file, Path.Combine(folder, file.Substring(BinFolder.Length + 1)));
			return folder;
		}

		/// <summary>Runs the UI message loop until the condition holds or the time is up.</summary>
		public static bool Pump(Func<bool> until, int milliseconds = 10000) {
			var watch = Stopwatch.StartNew();
			while (!until()) {
				if (watch.ElapsedMilliseconds > milliseconds)
					return false;
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return true;
		}

		/// <summary>
		/// Answers the next message box with the given result; its text is handed to the caller.
		/// </summary>
		public static void AnswerMessageBox(DialogResult answer, Action<string> text = null) {
			var timer = new System.Windows.Forms.Timer { Interval = 50 };
			timer.Tick += delegate {
				var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().FullName.Contains("MessageBox"));
				if (box == null)
					return;
				timer.Stop();
				if (text != null)
					// Mono draws the message itself and keeps it in a field of the box.
					text(string.Join(" ", box.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Where(field => field.FieldType == typeof(string)).Select(field => field.GetValue(box))) + " " + box.Text);
				box.DialogResult = answer;
				box.Close();
			};
			timer.Start();
		}

		/// <summary>Command lines of the running processes that hold every given word.</summary>
		public static string FindProcess(params string[] words) {
			foreach (var folder in Directory.GetDirectories("/proc")) {
				string commandLine;
				try {
					commandLine = File.ReadAllText(Path.Combine(folder, "cmdline")).Replace('\0', ' ');
				} catch {
					continue;
				}
				if (words.All(commandLine.Contains)) {
					try { Process.GetProcessById(int.Parse(Path.GetFileName(folder))).Kill(); } catch {}
					return commandLine;
				}
			}
			return null;
		}

		public static string WaitForProcess(params string[] words) {
			string found = null;
			Pump(() => (found = FindProcess(words)) != null, 10000);
			return found;
		}

		/// <summary>
		/// Writes a RIFF/WAVE recording; signal(frame, channel) is in -1..1. A date goes into a
		/// bext chunk as "yyyy-MM-ddHH:mm:ss".
		/// </summary>
		public static string Wav(string path, int frames, Func<int, int, double> signal, int rate = 8000, int channels = 2, int bits = 16, bool ieeeFloat = false, bool extensible = false, DateTime? date = null) {
			using (var writer = new BinaryWriter(File.Create(path))) {
				var chunks = new MemoryStream();
				var body = new BinaryWriter(chunks);
				int blockAlign = channels * bits / 8;
				body.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				body.Write(extensible ? 40 : 16);
				body.Write((short)(extensible ? 0xFFFE : ieeeFloat ? 3 : 1));
				body.Write((short)channels);
				body.Write(rate);
				body.Write(rate * blockAlign);
				body.Write((short)blockAlign);
				body.Write((short)bits);
				if (extensible) {
					body.Write((short)22);
					body.Write((short)bits);
					body.Write(0);
					body.Write((short)(ieeeFloat ? 3 : 1));
					body.Write(new byte[] { 0, 0, 0, 0, 0x10, 0, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71 });
				}
				if (date != null) {
					var bext = new byte[602];
					Encoding.ASCII.GetBytes(date.Value.ToString("yyyy-MM-ddHH:mm:ss")).CopyTo(bext, 320);
					body.Write(Encoding.ASCII.GetBytes("bext"));
					body.Write(bext.Length);
					body.Write(bext);
				}
				body.Write(Encoding.ASCII.GetBytes("data"));
				body.Write(frames * blockAlign);
				for (int i = 0; i < frames; i++)
					for (int c = 0; c < channels; c++) {
						double v = Math.Max(-1, Math.Min(1, signal(i, c)));
						if (ieeeFloat) body.Write((float)v);
						else if (bits == 8) body.Write((byte)Math.Round(v * 127 + 128));
						else {
							long value = (long)Math.Round(v * ((1L << (bits - 1)) - 1));
							for (int b = 0; b < bits / 8; b++) body.Write((byte)(value >> (8 * b)));
						}
					}
				writer.Write(Encoding.ASCII.GetBytes("RIFF"));
				writer.Write((int)chunks.Length);
				writer.Write(chunks.ToArray());
			}
			return path;
		}

		/// <summary>A big-endian 16-bit AIFF recording.</summary>
		public static string Aiff(string path, int frames, Func<int, int, double> signal, int rate, int channels) {
			Func<long, int, byte[]> be = (value, size) => Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i)))).ToArray();
			var data = new MemoryStream();
			for (int i = 0; i < frames; i++)
				for (int c = 0; c < channels; c++)
					data.Write(be((long)Math.Round(signal(i, c) * 32767), 2), 0, 2);
			int exponent = 16383 + 63;
			ulong mantissa = (ulong)rate;
			while ((mantissa & 0x8000000000000000UL) == 0) { mantissa <<= 1; exponent--; }
			var file = new MemoryStream();
			Action<byte[]> put = bytes => file.Write(bytes, 0, bytes.Length);
			put(Encoding.ASCII.GetBytes("AIFFCOMM"));
			put(be(18, 4)); put(be(channels, 2)); put(be(frames, 4)); put(be(16, 2)); put(be(exponent, 2)); put(be((long)mantissa, 8));
			put(Encoding.ASCII.GetBytes("SSND"));
			put(be(data.Length + 8, 4)); put(be(0, 4)); put(be(0, 4)); put(data.ToArray());
			using (var writer = File.Create(path)) {
				writer.Write(Encoding.ASCII.GetBytes("FORM"), 0, 4);
				writer.Write(be(file.Length, 4), 0, 4);
				file.WriteTo(writer);
			}
			return path;
		}

		/// <summary>Speech-like bursts (2 s of a warbling tone, 1 s gap) over faint noise.</summary>
		public static Func<int, int, double> Speech(int rate, double noise = 0.005) {
			var random = new Random(1);
			return (i, c) => {
				double t = (double)i / rate;
				double voice = ((int)t % 3) != 2 ? 0.5 * Math.Sin(2 * Math.PI * 220 * t) * (0.6 + 0.4 * Math.Sin(2 * Math.PI * 3 * t)) : 0;
				return voice + noise * (random.NextDouble() * 2 - 1);
			};
		}

		public static Func<int, int, double> Tone(int rate, double amplitude, double frequency = 440) {
			return (i, c) => amplitude * Math.Sin(2 * Math.PI * frequency * i / rate);
		}
	}
}
