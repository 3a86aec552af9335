/*
 * Holds one connected client's identity, position and rolling message-timing stats. The send and
 * receive timestamps of each message arrive as a MsgStats, whose difference is the transport time.
 * LogMsgStats keeps the newest 100 of these and recomputes the player's average and totals from
 * that window, which GameRoom then aggregates and compares. CompareTo and PlayerComparator order
 * players by that average.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace com.elbedex.Eds3
{
    /// <summary>
    /// One message's timing: diff is the receive time minus the send time, in whatever unit the two
    /// timestamps share.
    /// </summary>
    public class MsgStats
    {
        public long sentOn = 0;
        public long recvOn = 0;
        public long diff = 0;

        public MsgStats(long sent, long recv)
        {
            SetStats(sent, recv);
        }

        public void SetStats(long sent, long recv)
        {
            sentOn = sent;
            recvOn = recv;

            diff = recvOn - sentOn;
        }
    }

    public class Player: IComparable<Player>
    {

        /// <summary>
        /// Size of the rolling window; once it is full, each new sample evicts the oldest.
        /// </summary>
        public const int MAX_MSG_STATS = 100;

        public float x = 0;
        public float y = 0;
        public float z = 0;

        public int id = -1;
        public int roomId = -1;
        public string ip = null;
        public int spawnId = -1;

        public int port = -1;
        public IPAddress ipAddress = null;
        public byte[] objPublish = null;

        public string clientVersion = null;

        public List<MsgStats> msgStats = null;
        public double msgAvgTimeMs = 0; //Stats
        public int msgTotalCnt = 0; // Total messages handled
        public long msgTotalXportTimeMs = 0; // Total transport time

        /// <summary>
        /// Time of the last message in Unix milliseconds, compared against UtcNow by GameRoom's
        /// inactivity check.
        /// </summary>
        public long lastCommTimeMs = 0;

        /// <summary>
        /// Set by GameRoom's lag and inactivity pass; after that pass runs, at most one of the two
        /// flags is true.
        /// </summary>
        public bool isInactive = false;
        public bool isLagging = false;

        /// <summary>
        /// Leaves id, roomId, spawnId and port at -1.
        /// </summary>
        public Player(string Ip)
        {
            x = 0;
            y = 0;
            z = 0;

            this.msgStats = new List<MsgStats>();
            this.ip = Ip;
        }

        public Player(int Id, int RoomId, string Ip)
        {
            x = 0;
            y = 0;
            z = 0;

            this.msgStats = new List<MsgStats>();
            this.id = Id;
            this.roomId = RoomId;
            this.ip = Ip;
        }

        public Player(int Id, int RoomId, string Ip, int Port)
        {
            x = 0;
            y = 0;
            z = 0;

            this.msgStats = new List<MsgStats>();
            this.id = Id;
            this.roomId = RoomId;
            this.ip = Ip;
            this.port = Port;
        }

        /// <summary>
        /// With 100 samples already stored, the 101st removes sample 0 first, so the totals
        /// describe only the newest 100 messages.
        /// </summary>
        public void LogMsgStats(MsgStats stats)
        {
            if (this.msgStats.Count >= MAX_MSG_STATS)
            {
                this.msgStats.RemoveAt(0);
            }
            this.msgStats.Add(stats);
            UpdateMsgStats();
        }

        /// <summary>
        /// Recomputes from the whole window rather than updating incrementally, so msgTotalCnt
        /// never exceeds MAX_MSG_STATS. Samples with diffs 10, 20 and 60 give a total of 90 and an
        /// average of 30.
        /// </summary>
        private void UpdateMsgStats()
        {
            int msgStatSize = msgStats.Count;
            int msgCnt = 0;
            double timePerMsg = 0;
            long totXportTimeMs = 0;
            for (int i = 0; i < msgStatSize; ++i)
            {
                msgCnt++;
                totXportTimeMs += msgStats[i].diff;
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

        public override string ToString()
        {
            string ret = "";
            //BEGIN Stats
            ret += "Id: " + id + "\n";
            ret += "RoomId: " + roomId + "\n";
            ret += "IP: " + ip + "\n";
            ret += "SpawnId/PlayerId: " + spawnId + "\n";
            ret += "Port: " + port + "\n";
            ret += "ClientVersion: " + clientVersion + "\n";
            ret += "MsgStatsCount: " + msgStats.Count + "\n";
            ret += "MsgAvgTimeMs: " + msgAvgTimeMs + "\n";
            ret += "MsgTotalCnt: " + msgTotalCnt + "\n";
            ret += "MsgTotalXportTimeMs: " + msgTotalXportTimeMs + "\n";
            //END Stats
            return ret;
        }

        /// <summary>
        /// Returns 1 when this player's average is lower, so a default sort puts the
        /// highest-latency player first; equal averages compare as 0.
        /// </summary>
        public int CompareTo(Player p)
        {
            Player p1 = this;
            Player p2 = p;
            int ret = 0;
            if (p1.msgAvgTimeMs < p2.msgAvgTimeMs)
            {
                ret = 1;
            }
            else if (p1.msgAvgTimeMs > p2.msgAvgTimeMs)
            {
                ret = -1;
            }
            return ret;
        }
    }

    /// <summary>
    /// Applies the same comparison scaled by order: with ASC (-1), p1 at 10 ms against p2 at 20 ms
    /// gives 1 * -1 = -1, which places p1 first for ascending order. DESC keeps the descending
    /// order of CompareTo, and a non-Player argument makes the cast throw.
    /// </summary>
    public class PlayerComparator : IComparer
    {

        public const int ASC = -1;
        public const int DESC = 1;

        private int order = ASC;

        public PlayerComparator(int order)
        {
            this.order = order;
        }

        public int Compare(Object o1, Object o2)
        {
            Player p1 = (Player)o1;
            Player p2 = (Player)o2;
            int ret = 0;
            if (p1.msgAvgTimeMs < p2.msgAvgTimeMs)
            {
                ret = 1;
            }
            else if (p1.msgAvgTimeMs > p2.msgAvgTimeMs)
            {
                ret = -1;
            }
            return this.order * ret;
        }
    }
}
