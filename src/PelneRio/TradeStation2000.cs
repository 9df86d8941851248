/*
 * Reads filled orders from the TradeStation2000i alerts database and passes each new row through
 * TSOrder parsing to SendOrder. Start finds the database folder in the registry, opens an OleDb
 * connection and calls SpinUp. SpinUp reads the rows already there, then starts a thread that
 * waits on a FileSystemWatcher for writes to the file and reads again after each one. The fills
 * list remembers processed rows so each read asks only for newer IDs. Stop and SpinDown end the
 * thread through the isCancelled flag.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using TradeMagic.Cbi;
using System.Globalization;

namespace PelneRio
{
	/// <summary>
	/// This is the primary class used to connect to the TradeStation2000i order type
	/// </summary>
	public class TradeStation2000  
	{
		/// <summary>
		/// Used both as the watcher's filter and as the name appended to the registry folder path.
		/// </summary>
		private const string file = "Alerts11.mdb";

		OleDbConnection dbConnection; 

		/// <summary>
		/// Holds every fill sent so far; GetNewFills reads only the last one's FillId as the
		/// query's lower bound.
		/// </summary>
		ArrayList fills = new ArrayList(10);

		private Thread thread;
		/// <summary>
		/// Set when waiting on the watcher throws, so the loop reads the database again even if the
		/// wait times out.
		/// </summary>
		private bool retry = false;

		/// <summary>
		/// Polled by ThreadLoop between waits, so the loop notices it within about one 1000 ms
		/// wait.
		/// </summary>
		private bool isCancelled;

		// synchronizes GUI events
		private SynchronizeInvoke synchronizeInvoke;

		private DateTime lastFileEvent;

		private Connection connection = null;
		private FileSystemWatcher fileWatcher = null;
		private string path = null;

		/// <summary>
		/// Contructor
		/// </summary>
		/// <param name="connection">Connection owner of the TS2000 connection</param>
		/// <param name="invoker">SynchronizeInvoke event handler</param>
		public TradeStation2000(Connection connection, SynchronizeInvoke invoker) 
		{
			// On null arguments the error is reported and the fields stay null.
			if(connection == null || invoker == null)
			{
				Globals.SendErrorEvent(new ErrorEventArgs(this, ErrorCode.Critical, "Critical error: TradeStation2000 has null contructor parameters", null));
				return;
			}

			this.connection = connection;
			this.synchronizeInvoke = invoker;
		}

		/// <summary>
		/// Starts the alert file monitor thread
		/// </summary>
		public void Start()
		{
			// If the key or its value is missing, path stays null and Start ends in SpinDown.
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Omega Research\\Omega Research Platform\\General");

			if(key != null)
			{
				this.path = (string)key.GetValue("IntialFileDir");
				key.Close();
			}

			if(this.path != null && File.Exists(this.path + "\\" + file))
			{
				dbConnection = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + this.path + "\\" + file + ";"); 

				try
				{
					dbConnection.Open();
				}
				catch (InvalidOperationException e)
				{
					// Both failure paths null the connection, so Start falls through to SpinDown;
					// this one is only traced when LogLevel is above 1.
					dbConnection = null;
					if(Globals.Settings.LogLevel > 1)
						Trace.WriteLine("Error connecting to TradeStation2000i: " + e.Message);
				}
				catch (OleDbException e)
				{
					// Unlike the case above, this failure is raised to the error handler as
					// Critical.
					dbConnection = null;
					this.synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Critical, "Error connecting to TradeStation2000i: " + e.Message + "\n\nTradeStation2000 service not started", null)});
				}

			}

			if(this.path != null && dbConnection != null)
				SpinUp();
			else
				SpinDown();
		}

		/// <summary>
		/// Stops the alert file monitor thread
		/// </summary>
		public void Stop()
		{
			// Without an open connection the service is not spun down, but the field is still
			// cleared.
			if(dbConnection != null)
			{
				SpinDown();
				dbConnection.Close();
			}
			dbConnection = null;
		}

		/// <summary>
		/// True if the TradeStation2000i service is running
		/// </summary>
		public bool IsRunning
		{
			get
			{
				return fileWatcher != null;
			}
		}

		/// <summary>
		/// Starts the TradeStation2000 service
		/// </summary>
		private void SpinUp()
		{
			// Ends any earlier worker thread so only one loop polls the watcher.
			if(thread != null)
			{
				thread.Abort();
				thread = null;
			}

			if(this.path == null || path.Length == 0)
			{
				this.synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Critical, "Critical error: Null TradeStation2000i path\n\nTradeStation2000 service not started", null)});
				return;
			}

			thread = new Thread(new ThreadStart(ThreadLoop));
			thread.Name = "PelneRio TradeStation2000";
			thread.Priority = ThreadPriority.AboveNormal;

			// Reset before the thread starts; otherwise the loop would return on its first pass.
			isCancelled = false;

			fileWatcher = new FileSystemWatcher();
			fileWatcher.Filter = file;
			fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
			fileWatcher.InternalBufferSize = 8 * 1024;
			fileWatcher.Path = this.path;
			fileWatcher.EnableRaisingEvents = true;

			// Reads rows written before the watcher existed, so they are sent without waiting for
			// a file change.
			ProcessMdb();

			lastFileEvent = DateTime.Now;

			thread.Start();

			this.synchronizeInvoke.AsyncInvoke(Globals.connectionDelegate, new object[] { new ConnectionEventArgs(this, "TradeStation2000 service started")});
		}

		/// <summary>
		/// Stops the TradeStation2000i service
		/// </summary>
		private void SpinDown()
		{
			isCancelled = true;
			
			if(thread != null)
				thread.Join(50);
			thread = null;

			fileWatcher = null;

			this.synchronizeInvoke.AsyncInvoke(Globals.connectionDelegate, new object[] { new ConnectionEventArgs(this, "TradeStation2000 service stopped")});
		}

		/// <summary>
		/// Thread entry worker method
		/// </summary>
		private void ThreadLoop()
		{
			WaitForChangedResult result = new WaitForChangedResult();
			while(true)
			{
				if(isCancelled)
					return;

				try
				{
					result = fileWatcher.WaitForChanged(WatcherChangeTypes.Changed, 1000);
				}
				catch(IOException e)
				{
					this.synchronizeInvoke.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Critical, "TradeStation2000i error: " + e.Message, null)});
					retry = true;
				}

				// A plain timeout goes back to waiting; after an IOException the database is read
				// anyway.
				if(result.TimedOut)
				{
					if(!retry)
						continue;
				}
				
				lastFileEvent = DateTime.Now;
				ProcessMdb();
				retry = false;
			}
		}

		/// <summary>
		/// Processes full path alert filenames
		/// </summary>
		private void ProcessMdb()
		{
			if(dbConnection == null)
				return;

			try
			{
				GetNewFills();
			}
			catch (Exception e)
			{
				this.synchronizeInvoke.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Critical, "TradeStation2000i GetNewFills error: " + e.Message, null)});
			}
		}

		/// <summary>
		/// Gets fills from the TradeStation Alerts mdb file that are new since the
		/// last fill
		/// </summary>
		private void GetNewFills()
		{
			// With no fills yet the query takes every row with ID above 0; if the last fill had ID
			// 42 it becomes "WHERE ID > 42".
			int fillId = 0;
			if (fills.Count > 0)
				fillId = ((TSOrder)fills[fills.Count - 1]).FillId;

			string query = "SELECT ID,Workspace,Order,Symbol,OrderType,[Time Placed],[Time Filled],Signal,System,[Position Number] " + 
				"FROM FilledOrders WHERE ID > " + fillId.ToString(CultureInfo.InvariantCulture);

			OleDbCommand command = new OleDbCommand(query);
			command.Connection = dbConnection;
			
			using(command)
			using(IDataReader reader = command.ExecuteReader())
			while (reader.Read()) 
			{
				TSOrder fill = new TSOrder(connection, this.synchronizeInvoke);

				// Rows whose Workspace lacks the expected markers are skipped and not added to
				// fills, so they do not move the lower bound.
				bool validWS = fill.ParseWorkspace((string)reader["Workspace"]);
				if(validWS)
				{
					fill.ParseTS2000Order((string)reader["Order"]);
					// The OrderType code replaces the action ParseTS2000Order took from the order
					// text: LE is Buy, LX Sell, SX BuyToCover, SE SellShort, and any other code
					// falls back to Buy.
					switch(Convert.ToString(reader["OrderType"], CultureInfo.InvariantCulture).ToUpper(CultureInfo.InvariantCulture))
					{
						case "LE":
							fill.ActionType = ActionType.All[ActionTypeId.Buy].Name;
							break;
						case "LX":
							fill.ActionType = ActionType.All[ActionTypeId.Sell].Name;
							break;
						case "SX":
							fill.ActionType = ActionType.All[ActionTypeId.BuyToCover].Name;
							break;
						case "SE":
							fill.ActionType = ActionType.All[ActionTypeId.SellShort].Name;
							break;
						default:
							fill.ActionType = ActionType.All[ActionTypeId.Buy].Name; // set a default value
							if(Globals.Settings.LogLevel > 1)
								Trace.WriteLine("TradeStation2000i error: Unknown OrderType (" + Convert.ToString(reader["OrderType"], CultureInfo.InvariantCulture) + ")");
							break;
					}

					fill.Symbol = Convert.ToString(reader["Symbol"], CultureInfo.InvariantCulture);
					fill.Signal = Convert.ToString(reader["Signal"], CultureInfo.InvariantCulture);
					fill.System = Convert.ToString(reader["System"], CultureInfo.InvariantCulture);
					fill.PositionId = Convert.ToString(reader["Position Number"], CultureInfo.InvariantCulture);
					fill.Comment = "TradeStation2000i";

					try
					{
						// If conversion fails FillId keeps 0, which becomes the next query's lower
						// bound when this fill is the last one added.
						fill.FillId = Convert.ToInt32(reader["ID"], CultureInfo.InvariantCulture);
					}
					catch
					{
						this.synchronizeInvoke.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Order, "TradeStation2000i error: invalid FillId: " + reader["ID"], null)});
					}

					try
					{
						fill.Time = Convert.ToDateTime(reader["Time Filled"], CultureInfo.InvariantCulture);
					}
					catch
					{
						this.synchronizeInvoke.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Order, "TradeStation2000i error: invalid Time Filled: " + reader["Time Filled"], null)});
					}

					// Added before SendOrder, so the lower bound advances even when sending
					// reports an error.
					fills.Add(fill);

					fill.SendOrder();
				}
			}
		}
	}
}
