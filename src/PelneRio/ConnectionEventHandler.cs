using TradeMagic.Cbi;

namespace PelneRio
{
	/// <summary>
	/// ConnectionEvent delegate
	/// </summary>
	public delegate void ConnectionEventHandler(object sender, ConnectionEventArgs e);
}
