using System.Windows.Forms;
using Order = TradeMagic.Cbi.Order;

namespace PelneRio
{
		public enum TSOrderOption 
		{
			None,
			Filled,
			Active,
			Canceled
		}
}
