/*
 * Drives a DmhClient against a bare TcpListener that plays the server by hand, so the test can
 * send requests and failures that DmhServer never produces. The helpers write and read the same
 * framing, an 8-byte header of magic and big-endian total length followed by the command
 * character, a space and the payload. accept walks the client through the three requests of Init.
 * Each case then checks what the client answers, or which Error and Disconnected events it raises.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BralaNex.Tests
{
	/// <summary>
	///		Plays the server over a loopback socket for the requests the stand-in never sends.
	/// </summary>
	public sealed class ProtocolTests
	{
		static readonly Encoding latin1 = Encoding.Latin1;

		static void write( Socket so, char ch, string payload ) {
			byte[] data = latin1.GetBytes( "        " + ch + " " + payload );
			int len = data.Length;
			new byte[] { 0x6f, 0xee, 0xdd, 0xcc, (byte) (len >> 24), (byte) (len >> 16), (byte) (len >> 8), (byte) len }.CopyTo( data, 0 );
			so.Send( data );
		}

		static byte[] take( Socket so, int n ) {
			byte[] buf = new byte[n];
			for ( int have = 0;  have < n; ) {
				int rc = so.Receive( buf, have, n - have, SocketFlags.None );
				Assert.True( rc > 0, "connection closed" );
				have += rc;
			}
			return buf;
		}

		static string read( Socket so ) {
			byte[] hdr = take( so, 8 );
			// The length counts the 8 header bytes, so they are taken off to get the body.
			return latin1.GetString( take( so, ((hdr[6] << 8) | hdr[7]) - 8 ) );
		}

		/// <summary>
		/// Accepts the client's Init and answers its three requests.
		/// </summary>
		static Socket accept( TcpListener l, DmhClient c ) {
			// Init blocks until its three answers arrive, so it runs on a task while this thread
			// answers it.
			Task<string> init = Task.Run( () => c.Init( ((IPEndPoint) l.LocalEndpoint).Port.ToString(), "localhost" ) );
			Socket so = l.AcceptSocket();
			so.Send( latin1.GetBytes( "Connection accepted\n" ) );
			Assert.Equal( "e set mh_group", read( so ) );
			write( so, 'r', "localhost:1" );
			Assert.Equal( "e set dp_rpcFile", read( so ) );
			write( so, 'r', "9" );
			Assert.Equal( "e set dmh_version", read( so ) );
			write( so, 'r', "1.2" );
			Assert.Null( init.Result );
			return so;
		}

		[Fact]
		public void Server_requests_get_their_answers() {
			TcpListener l = new TcpListener( IPAddress.Loopback, 0 );
			l.Start();
			DmhClient c = new DmhClient();
			try {
				c.Shutdown += ( s, e ) => {};
				c.Description = "fake peer";
				c.Tracebits = DmhClient.Tracebit.TRACE_ALL;
				BlockingCollection<string> seen = new BlockingCollection<string>();
				c.Error += ( s, e ) => seen.Add( "error " + e.errnum );
				c.Disconnected += ( s, e ) => seen.Add( "disconnected" );
				Socket so = accept( l, c );
				// A 'd' command needs no answer; the next request shows the client carries on.
				write( so, 'd', "info commands mbx" );
				write( so, 'e', "if { [info exists env(DISPLAY)] } { set env(DISPLAY) }" );
				// The client answers this expression with its Description.
				Assert.Equal( "r fake peer", read( so ) );
				write( so, 'e', "clock seconds" );
				// An unrecognized request gets an 'x' error reply.
				Assert.StartsWith( "x ", read( so ) );
				c.Disconnect();
				Assert.Equal( "d dp_CloseRPCFile", read( so ) );
				Assert.Equal( "disconnected", Harness.next( seen ) );
				so = accept( l, c );
				// A dp_CloseRPCFile from the server counts as a lost connection: Error 10058, then
				// Disconnected.
				write( so, 'd', "dp_CloseRPCFile" );
				Assert.Equal( "error 10058", Harness.next( seen ) );
				Assert.Equal( "disconnected", Harness.next( seen ) );
				so.Close();
				so = accept( l, c );
				// The header claims 20 bytes but only 2 body bytes come before the close, and this
				// truncated packet is reported as Error 50004.
				so.Send( new byte[] { 0x6f, 0xee, 0xdd, 0xcc, 0, 0, 0, 20, (byte) 'd', (byte) ' ' } );
				so.Close();
				Assert.Equal( "error 50004", Harness.next( seen ) );
				Assert.Equal( "disconnected", Harness.next( seen ) );
				// A send error while more packets wait in the queue still ends in Disconnected. The sender
				// is held after its first packet and the listener in the Shutdown handler, so the reset
				// reaches the sender first.
				so = accept( l, c );
				ManualResetEventSlim queued = new ManualResetEventSlim(), reset = new ManualResetEventSlim(),
					failed = new ManualResetEventSlim();
				// Holds the sending thread after its first packet until the peer has reset the
				// connection.
				c.Trace += ( s, e ) => { if ( e.text == "packet send completed" ) reset.Wait( 5000 ); };
				c.Shutdown += ( s, e ) => {
					for ( int i = 0;  i < 5;  i++ ) {
						c.Send( "BYE", "x" );
					}
					queued.Set();
					failed.Wait( 5000 );
				};
				c.Error += ( s, e ) => failed.Set();
				write( so, 'd', "after 1 exit" );
				Assert.True( queued.Wait( 5000 ) );
				// Linger on with a zero timeout makes Close send a reset instead of a normal
				// shutdown.
				so.LingerState = new LingerOption( true, 0 );
				so.Close();
				Thread.Sleep( 200 );
				reset.Set();
				// Any error number is accepted; the check is that Disconnected still follows.
				Assert.StartsWith( "error ", Harness.next( seen ) );
				Assert.Equal( "disconnected", Harness.next( seen ) );
			}
			finally {
				c.Dispose();
				l.Stop();
			}
		}
	}
}
