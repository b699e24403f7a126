/*
 * Single-process variant that is always the server with one SingleMachinePlayer. Update does
 * nothing, and getAllPlayers builds a new one-element list on each call.
 */
using System.Collections.Generic;

namespace Seltalia.Network
{
	internal class SingleMachineNetwork:Network
	{
		private SingleMachinePlayer player;
		
		public SingleMachineNetwork(NetworkCallbacks networkCallbacks):base(networkCallbacks)
		{
			isServer = true;

			player = new SingleMachinePlayer(this);
		}

		public override void Update()
		{
		}

		public override Player getLocalPlayer()
		{
			return player;
		}

		public override List<Player> getAllPlayers()
		{
			List<Player> result = new List<Player>();
			result.Add(player);
			return result;
		}
	}
}
