/*
 * A thin TcpClient wrapper for an SMTP exchange. Connect opens the socket and line reader and
 * writers, SendCommand writes CRLF-terminated commands, ResponseOK checks the reply code, SendData
 * writes raw text and Disconnect closes everything. Methods return false instead of throwing, and
 * the cause is kept in Err. Connect must succeed before the other calls.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace PelneRio.Mail.Smtp {
	internal class SmtpServer {
		private Exception err;
		private TcpClient client;
		private NetworkStream stream;
		private StreamReader reader;
		private StreamWriter writer;
		private StreamWriter dataWriter;

		public SmtpServer() {
			client = new TcpClient();
		}

		public bool Connect(string ServerName, int Port) {
			try {
				client.Connect(ServerName, Port);
				stream = client.GetStream();
				reader = new StreamReader(stream);
				writer = new StreamWriter(stream);
				// dataWriter shares the stream but keeps the default NewLine. It is used only with
				// Write, so callers supply their own line endings.
				dataWriter = new StreamWriter(stream);
				writer.NewLine = "\r\n";
				writer.AutoFlush = true;
				dataWriter.AutoFlush = true;
				return true;
			} catch(Exception e) {
				err = new Exception("Connect Error", e);
				return false;
			}
		}
		public bool SendCommand(string cmd) {
			try {
				writer.WriteLine(cmd);
				return true;
			} catch(IOException e) {
				err = new Exception("SendCommand Error", e);
				return false;
			}
		}
		public bool ResponseOK(string resp) {
			try {
				string respStr = null;
				int c = 0;
				while (respStr == null) {
					// Sleeps 25*c ms before each read (0, 25, 50, 75, 100) and gives up with a
					// timeout error on the fifth pass.
					Thread.Sleep(25 * c);
					respStr = reader.ReadLine();
					if (c++ == 4) {
						err = new Exception("Timeout reached waiting server response.");
						return false;
					}
				}
				// Lines with '-' after the three-digit code, such as "250-SIZE", are continuation
				// lines. They are skipped so that only the final line, such as "250 OK", is
				// compared with resp.
				while (respStr != null && respStr.Length > 3 && respStr[3] == '-')
					respStr = reader.ReadLine();
				if (respStr == null || ! respStr.StartsWith(resp)) {
					err = new Exception("Invalid command response:\n" + respStr);
					return false;
				}
				return true;
			} catch(IOException e) {
				err = new Exception("ResponseOK Error", e);
				return false;
			}
		}
		public bool SendData(string data) {
			try {
				dataWriter.Write(data);
				return true;
			} catch(IOException e) {
				err = new Exception("SendData Error", e);
				return false;
			}
		}
		public bool Disconnect() {
			try {
				reader.Close();
				reader = null;
				writer.Close();
				writer = null;
				dataWriter.Close();
				dataWriter = null;
				stream.Close();
				stream = null;
				client.Close();
				return true;
			} catch(IOException e) {
				err = new Exception("Disconnect Error", e);
				return false;
			}
		}

		public Exception Err {
			get {return err;}
		}
	}
}
