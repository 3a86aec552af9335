/*
 * Tracks one game room: its players keyed by string, its mode, its dungeon seed and its
 * message-timing statistics. GetSpawnId hands out spawn ids and reuses the ids freed when an
 * inactive player is dropped. UpdateGameRoomStats rolls the players' message counts and transport
 * times into a room average. UpdateLaggedInactivePlayers then compares each player against that
 * average and against the time since their last message, so the stats call should run first for
 * the lag test to use a current average. Dropping a player also removes them from the server's own
 * player dictionary through eds3server.
 */
using System;
using System.Collections.Generic;

namespace com.elbedex.Eds3
{
    public class GameRoom
    {
        public enum GameRoomMode
        {

             NO_STATE = 0
            ,IN_LOBBY = 1
            ,IN_GAME = 2
            ,STARTING_GAME = 3
            ,STOPPING_GAME = 4
            
            ,SPECIAL_1 = 5
            ,SPECIAL_2 = 6
            ,SPECIAL_3 = 7
            ,SPECIAL_4 = 8
            ,SPECIAL_5 = 9
            ,SPECIAL_6 = 10
            ,SPECIAL_7 = 11
            ,SPECIAL_8 = 12
            ,SPECIAL_9 = 13
            ,SPECIAL_10 = 14
            
            ,SERVER_SHUTTING_DOWN = 15
            
        }

        /// <summary>
        /// A player is lagging when their average transport time exceeds the room average by more
        /// than this fraction; 0.25 means more than 25% above it.
        /// </summary>
        public const double PLAYER_THRESHOLD_LAG_PRCT = 0.25;
        /// <summary>
        /// Silence longer than this marks a player inactive, and silence longer than twice this (20
        /// s) lets a later pass drop them.
        /// </summary>
        public const long PLAYER_THRESHOLD_INACTIVE_COMM_MS = 10000;

        /// <summary>
        /// Highest spawn id issued so far; GetSpawnId pre-increments it, so fresh ids start at 1.
        /// </summary>
        private int spawnId = 0;

        public GameRoomMode mode;

        public int id = -1;
        public Dictionary<string, Player> players = null;

        public int dunGenSeed = 0;

        public String serverVersion = null;

        public List<Player> lagPlayers = null;
        public List<Player> inactivePlayers = null;

        public double msgAvgTimeMs = 0; //Stats
        public int msgTotalCnt = 0; // Total messages handled
        public long msgTotalXportTimeMs = 0; // Total transport time

        /// <summary>
        /// Spawn ids released by dropped players, reused oldest-first before any new id is issued.
        /// </summary>
        public List<int> freeSpawns = null;

        /// <summary>
        /// Must be set before UpdateLaggedInactivePlayers drops anyone, since the drop path calls
        /// into it.
        /// </summary>
        public Eds3Server eds3server = null;

        public GameRoom()
        {
            players = new Dictionary<string, Player>();

            lagPlayers = new List<Player>();
            inactivePlayers = new List<Player>();

            mode = GameRoomMode.IN_LOBBY;

            freeSpawns = new List<int>();
        }

        /// <summary>
        /// With freeSpawns [4, 7], the next two calls return 4 and then 7; only after that does the
        /// counter advance to spawnId + 1.
        /// </summary>
        public int GetSpawnId()
        {
            int ret = 0;
            if (freeSpawns.Count > 0)
            {
                ret = freeSpawns[0];
                freeSpawns.RemoveAt(0);
            }
            else
            {
                spawnId++;
                ret = spawnId;
            }
            return ret;
        }

        /// <summary>
        /// The average is weighted by message count: 10 messages totalling 100 ms and 30 messages
        /// totalling 900 ms give 1000 / 40 = 25 ms, not the mean of the two player averages. With
        /// no messages, every stat resets to zero.
        /// </summary>
        public void UpdateGameRoomStats()
        {
            int msgCnt = 0;
            double timePerMsg = 0;
            long totXportTimeMs = 0;
            Player tPlayer = null;
            foreach (string key in players.Keys)
            {
                tPlayer = players[key];
                msgCnt += tPlayer.msgTotalCnt;
                totXportTimeMs += tPlayer.msgTotalXportTimeMs;
            }
            if (msgCnt > 0)
            {
                timePerMsg = totXportTimeMs / ((double)msgCnt);
            }
            else
            {
                timePerMsg = 0;
            }
            msgAvgTimeMs = timePerMsg;
            msgTotalCnt = msgCnt;
            msgTotalXportTimeMs = totXportTimeMs;
        }

        public void UpdateLaggedInactivePlayers()
        {
            Player tPlayer = null;
            long currentTimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Iterates over a copy of the keys because the drop path removes entries from players
            // during the loop.
            foreach (string key in new List<string>(players.Keys))
            {
                tPlayer = players[key];

                // Relative excess over the room average: a room at 40 ms and a player at 52 ms
                // give (52 - 40) / 40 = 0.3, which exceeds the threshold and marks the player
                // lagging.
                double lagPlayerRatio = (tPlayer.msgAvgTimeMs - msgAvgTimeMs) / msgAvgTimeMs;

                Utils.wr("Inactive Player Time Calc: " + (currentTimestampMs - tPlayer.lastCommTimeMs));
                // Inactivity is checked before lag, so a silent player is never also flagged as
                // lagging.
                if ((currentTimestampMs - tPlayer.lastCommTimeMs) > PLAYER_THRESHOLD_INACTIVE_COMM_MS)
                {
                    
                    tPlayer.isInactive = true; //Since we can't wait for them to drop naturally!
                    tPlayer.isLagging = false;
                    // The first pass beyond 10 s only lists the player; dropping needs a later
                    // pass while they are still listed and silent for over 20 s.
                    if (!inactivePlayers.Contains(tPlayer))
                    {
                        inactivePlayers.Add(tPlayer);
                    }
                    else if (
                        inactivePlayers.Contains(tPlayer)
                        && (currentTimestampMs - tPlayer.lastCommTimeMs)
                        > (PLAYER_THRESHOLD_INACTIVE_COMM_MS * 2)
                    )
                    {
                        Utils.wr("Drop from game...");
                        //Drop them...
                        if(eds3server.GetPlayers().ContainsKey(tPlayer.ip))
                        {
                            // Both removals use the player's ip as the dictionary key, and the
                            // freed spawn id goes back into freeSpawns at most once.
                            eds3server.GetPlayers().Remove(tPlayer.ip);
                        }
                        players.Remove(tPlayer.ip);
                        inactivePlayers.Remove(tPlayer);
                        if (!freeSpawns.Contains(tPlayer.spawnId))
                        {
                            freeSpawns.Add(tPlayer.spawnId);
                        }
                    }
                    // Inactivity takes precedence over lag, so the player leaves the lag list.
                    if (lagPlayers.Contains(tPlayer))
                    {
                        lagPlayers.Remove(tPlayer);
                    }
                }    
                else if (lagPlayerRatio > 0
                && lagPlayerRatio > PLAYER_THRESHOLD_LAG_PRCT)
                {
                    tPlayer.isLagging = true;
                    tPlayer.isInactive = false;
                    if (!lagPlayers.Contains(tPlayer))
                    {
                        lagPlayers.Add(tPlayer);
                    }
                    // A player who talks again but is slow moves from the inactive list to the lag
                    // list.
                    if (inactivePlayers.Contains(tPlayer))
                    {
                        inactivePlayers.Remove(tPlayer);
                    }
                }
                else
                {
                    // Players who are neither inactive nor lagging only have their flags cleared
                    // here; their list membership is left as is.
                    tPlayer.isInactive = false;
                    tPlayer.isLagging = false;
                }
            }
        }

        /// <summary>
        /// Builds a multi-line report with one "Name: value" line per stat, for logging.
        /// </summary>
        public override string ToString()
        {
            string ret = "";
            //BEGIN Stats
            ret += "CurrentSpawnId: " + spawnId + "\n";
            ret += "Id: " + id + "\n";
            ret += "PlayerCount: " + players.Count + "\n";
            ret += "CurrentMode: " + mode + "\n";
            ret += "DunGenSeed: " + dunGenSeed + "\n";
            ret += "ServerVersion: " + serverVersion + "\n";
            ret += "LagPlayerCount: " + lagPlayers.Count + "\n";
            ret += "MsgAvgTimeMs: " + msgAvgTimeMs + "\n";
            ret += "MsgTotalCnt: " + msgTotalCnt + "\n";
            ret += "MsgTotalXportTimeMs: " + msgTotalXportTimeMs + "\n";
            //END Stats
            return ret;
        }

    }
}
