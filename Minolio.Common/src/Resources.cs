/*
 * Fills public fields of a derived class with Strings tables read from files, chosen by attributes
 * on each field. ApplicationData fields come from the Resources folder beside the executable;
 * Localized ones pick a per-culture file, others a file named after the application and field.
 * UserData fields come from a per-company folder under the user's application data and are written
 * back when this object is finalized.
 */
namespace Minolio.Common {

	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Windows.Forms;

	public abstract class Resources {
		[AttributeUsage(AttributeTargets.Field)]
		public class UserData : Attribute {}
		[AttributeUsage(AttributeTargets.Field)]
		public class ApplicationData : Attribute {}
		[AttributeUsage(AttributeTargets.Field)]
		public class Localized : Attribute {}

		public string userDataDirectoryPath {
			get {
				// Creates the folder on first access, so the returned path can be written to at
				// once.
				string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Application.CompanyName);
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);
				return path;
			}
		}
		public string applicationDataDirectoryPath { get { return Path.Combine(applicationDirectoryPath, @"Resources"); } }
		public readonly string applicationDirectoryPath = Path.GetDirectoryName(Application.ExecutablePath);
		public readonly string applicationName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);

		public Resources() {
			// GetFields() without flags returns only public fields, so private ones are never
			// loaded.
			foreach (var field in GetType().GetFields())
				if (field.IsDefined(typeof(ApplicationData), true))
					if (field.IsDefined(typeof(Localized), true)) {
						// Menu.de.strings yields "de": the name without extension is Menu.de,
						// whose extension minus its dot is the culture; a name that isn't a valid
						// culture makes CultureInfo throw.
						foreach (var path in Directory.GetFiles(applicationDataDirectoryPath, string.Format("{0}.*.strings", field.Name))) {
							var culture = new CultureInfo(Path.GetExtension(Path.GetFileNameWithoutExtension(path)).Remove(0, 1));
							// English is kept as a fallback but the search goes on; a
							// current-UI-language file overrides it and stops the loop, and with
							// neither the field keeps its prior value.
							if (culture.TwoLetterISOLanguageName == "en")
								field.SetValue(this, new Strings(path));
							if (culture.TwoLetterISOLanguageName == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) {
								field.SetValue(this, new Strings(path));
								break;
							}
						}
					} else
						field.SetValue(this, new Strings(Path.Combine(applicationDataDirectoryPath, string.Format("{0}.{1}.strings", applicationName, field.Name))));

			foreach (var field in GetType().GetFields())
				if (field.IsDefined(typeof(UserData), true))
					field.SetValue(this, new Strings(Path.Combine(userDataDirectoryPath, string.Format("{0}.{1}.strings", applicationName, field.Name))));
		}

		~Resources() {
			// Runs on the finalizer thread when the collector chooses, so changes reach disk no
			// earlier than collection unless save is called directly.
			foreach (var field in GetType().GetFields())
				if (field.IsDefined(typeof(UserData), true))
					((Strings)field.GetValue(this)).save();
		}

		public class Strings : Dictionary<string, string> {
			readonly string path;

			public Strings(string path) {
				this.path = path;

				if (File.Exists(path)) {
					// Greedy groups mean "a"="b"="c"; gives id a"="b and value c; lines that don't
					// match are ignored, and a later duplicate id overwrites the earlier one.
					var regex = new Regex("^\"(?<id>.*)\"=\"(?<value>.*)\";$", RegexOptions.CultureInvariant | RegexOptions.Singleline);

					foreach (var fileLine in File.ReadAllLines(path, Encoding.UTF8)) {
						Match match = regex.Match(fileLine);
						if (match.Success)
							this[match.Groups["id"].Value] = match.Groups["value"].Value;
					}
				}
			}

			public void save() {
				var fileLines = new List<string>();

				foreach(var key in this.Keys)
					fileLines.Add(string.Format("\"{0}\"=\"{1}\";", key, this[key]));

				File.WriteAllLines(path, fileLines.ToArray(), Encoding.UTF8);
			}

			/// <summary>
			/// Returns defaultValue when the key is missing or conversion fails: "42" as int gives
			/// 42, "abc" as int gives defaultValue.
			/// </summary>
			public object tryGetValue(string key, Type type, object defaultValue) {
				string result;

				if (!TryGetValue(key, out result))
					return defaultValue;

				try {
					return Convert.ChangeType(result, type);
				} catch (Exception) {
					return defaultValue;
				}
			}
		}
	}
}
