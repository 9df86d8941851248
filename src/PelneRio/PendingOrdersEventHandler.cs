namespace PelneRio
{
	/// <summary>
	/// PendingOrders delegate
	/// </summary>
	public delegate void PendingOrdersEventHandler(object sender, PendingOrdersEventArgs e);
}
