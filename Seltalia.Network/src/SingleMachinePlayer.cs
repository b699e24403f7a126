using System;

namespace Seltalia.Network
{
	/// <summary>
	/// The one player of SingleMachineNetwork. Offline nothing is moved, so the queue its client
	/// writes is the one its server reads: clientSend reaches serverRecv, serverSend reaches
	/// clientRecv.
	/// </summary>
	internal class SingleMachinePlayer : Player
	{
		internal SingleMachinePlayer(Network network) : base(network)
		{
			serverFromClient = clientToServer;
			clientFromServer = serverToClient;
			state = State.Connected;
			getAndSetNameFromApi();
		}

		public override string getNameFromAPI()
		{
			return Environment.UserName;
		}

		protected override bool sendPacketAPI(byte[] data)
		{
			return false;
		}

		protected override byte[] recvPacketAPI()
		{
			return null;
		}
	}
}
