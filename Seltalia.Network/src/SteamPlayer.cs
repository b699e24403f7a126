/*
 * Acts as a Player that moves raw byte packets over a Steam socket handle through SteamDLLWrapper
 * calls, counting sent and received packets and bytes. A second send path goes peer-to-peer to
 * remoteSteamID. Liveness works by sending a fixed UTF-8 string and, on each check, reading and
 * draining every pending packet. Dispose ends the session and auth state for remoteSteamID, then
 * destroys the socket, before base cleanup.
 */
using System;

namespace Seltalia.Network
{
    class SteamPlayer : Player
    {
        const string KEEP_ALIVE_MSG = "Keep alive!";

        internal ulong remoteSteamID = 0;
        internal ulong networkSteamID;
        internal uint socket, listenSocket;
        /// <summary>
        /// Counts keep-alive checks since a keep-alive string last arrived. KeepAliveMissed raises
        /// it and resets it to 0.
        /// </summary>
        int missedKeepAliveMsg;

        internal SteamPlayer(Network network, ulong steamID, ulong networkSteamID, uint socket, uint listenSocket) : base(network)
        {
            this.networkSteamID = networkSteamID;
            this.socket = socket;
            this.listenSocket = listenSocket;
            this.uniqueID = 0;
        }

        public override void Dispose()
        {
            SteamDLLWrapper.closeP2PSessionWithUser(remoteSteamID);
            SteamDLLWrapper.sendUserDisconnect(remoteSteamID);
            SteamDLLWrapper.cancelAuthTicket();
            SteamDLLWrapper.endAuthSession(remoteSteamID);

            SteamDLLWrapper.terminateGameConnection(socket);
            // A failed socket destroy is only logged, so base.Dispose still runs.
            bool success = SteamDLLWrapper.destroySocket(socket, true);
            if (!success)
            {
                network.printDebug("SteamPlayer.Dispose: destroying the socket failed :-(");
            }
            base.Dispose();
        }

        public override string getNameFromAPI()
        {
            return SteamDLLWrapper.getFriendPersonaName(remoteSteamID);
        }

        internal bool sendP2PPacketAPI(byte[] data)
        {
            // The P2P send is reliable, and the counters grow only when it succeeds. On failure it
            // throws instead of returning false, so callers never see false here.
            bool ret = SteamDLLWrapper.sendP2PPacket(remoteSteamID, data, (uint)data.Length, (int)SteamDLLWrapper.EP2PSend.k_EP2PSendReliable);
            if (ret)
            {
                this.PacketsSendCounter++;
                this.BytesSendCounter += data.Length;
                return true;
            }
            else
            {
                throw new Exception("What do we do if sending with new P2P API failed?");
            }
        }

        protected override bool sendPacketAPI(byte[] data)
        {
            // Unlike the P2P path, a failed socket send does not throw: it bumps
            // PacketSendDelayedCounter and returns false.
            bool ret = SteamDLLWrapper.sendDataOnSocket(socket, data, (uint)data.Length, Network.reliable);
            if (ret)
            {
                this.PacketsSendCounter++;
                this.BytesSendCounter += data.Length;
                return true;
            }
            else {
                this.PacketSendDelayedCounter++;
                return false;
            }
        }

        protected override byte[] recvPacketAPI()
        {
            // The buffer is one byte over MaxPacketSize and is trimmed to the received size. For
            // example, 40 bytes received gives a 40-byte array and adds 40 to BytesRecvCounter. A
            // size of zero returns null.
            byte[] data = new byte[Network.MaxPacketSize + 1];
            int receivedSize = SteamDLLWrapper.retrieveDataFromSocket(socket, data, (uint)(Network.MaxPacketSize + 1));
            if (receivedSize == 0)
            {
                return null;
            }
            else
            {
                Array.Resize(ref data, receivedSize);
                this.PacketsRecvCounter++;
                this.BytesRecvCounter += data.Length;
                return data;
            }
        }

        internal void KeepAliveSend() {
            sendPacketAPI(System.Text.Encoding.UTF8.GetBytes(KEEP_ALIVE_MSG));
        }

        internal int KeepAliveMissed() {
            // The count rises before draining. Two checks with nothing received return 1, then 2.
            // Any keep-alive packet in the drain resets it to 0, and any other payload throws.
            missedKeepAliveMsg++;
            byte[] msgSent = recvPacketAPI();
            while (msgSent != null) {
                string msg = System.Text.Encoding.UTF8.GetString(msgSent, 0, msgSent.Length);
                if (msg == KEEP_ALIVE_MSG){
                    missedKeepAliveMsg = 0;
                }
                else
                {
                    throw new Exception("There should not be any other messages than KEEP_ALIVE_MSG...");
                }
                msgSent = recvPacketAPI();
            }
            return missedKeepAliveMsg;
        }

        public override string ToString() {
            return base.ToString() + " [networkSteamID: " + networkSteamID + ", remoteSteamID: " + remoteSteamID + "]";
        }
    }
}
