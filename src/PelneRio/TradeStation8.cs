using System;
using System.IO;
using PelneRio.Net.SMTP.Server;
using TradeMagic.Cbi;
using System.Globalization;

namespace PelneRio
{
	/// <summary>
	/// This is the primary class used to connect to the TradeStation8 order type
	/// </summary>
	public class TradeStation8  
	{
		// synchronizes GUI events
		private SynchronizeInvoke synchronizeInvoke;
	
		private SMTP_Server smtp = new SMTP_Server();
		// milliseconds a session may last; Stop cuts it short, Start restores it
		private const int sessionIdleTimeOut = 80000;
		
		/// <summary>
		/// While set, stored messages are measured instead of parsed as orders. Test sets it and
		/// clears it.
		/// </summary>
		private bool test = false;
		private int testMessageLenght = 0;
		private bool testSuccessful = false;

		private Connection connection = null;

		/// <summary>
		/// Contructor
		/// </summary>
		public TradeStation8(Connection connection, SynchronizeInvoke invoker) 
		{
			if(connection == null || invoker == null)
			{
				Globals.SendErrorEvent(new ErrorEventArgs(this, ErrorCode.Critical, "Critical error: TradeStation8 has null contructor parameters", null));
				return;
			}

			this.connection = connection;
			synchronizeInvoke = invoker;

			smtp.CommandIdleTimeOut = 60000;
			smtp.LogCommands = false;
			smtp.MaxBadCommands = 8;
			smtp.MaxMessageSize = 1000000;
			smtp.MaxRecipients = 100;
			smtp.SessionIdleTimeOut = sessionIdleTimeOut;
			// Assign Events
			smtp.StoreMessage += new NewMailEventHandler(smtp_StoreMessage);
		}

		/// <summary>
		/// Starts the EmailSever to monitor TradeStation Email alerts
		/// </summary>
		/// <returns></returns>
		public void Start()
		{
			smtp.SessionIdleTimeOut = sessionIdleTimeOut;
			smtp.Enabled = true;

			this.synchronizeInvoke.AsyncInvoke(Globals.connectionDelegate, new object[] { new ConnectionEventArgs(this, "TradeStation8 service started")});
		}

		/// <summary>
		/// Stops the EmailServer
		/// </summary>
		public void Stop()
		{
			// The stopped event is sent only when the server was enabled, so repeated Stop calls
			// stay silent.
			if(smtp.Enabled)
			{
				this.synchronizeInvoke.AsyncInvoke(Globals.connectionDelegate, new object[] { new ConnectionEventArgs(this, "TradeStation8 service stopped")});

				smtp.Enabled = false;
				smtp.SessionIdleTimeOut = 1;
			}
		}

		/// <summary>
		/// Tests the email server to determine whether PelneRio can receive
		/// TradeStation emails
		/// </summary>
		/// <returns>True if the mail server is able to receive PelneRio formatted TradeStation orders</returns>
		public bool Test()
		{
			test = true;
			testSuccessful = false;
			// The server is enabled for the test even when stopped, and the finally block restores
			// its earlier state.
			bool running = smtp.Enabled;
			smtp.Enabled = true;

			string from = "from@test.org";
			string to = "to@test.org";
			string subject = "TradeStation - Strategy Active Order for @EC";
			// The body is 162 characters. With from 13, to 11, subject 44 and the fixed 29 added
			// below, the stored message must be 259 long.
			string body = "Account: " +
				"\r\n\tOccurred: 1/26/2005 10:58:06 AM" +
				"\r\n\tSignal: Short" +
				"\r\n\tInterval: 1 min." +
				"\r\n\tWorkspace: C:\\Program Files\\TradeStation 8.0 (Build 1869)\\MyWork\\superdupersystem";

			// get the lenght of an equivilent TradeStation email
			// the length must be the same
			// otherwise the mail server is injecting lines into the message content
			// Add 11 characters for subject tags
			testMessageLenght = body.Length + from.Length + to.Length + subject.Length + 29;

			PelneRio.Mail.Smtp.Mailer client = new PelneRio.Mail.Smtp.Mailer();

			try
			{
				// The test mail goes to localhost on the configured port, and it counts only if it
				// reaches smtp_StoreMessage.
				client.Connect("localhost", Globals.Settings.SmtpServerPort);
				// Without required authorization both login and password are empty. Otherwise the
				// custom SMTP pair is used, or failing that the POP pair.
				client.AuthLogin(Globals.Settings.SmtpServerRequiresAuthorization ? Globals.Settings.SmtpUseCustomLogon ? Globals.Settings.SmtpLogin : Globals.Settings.PopLogin : "", 
					Globals.Settings.SmtpServerRequiresAuthorization ? Globals.Settings.SmtpUseCustomLogon ? Globals.Settings.SmtpPassword : Globals.Settings.PopPassword : "");
				client.SendMessage(from, to, subject,	body, PelneRio.Mail.Smtp.Mailer.MailFormat.Text);
			}
			finally
			{
				// Runs even when sending throws: it restores the enabled state and clears test
				// before the exception reaches the caller.
				client.Disconnect();
				client = null;

				smtp.Enabled = running;
				test = false;
			}

			// Stays false unless smtp_StoreMessage saw a message of exactly the expected length
			// while test was set.
			return testSuccessful;
		}

		/// <summary>
		/// Processes incoming email events from the server
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void smtp_StoreMessage(object sender, NewMail_EventArgs e)
		{
			// Any exception from measuring or parsing is reported rather than thrown back to the
			// SMTP server.
			try
			{
				if(test)
				{
					// This is the test to determine if the mail server is
					// compatible with the PelneRio Smtp Server
					// Some servers will automatically add return path lines, etc
					// and change the Stream length
					testSuccessful = e.MessageStream.Length == testMessageLenght;
				}
				else
				{
					// Use StreamReader for processing Text
					ProcessOrder(new StreamReader(e.MessageStream));
				}
			}
			catch (Exception ex)
			{
				this.synchronizeInvoke.AsyncInvoke(Globals.errorDelegate, new object[] { new ErrorEventArgs(this, ErrorCode.Critical, "Could not read TradeStation8 order: " + ex.Message, null)});
			}

		}

		private void ProcessOrder(StreamReader stream)
		{
			string sLine;
			TSOrder order = new TSOrder(this.connection, synchronizeInvoke);

			int count = 0;
			TradeStationOrderOption option = TradeStationOrderOption.None;
			string info = string.Empty;

			// total body lines ~ 14 depending on order type
			while (stream.Peek() >= 0)
			{
				count++;
				sLine = stream.ReadLine();

				// IndexOf > 0 ignores a match at the very start of a line.
				if(sLine.IndexOf("Strategy") > 0)
				{
					// NOTE: order of this if matters; 
					// for some reason the active string containst the word "Filled" 
					// but not the legitimate string... and other header info
					if(sLine.IndexOf("Strategy Filled Order") > 0)
						option = TradeStationOrderOption.Filled;
					else if(sLine.IndexOf("Strategy Active Order") > 0)
						option = TradeStationOrderOption.Active;
					else if(sLine.IndexOf("Strategy Canceled Order") > 0)
						option = TradeStationOrderOption.Canceled;
				}

				// drop orders with the wrong order option
				if(count >= 6 && !(option == Globals.Settings.TradeStation8OrderOption || option == TradeStationOrderOption.Canceled))
					return;

				if(count >= 6)
				{
					string datum;
					switch(count)
					{
						case 6:
							info = sLine.Replace("\tOrder: ", string.Empty);
							break;
						case 8: // time occured
							datum = sLine.Replace("\tOccurred: ", string.Empty);
							// A time that does not parse throws, and the message is then reported
							// and not sent.
							order.Time = DateTime.Parse(datum, CultureInfo.InvariantCulture);
							break;
						case 9:
							datum = sLine.Replace("\tSignal: ", string.Empty);
							order.System = datum;
							break;
						case 10:
							datum = sLine.Replace("\tInterval: ", string.Empty);
							order.Comment = datum;
							break;
						case 11:
							// A workspace that does not parse drops the whole order.
							if(!order.ParseWorkspace(sLine))
								return;
							break;
					}
				}
			}

			// A message shorter than 6 lines never reaches the filter, so info stays empty and the
			// order is still parsed and sent.
			order.ParseTS8Order(info);

			if(order != null)
				order.SendOrder();
		}
	}

}
