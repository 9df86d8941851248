/*
 * Runs delegates on the thread that built this object, through a hidden Control created there.
 * Invoke and AsyncInvoke call the delegate directly when already on that thread, and otherwise
 * marshal it with Control.Invoke or BeginInvoke.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace PelneRio
{
	/// <summary>
	/// Summary description for SynchronizeInvoke.
	/// </summary>
	public class SynchronizeInvoke
	{
		private delegate void Invoker(Delegate method, object[] args);
		private Control synchronizingObject;

		private Thread targetThread = null;

		public void AsyncInvoke(Delegate method, object[] args)
		{
			if(Thread.CurrentThread == targetThread)
				method.Method.Invoke(method.Target, args);
			else
				this.synchronizingObject.BeginInvoke(method, args);
		}

		public object Invoke(Delegate method, object[] args)
		{
			if(Thread.CurrentThread == this.targetThread)
				return method.Method.Invoke(method.Target, args);
			else
				return this.synchronizingObject.Invoke(method, args);
		}

		public SynchronizeInvoke()
		{
			synchronizingObject = new Control();
			// Creating the control now, on the constructing thread, ties it to that thread so
			// later Invoke and BeginInvoke calls run there.
			synchronizingObject.CreateControl();

			this.targetThread = Thread.CurrentThread;
		}
	}
}
