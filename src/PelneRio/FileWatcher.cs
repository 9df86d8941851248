/*
 * Watches a folder for *.tb files. Each line of a file becomes an order on the shared
 * Globals.OrdersQueued queue, and the file is then deleted. While AutoTrade is on and the
 * connection is up, the queue is drained through OrderValidator into pending-order or error
 * notifications. SpinUp prepares the directory and FileSystemWatcher and then starts a thread
 * running Start, which polls for changes with a one-second timeout. Changes and folder sweeps hand
 * file names to thread-pool QueueAdd calls, while timeouts trigger QueueRead and a sweep. QueueAdd
 * and QueueRead are Synchronized, so they lock on this instance and never overlap, and UI
 * notifications go out through synchronizeInvoke.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using TradeMagic.Cbi;

namespace PelneRio {
	public class FileWatcher {
		private FileSystemWatcher fileWatcher = null;
		private Connection connection = null;
		private SynchronizeInvoke synchronizeInvoke = null;
		private Thread thread;
		private bool isCancelled;
		private DateTime lastFileEvent;

		public FileWatcher(Connection connection, SynchronizeInvoke synchronizeInvoke) {
			this.connection = connection;
			this.synchronizeInvoke = synchronizeInvoke;
		}

		/// <summary>
		/// Aborts any previous thread first. If creating the folder throws IOException, it reports
		/// the error and returns Critical without starting the thread.
		/// </summary>
		public ErrorCode SpinUp() {
			if (thread != null) {
				thread.Abort();
				thread = null;
			}
			thread = new Thread(new ThreadStart(Start));
			thread.Name = "PelneRio FileWatcher";
			thread.Priority = ThreadPriority.AboveNormal;
			try {
				if (!Directory.Exists(Globals.Settings.FileWatcherPath))
					Directory.CreateDirectory(Globals.Settings.FileWatcherPath);
			} catch(IOException e) {
				object[] arg = {new ErrorEventArgs(this, ErrorCode.Critical, "Cannot create directory " + Globals.Settings.FileWatcherPath + ".  " + e.Message + "\n\nFileWatcher Thread not started", null)};
				synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, arg);
				return ErrorCode.Critical;
			}
			fileWatcher = new FileSystemWatcher();
			// Only last-write changes to *.tb files are watched, with an 8192-byte event buffer.
			fileWatcher.Filter = "*.tb";
			fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
			fileWatcher.InternalBufferSize = 8192;
			fileWatcher.Path = Globals.Settings.FileWatcherPath;
			fileWatcher.EnableRaisingEvents = true;
			// The startup sweep runs before the thread starts, queueing QueueAdd work for files
			// already in the folder.
			if (Globals.Settings.ProcessFilesAtStartup)
				SweepFolder(Globals.Settings.FileWatcherPath);
			isCancelled = false;
			lastFileEvent = DateTime.Now;
			thread.Start();
			return ErrorCode.NoError;
		}
		/// <summary>
		/// The loop sees isCancelled only at the top of an iteration, after WaitForChanged returns
		/// (up to 1 s). So Join(50) can return while the thread is still running. Nulling
		/// fileWatcher makes IsRunning false.
		/// </summary>
		public void SpinDown() {
			isCancelled = true;
			if (thread != null) thread.Join(50);
			thread = null;
			fileWatcher = null;
		}

		public bool IsRunning {
			get {return !(fileWatcher == null);}
		}
		public string Path {
			get {
				if (fileWatcher != null)
					return fileWatcher.Path;
				return "";
			}
			// Ignored when not running. Otherwise it retargets the watcher and optionally sweeps
			// the new folder.
			set {
				if (fileWatcher != null) {
					fileWatcher.Path = value;
					if (Globals.Settings.ProcessFilesAtStartup)
						SweepFolder(value);
				}
			}
		}

		private void Start() {
			while (true) {
				if (isCancelled) break;
				WaitForChangedResult fileEvent;
				try {
					// Blocks for up to 1000 ms. TimedOut is set when no change arrived, which
					// drives the periodic branch below.
					fileEvent = fileWatcher.WaitForChanged(WatcherChangeTypes.Changed, 1000);
				} catch(IOException e) {
					object[] arg = {new ErrorEventArgs(this, ErrorCode.Critical, "FileWatcher Error: " + e.Message + " Re-creating the folder.", null)};
					synchronizeInvoke.Invoke(Globals.errorDelegate, arg);
					try {
						if (!Directory.Exists(Globals.Settings.FileWatcherPath))
							Directory.CreateDirectory(Globals.Settings.FileWatcherPath);
					} catch(IOException e2) {
						object[] arg2 = {new ErrorEventArgs(this, ErrorCode.Critical, "Unrecoverable FileWatcher Error: " + e2.Message + " FileWatcher is shutting down.  Please set a new folder in Options", null)};
						synchronizeInvoke.Invoke(Globals.errorDelegate, arg2);
						Globals.Settings.AcceptTextFileOrders = false;
						SpinDown();
						break;
					}
					continue;
				}
				// A real change event is processed on the thread pool, so this loop returns to
				// waiting at once.
				if (!fileEvent.TimedOut) {
					lastFileEvent = DateTime.Now;
					ThreadPool.QueueUserWorkItem(new WaitCallback(this.QueueAdd), fileEvent);
				} else {
					// On each idle second, any queued orders are drained if connected, and the
					// folder is re-swept.
					if (connection.ConnectionStatusId == ConnectionStatusId.Connected) {
						ThreadPool.QueueUserWorkItem(new WaitCallback(this.QueueRead));
					} 
					// just incase we miss it
					if (!isCancelled) SweepFolder(Globals.Settings.FileWatcherPath);
				}
			}
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void QueueAdd(object e) {
			// Only Name is set when the call comes from SweepFolder, so only Name is used here.
			WaitForChangedResult fileEvent = (WaitForChangedResult)e;
			string filePath = System.IO.Path.Combine(Globals.Settings.FileWatcherPath, fileEvent.Name);
			string line;
			// the change event and the sweep may both queue a file: the first reads and deletes it
			if (!File.Exists(filePath)) return;

			StreamReader reader = null;
			try {
				reader = new StreamReader(filePath);
				// Each line is parsed as one order, enqueued, then announced to the UI as an Add.
				while ((line = reader.ReadLine()) != null) {
					OrderParser o = new OrderParser(line);
					if (Globals.Settings.LogLevel > 1)
						Trace.WriteLine("Processing new file order: " + o.ToString());
					Globals.OrdersQueued.Enqueue(o);
					object[] eventArgs = {new OrderQueueEventArgs(this, QueueAction.Add, o)};
					synchronizeInvoke.AsyncInvoke(Globals.orderQueueDelegate, eventArgs);
				}
			} catch(Exception ex) {
				object[] eventArgs = {new ErrorEventArgs(this, ErrorCode.Critical, "FileWatcher.Start error: " + ex.Message + "\n\nThe file " + fileEvent.Name + " will not be processed", null)};
				synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, eventArgs);
			} finally {
				if (reader != null) {
					reader.Close();
					try {
						File.Delete(filePath);
					} catch(Exception ex) {
						object[] eventArgs = {new ErrorEventArgs(this, ErrorCode.Critical, "File deletion error: " + ex.Message, null)};
						synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, eventArgs);
					}
					if (connection.ConnectionStatusId == ConnectionStatusId.Connected) {	// read the orders as soon as they are added
						// QueueRead is also Synchronized on this instance; the lock is re-entrant,
						// so this nested call does not block.
						QueueRead(null);
					} 
				}
			}
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void QueueRead(object e) {
			// Without AutoTrade or a live connection, orders stay queued until a later timeout or
			// file event finds the connection up.
			if (!Globals.Settings.AutoTrade || connection.ConnectionStatusId != ConnectionStatusId.Connected) return;
			// Each dequeued order is announced as Removed, then validated. A non-empty
			// ErrorMessage raises an order error carrying the order; otherwise the validator is
			// published as a pending order.
			while (Globals.OrdersQueued.Count > 0) {
				OrderParser o = (OrderParser)Globals.OrdersQueued.Dequeue();
				object[] eventArgs = {new OrderQueueEventArgs(this, QueueAction.Remove, o)};
				synchronizeInvoke.AsyncInvoke(Globals.orderQueueDelegate, eventArgs);
				OrderValidator validator = new OrderValidator(o, connection);
				if (validator.ErrorMessage.Length > 0) {
					object[] eventArgs2 = {new ErrorEventArgs(this, ErrorCode.Order, validator.ErrorMessage, o)};
					synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, eventArgs2);
				} else {
					object[] eventArgs2 = {new PendingOrdersEventArgs(this, QueueAction.Add, validator)};
					synchronizeInvoke.AsyncInvoke(Globals.pendingOrdersDelegate, eventArgs2);
				}	
			}
		}
		/// <summary>
		/// Builds a WaitForChangedResult with only Name set for each *.tb file, so missed events
		/// are still handled.
		/// </summary>
		private void SweepFolder(string watchDir) {
			string[] files = Directory.GetFiles(watchDir, "*.tb");
			foreach(string f in files) {
				WaitForChangedResult fileEvent = new WaitForChangedResult();
				fileEvent.Name = System.IO.Path.GetFileName(f);
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.QueueAdd), fileEvent);
			}
		}
	}
}
