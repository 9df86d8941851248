using TradeMagic.Cbi;

namespace PelneRio
{
	/// <summary>
	/// ErrorEvent delegate
	/// </summary>
	public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
}
