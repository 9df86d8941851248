/*
 * Sends e-mails to the local mailbox and checks how the program reads them. A subject equal to the
 * order password marks an order e-mail, and its plain-text body holds the same comma-separated
 * lines the file watcher takes. The tests cover removal of a placed order's mail, errors for HTML,
 * attachments, empty bodies, old dates and disabled e-mail orders, confirmation by reply, and
 * report mails with a failing SMTP login.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using TradeMagic.Cbi;
using Xunit;

namespace PelneRio.Tests
{
	/// <summary>
	/// E-mail orders, confirmations and reports, against the POP3 and SMTP servers that tests/mail/servers.sh starts.
	/// </summary>
	[Collection("Program")]
	public class OrderHandlerTests
	{
		private ProgramFixture program;

		public OrderHandlerTests(ProgramFixture program)
		{
			this.program = program;
			program.Defaults();
			// Turned on in the constructor, so mail is fetched in every test of this class.
			Globals.Settings.PopEnabled = true;
		}

		private static string Message(string subject, string date, string headers, string body)
		{
			// A non-empty headers argument must end with a newline. The newline added after it
			// then makes the blank line that ends the header block; with no extra headers the text
			// reads "Date: ...\n\nbody".
			return "From: trader@localhost\nTo: orders@localhost\nSubject: " + subject + "\nDate: " + date + "\n" + headers + "\n" + body;
		}

		private static string Now()
		{
			// The "r" format gives an RFC 1123 date in invariant culture, the form a Date header
			// uses.
			return DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture);
		}

		[Fact]
		public void EmailOrderIsPlacedAndDeleted()
		{
			ProgramFixture.SendMail(Message("pelnerio-order", Now(), "", "Place,Sim101,EMAIL,Default,Buy,3,Market,,,Day"));

			Assert.Equal(OrderStateId.Filled, program.ProcessedOrder("EMAIL").Order.OrderState.Id);
			Assert.True(ProgramFixture.WaitFor(delegate { return !ProgramFixture.MailboxHolds("Place,Sim101,EMAIL"); }));
		}

		[Fact]
		public void EmailOrdersThatCannotBeReadGiveErrors()
		{
			ProgramFixture.SendMail(Message("pelnerio-order", Now(), "Content-Type: text/html\n", "<p>Place,Sim101,EMHTML,Default,Buy,1,Market,,,Day</p>"));
			ProgramFixture.SendMail(Message("pelnerio-order", Now(), "MIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=part\n",
				"--part\nContent-Type: text/plain\n\nPlace,Sim101,EMATTACHED,Default,Buy,1,Market,,,Day\n--part\n"
				+ "Content-Type: text/plain; name=orders.txt\nContent-Disposition: attachment; filename=orders.txt\n\nsome file\n--part--"));
			ProgramFixture.SendMail(Message("pelnerio-order", Now(), "", ""));
			// The Date is set an hour back so this order is rejected as too old.
			ProgramFixture.SendMail(Message("pelnerio-order", DateTime.UtcNow.AddHours(-1).ToString("r", CultureInfo.InvariantCulture), "",
				"Place,Sim101,EMOLD,Default,Buy,1,Market,,,Day"));

			Assert.StartsWith("PelneRio does not support HTML e-mails.", program.ErrorFor("EMHTML").Message);
			Assert.StartsWith("PelneRio does not support e-mail attachements.", program.ErrorFor("EMATTACHED").Message);
			Assert.NotNull(program.ErrorFor("Order not found in e-mail body."));
			Assert.Contains("is too old", program.ErrorFor("EMOLD").Message);

			Globals.Settings.AcceptEmailOrders = false;
			ProgramFixture.SendMail(Message("pelnerio-order", Now(), "", "Place,Sim101,EMOFF,Default,Buy,1,Market,,,Day"));
			Assert.StartsWith("E-mail orders not allowed.", program.ErrorFor("EMOFF").Message);
		}

		[Fact]
		public void WithoutAnOrderPasswordNoEmailIsAnOrder()
		{
			// With the password empty, the subject "Orders" matches nothing. The finally block
			// restores the password that every other test uses as its subject, even if sending
			// fails.
			Globals.Settings.OrderPassword = string.Empty;
			try
			{
				ProgramFixture.SendMail(Message("Orders", Now(), "", "Place,Sim101,EMNOPASSWORD,Default,Buy,1,Market,,,Day"));
				// A fixed wait gives the poller time to read the mailbox; the mail still being
				// there afterwards shows it was not taken as an order.
				Thread.Sleep(4000);
			}
			finally
			{
				Globals.Settings.OrderPassword = "pelnerio-order";
			}

			Assert.True(ProgramFixture.MailboxHolds("EMNOPASSWORD"));
		}

		[Fact]
		public void ConfirmationRepliesSendOrDropTheOrder()
		{
			Globals.Settings.SmtpEnabled = true;
			Globals.Settings.OrderConfirmations = true;
			Globals.Settings.OrderConfirmationsDialog = false;
			Globals.Settings.OrderConfirmationsEmail = true;
			ProgramFixture.SendMail(Message("pelnerio-order", Now(), "",
				"Place,Sim101,EMYES,Default,Buy,4,Market,,,Day\nPlace,Sim101,EMNO,Default,Buy,5,Market,,,Day"));

			// Each order gets its own confirmation mail, found by subject and by its symbol. The
			// reply must name the token after "#".
			string accept = Token(ProgramFixture.MailWith("Subject: Confirm PelneRio Order #", "EMYES"));
			string refuse = Token(ProgramFixture.MailWith("Subject: Confirm PelneRio Order #", "EMNO"));
			ProgramFixture.SendMail(Message("Re: Confirm PelneRio Order #" + accept, Now(), "", "ACCEPT"));
			ProgramFixture.SendMail(Message("Re: Confirm PelneRio Order #" + refuse, Now(), "", "REFUSE"));

			Assert.Equal(OrderStateId.Filled, program.ProcessedOrder("EMYES").Order.OrderState.Id);
			OrderValidator refused = program.ProcessedOrder("EMNO");
			Assert.Null(refused.Order);
			Assert.False(Globals.OrdersPending.ContainsKey(refuse));
		}

		private static string Token(string confirmation)
		{
			// Returns the TB-prefixed token from the first "Order #" match, or an empty string
			// when the text holds none.
			return Regex.Match(confirmation, "Order #(TB[0-9]+)").Groups[1].Value;
		}

		[Fact]
		public void ReportsReachSmtpToAndARefusedLoginGivesItsError()
		{
			Globals.Settings.SmtpEnabled = true;
			Globals.Settings.SendOrderReports = true;
			Globals.Settings.SendExecutionReports = true;
			Globals.Settings.SendInvalidOrderReports = true;
			Globals.Settings.SendConnectionReports = true;
			Globals.Settings.SendErrorReports = true;
			program.DropOrders("reports", "Place,Sim101,RPORDER,Default,Buy,2,Market,,,Day", "Place,NOSUCH,RPINVALID,Default,Buy,1,Market,,,Day");
			// Both events are raised directly, with no real connection loss behind them. The
			// report mails are expected to end the event text with a period.
			Globals.SendConnectionEvent(new ConnectionEventArgs(this, "RPCONNECTION lost"));
			Globals.SendErrorEvent(new ErrorEventArgs(this, ErrorCode.Critical, "RPCRITICAL failure"));

			Assert.Contains("This order has been accepted by the broker.", ProgramFixture.MailWith("Subject: PelneRio Order Report", "RPORDER"));
			Assert.Contains("Buying Power:", ProgramFixture.MailWith("Subject: PelneRio Execution Report", "RPORDER"));
			Assert.Contains("Invalid Account", ProgramFixture.MailWith("Subject: PelneRio Invalid Order Report", "RPINVALID"));
			Assert.NotNull(ProgramFixture.MailWith("Subject: PelneRio Connection Status Report", "RPCONNECTION lost."));
			Assert.NotNull(ProgramFixture.MailWith("Subject: PelneRio Error Report", "RPCRITICAL failure."));

			// With authorization on and a wrong password, the next report cannot be sent, and that
			// failure is recorded as an e-mail error.
			Globals.Settings.SmtpServerRequiresAuthorization = true;
			Globals.Settings.SmtpUseCustomLogon = true;
			Globals.Settings.SmtpLogin = "orders";
			Globals.Settings.SmtpPassword = "wrong";
			Globals.SendErrorEvent(new ErrorEventArgs(this, ErrorCode.Critical, "RPUNSENT failure"));
			Assert.Equal(ErrorCode.Email, program.ErrorFor("Authorization failed: ").ErrorCode);
		}
	}
}
