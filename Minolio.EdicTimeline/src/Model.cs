/*
 * Watches the roots in the watch list for .wav recordings and turns file-system activity into a
 * list of timeline events. FileSystemWatcher callbacks and the FileSearcher both feed
 * FileSystemEventGenerator.ParseFileSystemEventArgs. Under a lock on its path list, it tells
 * folders from files and expands folder creations, renames and deletions into per-file events. It
 * also reads each new recording's origination date from its header. The resulting ModelEvents are
 * appended to modelEvents under a lock on that list. Dispose stops the sources and rewrites the
 * stored file list, which FileSearcher checks instead of scanning the roots when it isn't empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Minolio.Common;

namespace Minolio.EdicTimeline {
    /// <summary>
    /// Owns the notifier, searcher, event generator and loop, and its constructor wires them
    /// together; the event and item collections are public fields.
    /// </summary>
    internal class Model: IDisposable {
        /// <summary>
        /// FileFound comes from the searcher and FileCreated from the watcher, for the same kind of
        /// arrival.
        /// </summary>
        public enum EventType {FileFound, FileCreated, FileChanged, FileRenamed, FileRemoved};

        internal class ModelEvent {
            public readonly EventType type;
            /// <summary>
            /// Every event raised by the generator carries a Model.FileInfo here.
            /// </summary>
            public readonly Object data;

            public ModelEvent(EventType type, Object data) {
                this.type = type;
                this.data = data;
            }
        }

        /// <summary>
        /// Nested type that hides System.IO.FileInfo inside Model. oldPath is set only for renames,
        /// and creationTime only by commit for created or changed files; it stays null when no date
        /// could be read.
        /// </summary>
        internal class FileInfo {
            public DateTime? creationTime;

            public readonly string path;
            public string oldPath;

            public FileInfo(string path) {
                this.path = path;
            }
        }

        internal class FileSystemNotifier {
            public event FileSystemEventHandler FileSystemEvent;
            /// <summary>
            /// Write-only, and only watchers whose state differs are touched. Watchers start with
            /// raising off, so nothing arrives until this is set true.
            /// </summary>
            public bool EnableRaisingEvents {
                set {
                    foreach (FileSystemWatcher fsw in fileSystemWatchers) {
                        if (fsw.EnableRaisingEvents != value) fsw.EnableRaisingEvents = value;
                    }
                }
            }
            readonly List<FileSystemWatcher> fileSystemWatchers = new List<FileSystemWatcher>();

             public FileSystemNotifier() {
                foreach (string path in Program.resources.watchList) {
                    FileSystemWatcher fsw = new FileSystemWatcher(path);
                    // A large internal buffer lowers the chance of lost events when whole drive
                    // trees are watched.
                    fsw.InternalBufferSize = 16777216;
                    fsw.IncludeSubdirectories = true;
                    fsw.Changed += new FileSystemEventHandler(OnFileSystemEvent);
                    fsw.Created += new FileSystemEventHandler(OnFileSystemEvent);
                    fsw.Deleted += new FileSystemEventHandler(OnFileSystemEvent);
                    // RenamedEventArgs derives from FileSystemEventArgs, so renames share the
                    // handler, and the generator casts back to read OldFullPath.
                    fsw.Renamed += new RenamedEventHandler(OnFileSystemEvent);
                    fileSystemWatchers.Add(fsw);
                }
             }

             protected virtual void OnFileSystemEvent(object sender, FileSystemEventArgs e) {
                // Drops events whose path starts, ignoring case, with any blacklist entry. The
                // rest are forwarded with this notifier as sender, which is how the generator
                // tells watcher events from searcher events.
                if (FileSystemEvent != null && Program.resources.blackList.TrueForAll(delegate(string path) {return !e.FullPath.StartsWith(path, StringComparison.OrdinalIgnoreCase);})) FileSystemEvent(this, e);
             }
        }

        internal class FileSystemEventGenerator {
            /// <summary>
            /// Full paths of the recordings reported and not yet removed. It is the only record
            /// left once a file or folder is gone, and every access happens under a lock on this
            /// list.
            /// </summary>
            readonly List<string> fileList = new List<string>();

            public delegate void GotFileSystemEventHandler(object sender, ModelEvent fileSystemEvent);
            public event GotFileSystemEventHandler GotFileSystemEvent;

            public FileSystemEventGenerator() {}

            /// <summary>
            /// Reports each .wav file under a new folder as a watcher Created event, so it comes
            /// out as FileCreated, and recurses into subfolders; folders that can't be listed are
            /// skipped. It runs only while the fileList lock is held.
            /// </summary>
            void searchFiles(string directoryPath) {
                string[] paths = null;
                try {paths = Directory.GetFiles(directoryPath, "*.wav");} catch {}
                if (paths != null) foreach (string path in paths) commit(Program.model.fileSystemNotifier, new FileSystemEventArgs(WatcherChangeTypes.Created, directoryPath, Path.GetFileName(path)));
                paths = null;
                try {paths = Directory.GetDirectories(directoryPath);} catch {}
                if (paths != null) foreach (string path in paths) searchFiles(path);
            }

            public void ParseFileSystemEventArgs(object sender, FileSystemEventArgs e) {
                // The lock serialises watcher threads and the searcher thread, so fileList and the
                // order of emitted events stay consistent.
                lock (fileList) {
                    if (sender == Program.model.fileSystemNotifier) {
                        bool? isDirectory = null;
                        try {
                            // This throws once the path is gone, as after a delete. The fallback
                            // then trusts fileList, then the lack of an extension: a deleted
                            // listed D:\rec\a.wav reads as a file, and an unlisted D:\rec reads as
                            // a folder.
                            isDirectory = (File.GetAttributes(e.FullPath) & FileAttributes.Directory) == FileAttributes.Directory;
                        } catch {
                            if (fileList.Contains(e.FullPath)) isDirectory = false;
                            else isDirectory = Path.GetExtension(e.FullPath) == "";
                        }
                        // Folders produce events only for the listed files beneath them; a
                        // folder's Changed event matches no case and is dropped.
                        if (isDirectory == true) {
                            switch (e.ChangeType) {
                                case WatcherChangeTypes.Created:
                                    // A folder that arrives already filled, for example when it is
                                    // moved or copied in, gets its .wav files reported one by one.
                                    searchFiles(e.FullPath);
                                    break;
                                case WatcherChangeTypes.Renamed:
                                    string oldPath = ((RenamedEventArgs)e).OldFullPath;
                                    // The trailing separator keeps a folder named "rec" from
                                    // matching files under "rec2".
                                    foreach (string path in fileList.FindAll(delegate(string path) {return path.IndexOf(oldPath + Path.DirectorySeparatorChar) == 0;})) {
                                        // Renaming D:\rec to D:\old turns D:\rec\a.wav into
                                        // D:\old\a.wav. The loop walks the FindAll copy, so
                                        // fileList can change inside it, and it is updated before
                                        // each event is raised.
                                        FileInfo fileInfo = new FileInfo(path.Replace(oldPath, e.FullPath));
                                        fileInfo.oldPath = path;
                                        fileList.Remove(fileInfo.oldPath);
                                        fileList.Add(fileInfo.path);
                                        OnGotFileSystemEvent(this, new ModelEvent(EventType.FileRenamed, fileInfo));
                                    }
                                    break;
                                case WatcherChangeTypes.Deleted:
                                    // Each listed file under the deleted folder is removed and
                                    // reported, with the same separator rule as renames.
                                    foreach (string path in fileList.FindAll(delegate(string path) {return path.IndexOf(e.FullPath + Path.DirectorySeparatorChar) == 0;})) {
                                        FileInfo fileInfo = new FileInfo(path);
                                        fileList.Remove(fileInfo.path);
                                        OnGotFileSystemEvent(this, new ModelEvent(EventType.FileRemoved, fileInfo));
                                    }
                                    break;
                            }
                        } else if (isDirectory == false) {
                            // Only .wav files are tracked; the check ignores case. A listed
                            // recording renamed to another extension leaves the list.
                            if (Path.GetExtension(e.FullPath).ToLower() != ".wav") {
                                // Only a rename from a listed path reports a deletion of that old
                                // path; other events for non-.wav files, where oldPath is null,
                                // are dropped.
                                string oldPath = e is RenamedEventArgs ? ((RenamedEventArgs)e).OldFullPath : null;
                                if (fileList.Contains(oldPath)) commit(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(oldPath), Path.GetFileName(oldPath)));
                                return;
                            }
                            commit(sender, e);
                        }
                    } else if (sender == Program.model.fileSearcher) {
                        // Searcher results always arrive as Created and skip the folder check.
                        commit(sender, e);
                    }
                }
            }

            /// <summary>
            /// Applies one file-level change to fileList and raises the matching ModelEvent; the
            /// sender picks FileFound or FileCreated.
            /// </summary>
            void commit(object sender, FileSystemEventArgs e) {
                FileInfo fileInfo = new FileInfo(e.FullPath);
                switch (e.ChangeType) {
                    case WatcherChangeTypes.Created:
                        Exception exception;
                        // A new file is listed when a date is read, or when reading failed with an
                        // IOException such as a sharing violation. A header without a date, or any
                        // other failure such as an invalid date, leaves it unlisted and
                        // unreported.
                        fileInfo.creationTime = Program.model.getOriginationDate(e.FullPath, out exception);
                        if (fileInfo.creationTime != null) {
                            fileList.Add(fileInfo.path);
                            OnGotFileSystemEvent(this, new ModelEvent(sender == Program.model.fileSearcher? EventType.FileFound : EventType.FileCreated, fileInfo));
                        }  else if (exception is IOException) {
                            fileList.Add(fileInfo.path);
                            OnGotFileSystemEvent(this, new ModelEvent(sender == Program.model.fileSearcher? EventType.FileFound : EventType.FileCreated, fileInfo));
                        }
                        break;
                    case WatcherChangeTypes.Changed:
                        // Changed events never add a path to fileList. A file that now yields
                        // neither a date nor an IOException is handled as a deletion.
                        fileInfo.creationTime = Program.model.getOriginationDate(e.FullPath, out exception);
                        if (fileInfo.creationTime != null) OnGotFileSystemEvent(this, new ModelEvent(EventType.FileChanged, fileInfo));
                        else if (exception is IOException) OnGotFileSystemEvent(this, new ModelEvent(EventType.FileChanged, fileInfo));
                        else goto case WatcherChangeTypes.Deleted;
                        break;
                    case WatcherChangeTypes.Deleted:
                        // Remove does nothing for an unlisted path, but FileRemoved is still
                        // raised.
                        fileList.Remove(fileInfo.path);
                        OnGotFileSystemEvent(this, new ModelEvent(EventType.FileRemoved, fileInfo));
                        break;
                    case WatcherChangeTypes.Renamed:
                        // A file renamed from a path that isn't listed, such as a recorder's
                        // temporary file, is a new recording.
                        if (!fileList.Contains(((RenamedEventArgs)e).OldFullPath)) goto case WatcherChangeTypes.Created;
                        // A listed file keeps its identity: the old path is swapped for the new
                        // one in fileList before FileRenamed is raised.
                        fileInfo.oldPath = ((RenamedEventArgs)e).OldFullPath;
                        fileList.Remove(fileInfo.oldPath);
                        fileList.Add(fileInfo.path);
                        OnGotFileSystemEvent(this, new ModelEvent(EventType.FileRenamed, fileInfo));
                        break;
                }
            }

            /// <summary>
            /// Runs synchronously on the calling thread while the fileList lock is still held.
            /// </summary>
            protected virtual void OnGotFileSystemEvent(object sender, ModelEvent fileSystemEvent) {
                if (GotFileSystemEvent != null) GotFileSystemEvent(sender, fileSystemEvent);
            }
        }

        internal class FileSearcher: BackgroundWorker {
            public event FileSystemEventHandler FileFound;

            public FileSearcher(): base("FileSearcher") {}

            protected override void backgroundWork(object[] parameters) {
                // With an empty saved list it walks every watched root. Otherwise it only rechecks
                // saved paths that still exist, so .wav files not in that list aren't found by
                // this pass.
                if (Program.resources.fileList.Count == 0) foreach (string path in Program.resources.watchList) searchFiles(path); 
                else foreach (string path in Program.resources.fileList.Keys) {
                    if (File.Exists(path) && FileFound != null) FileFound(this, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(path), Path.GetFileName(path)));
                }
            }

            void searchFiles(string directoryPath) {
                // Blacklisted folders are pruned before listing, so their whole subtree is
                // skipped; Aborting is checked once per folder.
                if (Aborting || !Program.resources.blackList.TrueForAll(delegate(string path) {return !directoryPath.StartsWith(path, StringComparison.OrdinalIgnoreCase);})) return;
                string[] paths = null;
                try {paths = Directory.GetFiles(directoryPath, "*.wav");} catch {}
                if (paths != null) foreach (string path in paths) {
                    if (FileFound != null) FileFound(this, new FileSystemEventArgs(WatcherChangeTypes.Created, directoryPath, Path.GetFileName(path)));
                }
                paths = null;
                try {paths = Directory.GetDirectories(directoryPath);} catch {}
                if (paths != null) foreach (string path in paths) searchFiles(path);
            }
        }

        /// <summary>
        /// Calls loop back to back until aborted, with no wait between calls, so any pacing has to
        /// come from the handler.
        /// </summary>
        internal class Loop: BackgroundWorker {
            public EventHandler loop;

            public Loop(): base("loop") {}

            protected override void backgroundWork(object[] parameters) {
                while (!Aborting) if (loop != null) loop(this, EventArgs.Empty);
            }
        }

        readonly ModelDelegate modelDelegate;
        bool disposing = false;
        bool disposed = false;
        public readonly FileSystemEventGenerator fileSystemEventGenerator = new FileSystemEventGenerator();
        public readonly FileSystemNotifier fileSystemNotifier = new FileSystemNotifier();
        public readonly FileSearcher fileSearcher = new FileSearcher();
        public readonly Dictionary<string, ListViewGroup> groups = new Dictionary<string, ListViewGroup>();
        /// <summary>
        /// Keyed by path; Dispose saves these keys as the recordings to remember.
        /// </summary>
        public readonly Dictionary<string, ListViewItem> items = new Dictionary<string, ListViewItem>();
        /// <summary>
        /// gotFileSystemEvent appends under a lock on this list, so any other use needs the same
        /// lock.
        /// </summary>
        public readonly List<ModelEvent> modelEvents = new List<ModelEvent>();
        public readonly Loop loop = new Loop();

        /// <summary>
        /// Connects both sources to the generator and the generator to modelEvents. It starts
        /// nothing itself, and watchers stay off until EnableRaisingEvents is set.
        /// </summary>
        public Model(ModelDelegate modelDelegate) {
            this.modelDelegate = modelDelegate;
            loop.loop += new EventHandler(this.modelDelegate.modelOnLoop);
            loop.ThreadException += new ThreadExceptionEventHandler(this.modelDelegate.modelGotThreadException);
            fileSystemNotifier.FileSystemEvent += new FileSystemEventHandler(fileSystemEventGenerator.ParseFileSystemEventArgs);
            fileSearcher.Begin += new EventHandler(this.modelDelegate.modelWillStartThread);
            fileSearcher.FileFound += new FileSystemEventHandler(fileSystemEventGenerator.ParseFileSystemEventArgs);
            fileSearcher.End += new EventHandler(this.modelDelegate.modelDidEndThread);
            fileSearcher.ThreadException += new ThreadExceptionEventHandler(this.modelDelegate.modelGotThreadException);
            fileSystemEventGenerator.GotFileSystemEvent += new FileSystemEventGenerator.GotFileSystemEventHandler(gotFileSystemEvent);
        }

        void gotFileSystemEvent(object sender, ModelEvent modelEvent) {
            lock (modelEvents) modelEvents.Add(modelEvent);
        }

        /// <summary>
        /// Reads an int32 tag and an int32 length pair by pair, in BinaryReader's little-endian
        /// order. The leading tag must match; after that pair and four more bytes, the chunks are
        /// walked. The first chunk tag gives seven int16 fields, the third skipped, and ends the
        /// scan. The second gives a text date and is taken only while none is set, so a later chunk
        /// of the first kind still replaces it. Returns null with exception set when anything
        /// throws, and null without one when no date is found.
        /// </summary>
        public DateTime? getOriginationDate(string path, out Exception exception) {
            exception = null;
            DateTime? originationDate = null;
            try {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path))) {
                    int magic = reader.ReadInt32();
                    int length = reader.ReadInt32();
                    if (magic == 1179011410) {
                        reader.BaseStream.Position += 4;
                        // A length that runs past the end moves Position beyond Length, which ends
                        // the loop.
                        while (reader.BaseStream.Position < reader.BaseStream.Length) {
                            magic = reader.ReadInt32();
                            length = reader.ReadInt32();
                            if (magic == 1645807649) {
                                reader.BaseStream.Position += 88;
                                int year = reader.ReadInt16();
                                int month = reader.ReadInt16();
                                reader.ReadInt16();
                                int day = reader.ReadInt16();
                                int hour = reader.ReadInt16();
                                int minute = reader.ReadInt16();
                                int second = reader.ReadInt16();
                                // A zero or out-of-range field makes DateTime throw, so the method
                                // returns null with that exception.
                                originationDate = new DateTime(year, month, day, hour, minute, second);
                                break;
                            } else if (originationDate == null && magic == 1954047330 && length >= 338) {
                                reader.BaseStream.Position += 320;
                                // Characters 0-3 give the year, 5-6 the month and 8-9 the day, and
                                // the time splits the same way at 0, 3 and 6; the separators are
                                // never checked.
                                string date = new string(reader.ReadChars(10));
                                string time = new string(reader.ReadChars(8));
                                // A field that doesn't parse leaves originationDate null, and the
                                // scan goes on to later chunks.
                                try {
                                    int year = int.Parse(date.Substring(0, 4));
                                    int month = int.Parse(date.Substring(5, 2));
                                    int day = int.Parse(date.Substring(8, 2));
                                    int hour = int.Parse(time.Substring(0, 2));
                                    int minute = int.Parse(time.Substring(3, 2));
                                    int second = int.Parse(time.Substring(6, 2));
                                    originationDate = new DateTime(year, month, day, hour, minute, second);
                                } catch {}
                                // Moves to the end of the chunk: 338 bytes were already consumed,
                                // e.g. a 400-byte chunk skips 62 more. An odd-sized chunk is
                                // followed by a pad byte.
                                reader.BaseStream.Position += length - 338 + (length & 1);
                            } else reader.BaseStream.Position += length + (length & 1);
                        }
                    }
                }
            } catch (Exception ex) {
                // Failures are handed back so commit can keep files that threw an IOException.
                exception = ex;
                return null;
            }
            return originationDate;
        }

        #region IDisposable Members

        public bool Disposing {
            get {return disposing;}
        }

        public bool Disposed {
            get {return disposed;}
        }

        /// <summary>
        /// Runs once: it turns off the watchers and aborts both workers. It then replaces the
        /// stored file list with the keys of items, each mapped to an empty string, so paths known
        /// only to the generator's fileList aren't kept.
        /// </summary>
        public void Dispose() {
            if (!disposed && !disposing) {
                disposing = true;
                fileSystemNotifier.EnableRaisingEvents = false;
                fileSearcher.Abort();
                loop.Abort();
                Program.resources.fileList.Clear();
                foreach (string path in items.Keys) Program.resources.fileList[path] = "";
                disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Callbacks the constructor hooks up: the loop body, the searcher's Begin and End, and
        /// thread exceptions from both workers.
        /// </summary>
        internal interface ModelDelegate {
            void modelOnLoop(object sender, EventArgs e);
            void modelWillStartThread(object sender, EventArgs e);
            void modelDidEndThread(object sender, EventArgs e);
            void modelGotThreadException(object sender, ThreadExceptionEventArgs e);
        }
    }
}
