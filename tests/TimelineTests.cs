/*
 * Drives the timeline inside the test process. start rebuilds the static Program fields around a
 * fresh Controller, and tests call the controller's handlers directly instead of producing real
 * input events. search runs the model's file searcher and pumps messages until the list view shows
 * the expected count. Recordings are WAV files written by Helpers, with or without a date chunk.
 * Because view, model and resources are static, a test calls start before using them, and Dispose
 * stops the watcher and frees the model and window so the next test begins clean.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timeline = Minolio.EdicTimeline;

namespace Minolio.Tests {
	/// <summary>
	/// The Timeline set up as its Program.Main does, watching a temporary folder.
	/// </summary>
	public class TimelineTests : IDisposable {
		readonly string folder = Helpers.TempFolder();
		/// <summary>
		/// Held as the ViewDelegate interface, so tests call the same handlers the view's events
		/// reach.
		/// </summary>
		Timeline.View.ViewDelegate controller;

		static Timeline.View view { get { return Timeline.Program.view; } }
		static Timeline.Model model { get { return Timeline.Program.model; } }

		/// <summary>
		/// With keepSavedList set, the resources already in Program are kept, including a file list
		/// reloaded from disk, instead of a fresh set watching only the temp folder.
		/// </summary>
		void start(bool keepSavedList = false) {
			Timeline.Program.interprocessSynchronizationObject = Helpers.Iso;
			if (!keepSavedList) {
				Timeline.Program.resources = new Timeline.Resources();
				// Cleared because a new Resources loads whatever was saved before, as the last
				// test shows.
				Timeline.Program.resources.watchList.Clear();
				Timeline.Program.resources.watchList.Add(folder);
				Timeline.Program.resources.fileList.Clear();
			}
			var timelineController = new Timeline.Controller();
			controller = timelineController;
			Timeline.Program.view = new Timeline.View(timelineController);
			Timeline.Program.model = new Timeline.Model(timelineController);
			// Reading Handle makes WinForms create the form's and list view's native windows now,
			// before any search fills them.
			Assert.NotEqual(IntPtr.Zero, view.mainForm.Handle);
			Assert.NotEqual(IntPtr.Zero, view.listView.Handle);
		}

		void search(int expected) {
			model.fileSearcher.RunAsync();
			// Waits for the searcher to finish, the model's loop to run and the toolbar to be
			// enabled again, and only then for the item count. The failure message gives the count
			// actually listed.
			Assert.True(Helpers.Pump(() => !model.fileSearcher.IsBusy && model.loop.IsBusy && view.toolBar.Enabled));
			Assert.True(Helpers.Pump(() => view.listView.Items.Count == expected, 5000), "listed: " + view.listView.Items.Count);
		}

		string recording(string name, DateTime? date) {
			string path = Path.Combine(folder, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// Passing a null date writes a recording with no date chunk.
			return Helpers.Wav(path, 800, Helpers.Tone(8000, 0.1), date: date);
		}

		string[] listed() {
			// Items are named by full path, so this returns paths in display order.
			return view.listView.Items.Cast<ListViewItem>().Select(item => item.Name).ToArray();
		}

		void click(object sender) {
			// Passes the control itself as sender, which is how the handler tells the buttons and
			// menu items apart.
			controller.viewGotClickEvent(sender, EventArgs.Empty);
		}

		void select(string path) {
			foreach (ListViewItem item in view.listView.Items)
				item.Selected = item.Name == path;
		}

		public void Dispose() {
			if (Timeline.Program.model != null) {
				// The watcher is stopped first, so no file event reaches a model that is being
				// disposed.
				model.fileSystemNotifier.EnableRaisingEvents = false;
				model.Dispose();
				view.mainForm.Dispose();
				Timeline.Program.model = null;
			}
		}

		[Fact]
		public void OriginationDateComesFromEitherDateChunk() {
			start();
			Exception exception;
			var date = new DateTime(2026, 3, 5, 14, 7, 9);
			Assert.Equal(date, model.getOriginationDate(recording("bext.wav", date), out exception));
			Assert.Null(exception);

			string other = Path.Combine(folder, "other.wav");
			using (var writer = new BinaryWriter(File.Create(other))) {
				writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
				// The RIFF size adds "WAVE" (4), the chunk header (8) and the 102-byte body: 88
				// zero bytes plus seven 2-byte values (14).
				writer.Write(4 + 8 + 102);
				writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
				// The chunk id is written as an integer, followed by its 102-byte length.
				writer.Write(1645807649);
				writer.Write(102);
				writer.Write(new byte[88]);
				// The expected date takes the first, second and fourth to seventh values. The
				// third value, 0, is not part of it.
				foreach (short value in new short[] { 2025, 12, 0, 31, 23, 59, 58 })
					writer.Write(value);
			}
			Assert.Equal(new DateTime(2025, 12, 31, 23, 59, 58), model.getOriginationDate(other, out exception));

			// No date chunk gives null with no exception. A missing file also gives null, but
			// hands back the FileNotFoundException.
			Assert.Null(model.getOriginationDate(recording("plain.wav", null), out exception));
			Assert.Null(exception);
			Assert.Null(model.getOriginationDate(Path.Combine(folder, "missing.wav"), out exception));
			Assert.IsType<FileNotFoundException>(exception);
		}

		[Fact]
		public void SearchFindsDatedRecordingsOutsideBlacklistedFolders() {
			// Only one.wav should be listed: the RECYCLER copy is in a blacklisted folder,
			// undated.wav has no date, and note.txt is not a recording.
			string found = recording("a/one.wav", DateTime.Now.AddHours(-1));
			recording("RECYCLER/deleted.wav", DateTime.Now.AddHours(-1));
			recording("b/undated.wav", null);
			File.WriteAllText(Path.Combine(folder, "b/note.txt"), "");
			start();
			// Added after start but before search, so the blacklist is read when the search runs.
			Timeline.Program.resources.blackList.Add(Path.Combine(folder, "RECYCLER"));

			search(1);
			Assert.Equal(new[] { found }, listed());
			Assert.False(view.statusLabel.Visible);
		}

		[Fact]
		public void ListGroupsRecordingsByDaySortedByTime() {
			var day = DateTime.Today.AddDays(-2);
			string late = recording("late.wav", day.AddHours(10));
			string early = recording("early.wav", day.AddHours(9));
			string before = recording("sub/before.wav", day.AddDays(-1).AddHours(8));
			start();

			search(3);
			// Groups are tagged with their day and ordered oldest first. Items are ordered by time
			// across groups, so the subfolder's file from the previous day comes first.
			Assert.Equal(new[] { day.AddDays(-1), day }, view.listView.Groups.Cast<ListViewGroup>().Select(group => (DateTime)group.Tag).ToArray());
			Assert.Equal(new[] { before, early, late }, listed());
			Assert.Equal(day, (DateTime)view.listView.Items[early].Group.Tag);
			// The second column shows the time in the current culture's short time format.
			Assert.Equal(day.AddHours(9).ToString("t"), view.listView.Items[early].SubItems[1].Text);
		}

		[Fact]
		public void FiltersKeepTheirPeriod() {
			// Ages of 2 hours, 3 days, 20 days, 200 days and 400 days fall one into each period,
			// so the day button keeps 1 item and the all button keeps all 5.
			foreach (var hours in new[] { 2, 3 * 24, 20 * 24, 200 * 24, 400 * 24 })
				recording(hours + ".wav", DateTime.Now.AddHours(-hours));
			start();
			search(5);

			var buttons = new[] { view.toolBar.dayButton, view.toolBar.weekButton, view.toolBar.monthButton, view.toolBar.yearButton, view.toolBar.allButton };
			for (int i = 0; i < buttons.Length; i++) {
				click(buttons[i]);
				foreach (ToolBarButton button in view.toolBar.Buttons)
					button.Pushed = button == buttons[i];
				Assert.Equal(i + 1, view.listView.Items.Count);
			}
		}

		[Fact]
		public void LiveChangesReachTheList() {
			start();
			search(0);
			// Watching starts only after the list is filled, so each change below has to reach the
			// list as a live event.
			model.fileSystemNotifier.EnableRaisingEvents = true;

			string created = recording("new.wav", DateTime.Now);
			Assert.True(Helpers.Pump(() => listed().SequenceEqual(new[] { created })));
			string renamed = Path.Combine(folder, "renamed.wav");
			File.Move(created, renamed);
			Assert.True(Helpers.Pump(() => listed().SequenceEqual(new[] { renamed })));
			File.Delete(renamed);
			Assert.True(Helpers.Pump(() => listed().Length == 0));
			// A recorder writes its file under a temporary name first, then renames it (mv
			// renames, where Mono's File.Move links the new name and unlinks the old).
			string temporary = recording("written.tmp", DateTime.Now), fromTemporary = Path.Combine(folder, "written.wav");
			// A real rename from a .tmp name, which was never listed, must make the .wav appear as
			// if it were newly created.
			System.Diagnostics.Process.Start("mv", "\"" + temporary + "\" \"" + fromTemporary + "\"").WaitForExit();
			Assert.True(Helpers.Pump(() => listed().SequenceEqual(new[] { fromTemporary })));
			File.Delete(fromTemporary);
			Assert.True(Helpers.Pump(() => listed().Length == 0));

			string inFolder = recording("day/rec.wav", DateTime.Now);
			Assert.True(Helpers.Pump(() => listed().SequenceEqual(new[] { inFolder })));
			// Only the folder is renamed, so the list has to rebuild the path of the file inside
			// it.
			Directory.Move(Path.Combine(folder, "day"), Path.Combine(folder, "moved"));
			Assert.True(Helpers.Pump(() => listed().SequenceEqual(new[] { Path.Combine(folder, "moved", "rec.wav") })));
			Directory.Delete(Path.Combine(folder, "moved"), true);
			Assert.True(Helpers.Pump(() => listed().Length == 0));
		}

		[Fact]
		public void OpenStartsThePlayerWithTheFile() {
			string path = recording("open me.wav", DateTime.Now);
			start();
			search(1);
			select(path);

			click(view.contextMenu.openFileItem);
			Assert.NotNull(Helpers.WaitForProcess("EdicPlayer.exe", path));
		}

		[Fact]
		public void OpenWithAndShowInExplorerStartTheShellPrograms() {
			string shell = Helpers.TempFolder();
			foreach (var name in new[] { "explorer.exe", "rundll32.exe" }) {
				// Each script writes its arguments to a .part file and then renames it, so the
				// test never reads a half-written args file.
				File.WriteAllText(Path.Combine(shell, name), "#!/bin/sh\necho \"$@\" > \"$0.part\" && mv \"$0.part\" \"$0.args\"\n");
				System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(shell, name) + "\"").WaitForExit();
			}
			string path = Environment.GetEnvironmentVariable("PATH");
			// Put first on PATH so these scripts are found before any programs with the same
			// names. The old value is restored in finally.
			Environment.SetEnvironmentVariable("PATH", shell + ":" + path);
			try {
				string file = recording("shown.wav", DateTime.Now);
				start();
				search(1);
				select(file);

				click(view.contextMenu.showInExplorerItem);
				click(view.contextMenu.openFileWithItem);
				Assert.True(Helpers.Pump(() => File.Exists(Path.Combine(shell, "explorer.exe.args")) && File.Exists(Path.Combine(shell, "rundll32.exe.args"))));
				Thread.Sleep(100);
				Assert.Contains("/select, " + file, File.ReadAllText(Path.Combine(shell, "explorer.exe.args")));
				Assert.Contains("OpenAs_RunDLL " + file, File.ReadAllText(Path.Combine(shell, "rundll32.exe.args")));
			} finally {
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		[Fact]
		public void RenameKeepsTheExtensionAndRefusesInvalidNames() {
			string path = recording("old.wav", DateTime.Now);
			start();
			search(1);

			string warning = null;
			// Answers the next message box with OK and keeps its text, so the warning does not
			// block the test.
			Helpers.AnswerMessageBox(DialogResult.OK, text => warning = text);
			var refused = new LabelEditEventArgs(0, "bad/name");
			// Item index 0 is the only listed recording. A "/" in the label is refused, the edit
			// is cancelled and the file stays as it was.
			controller.viewWillEditLabel(view.listView, refused);
			Assert.True(refused.CancelEdit);
			Assert.Contains(Timeline.Program.resources.localizedStrings["M_NameContainsInvalidChars"], warning);
			Assert.True(File.Exists(path));

			var accepted = new LabelEditEventArgs(0, "new name");
			controller.viewWillEditLabel(view.listView, accepted);
			Assert.False(accepted.CancelEdit);
			Assert.False(File.Exists(path));
			// The label carries no extension, and the rename keeps .wav.
			Assert.True(File.Exists(Path.Combine(folder, "new name.wav")));
		}

		[Fact]
		public void MoveToTrashMovesTheFileToTheTrash() {
			string path = recording("unwanted.wav", DateTime.Now);
			start();
			search(1);
			select(path);

			// The Delete key on the list view acts on the selected item.
			controller.viewGotKeyDownEvent(view.listView, new KeyEventArgs(Keys.Delete));
			Assert.False(File.Exists(path));
			string trash = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".local/share/Trash");
			// Either the plain name or that name followed by a suffix counts as trashed.
			Assert.True(File.Exists(Path.Combine(trash, "files", "unwanted.wav")) || Directory.GetFiles(Path.Combine(trash, "files"), "unwanted.wav.*").Length > 0);
		}

		[Fact]
		public void ClosingSavesWindowAndListAndTheNextSearchRechecksIt() {
			string kept = recording("kept.wav", DateTime.Now);
			start();
			search(1);
			view.mainForm.Size = new System.Drawing.Size(900, 500);
			// Closing the form disposes the model and stores the window width and the file list in
			// resources.
			view.mainForm.Close();
			Assert.True(model.Disposed);
			Assert.Equal("900", Timeline.Program.resources.settings["viewWidth"]);
			Assert.Equal(new[] { kept }, Timeline.Program.resources.fileList.Keys.ToArray());

			recording("added later.wav", DateTime.Now);
			// As the resources' finalizer does at exit.
			Timeline.Program.resources.fileList.save();
			Timeline.Program.resources.settings.save();
			// A new Resources reloads what was just saved. The watch list is reset to the temp
			// folder, as start would do without keepSavedList.
			Timeline.Program.resources = new Timeline.Resources();
			Timeline.Program.resources.watchList.Clear();
			Timeline.Program.resources.watchList.Add(folder);
			start(keepSavedList: true);
			Assert.Equal(900, view.mainForm.Width);
			search(1);
			// Only kept is listed although another recording now exists, because this search
			// rechecks the saved list instead of finding new files.
			Assert.Equal(new[] { kept }, listed());
		}
	}
}
