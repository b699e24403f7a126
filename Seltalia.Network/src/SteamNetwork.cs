/*
 * Implements the Network base class over Steam's client and game-server APIs, reached through
 * SteamDLLWrapper: it hosts through a listen socket plus either a Steam lobby (internet) or a LAN
 * listing, searches for and joins sessions, authenticates joining players and moves queued packets
 * over Steam P2P. Public Session* methods start asynchronous Steam requests, and the internal On*
 * handlers for the wrapper's registered callbacks finish them by setting state, filling sessions
 * and moving players; Update pumps those callbacks through RunCallbacks each tick. On the host, a
 * connecting client waits in pendingPlayers until its first packet, an auth ticket, passes
 * sendUserConnectAndAuthenticate and, for internet sessions, OnGSClientApprove. The Update* queue
 * methods route packets between localPlayer and allPlayers entries, and pass the host's own
 * traffic in memory.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace Seltalia.Network
{
	//This is an implementation of the Network namespace using valve sockets and Steam.
	public class SteamNetwork : Network
	{
		/// <summary>
		/// Ports and server settings given to steamGameServer_Init by both Init and Reset. gamePort
		/// is also the host's listen port and the default port for the parameterless SessionJoin.
		/// </summary>
		private const ushort authenticationPort = 8766;
		private const ushort gamePort = 27015;
		private const ushort spectatorPort = 0;
		private const ushort queryPort = 27016;
		private const SteamDLLWrapper.EServerMode serverMode = SteamDLLWrapper.EServerMode.eServerModeAuthenticationAndSecure;
		private const string gameDir = "steamwrapper";
		private const string versionString = "1.0.0.0";
		/// <summary>
		/// One keep-alive round per 10,000,000 file-time ticks of 100 ns, which is one second.
		/// </summary>
		private const int keepAliveDelayIn100ns = 10000000;
		/// <summary>
		/// A peer whose KeepAliveMissed count goes above this value is dropped on a keep-alive
		/// round, which is about a minute at one round per second.
		/// </summary>
		private const int maxKeepAliveMissed = 60;
		private SteamDLLWrapper steamDLLWrapper;		
		public Action<string> PrintSteamDebug;
		/// <summary>
		/// File-time (UTC, 100 ns units) after which KeepAliveLogic runs its next round. It starts
		/// at 0, so the first round runs on the first Update.
		/// </summary>
		private long KeepAliveNextSendCheck;

		/// <summary>
		/// Linear search of playerList by the Steam ID of the socket connection. It takes the
		/// allPlayers lock whichever list is searched, and the foreach casts each entry to
		/// SteamPlayer. Returns null when no entry matches.
		/// </summary>
		private Player getPlayerByNetworkSteamID(ulong networkSteamID, List<Player> playerList)
		{
			lock (allPlayers)
			{
				foreach (SteamPlayer player in playerList) {
					if (player.networkSteamID == networkSteamID) {
						return player;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Same search as above, but it matches on remoteSteamID, the ID that authentication or the
		/// server handshake stores. Returns null when no entry matches.
		/// </summary>
		private Player getPlayerByRemoteSteamID(ulong remoteSteamID, List<Player> playerList)
		{
			lock (allPlayers)
			{
				foreach (SteamPlayer player in playerList)
				{
					if (player.remoteSteamID == remoteSteamID)
					{
						return player;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns zero, one or two matches: the pendingPlayers entry first, then the allPlayers
		/// entry.
		/// </summary>
		private List<Player> getAllPlayerByNetworkSteamID(ulong networkSteamID)
		{
			List<Player> l = new List<Player>();
			Player pendingPlayer = getPlayerByNetworkSteamID(networkSteamID, pendingPlayers);
			if (pendingPlayer != null) l.Add(pendingPlayer);
			Player allPlayer = getPlayerByNetworkSteamID(networkSteamID, allPlayers);
			if (allPlayer != null) l.Add(allPlayer);
			return l;
		}

		/// <summary>
		/// Same as getAllPlayerByNetworkSteamID but keyed by remoteSteamID, again with pending
		/// before connected.
		/// </summary>
		private List<Player> getAllPlayerByRemoteSteamID(ulong remoteSteamID)
		{
			List<Player> l = new List<Player>(); 
			Player pendingPlayer = getPlayerByRemoteSteamID(remoteSteamID, pendingPlayers);
			if (pendingPlayer != null) l.Add(pendingPlayer);
			Player allPlayer = getPlayerByRemoteSteamID(remoteSteamID, allPlayers);
			if (allPlayer != null) l.Add(allPlayer);
			return l;
		}

		/// <summary>
		/// The wrapper gets this instance so that its registered callbacks can reach the On*
		/// handlers below. The packet limit is raised to 1024 * 1024 = 1,048,576 bytes.
		/// </summary>
		public SteamNetwork(Form1 tform1)
			: base(tform1)
		{
			steamDLLWrapper = new SteamDLLWrapper(this);
			Network.MaxPacketSize = 1024 * 1024;
		}

		/// <summary>
		/// Shuts down the game server before the client API, then releases the wrapper. Any later
		/// use of steamDLLWrapper on this instance meets null.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			SteamDLLWrapper.SteamGameServer_Shutdown();
			SteamDLLWrapper.SteamAPI_Shutdown();
			steamDLLWrapper.Dispose();
			steamDLLWrapper = null;
		}

		/// <summary>
		/// Clears players and sessions, then shuts down and re-initialises the game server with the
		/// same settings Init uses. The init result is only logged here: state becomes SignedIn
		/// whatever steamGameServer_Init returns.
		/// </summary>
		public override bool Reset()
		{
			if (!base.Reset())
			{
				return false;
			}
			localPlayer = null;
			lock (pendingPlayers)
			{
				pendingPlayers.Clear();
			}
			allPlayers.Clear();
			clientSession = null;
			hostSession = null;
			lock (sessions)
			{
				sessions.Clear();
			}
			isServer = false;
			System.Threading.Thread.Sleep(100);
			SteamDLLWrapper.SteamGameServer_Shutdown();
			System.Threading.Thread.Sleep(100);

			int steamGameServerInit = SteamDLLWrapper.steamGameServer_Init(authenticationPort, gamePort, spectatorPort, queryPort, (int)serverMode, gameDir, versionString);
			printDebug("steamGameServer_Init: " + steamGameServerInit + "\n");


			state = State.SignedIn;
			return true;
		}

		/// <summary>
		/// The networkCallbacks sink, when set, gets every message. After that the message goes
		/// either to the PrintSteamDebug delegate or, if none is set, to printDebug with a "STEAM:
		/// " prefix.
		/// </summary>
		public void printSteamDebug(string msg)
		{
			if (networkCallbacks != null)
			{
				networkCallbacks.printSteamDebug(msg);
			}
			if (PrintSteamDebug != null)
			{
				PrintSteamDebug(msg);
			}
			else
			{
				this.printDebug("STEAM: " + msg);
			}
		}

		/// <summary>
		/// Each step must succeed in order: the client API, the wrapper's init (0 means success),
		/// callback registration, then the game server, whose init must return exactly 1. State
		/// becomes Initialized only after all of them succeed.
		/// </summary>
		public override bool Init()
		{
			base.Init();
			if (!SteamDLLWrapper.SteamAPI_Init())
			{
				return false;
			}
			if (SteamDLLWrapper.init() != 0)
			{
				return false;
			}
			// Registered before the game server starts, so callbacks raised during its start-up
			// have handlers.
			steamDLLWrapper.registerAllCallbacks();


			int steamGameServerInit = SteamDLLWrapper.steamGameServer_Init(authenticationPort, gamePort, spectatorPort, queryPort, (int)serverMode, gameDir, versionString);
			printDebug("steamGameServer_Init: " + steamGameServerInit + "\n");
			printSteamDebug("steamGameServer_Init: " + steamGameServerInit + "\n");
			if (steamGameServerInit != 1)
			{
				return false;
			}
			state = State.Initialized;
			return true;
		}

		/// <summary>
		/// Handles pending host-side authentication and the client's join handshake, runs
		/// keep-alive, and then pumps Steam's callbacks. Those callbacks run the On* methods on
		/// this thread.
		/// </summary>
		public override void Update()
		{
			base.Update();

			lock (pendingPlayers)
			{
				// The first packet from a pending player is its auth ticket. The Steam ID returned
				// through the out parameter becomes both remoteSteamID and uniqueID. A LAN session
				// accepts the player at once, while an internet session waits for
				// OnGSClientApprove.
				for (int i = 0; i < pendingPlayers.Count; i++)
				{
					SteamPlayer player = pendingPlayers[i] as SteamPlayer;
					byte[] msg = player.recvPacket();
					if (msg != null)
					{
						ulong networkSteamID = player.networkSteamID;
						bool authenticated = SteamDLLWrapper.sendUserConnectAndAuthenticate(msg, msg.Length, out networkSteamID, player.socket);
						player.remoteSteamID = networkSteamID;
						player.uniqueID = player.remoteSteamID;
						printDebug("sendUserConnectAndAuthenticate() = " + authenticated + "\tnetworkSteamID: " + player.networkSteamID + "remoteSteamID: " + player.remoteSteamID);

						if (!authenticated)
						{
							this.onPlayerDenied(player, SteamDLLWrapper.EDenyReason.k_EDenyGeneric);
						}
						else
						{
							if (!this.hostSession.internet)
							{
								this.onPlayerAccepted(player);
							}
						}
					}
				}
			}

			// While joining, the server's first reply carries its Steam ID in the first 8 bytes
			// (BitConverter order). A non-zero ID marks the server, which UpdateClientFromServer
			// later uses to route packets, and completes the join. A zero ID reports an
			// authentication failure. BitConverter throws on a reply shorter than 8 bytes.
			if ((localPlayer != null) && (localPlayer.state == Player.State.Joining))
			{
				byte[] msg = localPlayer.recvPacket();
				if (msg != null)
				{
					ulong serverSteamID = BitConverter.ToUInt64(msg, 0);
					if (serverSteamID > 0)
					{
						printDebug("OK: received 'ClientAccepted' message from server...");
						(localPlayer as SteamPlayer).remoteSteamID = serverSteamID;
						localPlayer.state = Player.State.Connected;
						onSessionJoined();
					}
					else
					{
						printDebug("ERROR: expected 'ClientAccepted' message from server...");
						if (networkCallbacks != null) networkCallbacks.OnSessionJoinAuthenticationFailed();
					}
				}
			}
			KeepAliveLogic();
			SteamDLLWrapper.SteamAPI_RunCallbacks();
			SteamDLLWrapper.SteamGameServer_RunCallbacks();
		}

		/// <summary>
		/// At most one round runs per keepAliveDelayIn100ns. Each round sends a keep-alive to the
		/// server from a connected client, and to every listed player from a host. A client over
		/// the limit leaves its session. Host-side players over the limit are collected first and
		/// removed after the loop, so onPlayerLeft runs only after the enumeration of allPlayers
		/// has ended.
		/// </summary>
		private void KeepAliveLogic()
		{
			long now = DateTime.Now.ToFileTimeUtc();
			if (now > KeepAliveNextSendCheck)
			{
				KeepAliveNextSendCheck = now + keepAliveDelayIn100ns;
				if ((localPlayer != null) && (localPlayer.state == Player.State.Connected))
				{
					(localPlayer as SteamPlayer).KeepAliveSend();
					if ((localPlayer as SteamPlayer).KeepAliveMissed() > maxKeepAliveMissed)
					{
						onSessionLeft(true);
					}
				}
				if (isServer)
				{
					lock (allPlayers)
					{
						List<SteamPlayer> lostPlayers = new List<SteamPlayer>();
						foreach (SteamPlayer player in allPlayers)
						{
							player.KeepAliveSend();
							if (player.KeepAliveMissed() > maxKeepAliveMissed)
							{
								lostPlayers.Add(player);
							}
						}
						foreach (SteamPlayer player in lostPlayers)
						{
							onPlayerLeft(player, true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Opens the listen socket and publishes server data before the session exists. An internet
		/// session must still wait for OnLobbyCreated to reach LobbyCreatedNotJoined, while a LAN
		/// session reaches it at once.
		/// </summary>
		public override bool SessionCreate(bool internet, GameMode gameMode, int timeout)
		{
			if (!base.SessionCreate(internet, gameMode, timeout)) return false;
			uint listenSocket = SteamDLLWrapper.createListenSocket(0, 0, gamePort, true);
			printDebug("createListenSocket: " + listenSocket + "\n");
			SteamDLLWrapper.setBasicServerData(7, false, "255", "TODO: ProductName", (ushort)gameMode.playerMax, gameMode.passwordProtected, gameMode.Description);
			SteamDLLWrapper.updateServerStatus(0, gameMode.playerMax, 0, gameMode.name, "", gameMode.map);
			SteamDLLWrapper.setGameType(gameMode.mode);

			hostSession = new SteamSession(this, internet, gameMode, true, listenSocket, 0);
			isServer = true;

			if (internet)
			{
				SteamDLLWrapper.lobbyCreate(0);
				state = State.LobbyCreating;
			}
			else
			{
				state = State.LobbyCreatedNotJoined;
				onSessionCreated();
			}

			return true;
		}

		/// <summary>
		/// Empties the session list, then sets filters from the GameModeFilter pairs. Internet
		/// searches use lobby filters, and their results arrive through OnLobbyAddMatch and
		/// OnLobbyMatchList. LAN searches use server filters, and their results arrive through
		/// OnServerResponded and OnRefreshComplete.
		/// </summary>
		public override bool SessionSearch(bool internet, GameModeFilter gameModeFilter)
		{
			if (!base.SessionSearch(internet, gameModeFilter)) return false;
			lock (sessions)
			{
				sessions.Clear();
			}
			if (internet)
			{
				SteamDLLWrapper.clearAllKeyValues();
				SteamDLLWrapper.filterClear();
				foreach (KeyValuePair<string, string> keyValuePair in gameModeFilter.getKeyValuePairs())
				{
					SteamDLLWrapper.addRequestLobbyListFilter(keyValuePair.Key, keyValuePair.Value);
				}
				SteamDLLWrapper.lobbyRequest();
			}
			else
			{
				SteamDLLWrapper.filterClear();
				foreach (KeyValuePair<string, string> keyValuePair in gameModeFilter.getKeyValuePairs())
				{
					SteamDLLWrapper.filterAdd(keyValuePair.Key, keyValuePair.Value);
				}
				SteamDLLWrapper.requestLANServerList();
			}
			return true;
		}

		/// <summary>
		/// Asks every listed session to re-query its info while holding the sessions lock.
		/// </summary>
		public override bool SessionRefresh()
		{
			if (!base.SessionRefresh()) return false;
			lock (sessions)
			{
				for (int i = 0; i < sessions.Count; i++)
				{
					sessions[i].refreshServerInfo();
				}
			}
			return true;
		}

		/// <summary>
		/// Joins the local machine on the game port, for example a host connecting to its own
		/// server.
		/// </summary>
		protected override bool SessionJoin()
		{
			return SessionJoin(false, "127.0.0.1", gamePort, defaultTimeout);
		}

		/// <summary>
		/// An internet join only requests lobby entry, and OnLobbyEntered then opens the P2P
		/// socket. A LAN join connects straight to the server behind the listed session. In both
		/// cases localPlayer is created later by OnSocketStatus.
		/// </summary>
		public override bool SessionJoin(Session joinSession, int timeout)
		{
			if (!base.SessionJoin(joinSession, timeout)) return false;
			if (joinSession.internet)
			{
				SteamDLLWrapper.lobbyJoin(((SteamSession)joinSession).lobbyID);
			}
			else
			{
				SteamDLLWrapper.createConnectionSocketWithIntPtr(((SteamSession)joinSession).steamGameServerPtr, timeout);
				clientSession = joinSession;
			}
			return true;
		}

		public override bool SessionJoin(bool internet, string host, ushort port, int timeout)
		{
			if (!base.SessionJoin(internet, host, port, timeout)) return false;
			byte[] ipv4 = IPAddress.Parse(host).GetAddressBytes();
			uint ip = (uint)ipv4[0] << 24;
			ip += (uint)ipv4[1] << 16;
			ip += (uint)ipv4[2] << 8;
			ip += (uint)ipv4[3];
			uint socket = SteamDLLWrapper.createConnectionSocket(ip, port, timeout);
			printDebug("createConnectionSocket() = " + socket);
			clientSession = new SteamSession(this, internet, new GameMode());
			return true;
		}

		/// <summary>
		/// Unlike the other overloads, this one does not call the base join. It checks state
		/// itself, and accepts only SignedIn or LobbyCreatedNotJoined, before opening a P2P socket
		/// to the given Steam ID.
		/// </summary>
		public bool SessionJoin(bool internet, ulong steamID, int timeout)
		{
			if (state != State.SignedIn && state != State.LobbyCreatedNotJoined) return false;
			state = State.Joining;
			uint connectionSocket = SteamDLLWrapper.createP2PConnectionSocket(steamID, 0, timeout, true);
			printDebug("createConnectionSocket() = " + connectionSocket);
			clientSession = new SteamSession(this, internet, new GameMode());
			return true;
		}

		/// <summary>
		/// ioError 1 moves to Error. Result OK stores the lobby ID and publishes server info. Other
		/// results are only logged, which leaves state at LobbyCreating.
		/// </summary>
		internal void OnLobbyCreated(uint ioError, uint result, ulong lobbyID)
		{
			printSteamDebug("callback called: OnLobbyCreated(ioError: " + ioError + ", result: " + (SteamDLLWrapper.SteamEResult)result + ", lobbyID: " + lobbyID + ")\n");
			if (ioError == 1)
			{
				state = State.Error; //sent on network error only
				return;			
			}
			if ((SteamDLLWrapper.SteamEResult)result == SteamDLLWrapper.SteamEResult.k_EResultOK)
			{		
				((SteamSession)hostSession).lobbyID = lobbyID;
				state = State.LobbyCreatedNotJoined;
				onSessionCreated();
				hostSession.setServerInfo();
				
			}
			else
			{
				printDebug("Unhandled SteamEResult in SteamNetwork::OnLobbyCreated (result: " + (SteamDLLWrapper.SteamEResult)result);
			}
		}

		/// <summary>
		/// The host entering its own lobby reuses hostSession. Otherwise the session is looked up
		/// by lobby ID. Once found, a P2P socket opens to the lobby's game server, and its
		/// Connected status arrives in OnSocketStatus.
		/// </summary>
		internal void OnLobbyEntered(uint ioError, uint result, ulong lobbyID)
		{
			printSteamDebug("callback called: OnLobbyEntered(ioError: " + ioError + ", result: " + result + ", lobbyID: " + lobbyID + ")\n");
			if (ioError == 1)
			{
				state = State.Error; //sent on network error only
				return;
			}
			if ((SteamDLLWrapper.SteamEResult)result == SteamDLLWrapper.SteamEResult.k_EResultOK)
			{
				if (hostSession != null)
				{
					clientSession = hostSession;
				}
				else
				{
					lock (sessions)
					{
						foreach (SteamSession session in sessions)
						{
							if (session.lobbyID == lobbyID)
							{
								clientSession = session;
								break;
							}
						}
					}
				}
				// A lobby no longer listed (a search cleared the list meanwhile) gets a session of
				// its own, read from the lobby's data.
				if (clientSession == null)
				{
					clientSession = new SteamSession(this, true, new GameMode(), false, 0, lobbyID);
					clientSession.getServerInfo();
				}
				uint connectionSocket = SteamDLLWrapper.createP2PConnectionSocket(((SteamSession)clientSession).gameServerSteamID, 0, defaultTimeout, true);
				printDebug("createP2PConnectionSocket() = " + connectionSocket);
			}
			else
			{
				printDebug("Unhandled SteamEResult in SteamNetwork::OnLobbyCreated (result: " + (SteamDLLWrapper.SteamEResult)result);
			}
			
		}

		/// <summary>
		/// Any answer ends the search, but listeners are notified only when there was no I/O error.
		/// </summary>
		internal void OnLobbyMatchList(bool ioError, uint lobbyCount)
		{
			printSteamDebug("callback called: OnLobbyMatchList(ioError: " + ioError + ", lobbyCount: " + lobbyCount + ")\n");
			searching = false;
			if (ioError)
			{
				printDebug("ERROR: ioError in SteamNetwork::OnLobbyMatchList");
				return;
			}
			this.onSessionListChanged();
		}

		/// <summary>
		/// addSession is true when the lobby is already listed, in which case only its info is
		/// re-read. An unlisted lobby gets a new session, and getServerInfo runs outside the lock.
		/// </summary>
		internal void OnLobbyAddMatch(uint serverIndex, ulong lobbyID)
		{
			printSteamDebug("callback called: OnLobbyAddMatch(index: " + serverIndex + ", lobbyID: " + lobbyID + ")\n");
			bool addSession = false;
			lock (sessions)
			{
				foreach (SteamSession session in sessions)
				{
					if (session.lobbyID == lobbyID)
					{
						session.getServerInfo();
						addSession = true;
						break;
					}
				}
			}
			if (!addSession)
			{
				Session session = new SteamSession(this, true, new GameMode(), false, 0, lobbyID);
				lock (sessions)
				{
					sessions.Add(session);
				}
				session.getServerInfo();
			}

			onSessionListChanged();
		}

		/// <summary>
		/// Refreshes the hosted session and the first listed session with this lobby ID. Listeners
		/// are notified even when neither matches.
		/// </summary>
		internal void OnLobbyDataUpdated(ulong lobbyID, ulong memberID)
		{
			printSteamDebug("callback called: OnLobbyDataUpdated(lobbyID: " + lobbyID + ", memberID: " + memberID + ")\n");

			if (hostSession != null)
			{
				if (((SteamSession)hostSession).lobbyID == lobbyID)
				{
					hostSession.getServerInfo();
				}
			}
			lock (sessions)
			{
				foreach (SteamSession session in sessions)
				{
					if (session.lobbyID == lobbyID)
					{
						session.getServerInfo();
						break;
					}
				}
			}
			onSessionListChanged();
		}

		/// <summary>
		/// The change value is a bit mask, so a name change and going offline can both be handled
		/// in one call. Only connected players are looked up. A remote player going offline leaves
		/// without the timeout flag, while the local player only gets a log message.
		/// </summary>
		internal void OnPersonaStateChange(ulong steamID, uint personaChange)
		{
			SteamDLLWrapper.EPersonaChange personaChangeType = (SteamDLLWrapper.EPersonaChange)personaChange;
			printSteamDebug("OnPersonaStateChang() steamID: " + steamID + ", personaChange: " + personaChangeType);

			Player player = getPlayerByRemoteSteamID(steamID, allPlayers);
			if (player != null)
			{
				if ((personaChangeType & SteamDLLWrapper.EPersonaChange.k_EPersonaChangeName) != 0)
				{
					if (networkCallbacks != null)
					{
						networkCallbacks.OnPlayerChangeName(player, allPlayers);
					}
				}
				if ((personaChangeType & SteamDLLWrapper.EPersonaChange.k_EPersonaChangeGoneOffline) != 0)
				{
					if (player.uniqueID != localPlayer.uniqueID)
					{
						onPlayerLeft(player, false);
					}
					else
					{
						printSteamDebug("In: SteamNetwork.OnPersonaStateChange: strange, it looks like the logged in player left steam but...");
					}
				}
			}
		}

		internal void OnSteamServersConnected()
		{
			printSteamDebug("callback called: OnSteamServersConnected\n");
			this.onNetworkApiReady();
		}

		internal void OnSteamServersDisconnected(int result)
		{
			printSteamDebug("callback called: OnSteamServersDisconnected(result: " + result + ")\n");
		}
		
		internal void OnPolicyResponse(int secure)
		{
			printSteamDebug("callback called: OnPolicyResponse(secure: " + secure + ")\n");
		}

		/// <summary>
		/// Only players still in pendingPlayers are accepted. An ID not found there is ignored.
		/// </summary>
		internal void OnGSClientApprove(ulong steamID)
		{
			printSteamDebug("callback called: OnGSClientApprove(steamID: " + steamID + ")\n");
			Player player = this.getPlayerByRemoteSteamID(steamID, pendingPlayers);
			if (player != null)
			{
				this.onPlayerAccepted(player);
				return;
			}
		}

		/// <summary>
		/// Denies a matching pending player with the reason Steam gave. Unknown IDs are ignored.
		/// </summary>
		internal void OnGSClientDeny(ulong steamID, int denyReason)
		{
			printSteamDebug("callback called: OnGSClientDeny(steamID: " + steamID + ", denyReason: " + (SteamDLLWrapper.EDenyReason)denyReason + ")\n");
			Player player = getPlayerByRemoteSteamID(steamID, pendingPlayers);
			if (player != null)
			{
				onPlayerDenied(player, (SteamDLLWrapper.EDenyReason)denyReason);
				return;
			}
		}

		/// <summary>
		/// The kick lookup also searches only pendingPlayers, so an ID found only in allPlayers
		/// gets no onPlayerKick.
		/// </summary>
		internal void OnGSClientKick(ulong steamID, int denyReason)
		{
			printSteamDebug("callback called: OnGSClientKick(steamID: " + steamID + ", denyReason: " + (SteamDLLWrapper.EDenyReason)denyReason + ")\n");
			Player player = getPlayerByRemoteSteamID(steamID, pendingPlayers);
			if (player != null)
			{
				onPlayerKick(player, (SteamDLLWrapper.EDenyReason)denyReason);
				return;
			}
		}

		internal void OnSocketStatus(uint socket, uint listenSocket, ulong steamID, int sNetSocketState)
		{
			printSteamDebug("callback called: OnSocketStatus(socket: " + socket + ", listenSocket: " + listenSocket + ", steamID: " + steamID + ", sNetSocketState: " + (SteamDLLWrapper.ESNetSocketState)sNetSocketState + ")\n");

			// Connected means a new connection. A listenSocket of 0 means this end opened the
			// connection as a client; a non-zero value means the connection was accepted on the
			// host's listen socket.
			if (sNetSocketState == (int)SteamDLLWrapper.ESNetSocketState.k_ESNetSocketStateConnected)
			{
				// The same SteamPlayer construction serves both roles. listenSocket decides
				// whether it becomes the client's localPlayer or the host's pending entry.
				Player player = new SteamPlayer(this, SteamDLLWrapper.getUserSteamID(), steamID, socket, listenSocket);
				if (listenSocket == 0)
				{
					this.state = State.Lobby;
					this.printDebug("Set localPlayer (steamID: " + SteamDLLWrapper.SteamGameServer_GetSteamID() + ", networkSteamID: " + steamID + ", socket: " + socket + ", listenSocket: " + listenSocket + ")");
					this.localPlayer = player;
					this.localPlayer.uniqueID = SteamDLLWrapper.getUserSteamID();
					byte[] buffer = new byte[2048];
					// The wrapper writes the auth ticket into buffer with a limit of 1024 bytes,
					// and the ticket is copied into an array of exactly the returned length before
					// it is sent. This ticket is what the host's Update or UpdateClientFromServer
					// passes to sendUserConnectAndAuthenticate.
					int length = SteamDLLWrapper.initiateGameConnection(buffer, 1024, steamID, socket, true);
					byte[] resizebuffer = new byte[length];
					for (int i = 0; i < length; i++)
					{
						resizebuffer[i] = buffer[i];
					}
					if (debugForceAuthenticationError)
					{
						// Changing the first byte makes the ticket differ from the one issued. The
						// byte cast wraps 255 + 1 to 0.
						resizebuffer[0] = (byte)(resizebuffer[0] + 1);
					}
					localPlayer.sendPacket(resizebuffer);
					return;
				}
				else
				{
					this.printDebug("Added Player to pendingPlayers (steamID: " + SteamDLLWrapper.SteamGameServer_GetSteamID() + ", networkSteamID: " + steamID + ", socket: " + socket + ", listenSocket: " + listenSocket + ")");
					lock (pendingPlayers)
					{
						pendingPlayers.Add(player);
					}
					// The player is announced as joined but stays pending until its auth ticket
					// arrives and is checked.
					this.onPlayerJoined(player);
					return;
				}
			}
			// RemoteEndDisconnected and ConnectionBroken both mean the peer disconnected, and
			// ConnectionBroken marks it as a timeout. The player is removed from whichever list or
			// role holds that network ID.
			if ((sNetSocketState == (int)SteamDLLWrapper.ESNetSocketState.k_ESNetSocketStateRemoteEndDisconnected) || (sNetSocketState == (int)SteamDLLWrapper.ESNetSocketState.k_ESNetSocketStateConnectionBroken))
			{
				bool timeout = (sNetSocketState == (int)SteamDLLWrapper.ESNetSocketState.k_ESNetSocketStateConnectionBroken);
				lock (pendingPlayers)
				{
					foreach (SteamPlayer player in pendingPlayers)
					{
						if (player.networkSteamID == steamID)
						{
							// Removing and then breaking straight away keeps the enumerator from
							// moving on after the list has changed.
							pendingPlayers.Remove(player);
							onPlayerLeftPending(player, timeout);
							break;
						}
					}
				}
				lock (allPlayers)
				{
					foreach (SteamPlayer player in allPlayers)
					{
						if (player.networkSteamID == steamID)
						{
							onPlayerLeft(player, timeout);
							break;
						}
					}
				}
				// Also covers a client whose server connection dropped, because localPlayer holds
				// the server's network ID.
				if ((localPlayer != null) && (((SteamPlayer)localPlayer).networkSteamID == steamID))
				{
					onPlayerLeft(localPlayer, timeout);
				}
				return;
			}
			// A client connect that timed out drops the half-made client session and notifies both
			// the callbacks object and the OnSessionJoinTimeout event.
			if (sNetSocketState == (int)SteamDLLWrapper.ESNetSocketState.k_ESNetSocketStateTimeoutDuringConnect)  // Timeout
			{
				this.clientSession = null;
				this.networkCallbacks.OnSessionJoinTimeout();
				if (OnSessionJoinTimeout != null)
				{
					OnSessionJoinTimeout();
				}
			}
		}

		/// <summary>
		/// Handles LAN server query results. The native strings are read as ANSI, and the session
		/// is matched by the server pointer Steam passed. An unmatched server gets a new LAN
		/// session built from the reply, with a mode label of "UnknownMode" and any non-zero
		/// password value read as protected.
		/// </summary>
		internal void OnServerResponded(int serverIndex,
										IntPtr steamGameServerPtr,
										IntPtr pserverName,
										IntPtr pgameDir,
										IntPtr pmapName,
										IntPtr pserverDescription,
										int appID,
										int playerCount,
										int playerMax,
										int password,
										int vac,
										int ping)
		{
			string serverName = Marshal.PtrToStringAnsi(pserverName);
			string gameDir = Marshal.PtrToStringAnsi(pgameDir);
			string mapName = Marshal.PtrToStringAnsi(pmapName);
			string serverDescription = Marshal.PtrToStringAnsi(pserverDescription);

			printSteamDebug("callback called: OnServerResponded(" + serverIndex + ", " + steamGameServerPtr + ", " + serverName + ", " + gameDir + ", " + mapName + ", " + serverDescription + ", " + appID + ", " + playerCount + ", " + playerMax + ", " + password + ", " + vac + ", " + ping + ")\n");
			Session session = null;
			lock (sessions)
			{
				foreach (SteamSession s in sessions)
				{
					if (s.steamGameServerPtr == steamGameServerPtr)
					{
						session = s;
						break;
					}
				}
			}
			if (session == null)
			{
				GameMode gameMode = new GameMode(gameModeFilter.game, serverName, serverDescription, mapName, "UnknownMode", playerMax, password == 0 ? false : true);
				session = new SteamSession(this, false, gameMode);
				lock (sessions)
				{
					sessions.Add(session);
				}
			}
			((SteamSession)session).updateServerDetails(steamGameServerPtr, serverName, gameDir, mapName, serverDescription, appID, playerCount, playerMax, password, vac, ping);
			this.onSessionListChanged();
			session.getServerInfo();
		}

		internal void OnServerFailedToRespond(int serverIndex)
		{
			printSteamDebug("callback called: OnServerFailedToRespond(serverIndex: " + serverIndex + ")\n");
		}

		/// <summary>
		/// Ends a LAN search started by SessionSearch and notifies listeners whatever the result
		/// code is.
		/// </summary>
		internal void OnRefreshComplete(int result)
		{
			this.searching = false;
			printSteamDebug("callback called: OnRefreshComplete(result: " + (SteamDLLWrapper.EMatchMakingServerResponse)result + ")\n");
			this.onSessionListChanged();
		}

		internal void OnSteamDebug(int nSeverity, string debugText)
		{
			this.printDebug(nSeverity + ": " + debugText + "\n");
			printSteamDebug(nSeverity + ": " + debugText + "\n");
		}

		internal void OnSteamWrapperDebug(IntPtr text)
		{
			string str = Marshal.PtrToStringAnsi(text);
			printSteamDebug(str);
		}

		internal void OnAddPlayerToList(IntPtr pname, int score, float timePlayed)
		{
			string name = Marshal.PtrToStringAnsi(pname);
			printSteamDebug("callback called: OnAddPlayerToList(" + name + ", " + score + ", " + timePlayed + ")\n");
		}

		internal void OnPlayersFailedToRespond()
		{
			printSteamDebug("callback called: OnPlayersFailedToRespond\n");
		}

		internal void OnPlayersRefreshComplete()
		{
			printSteamDebug("callback called: OnPlayersOnRefreshComplete\n");
		}

		/// <summary>
		/// Accepts each incoming P2P session request, so that packets from any peer can reach
		/// recvFromAnyPlayer.
		/// </summary>
		internal void OnP2PSessionRequest(ulong remoteSteamID)
		{
			printSteamDebug("callback called: OnP2PSessionRequest(" + remoteSteamID + ")\n");
			SteamDLLWrapper.acceptP2PSessionWithUser(remoteSteamID);
		}

		internal void OnP2PSessionConnectFail(ulong remoteSteamID, uint errorCode)
		{
			SteamDLLWrapper.EP2PSessionError error = (SteamDLLWrapper.EP2PSessionError)errorCode;
			printSteamDebug("callback called: OnP2PSessionConnectFail(" + remoteSteamID + ", " + error + "\n");
		}

		/// <summary>
		/// Compares the packet byte for byte with the UTF-8 bytes of "ClientAccepted". Only an
		/// exact match of the same length connects the local player, and any other non-null packet
		/// reports an authentication failure.
		/// </summary>
		private void checkIfAccepted(byte[] msg)
		{
			if (msg != null)
			{
				byte[] clientAccepted = System.Text.Encoding.UTF8.GetBytes("ClientAccepted");
				bool accepted = (msg.Length == clientAccepted.Length);
				if (accepted)
				{
					for (int i = 0; i < msg.Length; i++)
					{
						if (msg[i] != clientAccepted[i])
						{
							accepted = false;
							break;
						}
					}
				}
				if (accepted)
				{
					printDebug("OK: received 'ClientAccepted' message from server...");
					localPlayer.state = Player.State.Connected;
					onSessionJoined();
				}
				else
				{
					printDebug("ERROR: expected 'ClientAccepted' message from server...");
					if (networkCallbacks != null) networkCallbacks.OnSessionJoinAuthenticationFailed();
				}
			}
		}

		/// <summary>
		/// A returned size of 0 means no packet is waiting. In that case the method returns null
		/// and sets the sender to 0, which ends the read loop in UpdateClientFromServer.
		/// </summary>
		private byte[] recvFromAnyPlayer(out ulong senderSteamID)
		{
			uint len = SteamDLLWrapper.isP2PPacketAvailable();
			if (len > 0)
			{
				byte[] buffer = new byte[len];
				SteamDLLWrapper.readP2PPacket(buffer, len, out senderSteamID);
				return buffer;
			}
			senderSteamID = 0;
			return null;
		}

		/// <summary>
		/// Drains the local player's outgoing queue in order. On a host, packets move in memory
		/// into the host's own entry in allPlayers, found by uniqueID. Everything else is sent over
		/// P2P.
		/// </summary>
		protected override void UpdateClientToServer()
		{		
			if (localPlayer.state == Player.State.Offline)
			{
				return;
			}
			lock (localPlayer.clientToServer)
			{
				while (localPlayer.clientToServer.Count > 0)
				{
					if (!debugSendLocalTrafficThrougNetwork && isServer)
					{
						int count = localPlayer.clientToServer.Count;
						lock (allPlayers)
						{
							foreach (Player player in allPlayers)
							{
								if (player.uniqueID == localPlayer.uniqueID)
								{
									lock (player.serverFromClient)
									{
										player.serverFromClient.Enqueue(localPlayer.clientToServer.Dequeue());
										break;
									}
								}
							}
						}
						// Until the host's own player is listed, its packets wait for a later update.
						if (localPlayer.clientToServer.Count == count)
						{
							break;
						}
						continue;
					}
					// Peek before send, dequeue only after success. A packet that fails to send
					// stays at the front, and the next update retries it in the same order.
					byte[] buffer = localPlayer.clientToServer.Peek();
					bool sent = ((SteamPlayer)localPlayer).sendP2PPacketAPI(buffer);
					if (!sent)
					{
						break;
					}
					localPlayer.clientToServer.Dequeue();
				}
			}
		}

		/// <summary>
		/// Reads every waiting P2P packet and routes it by sender. Packets from the server go to
		/// the local client, either as the join reply or as game data. Packets from a connected
		/// player go to its serverFromClient queue. A packet from a pending player is taken as its
		/// auth ticket. Packets that match none of these are dropped.
		/// </summary>
		protected override void UpdateClientFromServer()
		{
			byte[] buffer;
			ulong senderSteamID;

			while ((buffer = recvFromAnyPlayer(out senderSteamID)) != null)
			{
				if (senderSteamID == ((SteamPlayer)localPlayer).remoteSteamID)
				{
					if (localPlayer.state == Player.State.Joining)
					{
						checkIfAccepted(buffer);
					}
					else
					{
						localPlayer.PacketsRecvCounter++;
						localPlayer.BytesRecvCounter += buffer.Length;
						lock (localPlayer.clientFromServer)
						{
							localPlayer.clientFromServer.Enqueue(buffer);
						}
					}
				}
				else 
				{
					lock (allPlayers)
					{
						foreach (SteamPlayer player in allPlayers)
						{
							if (player.state != Player.State.Offline)
							{
								if (player.uniqueID == senderSteamID)
								{
									player.PacketsRecvCounter++;
									player.BytesRecvCounter += buffer.Length;
									lock (player.serverFromClient)
									{
										player.serverFromClient.Enqueue(buffer);
									}
									// Setting buffer to null marks the packet as handled, so the
									// pending-player search is skipped.
									buffer = null;
									break;
								}
							}
						}
						if (buffer != null)
						{
							lock (pendingPlayers)
							{
								foreach (SteamPlayer player in pendingPlayers)
								{
									if ((senderSteamID == player.remoteSteamID))
									{
										ulong networkSteamID = player.networkSteamID;
										// This authentication also sets remoteSteamID and uniqueID
										// from the out parameter. Unlike Update, it accepts no one
										// here: acceptance depends on other paths.
										bool authenticated = SteamDLLWrapper.sendUserConnectAndAuthenticate(buffer, buffer.Length, out networkSteamID, player.socket);
										player.remoteSteamID = networkSteamID;
										player.uniqueID = player.remoteSteamID;

										printDebug("sendUserConnectAndAuthenticate() = " + authenticated + "\tnetworkSteamID: " + player.networkSteamID + "remoteSteamID: " + player.remoteSteamID);
										if (!authenticated)
										{
											this.onPlayerDenied(player, SteamDLLWrapper.EDenyReason.k_EDenyGeneric);
										}
										buffer = null;
										break;
									}
								}
							}
						}
					}
				}
			}

		}

		/// <summary>
		/// Sends each online player's outgoing queue in order, keeping a packet that failed to send
		/// at the front for the next update. The host's own entry bypasses the network and feeds
		/// localPlayer.clientFromServer directly.
		/// </summary>
		protected override void UpdateServerToClient()
		{
			lock (allPlayers)
			{
				foreach (Player player in allPlayers)
				{
					if (player.state != Player.State.Offline)
					{
						lock (player.serverToClient)
						{
							while (player.serverToClient.Count > 0)
							{
								if (!debugSendLocalTrafficThrougNetwork && isServer && (player.uniqueID == localPlayer.uniqueID))
								{																	
									lock (localPlayer.clientFromServer)
									{
										localPlayer.clientFromServer.Enqueue(player.serverToClient.Dequeue());
									}
									continue;
								}
								byte[] buffer = player.serverToClient.Peek();
								bool sent = ((SteamPlayer)player).sendP2PPacketAPI(buffer);
								if (!sent)
								{
									break;
								}
								player.serverToClient.Dequeue();
							}
						}
					}

				}
			}
		}

		protected override void UpdateServerFromClient()
		{
		}
	}
}
