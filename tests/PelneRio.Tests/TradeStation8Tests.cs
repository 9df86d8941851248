/*
 * Sends strategy alert mails to the local SMTP server and checks the orders TradeStation8 makes of
 * them. The workspace name carries the account and symbol as A= and S= pairs, plus an E= pair. The
 * alert's Order line gives side, quantity, symbol, price and type. With the order option set to
 * Filled, alerts of other options are dropped. Dispose stops the TradeStation8 object after every
 * test.
 */
using System;
using System.Globalization;
using TradeMagic.Cbi;
using Xunit;

namespace PelneRio.Tests
{
	/// <summary>
	/// TradeStation 8 strategy alerts sent by e-mail to PelneRio's own SMTP server.
	/// </summary>
	[Collection("Program")]
	public class TradeStation8Tests : IDisposable
	{
		private ProgramFixture program;
		private Connection connection = new Connection();
		private TradeStation8 tradeStation8;

		public TradeStation8Tests(ProgramFixture program)
		{
			this.program = program;
			program.Defaults();
			Globals.Settings.TradeStation8OrderOption = TradeStationOrderOption.Filled;
			tradeStation8 = (TradeStation8)program.OnUiThread(delegate { return new TradeStation8(connection, new SynchronizeInvoke()); });
		}

		public void Dispose()
		{
			tradeStation8.Stop();
		}

		private const string LimitOrder = "Buy 100 Shares MSFT at 25.50 Limit";

		private static string Alert(string option, string order, string workspace)
		{
			// The subject and first body line name the option. The tab-indented fields carry the
			// order, an empty account, the local time and a workspace path whose last part holds
			// the parameters.
			return "From: tradestation@localhost\nTo: orders@localhost\nSubject: TradeStation - Strategy " + option + " Order for " + workspace + "\n\n"
				+ "TradeStation - Strategy " + option + " Order\n"
				+ "\tOrder: " + order + "\n"
				+ "\tAccount: \n"
				+ "\tOccurred: " + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "\n"
				+ "\tSignal: Trend\n"
				+ "\tInterval: 1 min.\n"
				+ "\tWorkspace: C:\\TradeStation\\MyWork\\" + workspace + "\n";
		}

		[Fact]
		public void AlertEmailBecomesAnOrder()
		{
			connection.Connect("None", "Simulation");
			tradeStation8.Start();
			CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
			// New threads take a German culture, where a comma is the decimal sign. Expecting a
			// limit of 25.5 from "25.50" therefore requires parsing that does not follow that
			// culture. The old default is restored in the finally block.
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
			Order order;
			try
			{
				ProgramFixture.SendMail("127.0.0.1", Alert("Filled", LimitOrder, "PelneRio;A=Sim101;S=TSALERT;E=Default;"));
				order = program.ProcessedOrder("TSALERT").Order;
			}
			finally
			{
				CultureInfo.DefaultThreadCurrentCulture = culture;
			}

			Assert.Same(connection, order.Account.Connection);
			Assert.Equal(OrderTypeId.Limit, order.OrderType.Id);
			Assert.Equal(100, order.Quantity);
			Assert.Equal(25.5, order.LimitPrice);
			Assert.Equal(OrderStateId.Working, order.OrderState.Id);
		}

		[Fact]
		public void AlertsOfAnotherOptionAreDroppedAndAWorkspaceWithoutSymbolGivesItsError()
		{
			connection.Connect("None", "Simulation");
			tradeStation8.Start();
			ProgramFixture.SendMail("127.0.0.1", Alert("Active", LimitOrder, "PelneRio;A=Sim101;S=TSACTIVE;E=Default;"));
			// This workspace has no S= pair, so it gives the missing-symbol error. The Active
			// alert before it must leave no order and no processed entry with its symbol.
			ProgramFixture.SendMail("127.0.0.1", Alert("Filled", LimitOrder, "PelneRio;A=Sim101;E=Default;"));

			Assert.NotNull(program.ErrorFor("TradeStation error: missing Symbol parameter in Workspace name"));
			Assert.Null(connection.Accounts.FindByName("Sim101").Orders.FindByOrderId("TSACTIVE"));
			foreach (OrderValidator validator in program.Processed.ToArray())
				Assert.NotEqual("TSACTIVE", validator.OrderParser.Symbol);
		}

		[Fact]
		public void AlertTakenWhileNotConnectedWaitsInTheQueue()
		{
			// The test's connection is never connected, and the second Start after Stop must still
			// take the mail. The order ends up on an account of another connection.
			tradeStation8.Start();
			tradeStation8.Stop();
			tradeStation8.Start();
			ProgramFixture.SendMail("127.0.0.1", Alert("Filled", LimitOrder, "PelneRio;A=Sim101;S=TSQUEUED;E=Default;"));

			Order order = program.ProcessedOrder("TSQUEUED").Order;
			Assert.NotSame(connection, order.Account.Connection);
			Assert.Equal(OrderStateId.Working, order.OrderState.Id);
		}

		[Fact]
		public void MarketAlertsOpenAndCloseAPositionInTheWorkspaceAccount()
		{
			// The settings account differs from the workspace's A=Sim101, and the position is
			// expected in the bought order's account. The setting is put back in the finally
			// block.
			Globals.Settings.TradeStationAccount = "Sim999";
			try
			{
				connection.Connect("None", "Simulation");
				tradeStation8.Start();
				ProgramFixture.SendMail("127.0.0.1", Alert("Filled", "Buy 100 Shares TSMARKET at Market", "PelneRio;A=Sim101;S=TSMARKET;E=Default;"));
				Order bought = program.ProcessedOrder("TSMARKET").Order;
				Assert.Equal(OrderStateId.Filled, bought.OrderState.Id);

				ProgramFixture.SendMail("127.0.0.1", Alert("Filled", "Sell 100 Shares TSMARKET at Market", "PelneRio;A=Sim101;S=TSMARKET;E=Default;"));
				Assert.True(ProgramFixture.WaitFor(delegate { return bought.Account.Positions.FindBySymbol(bought.Symbol) == null; }));
			}
			finally
			{
				Globals.Settings.TradeStationAccount = "Sim101";
			}
		}

		[Fact]
		public void TestFindsTheBuiltInServerCompatible()
		{
			Assert.True(tradeStation8.Test());
		}
	}
}
