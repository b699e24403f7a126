using System.Collections.Generic;

namespace Seltalia.Network
{
	/// <summary>
	/// A GameMode used as a search filter: only the fields that are filled in must match.
	/// </summary>
	public class GameModeFilter : GameMode
	{
		public GameModeFilter()
		{
		}

		public GameModeFilter(string game, string name, string description, string map, string mode, int playerMax, bool passwordProtected)
			: base(game, name, description, map, mode, playerMax, passwordProtected)
		{
		}

		/// <summary>
		/// The pairs of the filled-in fields: strings that are not empty, a playerMax other than 0
		/// and a passwordProtected that is true.
		/// </summary>
		public override Dictionary<string, string> getKeyValuePairs()
		{
			Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
			foreach (KeyValuePair<string, string> keyValuePair in base.getKeyValuePairs())
				if (!string.IsNullOrEmpty(keyValuePair.Value))
					keyValuePairs.Add(keyValuePair.Key, keyValuePair.Value);
			if (playerMax == 0)
				keyValuePairs.Remove("playerMax");
			if (!passwordProtected)
				keyValuePairs.Remove("passwordProtected");
			return keyValuePairs;
		}
	}
}
