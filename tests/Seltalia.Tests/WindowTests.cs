using Xunit;

namespace Seltalia.Tests
{
	/// <summary>
	/// The test window's jobs on one instance, each through its buttons (a client beside it where a
	/// case needs one).
	/// </summary>
	public class WindowTests : Instances
	{
		[Fact]
		public void Start_signs_in()
		{
			Window window = Open("Alice");
			window.Do("ids");
			string id = window.WaitFor("ids ").Split(' ')[1];
			Assert.Contains("network.Init() = TrueGetSteamID() = " + id, window.Dump("tbDebug"));
		}

		[Fact]
		public void Lan_session_is_created_and_joined_by_its_host()
		{
			Window host = Open("Alice");
			host.Do("set tbPlayerMax 4");
			host.Do("click bSessionCreate");
			host.WaitFor("tbNetworkCallbacks: OnSessionCreated", "tbNetworkCallbacks: OnPlayerJoined", "tbNetworkCallbacks: OnPlayerAccepted: Alice", "tbNetworkCallbacks: OnSessionJoined");
			Assert.StartsWith(" Alice (", host.Dump("tbPlayerList"));

			host.Do("set tbPlayerMax four");
			host.Do("click bSessionCreate");
			host.WaitFor("error FormatException");
		}

		[Fact]
		public void Reset_network_lets_a_session_be_created_again()
		{
			Window host = Host(false);
			// A client that resets has no player left when the host's leave closes its socket.
			Window joiner = Join(false);
			joiner.Do("click bResetNetwork");
			joiner.WaitFor("tbDebug: steamGameServer_Init: 1");
			host.Do("click bSessionLeave");
			joiner.WaitFor("k_ESNetSocketStateRemoteEndDisconnected");
			host.Do("click bResetNetwork");
			host.WaitFor("tbDebug: steamGameServer_Init: 1");
			host.Do("click bSessionCreate");
			host.WaitFor("tbNetworkCallbacks: OnSessionCreated", "tbNetworkCallbacks: OnSessionJoined");
		}

		[Fact]
		public void P2P_buttons_send_to_the_host_and_count_what_waits()
		{
			Window host = Host(false);
			host.Do("set textBox1 over P2P");
			host.Do("click button1");
			// The host's update reads the packet; its echo shows the text.
			host.WaitFor("tbDebug: sendP2PPacket: True", "tbChat: over P2P");
			host.Do("click button2");
			host.WaitFor("tbDebug: isP2PPacketAvailable: 0");
		}
	}
}
