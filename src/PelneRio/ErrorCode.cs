namespace PelneRio
{
	/// <summary>
	/// Defines the severity level of warning messages
	/// </summary>
	public enum ErrorCode
	{
		/// <summary>
		/// No critical or important warning; messages are simply informative
		/// </summary>
		NoError = 0,
		/// <summary>
		/// NoError is 0, so an unset ErrorCode field reads as NoError.
		/// </summary>
		Email = 1,
		/// <summary>
		/// A connectivity issue has occured
		/// </summary>
		Connection = 2,
		/// <summary>
		/// An order processing error has been encountered
		/// </summary>
		Order = 3,
		/// <summary>
		/// User interface error
		/// </summary>
		UI	= 4,
		/// <summary>
		/// A fatal error has occured
		/// </summary>
		Critical = 5 }
	;
}
