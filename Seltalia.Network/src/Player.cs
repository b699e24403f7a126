using System;
using System.Collections.Generic;

namespace Seltalia.Network
{
	/// <summary>
	/// One player of a session. The game moves its packets through four queues: a client sends with
	/// clientSend and reads with clientRecv, the host reads with serverRecv and answers with
	/// serverSend; Network.Update carries them between the instances through the API methods.
	/// </summary>
	public abstract class Player
	{
		public enum State
		{
			Offline,
			Joining,
			Connected,
			Denied,
			DisconnectedPending,
			Disconnected
		}

		protected Network network;

		public UInt64 uniqueID;

		public string name;

		public State state = State.Joining;

		// Each queue is locked while it is used, here and in Network.
		internal Queue<byte[]> clientToServer = new Queue<byte[]>();
		internal Queue<byte[]> clientFromServer = new Queue<byte[]>();
		internal Queue<byte[]> serverToClient = new Queue<byte[]>();
		internal Queue<byte[]> serverFromClient = new Queue<byte[]>();

		public int PacketsSendCounter;
		public int BytesSendCounter;
		public int PacketSendDelayedCounter;
		public int PacketsRecvCounter;
		public int BytesRecvCounter;

		protected Player(Network network)
		{
			this.network = network;
		}

		public virtual void Dispose()
		{
		}

		public abstract string getNameFromAPI();

		protected abstract bool sendPacketAPI(byte[] data);

		protected abstract byte[] recvPacketAPI();

		public void getAndSetNameFromApi()
		{
			name = getNameFromAPI();
		}

		public bool sendPacket(byte[] data)
		{
			return sendPacketAPI(data);
		}

		public byte[] recvPacket()
		{
			return recvPacketAPI();
		}

		public void clientSend(byte[] data)
		{
			lock (clientToServer)
				clientToServer.Enqueue(data);
		}

		/// <summary>
		/// The next packet from the server, or null when none waits.
		/// </summary>
		public byte[] clientRecv()
		{
			return dequeue(clientFromServer);
		}

		public void serverSend(byte[] data)
		{
			lock (serverToClient)
				serverToClient.Enqueue(data);
		}

		/// <summary>
		/// The next packet from this player's client, or null when none waits.
		/// </summary>
		public byte[] serverRecv()
		{
			return dequeue(serverFromClient);
		}

		private static byte[] dequeue(Queue<byte[]> queue)
		{
			lock (queue)
				return queue.Count > 0 ? queue.Dequeue() : null;
		}

		public override string ToString()
		{
			return name + " (id: " + uniqueID + ", state: " + state + ", sent: " + PacketsSendCounter + " packets/" + BytesSendCounter + " bytes, delayed: " + PacketSendDelayedCounter + ", received: " + PacketsRecvCounter + " packets/" + BytesRecvCounter + " bytes)";
		}
	}
}
