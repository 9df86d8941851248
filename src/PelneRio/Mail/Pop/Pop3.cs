using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace PelneRio.Mail.Pop {
	/// <summary>
	/// POP3 client reading and deleting the messages of one mailbox.
	/// </summary>
	public class Pop3 {
		private string host = "";
		private int port = 110;
		private string userName = "";
		private string password = "";
		private int timeOut = 30;
		private int messageCount;
		private TcpClient client;
		private NetworkStream stream;
		private byte[] buffer = new byte[4096];
		private int bufferPosition;
		private int bufferLength;

		/// <summary>
		/// Connects to the server and reads its greeting.
		/// </summary>
		/// <exception cref="PopException">The connection fails, times out or is refused.</exception>
		public void Connect() {
			client = new TcpClient();
			try {
				IAsyncResult result = client.BeginConnect(host, port, null, null);
				// TcpClient has no connect time out, so the connect is awaited; on time out the
				// socket is closed before the throw.
				if (!result.AsyncWaitHandle.WaitOne(timeOut * 1000, false)) {
					Close();
					throw TimeOutError(null);
				}
				client.EndConnect(result);
			} catch(SocketException e) {
				Close();
				throw new PopException("Could not connect to " + Address + ": " + e.Message, e);
			}
			// timeOut is in seconds, e.g. 30 gives 30000 ms for each send and each read.
			client.ReceiveTimeout = timeOut * 1000;
			client.SendTimeout = timeOut * 1000;
			stream = client.GetStream();
			// Clears bytes left from an earlier connection so they are not read as this server's
			// answers.
			bufferPosition = 0;
			bufferLength = 0;
			// The greeting must start with +OK like any other answer.
			ReadResponse("the connection");
		}
		/// <summary>
		/// Logs in with USER and PASS.
		/// </summary>
		/// <exception cref="PopException">The server refuses the user name or password.</exception>
		public void Login() {
			Command("USER " + userName);
			Command("PASS " + password);
		}
		/// <summary>
		/// Asks the server for the number of messages (STAT) and stores it in <see cref="MessageCount"/>.
		/// </summary>
		public void GetAccountStat() {
			string[] fields = Command("STAT").Split(' ');
			// STAT answers "+OK count size", so the second field is the count.
			messageCount = Convert.ToInt32(fields[1], CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Reads the headers of a message (TOP n 0).
		/// </summary>
		/// <param name="messageNumber">Number of the message, from 1 to <see cref="MessageCount"/>.</param>
		/// <returns>The message, without its body.</returns>
		public Pop3Message GetMessageHeader(int messageNumber) {
			string uidl = GetUidl(messageNumber);
			Command("TOP " + messageNumber.ToString(CultureInfo.InvariantCulture) + " 0");
			return new Pop3Message(uidl, ReadMultipleLines());
		}
		/// <summary>
		/// Reads a whole message (RETR n).
		/// </summary>
		/// <param name="messageNumber">Number of the message, from 1 to <see cref="MessageCount"/>.</param>
		/// <returns>The message.</returns>
		public Pop3Message GetMessage(int messageNumber) {
			string uidl = GetUidl(messageNumber);
			Command("RETR " + messageNumber.ToString(CultureInfo.InvariantCulture));
			return new Pop3Message(uidl, ReadMultipleLines());
		}
		/// <summary>
		/// Marks a message for deletion (DELE n); the server deletes it when <see cref="Close"/> sends QUIT.
		/// </summary>
		/// <param name="messageNumber">Number of the message, from 1 to <see cref="MessageCount"/>.</param>
		public void DeleteMessage(int messageNumber) {
			Command("DELE " + messageNumber.ToString(CultureInfo.InvariantCulture));
		}
		/// <summary>
		/// Sends QUIT, which makes the server delete the marked messages, and closes the connection.
		/// Does nothing if not connected; never throws.
		/// </summary>
		public void Close() {
			if (stream != null) {
				try {
					// QUIT is what makes DELE take effect; a failed QUIT is ignored so Close never
					// throws.
					Command("QUIT");
				} catch(PopException) {
				}
				stream = null;
			}
			if (client != null) {
				client.Close();
				client = null;
			}
		}

		/// <summary>
		/// Name or address of the POP3 server.
		/// </summary>
		public string Host {
			get {return host;}
			set {host = value;}
		}
		/// <summary>
		/// Port of the POP3 server.
		/// </summary>
		public int Port {
			get {return port;}
			set {port = value;}
		}
		/// <summary>
		/// User name for USER.
		/// </summary>
		public string UserName {
			get {return userName;}
			set {userName = value;}
		}
		/// <summary>
		/// Password for PASS.
		/// </summary>
		public string Password {
			get {return password;}
			set {password = value;}
		}
		/// <summary>
		/// Seconds to wait for the connection and for each answer of the server.
		/// </summary>
		public int TimeOut {
			get {return timeOut;}
			set {timeOut = value;}
		}
		/// <summary>
		/// Number of messages in the mailbox, as read by <see cref="GetAccountStat"/>.
		/// </summary>
		public int MessageCount {
			get {return messageCount;}
		}

		private string Address {
			get {return host + ":" + port.ToString(CultureInfo.InvariantCulture);}
		}
		private string GetUidl(int messageNumber) {
			string[] fields = Command("UIDL " + messageNumber.ToString(CultureInfo.InvariantCulture)).Split(' ');
			// "UIDL n" answers "+OK n uid", so the third field is the uid.
			return fields[2];
		}
		private string Command(string command) {
			byte[] data = StringOperations.GetByteArray(command + "\r\n");
			try {
				stream.Write(data, 0, data.Length);
			} catch(IOException e) {
				throw ConnectionError(e);
			}
			// A refused PASS is reported as just "PASS", keeping the password out of error
			// messages.
			return ReadResponse(command.StartsWith("PASS ") ? "PASS" : command);
		}
		private string ReadResponse(string command) {
			string response = ReadLine();
			// Any answer not starting with +OK, such as -ERR, throws with the server's line.
			if (!response.StartsWith("+OK"))
				throw new PopException("POP3 server refused " + command + ": " + response);
			return response;
		}
		// Reads the lines up to the terminating "." line, removing the dot stuffing.
		private string ReadMultipleLines() {
			StringBuilder text = new StringBuilder();
			string line;
			// For example "..x" becomes ".x", while a lone "." ends the answer.
			while ((line = ReadLine()) != ".") {
				if (line.StartsWith(".")) line = line.Substring(1);
				text.Append(line + "\r\n");
			}
			return text.ToString();
		}
		// Reads one line, one character for each byte, without its line end.
		private string ReadLine() {
			StringBuilder line = new StringBuilder();
			int character;
			// Pop3Message turns these characters back into the original bytes, so no decoding may
			// happen here.
			while ((character = ReadByte()) != '\n')
				line.Append((char)character);
			if (line.Length > 0 && line[line.Length - 1] == '\r') line.Length--;
			return line.ToString();
		}
		private int ReadByte() {
			// Refills only after every buffered byte is used; a read of 0 bytes means the server
			// closed the connection.
			if (bufferPosition == bufferLength) {
				try {
					bufferLength = stream.Read(buffer, 0, buffer.Length);
				} catch(IOException e) {
					throw ConnectionError(e);
				}
				bufferPosition = 0;
				if (bufferLength == 0) throw new PopException("POP3 server at " + Address + " closed the connection");
			}
			return buffer[bufferPosition++];
		}
		private PopException ConnectionError(IOException e) {
			SocketException socketError = e.InnerException as SocketException;
			// .NET reports a read time out as TimedOut, Mono as WouldBlock
			if (socketError != null && (socketError.SocketErrorCode == SocketError.TimedOut || socketError.SocketErrorCode == SocketError.WouldBlock))
				return TimeOutError(e);
			return new PopException("Connection to POP3 server at " + Address + " failed: " + e.Message, e);
		}
		private PopException TimeOutError(Exception e) {
			return new PopException("POP3 server at " + Address + " did not answer within " + timeOut.ToString(CultureInfo.InvariantCulture) + " seconds", e);
		}
	}
}
