using Xunit;

namespace Seltalia.Tests
{
	/// <summary>
	/// The test window's jobs on one instance, each through its buttons.
	/// </summary>
	public class WindowTests : Instances
	{
		[Fact]
		public void Start_signs_in()
		{
			Window window = Open("Alice");
			window.Do("ids");
			string id = window.WaitFor("ids ").Split(' ')[1];
			window.WaitFor("tbDebug: network.Init() = TrueGetSteamID() = " + id);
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
		public void Internet_session_publishes_its_game_mode_in_a_lobby()
		{
			Window host = Host(true);
			host.WaitFor("OnLobbyCreated(ioError: 0, result: k_EResultOK");
			Assert.StartsWith(" Dungeon, Cave, GameMode, players: 1/8", Search(host, true));
		}

		[Fact]
		public void Host_alone_gets_its_own_chat_back()
		{
			Window host = Host(false);
			host.Do("set textBox1 hello all");
			host.Do("click bsend");
			host.WaitFor("tbChat: hello all");
		}

		[Fact]
		public void Reset_network_lets_a_session_be_created_again()
		{
			Window host = Host(false);
			host.Do("click bSessionLeave");
			host.Do("click bResetNetwork");
			host.WaitFor("tbDebug: steamGameServer_Init: 1");
			host.Do("click bSessionCreate");
			host.WaitFor("tbNetworkCallbacks: OnSessionCreated", "tbNetworkCallbacks: OnSessionJoined");
		}

		[Fact]
		public void P2P_buttons_send_to_the_host_and_count_what_waits()
		{
			Window host = Host(false);
			host.Do("click button1");
			host.WaitFor("tbDebug: sendP2PPacket: True");
			host.Do("click button2");
			host.WaitFor("tbDebug: isP2PPacketAvailable: ");
		}
	}
}
