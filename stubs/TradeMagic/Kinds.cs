// Stand-in for the TradeMagic broker library (TradeMagic.Cbi), written from PelneRio's calls.
// The kinds of values a connection offers, each with Id, Name and a static All.
using System;
using System.Collections;

namespace TradeMagic.Cbi
{
	public enum ActionTypeId { Buy, Sell, SellShort, BuyToCover }
	public enum OrderTypeId { Market, Limit, Stop, StopLimit }
	public enum TimeInForceId { Day, Gtc }
	public enum OrderStateId { Initialized, PendingSubmit, Accepted, Working, PartFilled, Filled, PendingChange, PendingCancel, Cancelled, Rejected }
	public enum ExchangeId { DefaultExchange, Globex, Nymex, ICECA, CBOT, LiffeUS }
	public enum SymbolTypeId { Stock, Future, Option }
	public enum AccountItemTypeId { CashBalance, BuyingPower, ExcessEquity, NetLiquidation, RealizedProfitLoss, InitialMargin, InitialMarginOvernight, MaintenanceMargin, MaintenanceMarginOvernight }
	public enum CurrencyId { USDollar }
	public enum ProviderTypeId { None, InteractiveBrokers }
	public enum ModeTypeId { Sim }
	public enum FeatureTypeId { CancelReplace }
	public enum MarketPositionId { Long, Short }
	public enum RightId { Unknown, Call, Put }
	public enum LookupPolicyId { BrokerFirst }
	/// <summary>
	/// Only NoError exists in this stub, whereas the library's ErrorCode also has codes for the
	/// errors a broker or an order can give.
	/// </summary>
	public enum ErrorCode { NoError }

	/// <summary>
	/// A kind of value: its id and its name.
	/// </summary>
	public class Kind
	{
		private object id;
		private string name;

		internal Kind(object id, string name)
		{
			this.id = id;
			this.name = name;
		}

		internal object KindId
		{
			get { return id; }
		}

		public string Name
		{
			get { return name; }
		}

		public override string ToString()
		{
			return name;
		}
	}

	/// <summary>
	/// The kinds of one sort, by id.
	/// </summary>
	public class KindDictionary<TKind> where TKind : Kind
	{
		private Hashtable table = new Hashtable();
		private ArrayList values = new ArrayList();

		internal KindDictionary(params TKind[] kinds)
		{
			foreach (TKind kind in kinds)
			{
				table[kind.KindId] = kind;
				values.Add(kind);
			}
		}

		public TKind this[object id]
		{
			get { return (TKind)table[id]; }
		}

		public ICollection Values
		{
			get { return values; }
		}
	}

	public class ActionType : Kind
	{
		public static readonly KindDictionary<ActionType> All = new KindDictionary<ActionType>(
			new ActionType(ActionTypeId.Buy, "Buy"), new ActionType(ActionTypeId.Sell, "Sell"),
			new ActionType(ActionTypeId.SellShort, "Sell Short"), new ActionType(ActionTypeId.BuyToCover, "Buy To Cover"));
		private ActionType(ActionTypeId id, string name) : base(id, name) {}
		public ActionTypeId Id { get { return (ActionTypeId)KindId; } }
	}

	public class OrderType : Kind
	{
		public static readonly KindDictionary<OrderType> All = new KindDictionary<OrderType>(
			new OrderType(OrderTypeId.Market, "Market"), new OrderType(OrderTypeId.Limit, "Limit"),
			new OrderType(OrderTypeId.Stop, "Stop"), new OrderType(OrderTypeId.StopLimit, "Stop Limit"));
		private OrderType(OrderTypeId id, string name) : base(id, name) {}
		public OrderTypeId Id { get { return (OrderTypeId)KindId; } }
	}

	public class TimeInForce : Kind
	{
		public static readonly KindDictionary<TimeInForce> All = new KindDictionary<TimeInForce>(
			new TimeInForce(TimeInForceId.Day, "Day"), new TimeInForce(TimeInForceId.Gtc, "GTC"));
		private TimeInForce(TimeInForceId id, string name) : base(id, name) {}
		public TimeInForceId Id { get { return (TimeInForceId)KindId; } }
	}

	public class OrderState : Kind
	{
		public static readonly KindDictionary<OrderState> All = new KindDictionary<OrderState>(
			new OrderState(OrderStateId.Initialized, "Initialized"), new OrderState(OrderStateId.PendingSubmit, "PendingSubmit"),
			new OrderState(OrderStateId.Accepted, "Accepted"), new OrderState(OrderStateId.Working, "Working"),
			new OrderState(OrderStateId.PartFilled, "PartFilled"), new OrderState(OrderStateId.Filled, "Filled"),
			new OrderState(OrderStateId.PendingChange, "PendingChange"), new OrderState(OrderStateId.PendingCancel, "PendingCancel"),
			new OrderState(OrderStateId.Cancelled, "Cancelled"), new OrderState(OrderStateId.Rejected, "Rejected"));
		private OrderState(OrderStateId id, string name) : base(id, name) {}
		public OrderStateId Id { get { return (OrderStateId)KindId; } }
	}

	public class Exchange : Kind
	{
		public static readonly KindDictionary<Exchange> All = new KindDictionary<Exchange>(
			new Exchange(ExchangeId.DefaultExchange, "Default"), new Exchange(ExchangeId.Globex, "Globex"),
			new Exchange(ExchangeId.Nymex, "Nymex"), new Exchange(ExchangeId.ICECA, "ICECA"),
			new Exchange(ExchangeId.CBOT, "CBOT"), new Exchange(ExchangeId.LiffeUS, "LiffeUS"));
		private Exchange(ExchangeId id, string name) : base(id, name) {}
		public ExchangeId Id { get { return (ExchangeId)KindId; } }
	}

	public class SymbolType : Kind
	{
		public static readonly KindDictionary<SymbolType> All = new KindDictionary<SymbolType>(
			new SymbolType(SymbolTypeId.Stock, "Stock"), new SymbolType(SymbolTypeId.Future, "Future"),
			new SymbolType(SymbolTypeId.Option, "Option"));
		private SymbolType(SymbolTypeId id, string name) : base(id, name) {}
		public SymbolTypeId Id { get { return (SymbolTypeId)KindId; } }
	}

	public class AccountItemType : Kind
	{
		public static readonly KindDictionary<AccountItemType> All = new KindDictionary<AccountItemType>(
			new AccountItemType(AccountItemTypeId.CashBalance, "Cash Balance"), new AccountItemType(AccountItemTypeId.BuyingPower, "Buying Power"),
			new AccountItemType(AccountItemTypeId.ExcessEquity, "Excess Equity"), new AccountItemType(AccountItemTypeId.NetLiquidation, "Net Liquidation"),
			new AccountItemType(AccountItemTypeId.RealizedProfitLoss, "Realized Profit Loss"), new AccountItemType(AccountItemTypeId.InitialMargin, "Initial Margin"),
			new AccountItemType(AccountItemTypeId.InitialMarginOvernight, "Initial Margin Overnight"),
			new AccountItemType(AccountItemTypeId.MaintenanceMargin, "Maintenance Margin"),
			new AccountItemType(AccountItemTypeId.MaintenanceMarginOvernight, "Maintenance Margin Overnight"));
		private AccountItemType(AccountItemTypeId id, string name) : base(id, name) {}
		public AccountItemTypeId Id { get { return (AccountItemTypeId)KindId; } }
	}

	public class Currency : Kind
	{
		public static readonly KindDictionary<Currency> All = new KindDictionary<Currency>(new Currency(CurrencyId.USDollar, "US Dollar", "$"));
		private string sign;
		private Currency(CurrencyId id, string name, string sign) : base(id, name) { this.sign = sign; }
		public CurrencyId Id { get { return (CurrencyId)KindId; } }
		public string Sign { get { return sign; } }
	}

	public class ProviderType : Kind
	{
		public static readonly KindDictionary<ProviderType> All = new KindDictionary<ProviderType>(
			new ProviderType(ProviderTypeId.None, "None"), new ProviderType(ProviderTypeId.InteractiveBrokers, "Interactive Brokers"));
		private ProviderType(ProviderTypeId id, string name) : base(id, name) {}
		public ProviderTypeId Id { get { return (ProviderTypeId)KindId; } }
	}

	public class ModeType : Kind
	{
		public static readonly KindDictionary<ModeType> All = new KindDictionary<ModeType>(new ModeType(ModeTypeId.Sim, "Simulation"));
		private ModeType(ModeTypeId id, string name) : base(id, name) {}
		public ModeTypeId Id { get { return (ModeTypeId)KindId; } }
	}

	public class FeatureType : Kind
	{
		public static readonly KindDictionary<FeatureType> All = new KindDictionary<FeatureType>(new FeatureType(FeatureTypeId.CancelReplace, "Cancel Replace"));
		private FeatureType(FeatureTypeId id, string name) : base(id, name) {}
		public FeatureTypeId Id { get { return (FeatureTypeId)KindId; } }
	}

	public class MarketPosition : Kind
	{
		public static readonly KindDictionary<MarketPosition> All = new KindDictionary<MarketPosition>(
			new MarketPosition(MarketPositionId.Long, "Long"), new MarketPosition(MarketPositionId.Short, "Short"));
		private MarketPosition(MarketPositionId id, string name) : base(id, name) {}
		public MarketPositionId Id { get { return (MarketPositionId)KindId; } }
	}
}
