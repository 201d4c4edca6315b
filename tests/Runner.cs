using System.Reflection;

namespace Minolio.Tests {
	/// <summary>
	/// Starts the xunit console runner in this process: `mono Tests.exe Tests.exe -noappdomain`.
	/// </summary>
	static class Runner {
		static int Main(string[] args) {
			var location = typeof(Runner).Assembly.Location;
			var runner = Assembly.LoadFrom(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(location), "xunit.console.exe"));
			return (int)runner.EntryPoint.Invoke(null, new object[] { args });
		}
	}
}
