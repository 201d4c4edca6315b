/*
 * Supplies the settings, localized strings and icon, and fetches the latest published version
 * string over HTTP with a one-second timeout. If anything fails, including a bad response, the
 * warning is logged and lastVersion is left null, which Controller reads as no known update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Text;

namespace Minolio.EdicSuite {
	class Resources : Minolio.Common.Resources {
		[UserData]
		public readonly Strings settings;

		[Localized, ApplicationData]
		public readonly Strings localizedStrings;
		public readonly Icon applicationIcon;
		
		public readonly String lastVersion;
		public readonly String lastVersionDownloadUrl = "http://vendor.example/support/#download";
		
		public readonly List <String> watchList = new List<String>();
		public readonly List <String> blackList = new List<String>();

		public Resources() {
			this.applicationIcon = new Icon(Path.Combine(applicationDataDirectoryPath, "icon.ico"));
			
			try {
				var req = System.Net.WebRequest.Create("http://www.vendor.example/products/recorders/download/esver.dat") as System.Net.HttpWebRequest;
				req.Timeout = 1000;
				var res = req.GetResponse();
				using (var stream = new StreamReader(req.GetResponse().GetResponseStream(), Encoding.UTF8)) {
					var str = stream.ReadToEnd();
					// A response over 100 characters is rejected before it is parsed.
					if (str.Length > 100) {
						throw new Exception("Invalid Document");
					}
					// The Version is built only to check the text. A non-version string throws
					// into the catch, so lastVersion is never assigned.
					new Version(str);
					lastVersion = str;
				}
				res.Close();
			} catch (Exception e) {
				Program.log.Warn(e);
				lastVersion = null;
			}
		}
	}
}
