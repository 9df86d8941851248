namespace PelneRio
{
	/// <summary>
	/// Used in internal queue event logging
	/// </summary>
	public enum QueueAction 
	{
		/// <summary>
		/// A queue add event
		/// </summary>
		Add = 1,
		/// <summary>
		/// A queue remove event
		/// </summary>
		Remove = 2
	};
}
