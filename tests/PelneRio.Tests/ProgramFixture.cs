using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PelneRio.UI;
using TradeMagic.Cbi;
using Xunit;

namespace PelneRio.Tests
{
	/// <summary>
	/// PelneRio as Main starts it, with its settings in a folder of its own and its main window on a UI thread;
	/// records what Globals raises.
	/// </summary>
	public class ProgramFixture : IDisposable
	{
		/// <summary>
		/// A new temporary folder for each run, so settings and CSV files of earlier runs never
		/// leak in.
		/// </summary>
		public readonly string InstallDir = Path.Combine(Path.GetTempPath(), "PelneRio.Tests." + Guid.NewGuid().ToString("N"));
		public readonly string OrderFolder;
		public readonly string StartupOrder = "Place,Sim101,STARTUP,Default,Buy,10,Market,,,Day";
		public readonly ArrayList Errors = ArrayList.Synchronized(new ArrayList());
		public readonly ArrayList Messages = ArrayList.Synchronized(new ArrayList());
		public readonly ArrayList Processed = ArrayList.Synchronized(new ArrayList());
		public MainWindow Window;

		public ProgramFixture()
		{
			OrderFolder = Path.Combine(InstallDir, "Orders");
			Directory.CreateDirectory(OrderFolder);
			// The startup file is in place before the window starts.
			File.WriteAllText(Path.Combine(OrderFolder, "startup.tb"), StartupOrder + "\n");
			TradeMagic.Cbi.Globals.InstallDir = InstallDir + Path.DirectorySeparatorChar;
			TradeMagic.Cbi.Globals.AppId = "PelneRio";
			TradeMagic.Cbi.Globals.VendorCode = "00000000-0000-0000-0000-000000000000";
			Globals.Settings.FileWatcherPath = OrderFolder;
			Globals.Settings.SmtpServer = "127.0.0.2";
			Globals.Settings.SmtpServerPort = 2525;
			Globals.Settings.SmtpFrom = "pelnerio@localhost";
			Globals.Settings.SmtpTo = "orders@localhost";
			Globals.Settings.SmtpInterval = 1;
			Globals.Settings.PopServer = "127.0.0.1";
			Globals.Settings.PopServerPort = 1110;
			Globals.Settings.PopLogin = "orders";
			Globals.Settings.PopPassword = "secret";
			Globals.Settings.PopInterval = 1;
			Globals.Settings.OrderPassword = "pelnerio-order";
			Globals.Settings.TradeStationAccount = "Sim101";

			// Subscribed before the window starts, so the events of the startup order are recorded
			// too.
			Globals.Error += new ErrorEventHandler(Globals_Error);
			Globals.Connection += new ConnectionEventHandler(Globals_Connection);
			Globals.PendingOrders += new PendingOrdersEventHandler(Globals_PendingOrders);

			ManualResetEvent started = new ManualResetEvent(false);
			Thread thread = new Thread(new ThreadStart(delegate
			{
				Window = new MainWindow();
				started.Set();
				Application.Run(Window);
			}));
			// Windows Forms needs an STA thread; as a background thread it never keeps the test
			// process alive.
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			// Returns only once Window is set, so callers never Invoke on null.
			started.WaitOne();
		}

		/// <summary>
		/// Puts back the settings that tests change.
		/// </summary>
		public void Defaults()
		{
			Settings settings = Globals.Settings;
			settings.AutoTrade = true;
			settings.AcceptEmailOrders = true;
			settings.IgnoreOldOrders = true;
			settings.OrderConfirmations = false;
			settings.PopEnabled = false;
			settings.SmtpEnabled = false;
			settings.SmtpServerRequiresAuthorization = false;
			settings.SendOrderReports = false;
			settings.SendExecutionReports = false;
			settings.SendInvalidOrderReports = false;
			settings.SendConnectionReports = false;
			settings.SendErrorReports = false;
		}

		public void Dispose()
		{
			Window.Invoke(new MethodInvoker(Window.Close));
		}

		private void Globals_Error(object sender, ErrorEventArgs e)
		{
			Errors.Add(e);
		}

		private void Globals_Connection(object sender, ConnectionEventArgs e)
		{
			Messages.Add(e.Message);
		}

		private void Globals_PendingOrders(object sender, PendingOrdersEventArgs e)
		{
			// Only Remove counts: an order leaves the pending queue once it has been handled.
			if (e.Action == QueueAction.Remove)
				Processed.Add(e.Order);
		}

		/// <summary>
		/// Runs the function on the program's UI thread, as the program's own parts are made there.
		/// </summary>
		public object OnUiThread(Func<object> function)
		{
			return Window.Invoke(function);
		}

		/// <summary>
		/// Waits up to 30 seconds for the condition.
		/// </summary>
		public static bool WaitFor(Func<bool> condition)
		{
			// 300 tries 100 ms apart make 30 seconds; one last check follows the final sleep.
			for (int i = 0; i < 300; i++)
			{
				if (condition())
					return true;
				Thread.Sleep(100);
			}
			return condition();
		}

		/// <summary>
		/// The processed order with that symbol or order id, once OrderHandler has sent it.
		/// </summary>
		public OrderValidator ProcessedOrder(string symbolOrOrderId)
		{
			OrderValidator found = null;
			WaitFor(delegate
			{
				foreach (OrderValidator validator in Processed.ToArray())
				{
					// Validators without an OrderParser are skipped; where several match, the last
					// one processed wins.
					if (validator.OrderParser != null && (validator.OrderParser.Symbol == symbolOrOrderId || validator.OrderParser.OrderId == symbolOrOrderId))
						found = validator;
				}
				return found != null;
			});
			return found;
		}

		/// <summary>
		/// The error whose order has that symbol, once Globals has raised it.
		/// </summary>
		public ErrorEventArgs ErrorFor(string text)
		{
			ErrorEventArgs found = null;
			WaitFor(delegate
			{
				foreach (ErrorEventArgs e in Errors.ToArray())
				{
					// Matches the order's symbol, or any part of the message.
					if (e.Order.Symbol == text || e.Message.IndexOf(text) > -1)
						found = e;
				}
				return found != null;
			});
			return found;
		}

		/// <summary>
		/// Puts an order file into the order folder whole.
		/// </summary>
		public string DropOrders(string name, params string[] lines)
		{
			string path = Path.Combine(OrderFolder, name + ".tb");
			// Written beside the target and then moved in, so the watcher never sees a
			// half-written .tb file; File.Move throws if that name already exists.
			File.WriteAllText(path + ".part", string.Join("\n", lines) + "\n");
			File.Move(path + ".part", path);
			return path;
		}

		/// <summary>
		/// The text of the file in the order folder, once it holds the text looked for.
		/// </summary>
		public string FileText(string name, string lookedFor)
		{
			string text = string.Empty;
			WaitFor(delegate
			{
				try
				{
					// A read can fail while the program is writing the file; the next try reads it
					// again.
					text = File.ReadAllText(Path.Combine(OrderFolder, name));
				}
				catch (IOException)
				{
				}
				return text.IndexOf(lookedFor) > -1;
			});
			return text;
		}

		/// <summary>
		/// Sends a message as it is to the test mailbox (the SMTP server the mail servers' script starts on 127.0.0.2),
		/// or to PelneRio's own SMTP server (127.0.0.1).
		/// </summary>
		public static void SendMail(string message)
		{
			SendMail("127.0.0.2", message);
		}

		public static void SendMail(string host, string message)
		{
			using (TcpClient client = new TcpClient(host, 2525))
			{
				StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
				StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII);
				writer.NewLine = "\r\n";
				writer.AutoFlush = true;
				// Reads the greeting, then one reply line for each command.
				reader.ReadLine();
				foreach (string command in new string[] { "HELO test", "MAIL FROM:<trader@localhost>", "RCPT TO:<orders@localhost>", "DATA" })
				{
					writer.WriteLine(command);
					reader.ReadLine();
				}
				// SMTP wants CRLF line ends; the data ends with CRLF, a dot and CRLF.
				string text = message.Replace("\r\n", "\n").Replace("\n", "\r\n");
				writer.Write(text + (text.EndsWith("\r\n") ? "" : "\r\n") + ".\r\n");
				// 250 means the server took the message.
				Assert.StartsWith("250", reader.ReadLine());
				writer.WriteLine("QUIT");
			}
		}

		/// <summary>
		/// The message in the test mailbox whose text holds all the texts looked for.
		/// </summary>
		public static string MailWith(params string[] texts)
		{
			string found = null;
			WaitFor(delegate
			{
				foreach (string mail in Mails())
				{
					// Where several match, the last one found wins.
					if (Array.TrueForAll(texts, delegate(string lookedFor) { return mail.IndexOf(lookedFor) > -1; }))
						found = mail;
				}
				return found != null;
			});
			return found;
		}

		/// <summary>
		/// Whether the test mailbox still holds a message whose text holds that text.
		/// </summary>
		public static bool MailboxHolds(string text)
		{
			foreach (string mail in Mails())
			{
				if (mail.IndexOf(text) > -1)
					return true;
			}
			return false;
		}

		// The texts of the messages in the test mailbox (the Maildir that tests/run.sh names).
		private static ArrayList Mails()
		{
			ArrayList mails = new ArrayList();
			// If PELNERIO_MAILDIR is not set, Path.Combine throws.
			string mailbox = Environment.GetEnvironmentVariable("PELNERIO_MAILDIR");
			foreach (string folder in new string[] { "new", "cur" })
			{
				foreach (string file in Directory.GetFiles(Path.Combine(mailbox, folder)))
				{
					try
					{
						mails.Add(File.ReadAllText(file));
					}
					catch (FileNotFoundException)
					{
						// dovecot moved it from new to cur, where the next folder finds it
					}
				}
			}
			return mails;
		}
	}

	/// <summary>
	/// The tests of this collection share one ProgramFixture and never run in parallel.
	/// </summary>
	[CollectionDefinition("Program")]
	public class ProgramCollection : ICollectionFixture<ProgramFixture>
	{
	}
}
