// Stand-in for the TradeMagic broker library (TradeMagic.Cbi), written from PelneRio's calls.
// A simulation account: market orders fill at once at price 0 (there are no quotes here),
// other orders work until they are cancelled or changed.
using System;
using System.Collections;
using System.Threading;

namespace TradeMagic.Cbi
{
	/// <summary>
	/// An account's value of one item, such as its cash.
	/// </summary>
	public class AccountItem
	{
		private double value;
		internal AccountItem(double value) { this.value = value; }
		public double Value { get { return value; } }
	}

	/// <summary>
	/// A simulation account at the broker.
	/// </summary>
	public class Account
	{
		private static int lastId = 0;
		private Connection connection;
		private string name;
		private OrderCollection orders = new OrderCollection();
		private PositionCollection positions = new PositionCollection();
		private ExecutionCollection executions = new ExecutionCollection();
		private Hashtable items = Hashtable.Synchronized(new Hashtable());
		private DateTime lastUpdate = Globals.MaxDate;

		public event ExecutionUpdateEventHandler Execution;
		public event AccountUpdateEventHandler AccountUpdate;
		public event OrderStatusEventHandler OrderStatus;
		public event PositionUpdateEventHandler PositionUpdate;

		internal Account(Connection connection, string name)
		{
			this.connection = connection;
			this.name = name;
		}

		public string Name { get { return name; } }
		public Connection Connection { get { return connection; } }
		public OrderCollection Orders { get { return orders; } }
		public PositionCollection Positions { get { return positions; } }
		public ExecutionCollection Executions { get { return executions; } }
		public KindDictionary<Currency> Currencies { get { return Currency.All; } }
		public DateTime LastUpdate { get { return lastUpdate; } }
		public bool IsSimulation { get { return true; } }

		/// <summary>
		/// The account's value of that item; 0 for what the simulation does not keep.
		/// </summary>
		public AccountItem GetItem(AccountItemType accountItemType, Currency currency)
		{
			object value = items[accountItemType.Id];
			return new AccountItem(value == null ? 0 : (double)value);
		}

		/// <summary>
		/// Creates an order in this account, to be sent with Send.
		/// </summary>
		public Order CreateOrder(Symbol symbol, ActionTypeId action, OrderTypeId orderType, TimeInForceId timeInForce, int quantity,
			double limitPrice, double stopPrice, string token, OrderState orderState, string orderId, string ocaGroup, string customText, object tag)
		{
			if (orderId == null || orderId.Length == 0)
			{
				orderId = Interlocked.Increment(ref lastId).ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
			Order order = new Order(this, symbol, ActionType.All[action], OrderType.All[orderType], TradeMagic.Cbi.TimeInForce.All[timeInForce],
				quantity, limitPrice, stopPrice, token, orderState, orderId, ocaGroup == null ? string.Empty : ocaGroup, customText);
			orders.Add(order);
			return order;
		}

		internal void SendOrderStatus(Order order)
		{
			if (OrderStatus != null)
			{
				OrderStatus(this, new OrderStatusEventArgs(order));
			}
		}

		/// <summary>
		/// Fills the order: an execution, the position opened, grown, reduced or closed.
		/// </summary>
		internal void Fill(Order order, double price)
		{
			bool buy = order.Action.Id == ActionTypeId.Buy || order.Action.Id == ActionTypeId.BuyToCover;
			Position position;
			Execution execution;
			lock (positions)
			{
				position = positions.FindBySymbol(order.Symbol);
				if (position == null)
				{
					position = new Position(this, order.Symbol);
					positions.Add(position);
				}
				double realized = position.Add(buy ? order.Quantity : -order.Quantity, price);
				items[AccountItemTypeId.RealizedProfitLoss] = GetItem(AccountItemType.All[AccountItemTypeId.RealizedProfitLoss], null).Value + realized;
				if (position.Quantity == 0)
				{
					positions.Remove(position);
				}
			}
			execution = new Execution(Interlocked.Increment(ref lastId).ToString(System.Globalization.CultureInfo.InvariantCulture), this, order.OrderId,
				order.Symbol, MarketPosition.All[buy ? MarketPositionId.Long : MarketPositionId.Short], order.Quantity, price);
			executions.Add(execution);
			lastUpdate = DateTime.Now;
			order.SetFilled(order.Quantity, price);
			if (Execution != null)
			{
				Execution(this, new ExecutionUpdateEventArgs(execution));
			}
			if (PositionUpdate != null)
			{
				PositionUpdate(this, new PositionUpdateEventArgs(this, position));
			}
			if (AccountUpdate != null)
			{
				AccountUpdate(this, new AccountUpdateEventArgs(this));
			}
		}
	}
}
