using System.Collections.Generic;

namespace Seltalia.Network
{
	/// <summary>
	/// What a session offers. A session publishes it as the key/value pairs below and reads it back
	/// with setKeyValue.
	/// </summary>
	public class GameMode
	{
		public string game;

		public string name;

		public string Description;

		public string map;

		public string mode;

		public int playerMax;

		public bool passwordProtected;

		public GameMode()
		{
		}

		public GameMode(string game, string name, string description, string map, string mode, int playerMax, bool passwordProtected)
		{
			this.game = game;
			this.name = name;
			this.Description = description;
			this.map = map;
			this.mode = mode;
			this.playerMax = playerMax;
			this.passwordProtected = passwordProtected;
		}

		public virtual Dictionary<string, string> getKeyValuePairs()
		{
			Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
			keyValuePairs.Add("game", game);
			keyValuePairs.Add("name", name);
			keyValuePairs.Add("description", Description);
			keyValuePairs.Add("map", map);
			keyValuePairs.Add("mode", mode);
			keyValuePairs.Add("playerMax", playerMax.ToString());
			keyValuePairs.Add("passwordProtected", passwordProtected.ToString());
			return keyValuePairs;
		}

		/// <summary>
		/// Sets the field published under key; an unknown key changes nothing.
		/// </summary>
		public void setKeyValue(string key, string value)
		{
			switch (key)
			{
				case "game": game = value; break;
				case "name": name = value; break;
				case "description": Description = value; break;
				case "map": map = value; break;
				case "mode": mode = value; break;
				case "playerMax": playerMax = int.Parse(value); break;
				case "passwordProtected": passwordProtected = bool.Parse(value); break;
			}
		}
	}
}
