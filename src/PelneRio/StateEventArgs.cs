using System;
using System.Windows.Forms;

namespace PelneRio
{
	/// <summary>
	/// Raised when state is changed
	/// </summary>
	public sealed class StateEventArgs : EventArgs
	{
		/// <summary>
		/// Set only in the constructor; handlers cannot change the reported state or sender.
		/// </summary>
		private CheckState state;
		/// <summary>
		/// Kept alongside the handler's sender argument, so the source stays with the args when
		/// they are passed on.
		/// </summary>
		private object sender;
        ///<summary>
        /// Constructor
        ///</summary>
        ///<param name="sender">The object that sent the event.</param>
        ///<param name="e">The state to change to.</param>
		public StateEventArgs(object sender, CheckState e)
		{
			this.state = e;
			this.sender = sender;
		}

        ///<summary>
        /// The state to change to
        ///</summary>
		public CheckState State
		{
			get
			{
				return this.state;
			}
		}

		///<summary>
		///The object that sent the event.
		///</summary>
		public object Sender
		{
			get
			{
				return this.sender;
			}
		}
	}

    ///<summary>
    /// Handles a change of state
    ///</summary>
	public delegate void StateEventHandler(object sender, StateEventArgs e);
}
