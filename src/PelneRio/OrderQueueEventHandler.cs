namespace PelneRio
{
	/// <summary>
	/// OrderQueueEvent delegate
	/// </summary>
	public delegate void OrderQueueEventHandler(object sender, OrderQueueEventArgs e);
}
