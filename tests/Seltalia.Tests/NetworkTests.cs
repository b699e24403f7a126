/*
 * Checks Network's rules through small subclasses that set its protected state directly:
 * RulesNetwork acts as the backend, RulesPlayer records what it would send, and RulesSession
 * carries a fixed game mode. Several tests call Set to enter a state, call one public method, and
 * assert on both its result and the state it leaves. GameMode and the local session are tested
 * without a backend. The last test drives SteamNetwork through Init, SignIn, SessionCreate,
 * Update, SessionSearch, SessionLeave and SessionJoin, in that order, while Form1 receives the
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Seltalia.Network;
using Xunit;

namespace Seltalia.Tests
{
	using Network = Seltalia.Network.Network;

	/// <summary>
	/// The calls a game makes, and the rules of Network, Session and GameMode the jobs rest on, in
	/// this process.
	/// </summary>
	public class NetworkTests
	{
		/// <summary>
		/// Network's own rules, with the state and lists set as a backend sets them.
		/// </summary>
		class RulesNetwork : Network
		{
			/// <summary>
			/// The session that the last SessionJoin call received, so a test can see which listed
			/// session a quick join picked.
			/// </summary>
			public Session joining;

			public RulesNetwork(NetworkCallbacks callbacks = null) : base(callbacks) { }

			/// <summary>
			/// Leaves the fields as a backend does after creating or joining. One session object
			/// serves as both client and host session, and the local player with id 1 is added to
			/// allPlayers. Nothing here clears allPlayers, so each repeated call adds another
			/// player.
			/// </summary>
			public void Set(State state, bool host, GameModeFilter quickJoin)
			{
				this.state = state;
				isServer = host;
				gameModeFilter = quickJoin;
				// Quick join is on exactly when a filter is given.
				joinQuick = quickJoin != null;
				clientSession = hostSession = new RulesSession(this, host, "dungeons");
				localPlayer = new RulesPlayer(this, 1);
				allPlayers.Add(localPlayer);
			}

			public void Drop()
			{
				// Reports a lost session with error true, as a backend would.
				onSessionLeft(true);
			}

			/// <summary>
			/// Appends to the session list rather than replacing it, then raises the list event,
			/// which is where a quick join chooses its session.
			/// </summary>
			public void Found(params string[] games)
			{
				foreach (string game in games)
					sessions.Add(new RulesSession(this, false, game));
				onSessionListChanged();
			}

			public override bool SessionJoin(Session joinSession, int timeout)
			{
				joining = joinSession;
				return base.SessionJoin(joinSession, timeout);
			}
		}

		/// <summary>
		/// A connected player whose sends always go through and are kept.
		/// </summary>
		class RulesPlayer : Player
		{
			/// <summary>
			/// Each payload that sendPacketAPI received, in order.
			/// </summary>
			public List<byte[]> sent = new List<byte[]>();

			public RulesPlayer(Network network, ulong id) : base(network)
			{
				uniqueID = id;
				state = State.Connected;
			}

			public override string getNameFromAPI() { return ""; }

			protected override bool sendPacketAPI(byte[] data)
			{
				sent.Add(data);
				return true;
			}

			protected override byte[] recvPacketAPI() { return null; }
		}

		class RulesSession : Session
		{
			/// <summary>
			/// Not an internet session; the game mode allows 4 players and has no password.
			/// </summary>
			public RulesSession(Network network, bool host, string game)
				: base(network, false, new GameMode(game, "name", "", "map", "mode", 4, false), host) { }
		}

		[Fact]
		public void Join_and_leave_take_only_their_states()
		{
			RulesNetwork network = new RulesNetwork();
			network.Set(Network.State.Lobby, true, null);
			Session listed = new RulesSession(network, false, "dungeons");
			// A join from Lobby and from SignedIn, and a leave from SignedIn, are each expected to
			// fail.
			Assert.False(network.SessionJoin(listed, 1));
			network.Set(Network.State.SignedIn, false, null);
			Assert.False(network.SessionJoin(listed, 1));
			Assert.False(network.SessionLeave());

			network.Set(Network.State.Lobby, true, null);
			// Leaving from Lobby succeeds and returns to SignedIn, with no host flag, client
			// session or local player, and an empty player list.
			Assert.True(network.SessionLeave());
			Assert.Equal(Network.State.SignedIn, network.state);
			Assert.False(network.IsServer);
			Assert.Null(network.ClientSession);
			Assert.Null(network.LocalPlayer);
			Assert.Empty(network.AllPlayers);
		}

		[Fact]
		public void Dropped_session_reaches_the_callbacks_and_the_action_field()
		{
			Form1 form = new Form1();
			RulesNetwork network = new RulesNetwork(form);
			bool? left = null;
			// Nullable, so an event that is never raised leaves null and fails Assert.True.
			network.OnSessionLeft += error => left = error;
			network.Set(Network.State.Lobby, false, null);
			network.Drop();
			Assert.True(left);
			// Form1, as the callbacks object, writes each event into tbNetworkCallbacks.
			Assert.Contains("OnSessionLeft(error: True)", form.Controls.Find("tbNetworkCallbacks", true)[0].Text);
			Assert.Equal(Network.State.SignedIn, network.state);
		}

		[Fact]
		public void Host_keeps_its_own_packets_local_and_sends_the_others_out()
		{
			RulesNetwork network = new RulesNetwork();
			network.Set(Network.State.Lobby, true, null);
			Player host = network.LocalPlayer;
			// Not listed yet: the host's own packet waits, and the update goes on.
			network.AllPlayers.Clear();
			host.clientSend(new byte[] { 1 });
			// Runs on a task with a 5-second wait, so an Update that blocks fails the test rather
			// than hanging it. The host's packet stays queued, so serverRecv finds nothing.
			Assert.True(Task.Run(() => network.Update()).Wait(5000));
			Assert.Null(host.serverRecv());

			RulesPlayer client = new RulesPlayer(network, 2);
			// With the host listed again, the second Update delivers the packet it had queued.
			network.AllPlayers.Add(host);
			network.AllPlayers.Add(client);
			client.serverSend(new byte[] { 2 });
			host.serverSend(new byte[] { 3 });
			network.Update();
			// The host's packets never reach sendPacketAPI: its clientSend arrives at its own
			// serverRecv, and its serverSend at its own clientRecv. The client's packet goes out
			// through sendPacketAPI exactly once.
			Assert.Equal(new byte[] { 1 }, host.serverRecv());
			Assert.Equal(new byte[] { 3 }, host.clientRecv());
			Assert.Null(host.clientRecv());
			Assert.Equal(new byte[] { 2 }, Assert.Single(client.sent));
		}

		[Fact]
		public void Start_game_before_any_player_is_listed_sends_nothing()
		{
			Form1 form = new Form1();
			// The sender is null and no network is set up; the test passes if the click throws
			// nothing.
			typeof(Form1).GetMethod("bStartGame_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
		}

		[Fact]
		public void Only_the_host_publishes_an_update()
		{
			RulesNetwork network = new RulesNetwork();
			GameMode update = new GameMode("dungeons", "Castle", "", "Tower", "Siege", 6, true);
			network.Set(Network.State.Lobby, false, null);
			// A client in Lobby and a host that is only SignedIn are both refused. A host whose
			// lobby is created but not yet joined may publish.
			Assert.False(network.SessionUpdate(update));
			network.Set(Network.State.SignedIn, true, null);
			Assert.False(network.SessionUpdate(update));

			network.Set(Network.State.LobbyCreatedNotJoined, true, null);
			Assert.True(network.SessionUpdate(update));
			// setData refuses any session not marked as hosted.
			Assert.False(new RulesSession(network, false, "dungeons").setData("map", "Cave"));
		}

		[Fact]
		public void Quick_join_takes_the_last_listed_session_of_its_game_else_times_out()
		{
			RulesNetwork network = new RulesNetwork();
			int timeouts = 0;
			network.OnSessionJoinTimeout += () => timeouts++;
			// Only game is filled in, so the null strings, the 0 and the false all drop out of the
			// filter's pairs.
			GameModeFilter crypt = new GameModeFilter("crypt", null, null, null, null, 0, false);
			network.Set(Network.State.SignedIn, false, crypt);
			network.Found("dungeons");
			// With no session matching, one timeout is raised and no join is attempted.
			Assert.Equal(1, timeouts);
			Assert.Null(network.joining);

			network.Found("crypt", "dungeons", "crypt");
			// Found appends, so the list is now dungeons, crypt, dungeons, crypt at indexes 0 to
			// 3. The last crypt, at index 3, is the one joined; the state becomes Joining and no
			// second timeout follows.
			Assert.Same(network.getSessionList()[3], network.joining);
			Assert.Equal(Network.State.Joining, network.state);
			Assert.Equal(1, timeouts);

			// A search is accepted, and a second one straight after it is expected to be refused.
			Assert.True(network.SessionSearch(false, crypt));
			Assert.False(network.SessionSearch(false, crypt));
		}

		[Fact]
		public void Game_mode_reads_back_what_it_publishes_and_a_filter_only_its_filled_fields()
		{
			GameMode published = new GameMode("dungeons", "Crypt", "deep", "Cave", "Siege", 6, true);
			GameMode read = new GameMode();
			foreach (KeyValuePair<string, string> pair in published.getKeyValuePairs())
				read.setKeyValue(pair.Key, pair.Value);
			// An unknown key must leave every field unchanged.
			read.setKeyValue("gameServerSteamID", "42");
			Assert.Equal(new[] { "dungeons", "Crypt", "deep", "Cave", "Siege" }, new[] { read.game, read.name, read.Description, read.map, read.mode });
			// The round trip also parses "6" back to an int and "True" back to a bool.
			Assert.Equal(6, read.playerMax);
			Assert.True(read.passwordProtected);

			GameModeFilter filter = new GameModeFilter("dungeons", "Crypt", "", "", null, 0, false);
			// IsNullOrEmpty drops both "" and null, the 0 drops playerMax and the false drops
			// passwordProtected, which leaves only game and name.
			Assert.Equal(new Dictionary<string, string> { { "game", "dungeons" }, { "name", "Crypt" } }, filter.getKeyValuePairs());
			Assert.Empty(new GameModeFilter().getKeyValuePairs());
		}

		[Fact]
		public void Local_session_hands_the_client_packets_to_the_server_and_back()
		{
			Network network = new Form1().CreateLocalSession();
			Player player = network.getLocalPlayer();
			Assert.Same(player, network.getAllPlayers()[0]);
			player.clientSend(new byte[] { 1 });
			network.Update();
			// The one local player's client and server sides share a queue, so the packet is still
			// waiting after Update.
			Assert.Equal(new byte[] { 1 }, network.getAllPlayers()[0].serverRecv());
			player.serverSend(new byte[] { 2 });
			// serverSend reaches clientRecv without any Update. Each packet is read only once, so
			// both queues end empty.
			Assert.Equal(new byte[] { 2 }, player.clientRecv());
			Assert.Null(player.clientRecv());
			Assert.Null(player.serverRecv());
		}

		[Fact]
		public void Events_reach_the_callbacks_and_the_action_fields()
		{
			string folder = Path.Combine(Path.GetTempPath(), "seltalia-" + Guid.NewGuid());
			Directory.CreateDirectory(folder);
			// Each run gets a new empty folder, which is deleted in finally.
			Environment.SetEnvironmentVariable("STEAM_STAND_IN_DIR", folder);
			Form1 form = new Form1();
			SteamNetwork network = new SteamNetwork(form);
			// As Form1_Load joins them.
			typeof(Form1).GetField("network", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, network);
			List<string> raised = new List<string>();
			network.PrintDebug += text => raised.Add("printDebug");
			network.OnNetworkApiReady += () => raised.Add("OnNetworkApiReady");
			network.OnSessionCreated += session => raised.Add("OnSessionCreated");
			network.OnPlayerJoined += (player, players) => raised.Add("OnPlayerJoined");
			network.OnPlayerAccepted += (player, players) => raised.Add("OnPlayerAccepted");
			network.OnSessionJoined += (session, player) => raised.Add("OnSessionJoined");
			network.OnSessionListChanged += sessions => raised.Add("OnSessionListChanged");
			network.OnSessionJoinTimeout += () => raised.Add("OnSessionJoinTimeout");
			try
			{
				// Init must succeed before SignIn and SessionCreate are called.
				Assert.True(network.Init());
				network.SignIn();
				network.SessionCreate(false, new GameMode("dungeons", "Crypt", "", "Cave", "", 4, false));
				// The host's own connection; its player is not accepted yet, so its packet waits.
				network.Update();
				network.LocalPlayer.clientSend(new byte[] { 7 });
				Assert.True(Task.Run(() => network.Update()).Wait(5000));
				// Polls up to 200 times, 10 ms apart, until the host's own join has been reported.
				for (int i = 0; i < 200 && !raised.Contains("OnSessionJoined"); i++, Thread.Sleep(10))
					network.Update();
				// One more Update after the join hands the waiting packet 7 to the host's
				// serverRecv.
				network.Update();
				Assert.Equal(new byte[] { 7 }, network.AllPlayers[0].serverRecv());
				// An empty filter puts no condition on the listed sessions.
				network.SessionSearch(false, new GameModeFilter());
				network.Update();
				network.SessionLeave();
				// Nothing listens on port 1: the connection times out.
				network.SessionJoin(false, "127.0.0.1", 1, 1);
				// This Update is expected to raise OnSessionJoinTimeout for the join with timeout
				// 1.
				network.Update();
			}
			finally
			{
				// Dispose runs before the folder is deleted.
				network.Dispose();
				Directory.Delete(folder, true);
			}
			string callbacks = form.Controls.Find("tbNetworkCallbacks", true)[0].Text;
			// Each of these events must reach both the Action field and Form1's callback box; the
			// timeout and printDebug are checked on the fields only.
			foreach (string name in new[] { "OnNetworkApiReady", "OnSessionCreated", "OnPlayerJoined", "OnPlayerAccepted", "OnSessionJoined", "OnSessionListChanged" })
			{
				Assert.Contains(name, raised);
				Assert.Contains(name, callbacks);
			}
			Assert.Contains("OnSessionJoinTimeout", raised);
			Assert.Contains("printDebug", raised);
			// Debug text goes to tbDebug and Steam callback text to tbSteamDebug.
			Assert.Contains("createListenSocket: ", form.Controls.Find("tbDebug", true)[0].Text);
			Assert.Contains("callback called: OnSteamServersConnected", form.Controls.Find("tbSteamDebug", true)[0].Text);
		}
	}
}
