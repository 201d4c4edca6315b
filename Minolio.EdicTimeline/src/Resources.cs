/*
 * Loads the icons and works out which folders to watch and which to ignore. The root of each ready
 * fixed drive is watched, while its recycle folders, the application data and program folders, and
 * the system folder's parent are excluded by prefix. Shell32 icons replace the bundled icon when
 * extraction succeeds; a failure is logged and the bundled icon kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Minolio.Common;

namespace Minolio.EdicTimeline {
    internal class Resources: Common.Resources {
        [UserData] public readonly Strings settings;
        [UserData] public readonly Strings fileList;
        [Localized] [ApplicationData] public readonly Strings localizedStrings;
        public readonly Icon applicationIcon;
        public readonly Icon mainFormIcon;
        public readonly Icon wavFileIcon;
        /// <summary>
        /// Roots given to FileSystemWatcher and to the full-drive search.
        /// </summary>
        public readonly List<string> watchList = new List<string>();
        /// <summary>
        /// Matched with a case-insensitive StartsWith against event paths and searched folders.
        /// </summary>
        public readonly List<string> blackList = new List<string>();

        public Resources() {
            applicationIcon = new Icon(Path.Combine(applicationDataDirectoryPath, "icon.ico"));
            try {
                mainFormIcon = applicationIcon;
                IntPtr icon = WinApi.Shell32.ExtractIcon(System.IntPtr.Zero, "shell32.dll", 15);
                if (icon != System.IntPtr.Zero) {
                    // The clone has its own copy of the icon, so the native handle can be
                    // destroyed at once.
                    Icon clone = (Icon)Icon.FromHandle(icon).Clone();
                    WinApi.User32.DestroyIcon(icon);
                    mainFormIcon = clone;
                }
            } catch (Exception ex) {
                Program.log.Warn(string.Format("Can't get app icon"), ex);
            }
            // As above, the application icon stands in when shell32 yields no icon.
            wavFileIcon = applicationIcon;
            try {
                IntPtr icon = WinApi.Shell32.ExtractIcon(System.IntPtr.Zero, "shell32.dll", 116);
                if (icon != System.IntPtr.Zero) {
                    Icon clone = (Icon)Icon.FromHandle(icon).Clone();
                    WinApi.User32.DestroyIcon(icon);
                    wavFileIcon = clone;
                }
            } catch (Exception ex) {
                Program.log.Warn(string.Format("Can't get associated icon for wav files"), ex);
            }
            // IsReady skips fixed drives that can't be read now; removable and network drives are
            // never watched.
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                if (drive.IsReady && drive.DriveType == DriveType.Fixed) {
                    watchList.Add(drive.RootDirectory.FullName);
                    blackList.Add(Path.Combine(drive.RootDirectory.FullName, "RECYCLER"));
                    blackList.Add(Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin"));
                }
            }
            // Blacklist entries are prefixes, so each entry also excludes everything beneath it.
            // A folder the platform doesn't have reads as "", which has no parent.
            Func<Environment.SpecialFolder, string> parentOf = folder => Environment.GetFolderPath(folder) == "" ? "" : Path.GetDirectoryName(Environment.GetFolderPath(folder));
            blackList.AddRange(new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                Environment.GetFolderPath(Environment.SpecialFolder.Cookies),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Path.Combine(parentOf(Environment.SpecialFolder.ProgramFiles), "Program Files"),
                Path.Combine(parentOf(Environment.SpecialFolder.ProgramFiles), "Program Files (x86)"),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                parentOf(Environment.SpecialFolder.System),
            });
            // Such folders stay out: an empty or relative prefix would drop every path or none.
            blackList.RemoveAll(path => !Path.IsPathRooted(path));
        }
    }
}
