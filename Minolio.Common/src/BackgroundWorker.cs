/*
 * Runs the overridable backgroundWork on a new named thread, raising Begin before it and End after
 * it on that same thread; an exception from the work goes to ThreadException instead of escaping
 * the thread. Only one run at a time is allowed, and Abort sets the flag the work can poll through
 * Aborting, then blocks until the thread ends.
 */
namespace Minolio.Common {

	using System;
	using System.Threading;
	using System.Windows.Forms;

	public class BackgroundWorker {
		readonly string name;
		Thread thread;
		bool aborting;

		/// <summary>
		/// Busy means running or blocked in a wait, sleep or join; an unstarted or finished thread
		/// counts as idle, so a finished worker can be run again.
		/// </summary>
		public bool IsBusy { get { return thread != null && (thread.ThreadState == ThreadState.Running || thread.ThreadState == ThreadState.WaitSleepJoin); } }

		public bool Aborting { get { return aborting; } }

		public event EventHandler Begin;

		public event EventHandler End;

		public event ThreadExceptionEventHandler ThreadException;

		public BackgroundWorker(string name) {
			this.name = name;
		}

		public void RunAsync(params object[] parameters) {
			if (!IsBusy) {
				thread = new Thread(threadTarget);
				thread.Name = name;
				// Cleared before Start, so the new worker never sees the previous run's abort flag.
				aborting = false;
				thread.Start(parameters);
			} else
				throw new Exception(string.Format("Can't run {0} worker (thread state - {1})", name, thread.ThreadState));
		}

		protected virtual void backgroundWork(object[] parameters) { }

		void threadTarget(object parameters) {
			if (Begin != null)
				Begin(this, EventArgs.Empty);

			try {
				backgroundWork((object[])parameters);
			} catch(Exception e) {
				if (ThreadException != null)
					ThreadException(this, new ThreadExceptionEventArgs(e));
			}

			if (End != null)
				End(this, EventArgs.Empty);
		}

		public void Abort() {
			if (IsBusy && !aborting) {
				aborting = true;
				thread.Join();
			}
		}
	}
}
