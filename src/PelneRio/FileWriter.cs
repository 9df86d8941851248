/*
 * Mirrors a trading connection's accounts, statistics, positions, orders, executions and order
 * errors into CSV files in the configured watch folder. The constructor clears old CSV files and
 * then subscribes to new accounts, connection status and global errors. Each new account gets its
 * own event handlers and a first full set of files. Most files are rewritten whole on each change,
 * while single executions and order errors are appended as one line. Every write goes through
 * AppendToFile, which builds the path from the file type and account and makes writers on this
 * instance wait for each other.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;
using TradeMagic.Cbi;

namespace PelneRio
{
	public class FileWriter
	{
		/// <summary>
		/// Carries one write request into AppendToFile: the target file type, the owning account
		/// (null for the shared Accounts and InvalidOrders files), the text, and whether to replace
		/// the file or append to it.
		/// </summary>
		private class FileParams
		{
			private string text;
			private bool overWrite;
			private FileType fileType;
			private Account account;
			/// <summary>
			/// Counts failed IO attempts. AppendToFile raises it before each recursive retry and
			/// stops retrying once it reaches 5.
			/// </summary>
			private int retries = 0;
			
			public FileParams(FileType fileType, Account account, string text, bool overWrite)
			{
				this.fileType = fileType;
				this.text = text;
				this.overWrite = overWrite;
				this.account = account;
			}

			public string Text
			{
				get { return text; }
			}

			public FileType FileType
			{
				get { return fileType; }
			}

			public bool OverWrite
			{
				get { return overWrite; }
			}

			public Account Account
			{
				get { return account; }
			}

			public int Retries
			{
				get { return retries; }
				set { retries = value; }
			}				
		}
		
		private SynchronizeInvoke synchronizeInvoke;
		private Connection connection = null;
		
		/// <summary>
		/// Order error events are kept in arrival order for the life of this writer, so RefreshAll
		/// can rebuild the whole InvalidOrders file. Each one is also appended to the file as it
		/// arrives.
		/// </summary>
		ArrayList invalidOrders = new ArrayList();
		
		/// <summary>
		/// Clears CSV files left in the watch folder before subscribing, so the files only reflect
		/// data written from here on. Per-account files appear as the connection adds accounts.
		/// </summary>
		public FileWriter(Connection connection, SynchronizeInvoke invoker)
		{
			this.connection = connection;
			synchronizeInvoke = invoker;
			DeleteFiles();

            connection.Accounts.Account += Accounts_Account;
            connection.ConnectionStatus += connection_ConnectionStatus;
            Globals.Error += Globals_Error;
		}

		private void account_Execution(object sender, ExecutionUpdateEventArgs e)
		{
			UpdateExecutions(e.Account, e.Execution);
		}

		private void account_AccountUpdate(object sender, AccountUpdateEventArgs e)
		{
			CreateStatisticsFile(e.Account);
		}

		/// <summary>
		/// Status changes that carry an error are ignored. Only error-free updates rewrite the
		/// orders file of the order's account.
		/// </summary>
		private void account_OrderStatus(object sender, OrderStatusEventArgs e)
		{
			if (e.Error != TradeMagic.Cbi.ErrorCode.NoError)
				return;
			
			CreateOrdersFile(e.Order.Account);
		}

		/// <summary>
		/// Rebuilds every file from scratch: it deletes all CSVs, then writes the account list, the
		/// invalid orders file from the kept errors, and the four per-account files. With no
		/// accounts it returns before deleting, so existing files stay as they are.
		/// </summary>
		public void RefreshAll()
		{
			if (connection.Accounts.Count == 0)
				return;
			
			DeleteFiles();
			
			// do the account file
			CreateAccountList();
			
		    CreateInvalidOrdersFile();
			
			// go thru our accounts updating the rest
			Account[] accounts = new Account[connection.Accounts.Count];
			connection.Accounts.CopyTo(accounts, 0);
			
			for (int i = 0; i < accounts.GetLength(0); i++)
			{	
				CreateStatisticsFile(accounts[i]);
				CreatePositionsFile(accounts[i]);
				CreateOrdersFile(accounts[i]);
				UpdateExecutions(accounts[i], null);
			}
		}

		private void account_PositionUpdate(object sender, PositionUpdateEventArgs e)
		{
			CreatePositionsFile(e.Account);
		}

		
		/// <summary>
		/// Synchronized locks on this instance, so writes from different event handlers do not
		/// interleave. The lock is reentrant, which lets the retry below call this method again
		/// while it still holds the lock.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void AppendToFile(object e)
		{
			FileParams fileParams = (FileParams)e;
			string fileName = string.Empty;
			StreamWriter sw = null;
			try
			{
				// Accounts and InvalidOrders are shared files named '<type>.csv'. Every other type
				// is per account and named '<account name>.<type>.csv'.
				if (fileParams.FileType == FileType.Accounts)
					fileName = Path.Combine(Globals.Settings.FileWatcherPath, fileParams.FileType.ToString(CultureInfo.InvariantCulture) + ".csv");  
				else if (fileParams.FileType == FileType.InvalidOrders)
					fileName = Path.Combine(Globals.Settings.FileWatcherPath, fileParams.FileType.ToString(CultureInfo.InvariantCulture) + ".csv");  
				else
					fileName = Path.Combine(Globals.Settings.FileWatcherPath, fileParams.Account.Name + "." + fileParams.FileType.ToString(CultureInfo.InvariantCulture) + ".csv");
				
				// OverWrite replaces the whole file. Otherwise the line is added at the end, and
				// the file is created if it does not exist.
				if (fileParams.OverWrite)
					sw = new StreamWriter(fileName, false);
				else 
					sw = new StreamWriter(fileName, true);
				
				// WriteLine ends every write with a newline, so a later append starts on its own
				// line.
				sw.WriteLine(fileParams.Text);
				sw.Flush();
				
				// Success is only traced after at least one retry, to show that an earlier failure
				// was recovered.
				if (fileParams.Retries > 0 && Globals.Settings.LogLevel > 2)
					Trace.WriteLine(fileParams.FileType.ToString(CultureInfo.InvariantCulture) + ".csv updated successfully");
			}
			catch (IOException ioe) 
			{ 
				// An IO failure is retried after a 200 ms pause. The counter goes 0, 1, up to 5,
				// so there are up to five retries before the critical error reports that the data
				// is out of sync.
				if (fileParams.Retries < 5)
				{
					if (Globals.Settings.LogLevel > 2)
						Trace.WriteLine("FileWriter.AppendToFile Error: Could not write to: " + fileParams.FileType.ToString(CultureInfo.InvariantCulture) + "\n" + 
                            ioe.Message + "\nRetrying..");
					
					Thread.Sleep(200);
					fileParams.Retries = fileParams.Retries + 1;
					this.AppendToFile(fileParams);
				}
				else
					Globals.SendErrorEvent(new ErrorEventArgs(this, ErrorCode.Critical, "FileWriter.AppendToFile Error: Could not write to: " + 
                        fileParams.FileType.ToString(CultureInfo.InvariantCulture) + " after " + 
                        fileParams.Retries.ToString(CultureInfo.CurrentCulture) + " tries.  The data will be out of sync.\n" + 
                        ioe.Message));
			}
			catch (Exception ex)
			{
				// Any other failure is reported once as critical and is not retried.
				Globals.SendErrorEvent(new ErrorEventArgs(this, ErrorCode.Critical, "FileWriter.AppendToFile Error: " + ex.Message + "  The file " + fileParams.FileType.ToString(CultureInfo.InvariantCulture) + " will not be processed."));
			}
			finally
			{
				// Closing releases the file handle even when the write failed, so a retry or a
				// later write can open the file.
				if (sw != null)
					sw.Close();
			}
		}
		
		/// <summary>
		/// Rewrites the account's orders file: a header, then one row per order except rejected
		/// ones.
		/// </summary>
		private void CreateOrdersFile(Account account)
		{	
			StringBuilder sb = new StringBuilder();		
			
			sb.Append("Time,Account,PelneRioId,OrderId,Symbol,Exchange,Action,Quantity,Filled,Order Type,Stop,Limit,Duration,OCA Group,Strategy,Avg Price,State");
			
			Order[] orders = new Order[account.Orders.Count];
			account.Orders.CopyTo(orders, 0);
			
			for (int i = 0; i < orders.GetLength(0); i++)
			{
                if (orders[i].OrderState.Id != OrderStateId.Rejected)
                {
                    // The header is already in the builder, so every order row is preceded by a
                    // newline.
                    if (sb.Length > 0)
                        sb.Append(Environment.NewLine);

                    sb.Append(this.OrderText(orders[i]));
                }
			}
			
			FileParams fileParams = new FileParams(FileType.Orders, account, sb.ToString(), true);
			AppendToFile(fileParams);
		}
		
		/// <summary>
		/// Rewrites the statistics file. AccountStats supplies a header and, when the account has
		/// data, one row.
		/// </summary>
		private void CreateStatisticsFile(Account account)
		{	
			FileParams fileParams = new FileParams(FileType.Statistics, account, AccountStats(account), true);
			AppendToFile(fileParams);
		}
		
		/// <summary>
		/// Rewrites the shared account list with one account name per line and no header. It runs
		/// from RefreshAll and when the connection reports Simulation status.
		/// </summary>
		private void CreateAccountList()
		{	
			StringBuilder sb = new StringBuilder();		
			
			Account[] accounts = new Account[connection.Accounts.Count];
			connection.Accounts.CopyTo(accounts, 0);
			
			for (int i = 0; i < accounts.GetLength(0); i++)
			{
				if (sb.Length > 0)
					sb.Append(Environment.NewLine);
                
				sb.Append(accounts[i].Name);
			}
			
			FileParams fileParams = new FileParams(FileType.Accounts, null, sb.ToString(), true);
			AppendToFile(fileParams);
		}
		
		/// <summary>
		/// Rewrites the account's positions file: a header, then one row per position.
		/// </summary>
		private void CreatePositionsFile(Account account)
		{	
			StringBuilder sb = new StringBuilder();		
			
			sb.Append("Account,Symbol,Exchange,Quantity,Avg Price");
			
			Position[] positions = new Position[account.Positions.Count];
			account.Positions.CopyTo(positions, 0);
			
			for (int i = 0; i < positions.GetLength(0); i++)
			{
				if (sb.Length > 0)
					sb.Append(Environment.NewLine);
                
				sb.Append(positions[i].Account.Name);
				sb.Append(",");
				sb.Append(positions[i].Symbol.FullName);
				sb.Append(",");
				sb.Append(positions[i].Symbol.Exchange.Name);
				sb.Append(",");
				// Any position that is not Long gets a leading minus. For example, a quantity of 3
				// that is not Long becomes '-3'.
				if (positions[i].MarketPosition.Id == MarketPositionId.Long)
					sb.Append(positions[i].Quantity.ToString(CultureInfo.InvariantCulture));
				else
					sb.Append("-" +(positions[i].Quantity.ToString(CultureInfo.InvariantCulture)));
				sb.Append(",");
				// Average price is rounded to 2 decimals, so 101.237 becomes '101.24'. Executions
				// and orders keep full precision.
				sb.Append(Math.Round(positions[i].AvgPrice, 2).ToString(CultureInfo.InvariantCulture));
			}
			
			FileParams fileParams = new FileParams(FileType.Positions, account, sb.ToString(), true);
			AppendToFile(fileParams);
		}
		
		/// <summary>
		/// With a null execution, rewrites the account's whole executions file with its header.
		/// With one execution, it appends just that row with no header, relying on the full rewrite
		/// done when the account appeared, or on RefreshAll, for the header.
		/// </summary>
		private void UpdateExecutions(Account account, Execution execution)
		{		
			StringBuilder sb = new StringBuilder();		
			FileParams fileParams;
			
			sb.Append("Time,Account,ExecutionId,OrderId,Symbol,Exchange,Quantity,Avg Price");
			
			if (execution == null)
			{
				// do the whole account
				Execution[] executions = new Execution[account.Executions.Count];
				account.Executions.CopyTo(executions, 0);
				
				for (int i = 0; i < executions.GetLength(0); i++)
				{
					if (sb.Length > 0)
						sb.Append(Environment.NewLine);
                    
					sb.Append(this.ExecutionText(executions[i]));
				}
			
				fileParams = new FileParams(FileType.Executions, account, sb.ToString(), true);
			}
			else
			{
				fileParams = new FileParams(FileType.Executions, account, ExecutionText(execution), false);
			}
						
			if (fileParams.Text.Length > 0)
				AppendToFile(fileParams);
		}
		
		/// <summary>
		/// Formats one execution as a CSV row matching the executions header. The sign of Quantity
		/// follows the same Long/other rule as positions.
		/// </summary>
		private string ExecutionText(Execution execution)
		{
			StringBuilder sb = new StringBuilder(8);
			
			sb.Append(execution.Time.ToString(CultureInfo.InvariantCulture));
			sb.Append(",");
			sb.Append(execution.Account.Name);
			sb.Append(",");
			sb.Append(execution.Id);
			sb.Append(",");
			sb.Append(execution.OrderId);
			sb.Append(",");
			sb.Append(execution.Symbol.FullName);
			sb.Append(",");
			sb.Append(execution.Symbol.Exchange.Name);
			sb.Append(",");
			if (execution.MarketPosition.Id == MarketPositionId.Long)
				sb.Append(execution.Quantity.ToString(CultureInfo.InvariantCulture));
			else
				sb.Append("-" + (execution.Quantity.ToString(CultureInfo.InvariantCulture)));
			sb.Append(",");
			sb.Append(execution.AvgPrice.ToString(CultureInfo.InvariantCulture));
			
			return sb.ToString();
		}
		
		/// <summary>
		/// Formats one order as a row matching the orders header. The Strategy column is the System
		/// element that XmlText parses from the order's CustomText. It is empty when that text is
		/// empty or is not such XML.
		/// </summary>
		private string OrderText(Order order)
		{
            const string delimiter = ",";
            StringBuilder sb = new StringBuilder();
            XmlText xmlText = new XmlText(order.CustomText);

            sb.Append(order.Time.ToString(CultureInfo.InvariantCulture) + delimiter);
            sb.Append(order.Account.Name + delimiter);
            sb.Append(order.Token + delimiter);
            sb.Append(order.OrderId + delimiter);
            sb.Append(order.Symbol.FullName + delimiter);
            sb.Append(order.Symbol.Exchange.Name + delimiter);
            sb.Append(order.Action.Name + delimiter);
            sb.Append(order.Quantity.ToString(CultureInfo.InvariantCulture) + delimiter);
            sb.Append(order.Filled.ToString(CultureInfo.InvariantCulture) + delimiter);
            sb.Append(order.OrderType.Name + delimiter);
            sb.Append(order.StopPrice.ToString(CultureInfo.InvariantCulture) + delimiter);
            sb.Append(order.LimitPrice.ToString(CultureInfo.InvariantCulture) + delimiter);
            sb.Append(order.TimeInForce.Name + delimiter);
            sb.Append(order.OcaGroup + delimiter);
            sb.Append(xmlText.SystemName + delimiter);
            sb.Append(order.AvgFillPrice.ToString(CultureInfo.InvariantCulture) + delimiter);
            sb.Append(order.OrderState.Name );

            return sb.ToString();	
		}
		
		/// <summary>
		/// Returns the header line and a newline and, when the account has been updated, one row of
		/// values. A null account, or a LastUpdate equal to MaxDate, yields only the header.
		/// </summary>
		private string AccountStats(Account account)
		{
			const string header = "Time,Account,Cash,Buying Power,Excess Equity,Net Liquidation,Realized Profit,Initial Margin,Initial Margin Overnight,Maintenance Margin,Maintenance Margin Overnight";

			StringBuilder sb = new StringBuilder();	
			Currency currency = null;
			AccountItemType accountItemType = null;
		
			sb.Append(header);
			sb.Append(Environment.NewLine);
			if (account == null || account.LastUpdate == TradeMagic.Cbi.Globals.MaxDate)
				return sb.ToString();
				
			// Values are read in the Interactive Brokers base currency for live IB accounts, and
			// in US dollars for simulation accounts and for any other provider.
			if (connection.Options.Provider.Id == ProviderTypeId.InteractiveBrokers && ! account.IsSimulation)
				currency = account.Currencies[((IBOptions)connection.Options).BaseCurrency];
			else
				currency = account.Currencies[CurrencyId.USDollar];
		
			sb.Append(account.LastUpdate.ToString(CultureInfo.InvariantCulture));
			sb.Append(",");
			sb.Append(account.Name);
			sb.Append(",");
			
			// Each column looks up its item type on the connection. When the connection does not
			// define that type, the column is written as 0, so the row always keeps the header's
			// eleven columns.
			accountItemType = connection.AccountItemTypes[AccountItemTypeId.CashBalance];
			sb.Append(accountItemType!=null?account.GetItem(accountItemType,currency).Value:0);
			
			sb.Append(",");
			accountItemType = connection.AccountItemTypes[AccountItemTypeId.BuyingPower];
			sb.Append(accountItemType!=null?account.GetItem(accountItemType,currency).Value:0);

			sb.Append(",");
			accountItemType = connection.AccountItemTypes[AccountItemTypeId.ExcessEquity];
			sb.Append(accountItemType!=null?account.GetItem(accountItemType,currency).Value:0);
			
			sb.Append(",");
			accountItemType = connection.AccountItemTypes[AccountItemTypeId.NetLiquidation];
			sb.Append(accountItemType!=null?account.GetItem(accountItemType,currency).Value:0);
			
			sb.Append(",");
			accountItemType = connection.AccountItemTypes[AccountItemTypeId.RealizedProfitLoss];
			sb.Append(accountItemType!=null?account.GetItem(accountItemType,currency).Value:0);
			
			sb.Append(",");
			accountItemType = connection.AccountItemTypes[AccountItemTypeId.InitialMargin];
			sb.Append(accountItemType!=null?account.GetItem(accountItemType,currency).Value:0);

			sb.Append(",");
			accountItemType = connection.AccountItemTypes[AccountItemTypeId.InitialMarginOvernight];
			sb.Append(accountItemType!=null?account.GetItem(accountItemType,currency).Value:0);

			sb.Append(",");
			accountItemType = connection.AccountItemTypes[AccountItemTypeId.MaintenanceMargin];
			sb.Append(accountItemType!=null?account.GetItem(accountItemType,currency).Value:0);
			
			sb.Append(",");
			accountItemType = connection.AccountItemTypes[AccountItemTypeId.MaintenanceMarginOvernight];
			sb.Append(accountItemType!=null?account.GetItem(accountItemType,currency).Value:0);
			
			return sb.ToString();
		}
		
		/// <summary>
		/// Formats an order error as a row matching the invalid orders header. The time is when
		/// this row is built, not a time taken from the order, and the error message fills the last
		/// column.
		/// </summary>
		private string InvalidOrderText(ErrorEventArgs e)
		{
            const string delimiter = ",";
            StringBuilder sb = new StringBuilder();	

            sb.Append(DateTime.Now.ToString(CultureInfo.InvariantCulture) + delimiter);
            sb.Append(e.Order.Account + delimiter);
            sb.Append(e.Order.Token + delimiter);
            sb.Append(e.Order.CommandType + delimiter);
            sb.Append(e.Order.Symbol + delimiter);
            sb.Append(e.Order.Exchange + delimiter);
            sb.Append(e.Order.ActionType + delimiter);
            sb.Append(e.Order.Qty + delimiter);
            sb.Append(e.Order.OrderType + delimiter);
            sb.Append(e.Order.Stop + delimiter);
            sb.Append(e.Order.Limit + delimiter);
            sb.Append(e.Order.TimeInForce + delimiter);
            sb.Append(e.Order.Oca + delimiter);
            sb.Append(e.Order.System + delimiter);
            sb.Append(e.Message);

            return sb.ToString();
		}

		/// <summary>
		/// Creates the watch folder if it is missing, otherwise deletes every *.csv file in it,
		/// including ones not written here. Failures are sent as critical error events and not
		/// thrown, so construction and RefreshAll carry on.
		/// </summary>
		private void DeleteFiles()
		{
			string  directoryPath = Globals.Settings.FileWatcherPath;
			
			try
			{
				if ( !Directory.Exists(directoryPath) )
				{
					Directory.CreateDirectory(directoryPath);
				}
				else
				{
					string[] files = Directory.GetFiles(directoryPath, "*.csv");
					foreach(string file in files)
					File.Delete(file);
				}
			}
			catch (IOException ioe)
			{
				Globals.SendErrorEvent(new ErrorEventArgs(this, ErrorCode.Critical, "Could not delete text files in " + directoryPath + " :  " + ioe.Message));
			}
			catch (Exception ex)
			{
				Globals.SendErrorEvent(new ErrorEventArgs(this, ErrorCode.Critical, "Error in DeleteFile: " + ex.Message));
			}
		}

		/// <summary>
		/// Runs for each account the connection adds. It hooks the four account events, then writes
		/// the account's first full set of files.
		/// </summary>
		private void Accounts_Account(object sender, AccountEventArgs e)
		{
            e.Account.Execution += account_Execution;
            e.Account.AccountUpdate += account_AccountUpdate;
            e.Account.OrderStatus += account_OrderStatus;
            e.Account.PositionUpdate += account_PositionUpdate;

			CreateStatisticsFile(e.Account);
			CreatePositionsFile(e.Account);
			CreateOrdersFile(e.Account);
			UpdateExecutions(e.Account, null);
		}

		/// <summary>
		/// Only the Simulation status writes the account list here. Other statuses leave it as it
		/// is.
		/// </summary>
		private void connection_ConnectionStatus(object sender, ConnectionStatusEventArgs e)
		{
			if (e.ConnectionStatusId == ConnectionStatusId.Simulation)
				CreateAccountList();
		}

		/// <summary>
		/// Rewrites the shared invalid orders file from the kept error events, header first.
		/// </summary>
		private void CreateInvalidOrdersFile()
		{
            StringBuilder sb = new StringBuilder();

            sb.Append("Time,Account,PelneRioId,Command,Symbol,Exchange,Action,Quantity,Order Type,Stop,Limit,Duration,OCA Group,Strategy,Message");

            object[] orders = new object[invalidOrders.Count];
            invalidOrders.CopyTo(orders);

            for (int i = 0; i < orders.GetLength(0); i++)
            {
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine);

                sb.Append(InvalidOrderText((ErrorEventArgs)orders[i]));
            }

            FileParams fileParams = new FileParams(FileType.InvalidOrders, null, sb.ToString(), true);
            AppendToFile(fileParams);
		}

		/// <summary>
		/// Keeps only order errors that carry an order. Each one is stored for later rebuilds and
		/// appended at once as one row with no header.
		/// </summary>
		private void Globals_Error(object sender, ErrorEventArgs e)
		{
			if (e.ErrorCode != ErrorCode.Order || e.Order == null)
				return;
				
			invalidOrders.Add(e);
			
			FileParams fileParams = new FileParams(FileType.InvalidOrders, null, InvalidOrderText(e), false); 
			AppendToFile(fileParams);
		}
	}
}
