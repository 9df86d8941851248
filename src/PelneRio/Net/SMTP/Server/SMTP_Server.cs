using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PelneRio.Net.SMTP.Server
{
	/// <summary>
	/// A small SMTP server on the local loopback address which receives alert e-mails
	/// and hands each message to the StoreMessage event
	/// </summary>
	public class SMTP_Server
	{
		private bool enabled = false;
		private bool listening = false;
		/// <summary>
		/// Serialises Enabled, so a start and a stop can never run at the same time.
		/// </summary>
		private object enabledLock = new object();
		private TcpListener listener = null;
		private Thread listenerThread = null;
		/// <summary>
		/// The lock on this list also guards the listening flag, so Listen and StopListening always
		/// see both in step.
		/// </summary>
		private ArrayList sessions = new ArrayList();

		private int commandIdleTimeOut = 60000;
		private int sessionIdleTimeOut = 80000;
		private bool logCommands = false;
		private int maxBadCommands = 8;
		private int maxMessageSize = 1000000;
		private int maxRecipients = 100;

		/// <summary>
		/// Raised on the session thread for each received message, before the message is acknowledged
		/// </summary>
		public event NewMailEventHandler StoreMessage;

		/// <summary>
		/// Setting true starts listening on the local SMTP server port, setting false stops
		/// listening and closes the open sessions
		/// </summary>
		public bool Enabled
		{
			get {return enabled;}
			set
			{
				lock(enabledLock)
				{
					// Setting the current value again does nothing, so the port is never bound
					// twice.
					if(value == enabled)
						return;

					if(value)
						StartListening();
					else
						StopListening();

					// Set only after start or stop returns; if StartListening throws, for example
					// because the port is busy, Enabled stays false.
					enabled = value;
				}
			}
		}

		/// <summary>
		/// Milliseconds to wait for a command before closing the session
		/// </summary>
		public int CommandIdleTimeOut
		{
			get {return commandIdleTimeOut;}
			set {commandIdleTimeOut = value;}
		}

		/// <summary>
		/// Milliseconds a whole session may last before it is closed
		/// </summary>
		public int SessionIdleTimeOut
		{
			get {return sessionIdleTimeOut;}
			set {sessionIdleTimeOut = value;}
		}

		/// <summary>
		/// When true each command and reply is written to the trace
		/// </summary>
		public bool LogCommands
		{
			get {return logCommands;}
			set {logCommands = value;}
		}

		/// <summary>
		/// Number of bad commands after which a session is closed
		/// </summary>
		public int MaxBadCommands
		{
			get {return maxBadCommands;}
			set {maxBadCommands = value;}
		}

		/// <summary>
		/// Largest accepted message in bytes
		/// </summary>
		public int MaxMessageSize
		{
			get {return maxMessageSize;}
			set {maxMessageSize = value;}
		}

		/// <summary>
		/// Largest accepted number of recipients of a message
		/// </summary>
		public int MaxRecipients
		{
			get {return maxRecipients;}
			set {maxRecipients = value;}
		}

		/// <summary>
		/// Raises StoreMessage; exceptions of the handlers reach the caller
		/// </summary>
		internal void OnStoreMessage(Stream message)
		{
			// Copied to a local so that an unsubscribe between the check and the call cannot leave
			// it null.
			NewMailEventHandler handler = StoreMessage;
			if(handler != null)
				handler(this, new NewMail_EventArgs(message));
		}

		/// <summary>
		/// Forgets a session which has ended
		/// </summary>
		internal void RemoveSession(SMTP_Session session)
		{
			lock(sessions)
			{
				sessions.Remove(session);
			}
		}

		private void StartListening()
		{
			// Binds to loopback only, so only local processes can connect; the port is read from
			// the settings on each start.
			TcpListener newListener = new TcpListener(IPAddress.Loopback, PelneRio.Globals.Settings.SmtpServerPort);
			newListener.Start();

			listener = newListener;
			lock(sessions)
			{
				listening = true;
			}

			listenerThread = new Thread(new ThreadStart(Listen));
			listenerThread.Name = "PelneRio SMTP Server";
			listenerThread.IsBackground = true;
			listenerThread.Start();
		}

		private void StopListening()
		{
			ArrayList openSessions;
			lock(sessions)
			{
				listening = false;
				// The copy is taken under the lock because ending sessions remove themselves from
				// the list while it is being walked below.
				openSessions = new ArrayList(sessions);
			}

			// Stopping the listener makes the blocked AcceptSocket throw, so the Join can return.
			listener.Stop();
			listenerThread.Join();
			listener = null;
			listenerThread = null;

			foreach(SMTP_Session session in openSessions)
				session.Close();
		}

		private void Listen()
		{
			while(true)
			{
				Socket socket;
				try
				{
					socket = listener.AcceptSocket();
				}
				catch(SocketException)
				{
					// While still listening, a failed accept is skipped; after a stop it ends the
					// thread.
					lock(sessions)
					{
						if(!listening)
							return;
					}
					continue;
				}
				catch(ObjectDisposedException)
				{
					return;
				}
				catch(InvalidOperationException)
				{
					// stopped before accepting
					return;
				}

				SMTP_Session session = new SMTP_Session(this, socket);
				lock(sessions)
				{
					// A connection accepted during a stop is closed here, because StopListening
					// has already copied the list and would never close it.
					if(!listening)
					{
						session.Close();
						return;
					}
					sessions.Add(session);
				}
				session.Start();
			}
		}
	}
}
