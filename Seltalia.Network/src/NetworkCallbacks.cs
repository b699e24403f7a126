using System.Collections.Generic;

namespace Seltalia.Network
{
	/// <summary>
	/// Receives each event of a Network (Form1 implements it). Most are also raised on the
	/// network's public Action field of that name (printDebug on PrintDebug, printSteamDebug on
	/// SteamNetwork.PrintSteamDebug); OnSessionJoinAuthenticationFailed and OnPlayerChangeName have
	/// no such field.
	/// </summary>
	public interface NetworkCallbacks
	{
		void printDebug(string text);

		void printSteamDebug(string text);

		void OnNetworkApiReady();

		void OnSessionListChanged(List<Session> sessionList);

		void OnSessionCreated(Session hostSession);

		void OnSessionJoined(Session clientSession, Player localPlayer);

		void OnSessionJoinTimeout();

		void OnSessionJoinAuthenticationFailed();

		void OnSessionLeft(bool error);

		void OnPlayerJoined(Player playerJoined, List<Player> allPlayers);

		void OnPlayerAccepted(Player playerAccepted, List<Player> allPlayers);

		void OnPlayerDenied(Player playerDenied, List<Player> allPlayers);

		void OnPlayerKick(Player playerKick, List<Player> allPlayers);

		void OnPlayerLeftPending(Player playerLeftPending, List<Player> allPlayers, bool error);

		void OnPlayerLeft(Player playerLeft, List<Player> allPlayers, bool error);

		void OnPlayerChangeName(Player playerChange, List<Player> allPlayers);
	}
}
