/*
 * Checks DmhClient's Tcl list helpers, DString and its group-to-port mapping on one unconnected
 * client, which is disposed after each test.
 */
using System;
using System.Net;
using Xunit;

namespace BralaNex.Tests
{
	/// <summary>
	///		Tcl lists, DString and the facts DmhClient gives without a server.
	/// </summary>
	public sealed class ListTests : IDisposable
	{
		readonly DmhClient d = new DmhClient();

		public void Dispose() {
			d.Dispose();
		}

		[Fact]
		public void ListJoin_and_ListSplit_give_back_every_element() {
			// Elements that need braces, backslashes or quoting, plus an empty one, so each must
			// come back unchanged from a join and split.
			string[] items = { "plain", "two words", "{braced}", "un{matched", "}lead", "quote\"d", "\"q",
				"back\\slash", "trail\\", "", "semi;colon$[x]", "tab\tnew\nline" };
			string list = d.ListJoin( items );
			Assert.Equal( items, d.ListSplit( list ) );
			Assert.Equal( "two words", d.ListElement( list, 1 ) );
			Assert.Equal( "", d.ListElement( list, 99 ) );
			// Each index steps one level deeper: element 1 is "b {c d}", its element 1 is "c d",
			// whose element 0 is "c".
			Assert.Equal( "c", d.ListElement( "a {b {c d}}", 1, 1, 0 ) );
			Assert.Equal( "a {b c} d", d.ListAppend( "a", "b c" ).Append( " d" ).ToString() );
			DString ds = new DString();
			foreach ( string item in items ) {
				ds.AppendElement( item );
			}
			// DString.AppendElement quotes exactly as ListJoin does.
			Assert.Equal( list, ds.ToString() );
		}

		[Fact]
		public void ListSplit_refuses_unmatched_braces_and_quotes() {
			Assert.Throws<FormatException>( () => d.ListSplit( "a {b" ) );
			Assert.Throws<FormatException>( () => d.ListSplit( "a \"b" ) );
			// A closing brace must be followed by a space or the end of the list.
			Assert.Throws<FormatException>( () => d.ListSplit( "{a}b" ) );
		}

		[Fact]
		public void DString_Append_grows_when_the_terminator_has_no_room() {
			DString s = new DString();
			s.Append( "x" );
			s.Append( new string( 'a', 199 ) );
			Assert.Equal( 200, s.Length() );
			DString b = new DString();
			for ( int i = 0;  i < 200;  i++ ) {
				b.Append( (byte) 'b' );
			}
			Assert.Equal( new string( 'b', 200 ), b.ToString() );
			DString e = new DString( 4 );
			e.Append( "ab" );
			e.AppendElement( "" );
			// Appending an empty element adds a separating space and {}.
			Assert.Equal( "ab {}", e.ToString() );
		}

		[Fact]
		public void GroupnamePort_and_hostname() {
			Assert.Equal( 6000, d.GroupnamePort( "6000" ) );
			// As the next line states, the port is 5001 plus the character codes: 5001 + 109 + 98
			// + 120 = 5328.
			Assert.Equal( 5328, d.GroupnamePort( "mbx" ) );
			Assert.Equal( 5001 + 'a' + '1', d.GroupnamePort( "a1" ) );
			Assert.Equal( Dns.GetHostName(), d.hostname() );
		}
	}
}
