/*
 * Drives EdicSuite.exe as a separate mono process and judges what it chose by which NAME.args file
 * appears in the copied folder and what that file holds. suite starts the process with a chosen
 * http_proxy, and launched polls for the args file. A process still running after its wait is
 * taken as a dialog left open. The update test answers HTTP requests from a loopback listener and
 * writes a settings file in the user's application-data folder, which it deletes afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Minolio.Tests {
	/// <summary>
	/// Runs EdicSuite.exe from a copy of the output folder whose EdicPlayer.exe and EdicTimeline.exe
	/// only record their arguments (copies of Tests.exe, see Runner).
	/// </summary>
	public class SuiteTests {
		/// <summary>
		/// xunit builds a new instance for each test, so each test gets its own folder and args
		/// files never carry over from one test to another.
		/// </summary>
		readonly string folder = Helpers.CopyOfBin();

		public SuiteTests() {
			// Overwrite is needed because the copied folder already holds the real programs under
			// these names.
			File.Copy(Path.Combine(Helpers.BinFolder, "Tests.exe"), Path.Combine(folder, "EdicPlayer.exe"), true);
			File.Copy(Path.Combine(Helpers.BinFolder, "Tests.exe"), Path.Combine(folder, "EdicTimeline.exe"), true);
		}

		Process suite(string arguments, string proxy = null) {
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "EdicSuite.exe") + "\" " + arguments) { UseShellExecute = false };
			// An empty string is set even without a proxy, so a value inherited from the test's
			// own environment does not reach the launcher.
			start.EnvironmentVariables["http_proxy"] = proxy ?? "";
			return Process.Start(start);
		}

		/// <summary>
		/// Returns null when no args file appears within the wait; passing 0 makes it a
		/// near-immediate check that nothing was launched.
		/// </summary>
		string launched(string program, int milliseconds = 20000) {
			string path = Path.Combine(folder, program + ".args");
			Helpers.Pump(() => File.Exists(path), milliseconds);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		[Fact]
		public void LaunchesThePlayerWithAFileElseTheTimeline() {
			Assert.True(suite("\"/tmp/a recording.wav\"").WaitForExit(20000));
			Assert.Equal("/tmp/a recording.wav", launched("EdicPlayer.exe"));
			// Checked only after the player's file exists, so no timeline file shows that just one
			// program was started.
			Assert.Null(launched("EdicTimeline.exe", 0));

			Assert.True(suite("").WaitForExit(20000));
			Assert.Equal("", launched("EdicTimeline.exe"));
		}

		[Fact]
		public void AFailedLaunchShowsTheErrorMessage() {
			// Without the Timeline the launch fails, and the error message waits.
			File.Delete(Path.Combine(folder, "EdicTimeline.exe"));
			var failing = suite("");
			// Still running after six seconds is read as waiting on the error message. It is
			// killed so it does not outlive the test.
			Assert.False(failing.WaitForExit(6000));
			failing.Kill();
		}

		/// <summary>
		/// The vendor's version file comes through a proxy on this machine.
		/// </summary>
		[Fact]
		public void NewerVersionIsNoticedUnlessDeclinedToday() {
			// Port 0 lets the system pick a free port, which is read back for the proxy URL.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var server = new Thread(() => {
				try {
					while (true)
						using (var client = listener.AcceptTcpClient()) {
							var stream = client.GetStream();
							var request = new StringBuilder();
							var buffer = new byte[4096];
							// Reads until the blank line that ends the headers. Any request body
							// is ignored.
							while (!request.ToString().Contains("\r\n\r\n"))
								request.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
							var reply = Encoding.ASCII.GetBytes(request.ToString().Contains("/products/recorders/download/esver.dat") ? "HTTP/1.0 200 OK\r\nContent-Length: 8\r\n\r\n99.0.0.0" : "HTTP/1.0 404 Not Found\r\n\r\n");
							stream.Write(reply, 0, reply.Length);
						}
				} catch {}
			}) { IsBackground = true };
			server.Start();
			string proxy = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
			string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Minolio", "EdicSuite.settings.strings");
			Directory.CreateDirectory(Path.GetDirectoryName(settings));
			try {
				// A notification one hour ago counts as declined today, so the launcher goes on to
				// the timeline despite the newer version.
				File.WriteAllText(settings, "\"lastUpdateNotification\"=\"" + DateTime.Now.AddHours(-1).Ticks + "\";");
				Assert.True(suite("", proxy).WaitForExit(20000));
				Assert.Equal("", launched("EdicTimeline.exe"));
				// Removed so the second run's check cannot see this run's file.
				File.Delete(Path.Combine(folder, "EdicTimeline.exe.args"));

				// Two days ago falls outside today, so the launcher should stop and ask instead of
				// launching.
				File.WriteAllText(settings, "\"lastUpdateNotification\"=\"" + DateTime.Now.AddDays(-2).Ticks + "\";");
				var asking = suite("", proxy);
				Assert.False(asking.WaitForExit(8000));
				asking.Kill();
				Assert.Null(launched("EdicTimeline.exe", 0));
			} finally {
				File.Delete(settings);
				listener.Stop();
			}
		}
	}
}
