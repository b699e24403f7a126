/*
 * Exposes a native wrapper library and the Steam flat API to managed code through P/Invoke,
 * covering lobbies, game-server setup, server browsing, socket and P2P packet I/O, authentication
 * and callback registration. Most members are static externs, and a few managed helpers turn
 * native string pointers and fixed byte buffers into .NET strings. An instance is built around a
 * SteamNetwork, and registerAllCallbacks binds each native callback to a matching SteamNetwork
 * handler. The delegates are kept in instance fields so the garbage collector cannot reclaim them
 * while native code may still call them. Dispose undoes this: it unregisters the callbacks,
 * releases the wrapper, and only then drops the delegate references.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Seltalia.Network
{
    public class SteamDLLWrapper
    {
        /// <summary>
        /// Library name for the lower-camel-case wrapper functions. The runtime resolves it through
        /// the normal native library search when the first such extern is called, so a missing file
        /// only fails at that call.
        /// </summary>
        const string dllpath = "steamwrapper.dll";
        /// <summary>
        /// Library name for the SteamAPI_ and SteamGameServer_ flat functions, which are imported
        /// straight from steam_api.dll instead of going through the wrapper.
        /// </summary>
        const string steamdllpath = "steam_api.dll";

        /// <summary>
        /// Each of these fields holds the exact delegate instance handed to native code. A delegate
        /// passed to unmanaged code stays alive only while a managed reference to it exists, so
        /// these fields must outlive the native registration.
        /// </summary>
        internal OnLobbyCreatedCallback onLobbyCreated;
        internal OnLobbyEnteredCallback onLobbyEntered;
        internal OnLobbyMatchListCallback onLobbyMatchList;
        internal OnLobbyAddMatchCallback onLobbyAddMatch;
        internal OnLobbyDataUpdatedCallback onLobbyDataUpdated;
        internal OnPersonaStateChangeCallback onPersonaStateChange;
        internal OnSteamServersConnectedCallback onSteamServersConnected;
        internal OnSteamServersDisconnectedCallback onSteamServersDisconnected;
        internal OnPolicyResponseCallback onPolicyResponse;
        internal OnGSClientApproveCallback onGSClientApprove;
        internal OnGSClientDenyCallback onGSClientDeny;
        internal OnGSClientKickCallback onGSClientKick;
        internal OnSocketStatusCallback onSocketStatus;
        internal OnServerRespondedCallback onServerResponded;
        internal OnServerFailedToRespondCallback onServerFailedToRespond;
        internal OnRefreshCompleteCallback onRefreshComplete;
        internal OnSteamDebugCallback onSteamDebug;
        internal OnSteamWrapperDebugCallback onSteamWrapperDebug;
        internal OnAddPlayerToListCallback onAddPlayerToList;
        internal OnPlayersFailedToRespondCallback onPlayersFailedToRespond;
        internal OnPlayersRefreshCompleteCallback onPlayersRefreshComplete;
        internal OnP2PSessionRequestCallback onP2PSessionRequest;
        internal OnP2PSessionConnectFailCallback onP2PSessionConnectFail;

        /// <summary>
        /// Target object whose methods registerAllCallbacks binds to the delegates. It must be
        /// non-null before that method runs.
        /// </summary>
        private SteamNetwork steamNetwork;

        /*
	 * SteamAPI core stuff
	 * */

        [DllImport(steamdllpath)]
        public static extern bool SteamAPI_Init();

        [DllImport(dllpath)]
        internal static extern int init();

        /// <summary>
        /// Called by Dispose only after unregisterAllCallbacks, so the wrapper is released once no
        /// managed callback remains registered with it.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern void dispose();

        [DllImport(steamdllpath)]
        public static extern void SteamAPI_Shutdown();

        [DllImport(steamdllpath)]
        internal static extern void SteamGameServer_Shutdown();

        /// <summary>
        /// Steam delivers client callbacks on whichever thread calls this, so any handler fired
        /// from it runs on that thread, synchronously within the call.
        /// </summary>
        [DllImport(steamdllpath)]
        internal static extern void SteamAPI_RunCallbacks();

        /// <summary>
        /// Game-server counterpart of SteamAPI_RunCallbacks, dispatching callbacks for the
        /// game-server interface.
        /// </summary>
        [DllImport(steamdllpath)]
        internal static extern void SteamGameServer_RunCallbacks();

        [DllImport(steamdllpath)]
        internal static extern ulong SteamGameServer_GetSteamID();

        [DllImport(dllpath)]
        public static extern ulong getUserSteamID();

        /// <summary>
        /// Boolean returns and parameters in these imports use the default marshalling, a 4-byte
        /// value where any nonzero value reads as true.
        /// </summary>
        [DllImport(dllpath)]
        public static extern bool SteamBIsSubscribed();

        [DllImport(dllpath)]
        public static extern bool SteamBLoggedOn();

        /*
	 * Lobby stuff
	 * */
        [DllImport(dllpath)]
        internal static extern void lobbyCreate(int maxMembers);

        [DllImport(dllpath)]
        internal static extern void lobbyRequest();

        [DllImport(dllpath)]
        internal static extern int lobbyGetMemberCount(ulong lobbyID);

        [DllImport(dllpath)]
        internal static extern ulong lobbyGetMemberByIndex(ulong lobbyID, int userIndex);

        [DllImport(dllpath)]
        internal static extern void lobbyJoin(ulong lobbyID);

        [DllImport(dllpath)]
        internal static extern void lobbyLeave(ulong lobbyID);

        /// <summary>
        /// String parameters without a CharSet are marshalled as ANSI by default, while
        /// lobbyGetDataByIndex decodes what it reads back as UTF-8.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern void addRequestLobbyListFilter(string key, string value);

        /// <summary>
        /// comparisonType takes an ELobbyComparison value cast to int, from -2 to 2.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern void addRequestLobbyListNumericalFilter(string key, int value, int comparisonType);

        [DllImport(dllpath)]
        internal static extern void addRequestLobbyListNearValueFilter(string key, int value);

        [DllImport(dllpath)]
        internal static extern int lobbyGetDataCount(ulong lobbyID);

        /// <summary>
        /// Native code writes into caller-owned arrays and gets each array's length, so it knows
        /// how far it may write. The public entry point is the lobbyGetDataByIndex wrapper further
        /// down.
        /// </summary>
        [DllImport(dllpath, EntryPoint = "lobbyGetDataByIndex")]
        private static extern bool internalLobbyGetDataByIndex(ulong lobbyID, int index, byte[] key, int keySize, byte[] value, int valueSize);

        /// <summary>
        /// Returns a native string pointer that lobbyGetData converts. The pointer is never freed
        /// on the managed side.
        /// </summary>
        [DllImport(dllpath, EntryPoint = "lobbyGetData")]
        private static extern IntPtr internalLobbyGetData(ulong lobbyID, string key);

        [DllImport(dllpath)]
        internal static extern void lobbySetData(ulong lobbyID, string key, string value);

        [DllImport(dllpath)]
        internal static extern void lobbyRequestData(ulong lobbyID);

        /// <summary>
        /// Raw pointer form, converted by getPersonaName.
        /// </summary>
        [DllImport(dllpath, EntryPoint = "getPersonaName")]
        private static extern IntPtr internalGetPersonaName();

        [DllImport(dllpath)]
        internal static extern void setPersonaName(string name);

        [DllImport(dllpath, EntryPoint = "getFriendPersonaName")]
        private static extern IntPtr internalGetFriendPersonaName(ulong steamID);

        /*
	 * Connection related stuff
	 * */
        [DllImport(dllpath)]
        internal static extern int steamGameServer_Init(ushort port, ushort gamePort, ushort spectatorPort, ushort queryPort, ushort serverMode, string gameDir, string versionString);

        /// <summary>
        /// Returns a uint handle for a listening socket, which destroyListenSocket takes.
        /// OnSocketStatusCallback also reports a listenSocket handle of the same type.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern uint createListenSocket(int virtualP2PPort, uint ip, ushort port, bool allowUseOfPacketRelay);

        /// <summary>
        /// Connection sockets from this and the next two functions are uint handles, the type taken
        /// by sendDataOnSocket, retrieveDataFromSocket, destroySocket and terminateGameConnection.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern uint createConnectionSocket(uint ip, ushort port, int timeOutSec);

        /// <summary>
        /// The only IntPtr server value delivered in this file is steamGameServerPtr from
        /// OnServerRespondedCallback.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern uint createConnectionSocketWithIntPtr(IntPtr steamGameServer, int timeOutSec);

        [DllImport(dllpath)]
        internal static extern uint createP2PConnectionSocket(ulong steamIDTarget, int virtualP2PPort, int timeOutSec, bool allowUseOfPacketRelay);

        /*
	 * Server Browser stuff
	 * */
        [DllImport(dllpath)]
        internal static extern void filterClear();

        [DllImport(dllpath)]
        internal static extern void filterAdd(string key, string value);

        [DllImport(dllpath)]
        internal static extern void requestLANServerList();

        /// <summary>
        /// serverIndex has the same int form as the index reported by OnServerRespondedCallback and
        /// OnServerFailedToRespondCallback.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern void refreshServer(int serverIndex);

        /// <summary>
        /// Takes the same IntPtr kind as createConnectionSocketWithIntPtr and playerDetails.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern int pingServer(IntPtr steamGameServer);

        [DllImport(dllpath)]
        internal static extern int playerDetails(IntPtr steamGameServer);

        /*
	 * Server specific stuff
	 * */
        [DllImport(dllpath)]
        internal static extern void setBasicServerData(ushort protocolVersion, bool dedicatedServer, string regionName, string productName, ushort maxReportedClients, bool passwordProtected, string gameDescription);

        [DllImport(dllpath)]
        internal static extern void updateServerStatus(int playersCount, int playersMax, int botPlayers, string serverName, string spectatorServerName, string mapName);

        [DllImport(dllpath)]
        internal static extern void clearAllKeyValues();

        [DllImport(dllpath)]
        internal static extern void setKeyValue(string key, string value);

        [DllImport(dllpath)]
        internal static extern void setGameType(string gameType);

        [DllImport(dllpath)]
        internal static extern bool updateUserData(ulong steamIDUser, string playerName, uint score);

        /*
	 * Packet handling stuff
	 * */
        [DllImport(dllpath)]
        internal static extern bool sendDataOnSocket(uint socket, byte[] data, uint len, bool reliable);

        /// <summary>
        /// Native code gets only the array pointer and len, not the array length, so len must not
        /// exceed data.Length. The same holds for sendDataOnSocket, sendP2PPacket and
        /// readP2PPacket.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern int retrieveDataFromSocket(uint socket, byte[] data, uint len);

        [DllImport(dllpath)]
        internal static extern bool destroySocket(uint socket, bool notifyRemoteEnd);

        [DllImport(dllpath)]
        internal static extern bool destroyListenSocket(uint listenSocket, bool notifyRemoteEnd);

        /// <summary>
        /// eP2PSendType takes an EP2PSend value cast to int, for example 2 for a reliable send.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern bool sendP2PPacket(ulong remoteSteamID, byte[] data, uint len, int eP2PSendType);

        [DllImport(dllpath)]
        internal static extern uint isP2PPacketAvailable();

        /// <summary>
        /// The sender's Steam ID comes back through the out parameter, and the uint return is the
        /// native result of the read.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern uint readP2PPacket(byte[] data, uint len, out ulong senderSteamID);

        [DllImport(dllpath)]
        internal static extern bool acceptP2PSessionWithUser(ulong remoteSteamID);

        [DllImport(dllpath)]
        internal static extern bool closeP2PSessionWithUser(ulong remoteSteamID);

        /*
	 * Authentication stuff
	 * */
        [DllImport(dllpath)]
        internal static extern int initiateGameConnection(byte[] token, int len, ulong steamIDGameServer, uint socket, bool vac);

        /// <summary>
        /// Fills steamID through the out parameter, and the bool reports the native outcome.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern bool sendUserConnectAndAuthenticate(byte[] token, int len, out ulong steamID, uint socket);

        [DllImport(dllpath)]
        internal static extern void terminateGameConnection(uint socket);

        [DllImport(dllpath)]
        internal static extern void endAuthSession(ulong steamID);

        [DllImport(dllpath)]
        internal static extern void sendUserDisconnect(ulong steamID);

        [DllImport(dllpath)]
        internal static extern void cancelAuthTicket();

        /*
	 * Callback stuff below.
	 * */

        internal delegate void OnLobbyCreatedCallback(uint ioError, uint result, ulong lobbyID);

        /// <summary>
        /// Each register function receives a delegate that the runtime turns into a native function
        /// pointer. That pointer is valid only while the delegate object is alive, which is why
        /// registerAllCallbacks keeps it in a field.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern void registerOnLobbyCreated(OnLobbyCreatedCallback callbackFunc);

        internal delegate void OnLobbyEnteredCallback(uint ioError, uint result, ulong lobbyID);

        [DllImport(dllpath)]
        internal static extern void registerOnLobbyEntered(OnLobbyEnteredCallback callbackFunc);

        /// <summary>
        /// ioError is a bool here, while the lobby created and entered callbacks carry it as a
        /// uint.
        /// </summary>
        internal delegate void OnLobbyMatchListCallback(bool ioError, uint lobbyCount);

        [DllImport(dllpath)]
        internal static extern void registerOnLobbyMatchList(OnLobbyMatchListCallback callbackFunc);

        internal delegate void OnLobbyAddMatchCallback(uint serverIndex, ulong lobbyID);

        [DllImport(dllpath)]
        internal static extern void registerOnLobbyAddMatch(OnLobbyAddMatchCallback callbackFunc);

        internal delegate void OnLobbyDataUpdatedCallback(ulong lobbyID, ulong memberID);

        [DllImport(dllpath)]
        internal static extern void registerOnLobbyDataUpdated(OnLobbyDataUpdatedCallback callbackFunc);

        /// <summary>
        /// Values are single bits, so one change report can combine several. For example, a
        /// personaChange of 0x41 means Name (1) and Avatar (0x40) changed together.
        /// </summary>
        [Flags]
        public enum EPersonaChange : uint // Used solely for the OnPersonaStateChange callback.
        {
            k_EPersonaChangeName = 1,
            k_EPersonaChangeStatus = 2,
            k_EPersonaChangeComeOnline = 4,
            k_EPersonaChangeGoneOffline = 8,
            k_EPersonaChangeGamePlayed = 0x10,
            k_EPersonaChangeGameServer = 0x20,
            k_EPersonaChangeAvatar = 0x40,
            k_EPersonaChangeJoinedSource = 0x80,
            k_EPersonaChangeLeftSource = 0x100,
            k_EPersonaChangeRelationshipChanged = 0x200,
            k_EPersonaChangeNameFirstSet = 0x400,
        }

        /// <summary>
        /// personaChange arrives as a plain uint, so it has to be cast to EPersonaChange before
        /// flag tests.
        /// </summary>
        internal delegate void OnPersonaStateChangeCallback(ulong steamID, uint personaChange);

        [DllImport(dllpath)]
        internal static extern void registerOnPersonaStateChange(OnPersonaStateChangeCallback callbackFunc);

        internal delegate void OnSteamServersConnectedCallback();

        [DllImport(dllpath)]
        internal static extern void registerOnSteamServersConnected(OnSteamServersConnectedCallback callbackFunc);

        /// <summary>
        /// The value 4 is not defined here, so casting an incoming 4 gives an unnamed enum value.
        /// </summary>
        internal enum SteamEResult
        {
            k_EResultOK = 1,            // success
            k_EResultFail = 2,          // generic failure 
            k_EResultNoConnection = 3,          // no/failed network connection
            k_EResultInvalidPassword = 5,       // password/ticket is invalid
            k_EResultLoggedInElsewhere = 6,     // same user logged in elsewhere
            k_EResultInvalidProtocolVer = 7,        // protocol version is incorrect
            k_EResultInvalidParam = 8,          // a parameter is incorrect
            k_EResultFileNotFound = 9,          // file was not found
            k_EResultBusy = 10,         // called method busy - action not taken
            k_EResultInvalidState = 11,         // called object was in an invalid state
            k_EResultInvalidName = 12,          // name is invalid
            k_EResultInvalidEmail = 13,         // email is invalid
            k_EResultDuplicateName = 14,        // name is not unique
            k_EResultAccessDenied = 15,         // access is denied
            k_EResultTimeout = 16,          // operation timed out
            k_EResultBanned = 17,           // VAC2 banned
            k_EResultAccountNotFound = 18,      // account not found
            k_EResultInvalidSteamID = 19,       // steamID is invalid
            k_EResultServiceUnavailable = 20,       // The requested service is currently unavailable
            k_EResultNotLoggedOn = 21,          // The user is not logged on
            k_EResultPending = 22,          // Request is pending (may be in process, or waiting on third party)
            k_EResultEncryptionFailure = 23,        // Encryption or Decryption failed
            k_EResultInsufficientPrivilege = 24,    // Insufficient privilege
            k_EResultLimitExceeded = 25,        // Too much of a good thing
            k_EResultRevoked = 26,          // Access has been revoked (used for revoked guest passes)
            k_EResultExpired = 27,          // License/Guest pass the user is trying to access is expired
            k_EResultAlreadyRedeemed = 28,      // Guest pass has already been redeemed by account, cannot be used again
            k_EResultDuplicateRequest = 29,     // The request is a duplicate and the action has already occurred in the past, ignored this time
            k_EResultAlreadyOwned = 30,         // All the games in this guest pass redemption request are already owned by the user
            k_EResultIPNotFound = 31,           // IP address not found
            k_EResultPersistFailed = 32,        // failed to write change to the data store
            k_EResultLockingFailed = 33,        // failed to acquire access lock for this operation
            k_EResultLogonSessionReplaced = 34,
            k_EResultConnectFailed = 35,
            k_EResultHandshakeFailed = 36,
            k_EResultIOFailure = 37,
            k_EResultRemoteDisconnect = 38,
            k_EResultShoppingCartNotFound = 39,     // failed to find the shopping cart requested
            k_EResultBlocked = 40,          // a user didn't allow it
            k_EResultIgnored = 41,          // target is ignoring sender
            k_EResultNoMatch = 42,          // nothing matching the request found
            k_EResultAccountDisabled = 43,
            k_EResultServiceReadOnly = 44,      // this service is not accepting content changes right now
        }

        /// <summary>
        /// result arrives as an int, so comparing it with SteamEResult needs a cast.
        /// </summary>
        internal delegate void OnSteamServersDisconnectedCallback(int result);

        [DllImport(dllpath)]
        internal static extern void registerOnSteamServersDisconnected(OnSteamServersDisconnectedCallback callbackFunc);

        internal delegate void OnPolicyResponseCallback(int secure);

        [DllImport(dllpath)]
        internal static extern void registerOnPolicyResponse(OnPolicyResponseCallback callbackFunc);

        internal delegate void OnGSClientApproveCallback(ulong steamID);

        [DllImport(dllpath)]
        internal static extern void registerOnGSClientApprove(OnGSClientApproveCallback callbackFunc);

        /// <summary>
        /// The deny and kick callbacks below pass denyReason as an int, which maps onto these
        /// values by cast.
        /// </summary>
        public enum EDenyReason
        {
            k_EDenyInvalid = 0,
            k_EDenyInvalidVersion = 1,
            k_EDenyGeneric = 2,
            k_EDenyNotLoggedOn = 3,
            k_EDenyNoLicense = 4,
            k_EDenyCheater = 5,
            k_EDenyLoggedInElseWhere = 6,
            k_EDenyUnknownText = 7,
            k_EDenyIncompatibleAnticheat = 8,
            k_EDenyMemoryCorruption = 9,
            k_EDenyIncompatibleSoftware = 10,
            k_EDenySteamConnectionLost = 11,
            k_EDenySteamConnectionError = 12,
            k_EDenySteamResponseTimedOut = 13,
            k_EDenySteamValidationStalled = 14,
            k_EDenySteamOwnerLeftGuestUser = 15,
        }

        internal delegate void OnGSClientDenyCallback(ulong steamID, int denyReason);

        [DllImport(dllpath)]
        internal static extern void registerOnGSClientDeny(OnGSClientDenyCallback callbackFunc);

        internal delegate void OnGSClientKickCallback(ulong steamID, int denyReason);

        [DllImport(dllpath)]
        internal static extern void registerOnGSClientKick(OnGSClientKickCallback callbackFunc);


        /// <summary>
        /// Values fall into groups: 0 and 1 for invalid and connected, 10 to 15 while a connection
        /// is being set up, and 21 to 25 for the disconnect and failure states.
        /// </summary>
        internal enum ESNetSocketState
        {
            k_ESNetSocketStateInvalid = 0,						// bad socket handle
            k_ESNetSocketStateConnected = 1,					// connection is working

            k_ESNetSocketStateInitiated = 10,					// we're setting up the connection (client side, we don't know the remote's peer type yet).
            k_ESNetSocketStateLocalCandidatesFound = 11,			// we've got our local candidates, at this point, all our candidate addresses are updated
            k_ESNetSocketStateReceivedRemoteCandidates = 12,		// we've got the remote's candidates, at this point, we're ready to send connection attempts
            k_ESNetSocketStateChallengeHandshake = 15,			// we've sent a connect request/online password authentication

            k_ESNetSocketStateDisconnecting = 21,				// the application initiated the disconnect, but we haven't been able to tell the peer yet
            k_ESNetSocketStateLocalDisconnect = 22,				// the application has closed the connection
            k_ESNetSocketStateTimeoutDuringConnect = 23,			// some other peer has disconnected us
            k_ESNetSocketStateRemoteEndDisconnected = 24,		// the application at the other end has called disconnect, we're in a linger state
            k_ESNetSocketStateConnectionBroken = 25,				// the connection has failed
        }

        /// <summary>
        /// sNetSocketState is an int holding an ESNetSocketState value, reported together with both
        /// socket handles and the peer's Steam ID.
        /// </summary>
        internal delegate void OnSocketStatusCallback(uint socket, uint listenSocket, ulong steamID, int sNetSocketState);

        [DllImport(dllpath)]
        internal static extern void registerOnSocketStatus(OnSocketStatusCallback callbackFunc);

        /// <summary>
        /// The name, directory, map and description arrive as raw pointers, not marshalled strings,
        /// so the receiving handler has to convert them itself. The remaining fields are plain
        /// ints.
        /// </summary>
        internal delegate void OnServerRespondedCallback(int serverIndex, IntPtr steamGameServerPtr, IntPtr serverName, IntPtr gameDir, IntPtr mapName, IntPtr serverDescription, int appID, int playerCount, int playerMax, int password, int vac, int ping);

        [DllImport(dllpath)]
        internal static extern void registerOnServerResponded(OnServerRespondedCallback callbackFunc);

        internal delegate void OnServerFailedToRespondCallback(int serverIndex);

        [DllImport(dllpath)]
        internal static extern void registerOnServerFailedToRespond(OnServerFailedToRespondCallback callbackFunc);

        /// <summary>
        /// OnRefreshCompleteCallback reports its result as an int, which can be compared with these
        /// values by cast.
        /// </summary>
        internal enum EMatchMakingServerResponse
        {
            eOnServerResponded = 0,
            eOnServerFailedToRespond = 1,
            eNoServersListedOnMasterServer = 2, // for the Internet query type, returned in response callback if no servers of this type match
        }

        internal delegate void OnRefreshCompleteCallback(int result);

        [DllImport(dllpath)]
        internal static extern void registerOnRefreshComplete(OnRefreshCompleteCallback callbackFunc);

        /// <summary>
        /// The wrapper's debug text arrives as a raw pointer, unlike OnSteamDebugCallback, whose
        /// string the runtime marshals automatically.
        /// </summary>
        internal delegate void OnSteamWrapperDebugCallback(IntPtr s);

        [DllImport(dllpath)]
        internal static extern void registerOnSteamWrapperDebug(OnSteamWrapperDebugCallback callbackFunc);

        internal delegate void OnSteamDebugCallback(int nSeverity, string debugText);

        [DllImport(dllpath)]
        internal static extern void registerOnSteamDebug(OnSteamDebugCallback callbackFunc);

        /// <summary>
        /// The player name arrives as a raw pointer that the handler must convert.
        /// </summary>
        internal delegate void OnAddPlayerToListCallback(IntPtr pname, int score, float timePlayed);

        [DllImport(dllpath)]
        internal static extern void registerOnAddPlayerToList(OnAddPlayerToListCallback callbackFunc);

        internal delegate void OnPlayersFailedToRespondCallback();

        [DllImport(dllpath)]
        internal static extern void registerOnPlayersFailedToRespond(OnPlayersFailedToRespondCallback callbackFunc);

        internal delegate void OnPlayersRefreshCompleteCallback();

        [DllImport(dllpath)]
        internal static extern void registerOnPlayersRefreshComplete(OnPlayersRefreshCompleteCallback callbackFunc);

        internal delegate void OnP2PSessionRequestCallback(ulong remoteSteamID);

        [DllImport(dllpath)]
        internal static extern void registerOnP2PSessionRequest(OnP2PSessionRequestCallback callbackFunc);

        /// <summary>
        /// errorCode in OnP2PSessionConnectFailCallback is a uint, so matching it against these
        /// values needs a cast.
        /// </summary>
        internal enum EP2PSessionError
        {
            k_EP2PSessionErrorNone = 0,
            k_EP2PSessionErrorNotRunningApp = 1,
            k_EP2PSessionErrorNoRightsToApp = 2,
            k_EP2PSessionErrorDestinationNotLoggedIn = 3,
            k_EP2PSessionErrorTimeout = 4
        }

        internal delegate void OnP2PSessionConnectFailCallback(ulong remoteSteamID, uint errorCode);

        [DllImport(dllpath)]
        internal static extern void registerOnP2PSessionConnectFail(OnP2PSessionConnectFailCallback callbackFunc);

        public enum EP2PSend
        {
            k_EP2PSendUnreliable = 0,           // Basic UDP send.  Packets can be arbitrarily large.  No buffering, packets larger than the MTU are fragmented and buffered.  The entire packet will be dropped if any fragment is dropped.
            k_EP2PSendUnreliableNoDelay = 1,    // As above, but doesn't buffer when sending packets larger than the MTU.  Packet will be immediately dropped if > MTU.
            k_EP2PSendReliable = 2,         // Reliable message send. Can send up to 1MB of data in a single message. Does fragmentation/re-assembly of messages. 
            k_EP2PSendReliableWithBuffering = 3,	// As above but buffers
        }

        /// <summary>
        /// Dispose calls this first, before any delegate field is cleared.
        /// </summary>
        [DllImport(dllpath)]
        internal static extern void unregisterAllCallbacks();

        /// <summary>
        /// Copies one lobby key/value pair into two fixed 256-byte buffers and turns each into a
        /// string. The strings are built whatever the native call returns, and the bool result is
        /// passed back unchanged.
        /// </summary>
        internal static bool lobbyGetDataByIndex(ulong lobbyID, int index, out string key, out string value)
        {
            // New arrays are zero-filled, so if the native call leaves a buffer untouched its
            // first byte is zero and the resulting string is empty.
            byte[] keyBytes = new byte[256];
            byte[] valueBytes = new byte[256];

            bool ret = internalLobbyGetDataByIndex(lobbyID, index, keyBytes, keyBytes.Length, valueBytes, valueBytes.Length);

            int len = 0;
            // Finds the first zero byte, which ends the C string. The scan assumes a zero byte
            // inside the 256 bytes. For example, the bytes 6D 61 70 00 give len 3.
            while (keyBytes[len] != 0)
                ++len;

            // Only the bytes before the terminator are decoded as UTF-8, so the 3 bytes from the
            // example become "map".
            key = Encoding.UTF8.GetString(keyBytes, 0, len);

            len = 0;
            while (valueBytes[len] != 0)
                ++len;

            value = Encoding.UTF8.GetString(valueBytes, 0, len);

            keyBytes = null;
            valueBytes = null;

            return ret;
        }

        /// <summary>
        /// Builds a dictionary of every lobby data entry by index, from 0 to lobbyGetDataCount
        /// minus one. A count of zero or less returns an empty dictionary.
        /// </summary>
        internal static Dictionary<string, string> lobbyGetAllData(ulong lobbyID)
        {
            Dictionary<string, string> info = new Dictionary<string, string>();

            int count = lobbyGetDataCount(lobbyID);
            for (int i = 0; i < count; ++i)
            {
                string key;
                string value;

                // Entries for which the native call reports false are left out, so the dictionary
                // can hold fewer pairs than count.
                if (lobbyGetDataByIndex(lobbyID, i, out key, out value))
                {
                    // Dictionary.Add throws ArgumentException if the same key comes back for two
                    // indices.
                    info.Add(key, value);
                }
            }

            return info;
        }

        internal static string lobbyGetData(ulong lobbyID, string key)
        {
            // Marshal.PtrToStringAnsi copies the native text into a managed string and returns
            // null for a zero pointer. The native memory stays with the library.
            return Marshal.PtrToStringAnsi(internalLobbyGetData(lobbyID, key));
        }

        /// <summary>
        /// Converts the wrapper's name pointer with the same ANSI conversion used by lobbyGetData.
        /// </summary>
        public static string getPersonaName()
        {
            IntPtr ptr = internalGetPersonaName();
            return Marshal.PtrToStringAnsi(ptr);
        }
        /// <summary>
        /// Works the same as getPersonaName, for the given Steam ID.
        /// </summary>
        internal static string getFriendPersonaName(ulong steamID)
        {
            IntPtr ptr = internalGetFriendPersonaName(steamID);
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        /// steamGameServer_Init takes serverMode as a ushort, so one of these values is passed by
        /// cast, for example 2 for authentication without VAC.
        /// </summary>
        internal enum EServerMode
        {
            eServerModeInvalid = 0,         // DO NOT USE
            eServerModeNoAuthentication = 1,            // Don't authenticate user logins and don't list on the server list
            eServerModeAuthentication = 2,          // Authenticate users, list on the server list, don't run VAC on clients that connect
            eServerModeAuthenticationAndSecure = 3,     // Authenticate users, list on the server list and VAC protect clients
        }

        /// <summary>
        /// These values are passed to addRequestLobbyListNumericalFilter as its int comparisonType.
        /// </summary>
        internal enum ELobbyComparison
        {
            k_ELobbyComparisonEqualToOrLessThan = -2,
            k_ELobbyComparisonLessThan = -1,
            k_ELobbyComparisonEqual = 0,
            k_ELobbyComparisonGreaterThan = 1,
            k_ELobbyComparisonEqualToOrGreaterThan = 2,
        }

        internal enum ESNetSocketConnectionType
        {
            k_ESNetSocketConnectionTypeNotConnected = 0,
            k_ESNetSocketConnectionTypeUDP = 1,
            k_ESNetSocketConnectionTypeUDPRelay = 2
        }

        /// <summary>
        /// Only stores the handler target. No native call or callback registration happens until
        /// registerAllCallbacks.
        /// </summary>
        internal SteamDLLWrapper(SteamNetwork sn)
        {
            steamNetwork = sn;
        }

        /// <summary>
        /// The order matters. Native registrations are removed and the wrapper is released before
        /// the delegate fields are cleared, so no delegate can be collected while native code still
        /// holds its pointer.
        /// </summary>
        internal void Dispose()
        {
            unregisterAllCallbacks();
            dispose();

            // Clearing the fields drops the last managed references, which leaves the delegates
            // free for garbage collection.
            onSteamWrapperDebug = null;
            onLobbyCreated = null;
            onLobbyEntered = null;
            onLobbyMatchList = null;
            onLobbyAddMatch = null;
            onLobbyDataUpdated = null;
            onPersonaStateChange = null;
            onSteamServersConnected = null;
            onSteamServersDisconnected = null;
            onPolicyResponse = null;
            onGSClientApprove = null;
            onGSClientDeny = null;
            onGSClientKick = null;
            onSocketStatus = null;
            onServerResponded = null;
            onServerFailedToRespond = null;
            onRefreshComplete = null;
            onSteamDebug = null;
            onAddPlayerToList = null;
            onPlayersFailedToRespond = null;
            onPlayersRefreshComplete = null;
            onP2PSessionRequest = null;
            onP2PSessionConnectFail = null;
        }
        /// <summary>
        /// For each native event, creates a delegate bound to the matching SteamNetwork method,
        /// stores it in its field, then registers it. Storing comes first so the field holds the
        /// same instance native code uses.
        /// </summary>
        internal void registerAllCallbacks()
        {
            // The wrapper debug callback is registered first, and Dispose clears it first.
            onSteamWrapperDebug = new OnSteamWrapperDebugCallback(steamNetwork.OnSteamWrapperDebug);
            registerOnSteamWrapperDebug(onSteamWrapperDebug);

            onLobbyCreated = new OnLobbyCreatedCallback(steamNetwork.OnLobbyCreated);
            registerOnLobbyCreated(onLobbyCreated);

            onLobbyEntered = new OnLobbyEnteredCallback(steamNetwork.OnLobbyEntered);
            registerOnLobbyEntered(onLobbyEntered);

            onLobbyMatchList = new OnLobbyMatchListCallback(steamNetwork.OnLobbyMatchList);
            registerOnLobbyMatchList(onLobbyMatchList);

            onLobbyAddMatch = new OnLobbyAddMatchCallback(steamNetwork.OnLobbyAddMatch);
            registerOnLobbyAddMatch(onLobbyAddMatch);

            onLobbyDataUpdated = new OnLobbyDataUpdatedCallback(steamNetwork.OnLobbyDataUpdated);
            registerOnLobbyDataUpdated(onLobbyDataUpdated);

            onPersonaStateChange = new OnPersonaStateChangeCallback(steamNetwork.OnPersonaStateChange);
            registerOnPersonaStateChange(onPersonaStateChange);

            onSteamServersConnected = new OnSteamServersConnectedCallback(steamNetwork.OnSteamServersConnected);
            registerOnSteamServersConnected(onSteamServersConnected);

            onSteamServersDisconnected = new OnSteamServersDisconnectedCallback(steamNetwork.OnSteamServersDisconnected);
            registerOnSteamServersDisconnected(onSteamServersDisconnected);

            onPolicyResponse = new OnPolicyResponseCallback(steamNetwork.OnPolicyResponse);
            registerOnPolicyResponse(onPolicyResponse);

            onGSClientApprove = new OnGSClientApproveCallback(steamNetwork.OnGSClientApprove);
            registerOnGSClientApprove(onGSClientApprove);

            onGSClientDeny = new OnGSClientDenyCallback(steamNetwork.OnGSClientDeny);
            registerOnGSClientDeny(onGSClientDeny);

            onGSClientKick = new OnGSClientKickCallback(steamNetwork.OnGSClientKick);
            registerOnGSClientKick(onGSClientKick);

            onSocketStatus = new OnSocketStatusCallback(steamNetwork.OnSocketStatus);
            registerOnSocketStatus(onSocketStatus);

            onServerResponded = new OnServerRespondedCallback(steamNetwork.OnServerResponded);
            registerOnServerResponded(onServerResponded);

            onServerFailedToRespond = new OnServerFailedToRespondCallback(steamNetwork.OnServerFailedToRespond);
            registerOnServerFailedToRespond(onServerFailedToRespond);

            onRefreshComplete = new OnRefreshCompleteCallback(steamNetwork.OnRefreshComplete);
            registerOnRefreshComplete(onRefreshComplete);

            onSteamDebug = new OnSteamDebugCallback(steamNetwork.OnSteamDebug);
            registerOnSteamDebug(onSteamDebug);

            onAddPlayerToList = new OnAddPlayerToListCallback(steamNetwork.OnAddPlayerToList);
            registerOnAddPlayerToList(onAddPlayerToList);

            onPlayersFailedToRespond = new OnPlayersFailedToRespondCallback(steamNetwork.OnPlayersFailedToRespond);
            registerOnPlayersFailedToRespond(onPlayersFailedToRespond);

            onPlayersRefreshComplete = new OnPlayersRefreshCompleteCallback(steamNetwork.OnPlayersRefreshComplete);
            registerOnPlayersRefreshComplete(onPlayersRefreshComplete);

            onP2PSessionRequest = new OnP2PSessionRequestCallback(steamNetwork.OnP2PSessionRequest);
            registerOnP2PSessionRequest(onP2PSessionRequest);

            onP2PSessionConnectFail = new OnP2PSessionConnectFailCallback(steamNetwork.OnP2PSessionConnectFail);
            registerOnP2PSessionConnectFail(onP2PSessionConnectFail);
        }
    }
}
