/*
 * Holds the shared client and server networking state: sessions, the local player, the player
 * lists and a State value that sign-in, session create, join and leave move forward. The base
 * methods mostly check and advance State, and transport subclasses call the protected on* hooks.
 * Each hook passes its event first to the NetworkCallbacks object and then to the matching public
 * Action delegate. Update, optionally run on a background thread, moves packets between each
 * player's queues and the transport. On the host, traffic for the local player skips the network
 * and moves straight between its own queues.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Seltalia.Network
{
	public abstract class Network
	{
		/// <summary>
		/// Used by the SessionCreate overload that takes no timeout and by the quick join in
		/// onSessionListChanged.
		/// </summary>
		public static int defaultTimeout = 5;
		public static bool fragmentPackets = false;
		public static bool reliable = true;

		public enum State
		{
			Undefined,
			Initialized,
			SignedIn,
			Joining,
			LobbyCreating,
			LobbyCreatedNotJoined,
			Lobby,
			Starting,
			Started,
			Stopped,
			Error
		}
		
		public bool debugForceAuthenticationError = false;
		public bool debugSendLocalTrafficThrougNetwork = false;
		public bool debugAddChecksumAndMsgCounter = true;

		internal static int MaxPacketSize = 0;

		protected NetworkCallbacks networkCallbacks = null;

		protected Network(NetworkCallbacks networkCallbacks)
		{
			this.networkCallbacks = networkCallbacks;
		}

		// client
		protected bool searching = false;
		
		// client
		protected bool joinQuick = false;

		// client
		protected int timeout;

		// client
		protected GameModeFilter gameModeFilter;
		
		// client & server
		protected Session clientSession;

		// server
		protected Session hostSession;

		// server
		protected bool isServer = false;

		// client & server
		protected Player localPlayer;

		// server only
		protected List<Session> sessions = new List<Session>();

		/// <summary>
		/// All connected players (including local player).
		/// </summary>
		protected List<Player> allPlayers = new List<Player>();

		/// <summary>
		/// All connected to the host but not yet connected players (including local player).
		/// </summary>
		protected List<Player> pendingPlayers = new List<Player>();

		/// <summary>
		/// Starts as Undefined, the enum default, and Update does nothing while it stays there.
		/// </summary>
		private State _state;

		#region callbacks

		public Action<string> PrintDebug;
		
		public Action OnNetworkApiReady;
		
		public Action<Session> OnSessionCreated;
		
		public Action<Session, Player> OnSessionJoined;
		
		public Action<List<Session>> OnSessionListChanged;
		
		public Action OnSessionJoinTimeout;
		
		public Action<bool> OnSessionLeft;
		
		public Action<Player, List<Player>> OnPlayerJoined;
		
		public Action<Player, List<Player>> OnPlayerAccepted;
		
		public Action<Player, List<Player>> OnPlayerDenied;
		
		public Action<Player, List<Player>> OnPlayerKick;
		
		public Action<Player, List<Player>, bool> OnPlayerLeftPending;
		
		public Action<Player, List<Player>, bool> OnPlayerLeft;
		
		#endregion

		#region basic stuff
		/// <summary>
		/// SessionLeave does something only in Lobby and nulls the sessions and players when it
		/// succeeds. The null checks that follow cover the case where it returned false.
		/// </summary>
		public virtual void Dispose()
		{
			if (clientSession != null)
				SessionLeave();
			SignOut();

			if (clientSession != null)
				clientSession.Dispose();
			if (hostSession != null)
				hostSession.Dispose();
			clientSession = hostSession = null;

			if (localPlayer != null)
				localPlayer.Dispose();
			localPlayer = null;

			foreach (var p in allPlayers)
				p.Dispose();
			allPlayers.Clear();
		}

		public Session ClientSession
		{
			get {return clientSession; }
		}

		public Session HostSession
		{
			get {return hostSession; }
		}

		public bool IsServer
		{
			get {return isServer; }
		}

		public Player LocalPlayer
		{
			get { return localPlayer; }
		}

		public List<Player> AllPlayers
		{
			get { return allPlayers; }
		}

		/// <summary>
		/// Linear scan under the list lock that returns the first match, or null if no player has
		/// that ID.
		/// </summary>
		public Player GetPlayerByUniqueID(UInt64 uniqueID)
		{
			lock (allPlayers)
				foreach (var player in allPlayers)
					if (player.uniqueID == uniqueID)
						return player;
			return null;
		}

		public bool getIsServer()
		{
			return isServer;
		}

		public virtual Player getLocalPlayer()
		{
			return localPlayer;
		}

		public virtual List<Player> getAllPlayers()
		{
			return allPlayers;
		}

		protected List<Player> getPendingPlayers()
		{
			return pendingPlayers;
		}

		public List<Session> getSessionList()
		{
			return sessions;
		}

		public State state
		{
			get	{ return _state;}
			protected set { _state = value; }
		}

		public virtual bool Reset()
		{
			return true;
		}

		public virtual bool Init()
		{
			return true;
		}
		#endregion

		public virtual void SignIn()
		{
			_state = State.SignedIn;
		}

		public virtual void SignOut()
		{
			_state = State.Initialized;
		}

		/// <summary>
		/// The base only stores the timeout and reports success.
		/// </summary>
		public virtual bool SessionCreate(bool internet, GameMode gameMode, int timeout)
		{
			this.timeout = timeout;
			return true;
		}

		public bool SessionCreate(bool internet, GameMode gameMode)
		{
			return SessionCreate(internet, gameMode, defaultTimeout);
		}

		/// <summary>
		/// Only the host may push a new game mode, and only while the lobby is being created,
		/// joined or is open.
		/// </summary>
		public virtual bool SessionUpdate(GameMode gameMode)
		{
			if (state != State.LobbyCreatedNotJoined && state != State.Joining && state != State.Lobby)
				return false;

			if (!isServer)
				return false;
			hostSession.setServerInfo(gameMode);
			return true;
		}

		/// <summary>
		/// Returns false while a search is running. Otherwise it records the filter, sets searching
		/// and returns true.
		/// </summary>
		public virtual bool SessionSearch(bool internet, GameModeFilter gameModeFilter)
		{
			if (searching)
				return false;
			this.gameModeFilter = gameModeFilter;
			return searching = true;
		}

		public virtual bool SessionRefresh()
		{
			if (searching)
				return false;
			if (state != State.SignedIn)
				return false;
			return true;
		}

		/// <summary>
		/// joinQuick is armed only when no search is running. A request made during an active
		/// search leaves it unarmed, and SessionSearch then returns false.
		/// </summary>
		public virtual bool SessionJoinQuick(bool internet, GameModeFilter gameModeFilter)
		{
			if (!searching)
				joinQuick = true;
			return SessionSearch(internet, gameModeFilter);
		}

		/// <summary>
		/// Parameterless join used by onSessionCreated so the host enters the lobby it just made.
		/// </summary>
		protected virtual bool SessionJoin()
		{
			if (state != State.SignedIn && state != State.LobbyCreatedNotJoined) 
				return false;
			
			_state = State.Joining;
			return true;
		}

		/// <summary>
		/// Only a session present in the search result list can be joined.
		/// </summary>
		public virtual bool SessionJoin(Session joinSession, int timeout)
		{
			if (state != State.SignedIn && state != State.LobbyCreatedNotJoined) 
				return false;

			if (!sessions.Contains(joinSession))
				return false;

			if (joinSession == null)
				return false;
			_state = State.Joining;
			return true;
		}

		public virtual bool SessionJoin(bool internet, string host, ushort port, int timeout)
		{
			if (state != State.SignedIn && state != State.LobbyCreatedNotJoined)
				return false;
			_state = State.Joining;
			return true;
		}

		/// <summary>
		/// Only valid in Lobby state. clientSession and localPlayer are dereferenced without
		/// checks, so both must be set whenever the state is Lobby.
		/// </summary>
		public virtual bool SessionLeave()
		{
			if (state != State.Lobby)
				return false;
			
			_state = State.SignedIn;

			isServer = false;
			
			clientSession.Dispose();
			if (hostSession != null)
				hostSession.Dispose();
			clientSession = hostSession = null;

			localPlayer.Dispose();
			localPlayer = null;
			
			lock (allPlayers)
			{
				foreach (var p in allPlayers)
					p.Dispose();
				allPlayers.Clear();
			}
			return true;
		}

		#region callbacks

		/// <summary>
		/// Either channel may be absent, and each non-null one receives the message.
		/// </summary>
		public virtual void printDebug(string msg)
		{
			if (networkCallbacks != null)
				networkCallbacks.printDebug(msg);
			if (PrintDebug != null)
				PrintDebug(msg);
		}
		
		protected virtual void onNetworkApiReady()
		{
			if (networkCallbacks != null)
				networkCallbacks.OnNetworkApiReady();
			if (OnNetworkApiReady != null)
				OnNetworkApiReady();
		}

		/// <summary>
		/// After reporting creation, the host immediately joins its own session.
		/// </summary>
		protected virtual void onSessionCreated()
		{
			if (networkCallbacks != null)
				networkCallbacks.OnSessionCreated(hostSession);
			if (OnSessionCreated != null)
				OnSessionCreated(hostSession);
			SessionJoin();
		}

		protected virtual void onSessionJoined()
		{
			if (networkCallbacks != null)
				networkCallbacks.OnSessionJoined(clientSession, localPlayer);
			if (OnSessionJoined != null)
				OnSessionJoined(clientSession, localPlayer);
		}

		/// <summary>
		/// The loop keeps overwriting its pick, so quick join takes the last session whose game
		/// matches. Example: sessions [A game 1, B game 2, C game 1] with filter game 1 joins C.
		/// With no match the join-timeout event fires. The list-changed event fires in both cases.
		/// </summary>
		protected virtual void onSessionListChanged()
		{
			if (joinQuick)
			{
				Session targetSession = null;
				
				lock (sessions)
				{
					for(int i=0; i<sessions.Count; ++i)
					{
						if (sessions [i].GameMode.game == gameModeFilter.game)
							targetSession = sessions [i];
					}
				}

				if (targetSession != null)
				{
					SessionJoin(targetSession, defaultTimeout);
				} 
				else
				{
					if (networkCallbacks != null)
						networkCallbacks.OnSessionJoinTimeout();
					if (OnSessionJoinTimeout != null)
						OnSessionJoinTimeout();
				}
			}
			if (networkCallbacks != null)
				networkCallbacks.OnSessionListChanged(sessions);
			if (OnSessionListChanged != null)
				OnSessionListChanged(sessions);
		}

		/// <summary>
		/// Listeners are notified before the state is cleared. Players here are dropped without
		/// being disposed and the state returns to SignedIn.
		/// </summary>
		protected virtual void onSessionLeft(bool error)
		{
			if (networkCallbacks != null)
				networkCallbacks.OnSessionLeft(error);
			if (OnSessionLeft != null)
				OnSessionLeft(error);
			localPlayer = null;
			AllPlayers.Clear();
			clientSession = null;
			hostSession = null;
			isServer = false;
			state = State.SignedIn;
		}

		protected virtual void onPlayerJoined(Player playerJoined)
		{
			if (networkCallbacks != null)
				networkCallbacks.OnPlayerJoined(playerJoined, allPlayers);
			if (OnPlayerJoined != null)
				OnPlayerJoined(playerJoined, allPlayers);
		}

		/// <summary>
		/// The reply is the host's uniqueID as 8 bytes in machine byte order. The player is moved
		/// from pending to allPlayers before the callbacks, so they see it in the list.
		/// </summary>
		protected virtual void onPlayerAccepted(Player playerAccepted)
		{
			playerAccepted.state = Player.State.Connected;
			playerAccepted.sendPacket(BitConverter.GetBytes(localPlayer.uniqueID));

			lock(allPlayers)
				allPlayers.Add(playerAccepted);
			lock(pendingPlayers)
				pendingPlayers.Remove(playerAccepted);
			
			
			if (networkCallbacks != null)
				networkCallbacks.OnPlayerAccepted(playerAccepted, allPlayers);
			if (OnPlayerAccepted != null)
				OnPlayerAccepted(playerAccepted, allPlayers);
		}

		/// <summary>
		/// A denial reply is eight zero bytes instead of an ID. The player leaves the pending list
		/// only after the callbacks.
		/// </summary>
		protected virtual void onPlayerDenied(Player playerDenied, SteamDLLWrapper.EDenyReason denyReason)
		{
			playerDenied.state = Player.State.Denied;
			playerDenied.sendPacket(BitConverter.GetBytes(0UL));
			
			if (networkCallbacks != null)
				networkCallbacks.OnPlayerDenied(playerDenied, allPlayers);
			if (OnPlayerDenied != null)
				OnPlayerDenied(playerDenied, allPlayers);

			lock(pendingPlayers)
				pendingPlayers.Remove(playerDenied);
		}

		/// <summary>
		/// Only notifies listeners. No state change or list removal happens here.
		/// </summary>
		protected virtual void onPlayerKick(Player playerKick, SteamDLLWrapper.EDenyReason denyReason)
		{
			if (networkCallbacks != null)
				networkCallbacks.OnPlayerKick(playerKick, allPlayers);
			if (OnPlayerKick != null)
				OnPlayerKick(playerKick, allPlayers);
		}

		protected virtual void onPlayerLeftPending(Player playerLeftPending, bool error)
		{
			playerLeftPending.state = Player.State.DisconnectedPending;
			
			if (networkCallbacks != null)
				networkCallbacks.OnPlayerLeftPending(playerLeftPending, allPlayers, error);
			if (OnPlayerLeftPending != null)
				OnPlayerLeftPending(playerLeftPending, allPlayers, error);
		}

		/// <summary>
		/// The player is removed from allPlayers after the callbacks, so listeners still receive a
		/// list containing it.
		/// </summary>
		protected virtual void onPlayerLeft(Player playerLeft, bool error)
		{
			playerLeft.state = Player.State.Disconnected;
			
			if (networkCallbacks != null)
				networkCallbacks.OnPlayerLeft(playerLeft, allPlayers, error);
			if (OnPlayerLeft != null)
				OnPlayerLeft(playerLeft, allPlayers, error);

			lock(allPlayers)
				allPlayers.Remove(playerLeft);
		}
		#endregion

		#region updateThread
		protected Thread updateThread;
		private int sleepMS = 10;

		public void startUpdateThread()
		{
			startUpdateThread(10);
		}

		/// <summary>
		/// sleepMS is the pause before each Update call.
		/// </summary>
		public void startUpdateThread(int sleepMS)
		{
			this.sleepMS = sleepMS;
			updateThread = new Thread(run);
			updateThread.Start();
		}
		
		public void stopUpdateThread()
		{
			updateThread.Abort();
			updateThread = null;
		}
		
		/// <summary>
		/// Loops forever and ends only when the thread is aborted in stopUpdateThread.
		/// </summary>
		private void run()
		{
			while (true)
			{
				Thread.Sleep(sleepMS);
				Update();
			}
		}
		#endregion

		/// <summary>
		/// Runs only with a session and a connected local player. Client send and receive come
		/// first; the host then also sends to and receives from each player.
		/// </summary>
		public virtual void Update()
		{
			if (state == State.Undefined)
				return;
			if (clientSession != null && localPlayer != null && localPlayer.state != Player.State.Disconnected)
			{
				UpdateClientToServer();
				UpdateClientFromServer();
				if (isServer)
				{
					UpdateServerToClient();
					UpdateServerFromClient();
				}
			}
		}
		
		#region updateParts

		/// <summary>
		/// On the host, unless the debug flag is set, the local player's packets go into the
		/// serverFromClient queue of the allPlayers entry with the same ID. Otherwise they go out
		/// in peek, send, dequeue order, so a failed send leaves the packet at the head for the
		/// next Update. Locks are taken as clientToServer, then allPlayers, then serverFromClient.
		/// </summary>
		protected virtual void UpdateClientToServer()
		{
			if (localPlayer.state == Player.State.Disconnected)
				return;
			lock (localPlayer.clientToServer)
			{
				while (localPlayer.clientToServer.Count > 0)
				{
					if (debugSendLocalTrafficThrougNetwork == false && isServer)
					{
						// Queue length before the pass, compared afterwards to detect that nothing
						// moved.
						int count = localPlayer.clientToServer.Count;
						lock (allPlayers)
							foreach (var player in allPlayers)
							{
								if (player.uniqueID == localPlayer.uniqueID)
									lock (player.serverFromClient)
										player.serverFromClient.Enqueue(localPlayer.clientToServer.Dequeue());
							}
						// Until the host's own player is listed, its packets wait for a later update.
						if (localPlayer.clientToServer.Count == count)
							break;
					}
					else
					{
						byte[] packet = localPlayer.clientToServer.Peek();
						bool sent = localPlayer.sendPacket(packet);
						if (sent == false)
							break;
						localPlayer.clientToServer.Dequeue();
					}
				}
			}
		}

		/// <summary>
		/// Drains the transport until recvPacket returns null.
		/// </summary>
		protected virtual void UpdateClientFromServer()
		{
			if (localPlayer.state == Player.State.Disconnected)
				return;
			byte[] packet;
			while ((packet = localPlayer.recvPacket()) != null)
				lock (localPlayer.clientFromServer)
					localPlayer.clientFromServer.Enqueue(packet);
		}

		/// <summary>
		/// Disconnected players are skipped. A failed send stops only that player's queue and keeps
		/// the packet for the next Update.
		/// </summary>
		protected virtual void UpdateServerToClient()
		{
			lock (allPlayers)
				foreach (var player in allPlayers)
				{
					if (player.state == Player.State.Disconnected)
						continue;
					lock (player.serverToClient)
					{
						while (player.serverToClient.Count > 0)
						{
							// On the host the local player's outgoing queue is drained into its own
							// inbound queue unless local traffic is forced through the network.
							if (debugSendLocalTrafficThrougNetwork == false && isServer && player.uniqueID == localPlayer.uniqueID)
							{
								lock (localPlayer.clientFromServer)
									localPlayer.clientFromServer.Enqueue(player.serverToClient.Dequeue());
							}
							else
							{
								byte[] packet = player.serverToClient.Peek();
								bool sent = player.sendPacket(packet);
								if (sent == false)
									break;
								player.serverToClient.Dequeue();
							}
						}
					}
				}
		}

		/// <summary>
		/// Pulls each connected player's incoming packets into its serverFromClient queue until
		/// recvPacket returns null.
		/// </summary>
		protected virtual void UpdateServerFromClient()
		{
			lock (allPlayers)
				foreach (var player in allPlayers)
				{
					if (player.state == Player.State.Disconnected)
						continue;
					byte[] packet;
					while ((packet = player.recvPacket()) != null)
						lock (player.serverFromClient)
							player.serverFromClient.Enqueue(packet);
				}
		}
		#endregion
	}
}
