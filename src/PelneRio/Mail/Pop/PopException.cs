using System;

namespace PelneRio.Mail.Pop {
	/// <summary>
	/// Thrown when a POP3 server refuses a command, or the connection to it fails or times out.
	/// </summary>
	public class PopException : Exception {
		/// <summary>
		/// Creates the exception with the given message.
		/// </summary>
		/// <param name="message">What went wrong, including the server's reply if there is one.</param>
		public PopException(string message) : base(message) {
		}
		/// <summary>
		/// Creates the exception with the given message and the exception that caused it.
		/// </summary>
		/// <param name="message">What went wrong.</param>
		/// <param name="innerException">The exception that caused this one.</param>
		public PopException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
