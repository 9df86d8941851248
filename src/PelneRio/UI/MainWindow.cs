/*
 * Runs a Windows Forms window that creates one Connection and one SynchronizeInvoke and hands both
 * to the file writer, the order handler and each order source. It connects using Globals.Settings,
 * always starts the order handler, and starts the optional sources only when their settings are
 * on. Messages and errors arrive through static Globals events and are appended to the message
 * list, while queue and pending-order events add or remove entries in the two bottom lists. On
 * close it stops the sources, disconnects and unsubscribes from Globals.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using TradeMagic.Cbi;

namespace PelneRio.UI
{
	/// <summary>
	/// The main window: connects to the broker, starts the order sources and shows what they report.
	/// </summary>
	public class MainWindow : Form
	{
		private ListBox messages = new ListBox();
		private ListBox queuedOrders = new ListBox();
		private ListBox pendingOrders = new ListBox();
		private SynchronizeInvoke synchronizeInvoke;
		private Connection connection;
		private FileWriter fileWriter;
		private OrderHandler orderHandler;
		private FileWatcher fileWatcher;
		private Collective2 collective2;
		private TradeStation8 tradeStation8;
		private TradeStation2000 tradeStation2000;

		/// <summary>
		/// Creates the window and sets the program going.
		/// </summary>
		public MainWindow()
		{
			this.Text = "PelneRio";
			this.Width = 800;
			this.Height = 600;
			pendingOrders.Dock = DockStyle.Bottom;
			queuedOrders.Dock = DockStyle.Bottom;
			messages.Dock = DockStyle.Fill;
			this.Controls.Add(messages);
			this.Controls.Add(queuedOrders);
			this.Controls.Add(pendingOrders);

			// Globals events are static, so these handlers are removed in OnClosed; otherwise the
			// static events would keep this window referenced after it closes.
			Globals.Error += new ErrorEventHandler(Globals_Error);
			Globals.Connection += new ConnectionEventHandler(Globals_Connection);
			Globals.OrderQueue += new OrderQueueEventHandler(Globals_OrderQueue);
			Globals.PendingOrders += new PendingOrdersEventHandler(Globals_PendingOrders);

			synchronizeInvoke = new SynchronizeInvoke();
			connection = new Connection();
			// This is subscribed before Connect is called, so status changes raised during
			// connecting reach this handler.
			connection.ConnectionStatus += new ConnectionStatusEventHandler(connection_ConnectionStatus);
			fileWriter = new FileWriter(connection, synchronizeInvoke);
			orderHandler = new OrderHandler(connection, synchronizeInvoke);
			fileWatcher = new FileWatcher(connection, synchronizeInvoke);
			collective2 = new Collective2(connection, synchronizeInvoke);
			tradeStation8 = new TradeStation8(connection, synchronizeInvoke);
			tradeStation2000 = new TradeStation2000(connection, synchronizeInvoke);

			// Connect runs before any order source is started.
			connection.Connect(Globals.Settings.LoginBroker, Globals.Settings.LoginMode);
			orderHandler.SpinUp();
			if (Globals.Settings.AcceptTextFileOrders)
				fileWatcher.SpinUp();
			if (Globals.Settings.Collective2Enabled)
				collective2.Login();
			if (Globals.Settings.TradeStation8)
				tradeStation8.Start();
			if (Globals.Settings.TradeStation2000)
				tradeStation2000.Start();
		}

		/// <summary>
		/// Stops everything and disconnects.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			// Sources are stopped before Disconnect, the reverse of start-up.
			orderHandler.SpinDown();
			fileWatcher.SpinDown();
			if (collective2.LoggedIn)
				collective2.Logoff();
			tradeStation8.Stop();
			tradeStation2000.Stop();
			connection.Disconnect();

			// Removing a newly created delegate works because delegate equality compares target
			// and method.
			Globals.Error -= new ErrorEventHandler(Globals_Error);
			Globals.Connection -= new ConnectionEventHandler(Globals_Connection);
			Globals.OrderQueue -= new OrderQueueEventHandler(Globals_OrderQueue);
			Globals.PendingOrders -= new PendingOrdersEventHandler(Globals_PendingOrders);
			base.OnClosed(e);
		}

		private void connection_ConnectionStatus(object sender, ConnectionStatusEventArgs e)
		{
			// The status is passed through synchronizeInvoke.AsyncInvoke with
			// Globals.connectionDelegate rather than added to messages here. Every Connected
			// status, including a reconnect, runs fileWriter.RefreshAll again.
			synchronizeInvoke.AsyncInvoke(Globals.connectionDelegate, new object[] { new ConnectionEventArgs(this, "Connection: " + e.ConnectionStatusId.ToString()) });
			if (e.ConnectionStatusId == ConnectionStatusId.Connected)
				fileWriter.RefreshAll();
		}

		private void Globals_Error(object sender, ErrorEventArgs e)
		{
			// Order details are appended only when the order token is non-empty; an empty token
			// leaves just "time code: message".
			messages.Items.Add(DateTime.Now.ToString(CultureInfo.CurrentCulture) + " " + e.ErrorCode.ToString() + ": " + e.Message
				+ (e.Order.Token.Length > 0 ? " (" + e.Order.ToString() + ")" : string.Empty));
		}

		private void Globals_Connection(object sender, ConnectionEventArgs e)
		{
			messages.Items.Add(DateTime.Now.ToString(CultureInfo.CurrentCulture) + " " + e.Message);
		}

		private void Globals_OrderQueue(object sender, OrderQueueEventArgs e)
		{
			// Any action other than Add removes the order.
			if (e.Action == QueueAction.Add)
				queuedOrders.Items.Add(e.Order);
			else
				queuedOrders.Items.Remove(e.Order);
		}

		private void Globals_PendingOrders(object sender, PendingOrdersEventArgs e)
		{
			if (e.Action == QueueAction.Add)
				pendingOrders.Items.Add(e.Order);
			else
				pendingOrders.Items.Remove(e.Order);
		}
	}
}
