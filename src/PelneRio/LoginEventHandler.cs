using TradeMagic.Cbi;

namespace PelneRio
{
	/// <summary>
	/// LoginEvent delegate
	/// </summary>
	public delegate void LoginEventHandler(object sender, LoginEventArgs e);
}
