namespace PelneRio
{
	/// <summary>
	/// Used when saving orders, accounts and execution data to a text file
	/// </summary>
	public enum FileType
	{
		/// <summary>
		/// All supported output formats
		/// </summary>
		All = 1,
		/// <summary>
		/// Account Net Liquidity, Cash balance, Total position value, Unrealized and realized PnL
		/// </summary>
		Accounts = 2,
		/// <summary>
		/// Account Net Liquidity, Cash balance, Total position value, Unrealized and realized PnL
		/// </summary>
		Statistics = 3,
		/// <summary>
		/// Order and pending order data including order quantity, current position,
		/// limit or stop price, time, filled commission, fees, and price, account name
		/// </summary>
		Orders = 4,
		/// <summary>
		/// Detailed data about current account positions including quantity, account name,
		/// commission, fees, and times
		/// </summary>
		Positions = 5,
		/// <summary>
		/// Detailed data about individual order fills including quantity, account name,
		/// commission, fees, time, and price
		/// </summary>
		Executions = 6,
		/// <summary>
		/// Invalid order details
		/// </summary>
		InvalidOrders = 7}
	// No member is 0, so a default FileType value matches none of these names, not even All.
	// Casting an unchecked int gives the same result.
	;
}
