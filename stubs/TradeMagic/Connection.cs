// Stand-in for the TradeMagic broker library (TradeMagic.Cbi), written from PelneRio's calls.
// A simulated broker connection: no real broker is reached.
using System;
using System.Collections;
using System.Globalization;

namespace TradeMagic.Cbi
{
	public enum ConnectionStatusId { Disconnected, Connecting, Authenticated, Synchronizing, Simulation, Connected }

	/// <summary>
	/// The connection's options: the broker it speaks to.
	/// </summary>
	public class Options
	{
		private ProviderType provider;
		internal Options(ProviderType provider) { this.provider = provider; }
		public ProviderType Provider { get { return provider; } }
	}

	/// <summary>
	/// Interactive Brokers' options.
	/// </summary>
	public class IBOptions : Options
	{
		internal IBOptions(ProviderType provider) : base(provider) {}
		public CurrencyId BaseCurrency { get { return CurrencyId.USDollar; } }
	}

	/// <summary>
	/// A connection to a broker, here always in simulation.
	/// </summary>
	public class Connection
	{
		private ConnectionStatusId connectionStatusId = ConnectionStatusId.Disconnected;
		private AccountCollection accounts = new AccountCollection();
		private Options options = new Options(ProviderType.All[ProviderTypeId.None]);
		private Hashtable symbols = new Hashtable();

		public event ConnectionStatusEventHandler ConnectionStatus;

		public ConnectionStatusId ConnectionStatusId { get { return connectionStatusId; } }
		public AccountCollection Accounts { get { return accounts; } }
		public Options Options { get { return options; } }
		public KindDictionary<Exchange> Exchanges { get { return Exchange.All; } }
		public KindDictionary<ActionType> ActionTypes { get { return ActionType.All; } }
		public KindDictionary<OrderType> OrderTypes { get { return OrderType.All; } }
		public KindDictionary<TimeInForce> TimeInForce { get { return TradeMagic.Cbi.TimeInForce.All; } }
		public KindDictionary<OrderState> OrderStates { get { return OrderState.All; } }
		public KindDictionary<AccountItemType> AccountItemTypes { get { return AccountItemType.All; } }

		/// <summary>
		/// Connects in simulation to the broker of that name, with one simulation account, Sim101.
		/// </summary>
		public void Connect(string providerName, string modeName)
		{
			ProviderType provider = ProviderType.All[ProviderTypeId.None];
			foreach (ProviderType type in ProviderType.All.Values)
			{
				if (type.Name == providerName)
				{
					provider = type;
				}
			}
			options = provider.Id == ProviderTypeId.InteractiveBrokers ? new IBOptions(provider) : new Options(provider);
			SetStatus(ConnectionStatusId.Connecting);
			SetStatus(ConnectionStatusId.Authenticated);
			if (accounts.FindByName("Sim101") == null)
			{
				accounts.Add(new Account(this, "Sim101"));
			}
			SetStatus(ConnectionStatusId.Connected);
		}

		/// <summary>
		/// Ends the connection.
		/// </summary>
		public void Disconnect()
		{
			SetStatus(ConnectionStatusId.Disconnected);
		}

		/// <summary>
		/// The symbol named "NAME EXCHANGE"; null when the exchange is not one the connection holds.
		/// </summary>
		public Symbol GetSymbolByName(string name)
		{
			int space = name.Trim().LastIndexOf(' ');
			if (space < 1)
			{
				return null;
			}
			foreach (Exchange exchange in Exchange.All.Values)
			{
				if (string.Compare(exchange.Name, name.Trim().Substring(space + 1), true, CultureInfo.InvariantCulture) == 0)
				{
					return FindSymbol(name.Trim().Substring(0, space), exchange);
				}
			}
			return null;
		}

		/// <summary>
		/// The symbol of a stock, or of a future or option of that expiry (and strike and right).
		/// </summary>
		public Symbol GetSymbol(string name, DateTime expiry, SymbolType symbolType, Exchange exchange, double strike, RightId right, LookupPolicyId lookupPolicy)
		{
			if (symbolType.Id != SymbolTypeId.Stock && expiry != Globals.MaxDate)
			{
				name = name + " " + expiry.ToString("MM-yy", CultureInfo.InvariantCulture);
			}
			if (symbolType.Id == SymbolTypeId.Option)
			{
				name = name + " " + right.ToString() + strike.ToString(CultureInfo.InvariantCulture);
			}
			return FindSymbol(name, exchange);
		}

		private Symbol FindSymbol(string name, Exchange exchange)
		{
			string key = name.ToUpper(CultureInfo.InvariantCulture) + " " + exchange.Name;
			lock (symbols)
			{
				if (symbols[key] == null)
				{
					symbols[key] = new Symbol(this, name.ToUpper(CultureInfo.InvariantCulture), exchange);
				}
				return (Symbol)symbols[key];
			}
		}

		private void SetStatus(ConnectionStatusId status)
		{
			connectionStatusId = status;
			if (ConnectionStatus != null)
			{
				ConnectionStatus(this, new ConnectionStatusEventArgs(status));
			}
		}
	}
}
