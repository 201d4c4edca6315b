/*
 * Loads the application icon from the application data directory and chooses the main form icon.
 * It prefers icon 116 from shell32.dll and falls back to the application icon when extraction
 * returns no handle or throws.
 */
using System;
using System.Drawing;
using System.IO;
using Minolio.Common;
using static Minolio.Common.WinApi;

namespace Minolio.EdicPlayer {
	internal class Resources : Common.Resources {
		[ UserData ]
		public readonly Strings settings;
		[ Localized, ApplicationData ]
		public readonly Strings localizedStrings;
		public readonly Icon applicationIcon;
		public readonly Icon mainFormIcon;
		public Resources() {
			applicationIcon = new Icon( Path.Combine( applicationDataDirectoryPath, "icon.ico" ) );
			try {
				// The fallback is assigned first, so the field already holds the application icon
				// if extraction fails.
				mainFormIcon = applicationIcon;
				IntPtr mainFormIconHandle = Shell32.ExtractIcon( IntPtr.Zero, "shell32.dll", 116 );
				if( mainFormIconHandle != IntPtr.Zero ) {
					// Icon.FromHandle does not own the handle, so the icon is cloned before
					// DestroyIcon frees the native handle.
					Icon mainFormIcon = ( Icon )Icon.FromHandle( mainFormIconHandle ).Clone();
					User32.DestroyIcon( mainFormIconHandle );
					this.mainFormIcon = mainFormIcon;
				}
			} catch( Exception exception ) {
				Program.log.Warn( string.Format( "Can't get associated icon for wav files" ), exception );
			}
		}
	}
}
