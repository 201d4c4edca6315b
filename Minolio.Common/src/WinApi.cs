/*
 * Declares P/Invoke signatures plus matching structs, enums and constants for a few shell32,
 * user32 and uxtheme calls, grouped into nested static classes by library. Nothing here holds
 * state; callers pass data through the declared structs.
 */
namespace Minolio.Common {

	using System;
	using System.Runtime.InteropServices;

	public class WinApi {

		public static class Shell32 {
			[DllImport("shell32.dll")]
			public static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, uint nIconIndex);

			[DllImport("shell32.dll")]
			public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

			/// <summary>
			/// Field order and the fixed 260 and 80 character buffers mirror the native layout that
			/// SHGetFileInfo fills; cbSizeFileInfo is the marshalled size of this struct.
			/// </summary>
			public struct SHFILEINFO {
				public IntPtr hIcon;
				public int iIcon;
				public uint dwAttributes;

				[MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 260)]
				public string szDisplayName;

				[MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 80)]
				public string szTypeName;
			};

			[DllImport("shell32.dll", CharSet = CharSet.Auto)]
			public static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

			public enum FileOperationType : uint {
				FO_MOVE   = 0x0001,
				FO_COPY   = 0x0002,
				FO_DELETE = 0x0003,
				FO_RENAME = 0x0004
			}

			[Flags]
			public enum FileOperationFlags : ushort {
				FOF_SILENT = 0x0004,              // don't create progress/report
				FOF_NOCONFIRMATION = 0x0010,      // Don't prompt the user.
				FOF_ALLOWUNDO = 0x0040,           // Preserve undo information, if possible.
				FOF_SIMPLEPROGRESS = 0x0100,      // means don't show names of files
				FOF_NOERRORUI = 0x0400,           // don't put up error UI
				FOF_WANTNUKEWARNING = 0x4000       // Re recycle bin
			}

			[StructLayout (LayoutKind.Sequential, CharSet=CharSet.Auto)]
			public struct SHFILEOPSTRUCT
			{
				public IntPtr hwnd;
				[MarshalAs (UnmanagedType.U4)]
				public FileOperationType wFunc;
				public string pFrom;
				public string pTo;
				public FileOperationFlags fFlags;
				[MarshalAs (UnmanagedType.Bool)]
				public bool fAnyOperationsAborted;
				public IntPtr hNameMappings;
				public string lpszProgressTitle;
			}
		}

		public static class User32 {
			/// <summary>
			/// ShowWindow command that restores a minimized window to its previous size and
			/// position.
			/// </summary>
			public const int SW_RESTORE = 9;

			[DllImport("user32.dll")]
			public extern static int DestroyIcon(IntPtr hIcon);

			[DllImport("user32.dll")]
			public static extern IntPtr SetForegroundWindow(int hWnd);

			[DllImport("user32.dll")]
			public static extern bool ShowWindow(int hWnd, int nCmdShow);
		}

		public static class Uxtheme {
			[DllImport("uxtheme.dll", CharSet=CharSet.Unicode)]
			public extern static int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);
		}
	}
}
