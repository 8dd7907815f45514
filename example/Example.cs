using System;

namespace BralaNex
{
	/// <summary>
	///		DmhClient in use: answers requests on one mailbox and sends itself a request.
	///		dotnet run --project example -- [HOST] [GROUP] [TEXT]
	/// </summary>
	public class Example
	{
		public static int Main( string[] args ) {
			string host = args.Length > 0 ? args[0] : "localhost";
			string group = args.Length > 1 ? args[1] : "mbx";
			string text = args.Length > 2 ? args[2] : "hello DMH";
			DmhClient dmh = new DmhClient();
			try {
				dmh.Description = "DmhClient example";
				string err = dmh.Init( group, host );
				if ( err != null ) {
					Console.WriteLine( err );
					return 1;
				}
				// Each request is answered on the reply mailbox it names.
				dmh.Whenmsg += ( sender, e ) => dmh.Send( e.replyMailbox, "reply to " + e.message.ToUpper() );
				dmh.Whenever( "EXAMPLE" );
				Console.WriteLine( "reply: " + dmh.DoXact( "EXAMPLE", text ) );
				int[] counts = dmh.Counts( "EXAMPLE" );
				Console.WriteLine( "EXAMPLE: sent " + counts[0] + ", consumed " + counts[1] + ", pending " + counts[2] );
				Console.WriteLine( "server status:" );
				Console.Write( dmh.ServerStatus() );
				dmh.Disconnect();
				return 0;
			}
			finally {
				dmh.Dispose();
			}
		}
	}
}
