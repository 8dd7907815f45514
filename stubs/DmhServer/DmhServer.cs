// Stand-in for the DMH message server, which can't be had here. It is a small working server for
// what DmhClient sends, worked out from DmhClient's own code; it is not the real server.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BralaNex
{
	/// <summary>
	///		Stand-in DMH server: mailboxes with counts, delivery to receiving clients, RPC answers.
	/// </summary>
	public class DmhServer
	{
		class client_rec {
			internal Socket so;
			internal int id;
			internal string description = "";
			internal bool started;		// has sent its first packet
			internal string[] boxes = new string[0];	// its receive list
			internal int reported;		// count it sent with its last mh_clientrecv2
			internal int handed;		// messages handed to it
		}

		class mailbox_rec {
			internal int sent;
			internal int consumed;
			internal Queue<string[]> pending = new Queue<string[]>();	// { data, reply }
		}

		static readonly Encoding latin1 = Encoding.Latin1;
		readonly DmhClient lists = new DmhClient();	// its Tcl list helpers
		readonly List<client_rec> clients = new List<client_rec>();
		readonly Dictionary<string, mailbox_rec> boxes = new Dictionary<string, mailbox_rec>();
		TcpListener listener;
		int ids;

		private int m_Port;
		/// <summary>
		/// The port it listens on, once started.
		/// </summary>
		public int Port { get { return m_Port; } }

		/// <summary>
		/// dotnet run --project stubs/DmhServer -- [GROUP]: listens at DmhClient.GroupnamePort(GROUP).
		/// </summary>
		public static void Main( string[] args ) {
			string group = args.Length > 0 ? args[0] : "mbx";
			DmhServer server = new DmhServer();
			server.Start( server.lists.GroupnamePort( group ) );
			Console.WriteLine( "DMH stand-in server, group " + group + ", listening on 127.0.0.1:" + server.Port );
			ManualResetEvent stop = new ManualResetEvent( false );
			Console.CancelKeyPress += ( s, e ) => { e.Cancel = true; stop.Set(); };
			using ( PosixSignalRegistration.Create( PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); } ) ) {
				stop.WaitOne();
			}
			server.Stop();
		}

		/// <summary>
		/// Listens on the loopback address at port (0 takes a free one) and accepts clients.
		/// </summary>
		public void Start( int port ) {
			listener = new TcpListener( IPAddress.Loopback, port );
			listener.Start();
			m_Port = ((IPEndPoint) listener.LocalEndpoint).Port;
			new Thread( accept_loop ) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Sends every client the exit request, then closes all connections.
		/// </summary>
		public void Stop() {
			listener.Stop();
			lock ( this ) {
				foreach ( client_rec c in clients ) {
					if ( c.started ) {
						write( c, 'd', "after 1 exit" );
					}
					close( c );
				}
				clients.Clear();
			}
			lists.Dispose();
		}

		private void accept_loop() {
			while ( true ) {
				client_rec c = new client_rec();
				try {
					c.so = listener.AcceptSocket();
				}
				catch ( Exception ) {
					return;
				}
				lock ( this ) {
					c.id = ++ids;
					clients.Add( c );
				}
				new Thread( () => read_loop( c ) ) { IsBackground = true }.Start();
			}
		}

		private void read_loop( client_rec c ) {
			byte[] hdr = new byte[8];
			try {
				c.so.Send( latin1.GetBytes( "Connection accepted\n" ) );
				while ( read_exact( c.so, hdr ) ) {
					if ( hdr[0] != 0x6f  ||  hdr[1] != 0xee  ||  hdr[2] != 0xdd  ||  hdr[3] != 0xcc ) {
						break;
					}
					int len = (hdr[4] << 24) | (hdr[5] << 16) | (hdr[6] << 8) | hdr[7];
					if ( len < 10 ) {
						break;
					}
					byte[] body = new byte[len - 8];
					if ( ! read_exact( c.so, body ) ) {
						break;
					}
					lock ( this ) {
						c.started = true;
						packet( c, latin1.GetString( body ) );
					}
				}
			}
			catch ( Exception ) {}
			lock ( this ) {
				clients.Remove( c );
				close( c );
			}
		}

		private static bool read_exact( Socket so, byte[] buf ) {
			for ( int have = 0, rc;  have < buf.Length;  have += rc ) {
				if ( ( rc = so.Receive( buf, have, buf.Length - have, SocketFlags.None ) ) <= 0 ) {
					return false;
				}
			}
			return true;
		}

		private static void close( client_rec c ) {
			try {
				c.so.Shutdown( SocketShutdown.Both );
			}
			catch ( Exception ) {}
			c.so.Close();
		}

		/// <summary>
		/// Writes a packet: magic, big-endian length of the whole packet, command character, space, payload.
		/// </summary>
		private void write( client_rec c, char ch, string payload ) {
			byte[] data = latin1.GetBytes( "        " + ch + " " + payload );
			int len = data.Length;
			byte[] hdr = { 0x6f, 0xee, 0xdd, 0xcc, (byte) (len >> 24), (byte) (len >> 16), (byte) (len >> 8), (byte) len };
			Array.Copy( hdr, data, 8 );
			try {
				c.so.Send( data );
			}
			catch ( Exception ) {}
		}

		/// <summary>
		/// Handles one packet: 'e' requests get an answer, 'd' payloads hold commands split by ';'.
		/// </summary>
		private void packet( client_rec c, string body ) {
			string payload = body.Substring( 2 );
			if ( body[0] == 'e' ) {
				string result = null;
				try {
					result = answer( c, lists.ListSplit( payload ) );
				}
				catch ( FormatException ) {}
				if ( result != null ) {
					write( c, 'r', result );
				} else {
					write( c, 'x', "unknown request: " + payload );
				}
				if ( payload == "set dmh_version" ) {
					write( c, 'd', "set dp_rv [eval set __id__ { [dp_hostname] }]" );
				}
			} else if ( body[0] == 'd' ) {
				foreach ( string cmd in split_commands( payload ) ) {
					try {
						command( c, lists.ListSplit( cmd ) );
					}
					catch ( FormatException ) {
						Console.WriteLine( "DmhServer: bad command " + cmd );
					}
				}
			}
		}

		private string answer( client_rec c, string[] w ) {
			string req = String.Join( " ", w, 0, Math.Min( w.Length, 2 ) );
			if ( req == "set mh_group" ) {
				return "localhost:" + m_Port;
			} else if ( req == "set dp_rpcFile" ) {
				return c.id.ToString();
			} else if ( req == "set dmh_version" ) {
				return "1.2";
			} else if ( req == "mbx count"  &&  w.Length == 3 ) {
				mailbox_rec m;
				if ( ! boxes.TryGetValue( w[2], out m ) ) {
					return "0 0 0";
				}
				return m.sent + " " + m.consumed + " " + m.pending.Count;
			} else if ( w.Length > 0  &&  w[0] == "mh_server_status" ) {
				StringBuilder sb = new StringBuilder();
				foreach ( client_rec k in clients ) {
					sb.Append( lists.ListJoin( new string[] { "client", k.id.ToString(), k.description } ) + "\n" );
				}
				foreach ( KeyValuePair<string, mailbox_rec> b in boxes ) {
					sb.Append( lists.ListJoin( new string[] { "mailbox", b.Key, b.Value.sent.ToString(),
							b.Value.consumed.ToString(), b.Value.pending.Count.ToString() } ) + "\n" );
				}
				return sb.ToString();
			}
			return null;
		}

		private void command( client_rec c, string[] w ) {
			string cmd = String.Join( " ", w, 0, Math.Min( w.Length, 2 ) );
			if ( cmd == "mbx put"  &&  w.Length == 4 ) {
				put( w[2], w[3], "" );
			} else if ( cmd == "mbx putr"  &&  w.Length == 5 ) {
				put( w[2], w[4], w[3] );
			} else if ( ( cmd == "mbx close"  ||  cmd == "mbx cleanup" )  &&  w.Length == 3 ) {
				boxes.Remove( w[2] );
			} else if ( w.Length == 3  &&  w[0] == "mh_clientrecv2" ) {
				c.boxes = lists.ListSplit( w[1] );
				c.reported = Int32.Parse( w[2] );
				deliver();
			} else if ( w.Length == 2  &&  w[0] == "mh_clientunreceive" ) {
				string[] gone = lists.ListSplit( w[1] );
				c.boxes = Array.FindAll( c.boxes, b => Array.IndexOf( gone, b ) < 0 );
			} else if ( w.Length == 2  &&  w[0] == "mh_box_flush" ) {
				mailbox_rec m;
				if ( boxes.TryGetValue( w[1], out m ) ) {
					m.pending.Clear();
				}
			} else if ( cmd == "eval mh_stat_args"  &&  w.Length == 3 ) {
				c.description = w[2];
			} else if ( cmd == "dp_CloseRPCFile" ) {
				close( c );
			} else if ( w.Length > 0 ) {
				Console.WriteLine( "DmhServer: ignored " + lists.ListJoin( w ) );
			}
		}

		private void put( string box, string data, string reply ) {
			mailbox_rec m;
			if ( ! boxes.TryGetValue( box, out m ) ) {
				boxes[box] = m = new mailbox_rec();
			}
			m.sent++;
			m.pending.Enqueue( new string[] { data, reply } );
			deliver();
		}

		/// <summary>
		/// Hands each client whose last reported count equals what it was handed the oldest
		/// message of the first box on its receive list that has one.
		/// </summary>
		private void deliver() {
			foreach ( client_rec c in clients ) {
				if ( c.reported != c.handed ) {
					continue;
				}
				foreach ( string box in c.boxes ) {
					mailbox_rec m;
					if ( boxes.TryGetValue( box, out m )  &&  m.pending.Count > 0 ) {
						string[] msg = m.pending.Dequeue();
						m.consumed++;
						c.handed++;
						write( c, 'd', lists.ListJoin( new string[] { "mhc_inbound_msg",
								lists.ListJoin( new string[] { box, msg[0], msg[1] } ), c.handed.ToString() } ) );
						break;
					}
				}
			}
		}

		/// <summary>
		/// Splits a 'd' payload at each ';' that stands outside braces and quotes.
		/// </summary>
		private static List<string> split_commands( string body ) {
			List<string> cmds = new List<string>();
			int depth = 0, start = 0;
			bool quoted = false;
			for ( int i = 0;  i < body.Length;  i++ ) {
				char ch = body[i];
				if ( ch == '\\' ) {
					i++;
				} else if ( ch == '"'  &&  depth == 0 ) {
					quoted = ! quoted;
				} else if ( ch == '{'  &&  ! quoted ) {
					depth++;
				} else if ( ch == '}'  &&  ! quoted  &&  depth > 0 ) {
					depth--;
				} else if ( ch == ';'  &&  depth == 0  &&  ! quoted ) {
					cmds.Add( body.Substring( start, i - start ) );
					start = i + 1;
				}
			}
			cmds.Add( body.Substring( start ) );
			return cmds;
		}
	}
}
