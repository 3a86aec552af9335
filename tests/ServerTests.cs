using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using com.elbedex.Eds3.unity;
using Xunit;

namespace com.elbedex.Eds3.tests
{
	public class ServerTests : ServerTest
	{
		private static byte[] L1(int spawnId, byte[] objs, long sentOn)
		{
			// In L1 the spawn id sits at byte 13, the payload byte length at 17 and the objects
			// from 21.
			return Msg(4, sentOn, Converter.toByte(spawnId), Converter.toByte(objs.Length), objs);
		}

		private static byte[] L1(int spawnId, byte[] objs)
		{
			return L1(spawnId, objs, Now());
		}

		private static byte[] L2(int spawnId, long x, byte[] objs, long sentOn)
		{
			// In L2 the x position sits at byte 17 and the payload byte length at 41.
			return Msg(9, sentOn, Converter.toByte(spawnId), Converter.toByte(x), Converter.toByte(0L), Converter.toByte(0L), Converter.toByte(objs.Length), objs);
		}

		private static byte[] L2(int spawnId, long x, byte[] objs)
		{
			return L2(spawnId, x, objs, Now());
		}

		// The frames of an L2 answer: spawn id and objects of each.
		private static List<(int, byte[])> Frames(byte[] d)
		{
			List<(int, byte[])> ret = new List<(int, byte[])>();
			// Each frame has a 53-byte header (first byte 10, spawn id at 13, payload length at
			// 49), so the next frame starts 53 + length further on. Reading stops at the first
			// byte that is not 10. For example, 60 objects of 64 bytes give a 3840-byte payload
			// and a next frame at 3893.
			for (int ptr = 0; ptr < d.Length && d[ptr] == 10; ptr += 53 + Int(d, ptr + 49))
			{
				ret.Add((Int(d, ptr + 13), d.Skip(ptr + 53).Take(Int(d, ptr + 49)).ToArray()));
			}
			return ret;
		}

		private static bool HasDestroyMarker(byte[] objs, int spawnId)
		{
			// Objects are read in 64-byte records, and a trailing partial record is ignored. Mode
			// 21 with the spawn id as player id counts as the destroy marker.
			for (int i = 0; i + 64 <= objs.Length; i += 64)
			{
				GameObjectWrapperDefault g = new GameObjectWrapperDefault();
				g.Deserialize(Utils.PeelByteArray(objs, i, 64));
				if (g.GetMode() == 21 && g.GetPlayerId() == spawnId) { return true; }
			}
			return false;
		}

		/// <summary>
		/// These are the two closing answers to a publication: waiting, and drop.
		/// </summary>
		private static readonly byte[] WAITING = new byte[] { 6, 5 }, DROP = new byte[] { 6, 11 };

		[Fact]
		public void ConfigValuesOutOfBoundsOrUnparsableFallBackToDefaultsAndNoFileGivesAllDefaults()
		{
			Eds3Server noFile = new Eds3Server();
			Assert.True(Directory.Exists("Eds3Server"));
			Assert.Equal(Eds3Server.DEFAULT_PORT, noFile.GetPort());
			Assert.False(noFile.GetDebugOn());
			Assert.Contains("Could not find a config file.", Output());

			// Port 70000, in buffer 10 and out buffer 99999 are out of bounds, while "abc" and
			// "not.an.ip" cannot be parsed. Each must fall back to its default, but debug=true is
			// kept.
			WriteConfig("port=70000\ndebug=true\nconnection_timeout_ms=abc\nin_buffer_size=10\nout_buffer_size=99999\nlocal_ip_address=not.an.ip\n");
			Eds3Server configured = new Eds3Server();
			Assert.Equal(Eds3Server.DEFAULT_PORT, configured.GetPort());
			Assert.True(configured.GetDebugOn());
			Assert.Equal(Eds3Server.DEFAULT_LOCAL_IP_ADDRESS, configured.GetLocalIpAddress());
			string o = Output();
			Assert.Contains("Port outside bounds", o);
			Assert.Contains("Could not parse timeout, using default timeout: 15000", o);
			Assert.Contains("In buffer size outside bounds, using default in buffer size: 9000", o);
			Assert.Contains("Out buffer size outside bounds, using default out buffer size: 9000", o);
			Assert.Contains("Could not parse local ip address", o);
		}

		[Fact]
		public void SeedRoomsAreSharedByTwelvePlayersAndAtMostTenAreMade()
		{
			StartServer();
			List<int> seeds = new List<int>();
			// 121 joins fill ten rooms of 12. The 121st gets int.MaxValue as its seed because no
			// further room is made.
			for (int i = 0; i < 121; i++)
			{
				byte[] answer = Ask(Player(), Msg(0), 1).Single();
				Assert.Equal(1, answer[0]);
				seeds.Add(Int(answer, 5));
			}
			for (int room = 0; room < 10; room++) { Assert.Single(seeds.Skip(room * 12).Take(12).Distinct()); }
			Assert.Equal(10, seeds.Take(120).Distinct().Count());
			Assert.Equal(int.MaxValue, seeds[120]);
		}

		[Fact]
		public void AsyncModeAnswersEachOfManyDatagramsArrivingTogetherToItsOwnSender()
		{
			Eds3Server.ASYNC_ON = true;
			StartServer();
			List<UdpClient> players = Enumerable.Range(0, 12).Select(i => Player()).ToList();
			List<byte[]> answers = null;
			// The first round joins (0 answered by 1), and ten rounds of 2 follow. All twelve
			// datagrams go out before any answer is read, so they arrive together.
			foreach (byte id in new byte[] { 0 }.Concat(Enumerable.Repeat((byte)2, 10)))
			{
				foreach (UdpClient c in players) { byte[] m = Msg(id); c.Send(m, m.Length, "127.0.0.1", port); }
				answers = players.Select(c => Ask(c, null, 1).Single()).ToList();
				Assert.All(answers, d => Assert.Equal(id + 1, d[0]));
			}
			// Every client must end up with its own spawn id, 1 to 12.
			Assert.Equal(Enumerable.Range(1, 12), answers.Select(d => Int(d, 5)).OrderBy(i => i));
		}

		[Fact]
		public void DropAnswersItsResultAndFreesTheSpawnIdForTheNextPlayer()
		{
			StartServer();
			UdpClient a = Player(), b = Player(), c = Player();
			Ask(a, Msg(0), 1);
			Ask(b, Msg(0), 1);
			Assert.Equal(1, Int(Ask(a, Msg(2), 1).Single(), 5));
			Assert.Equal(2, Int(Ask(b, Msg(2), 1).Single(), 5));
			byte[] dropped = Ask(a, Msg(7), 1).Single();
			Assert.Equal(8, dropped[0]);
			Assert.Equal(2, Int(dropped, 5));
			Assert.DoesNotContain("127.0.0.1:" + PortOf(a), server.GetPlayers().Keys);
			// A second drop from a client no longer known answers 0.
			Assert.Equal(0, Int(Ask(a, Msg(7), 1).Single(), 5));
			Ask(c, Msg(0), 1);
			// The id 1 freed by a is handed to the next player.
			Assert.Equal(1, Int(Ask(c, Msg(2), 1).Single(), 5));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void InactivePlayersDestroyMarkerIsPublishedAndThePlayerDropped(bool l2)
		{
			StartServer();
			UdpClient a = Player(), silent = Player();
			// The silent player's join and publication are stamped 15000 ms back, so the server
			// sees it as inactive.
			long longAgo = Now() - 15000;
			Ask(a, Msg(0), 1);
			Ask(silent, Msg(0, longAgo), 1);
			Ask(silent, l2 ? L2(2, 0, Objects(2, 2), longAgo) : L1(2, Objects(2, 2), longAgo));
			List<byte[]> toA = Ask(a, l2 ? L2(1, 0, Objects(2, 1)) : L1(1, Objects(2, 1)));
			byte[] relayed = l2 ? Frames(toA.Single(d => d[0] == 10)).Single().Item2 : toA.Single(d => d[0] == 5).Skip(21).ToArray();
			Assert.True(HasDestroyMarker(relayed, 2));
			Assert.DoesNotContain("127.0.0.1:" + PortOf(silent), server.GetPlayers().Keys);
			Assert.Contains("127.0.0.1:" + PortOf(a), server.GetPlayers().Keys);
		}

		[Fact]
		public void L2InactivePlayerOutOfReachLeavesItsRoomAfter20SecondsWithOneDestroyMarker()
		{
			StartServer();
			UdpClient a = Player(), silent = Player();
			Ask(a, Msg(0), 1);
			Ask(silent, Msg(0), 1);
			GameRoom room = server.GetPlayers()["127.0.0.1:" + PortOf(a)];
			Player p = room.players["127.0.0.1:" + PortOf(silent)];
			// x=5000 puts the silent player far outside a's reach, and the timestamp is 25000 ms
			// old, past the 20-second limit.
			Ask(silent, L2(2, 5000, Objects(1, 2), Now() - 25000));
			for (int i = 0; i < 4; i++) { Ask(a, L2(1, 0, Objects(1, 1))); }
			Assert.DoesNotContain(p, room.players.Values);
			// The published buffer must hold its one object plus a single destroy marker.
			Assert.Equal(2 * 64, p.objPublish.Length);
			Assert.True(HasDestroyMarker(p.objPublish, 2));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void PublicationLengthThatDoesNotFitIsAnsweredWithSetMode(bool l2)
		{
			StartServer();
			UdpClient a = Player();
			Ask(a, Msg(0), 1);
			// 100000 is too large and -1 is negative. 2 * 64 claims two objects while only one is
			// sent.
			foreach (int length in new int[] { 100000, -1, 2 * 64 })
			{
				byte[] msg = l2 ? L2(1, 0, Objects(1, 1)) : L1(1, Objects(1, 1));
				Array.Copy(Converter.toByte(length), 0, msg, l2 ? 41 : 17, 4);
				Assert.Equal(WAITING, Ask(a, msg).Single());
			}
			string ip = "127.0.0.1:" + PortOf(a);
			// A rejected length must leave nothing stored.
			Assert.Null(server.GetPlayers()[ip].players[ip].objPublish);
		}

		[Fact]
		public void L2SendsOnlyPlayersWithin1000UnitsBatchedIntoDatagramsOfAtMost9000Bytes()
		{
			StartServer();
			UdpClient a = Player();
			Ask(a, Msg(0), 1);
			// Players at 500, -500 and 900 are within 1000 of a at 0, and 5000 is not.
			long[] xs = new long[] { 500, -500, 900, 5000 };
			for (int i = 0; i < xs.Length; i++)
			{
				UdpClient other = Player();
				Ask(other, Msg(0), 1);
				Ask(other, L2(i + 2, xs[i], Objects(60, i + 2)));
			}
			UdpClient tooLong = Player();
			Ask(tooLong, Msg(0), 1);
			// The 8950-byte payload plus its 53-byte header exceeds 9000, so spawn id 6 never
			// appears.
			Ask(tooLong, L2(6, 0, Objects(140, 6).Take(8950).ToArray()));
			List<byte[]> toA = Ask(a, L2(1, 0, Objects(1, 1)));
			List<byte[]> batches = toA.Where(d => d[0] == 10).ToList();
			// Each frame is 53 + 3840 = 3893 bytes. Two fit into 9000 (7786), and a third would
			// not, so three frames need two datagrams.
			Assert.Equal(2, batches.Count);
			Assert.All(batches, d => Assert.True(d.Length <= 9000));
			Assert.All(batches, d => Assert.Equal(Frames(d).Sum(f => 53 + f.Item2.Length), d.Length));
			List<(int, byte[])> frames = batches.SelectMany(Frames).ToList();
			Assert.Equal(new int[] { 2, 3, 4 }, frames.Select(f => f.Item1).OrderBy(i => i));
			Assert.All(frames, f => Assert.Equal(60 * 64, f.Item2.Length));
			Assert.Equal(WAITING, toA.Last());
		}

		[Fact]
		public void PublicationIsFollowedByWaitingOrByDropWhileClosingOrForAnUnknownClient()
		{
			StartServer();
			UdpClient a = Player(), unknown = Player();
			Ask(a, Msg(0), 1);
			Assert.Equal(WAITING, Ask(a, L1(1, Objects(1, 1))).Last());
			Assert.Equal(DROP, Ask(unknown, L2(9, 0, Objects(1, 9))).Last());
			// Once closing, even a known client is answered with drop.
			server.CloseAllClients(true);
			Assert.Equal(DROP, Ask(a, L1(1, Objects(1, 1))).Last());
		}

		private class UnknownMessages : HandleEds3ServerComm
		{
			public readonly List<byte> ids = new List<byte>();
			/// <summary>
			/// The lock is needed because the server calls this on its own thread while the test
			/// polls the list.
			/// </summary>
			public void HandleProcessModeUnknown(byte[] dataIn, Eds3Server eds3server) { lock (ids) { ids.Add(dataIn[0]); } }
			public byte[] HandleProcessServerGame(long timeStamp, Eds3Server eds3server) { return null; }
			public byte[] HandleObjPublication(byte[] dataIn, int dataLen, Eds3Server eds3server) { return dataIn; }
			public GameObjectWrapper GetEmptyGameObjectWrapper() { return new GameObjectWrapperDefault(); }
			public void HandleEds3ServerInit(Eds3Server eds3server) { }
		}

		[Fact]
		public void OtherMessagesGoToTheCommHandler()
		{
			StartServer();
			UnknownMessages handler = new UnknownMessages();
			server.SetCommH(handler);
			Assert.Empty(Ask(Player(), new byte[] { 42, 1, 2 }));
			// Unknown ids get no answer, so the test polls until the handler has seen 42.
			Assert.True(Until(() => { lock (handler.ids) { return handler.ids.Contains(42); } }));
		}

		[Fact]
		public void PlayerKeepsItsLast100MessagesAndComparatorsOrderByAverage()
		{
			Player p = new Player("a");
			// Only times 50 to 149 are kept, and their average is 99.5.
			for (int i = 0; i < 150; i++) { p.LogMsgStats(new MsgStats(0, i)); }
			Assert.Equal(100, p.msgStats.Count);
			Assert.Equal(99.5, p.msgAvgTimeMs);
			Player fast = new Player("f") { msgAvgTimeMs = 5 }, slow = new Player("s") { msgAvgTimeMs = 50 }, mid = new Player("m") { msgAvgTimeMs = 20 };
			ArrayList asc = new ArrayList { fast, slow, mid }, desc = new ArrayList { fast, slow, mid };
			asc.Sort(new PlayerComparator(PlayerComparator.ASC));
			desc.Sort(new PlayerComparator(PlayerComparator.DESC));
			List<Player> byCompareTo = new List<Player> { fast, slow, mid };
			byCompareTo.Sort();
			Assert.Equal(new object[] { fast, mid, slow }, asc.ToArray());
			Assert.Equal(new object[] { slow, mid, fast }, desc.ToArray());
			// CompareTo sorts the same way as DESC.
			Assert.Equal(new Player[] { slow, mid, fast }, byCompareTo);
		}

		[Fact]
		public void RoomMarksLaggingAndInactivePlayersAndDropsThoseSilentFor20Seconds()
		{
			Eds3Server owner = new Eds3Server();
			GameRoom room = new GameRoom { eds3server = owner };
			long now = Now();
			long[] averages = new long[] { 10, 10, 100, 10 };
			long[] silences = new long[] { 0, 0, 0, 25000 };
			for (int i = 0; i < 4; i++)
			{
				Player p = new Player(i, 0, "p" + i) { spawnId = room.GetSpawnId(), lastCommTimeMs = now - silences[i] };
				p.LogMsgStats(new MsgStats(0, averages[i]));
				room.players.Add(p.ip, p);
				owner.GetPlayers().Add(p.ip, room);
			}
			room.UpdateGameRoomStats();
			// The average of 10, 10, 100 and 10 is 32.5.
			Assert.Equal(32.5, room.msgAvgTimeMs);
			room.UpdateLaggedInactivePlayers();
			Assert.Equal(new Player[] { room.players["p2"] }, room.lagPlayers);
			Assert.Equal(new Player[] { room.players["p3"] }, room.inactivePlayers);
			Assert.True(room.players["p3"].isInactive);
			Assert.False(room.players["p0"].isLagging || room.players["p0"].isInactive);
			// The first pass only marks p3. The second pass removes it from both the room and the
			// owner's map.
			room.UpdateLaggedInactivePlayers();
			Assert.Empty(room.inactivePlayers);
			Assert.DoesNotContain("p3", owner.GetPlayers().Keys);
			Assert.DoesNotContain("p3", room.players.Keys);
			Assert.Equal(4, room.GetSpawnId());
		}

		[Fact]
		public void L1PublicationKeepsTheSendersObjectsAndSendsItEachOtherPlayers()
		{
			StartServer();
			UdpClient a = Player(), b = Player();
			Ask(a, Msg(0), 1);
			Ask(b, Msg(0), 1);
			byte[] objsA = Objects(2, 1), objsB = Objects(3, 2);
			// No relay comes back yet because b has not published anything.
			Assert.DoesNotContain(Ask(a, L1(1, objsA)), d => d[0] == 5);
			byte[] toB = Ask(b, L1(2, objsB)).Single(d => d[0] == 5);
			Assert.Equal(1, Int(toB, 13));
			Assert.Equal(objsA.Length, Int(toB, 17));
			Assert.Equal(objsA, toB.Skip(21).ToArray());
			byte[] toA = Ask(a, L1(1, objsA)).Single(d => d[0] == 5);
			Assert.Equal(objsB, toA.Skip(21).ToArray());
		}

		[Fact]
		public void DebugLogStartsOverPastItsLimitAndHoldsEveryLineOnceStopped()
		{
			Directory.CreateDirectory("Eds3Server");
			// The log is filled to its size limit before the server starts, so the server must
			// start it over.
			File.WriteAllBytes("Eds3Server/debug.txt", new byte[Eds3Server.CHECK_LOG_SIZE]);
			StartServer();
			for (int i = 0; i < 3; i++) { server.ProcessCmd("help"); }
			server.ProcessCmd("q");
			string log = File.ReadAllText("Eds3Server/debug.txt");
			Assert.True(log.Length < Eds3Server.CHECK_LOG_SIZE);
			Assert.DoesNotContain("Eds3Msg Value", log);
			Assert.EndsWith("Stopping server..." + Environment.NewLine, log);
		}
	}
}
