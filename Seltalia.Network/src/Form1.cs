/*
 * Serves as a test harness and the callback sink for a networking layer. On load it creates a
 * SteamNetwork, signs in, and drives network.Update from a 10 ms timer. Its explicit
 * NetworkCallbacks methods log each event and cache the local player and the player list. Buttons
 * map to session create, update, leave, search and join calls. Two timers run an echo relay: the
 * server tick forwards each received message to all players, and the client tick prints what the
 * local player receives. joinOrCreateAndWaitForGameStart runs the form unattended: it waits for
 * API readiness, quick-joins, creates a session if the join times out, and blocks until a first
 * message arrives.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SteamBoolean = System.Byte;

namespace Seltalia.Network
{
	public partial class Form1 : Form, NetworkCallbacks
	{
		Network network;
		NetworkCallbacks networkCallbacks;
		/// <summary>
		/// Set by OnSessionJoined and null until then; the send and echo-client paths return early
		/// while it is null.
		/// </summary>
		Player localPlayer;
		/// <summary>
		/// Replaced by each player callback with the list it is given; the echo server locks on
		/// this list object while iterating.
		/// </summary>
		private List<Player> allPlayers;
		/// <summary>
		/// Static, so it keeps counting across form instances; it grows by one for every
		/// non-disconnected player on each echo-server tick.
		/// </summary>
		private static uint counter = 0;
		/// <summary>
		/// Used as the server name in both the quick-join filter and the fallback session created
		/// on join timeout.
		/// </summary>
		private string filter;
		/// <summary>
		/// Set by OnNetworkApiReady; joinOrCreateAndWaitForGameStart spins until it is true before
		/// joining.
		/// </summary>
		private bool ready;
		/// <summary>
		/// Set only by joinOrCreateAndWaitForGameStart; it enables the start button on session
		/// creation and the create-on-timeout fallback.
		/// </summary>
		private bool doEverything;
		/// <summary>
		/// Becomes true when the local player first receives any data, which ends the blocking
		/// wait.
		/// </summary>
		private bool doEverythingDone;

		public Form1()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Callbacks may arrive off the UI thread, so the append is marshalled through Invoke,
		/// which blocks the caller until the UI thread runs it.
		/// </summary>
		private void AppendText(TextBoxBase textBox, string text)
		{
			if (textBox.InvokeRequired)
				textBox.Invoke(new Action<string>(textBox.AppendText), text);
			else
				textBox.AppendText(text);
		}

		void NetworkCallbacks.printDebug(string text)
		{
			AppendText(tbDebug, text + "\n");
		}

		void NetworkCallbacks.printSteamDebug(string text)
		{
			AppendText(tbSteamDebug, text + "\n");
		}

		/// <summary>
		/// Writes the label directly without marshalling, so callers must already be on the UI
		/// thread.
		/// </summary>
		public void setNetworkState(string text)
		{
			lNetworkState.Text = text;
		}

		public void setSessionState(string text)
		{
			lSessionState.Text = text;
		}

		void NetworkCallbacks.OnNetworkApiReady()
		{
			AppendText(tbNetworkCallbacks, "OnNetworkApiReady(...)\n");
			ready = true;
		}

		void NetworkCallbacks.OnSessionListChanged(List<Session> sessionList)
		{
			AppendText(tbNetworkCallbacks, "OnSessionListChanged(...)\n");
			// Restores the previous selection by index only. If item 2 was selected and the new
			// list has 2 items, 2 is not less than 2 and the selection is dropped. With nothing
			// selected the index is -1, and assigning it clears the selection.
			int selectedIndex = lbServerList.SelectedIndex;
			lbServerList.Items.Clear();
			foreach(Session s in sessionList)
			{
				lbServerList.Items.Add(s);
			}
			if(lbServerList.Items.Count > selectedIndex)
			{
				lbServerList.SelectedIndex = selectedIndex;
			}

		}

		void NetworkCallbacks.OnSessionCreated(Session hostSession)
		{
			AppendText(tbNetworkCallbacks, "OnSessionCreated(...)\n");
			if (doEverything)
			{
				if (bStartGame.InvokeRequired)
					bStartGame.Invoke(new Action<bool>(enabled => bStartGame.Enabled = enabled), true);
				else
					bStartGame.Enabled = true;
			}
		}

		void NetworkCallbacks.OnSessionJoined(Session clientSession, Player localPlayer)
		{
			AppendText(tbNetworkCallbacks, "OnSessionJoined(...)\n");
			this.localPlayer = localPlayer;
		}

		void NetworkCallbacks.OnSessionJoinTimeout()
		{
			// Timeouts are ignored unless the network is still in the SignedIn state.
			if (network.state != Network.State.SignedIn) return;
			AppendText(tbNetworkCallbacks, "OnSessionJoinTimeout(...)\n");
			if (doEverything)
			{
				// The fallback session uses the filter string as its server name and passes 0 for
				// the player maximum.
				network.SessionCreate(cbInternet.Checked, new GameMode("dungeons", filter, "", "", "", 0, false));
			}
		}

		void NetworkCallbacks.OnSessionJoinAuthenticationFailed()
		{
			AppendText(tbNetworkCallbacks, "OnSessionJoinAuthenticationFailed(...)\n");
		}

		void NetworkCallbacks.OnSessionLeft(bool error)
		{
			AppendText(tbNetworkCallbacks, "OnSessionLeft(error: " + error + ")\n");
		}

		void NetworkCallbacks.OnPlayerJoined(Player playerJoined, List<Player> allPlayers)
		{
			AppendText(tbNetworkCallbacks, "OnPlayerJoined: " + playerJoined + "\n");
			this.allPlayers = allPlayers;
		}

		void NetworkCallbacks.OnPlayerAccepted(Player playerAccepted, List<Player> allPlayers)
		{
			// The name is fetched from the API before logging, and the player box is rebuilt from
			// the full list.
			playerAccepted.getAndSetNameFromApi();
			AppendText(tbNetworkCallbacks, "OnPlayerAccepted: " + playerAccepted + "\n");
			this.allPlayers = allPlayers;
			tbPlayerList.Clear();
			foreach(Player p in allPlayers)
			{
				AppendText(tbPlayerList, p.ToString() + "\n");
			}
		}

		void NetworkCallbacks.OnPlayerDenied(Player playerDenied, List<Player> allPlayers)
		{
			AppendText(tbNetworkCallbacks, "OnPlayerDenied: " + playerDenied + "\n");
			this.allPlayers = allPlayers;
		}

		void NetworkCallbacks.OnPlayerKick(Player playerKick, List<Player> allPlayers)
		{
			AppendText(tbNetworkCallbacks, "OnPlayerKick: " + playerKick + "\n");
			this.allPlayers = allPlayers;
		}

		void NetworkCallbacks.OnPlayerLeftPending(Player playerLeftPending, List<Player> allPlayers, bool error)
		{
			AppendText(tbNetworkCallbacks, "OnPlayerLeftPending: " + playerLeftPending + ", error: " + error + "\n");
		}

		void NetworkCallbacks.OnPlayerLeft(Player playerLeft, List<Player> allPlayers, bool error)
		{
			AppendText(tbNetworkCallbacks, "OnPlayerLeft: " + playerLeft + ", error: " + error + "\n");
		}

		void NetworkCallbacks.OnPlayerChangeName(Player playerChange, List<Player> allPlayers)
		{
			playerChange.getAndSetNameFromApi();
			AppendText(tbNetworkCallbacks, "OnPlayerChangeName: " + playerChange + "\n");
			tbPlayerList.Clear();
			foreach (Player p in allPlayers)
			{
				AppendText(tbPlayerList, p.ToString() + "\n");
			}
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			network.Update();
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			networkCallbacks = this;
			network = new SteamNetwork(this);

			// The Init result is only logged; SignIn runs whatever it returns.
			bool result = network.Init();
			AppendText(tbDebug,"network.Init() = " + result);

			network.SignIn();
			AppendText(tbDebug, "GetSteamID() = " + SteamDLLWrapper.getUserSteamID());

			// Timers start only after network exists, because every tick handler uses it or the
			// players it produces.
			timer1.Enabled = true;
			timerEchoServer.Enabled = true;
			timerEchoClient.Enabled = true;
		}

		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			// The game server is shut down before the client API.
			SteamDLLWrapper.SteamGameServer_Shutdown();
			SteamDLLWrapper.SteamAPI_Shutdown();
		}

		private void bSessionCreate_Click(object sender, EventArgs e)
		{
			// int.Parse throws FormatException if the player-max box is not a number.
			int playerMax = int.Parse(tbPlayerMax.Text);
			GameMode gameMode = new GameMode("dungeons", tbServerName.Text, tbServerDescription.Text, tbMapName.Text, tbGameMode.Text, playerMax, false);
			network.SessionCreate(cbInternet.Checked, gameMode);
		}

		private void bUpdateSession_Click(object sender, EventArgs e)
		{
			int playerMax = int.Parse(tbPlayerMax.Text);
			GameMode gameMode = new GameMode("dungeons", tbServerName.Text, tbServerDescription.Text, tbMapName.Text, tbGameMode.Text, playerMax, false);
			network.SessionUpdate(gameMode);
		}

		private void bSessionLeave_Click(object sender, EventArgs e)
		{
			network.SessionLeave();
		}

		private void bConnectToHost_Click(object sender, EventArgs e)
		{
			// Joins by host text on fixed port 27015.
			AppendText(tbDebug, "SessionJoin() = " + network.SessionJoin(false, tbHost.Text, 27015, Network.defaultTimeout));
		}

		private void bSearch_Click(object sender, EventArgs e)
		{
			int.Parse(tbPlayerMax.Text);
			GameModeFilter gameModeFilter = new GameModeFilter();
			AppendText(tbDebug, "SessionSearch() = " + network.SessionSearch(cbInternet.Checked, gameModeFilter));
		}

		private void bsend_Click(object sender, EventArgs e)
		{
			if (localPlayer == null) return;
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(textBox1.Text);
			localPlayer.clientSend(bytes);
		}

		private void timerEchoServer_Tick(object sender, EventArgs e)
		{
			if (allPlayers == null) return;
			// Every message read from any player is sent to all players, sender included. With 3
			// players and one message, that is 3 sends.
			lock (allPlayers)
			{
				foreach (Player player in allPlayers)
				{
					byte[] data = player.serverRecv();
					if (data != null)
					{
						foreach (Player p in allPlayers)
						{
							p.serverSend(data);
						}
					}
				}
			}
			lock (allPlayers)
			{
				// The foreach casts each element to SteamPlayer, so every entry in the list must
				// be one.
				foreach (SteamPlayer player in allPlayers)
				{
					if (player.state != Player.State.Disconnected)
					{
						// The post-increment passes the current counter value and then advances
						// it.
						if (SteamDLLWrapper.updateUserData(player.remoteSteamID, player.name, counter++) == false)
						{
							AppendText(tbDebug, "updateUserData returned false!");
						}
					}
				}
			}
		}
		private void bStartEchoClient_Click(object sender, EventArgs e)
		{
			timerEchoClient.Enabled = true;
		}
		private void timerEchoClient_Tick(object sender, EventArgs e)
		{
			if (localPlayer == null) return;
			byte[] data = localPlayer.clientRecv();
			if (data != null)
			{
				AppendText(tbChat, System.Text.Encoding.UTF8.GetString(data)+"\n");
			}
		}

		private void bUpdateUserData_Click(object sender, EventArgs e)
		{
		}

		private void button2_Click(object sender, EventArgs e)
		{
			AppendText(tbDebug, "GetSteamID() = " + SteamDLLWrapper.getUserSteamID());		
		}

		private void bConnectToSteamID_Click(object sender, EventArgs e)
		{
			UInt64 id = UInt64.Parse(tbSteamID.Text);
			(network as SteamNetwork).SessionJoin(true, id, Network.defaultTimeout);
		}

		private void bJoinSelected_Click(object sender, EventArgs e)
		{
			if (lbServerList.SelectedItem != null)
			{
				// The cast holds because OnSessionListChanged fills the list box only with Session
				// objects.
				network.SessionJoin((Session)lbServerList.SelectedItem, Network.defaultTimeout);
			}
		}

		private void bLeaveSelected_Click(object sender, EventArgs e)
		{
			network.SessionLeave();
		}

		private void lbServerList_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			if (lbServerList.SelectedItem != null)
			{
				network.SessionJoin((Session)lbServerList.SelectedItem, Network.defaultTimeout);
			}
		}

		private void bResetNetwork_Click(object sender, EventArgs e)
		{
			(network as SteamNetwork).Reset();
		}

		private void bFilter_Click(object sender, EventArgs e)
		{
		}

		private void bQuickJoin_Click(object sender, EventArgs e)
		{
			network.SessionJoinQuick(cbInternet.Checked, new GameModeFilter());
		}

		private void bChangePlayerName_Click(object sender, EventArgs e)
		{
			SteamDLLWrapper.setPersonaName(tbPlayerName.Text);
		}

		/// <summary>
		/// Must run on the UI thread after Form1_Load, since it relies on network and on timer1.
		/// DoEvents keeps messages pumped while it blocks, so network.Update and the callbacks keep
		/// running. The echo timers are stopped so they do not consume the local player's data.
		/// </summary>
		public Network joinOrCreateAndWaitForGameStart(bool internet, string filter)
		{
			this.filter = filter;
			cbInternet.Checked = internet;
			doEverything = true;

			cbInternet.Enabled = false;
			bSessionCreate.Enabled = false;
			bUpdateSession.Enabled = false;
			bSessionLeave.Enabled = false;
			bResetNetwork.Enabled = false;
			bSearch.Enabled = false;
			bJoinSelected.Enabled = false;
			bLeaveSelected.Enabled = false;
			bQuickJoin.Enabled = false;
			tbServerName.Enabled = false;
			tbServerDescription.Enabled = false;
			tbMapName.Enabled = false;
			tbGameMode.Enabled = false;
			tbPlayerMax.Enabled = false;
			bsend.Enabled = false;
			timerEchoClient.Enabled = false;
			timerEchoServer.Enabled = false;

			while (!ready)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}

			// Quick-joins with the filter as the server name; a join timeout triggers session
			// creation in OnSessionJoinTimeout.
			network.SessionJoinQuick(cbInternet.Checked, new GameModeFilter("dungeons", filter, "", "", "", 0, false));

			while (!doEverythingDone)
			{
				Application.DoEvents();
				if (localPlayer != null)
				{
					// Any non-null message ends the wait, for example the one-byte message that
					// bStartGame sends.
					byte[] data = localPlayer.clientRecv();
					if (data != null)
					{
						doEverythingDone = true;
					}
				}
				Thread.Sleep(10);
			}

			// After this the form no longer pumps network.Update.
			timer1.Enabled = false;
			return network;
		}

		public Network CreateLocalSession()
		{
			// Builds a separate network bound to this form as its callbacks; the form's own
			// network field is left unchanged.
			return new SingleMachineNetwork(this);
		}

		private void bStartGame_Click(object sender, EventArgs e)
		{
			// Enabled on OnSessionCreated, before a player callback has set the list.
			if (allPlayers == null) return;
			foreach (Player p in allPlayers)
			{
				// The payload is a single zero byte; the recipient only needs to detect that some
				// data arrived.
				byte[] data = new byte[1];
				p.serverSend(data);
			}
		}

		private void tbPlayerName_TextChanged(object sender, EventArgs e)
		{
		}

		private void button1_Click(object sender, EventArgs e)
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(textBox1.Text);
			// Sends the text to the local player's remoteSteamID with reliable delivery;
			// getLocalPlayer must return a SteamPlayer.
			bool result = SteamDLLWrapper.sendP2PPacket((network.getLocalPlayer() as SteamPlayer).remoteSteamID, bytes, (uint)bytes.Length, (int)SteamDLLWrapper.EP2PSend.k_EP2PSendReliable);
			AppendText(tbDebug, "sendP2PPacket: " + result + "\n");
		}

		private void button2_Click_1(object sender, EventArgs e)
		{
			// Only reports the value returned by the availability check; no packet is read.
			uint available = SteamDLLWrapper.isP2PPacketAvailable();
			AppendText(tbDebug, "isP2PPacketAvailable: " + available + "\n");
		}
	}
}
