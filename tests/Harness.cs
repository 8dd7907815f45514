using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace BralaNex.Tests
{
	/// <summary>
	///		The stand-in server on a free port and the clients connected to it; Dispose ends them all.
	/// </summary>
	public sealed class Harness : IDisposable
	{
		public readonly DmhServer server = new DmhServer();
		readonly List<DmhClient> clients = new List<DmhClient>();

		public Harness() {
			server.Start( 0 );
		}

		/// <summary>
		/// A client with Shutdown handled, connected as a program connects it unless connect is false.
		/// </summary>
		public DmhClient client( string description = "", bool connect = true ) {
			DmhClient c = new DmhClient();
			c.Shutdown += ( s, e ) => {};
			c.Description = description;
			clients.Add( c );
			if ( connect ) {
				Assert.Null( c.Init( server.Port.ToString(), "localhost" ) );
			}
			return c;
		}

		public void Dispose() {
			foreach ( DmhClient c in clients ) {
				c.Dispose();
			}
			server.Stop();
		}

		/// <summary>
		/// The next item within five seconds, or a failure.
		/// </summary>
		public static T next<T>( BlockingCollection<T> q ) {
			T item;
			Assert.True( q.TryTake( out item, 5000 ), "nothing arrived" );
			return item;
		}

		/// <summary>
		/// Waits up to five seconds for a condition that another thread or the server makes true.
		/// </summary>
		public static void until( Func<bool> cond ) {
			for ( int i = 0;  i < 100  &&  ! cond();  i++ ) {
				Thread.Sleep( 50 );
			}
			Assert.True( cond() );
		}
	}
}
