using System.Collections.Generic;

namespace Seltalia.Network
{
	/// <summary>
	/// A session as the server list shows it, or as its host runs it. The host publishes its game
	/// mode as key/value data through setData; the others read it back in getServerInfo.
	/// </summary>
	public class Session
	{
		protected Network network;

		public bool internet;

		public bool isServer;

		protected GameMode gameMode;

		protected int _playerCount;

		public int ping;

		/// <summary>
		/// The values this instance published as the session's host.
		/// </summary>
		private Dictionary<string, string> data = new Dictionary<string, string>();

		protected Session(Network network, bool internet, GameMode gameMode, bool isServer)
		{
			this.network = network;
			this.internet = internet;
			this.gameMode = gameMode;
			this.isServer = isServer;
		}

		public GameMode GameMode
		{
			get { return gameMode; }
		}

		public int playerCount
		{
			get { return _playerCount; }
		}

		public virtual void Dispose()
		{
		}

		public virtual ulong getUniqueSessionID()
		{
			return 0;
		}

		public virtual void refreshServerInfo()
		{
		}

		/// <summary>
		/// Only the host may set data; false on a session this instance does not host.
		/// </summary>
		internal virtual bool setData(string key, string value)
		{
			if (!isServer)
				return false;
			data[key] = value;
			return true;
		}

		/// <summary>
		/// The value this instance set, "" when it set none.
		/// </summary>
		internal virtual string getData(string key)
		{
			string value;
			return data.TryGetValue(key, out value) ? value : "";
		}

		internal virtual void getServerInfo()
		{
		}

		/// <summary>
		/// Publishes each key/value pair of the game mode, so that a session carries what a
		/// GameModeFilter searches for.
		/// </summary>
		internal virtual void setServerInfo()
		{
			foreach (KeyValuePair<string, string> keyValuePair in gameMode.getKeyValuePairs())
				setData(keyValuePair.Key, keyValuePair.Value);
		}

		internal void setServerInfo(GameMode gameMode)
		{
			this.gameMode = gameMode;
			setServerInfo();
		}

		public override string ToString()
		{
			return gameMode.name + ", " + gameMode.map + ", " + gameMode.mode + ", players: " + playerCount + "/" + gameMode.playerMax + ", ping: " + ping;
		}
	}
}
