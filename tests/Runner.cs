using System.IO;
using System.Reflection;

namespace Minolio.Tests {
	/// <summary>
	/// Starts the xunit console runner in this process: `mono Tests.exe Tests.exe -noappdomain`.
	/// A copy of this program under another name (a stand-in for EdicPlayer.exe or EdicTimeline.exe
	/// in the Suite's tests) only records its arguments beside itself, in NAME.args.
	/// </summary>
	static class Runner {
		static int Main(string[] args) {
			var location = typeof(Runner).Assembly.Location;
			if (Path.GetFileName(location) != "Tests.exe") {
				// Written whole under another name first, so a reader never sees a half-written file.
				File.WriteAllText(location + ".args.part", string.Join(" ", args));
				File.Move(location + ".args.part", location + ".args");
				return 0;
			}
			var runner = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(location), "xunit.console.exe"));
			return (int)runner.EntryPoint.Invoke(null, new object[] { args });
		}
	}
}
