/*
 * Declares the handler signatures for message, connection, error, shutdown and trace
 * notifications, and the EventArgs classes that carry their data as public fields set by their
 * constructors. The two ClientData delegates take the client, both mailbox names, the payload and
 * an extra object as plain parameters instead of an EventArgs object.
 */
using System;

namespace BralaNex
{

	public delegate void BinmsgEventHandler (object sender, BinmsgEventArgs   e);
	public delegate void ConnectedEventHandler (object sender, System.EventArgs e);
	public delegate void DisconnectedEventHandler (object sender, System.EventArgs e);
	public delegate void ErrorEventHandler (object sender, ErrorEventArgs e);
	public delegate void ShutdownEventHandler (object sender, System.EventArgs e);
	public delegate void TraceEventHandler (object sender, TraceEventArgs e);
	public delegate void WhenmsgEventHandler (object sender, WhenmsgEventArgs e);

	public delegate void WhenmsgClientDataDelegate (DmhClient dmh,
													string destinationMailbox,
													string replyMailbox,
													string message,
													object clientData);

	/// <summary>
	/// Same shape as the text variant, but the payload is a byte array instead of a string.
	/// </summary>
	public delegate void BinmsgClientDataDelegate (DmhClient dmh,
												   string destinationMailbox,
												   string replyMailbox,
												   byte[] data,
												   object clientData);

	public class ErrorEventArgs : System.EventArgs {
		public int errnum;
		public string text;

		public ErrorEventArgs (int errnum, string text) {
			this.errnum = errnum;
			this.text = text;
		}
	}

	public class TraceEventArgs : System.EventArgs {
		public string text;

		public TraceEventArgs (string t) {
			text = t;
		}
	}

	public class WhenmsgEventArgs : System.EventArgs {
		public string destinationMailbox;
		public string replyMailbox;
		public string message;
		public object clientData;

		/// <summary>
		/// clientData stays null here; use the four-argument overload to attach an object.
		/// </summary>
		public WhenmsgEventArgs (string dbox, string rbox, string msg) {
			destinationMailbox = dbox;
			replyMailbox = rbox;
			message = msg;
			clientData = null;
		}

		public WhenmsgEventArgs (string dbox, string rbox, string msg, object cd) {
			destinationMailbox = dbox;
			replyMailbox = rbox;
			message = msg;
			clientData = cd;
		}
	}

}
