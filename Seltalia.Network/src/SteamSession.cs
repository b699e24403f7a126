/*
 * Session backed by Steam, with a lobby for internet sessions and a listen socket when hosting.
 * setData writes to the Steam server key/values and, for internet sessions, to the lobby data,
 * while getData reads the lobby data back. getServerInfo copies the server ID, member count and
 * every lobby key into gameMode. setServerInfo publishes gameMode, and updateServerDetails fills
 * the session from server query results.
 */
using System;

namespace Seltalia.Network
{
	internal class SteamSession : Session
	{
		internal ulong gameServerSteamID;
		internal ulong lobbyID;
		private uint listenSocket;
		internal IntPtr steamGameServerPtr = IntPtr.Zero;
		private bool vac;

		internal SteamSession(Network network, bool internet, GameMode gameMode):base(network, internet, gameMode, false)
		{
		}

		internal SteamSession(Network network, bool internet, GameMode gameMode, bool isServer, uint listenSocket, ulong lobbyID):base(network, internet, gameMode, isServer)
		{
			this.listenSocket = listenSocket;
			this.lobbyID = lobbyID;
		}

		/// <summary>
		/// The lobby is left only for internet sessions and the socket is destroyed only by the
		/// server. A failed destroy is logged and disposal continues.
		/// </summary>
		public override void Dispose()
		{
			if (internet)
			{
				SteamDLLWrapper.lobbyLeave(lobbyID);
			}
			if (isServer)
			{
				bool result = SteamDLLWrapper.destroyListenSocket(listenSocket, true);
				if (!result)
				{
					network.printDebug("SteamSession.Dispose: Destroying the listensocket failed :-(");
				}
			}
			base.Dispose();
		}

		/// <summary>
		/// Stays 0, the ulong default, until getServerInfo parses a published ID.
		/// </summary>
		public override ulong getUniqueSessionID(){ return gameServerSteamID; }

		/// <summary>
		/// If the base rejects the pair, nothing is sent to Steam.
		/// </summary>
		internal override bool setData(string key, string value)
		{
			if (!base.setData(key, value))
				return false;
			SteamDLLWrapper.setKeyValue(key, value);
			if (internet)
				SteamDLLWrapper.lobbySetData(lobbyID, key, value);
			return true;
		}

		/// <summary>
		/// The returned value comes from this lobby's data, not from the base call.
		/// </summary>
		internal override string getData(string key)
		{
			base.getData(key);
			return SteamDLLWrapper.lobbyGetData(lobbyID, key);
		}

		internal override void getServerInfo()
		{
			base.getServerInfo();

			// An empty value leaves the previous ID in place. Non-numeric text makes UInt64.Parse
			// throw a FormatException.
			string sGameServerSteamID = getData("gameServerSteamID");
			if (sGameServerSteamID != "")
				gameServerSteamID = UInt64.Parse(sGameServerSteamID);

			_playerCount = SteamDLLWrapper.lobbyGetMemberCount(lobbyID);

			// Every lobby key is copied into gameMode, including gameServerSteamID, and indexes
			// that fail to read are skipped.
			int count = SteamDLLWrapper.lobbyGetDataCount(lobbyID);
			for (int i = 0; i < count; i++)
			{
				string key, value;
				if (SteamDLLWrapper.lobbyGetDataByIndex(lobbyID, i, out key, out value))
					this.gameMode.setKeyValue(key, value);
			}
		}

		internal override void setServerInfo()
		{
			base.setServerInfo();
			
			// The server ID is published only for internet sessions.
			if (internet)
				setData("gameServerSteamID", SteamDLLWrapper.SteamGameServer_GetSteamID().ToString());

			SteamDLLWrapper.setBasicServerData(7, false, "255", 
			                                   "ProductName", 
			                                   (ushort)gameMode.playerMax, 
			                                   gameMode.passwordProtected, 
			                                   gameMode.Description);
			SteamDLLWrapper.updateServerStatus(playerCount, 
			                                   gameMode.playerMax, 
			                                   0, 
			                                   gameMode.name, 
			                                   "", 
			                                   gameMode.map);
			SteamDLLWrapper.setGameType(gameMode.mode);
		}

		public override void refreshServerInfo()
		{
			SteamDLLWrapper.lobbyRequestData(lobbyID);
		}

		/// <summary>
		/// The integer flags count as true when nonzero, so tpassword 2 makes passwordProtected
		/// true.
		/// </summary>
		internal void updateServerDetails(IntPtr tsteamGameServerPtr, 
		                                      string tserverName, 
		                                      string tgameDir, 
		                                      string tmapName, 
		                                      string tserverDescription, 
		                                      int tappID, 
		                                      int tplayerCount, 
		                                      int tplayerMax, 
		                                      int tpassword, 
		                                      int tvac, 
		                                      int tping)
		{
			steamGameServerPtr = tsteamGameServerPtr;
			gameMode.name = tserverName;
			gameMode.map = tmapName;
			gameMode.Description = tserverDescription;
			_playerCount = tplayerCount;
			gameMode.playerMax = tplayerMax;
			gameMode.passwordProtected = tpassword == 0 ? false : true;
			vac = tvac == 0 ? false : true;
			ping = tping;
		}

		/// <summary>
		/// If lobbyID is 0, info starts with ", ", giving for example "[Steamdata: , vac: False]".
		/// </summary>
		public override string ToString()
		{
			string info = "";
			if (lobbyID != 0)
			{
				info = "lobbyID: " + lobbyID;
			}
			if (steamGameServerPtr != IntPtr.Zero)
			{
				info += ", steamGameServerPtr: " + steamGameServerPtr;
			}
			info += ", vac: " + vac;
			return base.ToString() + " [Steamdata: " + info + "]";
		}
	}
}
