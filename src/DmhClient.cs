using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace BralaNex {
    /// <summary>
    ///   ClientID is assigned by the DMH Server.  It cannot be changed by the user
    /// </summary>
    public class DmhClient : Component {
        private const uint DMH_MAGIC = 0xABC0BEEF;
        private const int DONT_USE_BRACES = 1;
        private const int USE_BRACES = 2;
        private const int BRACES_UNMATCHED = 4;
        private const string EMPTY_STRING = "";
        private const string PENDING = "PENDING";
        private const string TIMEOUT = "TIMEOUT";

        // connection states
        private const int STATE_IDLE = 0;
        private const int STATE_INITIALIZE = 1;
        private const int STATE_RESOLVE = 4;
        private const int STATE_CONNECT = 5;
        private const int STATE_PROTOCOL = 6;
        private const int STATE_READY = 7;
        private const int STATE_DISCONNECT = 8;
        private const int STATE_ERROR = 9;
        private const int STATE_READ_WRITE = 512;

        private uint magic;
        private int count_in;
        private condition_var dpcmds;
        private condition_var dp_cv;
        private DString dp_rpc_data;
        private int dp_rpc_rc;
        private Socket fd;
        private string groupname;
        private int idcounter;
        private string idroot;
        private int port;
        private Thread sender;
        private DSQueue sendQ;
        private float server_dmh_version;
        private condition_var threadct_cv;
        private int threadct;
        private Type type_txtmsg;
        private Type type_binmsg;
        private UTF8Encoding utf8encoding;
        private System.Collections.Specialized.ListDictionary whenmsg_again;
        private Hashtable whenmsgs;

        private string m_ClientID = "";
        [Category( "Data" ), Browsable( false ),
         Description( "DMH Server assigned unique ID" )]
        public string ClientID { get { return m_ClientID; } }

	/// <summary>
	///   User can save an object reference in ClientObject for later
	///   recall.  DmhClient does not use this object.
	/// </summary>
	private object m_ClientObject;
	[Category( "Data" ), Browsable( false ),
	 Description("Can save/recall an object reference")]
	public object ClientObject {
		get { return m_ClientObject; }
		set { m_ClientObject = value; }
	}

	/// <summary>
	///   User can save a string value in ClientValue for later
	///   recall.  DmhClient does not use this value
	/// </summary>
	private string m_ClientValue;
	[Category( "Data" ), Description( "user-defined value, can set at design time" ), Browsable( true )]
	public string ClientValue {
		get { return m_ClientValue; }
		set { m_ClientValue = value; }
	}

	/// <summary>
	///   DefaultTimeout controls the default time returned when
	///   the TimedWhenmsg(), TimedReceive, or Send() methods are used
	///   with an unusable (NULL, 0, etc.) timeout value.  Default value is
	///   30 seconds.
	/// </summary>
	private int m_DefaultTimeout = 30;
	[Category( "Behavior" ), Description( "Default timeout interval for timed transactions" ),
	 Browsable( true ), DefaultValue( 30 )]
	public int DefaultTimeout {
		get { return m_DefaultTimeout; }
		set {
			// 86399 is one second less than a day, so the accepted range is 1 second to just under
			// 24 hours.
			if (value >= 1 && value <= 86399) {
				m_DefaultTimeout = value;
			} else {
			    throw new ArgumentOutOfRangeException("DefaultTimeout", value,
							  "must be 1..86399 seconds");
			}
		}
	}

	/// <summary>
	///  Description is for assigning an end user defined value,
	///  which is also sent to the DMH server.  This value can be
	///  viewed in the DMH Server's status window.
	///
	///  It is meant to be a human-readable name for a running program that is useful
	///  for identifying and investigating connections to the DMH Server, and
	///  it is not part of DMH Packet Protocol.
	/// </summary>
	private string m_Description = "";
	[Category( "Data" ), Description( "client description viewable from DMH Server status window" ),
	 Browsable( true ), DefaultValue("")]
	public string Description {
		get { return m_Description; }
		set { m_Description = value; }
	}

	private string m_mhgroup = "";
	[Category( "Data" ), Browsable( false ),
	 Description( "hostname:port of the DMH server" )]
	public string DmhGroup { get { return m_mhgroup; } }

	/// <summary>
	/// Group name of the DMH Server, used to generate TCP/IP port number
	/// </summary>
	private string m_RemoteGroup = "mbx";
	[Category( "Data" ), Description( "The name of the DMH server message group" ),
	 Browsable( true ), DefaultValue("mbx")]
	public string RemoteGroup {
		get { return m_RemoteGroup; }
		set {
			// Char.IsLetterOrDigit accepts non-ASCII letters and digits as well as ASCII ones.
			for ( int len = value.Length, i = 0;  i < len;  i++ ) {
				if ( ! Char.IsLetterOrDigit(value[i])  &&  value[i] != '_' ) {
				    throw new ArgumentOutOfRangeException("RemoteGroup", value,"Group name is restricted to ANSI alphabet, digits or _");
				}
			}
			m_RemoteGroup = value;
		}
	}

	/// <summary>
	/// Hostname of server to connect to
	/// </summary>
	private string m_RemoteHost = "";
	[Category( "Data" ), Description( "The TCP/IP hostname of the DMH server" ),
	 Browsable( true ), DefaultValue("")]
	public string RemoteHost {
		get { return m_RemoteHost; }
		set { m_RemoteHost = value; }
	}

	private int m_state = STATE_IDLE;
	[Category( "Data" ), Description( "communication connection state" ), Browsable( false )]
	public int State {
		get { return m_state; }
	}

	/// <summary>
	///   Trace display flags
	/// </summary>
	[Flags]
	public enum Tracebit {
		TRACE_READS  = 0x0001,
        TRACE_WRITES = 0x0002,
        TRACE_RECV   = 0x0004,
        TRACE_SEND   = 0x0008,
        TRACE_LOGIC  = 0x0010,
        TRACE_ALL    = 0x00ff    /* all bits defined */
	}
	/// <summary>
	///   Tracing is enabled if m_Tracebits is non-zero
	/// </summary>
	private Tracebit m_Tracebits = 0;
	[Category( "Behavior" ), Description( "control of diagnostic trace data" ),
	 Browsable( true ), DefaultValue( 0 )]
	public Tracebit Tracebits {
		get { return m_Tracebits; }
		set { m_Tracebits = value; }
	}
	/// <summary>
	///   Provide container support for UI designers
	/// </summary>
	private System.ComponentModel.Container components = null;

        /// <summary>
        ///  Handle reception of scalar messages
        /// </summary>
	public event BinmsgEventHandler Binmsg;
        protected virtual void OnBinmsg(BinmsgEventArgs e) {
          if (Binmsg != null) {
            Binmsg(this, e);
          }
        }
        /// <summary>
        ///   Client connected event 
        /// </summary>
	public event ConnectedEventHandler Connected;
        protected virtual void OnConnected(EventArgs e) {
          if (Connected != null) {
            Connected(this, e);
          }
        }
        /// <summary>
        ///   Client disconnected event 
        /// </summary>
	public event DisconnectedEventHandler Disconnected;
        protected virtual void OnDisconnected(EventArgs e) {
          if (Disconnected != null) {
            Disconnected(this, e);
          }
        }
        /// <summary>
        ///   Error event
        /// </summary>
	public event ErrorEventHandler Error;
        protected virtual void OnError(ErrorEventArgs e) {
          if (Error != null) {
            Error(this, e);
          }
        }
        /// <summary>
        ///   DMH Server shutdown event <remarks> The client is automatically
        ///   disconnected from the DMH server when it receives a shutdown
        ///   request (exit).  This event notifies all the Delegates of this
        ///   client instance that a DMH server shutdown has been requested.
        ///   If no other Delegates have been attached to this event, the client
        ///   will respond by shutting the application down with an Environment.Exit(0).
        /// </remarks>
        /// </summary>
        public event ShutdownEventHandler Shutdown;
        protected virtual void OnShutdown(EventArgs e) {
          if (Shutdown != null) {
            Shutdown(this, e);
          } else {
            // With no Shutdown handler attached, a server exit request ends the whole process.
            Environment.Exit(0);
          }
        }
        /// <summary>
        ///  Trace event
        /// </summary>
	public event TraceEventHandler Trace;
        protected virtual void OnTrace(TraceEventArgs e) {
          if (Trace != null) {
            Trace(this, e);
          }
        }
  
        protected void TTrace(string text) {
          OnTrace(new TraceEventArgs(text));
        }

        /// <summary>
        ///  Handle reception of timed messages
        /// </summary>
	public event WhenmsgEventHandler Whenmsg;
        protected virtual void OnWhenmsg(WhenmsgEventArgs e) {
          if (Whenmsg != null) {
            Whenmsg(this, e);
          }
        }

        public DmhClient(System.ComponentModel.IContainer container) {
	    //
	    // Required for Windows.Forms Class Composition Designer support
	    //
	    container.Add(this);
	    InitializeComponent();

	    construct();
        }

        public DmhClient() {
	    // This call is required by the Windows.Forms Designer.
	    InitializeComponent();

	    construct();
        }
        private void construct() {
	    count_in = 0;
	    dpcmds = new condition_var();
	    dp_cv = new condition_var();
	    dp_rpc_data = new DString();
	    dp_rpc_rc = 0;
	    fd = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
	    groupname = "";
	    idcounter = 0;
	    idroot = "";
	    listener = null;
	    magic = DMH_MAGIC;
	    port = 0;
	    receivelist = new DString();
	    sender = null;
	    sendQ = new DSQueue();
	    server_dmh_version = 0;
	    threadct = 0;
	    threadct_cv = new condition_var();
	    type_binmsg = typeof( dmh_binmsg );
	    type_txtmsg = typeof( dmh_msg );
	    whenmsgs = new Hashtable();
	    whenmsg_again = new System.Collections.Specialized.ListDictionary();
            utf8encoding = new UTF8Encoding(false);
        }
        ~DmhClient() {
          Dispose(false);
        }
	///
	/// Clean up any resources being used.
	///
	/// This is where we perform teardown that would otherwise
	/// be done in the destructor.  However, because other threads
	/// may still be running, we replace the explicit finalize
	/// with a causal destructor.  Explicit destructors are normally
	/// problematic with multi-threaded program design.  This
	/// is an attempt to minimize thread hazards.
	///
	/// .NET users MUST be certain that a Dispose() method is
	/// executed to clean up threads (Dispose is the C++ destructor
	/// equivalent, and its presence is an artifact
	/// of the .NET design requirments for all child classes to
	/// include it).
	///
        protected override void Dispose( bool disposing ) {
          if( disposing && (components != null) ) {
	    components.Dispose();
	  }
	  // Disconnect runs first, while the sender thread is still alive to flush the close request.
	  // Only after that are the sender and listener told to stop.
	  Disconnect();
	  Thread local_sender = sender;
	  sender = null;
	  sendQ.interrupt();
	  // Clearing magic makes sender_run, listener_run and SendFlush return at their next check.
	  magic = 0;
	  lock ( whenmsgs.SyncRoot ) {
	    whenmsgs.Clear();
	  }
	  lock ( whenmsg_again.SyncRoot ) {
	    whenmsg_again.Clear();
	  }
	  if ( local_sender != null  &&  local_sender.IsAlive ) {
	    // The join is bounded to one second so Dispose cannot hang on a sender stuck in a blocking
	    // send.
	    local_sender.Join( 1000 );
	  }
	  base.Dispose( disposing );
        }
	//
	// Disconnect all abort waits, return with error
	//
	// DO NOT NEST the connection state lock with the pending calls lock
	//
	/// <summary>
	///    Causes synchronous message send-and-reply, and timed
	///    receives to end immediately with a TIMEOUT return value
	/// </summary>
	[Description( "Abort send-and-reply and modal waits" )]
	public void Abort() {
	//
	// Cancel any any other level's RPC calls that are waiting here
	//
	  dp_cv.setlock();
	  // Only a pending RPC (rc -1) is completed. Its waiter wakes and gets TIMEOUT as its result.
	  if ( dp_rpc_rc == -1 ) {
	      dp_rpc_data.SetLength(0);
	      dp_rpc_data.Append( TIMEOUT );
	      dp_rpc_rc = 1;
	      if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	        TTrace( "Pending RPC aborted" );
	      }
	      dp_cv.signal();
	  }
	  dp_cv.unlock();
	//
	// Cancel all timed Whenmsgs waits
	//
	  DString abort_list = new DString();
	  Hashtable woken = new Hashtable();
	  lock ( whenmsgs.SyncRoot ) {
	     string box;
	     whenmsg_rec whenmsg;
	     System.Collections.ArrayList local_list = new System.Collections.ArrayList();
	     IDictionaryEnumerator ide = whenmsgs.GetEnumerator();
//
// Make list of boxnames to remove
//
	     while ( ide.MoveNext() ) {
		   whenmsg = (whenmsg_rec) ide.Value;
		   if ( whenmsg != null  &&  whenmsg.ClientData != null ) {
		     Type dataType = whenmsg.ClientData.GetType();
		     // Only timed receives (dmh_msg / dmh_binmsg client data) are aborted here. Whenever
		     // and Whennext registrations are left armed.
		     if ( dataType == type_txtmsg  ||  dataType == type_binmsg ) {
		       box = (string) ide.Key;
                       local_list.Add( box );
                       abort_list.AppendElement( box );
		       if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
		         TTrace( "Aborting timed receive for box " + box );
		       }
		       woken[ box ] = whenmsg.ClientData;
		     }
		   }
	     }
//
// Remove entries from active whenever request table
//
	     for ( int h = 0;  h < local_list.Count;  h++ ) {
	         box = (string) local_list[h];
		 whenmsgs.Remove( box );
	     }
          } // lock
	//
	// Wake the waiters once whenmsgs is unlocked: a TimedReceive that is still registering holds
	// its own lock while it waits for whenmsgs.
	//
	  foreach ( DictionaryEntry w in woken ) {
	    if ( w.Value.GetType() == type_txtmsg ) {
	      // The receiver is called directly, with TIMEOUT as the message, so the blocked
	      // TimedReceive wakes at once. The binary variant passes null, which its waiter also
	      // reads as a timeout.
	      timed_receiver( this, (string) w.Key, null, TIMEOUT, w.Value );
	    } else {
	      timed_binreceiver( this, (string) w.Key, null, null, w.Value );
	    }
	  }
	//
	// Cancel the DMH Server SIDE whenever for these boxnames
	// Note that we DON'T cancel the whenever if we're doing a synchronous
	// destructor.
	//
	  if ( m_state == STATE_READY  &&  abort_list.Length() > 0 ) {
	    DString cmd = new DString();
	    cmd.AppendElement( "mh_clientunreceive" );
	    cmd.AppendElement( abort_list.Value() );
	    RDO( cmd );
	  }
	//
	// Update server info about our current receive boxes
	//
	  if ( abort_list.Length() > 0 ) {
	    receive_list();
	  }
	} // method Abort()
//----------------------------------------------------------------------
	private byte[] bin2utf8( byte[] data, int msglen, int offset ) {
	  int i = 0;
	  int j = 0;
	  int datalen = data.Length - offset;
          // msglen selects a prefix only when it is non-negative and shorter than what follows
          // offset. Otherwise the rest of the array from offset is used.
          if ( msglen >= 0  &&  msglen < datalen ) {
	    datalen = msglen;	// use the explicit msglen instead
	  }
	  // Each input byte becomes at most two output bytes, plus one for the trailing NUL.
	  byte[] mh_buf = new byte[2*datalen + 1];
	//
	  while ( i < datalen ) {
	    byte ch = data[ offset + i++ ];
	    if ( ch != 0  &&  ch <= 127 ) {
	      mh_buf[j++] = ch;
	      continue;
	    } else if ( ch == 0 ) {
	      // A zero byte is written as the two-byte form C0 80, so the encoded message never
	      // contains a raw NUL.
	      mh_buf[j++] = 0xc0;
	      mh_buf[j++] = 0x80;
	      continue;
	    } else if (ch <= 191) {
	      // Bytes 0x80..0xBF go after C2 unchanged. For example, 0xA9 becomes C2 A9.
	      mh_buf[j++] = 0xc2;
	      mh_buf[j++] = ch;
	      continue;
	    } else {
	      mh_buf[j++] = 0xc3;
	      // The precedence is 0xff - 64 = 0xBF, which clears bit 6. For example, 0xE9 becomes C3
	      // A9, and utf2bin restores it by setting bit 6 again.
	      mh_buf[j++] = (byte) (ch & 0xff - 64);
	      continue;
	    }
	  }
	  mh_buf[j++] =  0;
  	  return mh_buf;
	}
	private byte[] utf2bin( byte[] utf8 ) {
	  int i, j;
	  int utflen = utf8.Length;
	  byte tclbyte, utf8byte;
	  byte[] tclstring = new byte[utflen];
	  i = j = 0;
	//
	  while ( i < utflen ) {
	    tclbyte = utf8[i++];
	    if ( tclbyte != 0  &&  tclbyte < 128 ) {
	      tclstring[j++] = tclbyte;
	      continue;
	    } else if ( tclbyte == 0  ||  i >= utflen ) {
	      break;
	    }
	    utf8byte = utf8[i++];
	    if ( ( 0x80 & utf8byte )  ==  0 ) {
	       break;
	    }
	    if ( tclbyte == 0xc0  &&  utf8byte == 0x80 ) {
	      tclstring[j++] = 0;
	    } else if ( tclbyte == 0xc2 ) {
	      tclstring[j++] = utf8byte;
	    } else if ( tclbyte == 0xc3 ) {
	      // This is the inverse of the C3 case in bin2utf8. For example, C3 A9 becomes 0xA9 | 0x40
	      // = 0xE9.
	      tclstring[j++] = (byte) (utf8byte | 64);
	    } else {
	      break;
	    }
	 }
	 byte[] out_tclstring = new byte[j];
	 Array.Copy( tclstring, out_tclstring, j );
	 return out_tclstring;
        }
	private string utf2string( byte[] bytes ) {
	  return utf8encoding.GetString( bytes );
	}
	/// <summary>
	///   Send a message consisting of binary data
	/// </summary>
	/// <remarks> Converts the binary data into a suitable UTF-8 byte
	///   array, and sends the converted data to the DMH message-passing
	///   server.  If <paramref>replyMailbox</paramref> is specified, the reply address
	///   is also sent, for indirect communications.
	///   This method is  asynchronous. </remarks>
	[Description( "send a binary message" )]
	public string BinarySend( string destinationMailbox, byte[] binaryMessage ) {
	  return sendb( destinationMailbox,  bin2utf8( binaryMessage, -1, 0 ), null );
	}
	/// <summary>
	///   Send a message consisting of binary data
	/// </summary>
	/// <remarks> Converts the binary data into a suitable UTF-8 byte
	///   array, and sends the converted data to the DMH message-passing
	///   server.  If <paramref>replyMailbox</paramref> is specified, the reply address
	///   is also sent, for indirect communications.
	///   This method is  asynchronous. </remarks>
	[Description( "send a binary message" )]
	public string BinarySend( string destinationMailbox, byte[] binaryMessage,
				  int msglen ) {
	  return sendb( destinationMailbox,   bin2utf8( binaryMessage, msglen, 0 ), null );
	}
	/// <summary>
	///   Send a message consisting of binary data
	/// </summary>
	/// <remarks> Converts the binary data into a suitable UTF-8 byte
	///   array, and sends the converted data to the DMH message-passing
	///   server.  If <paramref>replyMailbox</paramref> is specified, the reply address
	///   is also sent, for indirect communications.
	///   This method is  asynchronous. </remarks>
	[Description( "send a binary message" )]
	public string BinarySend( string destinationMailbox, byte[] binaryMessage,
				  int msglen, string replyMailbox ) {
	  return sendb( destinationMailbox,   bin2utf8( binaryMessage, msglen, 0 ), replyMailbox );
	}
	/// <summary>
	///   Send a message consisting of binary data
	/// </summary>
	/// <remarks> Converts the binary data into a suitable UTF-8 byte
	///   array, and sends the converted data to the DMH message-passing
	///   server.  If <paramref>replyMailbox</paramref> is specified, the reply address
	///   is also sent, for indirect communications.
	///   This method is  asynchronous. </remarks>
	[Description( "send a binary message" )]
	public string BinarySend( string destinationMailbox, byte[] binaryMessage,
				  int msglen, int offset ) {
	  return sendb( destinationMailbox,   bin2utf8( binaryMessage, msglen, offset ), null );
	}
	/// <summary>
	///   Send a message consisting of binary data
	/// </summary>
	/// <remarks> Converts the binary data into a suitable UTF-8 byte
	///   array, and sends the converted data to the DMH message-passing
	///   server.  If <paramref>replyMailbox</paramref> is specified, the reply address
	///   is also sent, for indirect communications.
	///   This method is  asynchronous. </remarks>
	[Description( "send a binary message" )]
	public string BinarySend( string destinationMailbox, byte[] binaryMessage,
				  int msglen, int offset, string replyMailbox ) {
	  return sendb( destinationMailbox,   bin2utf8( binaryMessage, msglen, offset ), replyMailbox );
	}
	/// <summary>
	///   Send a message consisting of binary data
	/// </summary>
	/// <remarks> Converts the binary data into a suitable UTF-8 byte
	///   array, and sends the converted data to the DMH message-passing
	///   server.  If <paramref>replyMailbox</paramref> is specified, the reply address
	///   is also sent, for indirect communications.
	///   This method is  asynchronous. </remarks>
	[Description( "send a binary message with a specified reply mailbox" )]
	public string BinarySend( string destinationMailbox, byte[] binaryMessage,
				  string replyMailbox ) {
	  return sendb( destinationMailbox,   bin2utf8( binaryMessage, -1, 0 ), replyMailbox );
	}
	/// <summary>
	///   Registers the application to receive all messages sent to mailbox as
	///   Binmsg events (generates a Binmsg event once per message received)
	/// </summary>
	[Description( "register to receive all messages sent to a mailbox as Binmsg events" )]
	public string BinaryWhenever( string receiveMailbox ) {
	  return when( receiveMailbox, (int)(wmflags.WM_EVERY|wmflags.WM_BINARY), null, null );
	}
	[Description( "register to receive all messages sent to a mailbox as Binmsg events" )]
	public string BinaryWhenever( string receiveMailbox, object clientData ) {
	  return when( receiveMailbox, (int)(wmflags.WM_EVERY|wmflags.WM_BINARY|wmflags.WM_CLIENTDATA),
			 null, clientData );
	}
	/// <summary>
	///   Registers the application to receive the next message sent to mailbox as a
	///   Binmsg event (generates exactly one Binmsg event after registration or re-registration)
	/// </summary>
	[Description( "register to receive the next message sent to a mailbox as a Binmsg event" )]
	public string BinaryWhenmsg( string receiveMailbox ) {
	  return when( receiveMailbox, (int)(wmflags.WM_BINARY), null, null );
	}
	[Description( "register to receive the next message sent to a mailbox as a Binmsg event" )]
	public string BinaryWhenmsg( string receiveMailbox, object clientData ) {
	  return when( receiveMailbox, (int)(wmflags.WM_BINARY|wmflags.WM_CLIENTDATA), null, clientData );
	}
	/// <summary>
	///  Send a binary message to mailbox to be read by a logical consumer,
	///  and wait for a reply.
	/// </summary>
	[Description( "send-and-reply binary transaction" )]
	public byte[] BinaryXact( string destinationMailbox, byte[] binaryMessage ) {
	  return BinaryXact( destinationMailbox, binaryMessage, -1, 0, 0, null );
	}
	[Description( "send-and-reply binary transaction, using partial buffer" )]
	public byte[] BinaryXact( string destinationMailbox, byte[] binaryMessage,
				int msglen, int offset ) {
	  return BinaryXact( destinationMailbox, binaryMessage, msglen, offset, 0, null );
	}
	[Description( "send-and-reply binary transaction, non-default timeout" )]
	public byte[] BinaryXact( string destinationMailbox, byte[] binaryMessage,
			        int timeoutSeconds ) {
	  return BinaryXact( destinationMailbox, binaryMessage, -1, 0, timeoutSeconds, null );
	}
	[Description( "send-and-reply binary transaction, non-default reply mailbox" )]
	public byte[] BinaryXact( string destinationMailbox, byte[] binaryMessage,
					string replyMailbox ) {
	  return BinaryXact( destinationMailbox, binaryMessage, -1, 0, 0, replyMailbox );
	}
	[Description( "send-and-reply binary transaction, non-default timeout, specified reply mailbox" )]
	public byte[] BinaryXact( string destinationMailbox, byte[] binaryMessage,
				int timeoutSeconds, string replyMailbox ) {
	  return BinaryXact( destinationMailbox, binaryMessage, -1, 0, timeoutSeconds, replyMailbox );
	}

	[Description( "send-and-reply binary transaction, partial buffer, non-default timeout" )]
	public byte[] BinaryXact( string destinationMailbox, byte[] binaryMessage,
			       int msglen, int offset, int timeoutSeconds ) {
	  return BinaryXact( destinationMailbox, binaryMessage, msglen, offset, timeoutSeconds, null );
	}

        /// <summary>
	/// Send a binary message to mailbox to be read by a logical consumer,
	/// and wait for a reply using the values in timeoutSeconds and replyMailbox.
	/// </summary>
	/// <remarks>
	///  A null replyMailbox uses a unique mailbox that is cleaned up afterwards.
	///  Returns the reply data, or null on timeout or error.
	///  An Error event is raised with ErrorCode 50005 if replyMailbox is in use
	///  for a receiving method, 50007 if it could not be flushed, or 5006 if
	///  the send failed.
	/// </remarks>
  [Description( "send-and-reply binary transaction, no defaults" )]
  public byte[] BinaryXact( string destinationMailbox,
			    byte[] binaryMessage,
			    int msglen,
			    int offset,
			    int timeoutSeconds,
			    string replyMailbox
  			  )
       		{
	  if ( connection_check() != null ) {
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("DoXact TIMEOUT - no connection");
	    }
	    return null;
	  }
	  if ( boxname_is_null( destinationMailbox ) ) {
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("DoXact TIMEOUT - NULL destination");
	    }
	    return null;
	  }
	  // Zero or negative means DefaultTimeout, as in DoXact.
	  if ( timeoutSeconds <= 0 ) {
	    timeoutSeconds = DefaultTimeout;
	  }
	//
	// If replyMailbox is NULL, we use our own idcounter for the reply mailbox AND
	// clean up when we're done
	//
	// If whenever handlers are registered for the user-defined mailbox,
	// treat as an error.
	//
	  string reply;
	  bool own_reply;
	  // An absent or null-like reply mailbox gets a private generated name. own_reply records that
	  // this call owns that box and must close it afterwards.
	  if ( replyMailbox == null  ||  boxname_is_null( replyMailbox ) ) {
	    own_reply = true;
	    lock ( this ) {
	      idcounter++;
	      reply = idroot + idcounter;
	    }
	  } else {
	    own_reply = false;
	    whenmsg_rec whenmsg;
	    lock ( whenmsgs.SyncRoot ) {
	      whenmsg = (whenmsg_rec) whenmsgs[ replyMailbox ];
	    }
	    if ( whenmsg != null ) {
	      OnError( new ErrorEventArgs( 50005,
			  "replyMailbox " +  replyMailbox +
			  " is already in use for a receiving method" ) );
	      return null;
	    }
	    // A caller-supplied reply box is flushed first, so a stale message already in it is not
	    // taken as this transaction's reply.
	    if ( Flush( replyMailbox ) != null ) {
	      OnError( new ErrorEventArgs( 50007,
			"binXact() flush failed" ) );
	      return null;
	    }
	    reply = replyMailbox;
	  }

	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	    StringBuilder buffer = new StringBuilder();
	    buffer.Append("Thread " + Thread.CurrentThread.Name +
	 		  " binXact dest=" + destinationMailbox + " replyto=" + reply + " " );
	    buffer.Append("<binary data>");
	    TTrace( buffer.ToString() );
	  }

	//
	// SEND THE REQUEST
	//
	  byte[] utf8_msg = bin2utf8( binaryMessage, msglen, offset );
	  string err = sendb( destinationMailbox,  utf8_msg, reply );
	  if ( err != null ) {
	    OnError( new ErrorEventArgs( 5006, "binXact() send failed") );
	    return null;
	  }

	//
	// WAIT FOR RESPONSE
	//
	  byte[] result = timed_binreceive( reply, timeoutSeconds );
	  if ( result == null ) {
	    if ( own_reply ) {
	      // On timeout, the generated box is also handed to server-side cleanup. A late reply then
	      // does not stay there.
	      cleanupMailbox( reply );
	    }
	  }
	//
	// CLEAN UP
	//
	  if ( own_reply ) {
	    CloseMailbox( reply );
	  }
	  return result;
      	}
        /// <summary>
        /// Returns null if boxname syntax appears to follow the DMH mailbox naming convention,
        /// otherwise an error message
        /// </summary>
	private string boxname_check( string boxname ) {
          // An empty or null name passes this check. Callers that need a real box also call
          // boxname_is_null.
          if (boxname == null) return null;
	  int blen,   // length of strings
	  i;   // local loop counter
	  char cur;
	  blen = boxname.Length;
	  if ( blen == 0 ) {
	     return null;
	  }
	  for ( i = 0;  i < blen;  i++ ) {
	    cur = boxname[i];
	    if (cur >= 'a' && cur <= 'z') {
	      continue;
	    } else if (cur >= 'A' && cur <= 'Z') {
	      continue;
	    } else if (cur >= '0' && cur <= '9') {
	      continue;
	    } else if (cur == '_') {
	      continue;
	    } else if (i == 0) {
	      // Only the first character is limited to letters, digits and '_'. The punctuation listed
	      // below is accepted only after it.
	      return "mailbox name must start with an ANSI letter digit or underscore";
	    } else if (cur == '@' || cur == '.' || cur == ':' || cur == '!' || cur == '-') {
	      continue;
	    } else {
	      return "mailbox name must contain only ANSI letters, digits, -, _, ., !, :, or @";
	    }
	  }
	  return null;
	}
	/// <summary>
	///   Test case for null or maining all-NULL components
	/// </summary>
	private bool boxname_is_null( string boxname ) {
	  // Empty, "NULL" and any name starting with "NULL@" count as no mailbox.
	  if (boxname == null) return true;
	  if ( boxname.Length == 0 ) return true;
	  if ( boxname == "NULL" ) return true;
	  if (boxname.StartsWith("NULL@")) return true;
	  return false;
	}
	/// <summary>
	///    Clean up a reply mailbox with automatic flush
	/// </summary>
	private void cleanupMailbox( string box ) {
	  if ( connection_check() != null ) {
	    return;
	  }
          DString cmd = new DString();
	  // Older servers get a delayed flush-and-close command, and servers at version 1.2 or later
	  // get "mbx cleanup".
	  if ( this.server_dmh_version < 1.2 ) {
	    cmd.Append("after 1200000 {mh_box_flush ");
            cmd.Append(box);
            cmd.Append(" ; mbx close ");
            cmd.Append(box);
            cmd.Append("}");
	  } else {
	    cmd.Append("mbx cleanup ");
	    cmd.Append(box);
	  }
	  RDO( cmd );
	}
	/// <summary>
	///   Close the input mailbox
	/// </summary>
	[Description( "stop using & cleanup a mailbox" )]
	public string CloseMailbox( string mailbox ) {
	  whenmsg_rec whenmsg;
	  lock ( whenmsgs.SyncRoot ) {
	      whenmsg = (whenmsg_rec) whenmsgs[ mailbox ];
	      if ( whenmsg != null ) {
		whenmsgs.Remove( mailbox );
	      }
	  }// lock
	  if ( whenmsg == null ) {
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("CloseMailbox - box not armed");
	    }
	  } else if ( whenmsg.ClientData != null  &&
	              ( Object.ReferenceEquals( whenmsg.ClientData.GetType(), type_txtmsg )  ||
	                Object.ReferenceEquals( whenmsg.ClientData.GetType(), type_binmsg ) )
	            ) {

	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("Aborting timed receive for box " + mailbox );
	    }
	    if ( Object.ReferenceEquals( whenmsg.ClientData.GetType(), type_txtmsg ) ) {
		timed_receiver( this, mailbox, null, TIMEOUT, whenmsg.ClientData );
	    } else {
		timed_binreceiver( this, mailbox, null, null, whenmsg.ClientData );
	    }
	  }
	  string errmsg;
	  // The local handler is removed, and any timed receive woken, even without a connection. Only
	  // the server-side commands need one.
	  if ((errmsg = connection_check()) != null ) {
	    return errmsg;
	  }
	  DString cmd = new DString();
	  cmd.Append("mh_clientunreceive ");
	  cmd.Append(mailbox);
	  cmd.Append(" ; mh_box_flush ");
	  cmd.Append(mailbox);
	  cmd.Append(" ; mbx close ");
	  cmd.Append(mailbox);
          RDO(cmd);
	  return null;
      }
	/*
	  * Synchronous connection test
	  * Returns NULL if there appears to be a connection
	  */
	private string connection_check() {
	  if ( m_state != STATE_READY ) {
	    return "No DMH server connection";
	  }
	  return null;
      }

	/// <summary>
	///   Get the sent, consumed, pending counts using a mailbox argument
	/// </summary>
	/// <returns> null on error, or an array
	///           with {sent consumed pending} for counters respectively.
	/// </returns>
	/// <remarks>
	///   Counts the messages that have been sent, the messages that have been sent since
	///   the mailbox was opened, and the number of messages that have been sent but not
	///   yet received.
	/// </remarks>
	[Description( "get message counts: sent, consumed, pending" )]
	public int[] Counts( string mailbox ) {
	  // Counts returns null when there is no connection, when the mailbox name is invalid, on an
	  // RPC timeout, or when the reply does not have exactly three elements.
	  if (connection_check() != null) {
	    return null;
	  }
	  if ( boxname_check( mailbox ) != null ) {
	    return null;
	  }
	//
	// Ok, seems all right
	//
	  DString cmd = new DString();
	  cmd.Append("mbx count ");
	  cmd.Append( mailbox );
	  // dpcmds serializes callers of RPC, which refuses to run two requests at once.
	  dpcmds.setlock();
	  string rs = RPC(cmd);
          if (rs == TIMEOUT) {
	    dpcmds.unlock();
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("TIMEOUT or other error obtaining mailbox counts");
	    }
	    return null;
	  }
	  dpcmds.unlock();
	  string[] counts = ListSplit( rs );
	  if ( counts.Length != 3 ) {
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("Error obtaining mailbox counts");
	    }
	    return null;
	  } else {
	    int[] outcount = new int[3];
	    // The three elements are parsed as integers. A non-numeric element throws FormatException.
	    outcount[0] = Int32.Parse( counts[0] );
	    outcount[1] = Int32.Parse( counts[1] );
	    outcount[2] = Int32.Parse( counts[2] );
	    return  outcount;
	  }
	}
        /// <summary>
        ///   Disables all pending when calls
        /// </summary>
        [Description( "cancel all asynchronous receiving" )]
        public void Disarm() {
          Disarm( null );
        }
	/// <summary>
	///   Cancel any receive calls for a particular mailbox,
	///   including Whenmsg() and BinWhenmsg() calls.
	/// </summary>
	[Description( "cancel asynchronous receiving for a particular mailbox" )]
	public void Disarm( string mailbox ) {
          DString abort_list = new DString();
	  // A null mailbox disarms every registration except timed receives, which are left to Abort.
	  if ( mailbox == null ) {
	      lock ( whenmsgs.SyncRoot ) {
	        whenmsg_rec whenmsg;
		IDictionaryEnumerator ide = whenmsgs.GetEnumerator();
		System.Collections.ArrayList local_list = new System.Collections.ArrayList();
		while ( ide.MoveNext() ) {
		   mailbox = (string) ide.Key;
		   whenmsg = (whenmsg_rec) ide.Value;
		   if ( whenmsg != null  &&  whenmsg.ClientData != null ) {
		     Type dataType = whenmsg.ClientData.GetType();
		     if ( dataType == type_txtmsg  ||  dataType == type_binmsg ) {
		       continue;
		     }
		   }
		   local_list.Add( mailbox );
		}
		for ( int h = 0;  h < local_list.Count;  h++ ) {
	            mailbox = (string) local_list[h];
		    abort_list.AppendElement( mailbox );
		    whenmsgs.Remove( mailbox );
		}
	      }
	  } else {
	      whenmsg_rec whenmsg;
              lock ( whenmsgs.SyncRoot ) {
		whenmsg = (whenmsg_rec) whenmsgs[ mailbox ];
		if (whenmsg != null) {
		  if ( whenmsg.ClientData != null ) {
		    Type dataType = whenmsg.ClientData.GetType();
		    // A timed receive on this box is not disarmed here. Its waiter still owns the
		    // registration.
		    if ( dataType == type_txtmsg  ||  dataType == type_binmsg ) {
		      whenmsg = null;
		    }
		  }
		  if ( whenmsg != null ) whenmsgs.Remove(mailbox);
		}
	      }
	      if ( whenmsg == null ) {
		if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
		  TTrace("Disarm - box not in use for when call");
		}
		return;
	      }
	      abort_list.AppendElement( mailbox );
	  }
	//
	// Cancel the DMH Server SIDE whenever for these boxnames
	// Note that we DON'T cancel the whenever if we're doing a synchronous
	// destructor.
	//
	  if ( m_state == STATE_READY  &&  abort_list.Length() > 0 ) {
	    DString cmd = new DString();
	    cmd.AppendElement( "mh_clientunreceive" );
	    cmd.AppendElement( abort_list.Value() );
	    RDO( cmd );
	  }
	//
	// Update server info about our current receive boxes
	//
	  if ( abort_list.Length() > 0 ) {
	    receive_list();
	  }
      }
      /// <summary>
      ///  Disconnect from the DMH Server
      ///
      ///  Cancels all active whenever registrations, enabling the deletion of the
      ///  client-side mailboxes.
      /// </summary>
      [Description( "disconnect from the DMH server, cancel all in-progress communication" )]
      public void Disconnect() {
	  int laststate;
	  if ( m_state == STATE_IDLE ) {
	    return;
	  } else {
	    laststate = m_state;
	  }
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	  	TTrace("Disconnect called");
	  }
	  // The state is set to DISCONNECT before anything else. ErrorFilter then ignores errors
	  // raised while tearing down, and the listener loop ends.
	  m_state = STATE_DISCONNECT;
	//
	// Cancel any any other level's RPC calls that are waiting here
	//
	  Abort();
	//
	// Cancel any outstanding whens or receives
	// Update server
	//
	  Disarm();
	  // The close request is sent only for a fully ready connection, and it must be queued before
	  // SendFlush so it reaches the server before the socket closes.
	  if ( laststate == STATE_READY ) {
	    RDO( new DString("dp_CloseRPCFile") );
	  }
	//
	// BLOCK UNTIL SENDER IS DONE
	// Not on the sender itself (a send error it reported): only it empties the queue.
	//
	  if ( Thread.CurrentThread != sender ) {
	    SendFlush();
	  }
	// no need to get sender to exit, we took care of that
	// already with the 'dp_CloseRPCFile'.
	//
	// CLEAN UP SOCKET
	//
	  Socket so = fd;
	  if ( so != null ) {
	    // fd is cleared before Close so that the sender drops packets, and the listener loop ends,
	    // instead of using a closed socket.
	    fd = null;		// let listener know we've got no socket now
	    so.Close();
	  }
	  // The listener's read of the closed socket ends while the state is still DISCONNECT, so its
	  // error is dropped and cannot tear down the connection of a later Init.
	  Thread local_listener = listener;
	  if ( local_listener != null  &&  local_listener != Thread.CurrentThread ) {
	    local_listener.Join( 1000 );
	  }
	//
	// CLEAN UP LISTENER-SIDE RPC HANDLE
	// We do this after we know everything else is done.
	//

	  m_ClientID = "";
	  OnDisconnected(new EventArgs());
	  m_mhgroup = "";
	  // IDLE is restored last, after the Disconnected event, so Init cannot restart the connection
	  // while teardown is still running.
	  m_state = STATE_IDLE;
      }
	//
	// Packet arrival logic is done here.
	// return 0 if packet is good, -1 on error
	//
	private int do_one_packet() {
	  int rc = 0;
	  DString dmh_packet = new DString();
	  rc = packet_read(dmh_packet);
	  if ( rc == 0 ) {
	    packet_arrival( dmh_packet.Value(), dmh_packet.Length() );
	  }
	  return rc;
	}
	/// <summary>
	///  Send a message to mailbox to be read by a logical consumer,
	/// and wait for a reply using the built-in default timeout.
	/// </summary>
	[Description( "send-and-reply message transaction" )]
	public string DoXact( string destinationMailbox, string message ) {
	  return DoXact( destinationMailbox, message, 0, null );
	}

	/// <summary>
	///  Send a message to mailbox to be read by a logical consumer,
	/// and wait for a reply using specified timeout value.
	/// </summary>
	[Description( "send-and-reply message transaction, non-default timeout" )]
	public string DoXact( string destinationMailbox, string message,
			      int timeoutSeconds ) {
	  return DoXact( destinationMailbox, message, timeoutSeconds, null );
	}

	/// <summary>
	/// Send a message to mailbox to be read by a logical consumer,
	/// and wait for a response in replyMailbox using built-in default timeout.
	/// </summary>
	[Description( "send-and-reply message transaction, specified reply mailbox" )]
	public
string  DoXact( string destinationMailbox,
		string message,
		string replyMailbox
  		)
{

	  return DoXact( destinationMailbox, message, 0, replyMailbox );
}
	/// <summary>
	/// Send a message to mailbox to be read by a logical consumer,
	/// and wait for a reply using the values in timeoutSeconds and replyMailbox.
	/// </summary>
	/// <remarks>
	///  A timeoutSeconds of 0 or less uses DefaultTimeout.  A null replyMailbox
	///  uses a unique mailbox that is cleaned up afterwards.
	///  Returns the reply message, or TIMEOUT.
	///  An Error event is raised with ErrorCode 50005 if replyMailbox is in use
	///  for a receiving method, 50007 if it could not be flushed, or 5006 if
	///  the send failed.
	/// </remarks>
	[Description( "send-and-reply message transaction, non-default timeout and reply mailbox" )]
	public
string  DoXact( string destinationMailbox,
		string message,
		int timeoutSeconds,
		string replyMailbox
  		)
       		{
	  if ( connection_check() != null ) {
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("DoXact TIMEOUT - no connection");
	    }
	    return TIMEOUT;
	  }
	  if ( boxname_is_null( destinationMailbox ) ) {
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("DoXact TIMEOUT - NULL destination");
	    }
	    return TIMEOUT;
	  }
	  // Zero or negative means DefaultTimeout. TimedReceive applies the same rule.
	  if ( timeoutSeconds <= 0 ) {
	    timeoutSeconds = DefaultTimeout;
	  }
	//
	// If replyMailbox is NULL, we use our own idcounter for the reply mailbox AND
	// clean up when we're done
	//
	// If whenever handlers are registered for the user-defined mailbox,
	// treat as an error.
	//
	  string reply;
	  bool own_reply;
	  if ( replyMailbox == null  ||  boxname_is_null( replyMailbox ) ) {
	    own_reply = true;
	    lock ( this ) {
	      idcounter++;
	      reply = idroot + idcounter;
	    }
	  } else {
	    own_reply = false;
	    whenmsg_rec whenmsg;
	    lock ( whenmsgs.SyncRoot ) {
	      whenmsg = (whenmsg_rec) whenmsgs[ replyMailbox ];
	    }
	    if ( whenmsg != null ) {
	      OnError( new ErrorEventArgs( 50005,
			  "replyMailbox " +  replyMailbox +
			  " is already in use for a receiving method" ) );
	      return TIMEOUT;
	    }
	    if ( Flush( replyMailbox ) != null ) {
	      OnError( new ErrorEventArgs( 50007,
			"DoXact() flush failed" ) );
	      return TIMEOUT;
	    }
	    reply = replyMailbox;
	  }

	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	    StringBuilder buffer = new StringBuilder();
	    buffer.Append("Thread " + Thread.CurrentThread.Name +
	 		  " DoXact dest=" + destinationMailbox + " replyto=" + reply + "msg=" );
	    if ( message.Length > 80 ) {
	      buffer.Append(message.Substring(0,80) + "...");
	    } else {
	      buffer.Append(message);
	    }
	    TTrace( buffer.ToString() );
	  }

	//
	// SEND THE REQUEST
	//
	  string err = Send( destinationMailbox, message, reply );
	  if ( err != null ) {
	    OnError( new ErrorEventArgs( 5006, "DoXact() send failed") );
	    return TIMEOUT;
	  }

	//
	// WAIT FOR RESPONSE
	//
	  string result = timed_receive( reply, timeoutSeconds );
	  // A reply whose text is exactly "TIMEOUT" cannot be told apart from a real timeout.
	  if ( result == TIMEOUT ) {
	    if ( own_reply ) {
	      cleanupMailbox( reply );
	    }
	  }
	//
	// CLEAN UP
	//
	  if ( own_reply ) {
	    CloseMailbox( reply );
	  }
	  return result;
      	}
      private void ErrorFilter( ErrorEventArgs e ) {
    	// Only the first error of a connection is reported. After that the state is ERROR or
    	// DISCONNECT, and later errors are dropped.
    	if ( m_state == STATE_DISCONNECT  ||  m_state == STATE_ERROR ) {
	  return;
	}
	if ( m_state == STATE_IDLE ) {
	  return;
	}
	m_state = STATE_ERROR;
	OnError( e );
	Disconnect();
      }
	/// <summary>
	/// Flush any messages in mailbox
	/// </summary>
	[Description( "empty a mailbox of pending messages" )]
	public string Flush( string mailbox ) {
	  string err;
	  DString cmd = new DString();
	  if ((err = connection_check()) != null ) {
	    return err;
	  }
	  if ((err = boxname_check(mailbox)) != null) {
	    return err;
	  }
	//
	// Ok, seems all right
	//
	  cmd.Append("mh_box_flush ");
	  cmd.Append( mailbox );
	  RDO( cmd );
	  return null;
	}
	/// <summary>
	/// returns the TCP/IP port used by the DMH server
	/// </summary>
	/// <remarks>
	///   A group name made only of decimal digits is the port number itself.
	///   Otherwise the character codes of the name are summed, and the port
	///   is 5001 plus that sum modulo 27000.
	/// </remarks>
	[Description( "returns the TCP/IP port used by the DMH server" )]
	public int GroupnamePort( string groupname ) {
	  string namebuffer;
	  int port, i, namelen;
	  char cur;

	  namebuffer = groupname.Trim();
	  namelen = groupname.Length;
	  for (i = port = 0;  i < namelen;  i++ ) {
	    if ( Char.IsDigit( groupname[i] )) {
	      port++;
	    }
	  }
	  // A name made only of digits is the port itself, for example "6000" gives 6000. Otherwise
	  // the character codes are summed: "mbx" gives 109 + 98 + 120 = 327, so the port is 5001 +
	  // 327 = 5328.
	  if ( namelen > 0   &&   port == namelen) {
	    return Int32.Parse( groupname );
	  } else {
	    for (i = port = 0;  i < namelen;  i++ ) {
	      cur = namebuffer[i];
	      port += cur;
	    }
	    // The modulo keeps hashed ports within 5001..32000.
	    return 5001 + (port % 27000);
	  }
	}
	private static int hexValue( byte b ) {
	  // Assumes b is already a hex digit, as isHexDigit checks before this is called. Other bytes
	  // map to values with no meaning.
	  if ( b <= '9' ) {
	      return b - '0';
	  } else if ( b <= 'F' ) {
	      return b - 'A' + 10;
	  } else if ( b <= 'f' ) {
	      return b - 'a' + 10;
	  } else {
	      return 0;
	  }
	}

	string hostname_cached;
	/// <summary>
	/// Returns the TCP/IP name of this client's computer
	/// </summary>
	[Description( "the TCP/IP hostname of the client's computer" )]
	public string hostname() {
	  // The host name is looked up once. If that lookup throws, the null result is not cached and
	  // the next call tries again.
	  if ( hostname_cached != null) {
	    return hostname_cached;
	  }
	  try {
	    hostname_cached = Dns.GetHostName();
	  }
	  catch ( Exception e) {
	    TTrace("Exception calling Dns.GetHostName: " + e.ToString() );
	  }
	  return hostname_cached;
	}
	/// called from packet_arrival()
	private void inbound_msg( byte[] destbox, byte[] msg, byte[] replybox) {
	  string destination;
	  string reply;
	  whenmsg_rec whenmsg;
	//
	// Retrieve the registered handler data
	//
	  destination = utf8encoding.GetString( destbox ); // convert from utf-8
	  reply = utf8encoding.GetString( replybox );
          lock (whenmsgs.SyncRoot) {
	      whenmsg = (whenmsg_rec) whenmsgs[ destination ];
	      // The handler is removed before its callback runs, so Whennext-style registrations fire
	      // exactly once. WM_EVERY registrations are put back afterwards.
	      if ( whenmsg != null ) {
	        whenmsgs.Remove( destination );
	      }
	      // count_in is kept under the same lock as whenmsgs, so receive_list records a count that
	      // matches the list it builds.
	      count_in++;	// for future mh_clientrecv2's
	  } // lock
          if ( ( m_Tracebits & Tracebit.TRACE_RECV ) != 0  &&  Trace != null ) {
	    TTrace("Thread " + Thread.CurrentThread.Name + ", Received DMH msg: dest=|" + destination + "| reply=|" + reply + "| msg=" + utf8encoding.GetString( msg) );
	  }
	  if ( whenmsg == null ) {
	      if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	   	   TTrace("No receive handler found - disarmed?");
	      }
	      return;
	  }
	  bool re_arm = true;
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("msg is a whenmsg/whenever");
	  }
	//
	//  Some user-defined receive handler
	//
	  lock ( whenmsg_again.SyncRoot ) {
	    whenmsg_again.Remove( Thread.CurrentThread );
	  }

	  if ( ( whenmsg.flags & (int) wmflags.WM_BINARY ) == (int) wmflags.WM_BINARY ) {
	     byte[] realmsg = utf2bin( msg );
	     if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	        TTrace("Thread " + Thread.CurrentThread.Name + ", calling binary callback");
	     }
	    BinmsgEventArgs e = null;
	    if ( (whenmsg.flags & (int) wmflags.WM_CLIENTDATA) == (int) wmflags.WM_CLIENTDATA ) {
	      // A delegate stored with the registration (used by timed receives) is called instead of
	      // the public event, and no event is raised for that message.
	      if ( whenmsg.callback != null ) {  // delegate to another method
		BinmsgClientDataDelegate callback = (BinmsgClientDataDelegate) whenmsg.callback;
	        callback( this,destination,reply,realmsg,whenmsg.ClientData);
		e = null;
	      } else {
	      	e = new BinmsgEventArgs( destination, reply, realmsg, whenmsg.ClientData );
	      }
	    } else {
	      e = new BinmsgEventArgs( destination, reply, realmsg );
	    }
	    if ( e != null ) {
	      // Handler exceptions are caught and traced so they cannot end the listener thread.
	      try {
		OnBinmsg(e);
	      }
	      catch ( Exception ae ) {
		TTrace("Trapped exception in BinmsgEventHandler: " + ae.Message );
	      }
	    }
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("Thread " + Thread.CurrentThread.Name + ", returned from binary callback");
	    }
	  } else {
	    string realmsg = utf8encoding.GetString( msg );
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
		TTrace("Thread " + Thread.CurrentThread.Name + ", calling string message callback");
	    }
	    WhenmsgEventArgs e = null;
	    if ( (whenmsg.flags & (int) wmflags.WM_CLIENTDATA) == (int) wmflags.WM_CLIENTDATA ) {
	      if ( whenmsg.callback != null ) {  // delegate to another method
		WhenmsgClientDataDelegate callback = (WhenmsgClientDataDelegate) whenmsg.callback;
	        callback( this,destination,reply,realmsg,whenmsg.ClientData);
		e = null;
	      } else {
	      	e = new WhenmsgEventArgs( destination, reply, realmsg, whenmsg.ClientData );
	      }
	    } else {
	      e = new WhenmsgEventArgs( destination, reply, realmsg );
	    }
	    if ( e != null ) {
	      try {
		OnWhenmsg(e);
	      }
	      catch ( Exception ae ) {
		TTrace("Trapped exception in WhenmsgEventHandler: " + ae.Message );
	      }
	    }
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("Thread " + Thread.CurrentThread.Name + ", returned from string message callback");
	    }
	  }

	//
	// Re-arm the whenmsg # BLOCK #
	//
	  lock ( whenmsg_again.SyncRoot ) {
	    if ( whenmsg_again.Contains( Thread.CurrentThread ) ) {
	      whenmsg_again.Remove( Thread.CurrentThread );
	      re_arm = true;
	    } else {
	      re_arm = false;
	    }
	  }
	  if ( re_arm  ||  ( whenmsg.flags & (int) wmflags.WM_EVERY ) != 0  ) {
	    bool conflict = false;
	    lock (whenmsgs.SyncRoot) {
	      // A re-arm never overwrites a registration made during the callback. The newer one is
	      // kept.
	      if ( ! whenmsgs.Contains( destination ) ) {
	        whenmsgs.Add( destination, whenmsg );
	      } else {
		conflict = true;
	      }
	    }
	    if ( ! conflict ) {
	      if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	        TTrace("Re-armed whenmsg handler for " + destination);
	      }
	    } else {
	      if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	        TTrace("New whenmsg handler for " + destination + "not replaced" );
	      }
	    }
	  } //if should re-arm
      }

	[Description( "connect to a DMH Server using RemoteGroup, RemoteHost properties" )]
	public string Init() {
	  return Init( RemoteGroup, RemoteHost );
	}
        /// <summary>
	///  Initialize a DMH Server connection, including queueing mechanism
	///  TCP/IP connection to Host portName, and set the group name for
	///  the server.  Must be done before whenever registrations.
	/// </summary>
	[Description( "connect to a DMH Server, specifying Group and Host" )]
	public string Init( string groupname, string serverHostname ) {
	      int rc = 0, len, i;
	      string ret;
	      // lock single state variable

	      lock ( this ) {
	        // The lock makes the IDLE test and the move to INITIALIZE one step, so two concurrent
	        // Init calls cannot both go on to connect.
	        if ( m_state != STATE_IDLE ) {
	          return "Cannot initialize in non-idle state";
	        }
	        m_state = STATE_INITIALIZE;
	      } // lock

              // First check out mh_group argument
      	      if ( groupname == null  ||  groupname.Length == 0 ) {
		  groupname = "mbx";
	      }
	      for ( len = groupname.Length,  i = 0;  i < len;  i++ ) {
		if ( ! Char.IsLetterOrDigit( groupname[i] ) &&  groupname[i] != '_' ) {
		  m_state = STATE_IDLE;
		  return "Group name is restricted to ANSI alphabet, digits or _";
		}
	      }

	      // Propagate to properties

	      m_RemoteGroup = groupname;
	      port = GroupnamePort( groupname );
	      this.groupname = groupname;

	      if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
		TTrace( "DMH Version: " + Version());
		TTrace( "Resolving server hostname..." );
	      }
	      m_state = STATE_RESOLVE;
              //
	      // make probe connection, set portname and mh_group variables
              //
	      if ( serverHostname == null  ||  serverHostname.Length == 0 ) {
		serverHostname = hostname();
	      }
	      m_RemoteHost = serverHostname;
	      /*
	       * Do repeated connection attempts, set up sockets
	       */

              IPHostEntry ipbufs = Dns.Resolve( serverHostname );
              IPAddress[] hostaddrs = ipbufs.AddressList;
//
// Initialize the socket
//
	      fd = new Socket(AddressFamily.InterNetwork, /* IP socket operations */
		              SocketType.Stream,	/* full duplex connection following protocol */
		              ProtocolType.Tcp);
	//
	// Set socket buffer lengths to at least 80000 bytes
	//
	      int ideal_bufferlen = 2 * 40000;
	      int current_bufferlen;
	      current_bufferlen  = (int) fd.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
	      if ( current_bufferlen < ideal_bufferlen ) {
	        // Both socket buffers are raised to at least 80000 bytes and never lowered.
	        fd.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, ideal_bufferlen);
	      }
	      current_bufferlen = (int) fd.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer );
	      if ( current_bufferlen < ideal_bufferlen ) {
	        fd.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, ideal_bufferlen);
	      }
	      m_state = STATE_CONNECT;
      	      ret = "";
//
// Complete TCP/IP connection setup
//
	      for ( i = 0;  i < hostaddrs.Length; i++ ) {
	          IPAddress currentaddr = hostaddrs[i];
		  IPEndPoint mhserver = new IPEndPoint( currentaddr, port );
		  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
			TTrace("Connecting to " + mhserver.ToString() );
		  }
		  try {
		    fd.Connect( mhserver );
		  }
		  catch ( Exception ex ) {
		  	ret = ex.ToString();
		  }
		  if ( ! fd.Connected ) {
		      if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
			 TTrace( "Failed connect attempt to " + mhserver.ToString() + " " + ret );
		      }
		      if ( i < hostaddrs.Length - 1 ) {
		        continue;
		      }
		      fd.Close();
		      fd = null;
		      m_state = STATE_IDLE;
		      if ( ret != "" ) {
			return "Could not connect to DMH Server.  Exception: " + ret;
		      } else {
		        return "Could not connect to DMH Server " + serverHostname +
			              ":" + groupname + "  Winsock error: " +
			              Convert.ToString( Marshal.GetLastWin32Error() );
		      }
		  }
              } // for()
	      m_state = STATE_PROTOCOL;
	      // NoDelay is turned on so small command packets are sent without Nagle coalescing delay.
	      fd.SetSocketOption( SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1 );
	      if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
		TTrace("Entering DMH protocol init");
	      }
	      byte[] handshake = new byte[80];
              try {
	        rc = fd.Receive( handshake );
	      }
	      catch ( Exception ) {}
	      string handshake_msg = utf2string( handshake );
	      // The server greets with text that must begin with "Connection accepted" (19
	      // characters). A shorter read or any other text means the server refused the client.
	      if ( rc < 19  ||  !handshake_msg.StartsWith("Connection accepted") ) {
		Disconnect();
		return "DMH connection refused " + handshake_msg;
	      }
	  // The sender must run before any RPC, because RPC only queues its request packet.
	  if ( sender == null ) {
              rc = sender_new();
	  } else {
	      rc = 0;
	  }
	  if ( rc != 0 ) {
	    Disconnect();
	    return "Could not start sender thread";
	  }

	  count_in = 0;
	  rc = listener_new();
	  if ( rc != 0 ) {
	    return "Could not start listener";
	  }

	  //
	  // Get MHgroname
	  //

	  m_state = STATE_READY | STATE_READ_WRITE;

	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	    TTrace("Getting server's version of the DMH Group");
	  }
	  string server_group = RPC(new DString("set mh_group"));
	  if ( server_group ==  TIMEOUT  ||  dp_rpc_rc != 0 ) {
	    Disconnect();
	    return "DMH Protocol setup failed";
	  }
	  m_mhgroup = server_group;
	  //
	  // Get dp_rpcFile
	  //

	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	    TTrace("Getting unique mailbox root" );
	  }
	  string rpcRoot = RPC(new DString("set dp_rpcFile" ));
	  if ( rpcRoot == TIMEOUT  ||  dp_rpc_rc != 0 ) {
	    Disconnect();
	    return "DMH Protocol setup failed";
	  }
	  m_ClientID = rpcRoot;
	  // Reply mailboxes for DoXact and BinaryXact are this root plus an increasing idcounter. For
	  // example, with hostname h and rpcRoot 7, the first one is "DN!h!7!1".
	  idroot = "DN!" + hostname() + "!" + rpcRoot + "!";

	  string version = RPC(new DString("set dmh_version"));
	  if ( version == TIMEOUT  ||  dp_rpc_rc != 0 ) {
	    Disconnect();
	    return "DMH Protocol setup failed (dmh_version)";
	  }
	  // The invariant culture keeps the parse independent of the local decimal separator. The
	  // value decides between the two cleanup command forms in cleanupMailbox.
	  server_dmh_version = Single.Parse( version, System.Globalization.CultureInfo.InvariantCulture );
	  m_state = STATE_READY;
	  OnConnected(new EventArgs());
	  return null;
      }
	private static bool isHexDigit( byte b ) {
	  if ( b >= '0'  &&  b <= '9' ) {
	    return true;
	  }
	  if ( b >= 'A'  &&  b <= 'F' ) {
	    return true;
	  }
	  if ( b >= 'a'  &&  b <= 'f' ) {
	    return true;
	  }
	  return false;
	}
	/// <summary>
	///   Does an element appended to this list need a separating space?
	/// </summary>
	private static bool list_need_space( StringBuilder sb ) {
	  if ( sb.Length == 0 ) {
	    return false;
	  }
	  int i = sb.Length - 1;
	  char last = sb[i];
	  if ( last != '{' ) {
	    if ( Char.IsWhiteSpace( last ) ) {
	      // A trailing whitespace character still needs a separator when it is escaped by a
	      // preceding backslash.
	      if ( sb.Length == 1  ||  sb[i-1] != '\\' ) {
		return false;
	      }
	    }
	    return true;
	  }
	  // skip back over the open braces
	  do {
	    if ( i == 0 ) {
	      return false;
	    }
	    i--;
	  } while ( sb[i] == '{' );
	  return ! Char.IsWhiteSpace( sb[i] );
	}
	/// <summary>
	///   Append an element to a Tcl list, quoting it as needed
	/// </summary>
	[Description( "append an element to a Tcl list" )]
	public StringBuilder ListAppend( string tclList, string element ) {
	  if ( tclList == null ) {
	    return ListAppend( new StringBuilder(), element );
	  }
	  return ListAppend( new StringBuilder( tclList ), element );
	}
	[Description( "append an element to a Tcl list" )]
	public StringBuilder ListAppend( StringBuilder tclList, string element ) {
	  if ( list_need_space( tclList ) ) {
	    tclList.Append(' ');
	  }
	  int flags = list_scan_element( element );
	  tclList.Append( list_convert_element( element, flags ) );
	  return tclList;
	}
	[Description( "append two elements to a Tcl list" )]
	public StringBuilder ListAppend( StringBuilder tclList, string element1, string element2 ) {
	  ListAppend( tclList, element1 );
	  return ListAppend( tclList, element2 );
	}
	[Description( "append three elements to a Tcl list" )]
	public StringBuilder ListAppend( StringBuilder tclList, string element1, string element2,
					 string element3 ) {
	  ListAppend( tclList, element1 );
	  ListAppend( tclList, element2 );
	  return ListAppend( tclList, element3 );
	}
	[Description( "append four elements to a Tcl list" )]
	public StringBuilder ListAppend( StringBuilder tclList, string element1, string element2,
					 string element3, string element4 ) {
	  ListAppend( tclList, element1 );
	  ListAppend( tclList, element2 );
	  ListAppend( tclList, element3 );
	  return ListAppend( tclList, element4 );
	}
	/// <summary>
	///   Tcl backslash substitution at list[p].  Appends the substituted
	///   character to elmt and returns the count of characters consumed.
	/// </summary>
	private static int listBackSlash( string list, int p, int limit, StringBuilder elmt ) {
	  int result = 0;
	  int start = p;
	  int count = 2;
	  p++;
	  // A backslash at the end of the input, or before a NUL, stands for itself, and one character
	  // is consumed.
	  if ( p >= limit  ||  list[p] == 0 ) {
	    elmt.Append('\\');
	    return 1;
	  }
	  switch ( list[p] ) {
	  case 'a':
	    result = 7;
	    break;
	  case 'b':
	    result = 8;
	    break;
	  case 'f':
	    result = 12;
	    break;
	  case 'n':
	    result = 10;
	    break;
	  case 'r':
	    result = 13;
	    break;
	  case 't':
	    result = 9;
	    break;
	  case 'v':
	    result = 11;
	    break;
	  case 'x':
	    p++;
	    if ( p >= limit ) {
	      result = 'x';
	      break;
	    }
	    while ( isHexDigit( (byte) list[p] ) ) {
	      // Each hex digit shifts the value by 4 bits and masks it to one byte, so only the last
	      // two digits count. For example, "\x41" gives 'A' and consumes 4 characters.
	      result = ( result << 4 ) + hexValue( (byte) list[p] );
	      result &= 0xff;
	      count++;
	      p++;
	      if ( p >= limit ) {
		break;
	      }
	    }
	    break;
	  case '\n':
	    // A backslash-newline, together with any spaces or tabs after it, is replaced by a single
	    // space. count then covers the whole run.
	    do {
	      p++;
	      if ( p >= limit  ||  ( list[p] != ' '  &&  list[p] != '\t' ) ) {
		break;
	      }
	    } while ( p < limit );
	    result = ' ';
	    count = p - start;
	    break;
	  default:
	    // Up to three octal digits are taken. For example, "\101" gives 65 ('A') with count 4. The
	    // digits are tested as 0..9, not 0..7.
	    if ( list[p] >= '0'  &&  list[p] <= '9' ) {
	      result = list[p] - '0';
	      p++;
	      if ( p < limit  &&  list[p] >= '0'  &&  list[p] <= '9' ) {
		count = 3;
		result = ( result << 3 ) + ( list[p] - '0' );
		p++;
		if ( p < limit  &&  list[p] >= '0'  &&  list[p] <= '9' ) {
		  count = 4;
		  result = ( result << 3 ) + ( list[p] - '0' );
		}
	      }
	    } else {
	      // Any other escaped character stands for itself. For example, "\q" gives 'q'.
	      result = list[p];
	      count = 2;
	    }
	    break;
	  }
	  elmt.Append( (char) result );
	  return count;
	}
	/// <summary>
	///   Returns an element of a Tcl list, or "" if the index is out of range
	/// </summary>
	[Description( "parse a Tcl list for an element" )]
	public string ListElement( string list, int index ) {
	  return ListElement( list, index, -1, -1 );
	}
	[Description( "parse a Tcl list for a nested element" )]
	public string ListElement( string list, int index1, int index2 ) {
	  return ListElement( list, index1, index2, -1 );
	}
	[Description( "parse a Tcl list for a nested element" )]
	public string ListElement( string list, int index1, int index2, int index3 ) {
	  if ( list == null  ||  list.Length == 0 ) {
	    return "";
	  }
	  string[] elements = ListSplit( list );
	  // Any index out of range at any nesting level gives "" rather than an exception. An index of
	  // -1 stops the descent at the level above.
	  if ( index1 < 0  ||  index1 >= elements.Length ) {
	    return "";
	  }
	  if ( index2 == -1 ) {
	    return elements[index1];
	  }
	  elements = ListSplit( elements[index1] );
	  if ( index2 < 0  ||  index2 >= elements.Length ) {
	    return "";
	  }
	  if ( index3 == -1 ) {
	    return elements[index2];
	  }
	  elements = ListSplit( elements[index2] );
	  if ( index3 < 0  ||  index3 >= elements.Length ) {
	    return "";
	  }
	  return elements[index3];
	}
	/// <summary>
	///   Quote a string as a Tcl list element, using the flags from list_scan_element()
	/// </summary>
	private static string list_convert_element( string e, int flags ) {
	  if ( e == null  ||  e.Length == 0 ) {
	    return "{}";
	  }
	  int i = 0;
	  int elen = e.Length;
	  StringBuilder sb = new StringBuilder( 2 * e.Length + 2 );
	  // Braces are used only when no scan flag forbids them. Otherwise the element is escaped
	  // character by character.
	  if ( ( flags & USE_BRACES ) != 0  &&  ( flags & DONT_USE_BRACES ) == 0 ) {
	    sb.Append('{');
	    sb.Append( e );
	    sb.Append('}');
	  } else {
	    // A leading '{' is escaped, and the rest of the braces are treated as unmatched, so a
	    // split does not read the element as braced.
	    if ( e[0] == '{' ) {
	      sb.Append('\\');
	      sb.Append('{');
	      flags |= BRACES_UNMATCHED;
	      i++;
	    }
	    for ( ;  i < elen;  i++ ) {
	      char cur = e[i];
	      switch ( cur ) {
	      case ' ':
	      case '"':
	      case '$':
	      case ';':
	      case '[':
	      case '\\':
	      case ']':
		sb.Append('\\');
		break;
	      case '{':
	      case '}':
		if ( ( flags & BRACES_UNMATCHED ) != 0 ) {
		  sb.Append('\\');
		}
		break;
	      // Control characters are written as escape sequences and skip the Append below, so they
	      // are not also copied raw.
	      case '\n':
		sb.Append("\\n");
		continue;
	      case '\f':
		sb.Append("\\f");
		continue;
	      case '\r':
		sb.Append("\\r");
		continue;
	      case '\t':
		sb.Append("\\t");
		continue;
	      case '\v':
		sb.Append("\\v");
		continue;
	      }
	      sb.Append( cur );
	    }
	  }
	  return sb.ToString();
	}
	/// <summary>
	///   Determine how a string must be quoted to be a Tcl list element
	/// </summary>
	private static int list_scan_element( string e ) {
	  if ( e == null ) {
	    return USE_BRACES;
	  }
	  int flags = 0;
	  int nesting = 0;
	  int i = 0;
	  int elen = e.Length;
	  if ( i == elen ) {
	    return USE_BRACES;
	  }
	  // A leading '{' or '"' would be read as a quote when split, so the element must be wrapped
	  // in braces.
	  if ( e[0] == '{'  ||  e[0] == '"' ) {
	    flags |= USE_BRACES;
	  }
	  for ( ;  i < elen;  i++ ) {
	    switch ( e[i] ) {
	    case '{':
	      nesting++;
	      break;
	    case '}':
	      nesting--;
	      if ( nesting < 0 ) {
		// A '}' with no matching '{' cannot appear inside braces, so backslash escaping is forced.
		flags |= DONT_USE_BRACES | BRACES_UNMATCHED;
	      }
	      break;
	    case '[':
	    case '$':
	    case ';':
	    case ' ':
	    case '\f':
	    case '\n':
	    case '\r':
	    case '\t':
	    case '\v':
	      flags |= USE_BRACES;
	      break;
	    case '\\':
	      // A trailing backslash, or one before a newline, cannot be kept inside braces. The flags
	      // are replaced outright rather than combined.
	      if ( i + 1 == elen  ||  e[i+1] == '\n' ) {
		flags = DONT_USE_BRACES | BRACES_UNMATCHED;
	      } else {
		// The character after a backslash is skipped, so an escaped brace does not change the
		// nesting count.
		i++;
		flags |= USE_BRACES;
	      }
	      break;
	    }
	  }
	  // Braces left open at the end cannot be wrapped safely either, so escaping is used instead.
	  if ( nesting != 0 ) {
	    flags = DONT_USE_BRACES | BRACES_UNMATCHED;
	  }
	  return flags;
	}
	/// <summary>
	///   Join strings into a Tcl list
	/// </summary>
	[Description( "join strings as Tcl list elements to for a Tcl list" )]
	public string ListJoin( string[] argv ) {
	  StringBuilder sb = new StringBuilder( 1000 );
	  int argc = argv.Length;
	  for ( int i = 0;  i < argc;  i++ ) {
	    string element = argv[i];
	    if ( element == null ) {
	      sb.Append('{');
	      sb.Append('}');
	    } else {
	      int flags = list_scan_element( element );
	      sb.Append( list_convert_element( element, flags ) );
	    }
	    if ( i < argc - 1 ) {
	      sb.Append(' ');
	    }
	  }
	  return sb.ToString();
	}
	/// <summary>
	///   Split a Tcl list into its elements; returns null for a null list
	/// </summary>
	[Description( "split a Tcl list into string elements" )]
	public string[] ListSplit( string list ) {
	  ArrayList elements = new ArrayList();
	  int braces = 0;
	  int quotes = 0;
	  int i = 0;
	  int element_start = 0;
	  if ( list == null ) {
	    return null;
	  }
	  int listlen = list.Length;
	  StringBuilder element = new StringBuilder( listlen );
	  while ( i < listlen ) {
	    while ( i < listlen  &&  Char.IsWhiteSpace( list[i] ) ) {
	      i++;
	    }
	    if ( i == listlen ) {
	      break;
	    }
	    // Only a first character of '{' or '"' opens a quoted element. The same characters later
	    // in a word are ordinary text.
	    if ( list[i] == '{' ) {
	      braces = 1;
	      i++;
	    } else if ( list[i] == '"' ) {
	      quotes = 1;
	      i++;
	    }
	    element_start = i;
	    bool done = false;
	    while ( i < listlen ) {
	      switch ( list[i] ) {
	      case '\t':
	      case '\n':
	      case '\f':
	      case '\r':
	      case ' ':
		if ( braces == 0  &&  quotes == 0 ) {
		  elements.Add( element.ToString() );
		  element.Length = 0;
		  done = true;
		} else {
		  element.Append( list[i++] );
		}
		break;
	      case '"':
		if ( quotes == 1 ) {
		  elements.Add( element.ToString() );
		  element.Length = 0;
		  done = true;
		  quotes = 0;
		  i++;
		  // A closing quote must be followed by whitespace or the end of the list, otherwise
		  // FormatException is thrown. The closing brace below has the same rule.
		  if ( i < listlen  &&  ! Char.IsWhiteSpace( list[i] ) ) {
		    throw new FormatException( "list element in quotes followed by non-whitespace: " + list.Substring(i) );
		  }
		} else {
		  element.Append( list[i++] );
		}
		break;
	      case '{':
		if ( braces != 0 ) {
		  braces++;
		}
		element.Append( list[i++] );
		break;
	      case '}':
		if ( braces == 1 ) {
		  elements.Add( element.ToString() );
		  element.Length = 0;
		  braces = 0;
		  i++;
		  done = true;
		  if ( i < listlen  &&  ! Char.IsWhiteSpace( list[i] ) ) {
		    throw new FormatException( "list element in braces followed by non-whitespace: " + list.Substring(i) );
		  }
		} else {
		  if ( braces > 1 ) {
		    braces--;
		  }
		  element.Append( list[i++] );
		}
		break;
	      case '\\':
		// Backslash substitution happens only outside braces. Inside braces the backslash and the
		// next character are copied as they are, as Tcl does.
		if ( braces == 0 ) {
		  i += listBackSlash( list, i, listlen, element );
		} else {
		  element.Append( list[i++] );
		  if ( i < listlen ) {
		    element.Append( list[i++] );
		  }
		}
		break;
	      default:
		element.Append( list[i++] );
		break;
	      }
	      // The last bare word has no whitespace after it, so it is saved here. An open quote or
	      // brace at the end is left for the FormatException below.
	      if ( i == listlen  &&  ! done  &&  quotes == 0  &&  braces == 0 ) {
		elements.Add( element.ToString() );
		element.Length = 0;
		done = true;
	      }
	      if ( done ) {
		break;
	      }
	    }
	    while ( i < listlen  &&  Char.IsWhiteSpace( list[i] ) ) {
	      i++;
	    }
	  }
	  if ( quotes != 0 ) {
	    // element_start - 1 points at the opening quote or brace of the element that was not
	    // closed.
	    throw new FormatException( "unmatched open quote in list: " + list.Substring( element_start - 1 ) );
	  }
	  if ( braces != 0 ) {
	    throw new FormatException( "unmatched open brace in list: " + list.Substring( element_start - 1 ) );
	  }
	  return (string[]) elements.ToArray( typeof(string) );
	}
	private ArrayList listSplit( byte[] list ) {
	  return listSplit( list, -1 );
	}
	/// <summary>
	///   Tcl backslash substitution on UTF-8 bytes at list[p].  Appends the
	///   substituted byte to elmt and returns the count of bytes consumed.
	/// </summary>
	private int listBackSlash( byte[] list, int p, int limit, DString elmt ) {
	  int result = 0;
	  int start = p;
	  int count = 2;
	  p++;
	  if ( p >= limit  ||  list[p] == 0 ) {
	    elmt.Append( (byte) '\\' );
	    return 1;
	  }
	  switch ( (char) list[p] ) {
	  case 'a':
	    result = 7;
	    break;
	  case 'b':
	    result = 8;
	    break;
	  case 'f':
	    result = 12;
	    break;
	  case 'n':
	    result = 10;
	    break;
	  case 'r':
	    result = 13;
	    break;
	  case 't':
	    result = 9;
	    break;
	  case 'v':
	    result = 11;
	    break;
	  case 'x':
	    p++;
	    if ( p >= limit ) {
	      result = 'x';
	      break;
	    }
	    while ( isHexDigit( list[p] ) ) {
	      result = ( result << 4 ) + hexValue( list[p] );
	      result &= 0xff;
	      count++;
	      p++;
	      if ( p >= limit ) {
		break;
	      }
	    }
	    break;
	  case '\n':
	    do {
	      p++;
	      if ( p >= limit  ||  ( list[p] != ' '  &&  list[p] != '\t' ) ) {
		break;
	      }
	    } while ( p < limit );
	    result = ' ';
	    count = p - start;
	    break;
	  default:
	    if ( list[p] >= '0'  &&  list[p] <= '9' ) {
	      result = list[p] - '0';
	      p++;
	      if ( p < limit  &&  list[p] >= '0'  &&  list[p] <= '9' ) {
		count = 3;
		result = ( result << 3 ) + ( list[p] - '0' );
		p++;
		if ( p < limit  &&  list[p] >= '0'  &&  list[p] <= '9' ) {
		  count = 4;
		  result = ( result << 3 ) + ( list[p] - '0' );
		}
	      }
	    } else {
	      result = list[p];
	      count = 2;
	    }
	    break;
	  }
	  elmt.Append( (byte) result );
	  return count;
	}
	/// <summary>
	///   Split a Tcl list of UTF-8 bytes into byte[] elements.  A negative
	///   strlen means the list ends at the first NUL byte.
	/// </summary>
	private ArrayList listSplit( byte[] list, int strlen ) {
	  ArrayList elements = new ArrayList();
	  int braces = 0;
	  int quotes = 0;
	  int i = 0;
	  if ( list == null ) {
	    return elements;
	  }
	  byte[] copy;
	  int listlen = 0;
	  // A negative strlen ends the list at the first NUL byte, or at the end of the array.
	  if ( strlen < 0 ) {
	    while ( listlen < list.Length  &&  list[listlen] != 0 ) {
	      listlen++;
	    }
	  } else {
	    listlen = strlen;
	  }
	  DString element = new DString( listlen );
	  while ( i < listlen ) {
	    while ( i < listlen  &&  Char.IsWhiteSpace( (char) list[i] ) ) {
	      i++;
	    }
	    if ( i == listlen ) {
	      break;
	    }
	    if ( list[i] == '{' ) {
	      braces = 1;
	      i++;
	    } else if ( list[i] == '"' ) {
	      quotes = 1;
	      i++;
	    }
	    bool done = false;
	    while ( i < listlen ) {
	      switch ( (char) list[i] ) {
	      case '\t':
	      case '\n':
	      case '\f':
	      case '\r':
	      case ' ':
		if ( braces == 0  &&  quotes == 0 ) {
		  // Each element is copied out because the DString buffer is reused for the next element.
		  copy = new byte[ element.Length() ];
		  Array.Copy( element.Value(), copy, copy.Length );
		  elements.Add( copy );
		  element.SetLength(0);
		  done = true;
		} else {
		  element.Append( list[i++] );
		}
		break;
	      case '"':
		if ( quotes == 1 ) {
		  copy = new byte[ element.Length() ];
		  Array.Copy( element.Value(), copy, copy.Length );
		  elements.Add( copy );
		  element.SetLength(0);
		  done = true;
		  quotes = 0;
		  i++;
		  if ( i < listlen  &&  ! Char.IsWhiteSpace( (char) list[i] ) ) {
		    throw new FormatException( "list element in quotes followed by non-whitespace at index " + i );
		  }
		} else {
		  element.Append( list[i] );
		  i++;
		}
		break;
	      case '{':
		if ( braces != 0 ) {
		  braces++;
		}
		element.Append( list[i] );
		i++;
		break;
	      case '}':
		if ( braces == 1 ) {
		  braces = 0;
		  copy = new byte[ element.Length() ];
		  Array.Copy( element.Value(), copy, copy.Length );
		  elements.Add( copy );
		  element.SetLength(0);
		  i++;
		  done = true;
		  if ( i < listlen  &&  ! Char.IsWhiteSpace( (char) list[i] ) ) {
		    throw new FormatException( "list element in braces followed by non-whitespace at index " + i );
		  }
		} else {
		  if ( braces > 1 ) {
		    braces--;
		  }
		  element.Append( list[i] );
		  i++;
		}
		break;
	      case '\\':
		if ( braces == 0 ) {
		  i += listBackSlash( list, i, listlen, element );
		} else {
		  element.Append( list[i++] );
		  if ( i < listlen ) {
		    element.Append( list[i++] );
		  }
		}
		break;
	      default:
		element.Append( list[i] );
		i++;
		break;
	      }
	      if ( i == listlen  &&  ! done  &&  quotes == 0  &&  braces == 0 ) {
		copy = new byte[ element.Length() ];
		Array.Copy( element.Value(), copy, copy.Length );
		elements.Add( copy );
		element.SetLength(0);
		done = true;
	      }
	      if ( done ) {
		break;
	      }
	    }
	    while ( i < listlen  &&  Char.IsWhiteSpace( (char) list[i] ) ) {
	      i++;
	    }
	  }
	  if ( quotes != 0 ) {
	    throw new FormatException( "unmatched open quote in list" );
	  }
	  if ( braces != 0 ) {
	    throw new FormatException( "unmatched open brace in list" );
	  }
	  return elements;
	}
	/// <summary>
	///   Is there a receiving thread running?
	/// </summary>
	private Thread listener;
	private int listener_new() {
	  int create_ret = -1;
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	        TTrace("starting new listener thread");
	  }
	  lock (this) {
	     try {
	       listener = new Thread( new ThreadStart( listener_run ));
	       create_ret = 0;
	     }
	     catch( Exception ) {
	     }
	  } // lock
	  if ( create_ret == 0 ) {
	    listener.Start();
	  }
	  return create_ret;
	}

	/// <summary>
	/// Thread names use a shared counter, so successive threads get distinct names such as
	/// "listener1" and "sender2".
	/// </summary>
	private void listener_run () {

	  threadct_cv.setlock();
	  threadct++;
	  Thread.CurrentThread.Name = "listener" + threadct;
	  threadct_cv.unlock();
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) == Tracebit.TRACE_LOGIC ) {
	    TTrace("New listener running, Thread " + Thread.CurrentThread.Name );
	  }
	  while ( true ) {
	        if ( magic != DMH_MAGIC ) {
		  return;
	 	}
		if ( fd == null  ||  m_state == STATE_DISCONNECT  ||  m_state == STATE_ERROR ) {
		  break;
		}
		// A listener replaced by listener_new leaves once its current packet is done, so only one
		// thread keeps reading the socket.
		if ( Thread.CurrentThread != listener ) {
		  break;
		}
	       	if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) == Tracebit.TRACE_LOGIC ) {
		  TTrace("listener doing another packet" );
		}
		do_one_packet();
	  } // while TRUE
	  if ( Thread.CurrentThread == listener ) {
	     if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) == Tracebit.TRACE_LOGIC ) {
	       TTrace("listener is exiting" );
	     }
	  } else {
	     if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) == Tracebit.TRACE_LOGIC ) {
	       TTrace("former listener is exiting, Thread " + Thread.CurrentThread.Name );
	     }
	  }
	}

	/// <summary>
	/// called from do_one_packet()
	/// </summary>
	private void packet_arrival( byte[] data, int len ) {
	  // Byte 0 of every packet body is the command character written by packet_write: 'r' and 'x'
	  // answer a pending RPC, 'd' is an asynchronous request, and 'e' is a synchronous request
	  // that expects an 'r' or 'x' packet back. Any other value is treated as a protocol error,
	  // which disconnects the client.
	  char cmdchar = (char) data[0];
	  if ( cmdchar != 'd'  &&   cmdchar != 'e'  &&  cmdchar != 'r'  &&  cmdchar != 'x' ) {
	      ErrorEventArgs e = new ErrorEventArgs( 50002,"DMH error - improper packet");
	      ErrorFilter( e );
	      return;
	  }

	  // Synchronous reply ('r' for normal, 'x' for error)
	  if ( cmdchar == 'r'  ||   cmdchar == 'x' ) {
	    dp_cv.setlock();
	    if ( cmdchar == 'r' ) {
	        dp_rpc_rc = 0;
	    } else {
	        dp_rpc_rc = 1;
	    }
            dp_rpc_data.SetLength(0);
  	    // Skip the command character and the space after it, so only the payload is kept as the
  	    // RPC result.
  	    dp_rpc_data.Append(data, 2, len - 2 );
	    if ( ( m_Tracebits & (Tracebit.TRACE_READS) ) != 0  &&   Trace != null ) {
	        TTrace("Synchronous reply rc=" + dp_rpc_rc + " data=" + dp_rpc_data );
	    }
	    // Wakes the thread blocked in RPC(). dp_rpc_rc is set before this point, so a woken waiter
	    // can tell a reply from a timeout, which leaves dp_rpc_rc at -1.
	    dp_cv.signal();
	    dp_cv.unlock();
	    return;
	  }
	  // Asynchronous receive: cmdchar == 'd'

	  if ( cmdchar == 'd' ) {
	      // Inbound mail arrives as a four-element list. Element 2 is itself a list of
	      // destination, message and reply mailbox, still in UTF-8 bytes.
	      if (  strncmp( data, "d mhc_inbound_msg {", 19 ) == 0 ) {
		bool good = false;
		try {
		  ArrayList contents = listSplit( data, len );
		  if ( contents.Count == 4 ) {
	            contents = listSplit( (byte[]) contents[2] );
		    if ( contents.Count == 3 ) {
		      good = true;
		      inbound_msg( (byte[]) contents[0], (byte[]) contents[1], (byte[]) contents[2] );
		    }
		  }
		}
		catch ( FormatException e ) {
		  if ( ( m_Tracebits & (Tracebit.TRACE_RECV  | Tracebit.TRACE_LOGIC)) != 0 ) {
		      TTrace("Improper inbound message list format: " + e.Message );
		  }
		  // A malformed list is only traced. It is counted as handled so the "unexpected
		  // structure" trace below is not also written.
		  good = true;
		}
		if ( ! good  &&  ( m_Tracebits & (Tracebit.TRACE_RECV  | Tracebit.TRACE_LOGIC)) != 0) {
		      TTrace("Inbound message, proper list, unexpected structure" );
		}
		// Every inbound message, good or bad, re-sends the receive list with the new count_in. A
		// handler consumed by inbound_msg then stops being advertised to the server.
		refresh_receive();
		return;
	      }
	      if ( ( m_Tracebits & (Tracebit.TRACE_READS) ) != 0  &&   Trace != null ) {
		TTrace("Asynchronous request=" + utf8encoding.GetString( data ) );
	      }
	      // Does Exit request?
	      if (strncmp( data, "d after 1 exit", 14 ) == 0 ) {
		if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
		  TTrace("exit requested by DMH server");
		}
		OnShutdown(new EventArgs());
		return;
	      }
	      if (strncmp( data, "d info commands mbx", 19 ) == 0 ) {
		if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0) {
		  TTrace("ping received");
		}
		  // A ping needs no reply packet. Reading it is enough to show the connection is alive.
		  return;	// no reply
	      }
	     if ( strncmp(data,"d set dp_rv [eval set __id__ {", 30) == 0 ) {
	       // Compares 12 bytes starting at offset 31, which is just past the 30-byte prefix tested
	       // above plus one more character.
	       if ( strncmp(data, 31,"[dp_hostname", 12) == 0 ) {
	       	             	DString cmd = new DString();
		  	if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
			  TTrace("Responding to DMH Client ID request" );
			}
	       	             	cmd.AppendElement( "eval" );
     	     	   	cmd.AppendElement( "mh_stat_args" );
		       	string app_version = m_Description;
			if ( app_version == null  ||  app_version.Length == 0 ) {
				       app_version = hostname_cached +
				    ": .NET DmhClient Application";
			}
                     	cmd.AppendElement( app_version );
		       	RDO( cmd );
	       }
		        return;
	     }
	     if ( strncmp(data, "d dp_CloseRPCFile",17) == 0 ) {
		if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
		  TTrace( "connection close requested" );
		}
		ErrorEventArgs e = new ErrorEventArgs( 10058, "connection has been shutdown" );
		// A server-requested close goes through ErrorFilter like a socket failure, so Error is
		// raised once and Disconnect runs.
		ErrorFilter( e );
		return;
	     }

	      // all other asynchronous requests
	     if ( ( m_Tracebits & (Tracebit.TRACE_RECV  | Tracebit.TRACE_LOGIC)) != 0 ) {
		DString error = new DString();
		error.Append("Unhandled asynchronous request: " );
		error.Append( data, 2, -1);
		TTrace( error.ToString() );
	     }
	  }
	  // Inbound e-cmd (synchronous request)
	  if ( cmdchar == 'e' ) {
	    // Client requested its name string
	    if (strncmp( data, "e eval {if { [info exists env(DISPLAY)] } {", 42) == 0 ||
	        strncmp( data, "e if { [info exists env(DISPLAY)] } {", 37) == 0) {
	      if ( ( m_Tracebits & (Tracebit.TRACE_RECV  | Tracebit.TRACE_LOGIC)) != 0) {
	        TTrace("Responding to DMH Client ID request" );
	      }
	      packet_write( (byte) 'r', new DString(m_Description) );
	      return;
	    }
	    // All other inbound synchronous requests
	    if ( ( m_Tracebits & (Tracebit.TRACE_RECV  | Tracebit.TRACE_LOGIC)) != 0 ) {
	      DString error = new DString();
	      error.Append("Sending error reply to synchronous request: " );
	      error.Append( data, 2, -1);
	      TTrace( error.ToString() );
	    }
	      // Every other synchronous request must still get an 'x' reply. Without one, the server's
	      // own wait would not end.
	      packet_write( (byte) 'x', new DString(".NET client does not eval Tcl") );
	      return;
	 }
      } //DMH packet_arrival()
	//
	// INPUT is read from the socket
	// OUTPUT is the packet data in dmh_packet
	// returns -1 for error, 0 for success
	//
	internal int packet_read( DString dmh_packet ) {
	  int rc;
	  byte[] hdr = new byte[12];
	  int mh_buf_have = 0;	// length of accumulated packet data

	  // The 8-byte header may arrive in pieces, so reading loops until exactly 8 bytes are held. A
	  // read returning 0 or less means the peer closed the connection.
	  while ( mh_buf_have != 8 ) {
	    rc = -1;
	    try {
	      rc = fd.Receive(hdr,mh_buf_have,8-mh_buf_have,0);
	    }
	    catch ( SocketException e ) {
	      ErrorEventArgs ar = new ErrorEventArgs( e.ErrorCode, "receiving error: " + e.Message );
	      ErrorFilter( ar );
	      return -1;
	    }
	    if ( rc <= 0 ) {
	      if ( ( m_Tracebits & (Tracebit.TRACE_LOGIC) ) != 0 ) {
	        TTrace("Close assumed by empty read result");
	      }
	      // The shutdown error is reported only from READY. During Disconnect the state is already
	      // STATE_DISCONNECT, and closing the socket there is expected to end this read.
	      if ( m_state == STATE_READY ) {
		  ErrorEventArgs ar = new ErrorEventArgs( 10058, "connection has been shutdown" );
		  ErrorFilter( ar );
	      }
	      return -1;
	    }
	    if ( rc > 0  &&  rc < 8 ) {
	      if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	        TTrace("short read of header " + rc + " of " + (8-mh_buf_have));
	      }
	    }
	    mh_buf_have += rc;
	  }
	  // enough data in hdr for packet reconstruction

	  if (hdr[0] != 0x6f || hdr[1] != 0xee || hdr[2] != 0xdd || hdr[3] != 0xcc ) {
	    ErrorEventArgs ar = new ErrorEventArgs( 50002, "DMH protocol error - improper packet" );
	    ErrorFilter( ar );
	    return -1;
	  }
  	  // Bytes 4..7 hold a big-endian length that counts the 8 header bytes as well. For example, a
  	  // length field of 0x00000013 (19) leaves a datalen of 11 body bytes.
  	  uint len = 0;
	  len |= (uint) ( hdr[4] ) << 24;
	  len |= (uint) ( hdr[5] ) << 16;
	  len |= (uint) ( hdr[6] ) << 8;
	  len |= hdr[7];
	  int datalen = (int) len - 8;
	  if ( ( m_Tracebits & (Tracebit.TRACE_READS | Tracebit.TRACE_LOGIC)) != 0 ) {
	      TTrace("Packet header read: datalen=" + datalen );
	  }
	  // Ten is the smallest valid length: the 8 header bytes plus a command character and a space.
	  if ( len < 10 ) {
	    ErrorEventArgs ar = new ErrorEventArgs( 50002, "DMH protocol error - improper length" );
	    ErrorFilter( ar );
	    return -1;
	  }

	  dmh_packet.SetLength( datalen );
          mh_buf_have = 0;

	  byte[] p = dmh_packet.Value();
	  // The body is also read in a loop, because Receive can return fewer bytes than requested.
	  while ( mh_buf_have != datalen ) {
	    rc = -1;
	    try {
	      rc = fd.Receive( p, mh_buf_have, datalen - mh_buf_have, 0 );
	    }
	    catch ( SocketException e ) {
	      ErrorEventArgs ae = new ErrorEventArgs( 50004, "DMH protocol error - read error " + e.Message );
	      ErrorFilter( ae );
	      return -1;
	    }
	    if ( ( m_Tracebits & (Tracebit.TRACE_READS  | Tracebit.TRACE_LOGIC)) != 0 ) {
	      TTrace("Data read: have=" + mh_buf_have + " want=" + (datalen - mh_buf_have) + " got=" + rc );
	    }
	    // Receive returns 0, never less, when the server closes the connection partway through.
	    if ( rc <= 0 ) {
	      ErrorFilter( new ErrorEventArgs( 50004, "DMH protocol error - read error" ) );
	      return -1;
	    }
	    mh_buf_have += rc;
	  }
	//
	// Have entire packet data (AD-protocol data) now
	//
	  return 0;
	}
	/*
	 * Packetize data, schedule transmit
	 */
	private void packet_write( byte ch, DString msg ) {
	  // The header is 10 bytes: the 4-byte prefix, the 4-byte length, the command character and a
	  // space. The 'd' here is a placeholder that hdr[8] overwrites.
	  byte[] hdr = { 0x6f,0xee,0xdd,0xcc,0,0,0,0,(byte) 'd',(byte) ' '};
	  uint outlen;
	  int msglen = msg.Length();
          // The length counts the whole 10-byte header. For example, a 5-byte command is sent with
          // a length field of 15, and the reader then takes 15 - 8 = 7 body bytes: the command
          // character, the space and 5 payload bytes.
          outlen = (uint) (msglen + 10);
	  DSbuff thispacket = new DSbuff( (int) outlen );
	  /** binary length field in header **/
	  hdr[4] = (byte) ( ( outlen & 0xff000000L ) >> 24 );
	  hdr[5] = (byte) ( ( outlen & 0x00ff0000L ) >> 16 );
	  hdr[6] = (byte) ( ( outlen & 0x0000ff00L ) >> 8 );
	  hdr[7] = (byte) (   outlen & 0x000000ffL );
	  hdr[8] =  ch;
	  thispacket.Append( hdr, 10 );
	  thispacket.Append( msg.Value(), msglen );
	  if ( ( m_Tracebits & (Tracebit.TRACE_WRITES) ) != 0) {
	    TTrace("packet being queued for sending" );
	  }
	  // Packets are only queued here. The sender thread writes them in queue order, so all writes
	  // to the socket come from one thread.
	  sendQ.append( thispacket );
	}

	/// <summary>
	///  Get the DMH Server implementation's native API name.  This value may change with
	///   future revisions of the implementation.
	/// </summary>
	[Description( "get the implementation product name" )]
	public string Product() {
	  return "DMH {© Copyright 2004, Brabeto Integration Software}";
	}
	DString receivelist;	// list of boxes receiver is waiting on
	int receivelist_count_in;	// count_in variable at this level
	/// <summary>
	///   Create a Tcl list of boxes to receive messages on
	/// </summary>
	private void receive_list() {
	  whenmsg_rec whenmsg;
	  Type wm_objtype;
	  lock ( whenmsgs.SyncRoot ) {
	      // Timed-receive boxes are listed first, then every other registered box.
	      receivelist.SetLength(0);
	   // First add the boxes of timed receives
	      IDictionaryEnumerator ide = whenmsgs.GetEnumerator();
	      while ( ide.MoveNext() ) {
	          whenmsg = (whenmsg_rec) ide.Value;
		  if ( whenmsg.ClientData != null ) {
		    wm_objtype = whenmsg.ClientData.GetType();
		    if ( wm_objtype == type_txtmsg ||  wm_objtype == type_binmsg ) {
		      receivelist.AppendElement( (string) ide.Key );
		    }
		  }
	      }
	     // Then add all other registered boxes
	      ide = whenmsgs.GetEnumerator();
	      while ( ide.MoveNext() ) {
	          whenmsg = (whenmsg_rec) ide.Value;
		  if ( whenmsg.ClientData != null ) {
		    wm_objtype = whenmsg.ClientData.GetType();
		    if ( wm_objtype == type_txtmsg ||  wm_objtype == type_binmsg ) {
		      continue;
		    }
		  }
		  receivelist.AppendElement( (string) ide.Key );
	      }
	// Mark the count_in value for this receivelist
	      receivelist_count_in = count_in;
	  } // lock
	}
	/// <summary>
	///   Returns a list of the mailbox names you are listening on.
	/// </summary>
	[Description( "a list of the mailboxes you are listening for messages on" )]
	public string[] ReceiveList() {
	  string [] retval;
	  lock ( whenmsgs.SyncRoot ) {
	      // The string is split while the lock is held, so the array returned is separate from
	      // receivelist.
	      retval = ListSplit( receivelist.ToString() ); // this makes a copy
	  } // lock
	  return retval;
	}
	/// <summary>
	///   Called maintain receive handling knowledge of current whenever
	///   registrations, and any count_in activity.
	/// </summary>
	internal void refresh_receive() {
	  bool notify_server;
	  DString cmd;
	  lock ( whenmsgs.SyncRoot ) {
	    receive_list();
	    if ( receivelist.Length() > 0 ) {
	      notify_server = true;
	      cmd = new DString();
	      cmd.AppendElement( "mh_clientrecv2" );
	      cmd.AppendElement( receivelist.Value() );
	      cmd.AppendElement( receivelist_count_in.ToString() );
	      // The command is only queued while whenmsgs is locked, so the lock is not held across a
	      // network write.
	      RDO( cmd );
	    } else {
	      notify_server = false;
	    }
	  } // lock
	  if ( ! notify_server  &&  ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	    TTrace("Refresh Receive - no boxes");
	  }
	}
	//
	// no network wait on data from server; doesn't block at all
	//
	protected void RDO( DString cmd ) {
	  if ( ( m_Tracebits & (Tracebit.TRACE_WRITES | Tracebit.TRACE_LOGIC)) != 0) {
	    TTrace("Asynchronous send: " + cmd );
	  }
	  packet_write( (byte) 'd', cmd );
	}
	/// <summary>
	/// Synchronous send-and-reply with the DMH server
	/// </summary>
	protected string RPC( DString cmd ) {

	  // invariant: pipe is empty at RPC enter and exit
	  // test: run entire loop twice, with different threads, check queue empties
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	    TTrace("Synchronous send: " + cmd );
	  }

	  // trylock rather than a blocking lock: a second RPC while one is pending fails at once with
	  // error 4006 instead of waiting behind it. A dp_rpc_rc of -1 marks an RPC in progress.
	  bool have_lock = dp_cv.trylock();
	  if ( !have_lock  ||  dp_rpc_rc == -1 ) {
	    if ( have_lock ) dp_cv.unlock();
	    ErrorEventArgs e = new ErrorEventArgs( 4006, "Cannot re-enter synchronous send-and-reply logic" );
	    OnError(e);
	    return TIMEOUT;
	  }
	  dp_rpc_data.SetLength(0);
	  dp_rpc_data.Append( PENDING );
	  // -1 is the "pending" sentinel. packet_arrival replaces it with 0 or 1, Abort replaces it
	  // with 1, and after the wait a value still at -1 means a timeout.
	  dp_rpc_rc = -1;
	  packet_write( (byte) 'e', cmd );
	/*
	 * If called on the listener thread, start a new listener so
	 * that the reply can still be received.
	 */
          if ( Thread.CurrentThread == listener ) {
	     listener_new();
	  }
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	    TTrace("entering timed wait for " + DefaultTimeout + " seconds" );
	  }
	  // RPC always waits DefaultTimeout seconds; callers have no way to pass their own timeout.
	  dp_cv.timedwait( DefaultTimeout );

	  if ( dp_rpc_rc == -1 ) {
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("sync receive TIMEOUT" );
	    }
	    // After a timeout, the pending state is cleared so the next RPC is allowed. A reply that
	    // arrives later only overwrites dp_rpc_data.
	    dp_rpc_rc = 1;
            dp_rpc_data.SetLength(0);
	    dp_rpc_data.Append( TIMEOUT );
	    dp_cv.unlock();
	    return TIMEOUT;
	  }
	  string ret_string = dp_rpc_data.ToString();
	  dp_cv.unlock();
	  return ret_string;
	} // RPC

	/// <summary>
	///   Sends message to DMH server
	/// </summary>
	[Description( "send a text message" )]
	public string Send( string destinationMailbox, string message ) {
	  return Send( destinationMailbox, message, null );
	}
	/// <summary>
	///   Sends message to DMH server indicating replyMailbox to DMH server
	///   note that the replyMailbox will be flushed by the DMH server if an
	///   asynchronous acknowledgement is generated after the sending
	///   program is finished.
	/// </summary>
	[Description( "send a text message and indicate a reply mailbox" )]
	public string Send( string destinationMailbox, string message, string replyMailbox ) {
	  byte[] utfbin;
	  lock ( utf8encoding ) {
	    utfbin = utf8encoding.GetBytes( message );
	  }
	  return sendb( destinationMailbox, utfbin, replyMailbox );
	}
        /// <summary>
        /// Called from one level above the blocking call
	/// lock not needed, cmd lock around packet_write()
        /// </summary>
	private string sendb( string dest, byte[] utf8, string replyMailbox ) {
	  // A null-like destination counts as success and nothing is sent.
	  if ( boxname_is_null( dest ) ) {
	    return null;
	  }
	  string emsg;
	  if ((emsg = connection_check()) != null) {
	    return emsg;
	  }
	  if ((emsg = boxname_check(dest)) != null) {
	    return emsg;
	  }
	//
	// Ok, seems all right
	//
	  DString host_command = new DString();
	  host_command.AppendElement( "mbx" );
	  // With a reply box the command is "mbx putr dest reply data", and without one it is "mbx put
	  // dest data".
	  if ( boxname_is_null( replyMailbox ) ) {
	    host_command.AppendElement( "put" );
	    host_command.AppendElement( dest );
	    host_command.AppendElement( utf8 );
	  } else {
	    host_command.AppendElement( "putr" );
	    host_command.AppendElement( dest );
	    host_command.AppendElement( replyMailbox );
	    host_command.AppendElement( utf8 );
	  }
	  if ( ( m_Tracebits & Tracebit.TRACE_SEND ) != 0 ) {
	    TTrace( host_command.ToString() );
	  }
	  RDO( host_command );
	  return null;
	}

	/// <summary>
	///  Is there a sending thread running?
	/// </summary>

	private int sender_new() {
	  int create_ret = -1;
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	        TTrace("starting new sender thread");
	  }
	  lock (this) {
	    if ( sender == null) {
	       create_ret = 0;
	       sender = new Thread( new ThreadStart( sender_run ));
	    }
	  } // lock
	  if ( create_ret == 0 ) {
	    sender.Start();
	  }
	  return create_ret;
	}

	/// <summary>
	///   Sender thread run method
	/// </summary>

	private void sender_run () {
	  threadct_cv.setlock();
	  threadct++;
	  Thread.CurrentThread.Name = "sender" + threadct;
	  threadct_cv.unlock();
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) == Tracebit.TRACE_LOGIC ) {
	    TTrace("New sender running " + Thread.CurrentThread.Name );
	  }
	  while ( true ) {
	        if ( magic != DMH_MAGIC ) {
		  return;
	 	}
		// A sender that is no longer `sender` (cleared by Dispose) leaves its loop instead of
		// competing for the queue.
		if ( Thread.CurrentThread != sender ) {
		  break;
		}
		if ( ( m_Tracebits & Tracebit.TRACE_WRITES ) == Tracebit.TRACE_WRITES ) {
		  TTrace("sender get next packet" );
		}
		DSbuff packet = sendQ.gethead();
		if ( packet != null ) {
		 int sendlen = packet.Length(), writeret;
		 if ( fd != null ) {
			//
			// NONBLOCK SEND, IGNORE PARTIAL WRITES
			//
			try {
			  writeret = fd.Send( packet.Value(), sendlen, 0 );
			}
			catch ( SocketException e ) {
			  ErrorEventArgs ar = new ErrorEventArgs( e.ErrorCode, "socket send error: " + e.Message );
			  ErrorFilter( ar );
			  writeret = 0;
			}
			// A short write is only traced. The rest of that packet is not resent.
			if ( writeret != sendlen ) {
		           if ( ( m_Tracebits & Tracebit.TRACE_WRITES ) == Tracebit.TRACE_WRITES ) {
		              TTrace("packet send was incomplete " + writeret + " out of " + sendlen );
			   }
			} else {
		           if ( ( m_Tracebits & Tracebit.TRACE_WRITES ) == Tracebit.TRACE_WRITES ) {
		              TTrace("packet send completed");
			   }
			}
		  } else {
		    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) == Tracebit.TRACE_LOGIC ) {
		       TTrace("no connection, dropping packet w/o send");
		    }
		  }
		  packet = null;
		} else {
	    	   if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) == Tracebit.TRACE_LOGIC ) {
		     TTrace("sender no packet");
		   }
		}
	  } // while true
	  if ( Thread.CurrentThread == sender ) {
	     if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	       TTrace("sender is exiting" );
	     }
	  } else {
	     if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	       TTrace("former sender is exiting" );
	     }
	  }
	} // end sender_run()
	//
	// Block until all sent messages are written
	//
	/// <summary>
	///   Maintains order of messages sent to the DMH Server with respect to other messages
	///   that were sent on independent message host connections.  Guarantees ordering of
	///   messages to other peer processes using the DMH Server.
	/// </summary>
	[Description( "block until all sent messages are written to the network layer" )]
	public void SendFlush() {
	  if ( magic != DMH_MAGIC ) {
            return;
	  }
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	     TTrace("sendFlush called");
	  }
	  // Returns once the sender has taken every queued packet. Disconnect uses this so the close
	  // request goes out before the socket is closed.
	  sendQ.wait_empty();
	}
	/// <summary>
	///  Obtain server status string.  Contains user-defined process strings from
	///  Description property of running DMH clients.
	/// </summary>
	/// <returns>
	///   string containing server status
	/// </returns>
	[Description( "DMH Server status information" )]
	public string ServerStatus() {
	  string errmsg = connection_check();
	  if ( errmsg != null ) {
	    return null;
	  }
	  /* invariant: pipe is empty at RPC enter and exit */
	  /* test: run entire loop twice, with different threads, check queue empties */
	  dpcmds.setlock();
	  errmsg = RPC(new DString("mh_server_status 8.3"));
	  dpcmds.unlock();
	  return errmsg;
	}
	internal int strncmp( byte[] s1, string s2, int n ) {
	  return strncmp( s1, 0, s2, n );
	}
	internal int strncmp( byte[] s1, int offset, string s2, int n ) {
	  ushort c1, c2;
	  int s2len = s2.Length;
	  for ( int i = 0;  i < n;  i++ ) {
	     // Past the end of s2 the comparison uses 0, so a shorter s2 matches only where s1 has a 0
	     // byte at that position. A 0 in both ends the comparison early as equal.
	     if ( i == s2len ) {
	     	c2 = 0;
	     } else {
	     	c2 = s2[i];
             }
             c1 = s1[i+offset];
	     if ( c1 != c2 ) {
	       return  c1 - c2;
	     }
	     if ( c1 == 0 ) {
	       return 0;
	     }
	  }
	  return 0;
	}
	/// <summary>
	/// Wait on a mailbox receive
	/// </summary>
	/// <remarks>
	///  Used in main when the main thread wishes to wait on a message which
	///    has a fixed mailbox address known to the application.  Enters a receive lock,
	///    and blocks until the lock is released by a receive arrival, or too
	///    much time passes (in which case TIMEOUT is returned).
	///
	///    The timeout value is in seconds, and TIMEOUT is the string "TIMEOUT".  If timeout == 0,
	///    DefaultTimeout is used.
	///
	///    Any mailbox may be used with this call, as long as requests to
	///    receive mail in that mailbox are not being made by two or more
	///    threads at the same time.  (The underlying DMH packet-passing system
	///    is thread safe, however).
	/// </remarks>
	[Description( "wait for a message to be received" )]
	public string TimedReceive( string receiveMailbox, int timeoutSeconds ) {
	  if ( timeoutSeconds <= 0 ) {
	    timeoutSeconds = m_DefaultTimeout;
	  }
	  if ( connection_check() != null ) {
	    if ( (m_Tracebits & Tracebit.TRACE_LOGIC) != 0 ) {
	      TTrace("timedReceive no connection");
	    }
	    return TIMEOUT;
	  }
	  if ( boxname_is_null( receiveMailbox ) ) {
	    if ( (m_Tracebits & Tracebit.TRACE_LOGIC) != 0 ) {
	      TTrace("timedReceive NULL boxname");
	    }
	    return TIMEOUT;
	  }
	  return timed_receive( receiveMailbox, timeoutSeconds );
	}
	//
        // synchronous logic
	//
	private string timed_receive( string receiveMailbox, int timeoutSeconds ) {
	  string retval;
	  if ( Thread.CurrentThread == listener ) {
	    listener_new();
	  }
	  dmh_msg clientData = new dmh_msg();
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	     TTrace("Thread " + Thread.CurrentThread.Name + ", timedReceive " + receiveMailbox );
	  }
	  // The lock is taken before the handler is registered. A message arriving at once then blocks
	  // in timed_receiver until this thread is waiting, so the signal cannot be missed.
	  clientData.cv.setlock();
	// register the receive handler the idiomatic way
	  when( receiveMailbox, (int) (wmflags.WM_ONCE | wmflags.WM_CLIENTDATA),
			  new WhenmsgClientDataDelegate( timed_receiver), clientData );
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	    TTrace("entering timed wait for " + timeoutSeconds + " secs" );
	  }
	  clientData.cv.timedwait( timeoutSeconds );
	  // A null message means a timeout or an abort. Disarm removes the one-shot handler so a late
	  // message is not delivered to a receive that has already returned.
	  if ( clientData.msg == null ) {
	    clientData.cv.unlock();
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("timedReceive TIMEOUT" );
	    }
	    Disarm( receiveMailbox );
	    return TIMEOUT;
	  }
	  retval = clientData.msg;
	  clientData.msg = null;
	  clientData.cv.unlock();
	  return retval;
	}
	private void timed_receiver(DmhClient dmh, string destinationMailbox,
			string replyMailbox, string message, object clientData ) {
	  dmh_msg clientdata = (dmh_msg) clientData;
	  // The magic check rejects client data that is not a live dmh_msg before its lock is used.
	  if ( clientdata == null || clientdata.magic != DMH_MAGIC ) {
	    TTrace("timed Receive ClientData is invalid");
	    return;
	  }
	  clientdata.cv.setlock();
	  clientdata.msg = message;
	  clientdata.cv.signal();
	  clientdata.cv.unlock();
	}
       /// <summary>
       ///  Wait on binary message mailbox receive
       ///  Used in main when the main thread wishes to wait on a message which
       ///    has a fixed mailbox address known to the application.  Enters a receive lock,
       ///    and blocks until the lock is released by a receive arrival, or too
       ///    much time passes (in which case null is returned).
       ///
       ///    The timeout value is in seconds.  If timeout == 0,
       ///    DefaultTimeout is used.
       ///
       ///    Any mailbox may be used with this call, as long as requests to
       ///    receive mail in that mailbox are not being made by two or more
       ///    threads at the same time.  (The underlying DMH packet-passing system
       ///    is thread safe, however).
	/// </summary>
	[Description( "wait for a binary message to be received" )]
	public byte[] TimedBinaryReceive( string receiveMailbox, int timeoutSeconds ) {
	  if ( timeoutSeconds <= 0 ) {
	    timeoutSeconds = m_DefaultTimeout;
	  }
	  if ( connection_check() != null ) {
	    if ( (m_Tracebits & Tracebit.TRACE_LOGIC) != 0 ) {
	      TTrace("timedBinReceive no connection");
	    }
	    return null;
	  }
	  if ( boxname_is_null( receiveMailbox ) ) {
	    if ( (m_Tracebits & Tracebit.TRACE_LOGIC) != 0 ) {
	      TTrace("timedBinReceive NULL boxname");
	    }
	    return null;
	  }
	  return timed_binreceive( receiveMailbox, timeoutSeconds );
	}
	//
        // synchronous logic
	//
	private byte[] timed_binreceive( string receiveMailbox, int timeoutSeconds ) {
	  byte[] retval;
	  if ( Thread.CurrentThread == listener ) {
	    listener_new();
	  }
	  dmh_binmsg clientData = new dmh_binmsg();
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	     TTrace("Thread " + Thread.CurrentThread.Name + ", timedBinReceive " + receiveMailbox );
	  }
	  clientData.cv.setlock();
	// register the receive handler the idiomatic way
	  when( receiveMailbox,
			  (int) (wmflags.WM_BINARY | wmflags.WM_ONCE | wmflags.WM_CLIENTDATA),
			  new BinmsgClientDataDelegate( timed_binreceiver), clientData );
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	    TTrace("entering timed wait for " + timeoutSeconds + " secs" );
	  }
	  clientData.cv.timedwait( timeoutSeconds );
	  if ( clientData.msg == null ) {
	    clientData.cv.unlock();
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	      TTrace("timedBinReceive TIMEOUT" );
	    }
	    Disarm( receiveMailbox );
	    return null;
	  }
	  retval = clientData.msg;
	  clientData.msg = null;
	  clientData.cv.unlock();
	  return retval;
	}
	private void timed_binreceiver(DmhClient dmh, string destinationMailbox,
			string replyMailbox, byte[] message, object clientData ) {
	  dmh_binmsg clientdata = (dmh_binmsg) clientData;
	  if ( clientdata == null || clientdata.magic != DMH_MAGIC ) {
	    TTrace("timed Receive ClientData is invalid");
	    return;
	  }
	  clientdata.cv.setlock();
	  clientdata.msg = message;
	  clientdata.cv.signal();
	  clientdata.cv.unlock();
	}
	/// <summary>
	///  Get the version and revision ID of the DMH protocol implemented.
	/// </summary>
	[Description( "get the DMH protocol version and the source code revision ID" )]
	public string Version() {
	  return "1.1 {$Id: DmhClient.cs,v 1.2 2004/08/11 20:05:57 brabeto Exp $}";
	}
	/// <summary>
	///  Backend routine for Whennext/Whenever and BinWhennext, BinWhenever calls.
	/// </summary>
	private string when( string box, int flags, object receiveMethod, object clientData ) {
	  string err;
	  // The syntax check runs before the null-name check. An empty name passes boxname_check and
	  // is then rejected as a null mailbox.
	  if ((err = boxname_check(box)) != null) {
	    return err;
	  }
	  if ((err = connection_check()) != null ) {
	    return err;
	  }
	  if ( boxname_is_null( box ) ) {
	    return "Cannot use null mailbox for receiving";
	  }
	  whenmsg_rec whenmsg;
	  lock ( whenmsgs.SyncRoot ) {
	      whenmsg = (whenmsg_rec) whenmsgs[ box ];
	  } // lock

	  if (whenmsg != null) {
	    if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	       StringBuilder msg = new StringBuilder();
	       if ( (flags & (int) wmflags.WM_BINARY) == (int) wmflags.WM_BINARY ) {
		   msg.Append( ((flags & (int) wmflags.WM_EVERY) != 0) ? "binwhenever " : "binwhenmsg " );
	       } else {
		   msg.Append( ((flags & (int) wmflags.WM_EVERY) != 0) ? "whenever " : "whenmsg " );
	       }
	       msg.Append(box);
	       msg.Append(" replacing registration");
	       TTrace( msg.ToString() );
	    }
	    // Re-registering a box replaces its handler, flags and client data in place, and the
	    // server is not notified again.
	    whenmsg.ClientData = clientData;
	    whenmsg.callback = receiveMethod;
	    whenmsg.flags = flags;
	    return null;
	  }
	//
	// Time to establish the new handler
	//
	  whenmsg = new whenmsg_rec();
	  whenmsg.ClientData = clientData;
	  whenmsg.callback = receiveMethod;
	  whenmsg.flags = flags;
	  lock ( whenmsgs.SyncRoot ) {
	      whenmsgs.Add( box, whenmsg );
	  } // lock
	  if ( ( m_Tracebits & Tracebit.TRACE_LOGIC ) != 0 ) {
	    StringBuilder msg = new StringBuilder();
	    if ( (flags & (int) wmflags.WM_BINARY) == (int) wmflags.WM_BINARY ) {
		   msg.Append( ((flags & (int) wmflags.WM_EVERY) != 0) ? "binwhenever " : "binwhenmsg " );
	    } else {
		   msg.Append( ((flags & (int) wmflags.WM_EVERY) != 0) ? "whenever " : "whenmsg " );
	    }
	    msg.Append(box);
	    msg.Append(" new registration");
	    TTrace( msg.ToString() );
	  }
	  // Notify the server of our new receive list

	  refresh_receive();
	  return null;
	}
	/// <summary>
	///   Registers the application to receive all messages sent to mailbox as
	///   Whenmsg events (generates a Whenmsg event once per message received)
	/// </summary>
	[Description( "register to receive all messages sent to a mailbox as Whenmsg events" )]
	public string Whenever( string receiveMailbox ) {
	  return when( receiveMailbox, (int)wmflags.WM_EVERY, null, null );
	}
	/// <summary>
	///   Registers the application to receive all messages sent to mailbox as
	///   Whenmsg events (generates a Whenmsg event once per message received)
	/// </summary>
	[Description( "register to receive all messages sent to a mailbox as Whenmsg events, using client data" )]
	public string Whenever( string receiveMailbox, object clientData ) {
	  return when( receiveMailbox, (int)(wmflags.WM_EVERY|wmflags.WM_CLIENTDATA), null, clientData );
	}
	/// <summary>
	///   Registers the application to receive the next message sent to mailbox as a
	///   Whenmsg event (generates exactly one Whenmsg event after registration or re-registration)
	/// </summary>
	[Description( "register to receive the next message sent to a mailbox as a Whenmsg event" )]
	public string Whennext( string receiveMailbox ) {
	  return when( receiveMailbox, (int)wmflags.WM_NORMAL, null, null );
	}
	/// <summary>
	///   Registers the application to receive the next message sent to mailbox as a
	///   Whenmsg event (generates exactly one Whenmsg event after registration or re-registration)
	/// </summary>
	[Description( "register to receive the next message sent to a mailbox as a Whenmsg event, using client data" )]
	public string Whennext( string receiveMailbox, object clientData ) {
	  return when( receiveMailbox, (int)(wmflags.WM_CLIENTDATA), null, clientData );
	}
	/// <summary>
	///  Re-register a Whennext/Binmsg handler for the next message
	/// </summary>
	[Description( "re-register a Whennext/Binmsg for the next message" )]
	public string
	WhenmsgAgain() {
	  lock ( whenmsg_again.SyncRoot ) {
	    whenmsg_again[ Thread.CurrentThread ] = null;
	  }
	  return null;
	}
	/// <summary>
	///   Required for designer support
	/// </summary>
	private void InitializeComponent() {
		components = new System.ComponentModel.Container();
	    }
    }
}
