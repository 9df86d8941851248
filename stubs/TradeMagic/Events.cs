// Stand-in for the TradeMagic broker library (TradeMagic.Cbi), written from PelneRio's calls.
// What the connection and its accounts report.
using System;

namespace TradeMagic.Cbi
{
	public delegate void ConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs e);
	public delegate void AccountEventHandler(object sender, AccountEventArgs e);
	public delegate void AccountUpdateEventHandler(object sender, AccountUpdateEventArgs e);
	public delegate void OrderStatusEventHandler(object sender, OrderStatusEventArgs e);
	public delegate void ExecutionUpdateEventHandler(object sender, ExecutionUpdateEventArgs e);
	public delegate void PositionUpdateEventHandler(object sender, PositionUpdateEventArgs e);

	public class ConnectionStatusEventArgs : EventArgs
	{
		private ConnectionStatusId connectionStatusId;
		internal ConnectionStatusEventArgs(ConnectionStatusId connectionStatusId) { this.connectionStatusId = connectionStatusId; }
		public ConnectionStatusId ConnectionStatusId { get { return connectionStatusId; } }
	}

	public class AccountEventArgs : EventArgs
	{
		private Account account;
		internal AccountEventArgs(Account account) { this.account = account; }
		public Account Account { get { return account; } }
	}

	public class AccountUpdateEventArgs : AccountEventArgs
	{
		internal AccountUpdateEventArgs(Account account) : base(account) {}
	}

	public class PositionUpdateEventArgs : AccountEventArgs
	{
		private Position position;
		internal PositionUpdateEventArgs(Account account, Position position) : base(account) { this.position = position; }
		public Position Position { get { return position; } }
	}

	public class OrderStatusEventArgs : EventArgs
	{
		private Order order;
		private OrderState orderState;
		private DateTime time = DateTime.Now;
		private int quantity;
		private double limitPrice, stopPrice;

		internal OrderStatusEventArgs(Order order)
		{
			this.order = order;
			orderState = order.OrderState;
			quantity = order.Quantity;
			limitPrice = order.LimitPrice;
			stopPrice = order.StopPrice;
		}

		public Order Order { get { return order; } }
		public OrderState OrderState { get { return orderState; } }
		/// <summary>
		/// This stub always reports NoError and an empty native error, even for a rejected order,
		/// while the library passes on the error the broker gives for the order.
		/// </summary>
		public ErrorCode Error { get { return ErrorCode.NoError; } }
		public string NativeError { get { return string.Empty; } }
		public DateTime Time { get { return time; } }
		public string OrderId { get { return order.OrderId; } }
		public int Quantity { get { return quantity; } }
		public double LimitPrice { get { return limitPrice; } }
		public double StopPrice { get { return stopPrice; } }
	}

	public class ExecutionUpdateEventArgs : AccountEventArgs
	{
		private Execution execution;
		internal ExecutionUpdateEventArgs(Execution execution) : base(execution.Account) { this.execution = execution; }
		public Execution Execution { get { return execution; } }
		public string ExecutionId { get { return execution.Id; } }
		public DateTime Time { get { return execution.Time; } }
		public string OrderId { get { return execution.OrderId; } }
		public Symbol Symbol { get { return execution.Symbol; } }
		public MarketPosition MarketPosition { get { return execution.MarketPosition; } }
		public int Quantity { get { return execution.Quantity; } }
		public double AvgPrice { get { return execution.AvgPrice; } }
	}
}
