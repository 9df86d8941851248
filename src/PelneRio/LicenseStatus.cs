namespace PelneRio
{
	/// <summary>
	/// Summary description for LicenseStatus
	/// </summary>
	public enum LicenseStatus
	{
		/// <summary>
		/// The current license key is in good standing
		/// </summary>
		Active = 0,
		/// <summary>
		/// The current licensing period has expired and functionality has been restricted
		/// </summary>
		Free = 1,
		/// <summary>
		/// The license key has been revoked
		/// </summary>
		Rejected = 2,
		/// <summary>
		/// The status of the currently installed license is not known
		/// </summary>
		Unknown = 3}
	// Active is 0, so an uninitialized LicenseStatus reads as Active rather than Unknown.
	;
}
