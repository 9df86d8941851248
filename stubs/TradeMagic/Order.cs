// Stand-in for the TradeMagic broker library (TradeMagic.Cbi), written from PelneRio's calls.
using System;

namespace TradeMagic.Cbi
{
	/// <summary>
	/// An order of an account.
	/// </summary>
	public class Order
	{
		private Account account;
		private Symbol symbol;
		private ActionType action;
		private OrderType orderType;
		private TimeInForce timeInForce;
		private int quantity, filled;
		private double limitPrice, stopPrice, avgFillPrice;
		private string token, orderId, ocaGroup, customText;
		private OrderState orderState;
		private DateTime time = DateTime.Now;

		internal Order(Account account, Symbol symbol, ActionType action, OrderType orderType, TimeInForce timeInForce, int quantity,
			double limitPrice, double stopPrice, string token, OrderState orderState, string orderId, string ocaGroup, string customText)
		{
			this.account = account;
			this.symbol = symbol;
			this.action = action;
			this.orderType = orderType;
			this.timeInForce = timeInForce;
			this.quantity = quantity;
			this.limitPrice = limitPrice;
			this.stopPrice = stopPrice;
			this.token = token;
			this.orderState = orderState;
			this.orderId = orderId;
			this.ocaGroup = ocaGroup;
			this.customText = customText;
		}

		public Account Account { get { return account; } }
		public Symbol Symbol { get { return symbol; } }
		public ActionType Action { get { return action; } }
		public OrderType OrderType { get { return orderType; } }
		public TimeInForce TimeInForce { get { return timeInForce; } }
		public string Token { get { return token; } }
		public string OrderId { get { return orderId; } }
		public string OcaGroup { get { return ocaGroup; } }
		public OrderState OrderState { get { return orderState; } }
		public DateTime Time { get { return time; } }
		public int Filled { get { return filled; } }
		public double AvgFillPrice { get { return avgFillPrice; } }
		public int Quantity { get { return quantity; } set { quantity = value; } }
		public double LimitPrice { get { return limitPrice; } set { limitPrice = value; } }
		public double StopPrice { get { return stopPrice; } set { stopPrice = value; } }
		public string CustomText { get { return customText; } set { customText = value; } }

		/// <summary>
		/// Sends the order to the broker: it is accepted and works; a market order fills at once.
		/// </summary>
		public void Send()
		{
			SetState(OrderStateId.PendingSubmit);
			SetState(OrderStateId.Accepted);
			SetState(OrderStateId.Working);
			if (orderType.Id == OrderTypeId.Market)
			{
				// This stub fills the whole quantity at once, inside Send, at price 0. Through the
				// library, the broker reports the fill afterwards, at a market price.
				account.Fill(this, 0);
			}
		}

		/// <summary>
		/// Cancels the order.
		/// </summary>
		public void Cancel()
		{
			SetState(OrderStateId.PendingCancel);
			SetState(OrderStateId.Cancelled);
		}

		/// <summary>
		/// Sends the order's new quantity and prices.
		/// </summary>
		public void Change()
		{
			SetState(OrderStateId.PendingChange);
			SetState(OrderStateId.Working);
		}

		internal void SetFilled(int quantity, double price)
		{
			lock (account.Orders)
			{
				filled = quantity;
				avgFillPrice = price;
			}
			SetState(OrderStateId.Filled);
		}

		private void SetState(OrderStateId state)
		{
			lock (account.Orders)
			{
				orderState = OrderState.All[state];
			}
			account.SendOrderStatus(this);
		}
	}

	/// <summary>
	/// An account's position in one symbol.
	/// </summary>
	public class Position
	{
		private Account account;
		private Symbol symbol;
		private int quantity;
		private double avgPrice;

		internal Position(Account account, Symbol symbol)
		{
			this.account = account;
			this.symbol = symbol;
		}

		public Account Account { get { return account; } }
		public Symbol Symbol { get { return symbol; } }
		public int Quantity { get { return Math.Abs(quantity); } }
		public double AvgPrice { get { return avgPrice; } }
		public MarketPosition MarketPosition { get { return MarketPosition.All[quantity < 0 ? MarketPositionId.Short : MarketPositionId.Long]; } }

		/// <summary>
		/// Adds a fill (negative quantity for a sale); returns the profit or loss it realizes.
		/// </summary>
		internal double Add(int fill, double price)
		{
			int before = quantity;
			quantity += fill;
			if (before == 0 || Math.Sign(before) == Math.Sign(fill))
			{
				avgPrice = (avgPrice * Math.Abs(before) + price * Math.Abs(fill)) / Math.Abs(quantity);
				return 0;
			}
			double realized = Math.Min(Math.Abs(before), Math.Abs(fill)) * (price - avgPrice) * Math.Sign(before);
			if (Math.Sign(quantity) == -Math.Sign(before))
			{
				avgPrice = price;
			}
			return realized;
		}
	}

	/// <summary>
	/// A fill of an order.
	/// </summary>
	public class Execution
	{
		private string id, orderId;
		private DateTime time = DateTime.Now;
		private Account account;
		private Symbol symbol;
		private MarketPosition marketPosition;
		private int quantity;
		private double avgPrice;

		internal Execution(string id, Account account, string orderId, Symbol symbol, MarketPosition marketPosition, int quantity, double avgPrice)
		{
			this.id = id;
			this.account = account;
			this.orderId = orderId;
			this.symbol = symbol;
			this.marketPosition = marketPosition;
			this.quantity = quantity;
			this.avgPrice = avgPrice;
		}

		public string Id { get { return id; } }
		public DateTime Time { get { return time; } }
		public Account Account { get { return account; } }
		public string OrderId { get { return orderId; } }
		public Symbol Symbol { get { return symbol; } }
		public MarketPosition MarketPosition { get { return marketPosition; } }
		public int Quantity { get { return quantity; } }
		public double AvgPrice { get { return avgPrice; } }
	}

	/// <summary>
	/// A traded instrument on an exchange.
	/// </summary>
	public class Symbol
	{
		private Connection connection;
		private string fullName;
		private Exchange exchange;

		internal Symbol(Connection connection, string fullName, Exchange exchange)
		{
			this.connection = connection;
			this.fullName = fullName;
			this.exchange = exchange;
		}

		public string FullName { get { return fullName; } }
		public Exchange Exchange { get { return exchange; } }
		public Connection Connection { get { return connection; } }
	}
}
