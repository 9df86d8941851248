/*
 * Tests the Collective2 class end to end. Each test starts a Python signal server on port 7801,
 * points the Collective2 settings at it and logs in. It then rewrites the signals file the server
 * reads and checks both the orders the program processes and the confirmation lines the server
 * appends to its log. The constructor and Dispose bracket one server process per test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using TradeMagic.Cbi;
using Xunit;

namespace PelneRio.Tests
{
	/// <summary>
	/// Collective2 signals, from the stand-in server under stubs/Collective2, reached through http_proxy.
	/// </summary>
	[Collection("Program")]
	public class Collective2Tests : IDisposable
	{
		private ProgramFixture program;
		private Connection connection = new Connection();
		private Collective2 collective2;
		private Process server;
		private string signals;
		private string confirmations;

		public Collective2Tests(ProgramFixture program)
		{
			this.program = program;
			program.Defaults();
			// A GUID in "N" form gives every test a fresh folder, so no test reads the signals or
			// log of an earlier run.
			string folder = Path.Combine(program.InstallDir, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			signals = Path.Combine(folder, "signals.xml");
			confirmations = Path.Combine(folder, "confirmations.log");
			// The signals file exists, as an empty signals element, before the server is started
			// with its path.
			WriteSignals("");
			string root = AppDomain.CurrentDomain.BaseDirectory;
			// Climbs from the test binaries' folder to the one holding PelneRio.sln, where the
			// stubs folder lives.
			while (!File.Exists(Path.Combine(root, "PelneRio.sln")))
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			server = Process.Start("/usr/bin/python3", "\"" + Path.Combine(root, "stubs", "Collective2", "collective2_server.py")
				+ "\" --port 7801 --email trader@localhost --password \"se&cret\" --signals \"" + signals + "\" --log \"" + confirmations + "\"");
			// The constructor fails unless a TCP connect succeeds within WaitFor's time, so no
			// test logs in before the server listens.
			Assert.True(ProgramFixture.WaitFor(delegate
			{
				try
				{
					new TcpClient("127.0.0.1", 7801).Close();
					return true;
				}
				catch (SocketException)
				{
					return false;
				}
			}));
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:7801");
			Globals.Settings.Collective2Enabled = true;
			// The login and password must equal the ones given on the server's command line; the
			// wrong-password test changes the password afterwards to get a refused login.
			Globals.Settings.Collective2Login = "trader@localhost";
			Globals.Settings.Collective2Password = "se&cret";
			Globals.Settings.Collective2Account = "Sim101";
			connection.Connect("None", "Simulation");
			collective2 = (Collective2)program.OnUiThread(delegate { return new Collective2(connection, new SynchronizeInvoke()); });
		}

		public void Dispose()
		{
			if (collective2.LoggedIn)
				collective2.Logoff();
			Globals.Settings.Collective2Enabled = false;
			// WaitForExit holds Dispose until the process is gone, so the next test's server can
			// take port 7801 again.
			server.Kill();
			server.WaitForExit();
		}

		private void WriteSignals(string content)
		{
			// The whole document goes to a side file, which is then copied over the signals file.
			// Each call replaces every signal, so a test that adds one must repeat the ones it
			// keeps.
			File.WriteAllText(signals + ".part", "<signals>" + content + "</signals>");
			File.Copy(signals + ".part", signals, true);
		}

		private static string Signal(string id, string action, string symbol, string underlying, string exchange, string assetType, string orderType, string limit)
		{
			// Builds one packet with a fixed scaled quantity of 100 and Day time in force. Only
			// the future asset type gets an expiry, and the expected full name of the future
			// depends on it.
			return "<signalpacket><systemname>Trend</systemname><signalid>" + id + "</signalid><postedhumantime>"
				+ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "</postedhumantime><action>" + action + "</action><scaledquant>100</scaledquant><symbol>"
				+ symbol + "</symbol><underlying>" + underlying + "</underlying><exchange>" + exchange + "</exchange><assettype>" + assetType
				+ "</assettype><ordertype>" + orderType + "</ordertype><limit>" + limit + "</limit><stop></stop><tif>Day</tif><expir>"
				+ (assetType == "future" ? "202612" : "") + "</expir></signalpacket>";
		}

		private bool Confirmed(string line)
		{
			return ProgramFixture.WaitFor(delegate
			{
				// Array.IndexOf compares whole lines, so a log line must match exactly, not just
				// begin with the text.
				return File.Exists(confirmations) && Array.IndexOf(File.ReadAllLines(confirmations), line) > -1;
			});
		}

		[Fact]
		public void SignalsBecomeOneOrderEachAndAreConfirmedWhilePollingGoesOn()
		{
			WriteSignals(Signal("5001", "BTO", "C2STOCK", "", "", "stock", "Limit", "10.5")
				+ Signal("5002", "STO", "@C2FZ6", "@C2F", "CME", "future", "Market", ""));
			collective2.Login();

			Order stock = program.ProcessedOrder("5001").Order;
			Assert.Same(connection, stock.Account.Connection);
			Assert.Equal("C2STOCK", stock.Symbol.FullName);
			Assert.Equal(ActionTypeId.Buy, stock.Action.Id);
			Assert.Equal(10.5, stock.LimitPrice);
			Order future = program.ProcessedOrder("5002").Order;
			Assert.Equal("C2F 12-26", future.Symbol.FullName);
			Assert.Equal(ExchangeId.Globex, future.Symbol.Exchange.Id);
			Assert.True(Confirmed("confirmsig 5001"));
			Assert.True(Confirmed("confirmsig 5002"));
			// This write replaces the file after login, which drops 5001 from it; finding 5003
			// shows polling still runs.
			WriteSignals(Signal("5003", "BTO", "C2LATER", "", "", "stock", "Limit", "11"));
			Assert.NotNull(program.ProcessedOrder("5003"));
			int orders = 0;
			// ToArray takes a snapshot because the processed list can grow during the count.
			// Exactly one order for 5001 means that re-reading the signal across polls placed no
			// duplicate.
			foreach (OrderValidator validator in program.Processed.ToArray())
				if (validator.OrderParser.OrderId == "5001" && validator.Order != null)
					orders++;
			Assert.Equal(1, orders);
		}

		[Fact]
		public void CancelledSignalCancelsItsOrder()
		{
			string signal = Signal("5101", "BTO", "C2CANCEL", "", "", "stock", "Limit", "12");
			WriteSignals(signal);
			collective2.Login();
			Order order = program.ProcessedOrder("5101").Order;
			Assert.True(Confirmed("confirmsig 5101"));

			// The same packet is kept and a cancel list naming its id is added, so the server logs
			// cancelconfirm and the order is cancelled.
			WriteSignals(signal + "<cancelsiglist><signalid>5101</signalid></cancelsiglist>");
			Assert.True(Confirmed("cancelconfirm 5101"));
			Assert.True(ProgramFixture.WaitFor(delegate { return order.OrderState.Id == OrderStateId.Cancelled; }));
		}

		[Fact]
		public void WrongPasswordTurnsCollective2Off()
		{
			Globals.Settings.Collective2Password = "wrong";
			collective2.Login();

			Assert.True(ProgramFixture.WaitFor(delegate { return program.Messages.Contains("Collective2 login failed: Incorrect user name or password"); }));
			Assert.False(Globals.Settings.Collective2Enabled);
			Assert.False(collective2.LoggedIn);
			// its login timer tries once more in 5 seconds: let it find Collective2 off before the next test turns it on
			Thread.Sleep(5500);
		}
	}
}
