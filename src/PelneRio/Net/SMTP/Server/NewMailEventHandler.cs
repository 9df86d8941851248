namespace PelneRio.Net.SMTP.Server
{
	/// <summary>
	/// Handles a message received by the SMTP_Server
	/// </summary>
	public delegate void NewMailEventHandler(object sender, NewMail_EventArgs e);
}
