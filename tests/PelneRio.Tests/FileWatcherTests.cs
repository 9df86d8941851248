/*
 * Drops comma-separated order lines through the fixture and checks what the program makes of them.
 * This covers orders placed, changed and cancelled by id, account-wide cancel and close, errors
 * for malformed lines, and the per-account CSV files. Each line has the command first, the account
 * second and the symbol third, with stop and limit in the eighth and ninth fields and the order id
 * in the eleventh.
 */
using System.IO;
using TradeMagic.Cbi;
using Xunit;

namespace PelneRio.Tests
{
	[Collection("Program")]
	public class FileWatcherTests
	{
		private ProgramFixture program;

		public FileWatcherTests(ProgramFixture program)
		{
			this.program = program;
			program.Defaults();
		}

		[Fact]
		public void LinesPlaceChangeAndCancelOrders()
		{
			// Change and Cancel find the earlier order by its id FW1. The cancel line leaves every
			// field empty except the command, the account and the id.
			string file = program.DropOrders("orders",
				"Place,Sim101,FWMARKET,Default,Buy,100,Market,,,Day",
				"Place,Sim101,FWLIMIT,Default,Buy,50,Limit,,25.5,GTC,FW1",
				"Change,Sim101,FWLIMIT,Default,Buy,70,Limit,,26,GTC,FW1",
				"Cancel,Sim101,,,,,,,,,FW1");

			OrderValidator market = program.ProcessedOrder("FWMARKET");
			Assert.Equal(OrderStateId.Filled, market.Order.OrderState.Id);
			Assert.Equal(100, market.Account.Positions.FindBySymbol(market.Order.Symbol).Quantity);
			// Assigned inside the wait so the asserts below see the cancelled order, which still
			// carries the changed quantity 70 and limit 26.
			Order limit = null;
			Assert.True(ProgramFixture.WaitFor(delegate
			{
				limit = market.Account.Orders.FindByOrderId("FW1");
				return limit != null && limit.OrderState.Id == OrderStateId.Cancelled;
			}));
			Assert.Equal(70, limit.Quantity);
			Assert.Equal(26, limit.LimitPrice);
			Assert.False(File.Exists(file));
		}

		[Fact]
		public void CancelAllAndCloseAllEmptyTheAccount()
		{
			// The short sale leaves a position and the stop buy stays working, so CancelAll has an
			// order to cancel and CloseAll a position to close.
			program.DropOrders("all",
				"Place,Sim101,FWSHORT,Default,Sell Short,30,Market,,,Day",
				"Place,Sim101,FWSTOP,Default,Buy,5,Stop,40,,Day,FW2",
				"CancelAll,Sim101",
				"CloseAll,Sim101");

			OrderValidator sellShort = program.ProcessedOrder("FWSHORT");
			Account account = sellShort.Account;
			Assert.True(ProgramFixture.WaitFor(delegate
			{
				return account.Orders.FindByOrderId("FW2").OrderState.Id == OrderStateId.Cancelled
					&& account.Positions.Count == 0;
			}));
		}

		[Fact]
		public void BadLinesGiveErrorsAndInvalidOrders()
		{
			// Each line breaks one rule: unknown account, no symbol, a limit order without a
			// limit, an unknown command, a fractional quantity, or text where the stop or limit
			// belongs.
			program.DropOrders("bad",
				"Place,NOSUCH,FWACCOUNT,Default,Buy,1,Market,,,Day",
				"Place,Sim101,,Default,Buy,1,Market,,,Day,FWNOSYMBOL",
				"Place,Sim101,FWNOLIMIT,Default,Buy,1,Limit,,,Day",
				"Launch,Sim101,FWCOMMAND,Default,Buy,1,Market,,,Day",
				"Place,Sim101,FWQUANTITY,Default,Buy,1.5,Market,,,Day",
				"Place,Sim101,FWSTOPTEXT,Default,Buy,1,Stop,x,,Day",
				"Place,Sim101,FWLIMITTEXT,Default,Buy,1,Limit,,y,Day");

			Assert.Equal("Invalid Account", program.ErrorFor("FWACCOUNT").Message);
			// The line without a symbol is looked up by its error text, not by its order id.
			Assert.Equal("Missing Symbol", program.ErrorFor("Missing Symbol").Message);
			Assert.Equal("Missing Limit", program.ErrorFor("FWNOLIMIT").Message);
			Assert.Equal("Invalid CommandType", program.ErrorFor("FWCOMMAND").Message);
			Assert.Equal("Invalid Quantity", program.ErrorFor("FWQUANTITY").Message);
			Assert.Equal("Invalid Stop", program.ErrorFor("FWSTOPTEXT").Message);
			Assert.Equal("Invalid Limit", program.ErrorFor("FWLIMITTEXT").Message);
			string invalidOrders = program.FileText("InvalidOrders.csv", "FWCOMMAND");
			Assert.Contains("FWACCOUNT", invalidOrders);
			Assert.Contains("Missing Limit", invalidOrders);
		}

		[Fact]
		public void CsvFilesFollowTheAccount()
		{
			// The twelfth field holds &, < and >, and the asserts expect it in the orders file
			// exactly as written, between commas.
			program.DropOrders("csv", "Place,Sim101,FWCSV,Default,Buy,7,Market,,,Day,FW3,R&D <1>");

			program.ProcessedOrder("FWCSV");
			Assert.Contains("FW3,FWCSV,Default,Buy,7,7,Market", program.FileText("Sim101.Orders.csv", "FWCSV"));
			Assert.Contains(",R&D <1>,", program.FileText("Sim101.Orders.csv", "FWCSV"));
			Assert.Contains("Sim101,FWCSV,Default,7,0", program.FileText("Sim101.Positions.csv", "FWCSV"));
			Assert.Contains(",FW3,FWCSV,Default,7,0", program.FileText("Sim101.Executions.csv", "FWCSV"));
			Assert.Contains(",Sim101,", program.FileText("Sim101.Statistics.csv", ",Sim101,"));
			Assert.Contains("Sim101", program.FileText("Accounts.csv", "Sim101"));
		}
	}
}
