/*
 * Exercises DmhClient end to end against a DmhServer that each test's Harness starts on a free
 * loopback port, usually with one client sending and one receiving. Events raised on the client's
 * own threads are handed back through BlockingCollections and read with Harness.next, which fails
 * after five seconds, so an event that never comes fails the test instead of hanging it. A 500 ms
 * TryTake that must come back empty shows that nothing more was delivered. Harness.until polls for
 * server-side state, such as the status list, that changes without any event. Dispose disposes
 * every client and stops the server.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BralaNex.Tests
{
	/// <summary>
	///		What DmhClient does against the stand-in server, and the rules it rests on.
	/// </summary>
	public sealed class ClientTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own server, mailboxes
		/// and counts.
		/// </summary>
		readonly Harness h = new Harness();
		/// <summary>
		/// Every byte value from 0 to 255 once, in order, so element i equals i; a round trip that
		/// changed, dropped or reordered any byte fails.
		/// </summary>
		static readonly byte[] all = Enumerable.Range( 0, 256 ).Select( i => (byte) i ).ToArray();

		public void Dispose() {
			h.Dispose();
		}

		[Fact]
		public void Init_connects_with_RemoteGroup_and_RemoteHost() {
			// Left unconnected, so Init() with no arguments has to take the group and host from
			// the properties set below.
			DmhClient c = h.client( "", false );
			bool connected = false;
			c.Connected += ( s, e ) => connected = true;
			// A numeric group name is used as the port itself, as GroupnamePort in ListTests
			// shows.
			c.RemoteGroup = h.server.Port.ToString();
			c.RemoteHost = "localhost";
			Assert.Null( c.Init() );
			Assert.True( connected );
			// The test expects State 7 after a successful Init and 0 when idle.
			Assert.Equal( 7, c.State );
			// DmhGroup holds the server's answer to 'set mh_group', which DmhServer builds as
			// localhost: plus its port.
			Assert.Equal( "localhost:" + h.server.Port, c.DmhGroup );
			Assert.NotEqual( "", c.ClientID );
			// A second Init on a connected client is refused with returned text, not an exception.
			Assert.Equal( "Cannot initialize in non-idle state", c.Init( c.RemoteGroup, "localhost" ) );
		}

		[Fact]
		public void Init_errors_come_back_as_text() {
			DmhClient c = h.client( "", false );
			// Init reports failures as strings; 'no-group' is refused before any connection is
			// tried.
			Assert.StartsWith( "Group name is restricted", c.Init( "no-group", "localhost" ) );
			// Binding port 0 and stopping at once gives a port that has no listener, so the
			// connect is refused.
			TcpListener closed = new TcpListener( IPAddress.Loopback, 0 );
			closed.Start();
			int port = ((IPEndPoint) closed.LocalEndpoint).Port;
			closed.Stop();
			Assert.StartsWith( "Could not connect to DMH Server", c.Init( port.ToString(), "localhost" ) );
			// A failed Init leaves the client idle.
			Assert.Equal( 0, c.State );
			// The setters throw rather than clamp: 0 and 86400 are outside DefaultTimeout's range,
			// and a group name may not hold a space.
			Assert.Throws<ArgumentOutOfRangeException>( () => c.DefaultTimeout = 0 );
			Assert.Throws<ArgumentOutOfRangeException>( () => c.DefaultTimeout = 86400 );
			Assert.Throws<ArgumentOutOfRangeException>( () => c.RemoteGroup = "a b" );
		}

		[Fact]
		public void Disconnect_tells_the_server_and_returns_to_idle() {
			DmhClient a = h.client( "watcher" ), b = h.client( "leaving program" );
			// b's Description reaches the server through its 'eval mh_stat_args' command on
			// another connection, so the status is polled.
			Harness.until( () => a.ServerStatus().Contains( "leaving program" ) );
			bool gone = false;
			b.Disconnected += ( s, e ) => gone = true;
			b.Disconnect();
			// Checked right after Disconnect, so Disconnected must be raised before Disconnect
			// returns.
			Assert.True( gone );
			Assert.Equal( 0, b.State );
			Assert.Equal( "", b.ClientID );
			// The server drops b only when its read loop for b ends, on another thread, hence the
			// polling.
			Harness.until( () => ! a.ServerStatus().Contains( "leaving program" ) );
		}

		[Fact]
		public void Whenever_gets_every_message_and_Whennext_the_next() {
			DmhClient a = h.client(), b = h.client();
			BlockingCollection<WhenmsgEventArgs> got = new BlockingCollection<WhenmsgEventArgs>();
			a.Whenmsg += ( s, e ) => got.Add( e );
			object tag = new object();
			// Whenever keeps TEXT armed for every message; Whennext arms ONCE for one delivery, so
			// four sends give exactly three events.
			Assert.Null( a.Whenever( "TEXT", tag ) );
			Assert.Null( a.Whennext( "ONCE" ) );
			// Braces, $, ; and brackets check that the text survives Tcl list quoting, and é that
			// it survives Latin-1.
			b.Send( "TEXT", "héllo {world} $x;[y]", "ANSWER" );
			b.Send( "TEXT", "second" );
			b.Send( "ONCE", "one" );
			b.Send( "ONCE", "two" );
			// The two boxes can deliver in either order, so events are sorted out by box below;
			// within TEXT the order is kept.
			WhenmsgEventArgs[] e = { Harness.next( got ), Harness.next( got ), Harness.next( got ) };
			Assert.False( got.TryTake( out _, 500 ) );
			WhenmsgEventArgs[] text = e.Where( x => x.destinationMailbox == "TEXT" ).ToArray();
			Assert.Equal( "héllo {world} $x;[y]", text[0].message );
			Assert.Equal( "ANSWER", text[0].replyMailbox );
			Assert.Same( tag, text[0].clientData );
			Assert.Equal( "second", text[1].message );
			// A Send with no reply box delivers an empty replyMailbox, not null.
			Assert.Equal( "", text[1].replyMailbox );
			WhenmsgEventArgs once = e.Single( x => x.destinationMailbox == "ONCE" );
			Assert.Equal( "one", once.message );
			// ONCE was armed without client data, so clientData is null.
			Assert.Null( once.clientData );
		}

		[Fact]
		public void WhenmsgAgain_rearms_Whennext_and_BinaryWhenmsg() {
			DmhClient a = h.client(), b = h.client();
			BlockingCollection<string> got = new BlockingCollection<string>();
			// WhenmsgAgain inside the handler for "1" rearms the one-shot registration, so "2" is
			// delivered too; the handler for "2" doesn't rearm, so "3" is never delivered.
			a.Whenmsg += ( s, e ) => { got.Add( e.message ); if ( e.message == "1" ) a.WhenmsgAgain(); };
			a.Binmsg += ( s, e ) => { got.Add( "b" + e.data[0] ); if ( e.data[0] == 1 ) a.WhenmsgAgain(); };
			a.Whennext( "AGAIN" );
			for ( int i = 1;  i <= 3;  i++ ) {
				b.Send( "AGAIN", i.ToString() );
			}
			Assert.Equal( "1", Harness.next( got ) );
			Assert.Equal( "2", Harness.next( got ) );
			Assert.False( got.TryTake( out _, 500 ) );
			// BinaryWhenmsg is the one-shot binary form, and WhenmsgAgain rearms it the same way.
			a.BinaryWhenmsg( "BAGAIN" );
			for ( int i = 1;  i <= 3;  i++ ) {
				b.BinarySend( "BAGAIN", new byte[] { (byte) i } );
			}
			Assert.Equal( "b1", Harness.next( got ) );
			Assert.Equal( "b2", Harness.next( got ) );
			Assert.False( got.TryTake( out _, 500 ) );
		}

		[Fact]
		public void Binary_messages_arrive_byte_for_byte() {
			DmhClient a = h.client(), b = h.client();
			BlockingCollection<BinmsgEventArgs> got = new BlockingCollection<BinmsgEventArgs>();
			a.Binmsg += ( s, e ) => got.Add( e );
			a.BinaryWhenever( "BIN", "tag" );
			b.BinarySend( "BIN", all );
			// The results show the count comes before the start index: 4 bytes from index 252 give
			// 252 to 255, and a count of 3 alone gives the first three bytes.
			b.BinarySend( "BIN", all, 4, 252, "R" );
			b.BinarySend( "BIN", all, 3 );
			BinmsgEventArgs e = Harness.next( got );
			Assert.Equal( all, e.data );
			Assert.Equal( "tag", e.clientData );
			e = Harness.next( got );
			Assert.Equal( new byte[] { 252, 253, 254, 255 }, e.data );
			Assert.Equal( "R", e.replyMailbox );
			Assert.Equal( new byte[] { 0, 1, 2 }, Harness.next( got ).data );
			// A count of -1 takes everything from the start index to the end: 256 - 253 = 3 bytes.
			b.BinarySend( "BIN", all, -1, 253 );
			Assert.Equal( new byte[] { 253, 254, 255 }, Harness.next( got ).data );
		}

		[Fact]
		public void DoXact_and_BinaryXact_return_the_reply() {
			DmhClient a = h.client(), b = h.client();
			// a answers each request on the reply box it names; b's transaction waits until that
			// reply arrives.
			a.Whenmsg += ( s, e ) => a.Send( e.replyMailbox, "re:" + e.message );
			a.Binmsg += ( s, e ) => a.BinarySend( e.replyMailbox, e.data.Reverse().ToArray() );
			a.Whenever( "SVC" );
			a.BinaryWhenever( "BSVC" );
			Assert.Equal( "re:hi", b.DoXact( "SVC", "hi" ) );
			Assert.Equal( "re:own box", b.DoXact( "SVC", "own box", 5, "MINE" ) );
			// The reply is the request reversed, so a match shows both directions carried all 256
			// bytes in order.
			Assert.Equal( all.Reverse().ToArray(), b.BinaryXact( "BSVC", all ) );
		}

		[Fact]
		public void Xacts_time_out_and_refuse_a_reply_box_in_use() {
			DmhClient b = h.client();
			// 1 is accepted where 0 throws, which keeps the failing waits below short.
			b.DefaultTimeout = 1;
			// Nothing receives NOBODY, so the text form returns "TIMEOUT" and the binary form
			// null.
			Assert.Equal( "TIMEOUT", b.DoXact( "NOBODY", "x" ) );
			Assert.Null( b.BinaryXact( "NOBODY", all, 1 ) );
			BlockingCollection<int> errors = new BlockingCollection<int>();
			b.Error += ( s, e ) => errors.Add( e.errnum );
			b.Whenever( "BUSY" );
			// With BUSY already armed by Whenever, naming it as the reply box is refused: each
			// call still returns TIMEOUT or null and raises Error 50005.
			Assert.Equal( "TIMEOUT", b.DoXact( "NOBODY", "x", "BUSY" ) );
			Assert.Null( b.BinaryXact( "NOBODY", all, "BUSY" ) );
			Assert.Equal( new[] { 50005, 50005 }, errors.ToArray() );
		}

		[Fact]
		public void TimedReceive_returns_the_message_or_TIMEOUT() {
			DmhClient a = h.client(), b = h.client();
			// Messages sent before anyone receives wait in the server's queue, so the receives
			// below get them at once.
			b.Send( "TR", "waiting" );
			b.BinarySend( "TB", new byte[] { 0, 200 } );
			Assert.Equal( "waiting", a.TimedReceive( "TR", 5 ) );
			Assert.Equal( new byte[] { 0, 200 }, a.TimedBinaryReceive( "TB", 5 ) );
			a.DefaultTimeout = 1;
			// Both boxes are empty now, so the receives end with TIMEOUT and null.
			Assert.Equal( "TIMEOUT", a.TimedReceive( "TR", 0 ) );
			Assert.Null( a.TimedBinaryReceive( "TB", 0 ) );
		}

		[Fact]
		public void Abort_ends_waiting_receives_at_once() {
			DmhClient a = h.client();
			Task<string> xact = Task.Run( () => a.DoXact( "NOBODY", "x", 30 ) );
			Task<byte[]> bin = Task.Run( () => a.TimedBinaryReceive( "BWAIT", 30 ) );
			// Two entries in ReceiveList show that both waits have registered their boxes before
			// Abort runs.
			Harness.until( () => a.ReceiveList().Length == 2 );
			a.Abort();
			// Abort must end both 30-second waits within five seconds, with the same results a
			// timeout gives.
			Assert.True( Task.WaitAll( new Task[] { xact, bin }, 5000 ) );
			Assert.Equal( "TIMEOUT", xact.Result );
			Assert.Null( bin.Result );
			// Abort while a TimedReceive has registered its box but not yet told the server.
			ManualResetEventSlim aborting = new ManualResetEventSlim();
			// The handler runs on the receiving thread between registering RACE and telling the
			// server; it starts Abort on another task and holds that thread until Abort reports
			// the box, which forces the abort into that gap.
			a.Trace += ( s, e ) => {
				if ( e.text == "whenmsg RACE new registration" ) {
					Task.Run( () => a.Abort() );
					aborting.Wait( 5000 );
				} else if ( e.text == "Aborting timed receive for box RACE" ) {
					aborting.Set();
				}
			};
			// Turns on the trace bit that the handler's two lines depend on.
			a.Tracebits = DmhClient.Tracebit.TRACE_LOGIC;
			Task<string> race = Task.Run( () => a.TimedReceive( "RACE", 30 ) );
			Assert.True( race.Wait( 5000 ) );
			Assert.Equal( "TIMEOUT", race.Result );
		}

		[Fact]
		public void Disarm_and_CloseMailbox_stop_events() {
			DmhClient a = h.client(), b = h.client();
			BlockingCollection<string> got = new BlockingCollection<string>();
			a.Whenmsg += ( s, e ) => got.Add( e.destinationMailbox );
			a.Whenever( "D1" );
			a.Whenever( "D2" );
			a.Whenever( "D3" );
			// D1 is disarmed and D2 closed, so of the three sends only D3 raises an event.
			a.Disarm( "D1" );
			a.CloseMailbox( "D2" );
			// D1 has no messages yet, so the server answers zeros for a box it does not know.
			Assert.Equal( new[] { 0, 0, 0 }, a.Counts( "D1" ) );	// the server has taken a's commands
			b.Send( "D1", "x" );
			b.Send( "D2", "x" );
			b.Send( "D3", "x" );
			Assert.Equal( "D3", Harness.next( got ) );
			// Counts are sent, consumed, pending: D1 holds the one undelivered message.
			Assert.Equal( new[] { 1, 0, 1 }, b.Counts( "D1" ) );
			// Disarm with no box clears every registration.
			a.Disarm();
			Assert.Empty( a.ReceiveList() );
			b.Send( "D3", "y" );
			Assert.False( got.TryTake( out _, 500 ) );
		}

		[Fact]
		public void Flush_Counts_and_ReceiveList_follow_the_mailbox() {
			DmhClient a = h.client(), b = h.client();
			b.Send( "CNT", "1" );
			b.Send( "CNT", "2" );
			b.Send( "CNT", "3" );
			b.SendFlush();
			// Three put and none taken: sent 3, consumed 0, pending 3.
			Assert.Equal( new[] { 3, 0, 3 }, b.Counts( "CNT" ) );
			Assert.Equal( "1", a.TimedReceive( "CNT", 5 ) );
			// One receive moves a message from pending to consumed.
			Assert.Equal( new[] { 3, 1, 2 }, b.Counts( "CNT" ) );
			// Flush returns null and empties pending while sent and consumed stay as they were.
			Assert.Null( b.Flush( "CNT" ) );
			Assert.Equal( new[] { 3, 1, 0 }, b.Counts( "CNT" ) );
			a.Whenever( "R1" );
			a.Whennext( "R2" );
			// ReceiveList has no fixed order, so it is sorted; repeating and one-shot
			// registrations both appear.
			Assert.Equal( new[] { "R1", "R2" }, a.ReceiveList().OrderBy( x => x ) );
		}

		[Fact]
		public void ServerStatus_names_each_client_by_its_Description() {
			DmhClient a = h.client( "status watcher" ), b = h.client( "second program" );
			// Polls until b's Description shows, then asks from the other side.
			Harness.until( () => a.ServerStatus().Contains( "second program" ) );
			Assert.Contains( "status watcher", b.ServerStatus() );
		}

		[Fact]
		public void Server_exit_raises_Shutdown_then_Error_10058_and_Disconnected() {
			DmhClient a = h.client();
			BlockingCollection<string> seen = new BlockingCollection<string>();
			a.Shutdown += ( s, e ) => seen.Add( "shutdown" );
			a.Error += ( s, e ) => seen.Add( "error " + e.errnum );
			a.Disconnected += ( s, e ) => seen.Add( "disconnected" );
			// Stopping the server sends each started client 'after 1 exit' and closes its socket;
			// the client must raise Shutdown, Error 10058 and Disconnected in that order and end
			// idle.
			h.server.Stop();
			Assert.Equal( "shutdown", Harness.next( seen ) );
			Assert.Equal( "error 10058", Harness.next( seen ) );
			Assert.Equal( "disconnected", Harness.next( seen ) );
			Assert.Equal( 0, a.State );
		}

		[Fact]
		public void Tracebits_select_what_Trace_reports() {
			DmhClient a = h.client();
			BlockingCollection<string> traces = new BlockingCollection<string>();
			a.Trace += ( s, e ) => traces.Add( e.text );
			a.Tracebits = DmhClient.Tracebit.TRACE_SEND;
			a.Send( "TRC", "traced" );
			a.Tracebits = 0;
			a.Send( "TRC", "quiet" );
			// The collection is read at once, so Trace is raised before Send returns; only the
			// send made while TRACE_SEND was set is reported.
			Assert.Equal( "mbx put TRC traced", Assert.Single( traces ) );
		}
	}
}
