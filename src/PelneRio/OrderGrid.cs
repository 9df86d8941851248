namespace PelneRio
{
	/// <summary>
	/// Choices for the OrdersGrid
	/// </summary>
	public enum OrderGrid
	{
		/// <summary>
		/// Open order user interface
		/// </summary>
		Open = 0,
		/// <summary>
		/// TradeMagic rejected the order
		/// </summary>
		Rejected = 1,
		/// <summary>
		/// The order was cancelled
		/// </summary>
		Cancelled = 2}
	// Open is 0, the default for an unset OrderGrid.
	;
}
