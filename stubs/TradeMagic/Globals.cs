// Stand-in for the TradeMagic broker library (TradeMagic.Cbi), written from PelneRio's calls.
using System;
using System.Collections;

namespace TradeMagic.Cbi
{
	/// <summary>
	/// The library's settings, set by the program at its start.
	/// </summary>
	public class Globals
	{
		public static string InstallDir = string.Empty;
		public static string AppId = string.Empty;
		public static string VendorCode = string.Empty;
		public static readonly DateTime MaxDate = DateTime.MaxValue;
		public static readonly OrderDatabase DB = new OrderDatabase();
	}

	/// <summary>
	/// The orders that have been changed, by token.
	/// </summary>
	public class OrderDatabase
	{
		private Hashtable orders = Hashtable.Synchronized(new Hashtable());

		/// <summary>
		/// Stores the order as it is now.
		/// </summary>
		public void Update(Order order, bool newOrder)
		{
			orders[order.Token] = order;
		}
	}
}
