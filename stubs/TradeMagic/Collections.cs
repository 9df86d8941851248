// Stand-in for the TradeMagic broker library (TradeMagic.Cbi), written from PelneRio's calls.
// The lists of an account's objects. Callers lock them; the stand-in changes them under the same lock,
// and a foreach walks a copy, so that an order sent inside it may change the list.
using System;
using System.Collections;

namespace TradeMagic.Cbi
{
	/// <summary>
	/// A list of one sort of object.
	/// </summary>
	public class ItemCollection<T> : IEnumerable
	{
		protected ArrayList items = new ArrayList();

		public int Count
		{
			get { lock (this) { return items.Count; } }
		}

		public void CopyTo(T[] array, int index)
		{
			lock (this)
			{
				items.CopyTo(0, array, index, Math.Min(items.Count, array.Length - index));
			}
		}

		public IEnumerator GetEnumerator()
		{
			lock (this)
			{
				return new ArrayList(items).GetEnumerator();
			}
		}

		internal void Add(T item)
		{
			lock (this)
			{
				items.Add(item);
			}
		}

		internal void Remove(T item)
		{
			lock (this)
			{
				items.Remove(item);
			}
		}
	}

	public class AccountCollection : ItemCollection<Account>
	{
		public event AccountEventHandler Account;

		public Account FindByName(string name)
		{
			foreach (Account account in this)
			{
				if (account.Name == name)
				{
					return account;
				}
			}
			return null;
		}

		internal new void Add(Account account)
		{
			base.Add(account);
			if (Account != null)
			{
				Account(this, new AccountEventArgs(account));
			}
		}
	}

	public class OrderCollection : ItemCollection<Order>
	{
		public Order FindByToken(string token)
		{
			foreach (Order order in this)
			{
				if (order.Token == token)
				{
					return order;
				}
			}
			return null;
		}

		public Order FindByOrderId(string orderId)
		{
			foreach (Order order in this)
			{
				if (order.OrderId == orderId)
				{
					return order;
				}
			}
			return null;
		}
	}

	public class PositionCollection : ItemCollection<Position>
	{
		public Position FindBySymbol(Symbol symbol)
		{
			foreach (Position position in this)
			{
				if (position.Symbol == symbol)
				{
					return position;
				}
			}
			return null;
		}
	}

	public class ExecutionCollection : ItemCollection<Execution>
	{
	}
}
