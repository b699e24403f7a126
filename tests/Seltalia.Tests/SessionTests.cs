/*
 * Each test starts separate Peer windows for Alice, Bob and sometimes Carol through the Instances
 * helpers, sends them text commands and waits for their callback lines. Host makes Alice create a
 * session named Dungeon on the map Cave. Search sets the LAN or Internet box, searches and returns
 * the dumped server list. Because WaitFor only looks at lines that came after a window's own last
 * command, each test sends a command to one window and then waits on the other window's lines.
 */
using Xunit;

namespace Seltalia.Tests
{
	/// <summary>
	/// The jobs between two instances: Alice hosts, Bob searches and joins.
	/// </summary>
	public class SessionTests : Instances
	{
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Search_lists_a_hosted_session_and_its_update(bool internet)
		{
			Window host = Host(internet);
			Window other = Open("Bob");
			// Dump returns the text after the colon, so the list begins with a space.
			Assert.StartsWith(" Dungeon, Cave, ", Search(other, internet));

			host.Do("set tbServerName Castle");
			host.Do("set tbMapName Tower");
			host.Do("set tbGameMode Siege");
			host.Do("click bUpdateSession");
			// The answer to this dump is only awaited as a round trip, so the host has handled the
			// update commands before Bob searches.
			host.Dump("tbServerName");
			// Only the Internet listing shows the game mode, so the LAN case expects just the name
			// and the map.
			Assert.StartsWith(internet ? " Castle, Tower, Siege, " : " Castle, Tower, ", Search(other, internet));
		}

		[Theory]
		[InlineData(false, "doubleclick lbServerList 0")]
		// A search right after the join clears the list before the lobby is entered.
		[InlineData(true, "click bJoinSelected bSearch")]
		public void Listed_session_is_joined(bool internet, string join)
		{
			Window host = Host(internet);
			Window joiner = Open("Bob");
			Search(joiner, internet);
			joiner.Do("select lbServerList 0");
			joiner.Do(join);
			joiner.WaitFor("tbNetworkCallbacks: OnSessionJoined");
			// The host's lines are scanned from its create click onward, so the callbacks caused
			// by Bob's join are still seen, and they must arrive in this order.
			host.WaitFor("tbNetworkCallbacks: OnPlayerJoined", "tbNetworkCallbacks: OnPlayerAccepted: Bob");
			Assert.Contains("Bob (", host.Dump("tbPlayerList"));
		}

		[Fact]
		public void Quick_join_joins_a_listed_session_else_times_out()
		{
			Window joiner = Open("Bob");
			joiner.Do("click bQuickJoin");
			// With no host running, the quick join finds nothing and times out.
			joiner.WaitFor("tbNetworkCallbacks: OnSessionJoinTimeout");

			Window host = Host(false);
			joiner.Do("click bQuickJoin");
			joiner.WaitFor("tbNetworkCallbacks: OnSessionJoined");
			host.WaitFor("tbNetworkCallbacks: OnPlayerAccepted: Bob");
		}

		[Fact]
		public void Chat_reaches_every_player()
		{
			Window host = Host(false);
			Window joiner = Join(false);
			joiner.Do("set textBox1 from Bob");
			joiner.Do("click bsend");
			// The sender's own chat box also shows the message.
			joiner.WaitFor("tbChat: from Bob");
			host.WaitFor("tbChat: from Bob");

			host.Do("set textBox1 from Alice");
			host.Do("click bsend");
			host.WaitFor("tbChat: from Alice");
			joiner.WaitFor("tbChat: from Alice");
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Leaving_client_is_seen_by_the_host_and_a_left_session_is_no_longer_found(bool internet)
		{
			Window host = Host(internet);
			Window joiner = Join(internet);
			joiner.Do("click bSessionLeave");
			host.WaitFor("tbNetworkCallbacks: OnPlayerLeft: Bob");

			host.Do("click bSessionLeave");
			// Like the update test, this dump is only a round trip so that the leave has been
			// handled before the search.
			host.Dump("tbServerName");
			// An empty list dumps as a lone space.
			Assert.Equal(" ", Search(joiner, internet));
		}

		[Fact]
		public void Renamed_player_is_seen_by_the_host()
		{
			Window host = Host(false);
			Window joiner = Join(false);
			joiner.Do("set tbPlayerName Robert");
			joiner.Do("click bChangePlayerName");
			host.WaitFor("tbNetworkCallbacks: OnPlayerChangeName: Robert");
			Assert.Contains("Robert (", host.Dump("tbPlayerList"));

			host.Do("set tbPlayerName Alicia");
			host.Do("click bChangePlayerName");
			host.WaitFor("tbNetworkCallbacks: OnPlayerChangeName: Alicia");
		}

		[Fact]
		public void Closed_window_leaves_the_session()
		{
			Window host = Host(false);
			Window joiner = Join(false);
			joiner.Do("close");
			host.WaitFor("tbNetworkCallbacks: OnPlayerLeft: Bob");
		}

		[Fact]
		public void Refused_ticket_denies_the_joiner()
		{
			Window host = Host(false);
			Window joiner = Open("Bob");
			// The authError command makes the host refuse Bob's ticket.
			joiner.Do("authError");
			Search(joiner, false);
			joiner.Do("select lbServerList 0");
			joiner.Do("click bJoinSelected");
			host.WaitFor("tbNetworkCallbacks: OnPlayerDenied");
			joiner.WaitFor("tbNetworkCallbacks: OnSessionJoinAuthenticationFailed");
		}

		[Theory]
		[InlineData("joinSteamID true ")]
		[InlineData("joinHost false 127.0.0.1 27015")]
		public void Game_server_is_joined_by_its_id_or_address(string join)
		{
			Window host = Host(false);
			host.Do("ids");
			// The "ids" line carries the user id as its second word and the game server id as its
			// third.
			string gameServerId = host.WaitFor("ids ").Split(' ')[2];
			Window joiner = Open("Bob");
			// Only the id form ends with a space, so the id is appended to it; for example
			// "joinSteamID true " becomes "joinSteamID true 12345". The address form is sent
			// unchanged.
			joiner.Do(join.EndsWith(" ") ? join + gameServerId : join);
			joiner.WaitFor("tbNetworkCallbacks: OnSessionJoined");
			host.WaitFor("tbNetworkCallbacks: OnPlayerAccepted: Bob");
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Join_or_create_returns_the_network_once_the_host_starts_the_game(bool internet)
		{
			Window host = Open("Alice");
			host.Do("joinOrCreate " + internet + " crypt");
			// Alice finds no session with the filter crypt, so she times out and then joins the
			// session she creates.
			host.WaitFor("tbNetworkCallbacks: OnSessionJoinTimeout", "tbNetworkCallbacks: OnSessionJoined");
			// Another filter never joins the session: it hosts its own.
			Window other = Open("Carol");
			other.Do("joinOrCreate " + internet + " tomb");
			other.WaitFor("tbNetworkCallbacks: OnSessionJoinTimeout", "tbNetworkCallbacks: OnSessionJoined");
			Window joiner = Open("Bob");
			joiner.Do("joinOrCreate " + internet + " crypt");
			// Bob uses the same filter, so he joins Alice's session instead of creating one.
			host.WaitFor("tbNetworkCallbacks: OnPlayerAccepted: Bob");

			host.Do("click bStartGame");
			// The host gets the server end, and the count of 2 is Alice and Bob only, without
			// Carol.
			host.WaitFor("returned server: True, players: 2");
			joiner.WaitFor("returned server: False");
			// The ping and pong are sent over the network the join or create call returned.
			joiner.Do("gameSend ping");
			joiner.WaitFor("game: ping");
			host.Do("gameSend pong");
			host.WaitFor("game: pong");
		}
	}
}
