/*
 * Creates a named mutex, owned from creation, named after the entry assembly's Guid attribute in
 * the session-local namespace, so a second process of the same executable finds it existing and
 * gets false in isNewForCurrentAssembly. The field keeps the mutex reachable while this object is.
 */
namespace Minolio.Common {
	using System.IO;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Security.AccessControl;
	using System.Security.Principal;
	using System.Threading;

	public class InterprocessSynchronizationObject {
		readonly object synchronizationObject;

		/// <summary>
		/// Для текущей сборки экземпляр данного класса был создан впервые?
		/// </summary>
		public readonly bool isNewForCurrentAssembly;

		/// <summary>
		/// Для текущего пакета (совокупности всех сборок в папке с текущей сборкой) экземпляр данного класса
		/// был создан впервые?
		/// </summary>
		public bool isNewForPackage {
			get {
				string currentAssemblyPath = Assembly.GetEntryAssembly().Location;

				// Loads every other .exe beside the entry assembly, reads its Guid attribute and
				// tries to open a mutex of that name; one opening means a sibling program is
				// running. Any failure, such as no attribute or no mutex, is swallowed and that
				// file skipped.
				foreach (var path in Directory.GetFiles(Path.GetDirectoryName(currentAssemblyPath), @"*.exe"))
					if (path != currentAssemblyPath) {
						try {
							using (Mutex.OpenExisting(@"Local\" + ((GuidAttribute)Assembly.LoadFile(path).GetCustomAttributes(typeof(GuidAttribute), false)[0]).Value))
								return false;
						} catch {}
					}

				return true;
			}
		}

		public InterprocessSynchronizationObject() {
			// Full control for the world SID lets processes under other accounts open the mutex
			// too.
			var securityIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			MutexAccessRule mutexAccessRule = new MutexAccessRule(securityIdentifier, MutexRights.FullControl, AccessControlType.Allow);
			MutexSecurity mutexSecurity = new MutexSecurity();
			mutexSecurity.AddAccessRule(mutexAccessRule);

			// The entry assembly must carry a GuidAttribute, or indexing [0] throws here.
			synchronizationObject = new Mutex(true, @"Local\" + ((GuidAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute), false)[0]).Value, out isNewForCurrentAssembly, mutexSecurity);
		}
	}
}
