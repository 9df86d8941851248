using System;

namespace PelneRio
{
	/// <summary>
	/// Version codes for PelneRio software licenses
	/// </summary>
	public enum LicenseVersion
	{
		/// <summary>
		/// Limited to Account Orders
		/// </summary>
		Standard = 187,
		/// <summary>
		/// Account Orders + Multiple Order Entry
		/// </summary>
		Pro = 287,
		/// <summary>
		/// Account Orders + Multiple Order Entry + TradeStation8 + TradeStation 2000i + SMTP Mail interface
		/// </summary>
		Ultra = 387}
	// Values are not sequential, so an arbitrary int cast here may match no version.
	;
}
