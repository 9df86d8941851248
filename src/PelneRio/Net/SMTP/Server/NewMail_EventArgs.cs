using System;
using System.IO;

namespace PelneRio.Net.SMTP.Server
{
	/// <summary>
	/// Holds a message received by the SMTP_Server
	/// </summary>
	public class NewMail_EventArgs : EventArgs
	{
		/// <summary>
		/// The session builds this stream and does not touch it again after the handlers return.
		/// </summary>
		private Stream messageStream;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="messageStream">The received message, positioned at its start</param>
		internal NewMail_EventArgs(Stream messageStream)
		{
			this.messageStream = messageStream;
		}

		/// <summary>
		/// The message as the client sent it after DATA, without the dot stuffing
		/// and without the closing "." line, positioned at its start
		/// </summary>
		public Stream MessageStream
		{
			get {return messageStream;}
		}
	}
}
