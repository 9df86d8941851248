/*
 * Event-argument types that carry a sender and the details of error, connection, login,
 * order-queue and pending-order notifications, each read back through get-only properties. When
 * given a null order, the constructors that take one store an empty OrderParser("") or an
 * OrderValidator(null, null) instead, so handlers can read Order without a null check.
 */
using System;

namespace PelneRio {
	public class ErrorEventArgs : EventArgs {
		private ErrorCode errorCode;
		private string message = "";
		private OrderParser order;
		private object sender;

		public ErrorEventArgs(object sender, ErrorCode e, string msg, OrderParser order) {
			errorCode = e;
			message = msg;
			this.sender = sender;
			// A null order becomes an OrderParser built from an empty line, so Order is never
			// null.
			if (order == null) this.order = new OrderParser("");
			else this.order = order;
		}
		/// <summary>
		/// Used for errors not tied to an order, such as FileWatcher failures; it passes null,
		/// which the main constructor replaces with an empty order.
		/// </summary>
		public ErrorEventArgs(object sender, ErrorCode e, string msg) : this(sender, e, msg, null) {
		}
		public ErrorCode ErrorCode {
			get {return errorCode;}
		}
		public string Message {
			get {return message;}
		}
		public OrderParser Order {
			get {return order;}
		}
		public object Sender {
			get {return sender;}
		}
	}

	public class ConnectionEventArgs : EventArgs {
		private string message = String.Empty;
		private object sender;

		public ConnectionEventArgs(object sender, string msg) {
			message = msg;
			this.sender = sender;
		}
		public string Message {
			get {return message;}
		}
		public object Sender {
			get {return sender;}
		}
	}

	public class LoginEventArgs : EventArgs {
		private bool status;
		private object sender;

		public LoginEventArgs(object sender, bool status) {
			this.status = status;
			this.sender = sender;
		}
		public bool Status {
			get {return status;}
		}
		public object Sender {
			get {return sender;}
		}
	}

	public class OrderQueueEventArgs : EventArgs {
		private OrderParser order;
		private QueueAction action;
		private object sender;

		public OrderQueueEventArgs(object sender, QueueAction action, OrderParser order) {
			// Same null substitution as ErrorEventArgs, so queue handlers always get an
			// OrderParser.
			if (order == null) this.order = new OrderParser("");
			else this.order = order;
			this.action = action;
			this.sender = sender;
		}
		public OrderParser Order {
			get {return order;}
		}
		public QueueAction Action {
			get {return action;}
		}
		
		public object Sender {
			get {return sender;}
		}
	}

	public class PendingOrdersEventArgs : EventArgs {
		private QueueAction action;
		private OrderValidator order = null;
		private object sender;

		public PendingOrdersEventArgs(object sender, QueueAction action, OrderValidator order) {
			// A null validator is replaced by one built from a null order and a null connection,
			// keeping Order non-null.
			if (order == null) this.order = new OrderValidator(null, null);
			else this.order = order;
			this.action = action;
			this.sender = sender;
		}
		public OrderValidator Order {
			get {return order;}
		}
		public QueueAction Action {
			get {return action;}
		}
		public object Sender {
			get {return sender;}
		}
	}
}
