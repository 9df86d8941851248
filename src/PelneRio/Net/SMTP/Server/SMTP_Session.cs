/*
 * Serves one SMTP client of SMTP_Server on a background thread: after the 220 greeting, Run reads
 * command lines from a byte buffer that Receive fills and hands each to ProcessCommand until QUIT,
 * too many bad commands, a closed connection or a time out ends the loop. The hasSender and
 * recipientCount fields gate MAIL, RCPT and DATA, and ResetTransaction clears them after HELO,
 * EHLO, RSET and each DATA. DATA collects the message in memory and raises StoreMessage through
 * the server before replying 250, so a handler exception becomes a 554. The finally block in Run
 * closes the socket and removes the session from the server.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelneRio.Net.SMTP.Server
{
	/// <summary>
	/// One client connection of the SMTP_Server, served on its own thread
	/// </summary>
	internal class SMTP_Session
	{
		private SMTP_Server server;
		private Socket socket;
		private string remoteEndPoint = string.Empty;
		/// <summary>
		/// The session time out is measured from construction, not from the last command; Receive
		/// subtracts the elapsed time from SessionIdleTimeOut.
		/// </summary>
		private DateTime startTime = DateTime.UtcNow;

		/// <summary>
		/// Bytes from bufferOffset up to bufferCount are received but not yet consumed, so one
		/// receive may hold several lines or part of one.
		/// </summary>
		private byte[] buffer = new byte[8192];
		private int bufferOffset = 0;
		private int bufferCount = 0;
		/// <summary>
		/// Set by Receive when no data came in time, so ConnectionLost can tell a time out, which
		/// gets a 421 reply, from a closed connection.
		/// </summary>
		private bool timedOut = false;

		private bool greeted = false;
		private bool authenticated = false;
		private bool hasSender = false;
		private int recipientCount = 0;
		/// <summary>
		/// Counted over the whole session; no command resets it.
		/// </summary>
		private int badCommands = 0;

		/// <summary>
		/// Constructor
		/// </summary>
		internal SMTP_Session(SMTP_Server server, Socket socket)
		{
			this.server = server;
			this.socket = socket;
		}

		/// <summary>
		/// Serves the session on a new thread
		/// </summary>
		internal void Start()
		{
			Thread thread = new Thread(new ThreadStart(Run));
			thread.Name = "PelneRio SMTP Session";
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Closes the connection; a waiting session thread then ends
		/// </summary>
		internal void Close()
		{
			// Close can run twice, from StopListening and from the finally block in Run, so
			// Shutdown errors on an already shut or closed socket are ignored.
			try
			{
				socket.Shutdown(SocketShutdown.Both);
			}
			catch(SocketException)
			{
			}
			catch(ObjectDisposedException)
			{
			}
			socket.Close();
		}

		private void Run()
		{
			try
			{
				// Read inside the try, so a socket closed before the thread starts ends the
				// session through the ObjectDisposedException handler.
				remoteEndPoint = socket.RemoteEndPoint.ToString();
				SendReply("220 localhost PelneRio SMTP service ready");

				bool end = false;
				while(!end)
				{
					byte[] line = ReadLine();
					if(line == null)
						end = ConnectionLost();
					else
						end = ProcessCommand(Encoding.ASCII.GetString(line).TrimEnd('\r', '\n'));
				}
			}
			catch(SocketException)
			{
			}
			catch(ObjectDisposedException)
			{
			}
			finally
			{
				Close();
				server.RemoveSession(this);
			}
		}

		// Answers one command line; returns true when the session ends
		private bool ProcessCommand(string line)
		{
			string command = line;
			string argument = string.Empty;
			int space = line.IndexOf(' ');
			if(space >= 0)
			{
				command = line.Substring(0, space);
				// For "MAIL FROM:<a@b>" the command is "MAIL" and the argument "FROM:<a@b>".
				argument = line.Substring(space + 1).Trim();
			}

			Log("<< " + line);

			switch(command.ToUpper(CultureInfo.InvariantCulture))
			{
				case "HELO":
					return Hello(argument, false);
				case "EHLO":
					return Hello(argument, true);
				case "AUTH":
					return Authenticate(argument);
				case "MAIL":
					return Mail(argument);
				case "RCPT":
					return Recipient(argument);
				case "DATA":
					return Data();
				case "RSET":
					ResetTransaction();
					SendReply("250 OK");
					return false;
				case "NOOP":
					SendReply("250 OK");
					return false;
				case "QUIT":
					SendReply("221 localhost closing connection");
					return true;
				case "VRFY":
				case "EXPN":
				case "HELP":
					return BadCommand("502 Command not implemented");
				default:
					return BadCommand("500 Command not recognized");
			}
		}

		private bool Hello(string argument, bool extended)
		{
			if(argument.Length == 0)
				return BadCommand(extended ? "501 Syntax: EHLO hostname" : "501 Syntax: HELO hostname");

			// Greeting again starts a new transaction but leaves the authenticated flag as it is.
			ResetTransaction();
			greeted = true;

			if(extended)
				SendReply("250-localhost Hello " + argument + "\r\n250-AUTH LOGIN\r\n250 SIZE " + server.MaxMessageSize.ToString(CultureInfo.InvariantCulture));
			else
				SendReply("250 localhost Hello " + argument);
			return false;
		}

		// AUTH LOGIN; any user name and password is accepted
		private bool Authenticate(string argument)
		{
			if(!greeted)
				return BadCommand("503 Send HELO or EHLO first");
			if(authenticated)
				return BadCommand("503 Already authenticated");
			if(hasSender)
				return BadCommand("503 AUTH not allowed during a mail transaction");

			string mechanism = argument;
			string userName = null;
			int space = argument.IndexOf(' ');
			if(space >= 0)
			{
				mechanism = argument.Substring(0, space);
				userName = argument.Substring(space + 1).Trim();
			}

			if(string.Compare(mechanism, "LOGIN", true, CultureInfo.InvariantCulture) != 0)
				return BadCommand("504 Unrecognized authentication type");

			// "=" is an empty initial response
			if(userName == "=")
				userName = string.Empty;
			// Without an initial response the client is prompted with 334 and the user name is
			// read from the next line.
			if(userName == null)
			{
				SendReply("334 VXNlcm5hbWU6");
				userName = ReadCredential();
				if(userName == null)
					return ConnectionLost();
			}
			// Credentials are only checked to be base64 and are then discarded; "*" cancels the
			// exchange. MAIL does not check the authenticated flag.
			if(!IsCredential(userName))
				return BadCommand("501 Authentication cancelled or invalid base64 data");

			SendReply("334 UGFzc3dvcmQ6");
			string password = ReadCredential();
			if(password == null)
				return ConnectionLost();
			if(!IsCredential(password))
				return BadCommand("501 Authentication cancelled or invalid base64 data");

			authenticated = true;
			SendReply("235 Authentication successful");
			return false;
		}

		private bool Mail(string argument)
		{
			if(!greeted)
				return BadCommand("503 Send HELO or EHLO first");
			if(hasSender)
				return BadCommand("503 Sender already specified");

			string parameters;
			// Only a missing path is rejected here, so "MAIL FROM:<>" is accepted with an empty
			// sender, while RCPT rejects an empty address.
			if(ParsePath(argument, "FROM:", out parameters) == null)
				return BadCommand("501 Syntax: MAIL FROM:<address>");

			foreach(string parameter in parameters.Split(' '))
			{
				if(parameter.StartsWith("SIZE=", StringComparison.OrdinalIgnoreCase))
				{
					long size;
					if(!long.TryParse(parameter.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out size))
						return BadCommand("501 Syntax: SIZE=number");
					if(size > server.MaxMessageSize)
					{
						// A declared size above the limit is refused without counting a bad
						// command, and the sender stays unset.
						SendReply("552 Message size exceeds fixed maximum message size");
						return false;
					}
				}
			}

			hasSender = true;
			SendReply("250 OK");
			return false;
		}

		private bool Recipient(string argument)
		{
			if(!hasSender)
				return BadCommand("503 Need MAIL before RCPT");

			string parameters;
			string address = ParsePath(argument, "TO:", out parameters);
			if(address == null || address.Length == 0)
				return BadCommand("501 Syntax: RCPT TO:<address>");

			// With MaxRecipients 100 the 101st RCPT gets 452, which is not counted as a bad
			// command.
			if(recipientCount >= server.MaxRecipients)
			{
				SendReply("452 Too many recipients");
				return false;
			}

			recipientCount++;
			SendReply("250 OK");
			return false;
		}

		// Receives the message, hands it to StoreMessage and only then acknowledges it
		private bool Data()
		{
			if(!hasSender)
				return BadCommand("503 Need MAIL command");
			if(recipientCount == 0)
				return BadCommand("503 Need RCPT command");

			SendReply("354 Start mail input; end with <CRLF>.<CRLF>");

			MemoryStream message = new MemoryStream();
			bool tooLarge = false;
			while(true)
			{
				byte[] line = ReadLine();
				if(line == null)
					return ConnectionLost();
				if(IsEndOfData(line))
					break;

				// remove the dot stuffing
				int offset = line[0] == (byte)'.' ? 1 : 0;
				if(!tooLarge)
				{
					// Stored bytes, line ends included, are counted: with a limit of 1000000 and
					// 999990 bytes stored, a 20-byte line sets tooLarge. The rest is still read up
					// to the end line so later commands stay in step.
					if(message.Length + line.Length - offset > server.MaxMessageSize)
					{
						tooLarge = true;
						message = null;
					}
					else
						message.Write(line, offset, line.Length - offset);
				}
			}

			// Reset before any reply, so every outcome needs a new MAIL.
			ResetTransaction();

			if(tooLarge)
			{
				SendReply("552 Message size exceeds fixed maximum message size");
				return false;
			}

			message.Position = 0;
			try
			{
				server.OnStoreMessage(message);
			}
			catch(Exception ex)
			{
				// CR and LF are replaced so the handler's message cannot break the one-line reply.
				SendReply("554 Transaction failed: " + ex.Message.Replace('\r', ' ').Replace('\n', ' '));
				return false;
			}

			SendReply("250 OK message accepted");
			return false;
		}

		private void ResetTransaction()
		{
			hasSender = false;
			recipientCount = 0;
		}

		// Answers a bad command; returns true when there were too many of them
		private bool BadCommand(string reply)
		{
			SendReply(reply);
			badCommands++;
			// With MaxBadCommands 8 the eighth bad command gets its own reply, then 421, and the
			// session ends.
			if(badCommands >= server.MaxBadCommands)
			{
				SendReply("421 Too many bad commands, closing connection");
				return true;
			}
			return false;
		}

		// Called when no line could be read; always ends the session
		private bool ConnectionLost()
		{
			// A connection the client closed gets no reply.
			if(timedOut)
				SendReply("421 Idle timeout, closing connection");
			return true;
		}

		private string ReadCredential()
		{
			byte[] line = ReadLine();
			if(line == null)
				return null;

			// Credential lines are logged masked.
			Log("<< ***");
			return Encoding.ASCII.GetString(line).TrimEnd('\r', '\n').Trim();
		}

		private static bool IsCredential(string credential)
		{
			if(credential == "*")
				return false;

			try
			{
				Convert.FromBase64String(credential);
				return true;
			}
			catch(FormatException)
			{
				return false;
			}
		}

		// Returns the address of "FROM:<address> parameters" or "TO:<address> parameters", or null
		private static string ParsePath(string argument, string prefix, out string parameters)
		{
			parameters = string.Empty;
			if(!argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				return null;

			string path = argument.Substring(prefix.Length).Trim();
			if(path.Length == 0)
				return null;

			if(path[0] == '<')
			{
				int end = path.IndexOf('>');
				if(end < 0)
					return null;
				parameters = path.Substring(end + 1).Trim();
				// "<a@b> SIZE=10" gives address "a@b" and parameters "SIZE=10"; "<>" gives an
				// empty address.
				return path.Substring(1, end - 1).Trim();
			}

			int space = path.IndexOf(' ');
			// Without brackets the address ends at the first space.
			if(space < 0)
				return path;
			parameters = path.Substring(space + 1).Trim();
			return path.Substring(0, space);
		}

		private static bool IsEndOfData(byte[] line)
		{
			// Only "." followed directly by LF or CRLF ends the data; ". " with a trailing space
			// is a normal line.
			if(line.Length == 2)
				return line[0] == (byte)'.' && line[1] == (byte)'\n';
			if(line.Length == 3)
				return line[0] == (byte)'.' && line[1] == (byte)'\r' && line[2] == (byte)'\n';
			return false;
		}

		// Returns the next line with its line end, or null when the connection closed or timed out
		private byte[] ReadLine()
		{
			MemoryStream line = new MemoryStream();
			while(true)
			{
				if(bufferOffset == bufferCount && !Receive())
					return null;

				// Only the unconsumed bytes are searched; a line spanning several receives is
				// gathered in the line stream.
				int end = Array.IndexOf(buffer, (byte)'\n', bufferOffset, bufferCount - bufferOffset);
				if(end >= 0)
				{
					line.Write(buffer, bufferOffset, end + 1 - bufferOffset);
					bufferOffset = end + 1;
					return line.ToArray();
				}

				line.Write(buffer, bufferOffset, bufferCount - bufferOffset);
				bufferOffset = bufferCount;
			}
		}

		// Waits for data within the command and session time outs and fills the buffer
		private bool Receive()
		{
			// With SessionIdleTimeOut 80000, 75000 ms elapsed and CommandIdleTimeOut 60000, wait
			// is 5000 ms; Poll takes microseconds, hence the factor 1000 clamped to int.MaxValue.
			long remaining = server.SessionIdleTimeOut - (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
			long wait = Math.Min(server.CommandIdleTimeOut, remaining);
			if(wait <= 0 || !socket.Poll((int)Math.Min(wait * 1000, int.MaxValue), SelectMode.SelectRead))
			{
				timedOut = true;
				return false;
			}

			bufferOffset = 0;
			bufferCount = socket.Receive(buffer);
			// Receive returns 0 when the client has closed the connection, which makes ReadLine
			// return null.
			return bufferCount > 0;
		}

		private void SendReply(string reply)
		{
			Log(">> " + reply);
			socket.Send(Encoding.ASCII.GetBytes(reply + "\r\n"));
		}

		private void Log(string text)
		{
			// remoteEndPoint stays empty until Run has read it.
			if(server.LogCommands)
				Trace.WriteLine("SMTP " + remoteEndPoint + " " + text);
		}
	}
}
