namespace PelneRio
{
	/// <summary>
	/// Defines the service restriction imposed on orders processed
	/// by TradeStation's Strategy Trader service
	/// </summary>
	public enum TradeStationOrderOption
	{
		/// <summary>
		/// PelneRio will not process any orders
		/// </summary>
		None = 0,
		/// <summary>
		/// PelneRio will only process newly filled orders
		/// </summary>
		Filled = 1,
		/// <summary>
		/// PelneRio will process active (open) orders (filled or unfilled)
		/// </summary>
		Active = 2,
		/// <summary>
		/// PelneRio will only process cancelled orders
		/// </summary>
		Canceled = 3}
	// None is 0, so an unassigned option of this type defaults to processing no orders.
	;
}
