namespace PelneRio
{
	/// <summary>
	/// Internal commands to issue to PlatformBroker send methods
	/// </summary>
	public enum CommandTypeId
	{
		/// <summary>
		/// no command
		/// </summary>
		None = 1,
		/// <summary>
		/// Broker command to cancel an open order
		/// </summary>
		Cancel = 2,
		/// <summary>
		/// Broker command to modify attributes of an open order
		/// </summary>
		Change = 3,
		/// <summary>
		/// Broker command to submit a new order
		/// </summary>
		Place = 4,
		/// <summary>
		/// Broker command to close the entire position of the given symbol
		/// </summary>
		CloseAll = 5,
		/// <summary>
		/// Broker command to cancel all open orders
		/// </summary>
		CancelAll = 6,
		/// <summary>
		/// Broker command to watch for the given symbol to close, then
		/// send the order
		/// </summary>
		SendOnClose = 7}
	;
}
