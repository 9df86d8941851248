using System;
using System.Globalization;
using System.Net;
using System.Text;

namespace PelneRio.Mail.Smtp {
	/// <summary>
	/// SMTP client sending plain text messages.
	/// </summary>
	public class Mailer {
		/// <summary>
		/// Format of a message's body.
		/// </summary>
		public enum MailFormat {
			/// <summary>Plain text.</summary>
			Text
		}

		/// <summary>
		/// One connection per Mailer; every method below works on this server and reports failures
		/// through Err rather than by throwing.
		/// </summary>
		private SmtpServer server = new SmtpServer();
		private bool connected;
		private Exception err;

		/// <summary>
		/// Connects to the SMTP server.
		/// </summary>
		/// <param name="host">Name or address of the server.</param>
		/// <param name="port">Port of the server.</param>
		/// <returns>False if the connection failed; <see cref="Err"/> says why.</returns>
		public bool Connect(string host, int port) {
			// Later calls check this flag and return false, without touching the server, until a
			// connect has succeeded.
			connected = server.Connect(host, port);
			// A failed connect always stores the socket error as the inner exception, so its
			// message can be appended here.
			if (!connected)
				err = new Exception("Could not connect to " + host + ":" + port.ToString(CultureInfo.InvariantCulture) + ": "
					+ server.Err.InnerException.Message, server.Err);
			return connected;
		}
		/// <summary>
		/// Reads the server's greeting, greets it (EHLO, or HELO if EHLO is refused) and, if a login is given, logs in with AUTH LOGIN.
		/// </summary>
		/// <param name="login">User name; empty if the server needs no login.</param>
		/// <param name="password">Password.</param>
		/// <returns>False if the server refused or the connection failed; <see cref="Err"/> says why.</returns>
		public bool AuthLogin(string login, string password) {
			if (!connected) return false;
			// The server speaks first; its 220 greeting has to be read before EHLO, or every later
			// reply is matched to the wrong command.
			if (!server.ResponseOK("220")) return Fail();
			string hostName = Dns.GetHostName();
			if (!server.SendCommand("EHLO " + hostName)) return Fail();
			// A server that does not know EHLO refuses it, and HELO is tried on the same
			// connection.
			if (!server.ResponseOK("250")) {
				if (!server.SendCommand("HELO " + hostName) || !server.ResponseOK("250")) return Fail();
			}
			// An empty login skips AUTH entirely, for servers that accept mail without one.
			if (login.Length == 0) return true;
			// AUTH LOGIN sends the user name and then the password as base64 of their UTF-8 bytes;
			// each step needs 334, and the last one needs 235.
			if (!server.SendCommand("AUTH LOGIN") || !server.ResponseOK("334")
				|| !server.SendCommand(Convert.ToBase64String(Encoding.UTF8.GetBytes(login))) || !server.ResponseOK("334")
				|| !server.SendCommand(Convert.ToBase64String(Encoding.UTF8.GetBytes(password))) || !server.ResponseOK("235"))
				return Fail();
			return true;
		}
		/// <summary>
		/// Sends a message.
		/// </summary>
		/// <param name="from">Sender's address.</param>
		/// <param name="to">Recipient's address.</param>
		/// <param name="subject">Subject.</param>
		/// <param name="body">Text of the message.</param>
		/// <param name="format">Format of the body.</param>
		/// <returns>False if the server refused the message or the connection failed; <see cref="Err"/> says why.</returns>
		public bool SendMessage(string from, string to, string subject, string body, MailFormat format) {
			if (!connected) return false;
			string text = "From: " + from + "\r\n" + "To: " + to + "\r\n" + "Subject: " + subject + "\r\n" + "\r\n" + body + "\r\n";
			if (!server.SendCommand("MAIL FROM:<" + from + ">") || !server.ResponseOK("250")
				|| !server.SendCommand("RCPT TO:<" + to + ">") || !server.ResponseOK("25")	// 250 or 251
				|| !server.SendCommand("DATA") || !server.ResponseOK("354")
				|| !server.SendData(text.Replace("\n.", "\n..")) || !server.SendCommand(".") || !server.ResponseOK("250"))
				return Fail();
			return true;
		}
		/// <summary>
		/// Sends QUIT and closes the connection.
		/// </summary>
		/// <returns>False if not connected, or the server did not answer QUIT; <see cref="Err"/> says why.</returns>
		public bool Disconnect() {
			if (!connected) return false;
			// Cleared before QUIT, so a failed QUIT or close still leaves the mailer disconnected.
			connected = false;
			bool quit = server.SendCommand("QUIT") && server.ResponseOK("221");
			// This records why QUIT failed, but the streams are still closed; the return value
			// keeps the QUIT result.
			if (!quit) Fail();
			if (!server.Disconnect()) return Fail();
			return quit;
		}

		/// <summary>
		/// Why the last call returned false.
		/// </summary>
		public Exception Err {
			get {return err;}
		}

		private bool Fail() {
			err = server.Err;
			// The inner message is folded into the outer one, e.g. "SendCommand Error: " followed
			// by the socket's message.
			if (err.InnerException != null) err = new Exception(err.Message + ": " + err.InnerException.Message, err.InnerException);
			return false;
		}
	}
}
