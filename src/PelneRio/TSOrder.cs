using System;
using System.Diagnostics;
using System.Text;
using TradeMagic.Cbi;
using System.Globalization;

namespace PelneRio
{
	/// <summary>
	/// Contains all data necessary for order fills recieved from TradeStation
	/// </summary>
	public class TSOrder
	{
		/// <summary>
		/// Stays DateTime.MinValue unless Time is set, and SendOrder stamps the parser with it.
		/// </summary>
		private DateTime time;
		private Connection connection = null;
		private SynchronizeInvoke invoker = null;

		/// <summary>
		/// Settings defaults are read once per instance; ParseWorkspace may override account and
		/// multiplier afterwards.
		/// </summary>
		private string account = Globals.Settings.TradeStationAccount;
		private string symbol = string.Empty;
		private string exchange = string.Empty;
		private string signal = string.Empty;
		private string comment = string.Empty;
		private string system = string.Empty;
		private string positionId = string.Empty;
		private string actionType = string.Empty;
		private string orderType = string.Empty;

		private int fillID = 0;
		private int qty = 0;
		private int qtyMultiplier = Globals.Settings.TradeStationQtyMult;
		private double stop = 0;
		private double limit = 0;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="connection"></param>
		public TSOrder(Connection connection, SynchronizeInvoke synchronizeInvoke)
		{
			invoker = synchronizeInvoke;
			this.connection = connection;
		}

		/// <summary>
		/// This method is used by TradeStation8 to pass on the order onto
		/// the PelneRio order and error queues
		/// </summary>
		public void SendOrder()
		{
			// The order string is built from the current fields, so the parse methods must run
			// before this.
			OrderParser parser = new OrderParser(this.OrderString());
			parser.TimeStamp = this.time;
			parser.Commentary = this.comment;

			if(Globals.Settings.LogLevel > 1)
				Trace.WriteLine("Processing new TradeStation order: " + parser.ToString());

			// The open-position check runs only while connected; a disconnected order goes to the
			// queue unchecked.
			if(this.connection.ConnectionStatusId == ConnectionStatusId.Connected)
			{
				// Sell and BuyToCover close a position, so they are refused unless one exists for
				// this account and symbol. Names compare case-insensitively.
				if(string.Compare(actionType, this.connection.ActionTypes[ActionTypeId.Sell].Name, true, CultureInfo.InvariantCulture) == 0 ||
					string.Compare(actionType, this.connection.ActionTypes[ActionTypeId.BuyToCover].Name, true, CultureInfo.InvariantCulture) == 0)
				{
					bool error = false;

					Account account = null;
					// The loop does not stop at a match, so with duplicate names the last matching
					// account is used.
					foreach(Account key in connection.Accounts)
						if(string.Compare(key.Name, this.account, true, CultureInfo.InvariantCulture) == 0)
							account = key;
					if(account == null)
						error = true;

					// Symbols are looked up as symbol, a space, then exchange, for example "MSFT
					// NASDAQ".
					Symbol symbol = connection.GetSymbolByName(this.symbol + " " + exchange);
					Position position = null;
					if(symbol != null && account != null)
						position = account.Positions.FindBySymbol(symbol);
					if(position == null)
						error = true;

					if(error)
					{
						this.invoker.AsyncInvoke(Globals.errorDelegate,	new object[] { new ErrorEventArgs(this, ErrorCode.Order, "There is no open position for " + parser.Symbol, parser)});;
						return;
					}
				}
			}

			// Orders are queued for manual handling when auto-trading is off or the connection is
			// down. Otherwise they are validated and posted as pending.
			if(!Globals.Settings.AutoTrade || this.connection.ConnectionStatusId != ConnectionStatusId.Connected)
			{
				Globals.OrdersQueued.Enqueue(parser);
				this.invoker.AsyncInvoke(Globals.orderQueueDelegate, new object[] { new OrderQueueEventArgs(this, QueueAction.Add, parser)});
			}
			else
			{
				OrderValidator validator = new OrderValidator(parser, this.connection);
				if(validator.ErrorMessage.Length > 0)
				{
					this.invoker.AsyncInvoke(Globals.errorDelegate,	new object[] { new ErrorEventArgs(this, ErrorCode.Order, validator.ErrorMessage, parser)});;
					return;
				}
				else
					this.invoker.AsyncInvoke(Globals.pendingOrdersDelegate,	new object[] { new PendingOrdersEventArgs(this, QueueAction.Add, validator)});
			}
		}

		/// <summary>
		/// Parses the Workspace name for TradeStation order info that is
		/// translated into TSOrder dat
		/// </summary>
		/// <param name="line"></param>
		/// <returns></returns>
		public bool ParseWorkspace(string line)
		{
			// note: the return value of this method is used
			// to determine whether further processing can be done
			// by TradeStation-specific methods. Should not be used
			// to gate non-TS orders; only TS should call ParseWorkspace
			// from their processor implementations

			// parse [Account=x] [QtyMult=x] [Symbol=x] [Exchange=x] out of the Workspace name
			string workspaceName = line.ToUpper(CultureInfo.CurrentCulture);
			// A marker at index 0 counts as absent, because the test is "< 1". The name needs
			// PELNERIO or TB after its first character.
			if(workspaceName.IndexOf("PELNERIO") < 1 && workspaceName.IndexOf("TB") < 1) 
				return false;

			// The long key is tried first. The short form is used only when the long one is
			// absent.
			if(workspaceName.IndexOf("ACCOUNT=") > 0)
			{
				int iStart =  workspaceName.IndexOf("ACCOUNT=") + "ACCOUNT=".Length;
				// A value runs to the next ';'. Without one, IndexOf gives -1 and Substring
				// throws, so the default is kept. For example, "ACCOUNT=ABC;" yields "ABC",
				// upper-cased like the whole name.
				int iStop = workspaceName.IndexOf(";", iStart);
				string datum = Globals.Settings.TradeStationAccount;
				try
				{
					datum = workspaceName.Substring(iStart, iStop - iStart);
				}
				catch
				{
					if(Globals.Settings.LogLevel > 1)
						Trace.WriteLine("TradeStation error: invalid Account parameter in Workspace name.  Using default account");
				}
				this.account = datum;
			}
			else if(workspaceName.IndexOf("A=") > 0)
			{
				int iStart =  workspaceName.IndexOf("A=") + "A=".Length;
				int iStop = workspaceName.IndexOf(";", iStart);
				string datum = Globals.Settings.TradeStationAccount;
				try
				{
					datum = workspaceName.Substring(iStart, iStop - iStart);
				}
				catch
				{
					if(Globals.Settings.LogLevel > 1)
						Trace.WriteLine("TradeStation error: invalid Account parameter in Workspace name.  Using default account");
				}
				this.account = datum;
			}

			if(workspaceName.IndexOf("QTYMULT=") > 0)
			{
				int iStart =  workspaceName.IndexOf("QTYMULT=") + "QTYMULT=".Length;
				int iStop = workspaceName.IndexOf(";", iStart);
				int datum = this.qtyMultiplier;
				try
				{
					// A non-numeric value or a missing ';' keeps the current multiplier.
					datum = Convert.ToInt32(workspaceName.Substring(iStart, iStop - iStart), CultureInfo.InvariantCulture);
				}
				catch
				{
					if(Globals.Settings.LogLevel > 1)
						Trace.WriteLine("TradeStation error: invalid QtyMult parameter in Workspace name.  Using default muliplier");
				}
				this.qtyMultiplier = datum;
			}
			else if (workspaceName.IndexOf("Q=") > 0)
			{
				int iStart =  workspaceName.IndexOf("Q=") + "Q=".Length;
				int iStop = workspaceName.IndexOf(";", iStart);
				int datum = this.qtyMultiplier;
				try
				{
					datum = Convert.ToInt32(workspaceName.Substring(iStart, iStop - iStart), CultureInfo.InvariantCulture);
				}
				catch
				{
					if(Globals.Settings.LogLevel > 1)
						Trace.WriteLine("TradeStation error: invalid QtyMult parameter in Workspace name.  Using default muliplier");
				}
				this.qtyMultiplier = datum;
			}

			// Symbol and exchange are required. A missing or unterminated value reports an error
			// and returns false, and the caller should stop.
			if(workspaceName.IndexOf("SYMBOL=") < 1 && workspaceName.IndexOf("S=") < 1)
			{
				this.invoker.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Order, "TradeStation error: missing Symbol parameter in Workspace name", null)});
				return false;
			}
			else
			{
				int iStart = 0;
				if(workspaceName.IndexOf("SYMBOL=") > 0)
					iStart = workspaceName.IndexOf("SYMBOL=") + "SYMBOL=".Length;
				else
					iStart = workspaceName.IndexOf("S=") + "S=".Length;

				int iStop = workspaceName.IndexOf(";", iStart);
				try
				{
					symbol = workspaceName.Substring(iStart, iStop - iStart);
				}
				catch
				{
					this.invoker.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Order, "TradeStation error: invalid Symbol parameter in Workspace name", null)});
					// this case is special; we flag to the calling class that they can ignore further processing for this Order because its invalid
					return false;
				}
			}

			if(workspaceName.IndexOf("EXCHANGE=") < 1 && workspaceName.IndexOf("E=") < 1)
			{
				this.invoker.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Order, "TradeStation error: missing Exchange parameter in Workspace name", null)});
				return false;
			}
			else
			{
				int iStart = 0;
				// The long key must be tested first, since "E=" also matches the end of
				// "EXCHANGE=".
				if(workspaceName.IndexOf("EXCHANGE=") > 0)
					iStart = workspaceName.IndexOf("EXCHANGE=") + "EXCHANGE=".Length;
				else
					iStart = workspaceName.IndexOf("E=") + "E=".Length;
				
				int iStop = workspaceName.IndexOf(";", iStart);
				try
				{
					exchange = workspaceName.Substring(iStart, iStop - iStart);
				}
				catch
				{
					this.invoker.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Order, "TradeStation2000i error: invalid Exchange parameter in Workspace name", null)});
					// this case is special; we flag to the calling class that they can ignore further processing for this Order because its invalid
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Parses the TradeStation Email alert
		/// </summary>
		/// <param name="line"></param>
		public void ParseTS8Order(string line)
		{
			// Parts are split on single spaces, so a doubled space yields an empty part and shifts
			// every later position.
			string[] lineParts = line.ToUpper(CultureInfo.InvariantCulture).Trim().Split(Convert.ToChar(" ", CultureInfo.InvariantCulture));

			int part = 0;

			if(lineParts.Length < 6)
			{
				this.invoker.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Order, "TradeStation8 error: message has too few parts (" + lineParts.Length.ToString(CultureInfo.InvariantCulture) + ")", null)});
				return;
			}

			// COVER becomes "BUY TO COVER", and a following SHORT is appended, as in "SELL SHORT".
			if(lineParts[part] == "COVER")
				this.actionType = "BUY TO COVER";
			else
				this.actionType = lineParts[part];
			part++;

			if(lineParts[part] == "SHORT")
			{
				this.actionType = this.actionType + " " + lineParts[part];
				part++;
			}

			try
			{
				// The sign is dropped before scaling. For example, "-2" with multiplier 100 gives
				// 200. On a bad number qty keeps its prior value and parsing continues.
				this.qty = Math.Abs(Convert.ToInt32(lineParts[part], CultureInfo.InvariantCulture))*qtyMultiplier;
			}
			catch
			{
				this.invoker.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Order, "TradeStation8 error: invalid quantity: " + lineParts[part], null)});
			}
			part++;

			// These three parts are skipped without being read.
			part++; part++; part++;

			// a market order ends with its order type, where other orders have their price
			bool priced = lineParts.Length > part + 1;
			try
			{
				if(priced && lineParts[part + 1] == "STOP")
					this.stop = Convert.ToDouble(lineParts[part], CultureInfo.InvariantCulture);
				else if(priced && lineParts[part + 1] == "LIMIT")
					this.limit = Convert.ToDouble(lineParts[part], CultureInfo.InvariantCulture);
			}
			catch
			{
				this.invoker.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Order, "TradeStation8 error: invalid " + lineParts[part + 1] + " value: " + lineParts[part], null)});
			}
			// The position advances past any price, even one whose type is neither STOP nor LIMIT,
			// so the type is read next.
			if(priced)
				part++;

			this.orderType = lineParts[part];
		}

		/// <summary>
		/// Parses the TradeStation2000i alert
		/// </summary>
		/// <param name="line"></param>
		public void ParseTS2000Order(string line)
		{
			// Only the action and quantity are read, and later parts are ignored. COVER is not
			// translated here.
			string[] lineParts = line.ToUpper(CultureInfo.InvariantCulture).Trim().Split(Convert.ToChar(" ", CultureInfo.InvariantCulture));

			int part = 0;

			foreach(string linePart in lineParts)
			{
				part++;
				switch(part)
				{
					case 1:
						this.actionType = linePart;
						break;
					case 2:
						try
						{
							this.qty = Math.Abs(Convert.ToInt32(linePart, CultureInfo.InvariantCulture))*qtyMultiplier;
						}
						catch
						{
							this.invoker.Invoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Order, "TradeStation2000i error: invalid quantity: " + linePart, null)});
						}
						break;
				}
			}
		}

		/// <summary>
		/// The security symbol
		/// </summary>
		public string Symbol
		{
			get { return this.symbol; }
			set { this.symbol = value; }
		}

		/// <summary>
		/// The security exchange
		/// </summary>
		public string Exchange
		{
			get { return this.exchange; }
			set { this.exchange = value; }
		}

		/// <summary>
		/// Returns a comma delim order string for the current TSOrder
		/// </summary>
		/// <returns></returns>
		public string OrderString()
		{			
			// Fields have a fixed order: thirteen comma-separated values with TIF always Day and
			// Ref and Date empty. No value is quoted, so a comma inside one shifts every later
			// column.
			StringBuilder sb = new StringBuilder(200);
			string delimiter = ",";
			sb.Append("Place"); sb.Append(delimiter); // Action
			sb.Append(this.account); sb.Append(delimiter); // Account
			sb.Append(this.symbol); sb.Append(delimiter); // Symbol
			sb.Append(this.exchange); sb.Append(delimiter); // Exchange
			sb.Append(this.actionType); sb.Append(delimiter); // Action Type
			sb.Append(this.qty); sb.Append(delimiter); //Quantity
			sb.Append(this.orderType); sb.Append(delimiter); // Order Type
			// Invariant culture keeps '.' as the decimal point, for example "12.5". A locale comma
			// would add a column.
			sb.Append(this.stop.ToString(CultureInfo.InvariantCulture)); sb.Append(delimiter); // Stop
			sb.Append(this.limit.ToString(CultureInfo.InvariantCulture)); sb.Append(delimiter); // limit price
			sb.Append("Day"); sb.Append(delimiter); // TIF
			sb.Append(""); sb.Append(delimiter); // Ref
			sb.Append(this.system); sb.Append(delimiter); // Signal
			sb.Append(""); // Date
			return sb.ToString();
		}

		/// <summary>
		/// Quantity of shares to be ordered
		/// </summary>
		public int Qty
		{
			get { return this.qty; }
			set { this.qty = value; }
		}

		/// <summary>
		/// Stop price, if any, of the order
		/// </summary>
		public double Stop
		{
			get { return this.stop; }
			set { this.stop = value; }
		}

		/// <summary>
		/// Limit price, if any, at which to execute the order
		/// </summary>
		public double Limit
		{
			get { return this.limit; }
			set { this.limit = value; }
		}

		/// <summary>
		/// The identifier associated with a group of one or more orders executed on
		/// the same security
		/// @PN in TradeStation 2000i
		/// </summary>
		public string PositionId
		{
			get { return this.positionId; }
			set { this.positionId = value; }
		}

		/// <summary>
		/// The account holding the security
		/// </summary>
		public string Account
		{
			get { return this.account; }
			set { this.account = value; }
		}

		/// <summary>
		/// The signal indicating the action type (BUY, SELL etc)
		/// </summary>
		public string Signal
		{
			get { return this.signal; }
			set { this.signal = value; }
		}

		/// <summary>
		/// The system or strategy identifier which can be used to make
		/// position flat for a given system without affecting orders from
		/// other systems
		/// </summary>
		public string System
		{
			get { return this.system; }
			set { this.system = value; }
		}

		/// <summary>
		/// Any comments regarding the order
		/// </summary>
		public string Comment
		{
			get { return this.comment; }
			set { this.comment = value; }
		}

		/// <summary>
		/// The Oder type, e.g. MARKET, LIMIT, STOP, etc
		/// </summary>
		public string OrderType
		{
			get { return this.orderType; }
			set { this.orderType = value; }
		}

		/// <summary>
		/// The order ActionType e.g. BUY, NEW SHORT, BUY TO COVER, etc
		/// </summary>
		public string ActionType
		{
			get { return this.actionType; }
			set { this.actionType = value; }
		}

		/// <summary>
		/// Time the order arrived from TS
		/// </summary>
		public DateTime Time
		{
			get { return this.time; }
			set { this.time = value; }
		}

		/// <summary>
		/// The Id number that TradeStation uses as an ordering id
		/// </summary>
		public int FillId
		{
			get { return this.fillID; }
			set { this.fillID = value; }
		}
	}
}
