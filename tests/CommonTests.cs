/*
 * Tests the shared library: reading and saving Strings files, choosing resources by UI language
 * with English as the fallback, saving user data on finalization, a background worker's events,
 * abort and failure, the interprocess synchronization object, and the splash screen's own timer.
 * TestResources gives Resources fields to fill from their attributes. Worker lets a test stop or
 * fail the work thread. Tests that need the UI thread run its message loop through Helpers.Pump
 * while they wait.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Minolio.Common;
using Xunit;

namespace Minolio.Tests {
	public class CommonTests {
		/// <summary>
		/// The test below finds testStrings in Resources/testStrings.&lt;language&gt;.strings
		/// beside the test binary, and testData under the roaming application data folder.
		/// </summary>
		class TestResources : Resources {
			[Localized, ApplicationData]
			public Strings testStrings;
			[UserData]
			public Strings testData;
		}

		/// <summary>
		/// Records the name of the thread it runs on, then either throws at once when fail is set,
		/// or polls Aborting every 5 ms and sets sawAbort once it sees the request.
		/// </summary>
		class Worker : Minolio.Common.BackgroundWorker {
			public string threadName;
			public bool sawAbort;
			public bool fail;

			public Worker() : base("testWorker") {}

			protected override void backgroundWork(object[] parameters) {
				threadName = Thread.CurrentThread.Name;
				if (fail)
					throw new InvalidOperationException("failed");
				// Polling Aborting is the only way this loop ends, so the test's check of sawAbort
				// right after Abort shows that Abort waited for the thread.
				while (!Aborting)
					Thread.Sleep(5);
				sawAbort = true;
			}
		}

		[Fact]
		public void StringsReadSaveAndTryGetValue() {
			string path = Path.Combine(Helpers.TempFolder(), "a.strings");
			// Only two of the four lines survive: "not a pair" is skipped and the second "name"
			// replaces the first, giving Count 2 and "ö last"; the ö checks that non-ASCII text is
			// read intact.
			File.WriteAllLines(path, new[] { "\"width\"=\"640\";", "not a pair", "\"name\"=\"first\";", "\"name\"=\"ö last\";" });

			var strings = new Resources.Strings(path);
			Assert.Equal(2, strings.Count);
			Assert.Equal("ö last", strings["name"]);
			// tryGetValue converts to the given type or falls back to the default: "640" becomes
			// 640, "ö last" fails as an int and yields 7, and a missing key yields true.
			Assert.Equal(640, strings.tryGetValue("width", typeof(int), 0));
			Assert.Equal(7, strings.tryGetValue("name", typeof(int), 7));
			Assert.Equal(true, strings.tryGetValue("missing", typeof(bool), true));

			strings["added"] = "yes";
			// save writes back to the same path, so a fresh instance read from it sees the added
			// pair.
			strings.save();
			Assert.Equal("yes", new Resources.Strings(path)["added"]);
		}

		// User data is saved when the resources are finalized.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static void setUserData() {
			// The instance is unreachable once this returns; NoInlining keeps it out of the
			// caller's frame so the collection there can finalize it.
			new TestResources().testData["kept"] = "1";
		}

		[Fact]
		public void ResourcesTakeTheUiLanguageElseEnglishAndSaveUserData() {
			string folder = Path.Combine(Helpers.BinFolder, "Resources");
			File.WriteAllText(Path.Combine(folder, "testStrings.en.strings"), "\"hello\"=\"Hello\";");
			File.WriteAllText(Path.Combine(folder, "testStrings.de.strings"), "\"hello\"=\"Hallo\";");
			var culture = CultureInfo.CurrentUICulture;
			try {
				// de-DE matches the .de file; fr-FR has no file of its own, so the English one is
				// used.
				CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
				Assert.Equal("Hallo", new TestResources().testStrings["hello"]);
				CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
				Assert.Equal("Hello", new TestResources().testStrings["hello"]);

				setUserData();
				// Forces the finalizer of the instance made in setUserData to run, and so to save,
				// before a new instance reads the user data.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				Assert.Equal("1", new TestResources().testData["kept"]);
				Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), new TestResources().userDataDirectoryPath);
			} finally {
				// Restores the culture and removes the files so later tests start from the same
				// state.
				CultureInfo.CurrentUICulture = culture;
				File.Delete(Path.Combine(folder, "testStrings.en.strings"));
				File.Delete(Path.Combine(folder, "testStrings.de.strings"));
			}
		}

		[Fact]
		public void BackgroundWorkerRaisesItsEventsAndAbortsOnRequest() {
			var worker = new Worker();
			int begins = 0, ends = 0;
			Exception error = null;
			worker.Begin += delegate { begins++; };
			worker.End += delegate { ends++; };
			worker.ThreadException += (sender, e) => error = e.Exception;

			worker.RunAsync();
			// A name in threadName shows the work has started on the worker thread.
			Assert.True(Helpers.Pump(() => worker.threadName != null));
			Assert.True(worker.IsBusy);
			// A second RunAsync while busy must throw exactly Exception, not a subclass.
			Assert.Throws<Exception>(() => worker.RunAsync());
			worker.Abort();
			Assert.True(worker.sawAbort);
			Assert.False(worker.IsBusy);
			Assert.Equal("testWorker", worker.threadName);

			// The failing run ends at once; End still fires, which brings ends to 2, and the
			// exception arrives through ThreadException.
			worker.fail = true;
			worker.RunAsync();
			Assert.True(Helpers.Pump(() => ends == 2));
			Assert.Equal(2, begins);
			Assert.IsType<InvalidOperationException>(error);
		}

		[Fact]
		public void SecondSynchronizationObjectIsNotNew() {
			// Helpers.Iso was the first object made in this process, so only it is new.
			Assert.True(Helpers.Iso.isNewForCurrentAssembly);
			Assert.False(new InterprocessSynchronizationObject().isNewForCurrentAssembly);
		}

		[Fact]
		public void SplashClosesByItselfAfterThreeSeconds() {
			var splash = new Minolio.Common.View.Splash { product = "Edic Suite", version = "1.0" };
			var watch = System.Diagnostics.Stopwatch.StartNew();
			splash.Show();
			// Runs the message loop for up to 8 s until the splash hides itself; at least 2900 ms
			// elapsed shows that it waited about three seconds.
			Assert.True(Helpers.Pump(() => !splash.Visible, 8000));
			Assert.InRange(watch.ElapsedMilliseconds, 2900, 8000);
		}
	}
}
