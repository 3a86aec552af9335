/*
 * Runs a UDP game-session server that groups clients, keyed by their "address:port" text, into
 * capped game rooms and answers small binary requests for a room's dungeon seed, a spawn id,
 * object publication and leaving. Construction reads config.txt under ./Eds3Server, opens an
 * optional debug log and builds the room collections; Start or run then binds the socket and loops
 * on ReceiveFrom. Each datagram is dispatched on its first byte by NetworkReadCallBack, either on
 * the listen thread or on a new thread with a copied buffer, and replies go back to the sender's
 * endpoint through NetworkWriteCallBack. The read and write paths pass data through the shared
 * anc* fields under lock(this), so requests are handled one at a time. Stop raises
 * closeAllClients, waits, then closes the socket and the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using com.elbedex.Eds3.unity;
using static com.elbedex.Eds3.Utils;


namespace com.elbedex.Eds3
{
    /// <summary>
    /// Holds all server state: settings read from config, the socket, traffic counters, the room
    /// list and the server-wide player index. One instance binds one address and port.
    /// </summary>
    public class Eds3Server
    {
        /// <summary>
        /// Sentinel sent in place of a seed when the sender has no room. GetNewDunGenSeed tops out
        /// at int.MaxValue - 2, so a real seed can never be confused with it.
        /// </summary>
        public const int DUN_GEN_SEED_ERROR = int.MaxValue;
        /// <summary>
        /// Sentinel sent as the spawn id when the sender is not registered in any room.
        /// </summary>
        public const int SPAWN_ID_ERROR = int.MaxValue;

        /// <summary>
        /// Page fetched by GetIsNetworkAvailableAsync; any non-empty response body counts as the
        /// network being available.
        /// </summary>
        public static string TEST_URL = "http://www.google.com";

        public const int MIB_INT = 1048576;
        public const int KIB_INT = 1024;

        /// <summary>
        /// wr reads the log file size only when wrCount is a multiple of this, e.g. at 25, 50 and
        /// 75 written lines, not on every line.
        /// </summary>
        public const int CHECK_LOG_SIZE_TICKS = 25;
        /// <summary>
        /// Size in bytes, about 4.77 MiB, at or above which the debug log is closed and recreated
        /// empty.
        /// </summary>
        public const int CHECK_LOG_SIZE = 5000000;

        /// <summary>
        /// Caps used by AssignGameRoom: with 10 rooms of 12 players each, the 121st distinct
        /// "address:port" client gets no room.
        /// </summary>
        public const int DEFAULT_MAX_GAME_ROOMS = 10;
        public const int DEFAULT_MAX_GAME_ROOM_PLAYERS = 12;

        public const bool DEFAULT_DEBUG_ON = false;

        /// <summary>
        /// UDP port bound when the config file gives no valid port.
        /// </summary>
        public const int DEFAULT_PORT = 49986;
        /// <summary>
        /// Milliseconds applied to both send and receive on the socket; the receive timeout is what
        /// lets the listen loop wake up without traffic and notice shuttingDown.
        /// </summary>
        public const int DEFAULT_TIMEOUT = 15000;
        public const int DEFAULT_CONNECTION_TIMEOUT = 15000;

        public const string DEFAULT_TITLE = "Eds3Server";
        public static string DEFAULT_LOCAL_IP_ADDRESS = GetLocalIPAddressStat();

        /// <summary>
        /// When true, each received datagram is handled on its own thread with a cloned buffer;
        /// when false, on the listen thread before the next receive.
        /// </summary>
        public static bool ASYNC_ON = true;

        /// <summary>
        /// Default buffer sizes; the L2 batch buffer also uses DEFAULT_OUT_BUFFER as the ceiling
        /// for one outgoing datagram.
        /// </summary>
        public const int DEFAULT_IN_BUFFER = 9000;
        public const int DEFAULT_OUT_BUFFER = 9000;

        /// <summary>
        /// Inclusive bounds checked by LoadSettings; a parsed value outside them falls back to the
        /// default, not to a value set by an earlier line.
        /// </summary>
        private const int MIN_PORT = 0;
        private const int MAX_PORT = 65534;
        private const int MIN_TIMEOUT = 0;
        private const int MAX_TIMEOUT = 65534;
        /// <summary>
        /// Config buffer sizes must lie in 1024..9000 inclusive; 512 or 10000 both become 9000.
        /// </summary>
        private const int MAX_IN_BUFFER_LENGTH = 9000;
        private const int MIN_IN_BUFFER_LENGTH = 1024;
        private const int MAX_OUT_BUFFER_LENGTH = 9000;
        private const int MIN_OUT_BUFFER_LENGTH = 1024;
        private const bool FORCE_PORT_USE = true;

        /// <summary>
        /// L2 publications from players farther than the limit are not forwarded. The limit is
        /// compared squared, 1000 * 1000 = 1,000,000, so MAX and MAX_SQR must be changed together.
        /// </summary>
        public static bool OBJ_PUBLISH_L2_DIST_LIMIT_ON = true;
        public static double OBJ_PUBLISH_L2_DIST_MAX_SQR = 1000000;
        public static double OBJ_PUBLISH_L2_DIST_MAX = 1000;

        /// <summary>
        /// Byte width the player-address field of an L2 record is padded toward, matching the 32
        /// noted where that field is copied.
        /// </summary>
        public static int IP_SER_LENGTH = 32;

        /// <summary>
        /// When true, wr flushes after every line, so the on-disk size seen by the rotation check
        /// includes all text; otherwise buffered lines may not be counted yet.
        /// </summary>
        public static bool FORCE_FLUSH = false;

        /// <summary>
        /// When true, every successful L1 or L2 publish reply ends with a two-byte set-mode
        /// command; when false that command is sent only while closeAllClients is set.
        /// </summary>
        public static bool SERVER_DRIVEN_MODE_ON = false;

        /// <summary>
        /// Shared generator for dungeon seeds, seeded from the low 32 bits of the current tick
        /// count.
        /// </summary>
        static Random rand = new Random((int)DateTime.Now.Ticks);

        /// <summary>
        /// Flags handed to Converter when packing outgoing values and unpacking incoming ones; the
        /// client must use matching byte order for the fields to decode.
        /// </summary>
        static bool REVERSE_TO_BYTES = false;
        static bool REVERSE_FROM_BYTES = false;

        /// <summary>
        /// Set by StartListening. The read and write callbacks read serverSocket, so calling them
        /// before it exists throws, and their catch blocks log it.
        /// </summary>
        IPEndPoint endPoint;
        EndPoint serverEndPoint;
        Socket serverSocket;

        /// <summary>
        /// Hand-off slots: the argument overloads of the read and write callbacks store the
        /// datagram, its length and endpoint here under lock(this), and the parameterless overloads
        /// read them back. ancLen and ancClientEndPoint are shared by reads and writes.
        /// </summary>
        byte[] ancDataIn;
        byte[] ancDataOut;
        int ancLen;
        EndPoint ancClientEndPoint;

        /// <summary>
        /// Four-character version text packed into every reply and stamped on each new game room.
        /// </summary>
        string version = "0101";
        string appName = DEFAULT_TITLE;
        string title = DEFAULT_TITLE;

        /// <summary>
        /// Traffic totals updated per handled message. They are int, so past int.MaxValue they wrap
        /// to negative in the default unchecked context.
        /// </summary>
        int totalDataIn = 0;
        int totalMsgsIn = 0;
        int totalDataOut = 0;
        int totalMsgsOut = 0;

        /// <summary>
        /// Receive buffer length taken from config; StartListening allocates the one reusable
        /// receive buffer with it.
        /// </summary>
        int inBufferSize = DEFAULT_IN_BUFFER;
        int outBufferSize = DEFAULT_OUT_BUFFER;

        int port = Eds3Server.DEFAULT_PORT;
        int timeout = Eds3Server.DEFAULT_TIMEOUT;

        /// <summary>
        /// Server-wide index from a client's "address:port" key to its GameRoom. It must stay in
        /// step with each room's own players map, which the join, drop and inactive-removal paths
        /// update together.
        /// </summary>
        Dictionary<string, GameRoom> players = null;
        /// <summary>
        /// Rooms in creation order; a room's id equals its index because the id is set to the count
        /// just before Add.
        /// </summary>
        List<GameRoom> gameRooms = null;

        /// <summary>
        /// Set by Stop; the listen loop and both callbacks return early once it is true.
        /// </summary>
        bool shuttingDown = false;
        int maxGameRooms = Eds3Server.DEFAULT_MAX_GAME_ROOMS;
        int maxGameRoomPlayers = Eds3Server.DEFAULT_MAX_GAME_ROOM_PLAYERS;

        /// <summary>
        /// Parts joined by the constructors into appDir, configFilePath and debugFilePath, relative
        /// to the working directory.
        /// </summary>
        string rootDir = ".";
        string appDir = "";
        string configFileName = "config.txt";
        string configFilePath = "";

        string debugFileName = "debug.txt";
        string debugFilePath = "";

        /// <summary>
        /// Gates all wr output and the debug file. It comes from config and is switched off if any
        /// debug file operation throws.
        /// </summary>
        bool debugOn = DEFAULT_DEBUG_ON;

        /// <summary>
        /// Writer for the debug log; null when debugging is off or after a failure, in which case
        /// wr prints to the console only.
        /// </summary>
        StreamWriter debug = null;
        StreamWriter fw = null;
        /// <summary>
        /// Number of lines written to the debug file since it was last opened; drives the periodic
        /// size check.
        /// </summary>
        int wrCount = 0;

        /// <summary>
        /// Address text StartListening binds to; it must parse with IPAddress.Parse.
        /// </summary>
        string localIpAddress = DEFAULT_LOCAL_IP_ADDRESS;

        /// <summary>
        /// Set through CloseAllClients; publish handlers then tell the sender to switch to its
        /// drop-client mode.
        /// </summary>
        bool closeAllClients = false;

        /// <summary>
        /// Optional application hooks; when null, each hook call is skipped and default wrappers
        /// are used.
        /// </summary>
        HandleEds3ServerComm commH = null;

        /// <summary>
        /// Sample wrapper whose GetTotalLength divides a publication's byte length to log an object
        /// count.
        /// </summary>
        GameObjectWrapper gowStatic = null;

        /// <summary>
        /// The order matters: LoadSettings must run before CreateDebugFile because debugOn comes
        /// from the config, and PrintEds3ModeValues comes after so its lines can reach the log
        /// file.
        /// </summary>
        public Eds3Server()
        {
            this.appDir = rootDir + Path.DirectorySeparatorChar + appName;
            this.configFilePath = appDir + Path.DirectorySeparatorChar + configFileName;
            this.debugFilePath = appDir + Path.DirectorySeparatorChar + debugFileName;
            Console.Out.WriteLine("");
            Console.Out.WriteLine("App Dir: " + appDir);
            Console.Out.WriteLine("Config Path: " + configFilePath);
            Console.Out.WriteLine("Debug Path: " + debugFilePath);
            Console.Out.WriteLine("Version: " + version);
            LoadSettings();
            CreateDebugFile();
            PrintEds3ModeValues();
            this.players = new Dictionary<string, GameRoom>();
            this.gameRooms = new List<GameRoom>();

            // Without a handler this is a GameObjectWrapperDefault.
            this.gowStatic = GetEmptyGameObjectWrapper();
        }

        /// <summary>
        /// Same start-up as the parameterless constructor, but the handler is stored first so
        /// GetEmptyGameObjectWrapper can ask it for the sample wrapper, and it is notified only
        /// once the room collections exist.
        /// </summary>
        public Eds3Server(HandleEds3ServerComm CommH)
        {
            this.appDir = this.rootDir + Path.DirectorySeparatorChar + appName;
            this.configFilePath = this.appDir + Path.DirectorySeparatorChar + configFileName;
            this.debugFilePath = this.appDir + Path.DirectorySeparatorChar + debugFileName;
            this.commH = CommH;
            Console.Out.WriteLine("");
            Console.Out.WriteLine("App Dir: " + appDir);
            Console.Out.WriteLine("Config Path: " + configFilePath);
            Console.Out.WriteLine("Debug Path: " + debugFilePath);
            Console.Out.WriteLine("Version: " + version);
            LoadSettings();
            CreateDebugFile();
            PrintEds3ModeValues();
            this.players = new Dictionary<string, GameRoom>();
            this.gameRooms = new List<GameRoom>();

            this.gowStatic = GetEmptyGameObjectWrapper();
            if (this.commH != null)
            {
                // The handler receives a fully built server whose socket is not bound yet; binding
                // happens in Start or run.
                this.commH.HandleEds3ServerInit(this);
            }
        }

        /// <summary>
        /// All modes in declaration order; read only by PrintEds3ModeValues.
        /// </summary>
        Eds3Server.Eds3ServerMode[] vals = new Eds3Server.Eds3ServerMode[] {
              Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_DUNGEN_SEED,
              Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_DUNGEN_SEED,
              Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_SPAWN_ID,
              Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_SPAWN_ID,
              Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L1,
              Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_OBJ_PUBLISH_L1,
              Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD,
              Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_DROP_CLIENT,
              Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_DROP_CLIENT,
              Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L2,
              Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_OBJ_PUBLISH_L2
        };

        /// <summary>
        /// Logs each mode's wire value through wr, so the list appears only with debug on. Since
        /// the values run 0 to 10 in order, each index equals its value.
        /// </summary>
        public void PrintEds3ModeValues() {
            for(int i = 0, l = this.vals.Length; i < l; i++)
            {
                this.wr("Idx: " + i + " Eds3Msg Value: " + (int)vals[i]);
            }
        }

        /// <summary>
        /// Wire ids carried in byte 0: RECEIVE values are what clients send, SEND values head the
        /// server's replies, and SET_MODE_CMD (6) starts a two-byte command whose second byte is a
        /// client mode.
        /// </summary>
        public enum Eds3ServerMode : int {
            SERVER_RECEIVE_REQUEST_DUNGEN_SEED = 0,
            SERVER_SEND_REQUESTED_DUNGEN_SEED = 1,
            SERVER_RECEIVE_REQUEST_SPAWN_ID = 2,
            SERVER_SEND_REQUESTED_SPAWN_ID = 3,
            SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L1 = 4,
            SERVER_SEND_REQUESTED_OBJ_PUBLISH_L1 = 5,
            SERVER_SEND_SET_MODE_CMD = 6,
            SERVER_RECEIVE_REQUEST_DROP_CLIENT = 7,
            SERVER_SEND_REQUESTED_DROP_CLIENT = 8,
            SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L2 = 9,
            SERVER_SEND_REQUESTED_OBJ_PUBLISH_L2 = 10,
        };

        /// <summary>
        /// Reads key=value lines. Keys are case-insensitive, a later duplicate overrides an earlier
        /// one, and unknown keys are ignored. An exception is printed and leaves whatever was set
        /// so far in place.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                Console.Out.WriteLine("");
                Console.Out.WriteLine("Loading settings...");
                Console.Out.WriteLine("Looking for data directory: " + this.appDir);
                // The directory is created if missing so an operator has a place for config.txt; a
                // failure here goes to the outer catch and skips the file.
                DirectoryInfo di = new DirectoryInfo(this.appDir);
                if (!di.Exists)
                {
                    Console.Out.WriteLine("Creating the app directory, this is where the config file should go, config.txt.");
                    Directory.CreateDirectory(this.appDir);
                }
                Console.Out.WriteLine("");
                Console.Out.WriteLine("Looking for config file: " + configFilePath);
                Console.Out.WriteLine("Entries in the config file are as follows.");
                Console.Out.WriteLine("port=[" + Eds3Server.DEFAULT_PORT + ": The desired port number.]");
                Console.Out.WriteLine("debug=[0: Set to 1/true for true, 0/false for false.]");
                Console.Out.WriteLine("connection_timeout_ms=[" + Eds3Server.DEFAULT_CONNECTION_TIMEOUT + ": The number of miliseconds to wait for socket timeout.]");
                Console.Out.WriteLine("in_buffer_size=[" + Eds3Server.DEFAULT_IN_BUFFER + ": The number of bytes for the input connection buffer.]");
                Console.Out.WriteLine("out_buffer_size=[" + Eds3Server.DEFAULT_OUT_BUFFER + ": The number of bytes for the output connection buffer.]");
                Console.Out.WriteLine("local_ip_address=[" + Eds3Server.DEFAULT_LOCAL_IP_ADDRESS + ": The local IP address to bind to.]");
                Console.Out.WriteLine("");
                FileInfo fi = new FileInfo(this.configFilePath);
                if (fi.Exists) {
                    Console.Out.WriteLine("Found a config file.");
                    Console.Out.WriteLine("Loading config file values...");
                    StreamReader sr = new StreamReader(this.configFilePath);
                    string line = sr.ReadLine();
                    while(line != null)
                    {
                        bool parsed = false;
                        int tempInt = 0;
                        IPAddress ipAddr;
                        string tempStr = "";
                        // Only lines with exactly one '=' are read: "port=1" gives two parts,
                        // while a blank line, a bare word or "a=b=c" gives one or three and is
                        // skipped.
                        string[] lineParts = line.Split('=');
                        if (lineParts.Length == 2)
                        {
                            string prop = lineParts[0];
                            string val = lineParts[1];
                            if ("PORT".Equals(prop.ToUpper()))
                            {
                                parsed = false;
                                // int.Parse throws on non-numeric text; the flag turns that into
                                // the fallback branch instead of aborting the whole load.
                                try { tempInt = int.Parse(val); parsed = true; } catch (Exception) { }
                                if (parsed)
                                {
                                    // Example: port=70000 exceeds 65534, so the port becomes 49986
                                    // even if an earlier line set a valid one.
                                    if ((tempInt >= Eds3Server.MIN_PORT) && (tempInt <= Eds3Server.MAX_PORT)) { this.port = tempInt; Console.Out.WriteLine("Found port: " + this.port); }
                                    else { this.port = Eds3Server.DEFAULT_PORT; Console.Out.WriteLine("Port outside bounds, using default timeout: " + this.port); }
                                }
                                else { this.port = Eds3Server.DEFAULT_PORT; Console.Out.WriteLine("Could not parse port, using default port: " + this.port); }
                            }
                            if ("DEBUG".Equals(prop.ToUpper()))
                            {
                                // Anything other than 1 or true, in any case, turns debug off;
                                // "yes" gives false.
                                tempStr = val.ToUpper();
                                if ("1".Equals(tempStr) || ("TRUE".Equals(tempStr)))
                                {
                                    this.debugOn = true;
                                }
                                else
                                {
                                    this.debugOn = false;
                                }
                                Console.Out.WriteLine("Found debug: " + this.debugOn.ToString());
                            }
                            if ("CONNECTION_TIMEOUT_MS".Equals(prop.ToUpper()))
                            {
                                parsed = false;
                                try { tempInt = int.Parse(val); parsed = true; } catch (Exception) { }
                                if (parsed)
                                {
                                    // 0 is in range; for Socket timeouts 0 means wait forever, so
                                    // the listen loop would then only wake on incoming traffic.
                                    if ((tempInt >= Eds3Server.MIN_TIMEOUT) && (tempInt <= Eds3Server.MAX_TIMEOUT)) { this.timeout = tempInt; Console.Out.WriteLine("Found timeout: " + this.timeout); }
                                    else { this.timeout = Eds3Server.DEFAULT_TIMEOUT; Console.Out.WriteLine("Timeout outside bounds, using default timeout: " + this.timeout); }
                                }
                                else { this.timeout = Eds3Server.DEFAULT_TIMEOUT; Console.Out.WriteLine("Could not parse timeout, using default timeout: " + this.timeout); }
                            }
                            if ("OUT_BUFFER_SIZE".Equals(prop.ToUpper()))
                            {
                                parsed = false;
                                try { tempInt = int.Parse(val); parsed = true; } catch (Exception) { }
                                if (parsed)
                                {
                                    // Same pattern as the other sizes: a parsed value outside
                                    // 1024..9000 resets to 9000.
                                    if ((tempInt >= Eds3Server.MIN_OUT_BUFFER_LENGTH) && (tempInt <= Eds3Server.MAX_OUT_BUFFER_LENGTH)) { this.outBufferSize = tempInt; Console.Out.WriteLine("Found out buffer size: " + this.outBufferSize); }
                                    else { this.outBufferSize = Eds3Server.DEFAULT_OUT_BUFFER; Console.Out.WriteLine("Out buffer size outside bounds, using default out buffer size: " + this.outBufferSize); }
                                }
                                else { this.outBufferSize = Eds3Server.DEFAULT_OUT_BUFFER; Console.Out.WriteLine("Could not parse out buffer size, using default out buffer size: " + this.outBufferSize); }
                            }
                            if ("IN_BUFFER_SIZE".Equals(prop.ToUpper()))
                            {
                                parsed = false;
                                try { tempInt = int.Parse(val); parsed = true; } catch (Exception) { }
                                if (parsed)
                                {
                                    if ((tempInt >= Eds3Server.MIN_IN_BUFFER_LENGTH) && (tempInt <= Eds3Server.MAX_IN_BUFFER_LENGTH)) { this.inBufferSize = tempInt; Console.Out.WriteLine("Found in buffer size: " + this.inBufferSize); }
                                    else { this.inBufferSize = Eds3Server.DEFAULT_IN_BUFFER; Console.Out.WriteLine("In buffer size outside bounds, using default in buffer size: " + this.inBufferSize); }
                                }
                                else { this.inBufferSize = Eds3Server.DEFAULT_IN_BUFFER; Console.Out.WriteLine("Could not parse in buffer size, using default in buffer size: " + this.inBufferSize); }
                            }
                            if ("LOCAL_IP_ADDRESS".Equals(prop.ToUpper()))
                            {
                                parsed = false;
                                try
                                {
                                    // long.Parse after stripping the dots accepts only digits, so
                                    // host names, IPv6 text and other forms fail before
                                    // IPAddress.Parse; the number itself is not kept.
                                    long temp = long.Parse(val.Replace(".", ""));
                                    ipAddr = IPAddress.Parse(val);
                                    parsed = true;
                                }
                                catch (Exception) { }
                                // The raw text, not the parsed IPAddress, is stored;
                                // StartListening parses it again at bind time.
                                if (parsed) { this.localIpAddress = val; Console.Out.WriteLine("Found local ip address: " + this.localIpAddress); }
                                else { this.localIpAddress = Eds3Server.DEFAULT_LOCAL_IP_ADDRESS; Console.Out.WriteLine("Could not parse local ip address, using default local ip address: " + this.localIpAddress); }
                            }
                        }
                        line = sr.ReadLine();
                    }
                    sr.Close();
                }
                else
                {
                    Console.Out.WriteLine("Could not find a config file.");
                    Console.Out.WriteLine("Loading default values...");
                    // Without a file every setting falls back, except localIpAddress, which
                    // already holds its default.
                    this.port = Eds3Server.DEFAULT_PORT;
                    this.debugOn = Eds3Server.DEFAULT_DEBUG_ON;
                    this.timeout = Eds3Server.DEFAULT_TIMEOUT;
                    this.outBufferSize = Eds3Server.DEFAULT_OUT_BUFFER;
                    this.inBufferSize = Eds3Server.DEFAULT_IN_BUFFER;
                }
            }
            catch (Exception ex)
            {
                Eds3Server.PrintStackTrace(ex.StackTrace);
            }
            // The returned task is not awaited, so the network check and its output may finish
            // after the constructor has returned.
            PrintConfigAsync();
        }

        /// <summary>
        /// Prints the effective settings, then resolves to whether TEST_URL answered with a
        /// non-empty body.
        /// </summary>
        public async Task<bool> PrintConfigAsync()
        {
            Console.Out.WriteLine("==========CURRENT CONFIG===========");
            Console.Out.WriteLine("Version: " + this.version);
            Console.Out.WriteLine("Found port: " + this.port);
            Console.Out.WriteLine("Found debug: " + this.debugOn.ToString());
            Console.Out.WriteLine("Found connection_timeout_ms: " + this.timeout + " ms");
            Console.Out.WriteLine("Found in_buffer_size: " + this.inBufferSize + " bytes");
            Console.Out.WriteLine("Found out_buffer_size: " + this.outBufferSize + " bytes");
            // Awaits an HTTP fetch; with no network this can last until HttpClient's default
            // 100-second timeout.
            bool b = await this.GetIsNetworkAvailableAsync();
            if (b) {
                GetLocalIPAddress();
                return true;
            } else {
                Console.Out.WriteLine("Network connection not found.");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the fetch yields a non-empty body. Connection errors and
        /// non-success status codes throw inside GetStringAsync and lead to false after the trace
        /// is printed.
        /// </summary>
        public async Task<bool> GetIsNetworkAvailableAsync() {
            try {
                Uri url = new Uri(Eds3Server.TEST_URL);
                using HttpClient client = new HttpClient();
                
                string responseString = await client.GetStringAsync(url);
                if ((responseString != null) && !"".Equals(responseString))
                {
                    return true;
                }
            }
            catch (Exception e) { PrintStackTrace(e.StackTrace); }
            return false;
        }

        public static string GetLocalIPAddressStat()
        {
            try
            {
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                PrintStackTrace(ex.StackTrace);
            }
            return "0.0.0.0";
        }

        /// <summary>
        /// Instance version with the same lookup, order of preference and fallback.
        /// </summary>
        public string GetLocalIPAddress()
        {
            try
            {
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                PrintStackTrace(ex.StackTrace);
            }
            return "0.0.0.0";
        }

        /// <summary>
        /// Writes directly to the console, so it shows regardless of debugOn.
        /// </summary>
        public void PrintState()
        {
            Console.Out.WriteLine("==========CURRENT STATE===========");
            Console.Out.WriteLine("GameRooms: " + this.gameRooms.Count);
            Console.Out.WriteLine("TotalPlayers: " + this.CountTotalPlayers());
        }

        /// <summary>
        /// Sums each room's players map, e.g. rooms holding 12, 12 and 3 give 27; it counts room
        /// entries, not the server-wide index.
        /// </summary>
        private int CountTotalPlayers()
        {
            int toreturn = 0;
            int l = this.gameRooms.Count;
            for(int i = 0; i < l; i++)
            {
                toreturn += this.gameRooms[i].players.Count;
            }
            return toreturn;
        }

        /// <summary>
        /// Writes each frame through wr, so nothing appears when debug is off; a null array writes
        /// nothing.
        /// </summary>
        private void PrintStackTrace(String[] st)
        {
            if(st != null) { for(int i = 0, l = st.Length; i < l; i++) { this.wr(st[i].ToString()); } }
        }

        /// <summary>
        /// Static so static members can report errors. It prefixes a millisecond Unix timestamp and
        /// writes to the console and to Debug, whose calls are compiled in only when DEBUG is
        /// defined. Null text writes nothing.
        /// </summary>
        public static void PrintStackTrace(String s)
        {
            if (s != null)
            {
                Console.Out.WriteLine(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ": " + s);
                Debug.WriteLine(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ": " + s);
            }
        }

        /// <summary>
        /// Does nothing unless debugOn. Each line goes to the console with a timestamp and, without
        /// one, to the debug file; a failed file write turns debugging off and drops the writer.
        /// </summary>
        public void wr(String s)
        {
            if (this.debugOn)
            {
                Console.Out.WriteLine(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ": " + s);
                // The console copy is already out; null becomes empty so the file gets a blank
                // line.
                if (s == null) { s = ""; }
                if (this.debug != null)
                {
                    try { this.debug.Write(s); this.debug.Write(this.debug.NewLine); if (Eds3Server.FORCE_FLUSH) { this.debug.Flush(); } }
                    catch (Exception e) { PrintStackTrace(e.StackTrace); this.debugOn = false; this.debug = null; }
                    this.wrCount++;
                }
                // Rotation: when wrCount is 25, 50 and so on, the on-disk length is read and, once
                // it reaches 5,000,000 bytes, the log is closed and reopened with append false,
                // which empties it and resets wrCount.
                if ((this.wrCount > 0) && (this.wrCount % Eds3Server.CHECK_LOG_SIZE_TICKS) == 0)
                {
                    FileInfo fi = new FileInfo(this.debugFilePath);
                    if (fi.Length >= Eds3Server.CHECK_LOG_SIZE)
                    {
                        try { this.debug.Flush(); this.debug.Close(); }
                        catch (Exception e) { PrintStackTrace(e.StackTrace); this.debugOn = false; this.debug = null; }
                        // append false truncates the existing file instead of extending it.
                        this.CreateDebugFile(false);
                    }
                }
            }
        }

        /// <summary>
        /// Opens in append mode, so logs from earlier runs are kept at start-up.
        /// </summary>
        private void CreateDebugFile()
        {
            CreateDebugFile(true);
        }

        /// <summary>
        /// Does nothing while debugOn is false. A missing file is created first; an existing one is
        /// opened with the given append flag. Any failure disables debugging and clears the writer.
        /// </summary>
        private void CreateDebugFile(bool append) {
            if (this.debugOn)
            {
                try
                {
                    FileInfo fi = new FileInfo(this.debugFilePath);
                    if (!fi.Exists) { fi.Create().Close(); this.debug = new StreamWriter(this.debugFilePath); }
                    else { this.debug = new StreamWriter(this.debugFilePath, append); }
                }
                catch (Exception e) { PrintStackTrace(e.StackTrace); this.debugOn = false; debug = null; }
                // Reset so the next size check comes 25 lines after reopening.
                this.wrCount = 0;
            }
        }

        /// <summary>
        /// Each step has its own guard, so a null or already closed writer does not stop the
        /// remaining steps.
        /// </summary>
        private void CloseDebugFile()
        {
            try { this.debug.Flush(); } catch (Exception) { };
            try { this.debug.Close(); } catch (Exception) { };
            try { this.fw.Flush(); } catch (Exception) { };
            try { this.fw.Close(); } catch (Exception) { };
        }

        /// <summary>
        /// Returns the handler's wrapper when a handler is set, else a default one; used for the
        /// sample wrapper at construction.
        /// </summary>
        public GameObjectWrapper GetEmptyGameObjectWrapper() {
            if (this.commH != null) { return this.commH.GetEmptyGameObjectWrapper(); }
            return new GameObjectWrapperDefault();
        }

        public HandleEds3ServerComm GetCommH() { return this.commH; }
        public void SetCommH(HandleEds3ServerComm commH) { this.commH = commH; }

        public void SetPort(int p) { this.port = p; }
        /// <summary>
        /// Non-numeric text leaves the port unchanged, and no range check applies here, unlike
        /// config loading. The value only matters if set before the socket binds.
        /// </summary>
        public void SetPort(string p)
        {
            int temp = -1; bool b = int.TryParse(p, out temp);
            if (b == true) { this.port = temp; }
        }

        public bool IsShuttingDown() { return this.shuttingDown; }

        public string GetTitle() { return this.title; }

        public Dictionary<string, GameRoom> GetPlayers() { return this.players; }

        public bool GetDebugOn() { return this.debugOn; }
        public string GetDebugFilePath() { return this.debugFilePath; }
        public string GetDebugFileName() { return this.debugFileName; }

        public string GetAppName() { return this.appName; }

        public int GetPort() { return this.port; }

        public string GetRootDir() { return this.rootDir; }
        public string GetAppDir() { return this.appDir; }

        public string GetConfigFileName() { return this.configFileName; }
        public string GetConfigFilePath() { return this.configFilePath; }

        public bool GetShuttingDown() { return this.shuttingDown; }

        public string GetLocalIpAddress() { return this.localIpAddress; }
        public void SetLocalIpAddress(string ip) { this.localIpAddress = ip; }

        /// <summary>
        /// rand.Next(int.MaxValue) returns 0..int.MaxValue-1, so the seed ranges over
        /// -1..int.MaxValue-2 and never equals DUN_GEN_SEED_ERROR.
        /// </summary>
        private int GetNewDunGenSeed() {
            return Eds3Server.rand.Next(int.MaxValue) - 1;
        }

        /// <summary>
        /// Returns true if the key already exists in any room; otherwise joins the first room below
        /// maxGameRoomPlayers, or opens a new room when none has space and fewer than maxGameRooms
        /// exist. On success the player goes into the room and the server index; on failure its ids
        /// become -1 and false is returned.
        /// </summary>
        private bool AssignGameRoom(Player p)
        {
            if (p == null) { return false; }

            int l = this.gameRooms.Count;
            GameRoom temp = null;
            bool roomToShareFound = false;
            int roomToShareFoundIdx = 0;
            string ip = p.ip; int port = p.port;
            // The scan covers every room even after a free room is found, because a later room may
            // already hold this key.
            for (int i = 0; i < l; i++) {
                temp = this.gameRooms[i];
                if ((temp != null) && (temp.players.ContainsKey(p.ip))) { this.wr(ip + ":" + port + ": Player already exists."); return true; }
                // Only the first room with space is remembered; a room with exactly 12 players
                // counts as full.
                if ((temp != null) && (temp.players.Count < this.maxGameRoomPlayers) && (!roomToShareFound)) {
                    this.wr(ip + ":" + port + ": Player doesn't already exist, but room does.");
                    roomToShareFoundIdx = i; 
                    roomToShareFound = true;
                }
            }
            if (!roomToShareFound) {
                if (this.gameRooms.Count < this.maxGameRooms)
                {
                    this.wr(ip + ":" + port + ": Register a new game room.");
                    temp = new GameRoom();
                    temp.serverVersion = this.version;
                    temp.dunGenSeed = this.GetNewDunGenSeed();
                    // Set before Add, so the id matches the index the room receives.
                    temp.id = this.gameRooms.Count;
                    temp.eds3server = this;
                    this.gameRooms.Add(temp);
                    p.roomId = this.gameRooms.IndexOf(temp);
                    temp.players.Add(p.ip, p);
                    // The player id is the hash code of the Player object just stored in the room.
                    p.id = temp.players[p.ip].GetHashCode();
                    // The spawn slot comes from the room, which can hand back ids returned to
                    // freeSpawns by dropped players.
                    p.spawnId = temp.GetSpawnId();
                    this.players.Add(p.ip, temp);
                }
                else
                {
                    // The player is not added to this.players, so the seed handler's lookup that
                    // follows fails and the client receives DUN_GEN_SEED_ERROR.
                    this.wr(ip + ":" + port + ": Max rooms reached."); temp = null;
                    p.roomId = -1;
                    p.id = -1;
                    p.spawnId = -1;
                }
            }
            else
            {
                this.wr(ip + ":" + port + ": Get existing game room.");
                temp = this.gameRooms[roomToShareFoundIdx];
                p.roomId = this.gameRooms.IndexOf(temp);
                temp.players.Add(p.ip, p);
                p.id = temp.players[p.ip].GetHashCode();
                p.spawnId = temp.GetSpawnId();
                this.players.Add(p.ip, temp);
            }
            if(temp != null) {
                this.wr(ip + ":" + port + ": Assigning player to room: " + p.roomId + " player id: " + p.id);
                return true;
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// True when the key is absent. A null index is replaced by an empty one, after which every
        /// key counts as new.
        /// </summary>
        private bool IsNewPlayer(string ip)
        {
            if(this.players != null)
            {
                if (players.ContainsKey(ip)) { return false; } else { return true; }
            }
            else
            {
                this.players = new Dictionary<string, GameRoom>(); return true;
            }
        }

        private bool IsExistingPlayer(string ip)
        {
            return !this.IsNewPlayer(ip);
        }

        /// <summary>
        /// Console commands, trimmed and lowercased. All output goes through wr, so it is visible
        /// only with debug on. listplayers and listlagplayers take a room index after a dash, e.g.
        /// "listplayers-0"; a missing, non-numeric or out-of-range index prints nothing.
        /// </summary>
        public void ProcessCmd(String cmd)
        {
            this.wr("server processCmd: " + cmd);
            if (cmd != null) { cmd = cmd.ToLower().Trim();
                if(cmd.Equals("help"))
                {
                    this.wr("q: Quit server.");
                    this.wr("netstats: Print general network stats.");
                    this.wr("listrooms: Lists current game rooms.");
                    this.wr("listplayers-[game room index]: List players in the given game room index.");
                    this.wr("listlagplayers-[game room index]: List network lag players in the given game room index.");
                }
                else if (cmd.Equals("q"))
                {
                    this.wr("Stopping server...");
                    // Stop blocks this caller for its 3-second wait before the socket closes.
                    this.Stop();
                }
                else if (cmd.Equals("netstats")) {
                    this.wr("TotalNetworkDataIn: " + this.totalDataIn);
                    this.wr("TotalNetworkMsgsIn: " + this.totalMsgsIn);
                    this.wr("TotalNetworkDataOut: " + this.totalDataOut);
                    this.wr("TotalNetworkMsgsOut: " + this.totalMsgsOut);
                }
                else if(cmd.Equals("listrooms")) {
                    int l = this.gameRooms.Count;
                    this.wr("Scanning " + l + " rooms...");
                    for(int i = 0; i < l; i++)
                    {
                        this.wr("RoomIdx: " + i); this.wr(this.gameRooms[i].ToString());
                    }
                }
                else if(cmd.IndexOf("listplayers") != -1) {
                    String[] cmdParts = null;
                    if(cmd.IndexOf("-") != -1) {
                        cmdParts = cmd.Split('-');
                        // Only the text between the first and second dash is read;
                        // "listplayers-1-x" lists room 1.
                        int roomIdx; if (!int.TryParse(cmdParts[1], out roomIdx)) { roomIdx = -1; }
                        GameRoom r = ((roomIdx >= 0) && (roomIdx < this.gameRooms.Count)) ? this.gameRooms[roomIdx] : null;
                        Player p = null;
                        int i = 0;
                        if(r != null) {
                            // Uses the same monitor as the network read path, so a room's player
                            // map is not changed by an incoming message while it is listed.
                            lock (this) foreach(String s in r.players.Keys) {
                                p = r.players[s];
                                this.wr("PlayerIdx: " + (i+1)); this.wr(p.ToString());
                                i++;
                            }
                        }
                    } else {
                        this.wr("No room specified...");
                    }
                }
                else if(cmd.IndexOf("listlagplayers") != -1) {
                    String[] cmdParts = null;
                    if(cmd.IndexOf("-") != -1) {
                        cmdParts = cmd.Split('-');
                        int roomIdx; if (!int.TryParse(cmdParts[1], out roomIdx)) { roomIdx = -1; }
                        GameRoom r = ((roomIdx >= 0) && (roomIdx < this.gameRooms.Count)) ? this.gameRooms[roomIdx] : null;
                        int i = 0;
                        if(r != null) {
                            lock (this) foreach(Player p2 in r.lagPlayers) {
                                this.wr("LagPlayerIdx: " + (i+1)); this.wr(p2.ToString());
                                i++;
                            }
                        }
                    } else {
                        this.wr("No room specified...");
                    }
                }
            }
        }

        /// <summary>
        /// Listens on the calling thread and returns only when the loop ends; Start runs the same
        /// loop on a new thread instead.
        /// </summary>
        public void run()
        {
            this.StartListening();
        }

        /// <summary>
        /// Binds a UDP socket to localIpAddress:port and receives until shutdown. One buffer is
        /// reused for every datagram, so only the async path, which clones it, may keep its
        /// contents past the next receive.
        /// </summary>
        private void StartListening()
        {
            try
            {
                this.wr("StartListening on: " + this.localIpAddress + ":" + this.port);
                this.endPoint = new IPEndPoint(IPAddress.Parse(this.localIpAddress), this.port);
                this.serverEndPoint = this.endPoint;
                // IPv4 datagram socket, so localIpAddress must be an IPv4 address; config parsing
                // accepts only dotted-digit text.
                this.serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
                this.serverSocket.SendTimeout = this.timeout;
                this.serverSocket.ReceiveTimeout = this.timeout;
                // Bind throws if the address is not local to this host or the port is taken; that
                // goes to the outer catch and the server never listens.
                this.serverSocket.Bind(this.serverEndPoint);
                this.wr("Listening on port: " + this.port + " Local IP: " + endPoint.Address);
                byte[] dataIn = new byte[this.inBufferSize];
                int tlen = -1;
                // Overwritten by ReceiveFrom with each sender's address and port.
                IPEndPoint clientEndPoint = new IPEndPoint(IPAddress.Any, 0);
                EndPoint clientEndPointBase = clientEndPoint;
                while (!this.shuttingDown)
                {
                    try
                    {
                        // Blocks until a datagram arrives or the receive timeout passes. A timeout
                        // throws and is swallowed below, so the loop rechecks shuttingDown at
                        // least once per timeout period.
                        tlen = this.serverSocket.ReceiveFrom(dataIn, ref clientEndPointBase);
                        if (ASYNC_ON) { this.AsyncNetworkReadCallBack(dataIn, tlen, clientEndPointBase); } else { this.NetworkReadCallBack(dataIn, tlen, clientEndPointBase); }
                    }
                    catch (Exception e) { /*empty read skip it*/ }
                    if (this.shuttingDown) { break; } 
                    // Closing the socket in Stop makes the pending receive throw; these checks
                    // then end the loop instead of spinning.
                    if(!this.serverSocket.IsBound) { break;  }
                }
            }
            catch (Exception e) { if (!this.shuttingDown) { this.wr(e.Message); PrintStackTrace(e.StackTrace); } }
        }

        /// <summary>
        /// Order matters: closeAllClients is set first, and the 3-second sleep gives clients' next
        /// publish requests time to receive the drop-client command before the socket closes. The
        /// log closes last so shutdown lines can still be written.
        /// </summary>
        public void Stop()
        {
            this.CloseAllClients(true);
            try { Thread.Sleep(3000); } catch (Exception) { };
            this.shuttingDown = true;
            if (this.serverSocket != null) { this.serverSocket.Close(); }
            this.CloseDebugFile();
        }

        /// <summary>
        /// Starts a new thread for the listen loop and returns at once; a new Thread is a
        /// foreground thread by default, so it keeps the process alive until the loop ends.
        /// </summary>
        public void Start()
        {
            this.wr("Starting: " + this.title + " Version: " + this.version);
            ThreadStart start = new ThreadStart(StartListening);
            Thread startThread = new Thread(start);
            startThread.Start();
        }

        /// <summary>
        /// Only sets the flag; clients are told to drop when they next send an L1 or L2 publish,
        /// and a malformed publish also gets the drop command while the flag is set.
        /// </summary>
        public void CloseAllClients(bool b)
        {
            this.closeAllClients = b;
        }


        /// <summary>
        /// Hands each datagram to a new thread. The buffer is cloned because the listen loop
        /// overwrites it on the next receive. The worker takes lock(this), so workers run in turn
        /// rather than in parallel.
        /// </summary>
        public void AsyncNetworkReadCallBack(byte[] dataIn, int tlen, EndPoint clientEndPoint)
        {
            try
            {
                lock (this)
                {
                    // These slots are overwritten again by NetworkReadCallBack on the worker
                    // thread before being read.
                    this.ancDataIn = dataIn;
                    this.ancLen = tlen;
                    this.ancClientEndPoint = clientEndPoint;
                }
                byte[] dataCopy = (byte[])dataIn.Clone();
                ThreadStart start = new ThreadStart(() => this.NetworkReadCallBack(dataCopy, tlen, clientEndPoint));
                Thread startThread = new Thread(start);
                startThread.Start();
            }
            catch (Exception e) { this.wr(e.Message); PrintStackTrace(e.StackTrace); }
        }

        /// <summary>
        /// Stores the outgoing message in the shared slots under the lock, then starts a thread
        /// that reads them back through the parameterless NetworkWriteCallBack.
        /// </summary>
        public void AsyncNetworkWriteCallBack(byte[] dataOut, int tlen, EndPoint clientEndPoint)
        {
            try
            {
                lock (this)
                {
                    this.ancDataOut = dataOut;
                    this.ancLen = tlen;
                    this.ancClientEndPoint = clientEndPoint;
                }
                ThreadStart start = new ThreadStart(NetworkWriteCallBack);
                Thread startThread = new Thread(start);
                startThread.Start();
            }
            catch (Exception e) { this.wr(e.Message); PrintStackTrace(e.StackTrace); }
        }

        /// <summary>
        /// Stores the datagram in the shared slots and runs the parameterless handler while still
        /// holding the lock. C# monitors are re-entrant, so the nested lock(this) in the reply path
        /// does not block.
        /// </summary>
        public void NetworkReadCallBack(byte[] dataIn, int tlen, EndPoint clientEndPoint)
        {
            lock (this)
            {
                this.ancDataIn = dataIn;
                this.ancLen = tlen;
                this.ancClientEndPoint = clientEndPoint;
                this.NetworkReadCallBack();
            }
        }

        /// <summary>
        /// Dispatches on byte 0 of ancDataIn. Each known request carries a 4-byte client version at
        /// bytes 1..4 and an 8-byte client send time at 5..12; handlers look up the sender by
        /// "address:port", update its stats and reply to the same endpoint. Ids it does not know go
        /// to commH.HandleProcessModeUnknown, or are ignored without a handler.
        /// </summary>
        public void NetworkReadCallBack()
        {
            this.wr("");
            this.wr("");
            this.wr("NetworkReadCallBack called ");
            try
            {
                int tlen; EndPoint cep; IPEndPoint cepipEndPoint;
                tlen = this.ancLen;
                cep = this.ancClientEndPoint;
                // The cast holds for the IPv4 socket used here, whose remote endpoints are
                // IPEndPoint.
                cepipEndPoint = (IPEndPoint)cep;
                if (this.shuttingDown) { return; }
                if(!this.serverSocket.IsBound) { return; }
                // Counted before dispatch, so datagrams with unknown ids are included in the
                // totals.
                this.totalDataIn += tlen;
                this.totalMsgsIn++;
                byte[] dataIn = this.ancDataIn;
                IPAddress ipAddress = cepipEndPoint.Address;
                string ip = ipAddress.ToString(); int port = cepipEndPoint.Port;
                // The player key includes the source port, so the same host sending from another
                // port is a separate player.
                ip = ip + ":" + port;
                Player p = null; GameRoom g = null; 
                if (dataIn != null) {
                    this.wr("Found request id: " + dataIn[0]);
                    if (dataIn[0] == (int)Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_DUNGEN_SEED)
                    {
                        this.wr(ip + ":" + port + ": Receiving SERVER_RECEIVE_REQUEST_DUNGEN_SEED msg.");
                        int dungenseed = -1;
                        // string value = Converter.toString(bytes) <= Unpacking
                        String clVer = Converter.toString(new byte[] { dataIn[1], dataIn[2], dataIn[3], dataIn[4] }, REVERSE_FROM_BYTES);
                        // long value = Converter.toLong(bytes) <= Unpacking
                        long oldTimestamp = Converter.toLong(new byte[] { dataIn[5], dataIn[6], dataIn[7], dataIn[8], dataIn[9], dataIn[10], dataIn[11], dataIn[12] }, REVERSE_FROM_BYTES);
                        long newTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        // Pairs the client's send time with the server's receive time; the logged
                        // diff is transport time only if the two clocks agree.
                        MsgStats ms = new MsgStats(oldTimestamp, newTimestamp);
                        this.wr(ip + ":" + port + ": XportTime: " + ms.diff + " ms");

                        // Only the seed request registers new players; the spawn, drop and publish
                        // requests need an existing registration.
                        if(this.IsNewPlayer(ip)) {
                            p = new Player(ip);
                            p.ip = ip;
                            p.port = port;
                            p.ipAddress = ipAddress;
                            p.clientVersion = clVer;
                            this.AssignGameRoom(p);
                        }
                        // A missing key throws KeyNotFoundException, which is caught and treated
                        // as having no room.
                        try { g = this.players[ip]; } catch (Exception ex) { PrintStackTrace(ex.StackTrace); g = null; }
                        if (g != null)
                        {
                            p = g.players[ip];
                            if (p != null)
                            {
                                p.port = port;
                                p.ipAddress = ipAddress;
                                p.clientVersion = clVer;
                                // Every player in a room receives the room's seed, so all of them
                                // get the same value.
                                dungenseed = g.dunGenSeed;
                                long startTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                // Player Management Start
                                p.lastCommTimeMs = oldTimestamp;
                                // lastCommTimeMs was just set to the client's own timestamp, not
                                // server time, before the stats and lag updates run.
                                p.LogMsgStats(ms);
                                g.UpdateGameRoomStats();
                                g.UpdateLaggedInactivePlayers();

                                long endTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                long diffTime = endTime - startTime;
                                this.wr(ip + ":" + port + ": Player maintenance took: " + diffTime + " ms");
                                // Player Management End
                            } else {
                                p = null;
                                dungenseed = Eds3Server.DUN_GEN_SEED_ERROR;
                                this.wr(ip + ":" + port + ": Message chain dying...");
                            }
                        } else {
                            p = null;
                            dungenseed = Eds3Server.DUN_GEN_SEED_ERROR;
                            this.wr(ip + ":" + port + ": Message chain dying...");
                        }
                        this.wr(ip + ":" + port + ": ServerVersion: " + this.version);
                        this.wr(ip + ":" + port + ": ClientVersion: " + clVer);
                        this.wr(ip + ":" + port + ": DunGenSeed: " + dungenseed);
                        this.wr(ip + ":" + port + ": SentOn: " + oldTimestamp);
                        this.wr(ip + ":" + port + ": ReceivedOn: " + newTimestamp);
                        // byte[] value = Converter.toByte(ValueType) => Packing
                        // byte value = bytes[index] <= Unpacking
                        byte[] com = new byte[] { Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_DUNGEN_SEED, REVERSE_TO_BYTES)[3] };
                        // Reply layout: one id byte taken from index 3 of the packed int, the
                        // server version, the seed and the server send time. With a 4-byte version
                        // and a 4-byte int that is 1 + 4 + 4 + 8 = 17 bytes.
                        byte[] sv = Converter.toByte(version, REVERSE_TO_BYTES);
                        byte[] dgs = Converter.toByte(dungenseed, REVERSE_TO_BYTES);
                        byte[] time = Converter.toByte(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), REVERSE_TO_BYTES);
                        int tlenOut = com.Length + sv.Length + dgs.Length + time.Length;
                        byte[] tba = new byte[tlenOut];
                        Array.Copy(com, 0, tba, 0, com.Length);
                        Array.Copy(sv, 0, tba, com.Length, sv.Length);
                        Array.Copy(dgs, 0, tba, com.Length + sv.Length, dgs.Length);
                        Array.Copy(time, 0, tba, com.Length + sv.Length + dgs.Length, time.Length);
                        this.wr(ip + ":" + port + ": Sending SERVER_SEND_REQUESTED_DUNGEN_SEED msg");
                        // Sent on this thread while the lock is still held, before the next
                        // message is handled.
                        this.NetworkWriteCallBack(tba, tba.Length, cep);
                    } else if (dataIn[0] == (int)Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_SPAWN_ID) {
                        this.wr(ip + ":" + port + ": Found SERVER_RECEIVE_REQUEST_SPAWN_ID msg.");
                        int sid = -1;
                        // string value = Converter.toString(bytes) <= Unpacking
                        String clVer = Converter.toString(new byte[] { dataIn[1], dataIn[2], dataIn[3], dataIn[4] }, REVERSE_FROM_BYTES);
                        // long value = Converter.toLong(bytes) <= Unpacking
                        long oldTimestamp = Converter.toLong(new byte[] { dataIn[5], dataIn[6], dataIn[7], dataIn[8], dataIn[9], dataIn[10], dataIn[11], dataIn[12] }, REVERSE_FROM_BYTES);
                        long newTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        MsgStats ms = new MsgStats(oldTimestamp, newTimestamp);
                        this.wr(ip + ":" + port + ": XportTime: " + ms.diff + " ms");
                        // Unlike the seed request, an unknown sender is not registered here and
                        // receives SPAWN_ID_ERROR.
                        try { g = this.players[ip]; } catch (Exception ex) { PrintStackTrace(ex.StackTrace); g = null; }
                        if (g != null)
                        {
                            p = g.players[ip];
                            if (p != null)
                            {
                                p.port = port;
                                p.ipAddress = ipAddress;
                                sid = p.spawnId;
                                long startTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                // Player Management Start
                                p.lastCommTimeMs = oldTimestamp;
                                p.LogMsgStats(ms);
                                g.UpdateGameRoomStats();
                                g.UpdateLaggedInactivePlayers();

                                long endTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                long diffTime = endTime - startTime;
                                this.wr(ip + ":" + port + ": Player maintenance took: " + diffTime + " ms");
                                // Player Management End
                            } else {
                                p = null;
                                sid = Eds3Server.SPAWN_ID_ERROR;
                                this.wr(ip + ":" + port + ": Message chain dying...");
                            }
                        } else {
                            p = null;
                            sid = Eds3Server.SPAWN_ID_ERROR;
                            this.wr(ip + ":" + port + ": Message chain dying...");
                        }
                        this.wr(ip + ":" + port + ": ServerVersion: " + this.version);
                        this.wr(ip + ":" + port + ": ClientVersion: " + clVer);
                        this.wr(ip + ":" + port + ": SpawnId/PlayerId: " + sid);
                        this.wr(ip + ":" + port + ": SentOn: " + oldTimestamp);
                        this.wr(ip + ":" + port + ": ReceivedOn: " + newTimestamp);
                        // byte[] value = Converter.toByte(ValueType) => Packing
                        // byte value = bytes[index] <= Unpacking
                        byte[] com = new byte[] { Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_SPAWN_ID, REVERSE_TO_BYTES)[3] };
                        byte[] sv = Converter.toByte(version, REVERSE_TO_BYTES);
                        byte[] sidb = Converter.toByte(sid, REVERSE_TO_BYTES);
                        byte[] time = Converter.toByte(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), REVERSE_TO_BYTES);
                        int tlenOut = com.Length + sv.Length + sidb.Length + time.Length;
                        byte[] tba = new byte[tlenOut];
                        Array.Copy(com, 0, tba, 0, com.Length);
                        Array.Copy(sv, 0, tba, com.Length, sv.Length);
                        Array.Copy(sidb, 0, tba, com.Length + sv.Length, sidb.Length);
                        Array.Copy(time, 0, tba, com.Length + sv.Length + sidb.Length, time.Length);
                        this.wr(ip + ":" + port + ": Sending SERVER_SEND_REQUESTED_SPAWN_ID msg");
                        this.NetworkWriteCallBack(tba, tba.Length, cep);
                    } else if(dataIn[0] == (int)Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_DROP_CLIENT) {
                        this.wr(ip + ":" + port + ": Found SERVER_RECEIVE_REQUEST_DROP_CLIENT msg.");
                        // Result codes sent back: 2 means removed from its room, 1 means a room
                        // was found but the player was not in it (the index entry is still
                        // removed), 0 means no room.
                        int resultId = 0;
                        // string value = Converter.toString(bytes) <= Unpacking
                        String clVer = Converter.toString(new byte[] { dataIn[1], dataIn[2], dataIn[3], dataIn[4] }, REVERSE_FROM_BYTES);
                        // long value = Converter.toLong(bytes) <= Unpacking
                        long oldTimestamp = Converter.toLong(new byte[] { dataIn[5], dataIn[6], dataIn[7], dataIn[8], dataIn[9], dataIn[10], dataIn[11], dataIn[12] }, REVERSE_FROM_BYTES);
                        long newTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        MsgStats ms = new MsgStats(oldTimestamp, newTimestamp);
                        this.wr(ip + ":" + port + ": XportTime: " + ms.diff + " ms");
                        try { g = this.players[ip]; } catch (Exception ex) { PrintStackTrace(ex.StackTrace); g = null; }
                        if (g != null)
                        {
                            p = g.players[ip];
                            if (p != null)
                            {
                                p.port = port;
                                p.ipAddress = ipAddress;
                                // The player leaves the room, its lag and inactive lists and the
                                // index before the room updates below run, and its spawn id
                                // returns to freeSpawns for the next joiner.
                                g.players.Remove(ip);
                                if (g.lagPlayers.Contains(p)) { g.lagPlayers.Remove(p); }
                                if (g.inactivePlayers.Contains(p)) { g.inactivePlayers.Remove(p); }
                                this.players.Remove(ip);
                                g.freeSpawns.Add(p.spawnId);
                                resultId = 2;
                                long startTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                // Player Management Start
                                p.lastCommTimeMs = 0;
                                // lastCommTimeMs was just set to zero for the departing player
                                // before its final stats are logged.
                                p.LogMsgStats(ms);
                                g.UpdateGameRoomStats();
                                g.UpdateLaggedInactivePlayers();

                                long endTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                long diffTime = endTime - startTime;
                                this.wr(ip + ":" + port + ": Player maintenance took: " + diffTime + " ms");
                                // Player Management End
                            } else {
                                p = null;
                                this.players.Remove(ip);
                                resultId = 1;
                                this.wr(ip + ":" + port + ": Message chain dying...");
                            }
                        } else {
                            p = null;
                            resultId = 0;
                            this.wr(ip + ":" + port + ": Message chain dying...");
                        }
                        this.wr(ip + ":" + port + ": ServerVersion: " + this.version);
                        this.wr(ip + ":" + port + ": ClientVersion: " + clVer);
                        this.wr(ip + ":" + port + ": ResultId: " + resultId);
                        this.wr(ip + ":" + port + ": SentOn: " + oldTimestamp);
                        this.wr(ip + ":" + port + ": ReceivedOn: " + newTimestamp);
                        // byte[] value = Converter.toByte(ValueType) => Packing
                        // byte value = bytes[index] <= Unpacking
                        byte[] com = new byte[] { Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_DROP_CLIENT, REVERSE_TO_BYTES)[3] };
                        byte[] sv = Converter.toByte(version, REVERSE_TO_BYTES);
                        byte[] r = Converter.toByte(resultId, REVERSE_TO_BYTES);
                        byte[] time = Converter.toByte(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), REVERSE_TO_BYTES);
                        int tlenOut = com.Length + sv.Length + r.Length + time.Length;
                        byte[] tba = new byte[tlenOut];
                        Array.Copy(com, 0, tba, 0, com.Length);
                        Array.Copy(sv, 0, tba, com.Length, sv.Length);
                        Array.Copy(r, 0, tba, com.Length + sv.Length, r.Length);
                        Array.Copy(time, 0, tba, com.Length + sv.Length + r.Length, time.Length);
                        this.wr(ip + ":" + port + ": Sending SERVER_SEND_REQUESTED_DROP_CLIENT msg");
                        this.NetworkWriteCallBack(tba, tba.Length, cep);
                    } else if(dataIn[0] == (int)Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L1) {
                        this.wr(ip + ":" + port + ": Found SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L1 msg.");
                        String clVer = Converter.toString(new byte[] { dataIn[1], dataIn[2], dataIn[3], dataIn[4] }, REVERSE_FROM_BYTES);
                        // long value = Converter.toLong(bytes) <= Unpacking
                        long oldTimestamp = Converter.toLong(new byte[] { dataIn[5], dataIn[6], dataIn[7], dataIn[8], dataIn[9], dataIn[10], dataIn[11], dataIn[12] }, REVERSE_FROM_BYTES);
                        long newTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        MsgStats ms = new MsgStats(oldTimestamp, newTimestamp);
                        this.wr(ip + ":" + port + ": XportTime: " + ms.diff + " ms");

                        // The spawn id the sender reports for itself; it is only logged.
                        int inSpawnId = Converter.toInt(new byte[] { dataIn[13], dataIn[14], dataIn[15], dataIn[16] }, REVERSE_FROM_BYTES);

                        // Payload length at bytes 17..20; the payload itself starts at byte 21.
                        int dataLen = Converter.toInt(new byte[] { dataIn[17], dataIn[18], dataIn[19], dataIn[20] }, REVERSE_FROM_BYTES);
                        byte[] dataArr = null;
                        // The length must fit in the datagram: with tlen 121 a length of 100 is
                        // accepted (21 + 100 = 121) and 101 rejected, as are negative lengths. A
                        // bad length gets a mode reply and ends handling.
                        try { if ((dataLen < 0) || (dataLen > tlen - 21)) { throw new FormatException("Serialized objects length " + dataLen + " does not fit the received data of " + tlen + " bytes."); } dataArr = new byte[dataLen]; Array.Copy(dataIn, 21, dataArr, 0, dataArr.Length); }
                        catch (Exception ex)
                        {
                            byte id = Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD, REVERSE_TO_BYTES)[3];
                            byte mode;
                            // During shutdown even a malformed packet gets the drop-client
                            // command; otherwise the client is told to wait.
                            if (this.closeAllClients)
                            {
                                this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to CLIENT_SEND_REQUEST_DROP_CLIENT");
                                mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT)[3];
                            }
                            else
                            {
                                this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to WAITING");
                                mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.WAITING)[3];
                            }
                            byte[] tbas = new byte[] { id, mode };
                            this.NetworkWriteCallBack(tbas, tbas.Length, cep);
                            return;
                        }
                        try { g = this.players[ip]; } catch (Exception ex) { PrintStackTrace(ex.StackTrace); g = null; }
                        if (g != null)
                        {
                            p = g.players[ip];
                            if (p != null)
                            {
                                p.port = port;
                                p.ipAddress = ipAddress;
                                // The stored payload is what other players receive when they next
                                // publish.
                                p.objPublish = dataArr;
                                long startTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                // Player Management Start
                                p.lastCommTimeMs = oldTimestamp;
                                p.LogMsgStats(ms);
                                g.UpdateGameRoomStats();
                                g.UpdateLaggedInactivePlayers();

                                long endTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                long diffTime = endTime - startTime;
                                this.wr(ip + ":" + port + ": Player maintenance took: " + diffTime + " ms");
                                // Player Management End
                            } else {
                                p = null;
                                this.wr(ip + ":" + port + ": Message chain dying...");
                            }
                        } else {
                            p = null;
                            this.wr(ip + ":" + port + ": Message chain dying...");
                        }
                        // Only a registered sender gets the forwarding pass; an unknown one is
                        // told to drop.
                        if((g != null) && (p != null)) {
                            // Assemble objects from inactive players
                            // to publish for everybody.
                            if(g.inactivePlayers.Count > 0) {
                                this.wr(ip + ":" + port + ": Found inactive players.");
                                // One inactive player is handled per request: the first is taken
                                // off the list and a DESTROY_INACTIVE_PLAYER_CHAR record for it is
                                // appended to every player's pending objects, the sender's
                                // included.
                                Player gpi = g.inactivePlayers[0];
                                g.inactivePlayers.RemoveAt(0);
                                GameObjectWrapperDefault gow = new GameObjectWrapperDefault();
                                gow.SetPlayerId(gpi.spawnId);
                                gow.SetMode(GameObjectWrapperDefault.Mode2Int(GameObjectWrapperDefault.GameObjectWrapperMode.DESTROY_INACTIVE_PLAYER_CHAR));
                                gow.SetId(gpi.id);
                                byte[] serObjs = gow.Serialize();
                                byte[] newObjsOut = null;
                                foreach(String k in g.players.Keys) {
                                    Player gp = g.players[k];
                                    if(gp.objPublish == null) {
                                        gp.objPublish = serObjs;
                                    } else {
                                        // Appends to what is already pending, e.g. 96 pending
                                        // bytes plus a 32-byte record gives 128.
                                        newObjsOut = new byte[gp.objPublish.Length + serObjs.Length];
                                        Array.Copy(gp.objPublish, 0, newObjsOut, 0, gp.objPublish.Length);
                                        Array.Copy(serObjs, 0, newObjsOut, gp.objPublish.Length, serObjs.Length);
                                        gp.objPublish = newObjsOut;
                                    }
                                }
                            }
                            // log it for debugging.
                            this.wr(ip + ":" + port + ": ServerVersion: " + this.version);
                            this.wr(ip + ":" + port + ": ClientVersion: " + clVer);
                            this.wr(ip + ":" + port + ": SpawnId/PlayerId: " + p.spawnId);
                            this.wr(ip + ":" + port + ": Object Id: " + p.id);
                            this.wr(ip + ":" + port + ": SentOn: " + oldTimestamp);
                            this.wr(ip + ":" + port + ": ReceivedOn: " + newTimestamp);
                            this.wr(ip + ":" + port + ": In SpawnId/PlayerId: " + inSpawnId);
                            this.wr(ip + ":" + port + ": Serialized Objects Length: " + dataArr.Length);
                            // The count is the payload length divided by one wrapper's total
                            // length, rounded down.
                            this.wr(ip + ":" + port + ": Serialized Object Count: " + (dataArr.Length / this.gowStatic.GetTotalLength()));
                            // Iterates over a copy of the keys because inactive players are
                            // removed from g.players inside the loop, which would invalidate a
                            // live enumeration.
                            foreach (String k in new List<string>(g.players.Keys))
                            {
                                Player temp = g.players[k];
                                // Pull model: the sender receives one datagram per other player
                                // holding objects, containing that player's latest publication;
                                // the sender is skipped by spawn id.
                                if ((temp != null) && (temp.spawnId != p.spawnId) && (temp.objPublish != null))
                                {
                                    // byte[] value = Converter.toByte(ValueType) => Packing
                                    // byte value = bytes[index] <= Unpacking
                                    byte[] com = new byte[] { Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_OBJ_PUBLISH_L1, REVERSE_TO_BYTES)[3] };
                                    // L1 record layout: id byte, version, server time, the other
                                    // player's spawn id, payload length, payload.
                                    byte[] sv = Converter.toByte(version, REVERSE_TO_BYTES);
                                    byte[] time = Converter.toByte(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), REVERSE_TO_BYTES);
                                    byte[] spawnIdOut = Converter.toByte(temp.spawnId, REVERSE_TO_BYTES);
                                    byte[] objsOut = temp.objPublish;
                                    byte[] objsOutLen = Converter.toByte(objsOut.Length, REVERSE_TO_BYTES);
                                    int tlenOut = com.Length + sv.Length + time.Length + spawnIdOut.Length + objsOut.Length + objsOutLen.Length;
                                    byte[] tba = new byte[tlenOut];
                                    Array.Copy(com, 0, tba, 0, com.Length);
                                    Array.Copy(sv, 0, tba, com.Length, sv.Length);
                                    Array.Copy(time, 0, tba, com.Length + sv.Length, time.Length);
                                    Array.Copy(spawnIdOut, 0, tba, com.Length + sv.Length + time.Length, spawnIdOut.Length);
                                    Array.Copy(objsOutLen, 0, tba, com.Length + sv.Length + time.Length + spawnIdOut.Length, objsOutLen.Length);
                                    Array.Copy(objsOut, 0, tba, com.Length + sv.Length + time.Length + spawnIdOut.Length + objsOutLen.Length, objsOut.Length);
                                    this.wr(ip + ":" + port + ": Sending SERVER_SEND_REQUESTED_OBJ_PUBLISH_L1 msg for SpawnId/PlayerId: " + temp.spawnId + " to " + p.spawnId);
                                    // App specific async responses
                                    if (this.commH != null) { tba = this.commH.HandleObjPublication(tba, tba.Length, this); }
                                    // Handle player dropping if inactive
                                    if((temp != null) && (temp.isInactive)) {
                                        // Take down the player...
                                        this.wr(ip + ":" + port + ": Dropping player "+temp.spawnId+" with IP: "+temp.ip+" and ID: "+temp.id+".");
                                        // An inactive player's last publication is still delivered
                                        // once after it is removed from the room, the index and
                                        // both lists and its spawn id is freed.
                                        g.players.Remove(temp.ip);
                                        this.players.Remove(temp.ip);
                                        if (g.inactivePlayers.Contains(temp)) { g.inactivePlayers.Remove(temp); }
                                        if (g.lagPlayers.Contains(temp)) { g.lagPlayers.Remove(temp); }
                                        if (!g.freeSpawns.Contains(temp.spawnId)) { g.freeSpawns.Add(temp.spawnId); }
                                    }
                                    // Each other player's publication goes out as its own datagram
                                    // to the sender.
                                    this.NetworkWriteCallBack(tba, tba.Length, cep);
                                } else
                                {
                                    if(temp == null) { this.wr(ip + ":" + port + ": Skipping msg to player no player entry found."); }
                                    else if(temp.spawnId == p.spawnId) { this.wr(ip + ":" + port + ": Skipping msg to source player: " + temp.spawnId + ", " + p.spawnId); }
                                    else if(temp.objPublish == null) { this.wr(ip + ":" + port + ": Skipping msg to player no objects array to publish."); }
                                }
                            }
                            // App specific processing
                            if (this.commH != null) { byte[] objsOut = this.commH.HandleProcessServerGame(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), this); if((objsOut != null) && (objsOut.Length != 0)) { this.wr(ip + ":" + port + ": Sending HandleProcessServerGame msg"); this.NetworkWriteCallBack(objsOut, objsOut.Length, cep); } }
                            // In server-driven mode the sender always gets a mode command after
                            // its updates; otherwise only during shutdown.
                            if (Eds3Server.SERVER_DRIVEN_MODE_ON) {
                                // byte[] value = Converter.toByte(ValueType) => Packing
                                // byte value = bytes[index] <= Unpacking
                                byte id = Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD, REVERSE_TO_BYTES)[3];
                                byte mode;
                                if (this.closeAllClients)
                                {
                                    this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to CLIENT_SEND_REQUEST_DROP_CLIENT");
                                    mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT)[3];
                                }
                                else
                                {
                                    this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to WAITING");
                                    mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.WAITING)[3];
                                }
                                byte[] tbas = new byte[] { id, mode };
                                this.NetworkWriteCallBack(tbas, tbas.Length, cep);
                            } else {
                                // Without server-driven mode the client keeps its own pacing and
                                // receives a command only when all clients are being closed.
                                if(this.closeAllClients) {
                                    byte id = Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD)[3];
                                    byte mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT)[3];
                                    byte[] tbas = new byte[] { id, mode };
                                    this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to CLIENT_SEND_REQUEST_DROP_CLIENT");
                                    this.NetworkWriteCallBack(tbas, tbas.Length, cep);
                                }
                            }
                        } else
                        {
                            // byte[] value = Converter.toByte(ValueType) => Packing
                            // byte value = bytes[index] <= Unpacking
                            byte id = Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD)[3];
                            byte mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT)[3];
                            byte[] tbas = new byte[] { id, mode };
                            this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to CLIENT_SEND_REQUEST_DROP_CLIENT");
                            this.NetworkWriteCallBack(tbas, tbas.Length, cep);
                        }
                    } else if(dataIn[0] == (int)Eds3Server.Eds3ServerMode.SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L2) {
                        this.wr(ip + ":" + port + ": Found SERVER_RECEIVE_REQUEST_OBJ_PUBLISH_L2 msg.");
                        String clVer = Converter.toString(new byte[] { dataIn[1], dataIn[2], dataIn[3], dataIn[4] }, REVERSE_FROM_BYTES);
                        // long value = Converter.toLong(bytes) <= Unpacking
                        long oldTimestamp = Converter.toLong(new byte[] { dataIn[5], dataIn[6], dataIn[7], dataIn[8], dataIn[9], dataIn[10], dataIn[11], dataIn[12] }, REVERSE_FROM_BYTES);
                        long newTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        MsgStats ms = new MsgStats(oldTimestamp, newTimestamp);
                        this.wr(ip + ":" + port + ": XportTime: " + ms.diff + " ms");

                        // L2 layout: spawn id at 13..16, x, y and z as 8-byte longs at 17..40,
                        // payload length at 41..44, payload from 45.
                        int inSpawnId = Converter.toInt(new byte[] { dataIn[13], dataIn[14], dataIn[15], dataIn[16] }, REVERSE_FROM_BYTES);

                        // Location
                        long tpX = Converter.toLong(new byte[] { dataIn[17], dataIn[18], dataIn[19], dataIn[20], dataIn[21], dataIn[22], dataIn[23], dataIn[24] }, REVERSE_FROM_BYTES);
                        // Each coordinate is a whole 8-byte integer, not a floating value.
                        long tpY = Converter.toLong(new byte[] { dataIn[25], dataIn[26], dataIn[27], dataIn[28], dataIn[29], dataIn[30], dataIn[31], dataIn[32] }, REVERSE_FROM_BYTES);
                        long tpZ = Converter.toLong(new byte[] { dataIn[33], dataIn[34], dataIn[35], dataIn[36], dataIn[37], dataIn[38], dataIn[39], dataIn[40] }, REVERSE_FROM_BYTES);

                        int dataLen = Converter.toInt(new byte[] { dataIn[41], dataIn[42], dataIn[43], dataIn[44] }, REVERSE_FROM_BYTES);
                        byte[] dataArr = null;
                        // Same fit check from offset 45: tlen 145 allows a length of at most 100.
                        try { if ((dataLen < 0) || (dataLen > tlen - 45)) { throw new FormatException("Serialized objects length " + dataLen + " does not fit the received data of " + tlen + " bytes."); } dataArr = new byte[dataLen]; Array.Copy(dataIn, 45, dataArr, 0, dataArr.Length); }
                        catch (Exception ex)
                        {
                            byte id = Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD, REVERSE_TO_BYTES)[3];
                            byte mode;
                            if (this.closeAllClients)
                            {
                                this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to CLIENT_SEND_REQUEST_DROP_CLIENT");
                                mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT)[3];
                            }
                            else
                            {
                                this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to WAITING");
                                mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.WAITING)[3];
                            }
                            byte[] tbas = new byte[] { id, mode };
                            this.NetworkWriteCallBack(tbas, tbas.Length, cep);
                            return;
                        }
                        try { g = this.players[ip]; } catch (Exception ex) { PrintStackTrace(ex.StackTrace); g = null; }
                        if (g != null)
                        {
                            p = g.players[ip];
                            if (p != null)
                            {
                                p.port = port;
                                p.ipAddress = ipAddress;
                                p.objPublish = dataArr;
                                // The sender's position is stored with its publication and is read
                                // by the distance filter when other players publish.
                                p.x = tpX;
                                p.y = tpY;
                                p.z = tpZ;
                                long startTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                // Player Management Start
                                p.lastCommTimeMs = oldTimestamp;
                                p.LogMsgStats(ms);
                                g.UpdateGameRoomStats();
                                g.UpdateLaggedInactivePlayers();

                                long endTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                long diffTime = endTime - startTime;
                                this.wr(ip + ":" + port + ": Player maintenance took: " + diffTime + " ms");
                                // Player Management End
                            } else {
                                p = null;
                                this.wr(ip + ":" + port + ": Message chain dying...");
                            }
                        } else {
                            p = null;
                            this.wr(ip + ":" + port + ": Message chain dying...");
                        }
                        if ((g != null) && (p != null)) {
                            // Appends a destroy record for the first inactive player to every
                            // player's pending objects.
                            if(g.inactivePlayers.Count > 0) {
                                Player gpi = g.inactivePlayers[0];
                                GameObjectWrapperDefault gow = new GameObjectWrapperDefault();
                                gow.SetPlayerId(gpi.spawnId);
                                gow.SetMode(GameObjectWrapperDefault.Mode2Int(GameObjectWrapperDefault.GameObjectWrapperMode.DESTROY_INACTIVE_PLAYER_CHAR));
                                gow.SetId(gpi.id);
                                byte[] serObjs = gow.Serialize();
                                byte[] newObjsOut = null;
                                foreach(String k in g.players.Keys) {
                                    Player gp = g.players[k];
                                    if(gp.objPublish == null) {
                                        gp.objPublish = serObjs;
                                    } else {
                                        newObjsOut = new byte[gp.objPublish.Length + serObjs.Length];
                                        Array.Copy(gp.objPublish, 0, newObjsOut, 0, gp.objPublish.Length);
                                        Array.Copy(serObjs, 0, newObjsOut, gp.objPublish.Length, serObjs.Length);
                                        gp.objPublish = newObjsOut;
                                    }
                                }
                            }
                            // log it for debugging.
                            this.wr(ip + ":" + port + ": ServerVersion: " + this.version);
                            this.wr(ip + ":" + port + ": ClientVersion: " + clVer);
                            this.wr(ip + ":" + port + ": SpawnId/PlayerId: " + p.spawnId);
                            this.wr(ip + ":" + port + ": Object Id: " + p.id);
                            this.wr(ip + ":" + port + ": SentOn: " + oldTimestamp);
                            this.wr(ip + ":" + port + ": ReceivedOn: " + newTimestamp);
                            this.wr(ip + ":" + port + ": In SpawnId/PlayerId: " + inSpawnId);
                            this.wr(ip + ":" + port + ": In X,Y,Z: " + tpX + ", " + tpY + ", " + tpZ);
                            this.wr(ip + ":" + port + ": Serialized Objects Length: " + dataArr.Length);
                            // The count is the payload length divided by one wrapper's total
                            // length, rounded down.
                            this.wr(ip + ":" + port + ": Serialized Object Count: " + (dataArr.Length / this.gowStatic.GetTotalLength()));
                            Player temp = null;
                            // Records are packed into datagrams of at most 9000 bytes instead of
                            // one datagram per player.
                            byte[] tbatch = new byte[Eds3Server.DEFAULT_OUT_BUFFER]; // Limit downstream to target net packet size
                            int tbatchOut = 0; int tbatchLenOut = 0; int currBatchMsgCount = 0;
                            Player tempPlayerLast = null;
                            // A copy of the keys again, because inactive players can be removed
                            // while iterating.
                            foreach (String k in new List<string>(g.players.Keys))
                            {
                                temp = g.players[k];
                                if ((temp != null) && (temp.spawnId != p.spawnId) && (temp.objPublish != null))
                                {
                                    // Records the last player passing the basic filter, including
                                    // ones then skipped for distance or size.
                                    tempPlayerLast = temp;
                                    // Distance runs from the sender's reported position to the
                                    // other player; past 1000 units that player's objects are not
                                    // sent.
                                    if (Eds3Server.OBJ_PUBLISH_L2_DIST_LIMIT_ON && Utils.SqrDist(tpX, tpY, tpZ, temp) > Eds3Server.OBJ_PUBLISH_L2_DIST_MAX_SQR)
                                    {
                                        this.wr(ip + ":" + port + ": Skipping msg to source player: " + temp.spawnId + " from " + p.spawnId + " too distant.");
                                    }
                                    else
                                    {
                                        // byte[] value = Converter.toByte(ValueType) => Packing
                                        // byte value = bytes[index] <= Unpacking
                                        byte[] com = new byte[] { Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_REQUESTED_OBJ_PUBLISH_L2, REVERSE_TO_BYTES)[3] };
                                        // L2 record layout: id byte, version, server time, spawn
                                        // id, padded player address, payload length, payload.
                                        byte[] sv = Converter.toByte(version, REVERSE_TO_BYTES);
                                        byte[] time = Converter.toByte(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), REVERSE_TO_BYTES);
                                        byte[] spawnIdOut = Converter.toByte(temp.spawnId, REVERSE_TO_BYTES);
                                        String tpIpStr = temp.ip;
                                        // The address text is packed without the reverse flag
                                        // unless padding applies.
                                        byte[] tpIpOut = Converter.toByte(tpIpStr);
                                        // Shorter addresses are padded and repacked so the field
                                        // reaches IP_SER_LENGTH bytes.
                                        if (tpIpOut.Length < Eds3Server.IP_SER_LENGTH) {
                                            // Padding to something.
                                            tpIpStr = Utils.PadRight(tpIpStr, Eds3Server.IP_SER_LENGTH - tpIpStr.Length);
                                            tpIpOut = Converter.toByte(tpIpStr, REVERSE_TO_BYTES);
                                        }
                                        byte[] objsOut = temp.objPublish;
                                        byte[] objsOutLen = Converter.toByte(objsOut.Length, REVERSE_TO_BYTES);
                                        this.wr("===================tpIpLen: " + tpIpOut.Length + " tobjsLen: " + objsOut.Length + " SpawnId/PlayerId: " + temp.spawnId);
                                        // With the sizes noted at the copies, a record is 1 + 4 +
                                        // 8 + 4 + 32 + 4 = 53 header bytes plus the payload.
                                        int tlenOut = com.Length + sv.Length + time.Length + spawnIdOut.Length + tpIpOut.Length + objsOutLen.Length + objsOut.Length;
                                        // A record that alone reaches 9000 bytes can never fit a
                                        // batch and is dropped.
                                        if (tlenOut >= tbatch.Length) { this.wr(ip + ":" + port + ": Skipping msg to player: " + temp.spawnId + " from " + p.spawnId + " too long for one msg."); continue; }
                                        // Flushes before adding: with 400-byte payloads each
                                        // record is 453 bytes, so after 19 records (8607 bytes)
                                        // the 20th would make 9060; the 19 go out and the 20th
                                        // starts a new batch.
                                        if ((tbatchOut + tlenOut) >= tbatch.Length) {
                                            this.wr(ip + ":" + port + ": Sending SERVER_SEND_REQUESTED_OBJ_PUBLISH_L2 msg for SpawnId/PlayerId: " + temp.spawnId + " FrameCount: " + currBatchMsgCount + " to " + p.spawnId);
                                            // App specific async responses
                                            if (this.commH != null) { tbatch = this.commH.HandleObjPublication(tbatch, tbatch.Length, this); }
                                            // Handle player dropping if inactive
                                            if ((temp != null) && (temp.isInactive))
                                            {
                                                // Take down the player...
                                                this.wr(ip + ":" + port + ": Dropping player " + temp.spawnId + " with IP: " + temp.ip + " and ID: " + temp.id + ".");
                                                // This inactive check concerns the player whose
                                                // record triggered the flush; it is removed, and its
                                                // record is still added to the new batch below.
                                                g.players.Remove(temp.ip);
                                                this.players.Remove(temp.ip);
                                                if (g.inactivePlayers.Contains(temp)) { g.inactivePlayers.Remove(temp); }
                                                if (g.lagPlayers.Contains(temp)) { g.lagPlayers.Remove(temp); }
                                                if (!g.freeSpawns.Contains(temp.spawnId)) { g.freeSpawns.Add(temp.spawnId); }
                                            }
                                            // Sends only the tbatchOut bytes actually filled, not
                                            // the whole buffer.
                                            this.NetworkWriteCallBack(tbatch, tbatchOut, cep);
                                            // A fresh buffer, as the old one may have been
                                            // replaced by the handler.
                                            tbatch = new byte[Eds3Server.DEFAULT_OUT_BUFFER]; // Limit downstream to target net packet size
                                            tbatchLenOut = 0; tbatchOut = 0; currBatchMsgCount = 0;
                                        }
                                        // tbatchLenOut becomes this record's start offset and
                                        // tbatchOut its end.
                                        tbatchLenOut = tbatchOut;
                                        tbatchOut += tlenOut;
                                        Array.Copy(com, 0, tbatch, tbatchLenOut, com.Length); // 1
                                        Array.Copy(sv, 0, tbatch, tbatchLenOut + com.Length, sv.Length); // 4
                                        Array.Copy(time, 0, tbatch, tbatchLenOut + com.Length + sv.Length, time.Length); // 8
                                        Array.Copy(spawnIdOut, 0, tbatch, tbatchLenOut + com.Length + sv.Length + time.Length, spawnIdOut.Length);  // 4
                                        Array.Copy(tpIpOut, 0, tbatch, tbatchLenOut + com.Length + sv.Length + time.Length + spawnIdOut.Length, tpIpOut.Length);  // 32
                                        Array.Copy(objsOutLen, 0, tbatch, tbatchLenOut + com.Length + sv.Length + time.Length + spawnIdOut.Length + tpIpOut.Length, objsOutLen.Length);  // 4
                                        Array.Copy(objsOut, 0, tbatch, tbatchLenOut + com.Length + sv.Length + time.Length + spawnIdOut.Length + tpIpOut.Length + objsOutLen.Length, objsOut.Length);
                                        currBatchMsgCount++;
                                    }
                                } else
                                {
                                    if (temp == null) { this.wr(ip + ":" + port + ": Skipping msg to player no player entry found."); }
                                    else if (temp.spawnId == p.spawnId) { this.wr(ip + ":" + port + ": Skipping msg to source player: " + temp.spawnId + ", " + p.spawnId); }
                                    else if (temp.objPublish == null) { this.wr(ip + ":" + port + ": Skipping msg to player no objects array to publish."); }
                                }
                            }
                            // Send a batched package to the client if there's anything buffered...
                            if (tbatchOut > 0)
                            {
                                // tbatchOut above zero means at least one record was added, so
                                // tempPlayerLast is set by this point.
                                if (tempPlayerLast != null)
                                {
                                    this.wr(ip + ":" + port + ": Sending SERVER_SEND_REQUESTED_OBJ_PUBLISH_L2 msg for SpawnId/PlayerId: " + tempPlayerLast.spawnId);
                                } else
                                {
                                    this.wr(ip + ":" + port + ": Sending SERVER_SEND_REQUESTED_OBJ_PUBLISH_L2 msg");
                                }
                                this.wr(ip + ":" + port + ": Sending SERVER_SEND_REQUESTED_OBJ_PUBLISH_L2 msg for SpawnId/PlayerId: " + tempPlayerLast.spawnId);
                                // App specific async responses
                                if (this.commH != null) { tbatch = this.commH.HandleObjPublication(tbatch, tbatch.Length, this); }
                                // Handle player dropping if inactive
                                if ((tempPlayerLast != null) && (tempPlayerLast.isInactive))
                                {
                                    // Take down the player...
                                    this.wr(ip + ":" + port + ": Dropping player " + tempPlayerLast.spawnId + " with IP: " + tempPlayerLast.ip + " and ID: " + tempPlayerLast.id + ".");
                                    // The inactive check here applies to the last player that
                                    // passed the basic filter.
                                    g.players.Remove(tempPlayerLast.ip);
                                    this.players.Remove(tempPlayerLast.ip);
                                    if (g.inactivePlayers.Contains(tempPlayerLast)) { g.inactivePlayers.Remove(tempPlayerLast); }
                                    if (g.lagPlayers.Contains(tempPlayerLast)) { g.lagPlayers.Remove(tempPlayerLast); }
                                    if (!g.freeSpawns.Contains(tempPlayerLast.spawnId)) { g.freeSpawns.Add(tempPlayerLast.spawnId); }
                                }
                                // Sends the final partial batch, again only the filled bytes.
                                this.NetworkWriteCallBack(tbatch, tbatchOut, cep);
                                tbatch = new byte[Eds3Server.DEFAULT_OUT_BUFFER]; // Limit downstream to target net packet size
                                tbatchLenOut = 0; tbatchOut = 0; currBatchMsgCount = 0;
                            }
                            // The application hook may return extra game data for the sender; an
                            // empty or null result sends nothing.
                            if (this.commH != null) { byte[] objsOut = this.commH.HandleProcessServerGame(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), this); if ((objsOut != null) && (objsOut.Length != 0)) { this.wr(ip + ":" + port + ": Sending HandleProcessServerGame msg"); this.NetworkWriteCallBack(objsOut, objsOut.Length, cep); } }
                            // Same mode-command rule as for L1 publishes.
                            if (Eds3Server.SERVER_DRIVEN_MODE_ON) {
                                // byte[] value = Converter.toByte(ValueType) => Packing
                                // byte value = bytes[index] <= Unpacking
                                byte id = Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD, REVERSE_TO_BYTES)[3];
                                byte mode;
                                if (this.closeAllClients)
                                {
                                    this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to CLIENT_SEND_REQUEST_DROP_CLIENT");
                                    mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT)[3];
                                }
                                else
                                {
                                    this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to WAITING");
                                    mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.WAITING)[3];
                                }
                                byte[] tbas = new byte[] { id, mode };
                                this.NetworkWriteCallBack(tbas, tbas.Length, cep);
                            } else {
                                if(this.closeAllClients) {
                                    byte id = Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD)[3];
                                    byte mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT)[3];
                                    byte[] tbas = new byte[] { id, mode };
                                    this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to CLIENT_SEND_REQUEST_DROP_CLIENT");
                                    this.NetworkWriteCallBack(tbas, tbas.Length, cep);
                                }
                            }
                        } else
                        {
                            // byte[] value = Converter.toByte(ValueType) => Packing
                            // byte value = bytes[index] <= Unpacking
                            byte id = Converter.toByte((int)Eds3Server.Eds3ServerMode.SERVER_SEND_SET_MODE_CMD)[3];
                            byte mode = Converter.toByte((int)Eds3Client.Eds3ClientMode.CLIENT_SEND_REQUEST_DROP_CLIENT)[3];
                            byte[] tbas = new byte[] { id, mode };
                            this.wr(ip + ":" + port + ": Sending SERVER_SEND_SET_MODE_CMD msg to CLIENT_SEND_REQUEST_DROP_CLIENT");
                            this.NetworkWriteCallBack(tbas, tbas.Length, cep);
                        }
                    } else {
                        // Odd message, simply pass to handler via a callback
                        if (this.commH != null) { this.commH.HandleProcessModeUnknown(dataIn, this); }
                    }
                }
            }
            catch (Exception e) { if (!this.shuttingDown) { this.wr(e.Message); PrintStackTrace(e.StackTrace); } }
        }

        /// <summary>
        /// Stores the reply in the shared slots and sends it under the lock, so a concurrent async
        /// write cannot swap the slots in between.
        /// </summary>
        public void NetworkWriteCallBack(byte[] dataOut, int tlen, EndPoint clientEndPoint)
        {
            lock (this)
            {
                this.ancDataOut = dataOut;
                this.ancLen = tlen;
                this.ancClientEndPoint = clientEndPoint;
                this.NetworkWriteCallBack();
            }
        }

        /// <summary>
        /// Sends ancLen bytes of ancDataOut to ancClientEndPoint; its lock re-enters a caller's.
        /// Nothing is sent during shutdown or once the socket is unbound, and send errors are only
        /// logged, as UDP gives no delivery confirmation anyway.
        /// </summary>
        public void NetworkWriteCallBack()
        {
            this.wr("");
            this.wr("");
            this.wr("NetworkWriteCallBack");
            try
            {
                byte[] dataOut = null; int tlen = 0; EndPoint cep = null;
                lock (this)
                {
                    dataOut = this.ancDataOut;
                    tlen = this.ancLen;
                    cep = this.ancClientEndPoint;
                }
                if (this.shuttingDown) { return; }
                if(!this.serverSocket.IsBound) { return; }

                this.wr("DataOutLen: " + dataOut.Length + " TLen: " + tlen);
                // Counted before SendTo, so a send that throws is still included in the totals.
                this.totalDataOut += tlen;
                this.totalMsgsOut++;
                this.serverSocket.SendTo(dataOut, tlen, SocketFlags.None, cep);
            }
            catch (Exception e) { this.wr(e.Message); PrintStackTrace(e.StackTrace); }
        }
    }
}
