/*
 * Runs one UDP game client as a step-by-step state machine. Start launches a worker thread whose
 * loop calls ProcessCurrentMode once per tick, and each call performs the step for the current
 * Eds3ClientMode: it either sends a request datagram to the server or blocks for the reply and
 * decodes it. The usual sequence asks for a dungeon seed, then a spawn id (estimating a clock
 * offset from both round trips), then repeatedly publishes serialized game objects and reads the
 * objects the server returns; after SafeStop, the safeclose command or the mock message limit, it
 * sends a drop-client request and calls Stop. The socket and endpoints pass between threads
 * through the anc* fields, which are written and read only under lock(this). When a
 * HandleEds3ClientComm is attached, the mode change after each reply is left to that handler; when
 * no HandleGameObjectManager is attached, objects come from the MockGenDungeon built in mock mode.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.elbedex.Eds3.unity;
using com.elbedex.Eds3.mock;

namespace com.elbedex.Eds3
{
    /// <summary>
    /// Every static field below is shared by all instances, so changing a flag such as MOCK_MODE_ON
    /// or OBJ_SER_MODE changes the behaviour of every client in the process at once, including
    /// clients that are already running.
    /// </summary>
    public class Eds3Client
    {
        /// <summary>
        /// When true, ProcessCurrentMode sleeps a random 1 to 3000 ms before each step, the
        /// spawn-id reply builds a MockGenDungeon, and RESTING adjusts the mock objects and
        /// switches to drop-client once MAX_MOCK_MESSAGES_OUT datagrams have been sent.
        /// </summary>
        public static bool MOCK_MODE_ON = true;
        /// <summary>
        /// Read on every tick of the StartWorking loop: false runs ProcessCurrentMode on the worker
        /// thread itself, true starts a new thread for it on each tick and does not wait for it, so
        /// steps may overlap.
        /// </summary>
        public static bool ASYNC_ON = false;
        /// <summary>
        /// Read by PrivateWr: when no HandleDebugOut is attached, log text is written to the
        /// console and to System.Diagnostics.Debug only while this is true; otherwise it is
        /// discarded.
        /// </summary>
        public static bool NOT_UNITY = false;
        /// <summary>
        /// Shared by all instances; in the shown code it only supplies the random delay used in
        /// mock mode.
        /// </summary>
        private static Random rand = new Random((int)DateTime.Now.Ticks);
        /// <summary>
        /// Flag passed to Converter.toByte when outgoing fields are encoded; what it changes about
        /// the bytes is decided inside Converter.
        /// </summary>
        private static bool REVERSE_TO_BYTES = false;
        /// <summary>
        /// Flag passed to the Converter decoding calls for incoming fields; its effect is decided
        /// inside Converter.
        /// </summary>
        private static bool REVERSE_FROM_BYTES = false;
        /// <summary>
        /// Tick delay in milliseconds: the worker loop sleeps this long before each step while
        /// TIMING_MS_ON is set, and sleeps it again on ticks where the client is paused.
        /// </summary>
        public static int TIMING_MS = 80;
        public static bool TIMING_MS_ON = true;
        /// <summary>
        /// Process-wide counter; each constructor increments it and copies the result into
        /// clientId, so the first client created gets id 1, the second 2, and so on.
        /// </summary>
        private static int CLIENT_ID = 0;
        /// <summary>
        /// With consolidation on, wr appends lines to a buffer and passes the buffer on only once
        /// it reaches CONSOLIDATE_LOGS_LEN characters; Stop flushes any remainder through ForceWr.
        /// </summary>
        public static bool CONSOLIDATE_LOGS_ON = true;
        public static int CONSOLIDATE_LOGS_LEN = 128;
        /// <summary>
        /// Limit for consecutive exceptions in ProcessCurrentMode; Stop is called once
        /// globalErrorCount exceeds it, that is on the 26th failure in a row.
        /// </summary>
        public const int MAX_GLOBAL_ERRORS = 25;
        /// <summary>
        /// Limit for consecutive unexpected message ids; the receive steps retry while errorCount
        /// stays below it and call Stop when the increment reaches 25.
        /// </summary>
        public const int MAX_ERRORS = 25;
        /// <summary>
        /// Chooses between the L1 and L2 object-publish exchanges, both right after the spawn id
        /// arrives and each time RESTING picks the next publish.
        /// </summary>
        public static Eds3ClientObjSerMode OBJ_SER_MODE = Eds3ClientObjSerMode.L2;
        /// <summary>
        /// In mock mode RESTING keeps publishing only while totalMsgsOut is below this;
        /// totalMsgsOut counts every datagram sent, including the seed and spawn-id requests.
        /// </summary>
        public const int MAX_MOCK_MESSAGES_OUT = 25;
        /// <summary>
        /// Size in bytes of the buffer allocated for each receive in ProcessCurrentMode.
        /// </summary>
        public const int DEFAULT_IN_BUFFER = 9000;
        /// <summary>
        /// Upper bound for an outgoing publish datagram; the publish steps drop whole trailing
        /// object records so that the packet length stays at or below it.
        /// </summary>
        public const int DEFAULT_OUT_BUFFER = 9000;
        /// <summary>
        /// Send and receive timeout set on the socket in StartWorking. A Receive that gets no
        /// datagram in time throws, and ProcessCurrentMode's catch returns the client to rootMode,
        /// which makes a lost reply lead to the request being sent again.
        /// </summary>
        public static int SO_TIMEOUT_MS = 80;
        /// <summary>
        /// When true, each console and Debug write in PrivateWr is followed by an explicit flush.
        /// </summary>
        public static bool FORCE_FLUSH = false;
        /// <summary>
        /// When true, a valid object-publish reply leaves the mode on the receive step, so the
        /// client keeps reading replies until a SERVER_SEND_SET_MODE_CMD moves it; when false the
        /// client goes back to the publish send step itself (or asks the handler).
        /// </summary>
        public static bool SERVER_DRIVEN_MODE_ON = true;
        /// <summary>
        /// When false, the drop-client step calls Stop right after sending and does not go on to
        /// read the server's drop reply.
        /// </summary>
        public static bool WAIT_FOR_DROP_CLIENT_RESPONSE = false;

        /// <summary>
        /// Returns the clock offset in milliseconds estimated from the seed and spawn-id round
        /// trips; it is 0 until the spawn-id reply is decoded, and the drop and publish requests
        /// subtract it from their timestamps.
        /// </summary>
        public long GetSyncFinalDiff()
        {
            return syncFinalDiff;
        }


        /// <summary>
        /// Each value is one step of the state machine. A SERVER_SEND_SET_MODE_CMD names its target
        /// as a single byte matched against these numbers through vals, so renumbering a value
        /// changes which step a server command selects. Only the seed, spawn-id, drop-client, both
        /// publish pairs, WAITING and RESTING have branches in ProcessCurrentMode; every other
        /// value is passed to HandleProcessModeUnknown.
        /// </summary>
        public enum Eds3ClientMode : int
        {
            CLIENT_SEND_REQUEST_DUNGEN_SEED = 0,
            CLIENT_RECEIVE_REQUESTED_DUNGEN_SEED = 1,
            CLIENT_SEND_REQUEST_SPAWN_ID = 2,
            CLIENT_RECEIVE_REQUESTED_SPAWN_ID = 3,
            IN_LOBBY = 4,
            WAITING = 5,
            PREV_MODE_EMPTY = 6,
            MODE_EMPTY = 7,
            CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1 = 8,
            CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L1 = 9,
            RESTING = 10,
            CLIENT_SEND_REQUEST_DROP_CLIENT = 11,
            CLIENT_RECEIVE_REQUESTED_DROP_CLIENT = 12,
            CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2 = 13,
            CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L2 = 14,
            GENERAL_SEND_REQUEST_1 = 15,
            GENERAL_RECEIVE_REQUESTED_1 = 16,
            GENERAL_SEND_REQUEST_2 = 17,
            GENERAL_RECEIVE_REQUESTED_2 = 18,
            GENERAL_SEND_REQUEST_3 = 19,
            GENERAL_RECEIVE_REQUESTED_3 = 20
        }

        /// <summary>
        /// Selects which publish exchange is used; L2 adds the player position to the request and
        /// lets a reply carry several frames.
        /// </summary>
        public enum Eds3ClientObjSerMode : int
        {
            L1 = 0,
            L2 = 1
        }

        /// <summary>
        /// Received byte and datagram counters, updated after each Receive and printed by the
        /// netstats command.
        /// </summary>
        int totalDataIn = 0;
        int totalMsgsIn = 0;

        /// <summary>
        /// Sent byte and datagram counters, updated in NetworkWriteCallBack just before SendTo;
        /// totalMsgsOut also drives the mock message limit in RESTING.
        /// </summary>
        int totalDataOut = 0;
        int totalMsgsOut = 0;

        /// <summary>
        /// Current step. prevMode holds the step that was left at the last change, and rootMode is
        /// the last send step entered, which is where exceptions return the client; as an enum
        /// field rootMode starts at value 0, the seed request.
        /// </summary>
        private Eds3ClientMode mode;
        private Eds3ClientMode prevMode;
        private Eds3ClientMode rootMode;

        /// <summary>
        /// Handoff slots between threads: the worker loop or an async entry point writes them under
        /// lock(this), and ProcessCurrentMode and the read/write callbacks copy them into locals
        /// under the same lock before using them.
        /// </summary>
        private Socket ancClientSocket; // Async Net Call Session Variables
        private IPEndPoint ancClientEndPoint; // Async Net Call Session Variables
        private EndPoint ancServerEndPoint; // Async Net Call Session Variables
        private int ancLen;  // Async Net Call Session Variables
        private byte[] ancDataOut;  // Async Net Call Session Variables
        private byte[] ancDataIn; // Async Net Call Session Variables
        /// <summary>
        /// Master switch for log output in PrivateWr; when false, text passed to wr is still
        /// buffered but is dropped when flushed.
        /// </summary>
        private bool debugOn = true;
        /// <summary>
        /// Created in StartWorking. NetworkWriteCallBack always sends through this field, while the
        /// receive steps use the socket copied in through ancClientSocket.
        /// </summary>
        private Socket clientSocket = null;
        /// <summary>
        /// Built from host and port in StartWorking and used both as the server endpoint and as the
        /// client endpoint, so the ipIam value shown in log lines is the server address.
        /// </summary>
        private IPEndPoint endPoint = null;
        private EndPoint clientEndPoint = null;
        private EndPoint serverEndPoint = null;
        /// <summary>
        /// -1 until a constructor or SetPort assigns it.
        /// </summary>
        private int port = -1;
        private String host = "";
        private String title = "Eds3Client";
        /// <summary>
        /// Set by Stop. The worker loop breaks on it, and ProcessCurrentMode and both callbacks
        /// return early while it is set.
        /// </summary>
        private bool shuttingDown = false;
        /// <summary>
        /// Sent in every request and logged next to the version string decoded from each reply.
        /// </summary>
        private String version = "0101";
        /// <summary>
        /// Overwritten with the version bytes of each decoded server reply; null until the first
        /// one arrives.
        /// </summary>
        private String serverVersion = null;
        private int inBufferSize = DEFAULT_IN_BUFFER;
        private int outBufferSize = DEFAULT_OUT_BUFFER;
        /// <summary>
        /// Both stay -1 until the matching server reply is decoded.
        /// </summary>
        private int dunGenSeed = -1;
        private int spawnId = -1;
        /// <summary>
        /// Created only when the spawn-id reply arrives in mock mode; it serves as the object
        /// source and manager whenever gomH is null.
        /// </summary>
        private MockGenDungeon mgd = null;
        /// <summary>
        /// Consecutive unexpected message ids, shared by every receive step and reset by any valid
        /// reply.
        /// </summary>
        private int errorCount = 0;
        private int clientId = 0;
        /// <summary>
        /// Optional handler; when set, it decides the mode after each reply instead of the client
        /// calling SetMode itself.
        /// </summary>
        private HandleEds3ClientComm commH = null;
        /// <summary>
        /// One-shot override consumed by the next SetMode call, which then switches to nextMode and
        /// ignores its own argument.
        /// </summary>
        private bool forceNextMode = false;
        private Eds3ClientMode nextMode = Eds3ClientMode.IN_LOBBY;
        private HandleDebugOut debugOut = null;
        /// <summary>
        /// Pending log text while CONSOLIDATE_LOGS_ON is set.
        /// </summary>
        private String consolidatedLogs = "";
        /// <summary>
        /// Set by SafeStop; ProcessCurrentMode then forces the drop-client step unless the client
        /// is already in one of the two drop modes.
        /// </summary>
        private bool startShuttingDown = false;
        /// <summary>
        /// Template wrapper used only for GetTotalLength, the fixed byte size of one serialized
        /// object record. It is created in the constructor from gomH if one is present at that
        /// moment, so a manager attached later through SetHandleGameObjectManager does not change
        /// it.
        /// </summary>
        private GameObjectWrapper gowStatic = null;
        /// <summary>
        /// Timing for the seed exchange: Sent and Recv are local clock readings taken around the
        /// round trip, Tmp is the local receive time minus the server's stamped send time, and Diff
        /// is the combined estimate; the sync2 fields repeat this for the spawn-id exchange.
        /// </summary>
        private long sync1Sent = 0;
        private long sync1Recv = 0;
        private long sync1Diff = 0;
        private long sync1Tmp = 0;
        private long sync2Sent = 0;
        private long sync2Recv = 0;
        private long sync2Diff = 0;
        private long sync2Tmp = 0;
        /// <summary>
        /// Combined clock offset computed after the spawn-id reply from sync1Diff and sync2Diff.
        /// </summary>
        private long syncFinalDiff = 0;
        public int GetPort()
        {
            return port;
        }
        public void SetPort(int p)
        {
            port = p;
        }
        /// <summary>
        /// Leaves the port unchanged when the text does not parse as an Int32; for example "8080"
        /// sets 8080, while "abc" or "" keeps the old value.
        /// </summary>
        public void SetPort(string p)
        {
            int v = -1;
            bool b = Int32.TryParse(p, out v);
            if (b == true)
            {
                port = v;
            }
        }
        /// <summary>
        /// Consecutive exceptions in ProcessCurrentMode; reset only when a step reaches its end
        /// without throwing or returning early.
        /// </summary>
        private int globalErrorCount = 0;
        private HandleGameObjectManager gomH = null;
        /// <summary>
        /// While true, the worker loop sleeps instead of stepping and a step already in progress
        /// returns before touching the socket.
        /// </summary>
        private bool paused = false;
        /// <summary>
        /// Every mode in declaration order, so vals[i] has value i for i from 0 to 20. The set-mode
        /// handling scans it to turn a received byte into a mode; a byte with no matching value
        /// leaves the mode unchanged.
        /// </summary>
        private Eds3ClientMode[] vals = new Eds3ClientMode[]{
                   Eds3ClientMode.CLIENT_SEND_REQUEST_DUNGEN_SEED,
                   Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_DUNGEN_SEED,
                   Eds3ClientMode.CLIENT_SEND_REQUEST_SPAWN_ID,
                   Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_SPAWN_ID,
                   Eds3ClientMode.IN_LOBBY,
                   Eds3ClientMode.WAITING,
                   Eds3ClientMode.PREV_MODE_EMPTY,
                   Eds3ClientMode.MODE_EMPTY,
                   Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1,
                   Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L1,
                   Eds3ClientMode.RESTING,
                   Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT,
                   Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_DROP_CLIENT,
                   Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2,
                   Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L2,
                   Eds3ClientMode.GENERAL_SEND_REQUEST_1,
                   Eds3ClientMode.GENERAL_RECEIVE_REQUESTED_1,
                   Eds3ClientMode.GENERAL_SEND_REQUEST_2,
                   Eds3ClientMode.GENERAL_RECEIVE_REQUESTED_2,
                   Eds3ClientMode.GENERAL_SEND_REQUEST_3,
                   Eds3ClientMode.GENERAL_RECEIVE_REQUESTED_3
                 };
        /// <summary>
        /// Gives the client the next process-wide id and starts it at the seed request with
        /// prevMode set to PREV_MODE_EMPTY; no socket is opened until Start.
        /// </summary>
        public Eds3Client(String Host, int Port)
        {
            PrintEds3ClientModeValues();
            CLIENT_ID++;
            clientId = CLIENT_ID;
            host = Host;
            port = Port;
            mode = Eds3ClientMode.CLIENT_SEND_REQUEST_DUNGEN_SEED;
            prevMode = Eds3ClientMode.PREV_MODE_EMPTY;
            gowStatic = GetEmptyGameObjectWrapper();
            Console.Out.WriteLine(clientId + ": Host:" + host + " Port: " + port + " Title: " + title);
            Console.Out.WriteLine(clientId + ": Version: " + version);
        }
        /// <summary>
        /// Same setup as the two-argument form, with a title that appears in the startup log lines.
        /// </summary>
        public Eds3Client(String Host, int Port, String Title)
        {
            PrintEds3ClientModeValues();
            CLIENT_ID++;
            clientId = CLIENT_ID;
            host = Host;
            port = Port;
            title = Title;
            mode = Eds3ClientMode.CLIENT_SEND_REQUEST_DUNGEN_SEED;
            prevMode = Eds3ClientMode.PREV_MODE_EMPTY;
            gowStatic = GetEmptyGameObjectWrapper();
            Console.Out.WriteLine(clientId + ": Host:" + host + " Port: " + port + " Title: " + title);
            Console.Out.WriteLine(clientId + ": Version: " + version);
        }
        /// <summary>
        /// Calls HandleEds3ClientInit after every field is set, so the handler can already query
        /// the new client; gomH is still null here, so gowStatic is a GameObjectWrapperDefault.
        /// </summary>
        public Eds3Client(String Host, int Port, String Title, HandleEds3ClientComm CommH)
        {
            PrintEds3ClientModeValues();
            CLIENT_ID++;
            clientId = CLIENT_ID;
            host = Host;
            port = Port;
            title = Title;
            commH = CommH;
            mode = Eds3ClientMode.CLIENT_SEND_REQUEST_DUNGEN_SEED;
            prevMode = Eds3ClientMode.PREV_MODE_EMPTY;
            gowStatic = GetEmptyGameObjectWrapper();
            if (commH != null)
            {
                commH.HandleEds3ClientInit(this);
            }
            Console.Out.WriteLine(clientId + ": Host:" + host + " Port: " + port + " Title: " + title);
            Console.Out.WriteLine(clientId + ": Version: " + version);
        }
        /// <summary>
        /// gomH is assigned before gowStatic, so the template record size comes from the manager's
        /// own wrapper type, and HandleEds3ClientInit sees both handlers in place.
        /// </summary>
        public Eds3Client(String Host, int Port, String Title, HandleEds3ClientComm CommH, HandleGameObjectManager GomH)
        {
            PrintEds3ClientModeValues();
            CLIENT_ID++;
            clientId = CLIENT_ID;
            host = Host;
            port = Port;
            title = Title;
            commH = CommH;
            gomH = GomH;
            mode = Eds3ClientMode.CLIENT_SEND_REQUEST_DUNGEN_SEED;
            prevMode = Eds3ClientMode.PREV_MODE_EMPTY;
            gowStatic = GetEmptyGameObjectWrapper();
            if (commH != null)
            {
                commH.HandleEds3ClientInit(this);
            }
            Console.Out.WriteLine(clientId + ": Host:" + host + " Port: " + port + " Title: " + title);
            Console.Out.WriteLine(clientId + ": Version: " + version);

        }
        /// <summary>
        /// Replaces host, the address StartWorking parses into the endpoint that datagrams are sent
        /// to; a change made after Start does not affect the socket that is already running.
        /// </summary>
        public void SetLocalIpAddress(String ip)
        {
          host = ip;
        }
        public bool IsPaused()
        {
            return paused;
        }
        public void SetPaused(bool paused)
        {
            this.paused = paused;
        }
        public bool IsDebugOn()
        { 
            return debugOn; 
        }
        public void SetDebugOn(bool debugOn)
        {
            this.debugOn = debugOn;
        }
        public String GetServerVersion()
        {
            return serverVersion;
        }
        public int GetClientId()
        {
            return clientId;
        }
        public int GetSpawnId()
        {
            return spawnId;
        }
        public int GetDunGenSeed()
        {
            return dunGenSeed;
        }
        public String GetVersion()
        {
            return version;
        }
        public HandleEds3ClientComm GetCommHandler()
        {
            return commH;
        }
        public void SetCommHandler(HandleEds3ClientComm CommH)
        {
            commH = CommH;
        }
        public Eds3ClientMode GetMode()
        {
            return mode;
        }
        /// <summary>
        /// A pending forced mode wins over the argument. Example: after SafeStop, SetMode(WAITING)
        /// moves to CLIENT_SEND_REQUEST_DROP_CLIENT and clears the flag, and the next SetMode call
        /// uses its own argument again. In both cases prevMode receives the mode being left.
        /// </summary>
        public void SetMode(Eds3ClientMode mode)
        {
            if (forceNextMode)
            {
                forceNextMode = false;
                prevMode = this.mode;
                this.mode = nextMode;
            }
            else
            {
                prevMode = this.mode;
                this.mode = mode;
            }
        }
        public HandleDebugOut GetHandleDebugOut()
        {
            return debugOut;
        }
        public void SetHandleDebugOut(HandleDebugOut dOut)
        {
            debugOut = dOut;
        }
        public int GetGlobalErrorCount()
        {
            return globalErrorCount;
        }
        public void SetGlobalErrorCount(int gec)
        {
            globalErrorCount = gec;
        }
        public HandleGameObjectManager GetHandleGameObjectManager()
        {
            return gomH;
        }
        public void SetHandleGameObjectManager(HandleGameObjectManager gomH)
        {
            this.gomH = gomH;
        }
        /// <summary>
        /// Arms the one-shot override read by SetMode; the mode does not change until some step
        /// calls SetMode.
        /// </summary>
        public void SetForceNextMode(Eds3ClientMode nMode)
        {
            forceNextMode = true;
            nextMode = nMode;
        }
        public bool IsShuttingDown()
        {
            return shuttingDown;
        }
        /// <summary>
        /// Logs the index and numeric value of every entry in vals; each constructor calls it while
        /// debugOut is still null.
        /// </summary>
        public void PrintEds3ClientModeValues()
        {
            int len = vals.Length;
            for(int i = 0; i < len; i++)
            {
                wr("Idx: " + i + " Eds3ClientMode Value: " + (int)vals[i]);
            }
        }
        /// <summary>
        /// Uses the attached manager handler when there is one; otherwise it goes to the mock
        /// dungeon, which is created only by the spawn-id reply in mock mode.
        /// </summary>
        public GameObjectManager GetGameObjectManager()
        {
            if (gomH != null)
            {
                return gomH.GetGameObjectManager();
            }
            else
            {
                return mgd.GetGameObjectManager();
            }
        }
        /// <summary>
        /// Used by the L2 publish to read the player's position; a null result makes the sent
        /// position all zeros.
        /// </summary>
        public GameObjectWrapper GetPlayerChar()
        {
            if(gomH != null)
            {
                return gomH.GetPlayerChar();
            }
            else
            {
                return mgd.GetPlayerChar();
            }
        }
        /// <summary>
        /// Factory for empty wrappers, used for gowStatic and for each incoming object before it is
        /// deserialized; without a manager handler it returns a GameObjectWrapperDefault.
        /// </summary>
        public GameObjectWrapper GetEmptyGameObjectWrapper()
        {
            if(gomH != null)
            {
                return gomH.GetEmptyGameObjectWrapper();
            }
            else
            {
                return new GameObjectWrapperDefault();
            }
        }
        /// <summary>
        /// Lowercases and matches by substring, so "show NetStats" prints the counters and a
        /// command containing both words does both. The safeclose word forces the drop-client step
        /// at the next SetMode, but unlike SafeStop it does not set startShuttingDown.
        /// </summary>
        public void ProcessCmd(String cmd)
        {
            wr("client processCmd: " + cmd);

            if(cmd != null)
            {
                cmd = cmd.ToLower();
                if(cmd.IndexOf("netstats") != -1)
                {
                    wr(clientId + ": TotalNetworkDataIn: " + totalDataIn);
                    wr(clientId + ": TotalNetworkMsgsIn: " + totalMsgsIn);
                    wr(clientId + ": TotalNetworkDataOut: " + totalDataOut);
                    wr(clientId + ": TotalNetworkMsgsOut: " + totalMsgsOut);
                }

                if (cmd.IndexOf("safeclose") != -1)
                {
                    forceNextMode = true;
                    nextMode = Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT;
                }
            }
        }
        /// <summary>
        /// With consolidation on, each line gets a newline and is appended; once the buffer holds
        /// 128 or more characters, the whole buffer goes to PrivateWr and is cleared, so short
        /// lines wait in memory until enough text builds up. A null line is treated as empty.
        /// </summary>
        public void wr(String s)
        {
            if(s == null)
            {
                s = "";
            }
            if(CONSOLIDATE_LOGS_ON)
            {
                s += "\n";
                consolidatedLogs += s;
                if (consolidatedLogs.Length >= CONSOLIDATE_LOGS_LEN)
                {
                    PrivateWr(consolidatedLogs);
                    consolidatedLogs = "";
                }
            }
            else
            {
                PrivateWr(s);
            }
        }
        /// <summary>
        /// Output depends first on debugOn and then on debugOut: a handler receives the text
        /// unchanged, and without one the text is written with a Unix-millisecond prefix to both
        /// the console and System.Diagnostics.Debug only when NOT_UNITY is true.
        /// </summary>
        private void PrivateWr(String s)
        {
            if (s == null)
            {
                s = "";
            }
            if (debugOn)
            {
                if(debugOut != null)
                {
                    debugOut.wr(s);

                }
                else
                {
                    if(NOT_UNITY)
                    {
                        Console.Out.WriteLine(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ": " + s);
                        if(FORCE_FLUSH)
                        {
                            Console.Out.Flush();
                        }

                        System.Diagnostics.Debug.WriteLine(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ": " + s);
                        if (FORCE_FLUSH)
                        {
                            System.Diagnostics.Debug.Flush();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Bypasses the consolidation buffer, so the text is output at once; Stop uses it to flush
        /// the pending buffer.
        /// </summary>
        public void ForceWr(String s)
        {
            PrivateWr(s);
        }
        /// <summary>
        /// Writes each element of the array as its own line through wr.
        /// </summary>
        public void PrintStackTrace(String[] st)
        {
            if (st != null)
            {
                int len = st.Length;
                for (int i = 0; i < len; i++)
                {
                    wr(st[i].ToString());
                }
            }
        }
        /// <summary>
        /// Single-string form used by the catch blocks; a null trace is skipped.
        /// </summary>
        private void PrintStackTrace(String st)
        {
            if (st != null)
            {
                wr(st);
            }
        }
        /// <summary>
        /// Returns at once; the connection work runs on a new thread executing StartWorking, and
        /// each call starts another such thread over the same fields.
        /// </summary>
        public void Start()
        {
            wr(clientId + ": Starting: " + title + " Version: " + version);
            ThreadStart tStarter = new ThreadStart(StartWorking);
            Thread tCore = new Thread(tStarter);
            tCore.Start();
        }
        /// <summary>
        /// Sets shuttingDown first, so the worker loop and any step in progress stop at their next
        /// check, then flushes buffered log text and closes the socket with Socket.Close(1), which
        /// waits up to one second for queued data. If Start has not yet created the socket, the
        /// close throws and the exception is only logged.
        /// </summary>
        public void Stop()
        {
            shuttingDown = true;
            if(CONSOLIDATE_LOGS_ON)
            {
                ForceWr(consolidatedLogs);
            }
            try
            {
                clientSocket.Close(1);
            } catch (Exception e)
            {
                wr(e.Message);
                PrintStackTrace(e.StackTrace);
            }
        }
        /// <summary>
        /// Body of the worker thread: creates the socket, clears the stop and pause flags, then
        /// ticks until shuttingDown is set.
        /// </summary>
        public void StartWorking()
        {
            try
            {
                wr(clientId + ": StartWorking");
                // IPAddress.Parse accepts only a literal address; a host name throws here, the
                // outer catch logs it, and the thread ends without entering the loop.
                endPoint = new IPEndPoint(IPAddress.Parse(host), port);
                serverEndPoint = endPoint;

                //Create a client socket
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
                // Receive calls wait at most SO_TIMEOUT_MS before throwing, which turns a missing
                // reply into a retry through the exception path in ProcessCurrentMode.
                clientSocket.SendTimeout = SO_TIMEOUT_MS;
                clientSocket.ReceiveTimeout = SO_TIMEOUT_MS;
                wr(clientId + ": Working on port: " + port + " Local IP: " + endPoint.Address);
                // Cleared here, so calling Start again after Stop runs the loop again with a new
                // socket.
                shuttingDown = false;
                startShuttingDown = false;
                paused = false;


                while (!shuttingDown)
                {
                    try
                    {
                        // The tick sleep comes before the pause check, so a paused client sleeps
                        // twice TIMING_MS per iteration.
                        if (TIMING_MS_ON)
                        {
                            Thread.Sleep(TIMING_MS);
                        }
                        if (paused)
                        {
                            Thread.Sleep(TIMING_MS);
                        }
                        else
                        {
                            if (!ASYNC_ON)
                            {
                                // Copies the socket and endpoints into the handoff fields that
                                // ProcessCurrentMode reads under the same lock on this thread.
                                lock (this)
                                {
                                    ancClientSocket = clientSocket;
                                    ancClientEndPoint = endPoint;
                                    ancServerEndPoint = serverEndPoint;
                                }
                                ProcessCurrentMode();
                            }
                            else
                            {
                                // Each tick starts a new thread and does not wait for it, so with
                                // the mock delay of up to 3000 ms several ProcessCurrentMode calls
                                // can be running at the same time.
                                AsyncProcessCurrentModeCallBack(clientSocket, serverEndPoint, endPoint);
                            }
                        }
                    }
                    catch (Exception f)
                    {
                        // An exception escaping a step is logged unless the client is stopping,
                        // and the client is sent back to rootMode; forceNextMode and nextMode are
                        // set first, and the SetMode call then consumes them.
                        if(!shuttingDown)
                        {
                            wr(f.Message);
                            PrintStackTrace(f.StackTrace);
                        }
                        forceNextMode = true;
                        nextMode = rootMode;
                        SetMode(rootMode);
                    }
                    // Checked again after the step so a Stop made during the step ends the loop
                    // without another sleep.
                    if (shuttingDown)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                if (!shuttingDown)
                {
                    wr(e.Message);
                    PrintStackTrace(e.StackTrace);
                }
            }
        }
        /// <summary>
        /// Runs the worker loop on the caller's thread instead of starting a new one.
        /// </summary>
        public void run()
        {
            StartWorking();
        }
        /// <summary>
        /// Publishes the socket and endpoints to the handoff fields under the lock, then runs
        /// ProcessCurrentMode on a new thread that picks them up.
        /// </summary>
        public void AsyncProcessCurrentModeCallBack(Socket clientSocket, EndPoint serverEndPoint, IPEndPoint clientEndPoint)
        {
            lock(this)
            {
                ancClientSocket = clientSocket;
                ancServerEndPoint = serverEndPoint;
                ancClientEndPoint = clientEndPoint;
            }
            ThreadStart tStarter = new ThreadStart(ProcessCurrentMode);
            Thread tCore = new Thread(tStarter);
            tCore.Start();
        }
        /// <summary>
        /// Performs one step for the current mode and returns. Send steps build a datagram, send it
        /// and set the mode straight to the matching receive step; receive steps block on Receive
        /// for up to SO_TIMEOUT_MS, then handle a set-mode command, the expected reply, or an
        /// unexpected id.
        /// </summary>
        public void ProcessCurrentMode()
        {
            try
            {
                Socket currentClientSocket = null;
                IPEndPoint currentClientEndPoint = null;
                EndPoint currentServerEndPoint = null;


                // Takes a consistent snapshot of the three handoff fields; later writes by other
                // threads do not affect this step.
                lock (this)
                {
                    currentClientSocket = ancClientSocket;
                    currentClientEndPoint = ancClientEndPoint;
                    currentServerEndPoint = ancServerEndPoint;
                }

                // Adds a random 1 to 3000 ms delay to each step in mock mode (rand.Next(3000)
                // yields 0 to 2999).
                if(MOCK_MODE_ON)
                {
                    long sleepMs = rand.Next(3000) + 1;
                    wr("Sleep for " +  sleepMs + " ms.");
                    Thread.Sleep((int)sleepMs);
                }


                // A pause or stop that arrives during the mock delay is honoured here, before any
                // socket I/O.
                if(paused)
                {
                    Thread.Sleep(TIMING_MS);
                    return;
                }
                if (shuttingDown)
                {
                    return;
                }                
                // A pending SafeStop redirects any step outside the two drop modes: the forced
                // next mode makes SetMode land on CLIENT_SEND_REQUEST_DROP_CLIENT, and the GetMode
                // call below picks it up in this same step.
                if (startShuttingDown && mode != Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT && mode != Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_DROP_CLIENT)
                {
                    forceNextMode = true;
                    nextMode = Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT;
                    SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT);
                }

                // A fresh zero-filled buffer for each step, so bytes past the received length read
                // as 0.
                byte[] dataIn = new byte[inBufferSize];
                // ipIam is used only in log lines.
                IPEndPoint currentEndPoint = currentClientEndPoint;
                IPAddress ipMe = currentEndPoint.Address;
                String ipIam = ipMe.ToString();
                // Read once, so a change made by another thread during this step does not switch
                // branches part way through.
                Eds3ClientMode currentMode = GetMode();

                if(currentMode == Eds3ClientMode.CLIENT_SEND_REQUEST_DUNGEN_SEED)
                {
                    // Recording the send step as rootMode makes any exception before the reply
                    // arrives restart from here and send the request again.
                    rootMode = currentMode;

                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "CLIENT_SEND_REQUEST_DUNGEN_SEED");

                    wr(clientId + ": " + ipIam + ":" + port + ": " + "Sending SERVER_RECEIVE_REQUEST_DUNGEN_SEED msg.");
                    // Uses the element at index 3 of the four-byte encoding of the server mode
                    // value, so the command id travels as a single byte; the reply's id is read
                    // back from byte 0 in the same way.
                    byte[] cmd1 = new byte[] { Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_DUNGEN_SEED, REVERSE_TO_BYTES)[3] };
                    byte[] clientVersion1 = Converter.toByte(version, REVERSE_TO_BYTES);
                    // Request payload: one command byte, the version bytes, then the local send
                    // time in Unix milliseconds.
                    byte[] sendTime1 = Converter.toByte(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), REVERSE_TO_BYTES);

                    int dataLen1 = cmd1.Length +
                                    clientVersion1.Length +
                                    sendTime1.Length;


                    // Local start time of the first timing sample.
                    sync1Sent = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    byte[] dataOut1 = new byte[dataLen1];
                    Array.Copy(cmd1, 0, dataOut1, 0, cmd1.Length);
                    Array.Copy(clientVersion1, 0, dataOut1, cmd1.Length, clientVersion1.Length);
                    Array.Copy(sendTime1, 0, dataOut1, cmd1.Length + clientVersion1.Length, sendTime1.Length);
                    // Sent on this thread; if the send throws, the exception reaches the catch
                    // below and the mode is not advanced.
                    NetworkWriteCallBack(dataOut1, dataOut1.Length, currentServerEndPoint);

                    // Assigned directly rather than through SetMode, so a pending forced mode is
                    // not consumed here and prevMode records the send step.
                    prevMode = mode;
                    mode = Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_DUNGEN_SEED;

                    wr(clientId + ": " + ipIam + ":" + port + ": ExitMode: " + "CLIENT_RECEIVE_REQUESTED_DUNGEN_SEED");
                }
                else if(currentMode == Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_DUNGEN_SEED)
                {
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "CLIENT_RECEIVE_REQUESTED_DUNGEN_SEED");
                    // Blocks until a datagram arrives or the socket timeout expires; tLen1 is the
                    // datagram length, while the reads below index the full buffer directly.
                    int tLen1 = currentClientSocket.Receive(dataIn);

                    totalDataIn += tLen1;
                    totalMsgsIn++;


                    byte[] data1 = dataIn;
                    int cmdId1 = (int)Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_DUNGEN_SEED;
                    int idx1 = data1[0];
                    // The server can redirect the client at any receive step: byte 1 names the new
                    // mode, which is assigned directly (prevMode and any forced mode are
                    // untouched), and the early return skips the globalErrorCount reset.
                    if (idx1 == (int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD)
                    {
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving SERVER_SEND_SET_MODE_CMD");
                        int cmdIdx1 = data1[1];

                        int len1 = vals.Length;
                        for (int i = 0; i < len1; i++)
                        {
                            if ((int)vals[i] == cmdIdx1)
                            {
                                mode = vals[i];
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "Setting Mode: " + mode);
                                break;
                            }
                        }
                        return;
                    }
                    else if (cmdId1 == idx1)
                    {
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving SERVER_SEND_REQUESTED_DUNGEN_SEED msg.");

                        // Seed reply layout: byte 0 is the id, bytes 1 to 4 the server version, 5
                        // to 8 the seed as Int32, and 9 to 16 the server send time as Int64.
                        String serverSeedResponseVersion1 = Converter.toString(new byte[] { data1[1], data1[2], data1[3], data1[4] }, REVERSE_FROM_BYTES);
                        int serverSeedResponse1 = Converter.toInt(new byte[] { data1[5], data1[6], data1[7], data1[8] }, REVERSE_FROM_BYTES);
                        long responseTime1 = Converter.toLong(new byte[] { data1[9], data1[10], data1[11], data1[12], data1[13], data1[14], data1[15], data1[16] }, REVERSE_FROM_BYTES);
                        long receiveTime1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        serverVersion = serverSeedResponseVersion1;
                        dunGenSeed = serverSeedResponse1;

                        sync1Recv = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        // sync1Tmp is the local receive time minus the server's send time, and
                        // sync1Diff is the full local round trip from sync1Sent to now.
                        sync1Tmp = receiveTime1 - responseTime1;
                        sync1Diff = sync1Recv - sync1Sent;

                        // Example with a 50 ms round trip: a Tmp of 120 takes the first branch and
                        // gives 120 - 50 = 70; a Tmp of -30 takes the second and gives 50 + 30 =
                        // 80; a Tmp of 40 matches neither (40 is not above 50) and gives 0, as
                        // does a Tmp of exactly 0.
                        if(sync1Tmp > 0 && sync1Tmp > sync1Diff)
                        {
                            sync1Diff = sync1Tmp - sync1Diff;
                        }
                        else if(sync1Tmp < 0 && sync1Diff > sync1Tmp)
                        {
                            sync1Diff -= sync1Tmp;
                        }
                        else
                        {
                            sync1Diff = 0;
                        }

                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ServerVersion: " + serverSeedResponseVersion1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ClientVersion: " + version);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "DunGenSeed: " + serverSeedResponse1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "SentOn: " + responseTime1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ReceivedOn: " + receiveTime1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Sync1Diff: " + sync1Diff);

                        // Without a handler the client advances itself; with one, the mode stays
                        // on this receive step and HandleCurrentModeResult receives the current
                        // and previous modes and the suggested next step, with false marking a
                        // valid reply.
                        if (commH == null)
                        { 
                           SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_SPAWN_ID);
                            wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_SPAWN_ID");
                        }
                        else
                        {
                            commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_SPAWN_ID);
                        }
                        // Any valid reply resets the shared count, so only consecutive bad ids,
                        // across all modes, reach MAX_ERRORS.
                        errorCount = 0;
                    }
                    else
                    {
                        // An unexpected id sends this chain back to its send step to request the
                        // seed again, or tells the handler with true; on the 25th consecutive bad
                        // id the client stops instead.
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Unexpected msg id for this mode. Exiting back to start mode for this msg chain.");
                        errorCount++;
                        if(errorCount < MAX_ERRORS)
                        {
                            if(commH == null)
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_DUNGEN_SEED);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_DUNGEN_SEED");
                            }
                            else
                            {
                                commH.HandleCurrentModeResult(true, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_DUNGEN_SEED);
                            }

                        }
                        else
                        {
                            Stop();
                        }
                    }
                }
                else if(currentMode == Eds3ClientMode.CLIENT_SEND_REQUEST_SPAWN_ID)
                {
                    // Becomes the recovery point, so a timeout while waiting for the spawn id
                    // resends this request rather than the seed request.
                    rootMode = currentMode;
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "CLIENT_SEND_REQUEST_SPAWN_ID");

                    wr(clientId + ": " + ipIam + ":" + port + ": " + "Sending SERVER_RECEIVE_REQUEST_SPAWN_ID msg.");
                    // Same three-field layout as the seed request, with the spawn-id command byte.
                    byte[] cmd1 = new byte[] { Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_SPAWN_ID, REVERSE_TO_BYTES)[3] };
                    byte[] clientVersion1 = Converter.toByte(version, REVERSE_TO_BYTES);
                    byte[] sendTime1 = Converter.toByte(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), REVERSE_TO_BYTES);

                    int dataLen1 = cmd1.Length +
                                    clientVersion1.Length +
                                    sendTime1.Length;


                    // Local start time of the second timing sample.
                    sync2Sent = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    byte[] dataOut1 = new byte[dataLen1];
                    Array.Copy(cmd1, 0, dataOut1, 0, cmd1.Length);
                    Array.Copy(clientVersion1, 0, dataOut1, cmd1.Length, clientVersion1.Length);
                    Array.Copy(sendTime1, 0, dataOut1, cmd1.Length + clientVersion1.Length, sendTime1.Length);
                    NetworkWriteCallBack(dataOut1, dataOut1.Length, currentServerEndPoint);

                    // Direct assignment as in the seed step; the next tick blocks on the spawn-id
                    // reply.
                    prevMode = mode;
                    mode = Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_SPAWN_ID;

                    wr(clientId + ": " + ipIam + ":" + port + ": ExitMode: " + "CLIENT_RECEIVE_REQUESTED_SPAWN_ID");
                }
                else if (currentMode == Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_SPAWN_ID)
                {
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "CLIENT_RECEIVE_REQUESTED_SPAWN_ID");
                    // Same blocking receive as the seed step, bounded by the socket timeout.
                    int tLen1 = currentClientSocket.Receive(dataIn);

                    totalDataIn += tLen1;
                    totalMsgsIn++;

                    byte[] data1 = dataIn;
                    int cmdId1 = (int)Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_SPAWN_ID;
                    int idx1 = data1[0];
                    // Same set-mode handling as the seed reply.
                    if (idx1 == (int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD)
                    {
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving SERVER_SEND_SET_MODE_CMD");
                        int cmdIdx1 = data1[1];

                        int len1 = vals.Length;
                        for (int i = 0; i < len1; i++)
                        {
                            if ((int)vals[i] == cmdIdx1)
                            {
                                mode = vals[i];
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "Setting Mode: " + mode);
                                break;
                            }
                        }
                        return;
                    }
                    else if (cmdId1 == idx1)
                    {
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving SERVER_SEND_REQUESTED_SPAWN_ID msg.");

                        // Same layout as the seed reply, with the spawn id in bytes 5 to 8.
                        String serverSeedResponseVersion1 = Converter.toString(new byte[] { data1[1], data1[2], data1[3], data1[4] }, REVERSE_FROM_BYTES);
                        int serverSpawnIdResponse1 = Converter.toInt(new byte[] { data1[5], data1[6], data1[7], data1[8] }, REVERSE_FROM_BYTES);
                        long responseTime1 = Converter.toLong(new byte[] { data1[9], data1[10], data1[11], data1[12], data1[13], data1[14], data1[15], data1[16] }, REVERSE_FROM_BYTES);
                        long receiveTime1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        serverVersion = serverSeedResponseVersion1;
                        spawnId = serverSpawnIdResponse1;

                        // In mock mode the spawn id completes what MockGenDungeon needs: it is
                        // built from the seed and spawn id and fills its object lists, which the
                        // publish steps serialize whenever gomH is null.
                        if (MOCK_MODE_ON)
                        {
                            mgd = new MockGenDungeon(dunGenSeed, spawnId);
                            MockGenDungeon.SLEEP = true;
                            mgd.GenerateObjects();
                            mgd.GenerateSpawnObjects();
                        }

                        sync2Recv = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        // Second sample, computed exactly like sync1Diff from the spawn-id round
                        // trip.
                        sync2Tmp = receiveTime1 - responseTime1;
                        sync2Diff = sync2Recv - sync2Sent;

                        if (sync2Tmp > 0 && sync2Tmp > sync2Diff)
                        {
                            sync2Diff = sync2Tmp - sync2Diff;
                        }
                        else if (sync2Tmp < 0 && sync2Diff > sync2Tmp)
                        {
                            sync2Diff -= sync2Tmp;
                        }
                        else
                        {
                            sync2Diff = 0;
                        }

                        // Averages the two samples, takes the absolute value, and replaces
                        // anything over 100 with 15. Examples: samples 70 and 80 give 75; 150 and
                        // 90 give 120, which becomes 15; -40 and -20 give -30, which becomes 30.
                        syncFinalDiff = (sync1Diff + sync2Diff) / 2;

                        if (syncFinalDiff < 0)
                        {
                            syncFinalDiff *= -1;
                        }

                        if (syncFinalDiff > 100)
                        {
                            syncFinalDiff = 15;
                        }

                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ServerVersion: " + serverSeedResponseVersion1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ClientVersion: " + version);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "SpawnId/PlayerId: " + serverSpawnIdResponse1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "SentOn: " + responseTime1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ReceivedOn: " + receiveTime1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Sync1Diff: " + sync1Diff);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Sync2Diff: " + sync2Diff);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "SyncFinalDiff: " + syncFinalDiff);

                        // The next step is the publish exchange chosen by OBJ_SER_MODE, either set
                        // directly or suggested to the handler.
                        if(commH == null)
                        {
                            if(OBJ_SER_MODE == Eds3ClientObjSerMode.L2)
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2");
                            }
                            else
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1");
                            }
                        }
                        else
                        {
                            if (OBJ_SER_MODE == Eds3ClientObjSerMode.L2)
                            {
                                commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2);
                            }
                            else
                            {
                                commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1);
                            }
                        }
                        // Valid reply, so the shared unexpected-id count starts over.
                        errorCount = 0;
                    }
                    else
                    {
                        // An unexpected id resends the spawn-id request, or reports true to the
                        // handler, until the 25th in a row stops the client.
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Unexpected msg id for this mode. Exiting back to start mode for this msg chain.");
                        errorCount++;
                        if (errorCount < MAX_ERRORS)
                        {
                            if (commH == null)
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_SPAWN_ID);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_SPAWN_ID");
                            }
                            else
                            {
                                commH.HandleCurrentModeResult(true, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_SPAWN_ID);
                            }
                        }
                        else
                        {
                            Stop();
                        }
                    }
                }              
                else if (currentMode == Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT)
                {
                    // Records drop-client as rootMode, so a failure during shutdown retries the
                    // drop request instead of an earlier step.
                    rootMode = currentMode;
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "CLIENT_SEND_REQUEST_DROP_CLIENT");

                    wr(clientId + ": " + ipIam + ":" + port + ": " + "Sending SERVER_RECEIVE_REQUEST_SPAWN_ID msg.");
                    byte[] cmd1 = new byte[] { Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_DROP_CLIENT, REVERSE_TO_BYTES)[3] };
                    byte[] clientVersion1 = Converter.toByte(version, REVERSE_TO_BYTES);
                    // The timestamp is shifted back by syncFinalDiff; the payload otherwise has
                    // the same three fields as the seed request.
                    byte[] sendTime1 = Converter.toByte(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - syncFinalDiff, REVERSE_TO_BYTES);

                    int dataLen1 = cmd1.Length +
                                    clientVersion1.Length +
                                    sendTime1.Length;


                    byte[] dataOut1 = new byte[dataLen1];
                    Array.Copy(cmd1, 0, dataOut1, 0, cmd1.Length);
                    Array.Copy(clientVersion1, 0, dataOut1, cmd1.Length, clientVersion1.Length);
                    Array.Copy(sendTime1, 0, dataOut1, cmd1.Length + clientVersion1.Length, sendTime1.Length);
                    NetworkWriteCallBack(dataOut1, dataOut1.Length, currentServerEndPoint);

                    // The mode is advanced before the stop decision, so a client that keeps
                    // running waits for the drop reply on the next tick.
                    prevMode = mode;
                    mode = Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_DROP_CLIENT;
                    wr(clientId + ": " + ipIam + ":" + port + ": ExitMode: " + "CLIENT_SEND_REQUEST_DROP_CLIENT");
                    // With the default false, the client stops right after sending and the worker
                    // loop exits, so the drop reply is not read; a handler is told through
                    // HandleSafeStopComplete after Stop returns.
                    if (!WAIT_FOR_DROP_CLIENT_RESPONSE)
                    {
                        if (commH == null)
                        {
                            Stop();
                        }
                        else
                        {
                            Stop();
                            commH.HandleSafeStopComplete();
                        }
                    }
                }
                else if (currentMode == Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_DROP_CLIENT)
                {
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "CLIENT_RECEIVE_REQUESTED_DROP_CLIENT");
                    // Reached only when WAIT_FOR_DROP_CLIENT_RESPONSE is true; blocks for the drop
                    // reply.
                    int tLen1 = currentClientSocket.Receive(dataIn);

                    totalDataIn += tLen1;
                    totalMsgsIn++;

                    byte[] data1 = dataIn;
                    int cmdId1 = (int)Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_DROP_CLIENT;
                    int idx1 = data1[0];
                    // Same set-mode handling as the other receive steps.
                    if (idx1 == (int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD)
                    {
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving SERVER_SEND_SET_MODE_CMD");
                        int cmdIdx1 = data1[1];

                        int len1 = vals.Length;
                        for (int i = 0; i < len1; i++)
                        {
                            if ((int)vals[i] == cmdIdx1)
                            {
                                mode = vals[i];
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "Setting Mode: " + mode);
                                break;
                            }
                        }
                        return;
                    }
                    else if (cmdId1 == idx1)
                    {
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving SERVER_SEND_REQUESTED_DROP_CLIENT msg.");

                        // Same layout as the seed reply; the Int32 in bytes 5 to 8 is a result id
                        // that is only logged.
                        String serverSeedResponseVersion1 = Converter.toString(new byte[] { data1[1], data1[2], data1[3], data1[4] }, REVERSE_FROM_BYTES);
                        int serverResultIdResponse1 = Converter.toInt(new byte[] { data1[5], data1[6], data1[7], data1[8] }, REVERSE_FROM_BYTES);
                        long responseTime1 = Converter.toLong(new byte[] { data1[9], data1[10], data1[11], data1[12], data1[13], data1[14], data1[15], data1[16] }, REVERSE_FROM_BYTES);
                        long receiveTime1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        serverVersion = serverSeedResponseVersion1;

                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ServerVersion: " + serverSeedResponseVersion1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ClientVersion: " + version);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "SpawnId/PlayerId: " + spawnId);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ResultId: " + serverResultIdResponse1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "SentOn: " + responseTime1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ReceivedOn: " + receiveTime1);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "SyncFinalDiff: " + syncFinalDiff);

                        // A valid drop reply ends the client, with the handler notified after Stop
                        // has run.
                        if(commH == null)
                        {
                            Stop();
                        }
                        else
                        {
                            Stop();
                            commH.HandleSafeStopComplete();
                        }
                        // Valid reply, so the shared unexpected-id count starts over.
                        errorCount = 0;
                    }
                    else
                    {
                        // An unexpected id resends the drop request, or reports true to the
                        // handler, until the 25th in a row stops the client.
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Unexpected msg id for this mode. Exiting back to start mode for this msg chain.");
                        errorCount++;
                        if (errorCount < MAX_ERRORS)
                        {
                            if (commH == null)
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_DROP_CLIENT");
                            }
                            else
                            {
                                commH.HandleCurrentModeResult(true, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT);
                            }
                        }
                        else
                        {
                            Stop();
                        }
                    }
                }
                else if (currentMode == Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1)
                {
                    // Becomes the recovery point, so a lost L1 reply leads to a fresh publish.
                    rootMode = currentMode;
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1");

                    wr(clientId + ": " + ipIam + ":" + port + ": " + "Sending SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L1 msg.");
                    byte[] cmd1 = new byte[] { Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L1, REVERSE_TO_BYTES)[3] };
                    byte[] clientVersion1 = Converter.toByte(version, REVERSE_TO_BYTES);
                    // Timestamp shifted back by syncFinalDiff, as in the drop request.
                    byte[] sendTime1 = Converter.toByte(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - syncFinalDiff, REVERSE_TO_BYTES);
                    // The spawn id received earlier identifies this client's objects to the
                    // server.
                    byte[] spawnIdA = Converter.toByte(spawnId, REVERSE_TO_BYTES);
                    
                    byte[] objs = null;
                    // Objects come from the attached manager, or from the mock dungeon when no
                    // manager handler is set.
                    if (gomH != null)
                    {
                        objs = gomH.GetGameObjectManager().SerializeNetworkGameObjects();
                    }
                    else
                    {
                        objs = mgd.SerializeNetworkGameObjects();
                    }
                    // Length prefix of the object block in bytes; it is recomputed below if
                    // records are dropped.
                    byte[] lens = Converter.toByte(objs.Length, REVERSE_TO_BYTES);

                    // An empty block is still sent, with a zero length prefix.
                    if(objs.Length == 0)
                    {
                        wr("Receiving NO objects to serialize... clearing published list.");
                    }

                    wr(clientId + ": " + ipIam + ":" + port + ": Found objsLen: " + objs.Length);

                    // L1 request layout: command byte, version, adjusted send time, spawn id,
                    // object-block length, then the concatenated fixed-size object records.
                    int dataLen1 = cmd1.Length +
                                    clientVersion1.Length +
                                    sendTime1.Length +
                                    spawnIdA.Length +
                                    lens.Length +
                                    objs.Length;

                    // Trailing records are cut, rounding up to whole records. Example with 40-byte
                    // records: a 9100-byte packet gives overLen 100 and dropCount (100 + 39) / 40
                    // = 3, removing 120 bytes and leaving 8980. The block is expected to hold a
                    // whole number of records.
                    if (dataLen1 > DEFAULT_OUT_BUFFER)
                    {
                        int overLen = dataLen1 - DEFAULT_OUT_BUFFER;
                        int dropCount = (overLen + gowStatic.GetTotalLength() - 1) / gowStatic.GetTotalLength();
                        wr(clientId + ": " + ipIam + ":" + port + ": Dropping " + dropCount + " objects due to serialized object length being too long.");
                        byte[] keptObjs = new byte[objs.Length - dropCount * gowStatic.GetTotalLength()];
                        Array.Copy(objs, 0, keptObjs, 0, keptObjs.Length);
                        objs = keptObjs;
                        lens = Converter.toByte(objs.Length, REVERSE_TO_BYTES);
                        dataLen1 = cmd1.Length +
                                    clientVersion1.Length +
                                    sendTime1.Length +
                                    spawnIdA.Length +
                                    lens.Length +
                                    objs.Length;
                    }

                    // Each Array.Copy writes at the sum of the lengths of the fields placed before
                    // it.
                    byte[] dataOut1 = new byte[dataLen1];
                    Array.Copy(cmd1, 0, dataOut1, 0, cmd1.Length);
                    Array.Copy(clientVersion1, 0, dataOut1, cmd1.Length, clientVersion1.Length);
                    Array.Copy(sendTime1, 0, dataOut1, cmd1.Length + clientVersion1.Length, sendTime1.Length);
                    Array.Copy(spawnIdA, 0, dataOut1, cmd1.Length + clientVersion1.Length + sendTime1.Length, spawnIdA.Length);
                    Array.Copy(lens, 0, dataOut1, cmd1.Length + clientVersion1.Length + sendTime1.Length + spawnIdA.Length, lens.Length);
                    Array.Copy(objs, 0, dataOut1, cmd1.Length + clientVersion1.Length + sendTime1.Length + spawnIdA.Length + lens.Length, objs.Length);

                    NetworkWriteCallBack(dataOut1, dataOut1.Length, currentServerEndPoint);

                    prevMode = mode;
                    // The next tick waits for the L1 reply.
                    mode = Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L1;

                    wr(clientId + ": " + ipIam + ":" + port + ": ExitMode: " + "CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L1");
                }
                else if (currentMode == Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L1)
                {
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L1");
                    // Blocks for the L1 reply, bounded by the socket timeout.
                    int tLen1 = currentClientSocket.Receive(dataIn);

                    totalDataIn += tLen1;
                    totalMsgsIn++;

                    byte[] data1 = dataIn;
                    int cmdId1 = (int)Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_OBJ_PUBLISH_L1;
                    int idx1 = data1[0];
                    // Same set-mode handling as the other receive steps.
                    if (idx1 == (int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD)
                    {
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving SERVER_SEND_SET_MODE_CMD");
                        int cmdIdx1 = data1[1];

                        int len1 = vals.Length;
                        for (int i = 0; i < len1; i++)
                        {
                            if ((int)vals[i] == cmdIdx1)
                            {
                                mode = vals[i];
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "Setting Mode: " + mode);
                                break;
                            }
                        }
                        return;
                    }
                    else if (cmdId1 == idx1)
                    {
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving SERVER_SEND_REQUESTED_OBJ_PUBLISH_L1 msg.");

                        // The L1 reply layout differs from the seed reply: bytes 1 to 4 version, 5
                        // to 12 server send time, 13 to 16 the sender's spawn id, 17 to 20 the
                        // object-block length, and records from byte 21.
                        String serverSeedResponseVersion1 = Converter.toString(new byte[] { data1[1], data1[2], data1[3], data1[4] }, REVERSE_FROM_BYTES);
                        long responseTime1 = Converter.toLong(new byte[] { data1[5], data1[6], data1[7], data1[8], data1[9], data1[10], data1[11], data1[12] }, REVERSE_FROM_BYTES);
                        long receiveTime1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        int inSpawnId = Converter.toInt(new byte[] { data1[13], data1[14], data1[15], data1[16] }, REVERSE_FROM_BYTES);
                        int serializedObjsLen = Converter.toInt(new byte[] { data1[17], data1[18], data1[19], data1[20] }, REVERSE_FROM_BYTES);

                        // An empty block ends the exchange: the client goes to WAITING (or to a
                        // forced mode), the handler is not consulted, and errorCount is not reset.
                        if(serializedObjsLen == 0)
                        {
                            wr("Receiving NO objects to deserialize... exiting mode.");
                            SetMode(Eds3ClientMode.WAITING);
                            return;
                        }

                        // Rejects a length that is negative or runs past the received bytes once
                        // the 21-byte header is counted; with tLen1 = 101, at most 80 bytes are
                        // accepted. The FormatException goes to the catch, which counts it and
                        // returns to rootMode.
                        if (serializedObjsLen < 0 || serializedObjsLen > tLen1 - 21)
                        {
                            throw new FormatException("Serialized objects length " + serializedObjsLen + " does not fit the received data of " + tLen1 + " bytes.");
                        }

                        wr(clientId + ": ServerVersion: " + serverSeedResponseVersion1);
                        wr(clientId + ": ClientVersion: " + version);
                        wr(clientId + ": SpawnId/PlayerId: " + spawnId);
                        wr(clientId + ": SentOn: " + responseTime1);
                        wr(clientId + ": ReceivedOn: " + receiveTime1);
                        wr(clientId + ": In SpawnId/PlayerId: " + inSpawnId);
                        wr(clientId + ": Serialized Objects Length: " + serializedObjsLen);
                        wr(clientId + ": SyncFinalDiff: " + syncFinalDiff);

                        // Only whole records are read: 250 bytes of 40-byte records gives 6
                        // objects, and the remaining 10 bytes are skipped.
                        int gomLen = (serializedObjsLen / gowStatic.GetTotalLength());

                        int gomStart = 21;
                        for (int i = 0; i < gomLen; i++)
                        {
                            // Each record gets its own wrapper and its own copy of the bytes
                            // before deserializing, so wrappers do not share the receive buffer.
                            GameObjectWrapper gow = GetEmptyGameObjectWrapper();
                            byte[] gow1 = new byte[gowStatic.GetTotalLength()];
                            Array.Copy(data1, gomStart, gow1, 0, gowStatic.GetTotalLength());
                            //////////////////////////////////////////////////////////////////////////////////////// Inc Offset
                            gomStart += gowStatic.GetTotalLength();
                            gow.Deserialize(gow1);

                            // Each decoded object is added as an incoming network object to the
                            // attached manager or, without one, to the mock dungeon's manager.
                            if (gomH != null)
                            {
                                gomH.GetGameObjectManager().AddInNetworkGameObject(gow);
                            }
                            else
                            {
                                mgd.GetGameObjectManager().AddInNetworkGameObject(gow);
                            }
                            if (commH != null)
                            {
                                // The handler also receives the raw buffer and the start offset of
                                // the record just read, which is gomStart after advancing minus
                                // one record length.
                                commH.HandleDeserializeGameObjectWrapper(serializedObjsLen, inSpawnId, data1, (gomStart - gowStatic.GetTotalLength()), gomLen, this, gow);
                            }
                        }
                        wr(clientId + ": Deserialized " + gomLen + " game objects.");
                        // With the default server-driven setting, the mode stays on this receive
                        // step and the next tick reads another reply.
                        if (!SERVER_DRIVEN_MODE_ON)
                        {
                            if (commH == null)
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1);
                                wr(clientId + ": ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1");
                            }
                            else
                            {
                                commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1);
                            }
                        }
                        // Valid reply, so the shared unexpected-id count starts over.
                        errorCount = 0;
                    }
                    else
                    {
                        // An unexpected id sends the client back to publish again, or reports true
                        // to the handler, until the 25th in a row stops it.
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Unexpected msg id for this mode. Exiting back to start mode for this msg chain.");
                        errorCount++;
                        if (errorCount < MAX_ERRORS)
                        {
                            if (commH == null)
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1");
                            }
                            else
                            {
                                commH.HandleCurrentModeResult(true, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1);
                            }
                        }
                        else
                        {
                            Stop();
                        }
                    }
                }
                else if (currentMode == Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2)
                {
                    // Becomes the recovery point, so a lost L2 reply leads to a fresh publish.
                    rootMode = currentMode;
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2");

                    wr(clientId + ": " + ipIam + ":" + port + ": " + "Sending SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L2 msg.");
                    byte[] cmd1 = new byte[] { Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L2, REVERSE_TO_BYTES)[3] };
                    // Same version and adjusted timestamp fields as the L1 request.
                    byte[] clientVersion1 = Converter.toByte(version, REVERSE_TO_BYTES);
                    byte[] sendTime1 = Converter.toByte(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - syncFinalDiff, REVERSE_TO_BYTES);
                    byte[] spawnIdA = Converter.toByte(spawnId, REVERSE_TO_BYTES);
                    
                    byte[] objs = null;
                    // Objects come from the attached manager, or from the mock dungeon when no
                    // manager handler is set.
                    if(gomH != null)
                    {
                        objs = gomH.GetGameObjectManager().SerializeNetworkGameObjects();
                    }
                    else
                    {
                        objs = mgd.SerializeNetworkGameObjects();
                    }
                    byte[] lens = Converter.toByte(objs.Length, REVERSE_TO_BYTES);

                    if (objs.Length == 0)
                    {
                        wr("Receiving NO objects to serialize... clearing published list.");
                    }

                    // The player position is sent as three Int64 values cast from the wrapper's
                    // coordinates, so any fractional part is dropped; with no player character all
                    // three stay 0.
                    long clientX = 0;
                    long clientY = 0;
                    long clientZ = 0;
                    GameObjectWrapper chr = GetPlayerChar();
                    if(chr != null)
                    {
                        clientX = (long)chr.GetX();
                        clientY = (long)chr.GetY();
                        clientZ = (long)chr.GetZ();
                    }
                    byte[] clientXb = Converter.toByte(clientX, REVERSE_TO_BYTES);
                    byte[] clientYb = Converter.toByte(clientY, REVERSE_TO_BYTES);
                    byte[] clientZb = Converter.toByte(clientZ, REVERSE_TO_BYTES);

                    wr(clientId + ": " + ipIam + ":" + port + ": Found objsLen: " + objs.Length);

                    // L2 request layout: command byte, version, adjusted send time, spawn id, X, Y
                    // and Z, object-block length, then the object records.
                    int dataLen1 = cmd1.Length +
                                    clientVersion1.Length +
                                    sendTime1.Length +
                                    spawnIdA.Length +
                                    clientXb.Length +
                                    clientYb.Length +
                                    clientZb.Length +
                                    lens.Length +
                                    objs.Length;

                    // Same whole-record trimming as in the L1 publish, with the position fields
                    // counted in the header.
                    if (dataLen1 > DEFAULT_OUT_BUFFER)
                    {
                        int overLen = dataLen1 - DEFAULT_OUT_BUFFER;
                        int dropCount = (overLen + gowStatic.GetTotalLength() - 1) / gowStatic.GetTotalLength();
                        wr(clientId + ": " + ipIam + ":" + port + ": Dropping " + dropCount + " objects due to serialized object length being too long.");
                        byte[] keptObjs = new byte[objs.Length - dropCount * gowStatic.GetTotalLength()];
                        Array.Copy(objs, 0, keptObjs, 0, keptObjs.Length);
                        objs = keptObjs;
                        lens = Converter.toByte(objs.Length);
                        dataLen1 = cmd1.Length +
                                    clientVersion1.Length +
                                    sendTime1.Length +
                                    spawnIdA.Length +
                                    clientXb.Length +
                                    clientYb.Length +
                                    clientZb.Length +
                                    lens.Length +
                                    objs.Length;
                    }

                    // Fields are copied at running offsets in the same order as the length sum
                    // above.
                    byte[] dataOut1 = new byte[dataLen1];
                    Array.Copy(cmd1, 0, dataOut1, 0, cmd1.Length);
                    Array.Copy(clientVersion1, 0, dataOut1, cmd1.Length, clientVersion1.Length);
                    Array.Copy(sendTime1, 0, dataOut1, cmd1.Length + clientVersion1.Length, sendTime1.Length);
                    Array.Copy(spawnIdA, 0, dataOut1, cmd1.Length + clientVersion1.Length + sendTime1.Length, spawnIdA.Length);
                    Array.Copy(clientXb, 0, dataOut1, cmd1.Length + clientVersion1.Length + sendTime1.Length + spawnIdA.Length, clientXb.Length);
                    Array.Copy(clientYb, 0, dataOut1, cmd1.Length + clientVersion1.Length + sendTime1.Length + spawnIdA.Length + clientXb.Length, clientYb.Length);
                    Array.Copy(clientZb, 0, dataOut1, cmd1.Length + clientVersion1.Length + sendTime1.Length + spawnIdA.Length + clientXb.Length + clientYb.Length, clientZb.Length);
                    Array.Copy(lens, 0, dataOut1, cmd1.Length + clientVersion1.Length + sendTime1.Length + spawnIdA.Length + clientXb.Length + clientYb.Length + clientZb.Length, lens.Length);
                    Array.Copy(objs, 0, dataOut1, cmd1.Length + clientVersion1.Length + sendTime1.Length + spawnIdA.Length + clientXb.Length + clientYb.Length + clientZb.Length + lens.Length, objs.Length);

                    NetworkWriteCallBack(dataOut1, dataOut1.Length, currentServerEndPoint);

                    // The next tick waits for the L2 reply.
                    prevMode = mode;
                    mode = Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L2;

                    wr(clientId + ": " + ipIam + ":" + port + ": ExitMode: " + "CLIENT_RECEIVE_REQUEST_OBJ_PUBLISH_L2");
                }
                else if(currentMode == Eds3ClientMode.CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L2)
                {
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "CLIENT_RECEIVE_REQUESTED_OBJ_PUBLISH_L2");

                    // Blocks for the L2 reply, bounded by the socket timeout.
                    int tLen1 = currentClientSocket.Receive(dataIn);

                    totalDataIn += tLen1;
                    totalMsgsIn++;

                    byte[] data1 = dataIn;
                    int cmdId1 = (int)Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_OBJ_PUBLISH_L2;
                    int idx1 = data1[0];

                    // Same set-mode handling as the other receive steps.
                    if(idx1 == (int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD)
                    {
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving SERVER_SEND_SET_MODE_CMD");
                        int cmdIdx1 = data1[1];

                        int len1 = vals.Length;
                        for (int i = 0; i < len1; i++)
                        {
                            if ((int)vals[i] == cmdIdx1)
                            {
                                mode = vals[i];
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "Setting Mode: " + mode);
                                break;
                            }
                        }
                        return;
                    }

                    // Defaults for the frame fields, overwritten for each frame inside the loop.
                    String serverSeedResponseVersion1 = "";
                    long responseTime1 = 0;
                    long receiveTime1 = 0;
                    int inSpawnId = 0;
                    byte[] ipSer = null;
                    String ipSerAsStr = "";
                    int serializedObjsLen = 0;

                    // Counts the frames decoded from one datagram; it is used only in log lines.
                    int frameNum = 1;

                    // Read position in data1. Each frame is an id byte followed by the version (4
                    // bytes), server send time (8), sender spawn id (4), an address field of
                    // Eds3Server.IP_SER_LENGTH bytes, the object-block length (4) and the records,
                    // with the next frame's id byte directly after.
                    int ptr = 0;

                    ///////////////////////////// Processing Frame Data
                    if (cmdId1 == idx1)
                    {
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving SERVER_SEND_REQUESTED_OBJ_PUBLISH_L2 msg.");

                        ///////////////////////////// Skip Data
                        idx1 = data1[ptr];
                        // The byte read at position 0 is the id already checked above; the
                        // increment moves ptr to the first frame's fields.
                        ptr++;
                        ///////////////////////////// Read Data
                        while (cmdId1 == idx1)
                        {
                            ///////////////////////////// Get Data
                            serverSeedResponseVersion1 = Converter.toString(new byte[] { data1[ptr], data1[ptr + 1], data1[ptr + 2], data1[ptr + 3] }, REVERSE_FROM_BYTES);
                            ///////////////////////////// Inc Offset
                            ptr += 4;

                            ///////////////////////////// Get Data
                            responseTime1 = Converter.toLong(new byte[] { data1[ptr], data1[ptr + 1], data1[ptr + 2], data1[ptr + 3], data1[ptr + 4], data1[ptr + 5], data1[ptr + 6], data1[ptr + 7] }, REVERSE_FROM_BYTES);
                            ///////////////////////////// Inc Offset
                            ptr += 8;
                            // Taken per frame, so each logged receive time is the moment that
                            // frame was decoded.
                            receiveTime1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                            ///////////////////////////// Get Data
                            inSpawnId = Converter.toInt(new byte[] { data1[ptr], data1[ptr + 1], data1[ptr + 2], data1[ptr + 3] }, REVERSE_FROM_BYTES);
                            ///////////////////////////// Inc Offset
                            ptr += 4;


                            ///////////////////////////// Get Data
                            ipSer = new byte[Eds3Server.IP_SER_LENGTH];
                            // The address field is copied out whole and turned into text for
                            // logging only.
                            Array.Copy(data1, ptr, ipSer, 0, ipSer.Length);
                            ipSerAsStr = Converter.toString(ipSer);
                            ///////////////////////////// inc offset
                            ptr += ipSer.Length;


                            ///////////////////////////// Get Data
                            serializedObjsLen = Converter.toInt(new byte[] { data1[ptr], data1[ptr + 1], data1[ptr + 2], data1[ptr + 3] }, REVERSE_FROM_BYTES);
                            ///////////////////////////// Inc Offset
                            ptr += 4;


                            // A frame with no objects moves the client to WAITING and abandons any
                            // frames after it in the same datagram.
                            if (serializedObjsLen == 0)
                            {
                                wr("Receiving NO objects to deserialize... exiting mode.");
                                SetMode(Eds3ClientMode.WAITING);
                                return;
                            }

                            // Same bound as in L1, measured from ptr, the start of this frame's
                            // records; the FormatException goes to the catch and back to rootMode.
                            if (serializedObjsLen < 0 || serializedObjsLen > tLen1 - ptr)
                            {
                                throw new FormatException("Serialized objects length " + serializedObjsLen + " does not fit the received data of " + tLen1 + " bytes.");
                            }

                            wr(clientId + ": " + "ServerVersion: " + serverSeedResponseVersion1);
                            wr(clientId + ": " + "ClientVersion: " + version);
                            wr(clientId + ": " + "SpawnId/PlayerId: " + spawnId);
                            wr(clientId + ": " + "SentOn: " + responseTime1);
                            wr(clientId + ": " + "ReceivedOn: " + receiveTime1);
                            wr(clientId + ": " + "In SpawnId/PlayerId: " + inSpawnId);
                            wr(clientId + ": " + "In IP Address: " + ipSerAsStr);
                            wr(clientId + ": " + "Serialized Objects Length: " + serializedObjsLen);
                            wr(clientId + ": " + "Frame: " + frameNum);
                            wr(clientId + ": " + "LStart: " + ptr);

                            wr(clientId + ": SyncFinalDiff: " + syncFinalDiff);

                            // Only whole records are read; a partial remainder at the end of the
                            // block is skipped.
                            int gomLen = serializedObjsLen / gowStatic.GetTotalLength();

                            // Records are read from a separate offset so ptr can later advance by
                            // the declared block length.
                            int gomStart = ptr;
                            for (int i = 0; i < gomLen; i++)
                            {
                                // As in L1, each record gets its own wrapper and byte copy before
                                // deserializing.
                                GameObjectWrapper gow = GetEmptyGameObjectWrapper();
                                byte[] gow1 = new byte[gowStatic.GetTotalLength()];
                                Array.Copy(data1, gomStart, gow1, 0, gowStatic.GetTotalLength());
                                //////////////////////////////////////////////////////////////////////////////////////// Inc Offset
                                gomStart += gowStatic.GetTotalLength();


                                gow.Deserialize(gow1);
                                // Each decoded object is added to the attached manager or, without
                                // one, to the mock dungeon's manager.
                                if (gomH != null)
                                {
                                    gomH.GetGameObjectManager().AddInNetworkGameObject(gow);
                                }
                                else
                                {
                                    mgd.GetGameObjectManager().AddInNetworkGameObject(gow);
                                }
                                if (commH != null)
                                {
                                    // The handler receives the raw buffer and the start offset of
                                    // the record just read.
                                    commH.HandleDeserializeGameObjectWrapper(serializedObjsLen, inSpawnId, data1, (gomStart - gowStatic.GetTotalLength()), gomLen, this, gow);
                                }
                            }
                            wr(clientId + ": Deserialized " + gomLen + " game objects.");

                            ///////////////////////////// inc ptr
                            ptr += serializedObjsLen;

                            ///////////////////////////// Skip Data
                            idx1 = data1[ptr];
                            // ptr moves over the whole declared block, including any
                            // partial-record remainder, then over the next id byte; the loop
                            // repeats only while that byte equals the L2 reply id, and because the
                            // buffer is zero-filled, the byte after the last frame reads as 0.
                            ptr++;
                            ///////////////////////////// Inc Frame
                            frameNum++;

                            // Also ends the loop when ptr reaches the end of the buffer.
                            if (!(ptr < data1.Length))
                            {
                                break;
                            }
                        }
                        ///////////////////////////// Processing Frame Data

                        if (!SERVER_DRIVEN_MODE_ON)
                        {
                            if (commH == null)
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2);
                                wr(clientId + ": ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2");
                            }
                            else
                            {
                                commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2);
                            }
                        }
                        // Reached after all frames are decoded; the shared unexpected-id count
                        // starts over.
                        errorCount = 0;
                    }
                    else
                    {
                        // An unexpected id sends the client back to publish again, or reports true
                        // to the handler, until the 25th in a row stops it.
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "Unexpected msg id for this mode. Exiting back to start mode for this msg chain.");
                        errorCount++;
                        if(errorCount < MAX_ERRORS)
                        {
                            if (commH == null)
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2");
                            }
                            else
                            {
                                commH.HandleCurrentModeResult(true, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2);
                            }
                        }
                        else
                        {
                            Stop();
                        }
                    }
                }
                else if(currentMode == Eds3ClientMode.WAITING)
                {
                    // WAITING lasts one tick and then moves to RESTING, or lets the handler decide
                    // with RESTING suggested.
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "WAITING");
                    wr(clientId + ": " + ipIam + ":" + port + ": " + "Receiving WAITING msg.");
                    if(MOCK_MODE_ON)
                    {
                        Thread.Sleep(10);
                    }
                    if (commH == null)
                    {
                        SetMode(Eds3ClientMode.RESTING);
                        wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "RESTING");
                    }
                    else
                    {
                        commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.RESTING);
                    }
                }
                else if(currentMode == Eds3ClientMode.RESTING)
                {
                    // RESTING picks the next publish. In mock mode it first sleeps one second and
                    // lets the mock dungeon move its objects, so each publish carries changed
                    // data.
                    wr(clientId + ": " + ipIam + ":" + port + ": EnterMode: " + "RESTING");
                    if (MOCK_MODE_ON)
                    {
                        Thread.Sleep(1000);
                        if (mgd != null)
                        {
                            mgd.RandomlyAdjustObjects();
                        }
                    }

                    // Without a handler the client sets the next mode itself; with one, the same
                    // choice is passed as the suggested next step.
                    if (commH == null)
                    {
                        if(MOCK_MODE_ON)
                        {
                            // In mock mode the publish cycle continues until MAX_MOCK_MESSAGES_OUT
                            // datagrams have been sent in total, then turns to the drop-client
                            // request.
                            wr("Found total messages of " + totalMsgsOut + " out of " + MAX_MOCK_MESSAGES_OUT);
                            if(totalMsgsOut < MAX_MOCK_MESSAGES_OUT)
                            {
                                if (OBJ_SER_MODE == Eds3ClientObjSerMode.L1) 
                                { 
                                    SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1);
                                    wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1");
                                }
                                else
                                {
                                    SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2);
                                    wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2");
                                }
                            }
                            else
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_DROP_CLIENT");
                            }
                        }
                        else
                        {
                            // Outside mock mode there is no message limit, so RESTING always leads
                            // back to the publish exchange chosen by OBJ_SER_MODE.
                            if (OBJ_SER_MODE == Eds3ClientObjSerMode.L1)
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_l1");
                            }
                            else
                            {
                                SetMode(Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2");
                            }
                        }
                    }
                    else
                    {
                        // Same choice as the branch above, passed to the handler as a suggestion
                        // with false marking no error.
                        if (MOCK_MODE_ON)
                        {
                            wr("Found total messages of " + totalMsgsOut + " out of " + MAX_MOCK_MESSAGES_OUT);
                            if (totalMsgsOut < MAX_MOCK_MESSAGES_OUT)
                            {
                                if (OBJ_SER_MODE == Eds3ClientObjSerMode.L1)
                                {
                                    commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1);
                                    wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH");
                                }
                                else
                                {
                                    commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2);
                                    wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2");
                                }
                            }
                            else
                            {
                                commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_DROP_CLIENT");
                            }
                        }
                        else
                        {
                            if (OBJ_SER_MODE == Eds3ClientObjSerMode.L1)
                            {
                                commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L1);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH");
                            }
                            else
                            {
                                commH.HandleCurrentModeResult(false, this, mode, prevMode, Eds3ClientMode.CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2);
                                wr(clientId + ": " + ipIam + ":" + port + ": " + "ExitMode: " + "CLIENT_SEND_REQUEST_OBJ_PUBLISH_L2");
                            }
                        }
                    }
                }
                else
                {
                    // Any mode without a branch (IN_LOBBY, the EMPTY markers, the GENERAL steps)
                    // is handed to HandleProcessModeUnknown with the socket and an unfilled
                    // buffer; without a handler the step does nothing and the mode stays the same.
                    if(MOCK_MODE_ON)
                    {
                        Thread.Sleep(10);
                    }

                    if(commH != null)
                    {
                        commH.HandleProcessModeUnknown(dataIn, currentClientSocket, this);
                    }
                }
                // Reached only when the step finished without throwing and without an early
                // return, so the set-mode, pause and empty-block returns leave the global count as
                // it was.
                globalErrorCount = 0;
            }
            catch (Exception e)
            {
                // Errors raised while stopping are ignored. Otherwise the handler is shown the
                // exception, the count rises, the client stops on the 26th consecutive failure,
                // and the mode is forced back to rootMode.
                if(!shuttingDown)
                {
                    if(commH != null)
                    {
                        commH.HandleNetworkError(e);
                    }

                    globalErrorCount++;
                    if (globalErrorCount > MAX_GLOBAL_ERRORS)
                    {
                        Stop();
                    }
                    forceNextMode = true;
                    nextMode = rootMode;
                    SetMode(rootMode);
                    if(e != null)
                    {
                        wr(e.Message);
                        PrintStackTrace(e.StackTrace);
                    }
                }
            }
        }
        /// <summary>
        /// Requests an orderly exit: the next ProcessCurrentMode step switches to the drop-client
        /// request, which by default stops the client right after sending. Unlike Stop, it does not
        /// close the socket itself.
        /// </summary>
        public void SafeStop()
        {
            startShuttingDown = true;
            SetForceNextMode(Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT);
        }
        /// <summary>
        /// Stores the received data in the handoff fields under the lock and runs
        /// NetworkReadCallBack on a new thread; a failure to start that thread is logged and
        /// rethrown.
        /// </summary>
        private void AsyncNetworkReadCallBack(byte[] dataIn, int tlen, EndPoint ServerEndPoint)
        {
            try
            {
                lock (this)
                {
                    ancDataIn = dataIn;
                    ancLen = tlen;
                    ancServerEndPoint = ServerEndPoint;
                }
                ThreadStart tStarter = new ThreadStart(NetworkReadCallBack);
                Thread tCore = new Thread(tStarter);
                tCore.Start();
            }
            catch (Exception e)
            {
                wr(e.Message);
                PrintStackTrace(e.StackTrace);
                throw e;
            }
        }
        /// <summary>
        /// Stores the outgoing data in the handoff fields under the lock and runs
        /// NetworkWriteCallBack on a new thread, so the caller returns before the datagram is sent.
        /// </summary>
        private void AsyncNetworkWriteCallBack(byte[] dataOut, int tlen, EndPoint ServerEndPoint)
        {
            try
            {
                lock (this)
                {
                    ancDataOut = dataOut;
                    ancLen = tlen;
                    ancServerEndPoint = ServerEndPoint;
                }
                ThreadStart tStarter = new ThreadStart(NetworkWriteCallBack);
                Thread tCore = new Thread(tStarter);
                tCore.Start();
            }
            catch (Exception e)
            {
                wr(e.Message);
                PrintStackTrace(e.StackTrace);
                throw e;
            }
        }
        /// <summary>
        /// Synchronous form: stores the data in the handoff fields and then runs the parameterless
        /// callback on the calling thread.
        /// </summary>
        public void NetworkReadCallBack(byte[] dataIn, int tlen, EndPoint ServerEndPoint)
        {
            lock (this)
            {
                ancDataIn = dataIn;
                ancLen = tlen;
                ancServerEndPoint = ServerEndPoint;
            }
            NetworkReadCallBack();
        }
        /// <summary>
        /// Logs its entry and takes a snapshot of the handoff read fields under the lock, then
        /// returns early while stopping or paused; exceptions are logged and rethrown to the
        /// caller.
        /// </summary>
        public void NetworkReadCallBack()
        {
            wr("");
            wr("");
            wr("NetworkReadCallBack");
            try
            {
                byte[] currentDataIn = null;
                int currentLen = -1;
                EndPoint currentServerEndPoint = null;

                lock (this)
                {
                    currentDataIn = ancDataIn;
                    currentLen = ancLen;
                    currentServerEndPoint = ancServerEndPoint;
                }


                if(shuttingDown)
                {
                    return;
                }                
                if (paused)
                {
                    return;
                }
            }
            catch (Exception e)
            {
                wr("Exception caught in NetworkReadCallBack.");
                wr(e.Message);
                PrintStackTrace(e.StackTrace);
                throw e;
            }
        }
        /// <summary>
        /// Holds lock(this) across the whole send. The inner method locks the same object again,
        /// which succeeds because Monitor locks are re-entrant, and no other thread can change the
        /// handoff fields between storing and sending.
        /// </summary>
        public void NetworkWriteCallBack(byte[] dataOut, int tlen, EndPoint ServerEndPoint)
        {
            lock (this)
            {
                ancDataOut = dataOut;
                ancLen = tlen;
                ancServerEndPoint = ServerEndPoint;
                NetworkWriteCallBack();
            }
        }
        /// <summary>
        /// Sends the stored array to the stored endpoint through clientSocket; tlen is only logged.
        /// While stopping or paused it returns without sending or counting, and the calling step
        /// still advances its mode. Exceptions are logged and rethrown, which sends
        /// ProcessCurrentMode into its catch.
        /// </summary>
        public void NetworkWriteCallBack()
        { 
            wr("");
            wr("");
            wr("NetworkWriteCallBack");
            try
            {
                byte[] currentDataOut = null;
                int currentLen = -1;
                EndPoint currentServerEndPoint = null;

                lock (this)
                {
                    currentDataOut = ancDataOut;
                    currentLen = ancLen;
                    currentServerEndPoint = ancServerEndPoint;
                }


                if (shuttingDown)
                {
                    return;
                }
                if (paused)
                {
                    return;
                }
                wr("DataOutLen: " + currentDataOut.Length + " TLen: " + currentLen);

                // The counters use the array length rather than tlen, matching what SendTo
                // transmits.
                totalDataOut += currentDataOut.Length;
                totalMsgsOut++;

                // Sends the whole array as one UDP datagram; the socket's send timeout applies.
                clientSocket.SendTo(currentDataOut, currentServerEndPoint);
            }
            catch (Exception e)
            {
                wr("Exception caught in NetworkWriteCallBack.");
                wr(e.Message);
                PrintStackTrace(e.StackTrace);
                throw e;
            }
        }
    }
}
