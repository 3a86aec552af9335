using System;
using System.Collections.Generic;
using System.Linq;
using com.elbedex.Eds3.mock;
using com.elbedex.Eds3.unity;
using Xunit;

namespace com.elbedex.Eds3.tests
{
	public class LibraryTests
	{
		private static GameObjectWrapperDefault Filled(int id)
		{
			GameObjectWrapperDefault g = new GameObjectWrapperDefault(true, 4);
			g.SetId(id);
			g.SetX(1.5f); g.SetY(-2f); g.SetZ(3.25f);
			g.SetRotX(10f); g.SetRotY(20f); g.SetRotZ(30f); g.SetRotW(40f);
			g.SetVelX(-1f); g.SetVelY(2f); g.SetVelZ(-3f);
			g.SetMode(17); g.SetTypeId(7);
			return g;
		}

		private static GameObjectManagerDefault Manager(int network, int plain)
		{
			GameObjectManagerDefault man = new GameObjectManagerDefault();
			man.SetPlayerChar(Filled(1000));
			for (int i = 0; i < network; i++) { man.AddGameObject(Filled(i), true); }
			for (int i = 0; i < plain; i++) { man.AddGameObject(Filled(100 + i), false); }
			return man;
		}

		[Fact]
		public void WrapperSerializesIn64BytesInL2AndInL1OnceItsTablesAreSet()
		{
			GameObjectWrapperDefault g = Filled(5);
			byte[] b = g.Serialize();
			Assert.Equal(64, b.Length);
			GameObjectWrapperDefault d = new GameObjectWrapperDefault();
			d.Deserialize(b);
			Assert.True(d.Equals(g));
			Assert.Equal(g.GetLastSerTimeStamp(), d.GetLastSerTimeStamp());
			Assert.True(new GameObjectWrapperDefault(g).Equals(g));

			int[] lengths = g.GetBinaryLengths(), offsets = g.GetBinaryOffsets();
			try
			{
				g.SetObjSerMode(GameObjectWrapperDefault.GameObjectWrapperSerMode.L1);
				g.SetBinaryLengths(new int[] { 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 8 });
				g.SetBinaryOffsets(new int[] { 0, 4, 8, 12, 16, 20, 24, 28, 32, 36, 40, 44, 52 });
				g.SetTotalLength(52);
				b = g.Serialize();
				Assert.Equal(52, b.Length);
				d = new GameObjectWrapperDefault();
				d.Deserialize(b);
				Assert.True(d.Equals(g));
				Assert.Equal(17, d.GetMode());
			}
			finally
			{
				g.SetObjSerMode(GameObjectWrapperDefault.GameObjectWrapperSerMode.L2);
				g.SetBinaryLengths(lengths);
				g.SetBinaryOffsets(offsets);
				g.SetTotalLength(64);
			}
		}

		[Fact]
		public void ModesMapToTheirNumbersAndUnknownNumbersToError()
		{
			foreach (GameObjectWrapperDefault.GameObjectWrapperMode m in Enum.GetValues<GameObjectWrapperDefault.GameObjectWrapperMode>())
			{
				Assert.Equal((int)m, GameObjectWrapperDefault.Mode2Int(m));
				Assert.Equal(m, GameObjectWrapperDefault.Int2Mode((int)m));
			}
			Assert.Equal(GameObjectWrapperDefault.GameObjectWrapperMode.ERROR, GameObjectWrapperDefault.Int2Mode(22));
			GameObjectWrapperDefault g = new GameObjectWrapperDefault();
			g.SetMode(-1);
			Assert.Equal(4, g.GetMode());
		}

		[Fact]
		public void WrapperEqualsTakesEachDifferenceEitherWayAndComparesTypeIds()
		{
			GameObjectWrapperDefault a = new GameObjectWrapperDefault(true, 1);
			a.SetX(0f);
			GameObjectWrapperDefault b = new GameObjectWrapperDefault(a);
			b.SetX(0.00005f);
			Assert.True(a.Equals(b));
			Assert.True(b.Equals(a));
			b.SetX(100f);
			Assert.False(a.Equals(b));
			Assert.False(b.Equals(a));
			b.SetX(0f);
			b.SetTypeId(a.GetTypeId() + 1);
			Assert.False(a.Equals(b));
		}

		[Fact]
		public void ManagerReplacesTheSameIdAndRegistersNames()
		{
			GameObjectManagerDefault man = new GameObjectManagerDefault();
			GameObjectWrapperDefault first = Filled(1), second = Filled(1);
			man.AddGameObject(first, true);
			man.AddGameObject(second, true);
			man.AddGameObject(first, false);
			man.AddInNetworkGameObject(first);
			man.AddInNetworkGameObject(second);
			Assert.Same(second, man.GetNetworkGameObjects().Values.Single());
			Assert.Same(first, man.GetGameObjects().Values.Single());
			Assert.Same(second, man.GetInNetworkGameObjects().Values.Single());
			man.RegisterGameObjectName("door", 1);
			man.RegisterGameObjectName("door", 2);
			Assert.Equal(2, man.GetNameToGameObjectId()["door"]);
		}

		[Fact]
		public void ManagerRoundTripsItsObjectsWithThePlayerCharacterFirst()
		{
			GameObjectManagerDefault a = Manager(3, 2), b = new GameObjectManagerDefault();
			byte[] network = a.SerializeNetworkGameObjects();
			Assert.Equal(4 * 64, network.Length);
			b.DeserializeNetworkGameObjects(network);
			b.DeserializeGameObjects(a.SerializeGameObjects());
			Assert.True(b.GetPlayerChar().Equals(a.GetPlayerChar()));
			Assert.True(b.NetworkGameObjectsEquals(a) && a.NetworkGameObjectsEquals(b));
			Assert.True(b.GameObjectsEquals(a) && a.GameObjectsEquals(b));

			List<GameObjectWrapper> list = new List<GameObjectWrapper>(a.GetNetworkGameObjects().Values);
			List<GameObjectWrapper> back = b.Deserialize2ArrayList(a.Serialize(list));
			Assert.Equal(list.Count, back.Count);
			for (int i = 0; i < list.Count; i++) { Assert.True(back[i].Equals(list[i])); }
			Assert.Equal(a.GetGameObjects().Keys.OrderBy(k => k), b.Deserialize2Hashtable(a.Serialize(a.GetGameObjects())).Keys.OrderBy(k => k));

			b.GetNetworkGameObjects()[2].SetX(99f);
			Assert.False(b.NetworkGameObjectsEquals(a));
			Assert.False(a.NetworkGameObjectsEquals(b));

			GameObjectManagerDefault more = Manager(4, 3);
			Assert.False(a.NetworkGameObjectsEquals(more) || more.NetworkGameObjectsEquals(a));
			Assert.False(a.GameObjectsEquals(more) || more.GameObjectsEquals(a));
		}

		private class Hooks : HandleGameObjectWrapperSerialization
		{
			public readonly Dictionary<string, int> calls = new Dictionary<string, int>();
			private void Call(string name) { calls[name] = calls.GetValueOrDefault(name) + 1; }
			public GameObjectWrapper BeforeSerializeGow(GameObjectWrapper gow) { Call("BeforeSerialize"); return gow; }
			public byte[] AfterSerializeGow(byte[] b, GameObjectWrapper gow) { Call("AfterSerialize"); return b; }
			public void SerializeIteration(GameObjectWrapper gow, byte[] b, byte[] ret, int pos) { Call("SerializeIntoArray"); }
			public void SerializeIteration(GameObjectWrapper gow, byte[] b, List<byte[]> pRet, int pos) { Call("SerializeIntoList"); }
			public byte[] BeforeDeserializeGow(byte[] b, GameObjectWrapper gow) { Call("BeforeDeserialize"); return b; }
			public GameObjectWrapper AfterDeserializeGow(GameObjectWrapper gow) { Call("AfterDeserialize"); gow.SetTypeId(9); return gow; }
			public void DeserializeIteration(GameObjectWrapper gow, byte[] b, List<GameObjectWrapper> ret, int pos) { Call("DeserializeIntoList"); }
			public void DeserializeIteration(GameObjectWrapper gow, byte[] b, Dictionary<int, GameObjectWrapper> ret, int pos) { Call("DeserializeIntoTable"); }
		}

		[Fact]
		public void ManagerCallsItsSerializationHooksForEachObject()
		{
			GameObjectManagerDefault man = Manager(3, 0);
			Hooks hooks = new Hooks();
			man.SetSerializationHandler(hooks);
			byte[] direct = man.SerializeNetworkGameObjects();
			byte[] listed = man.Serialize(man.GetNetworkGameObjects());
			man.DeserializeNetworkGameObjects(direct);
			man.Deserialize2ArrayList(listed);
			Assert.Equal(8, hooks.calls["BeforeSerialize"]);
			Assert.Equal(8, hooks.calls["AfterSerialize"]);
			Assert.Equal(4, hooks.calls["SerializeIntoArray"]);
			Assert.Equal(4, hooks.calls["SerializeIntoList"]);
			Assert.Equal(8, hooks.calls["BeforeDeserialize"]);
			Assert.Equal(8, hooks.calls["AfterDeserialize"]);
			Assert.Equal(4, hooks.calls["DeserializeIntoTable"]);
			Assert.Equal(4, hooks.calls["DeserializeIntoList"]);
			Assert.All(man.GetNetworkGameObjects().Values, g => Assert.Equal(9, g.GetTypeId()));
		}

		[Fact]
		public void ConverterRoundTripsEachTypeInBothByteOrders()
		{
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, Converter.toByte(0x01020304));
			Assert.Equal(new byte[] { 4, 3, 2, 1 }, Converter.toByte(0x01020304, true));
			foreach (bool reversed in new bool[] { false, true })
			{
				Assert.Equal(-123456789, Converter.toInt(Converter.toByte(-123456789, reversed), reversed));
				Assert.Equal((short)-300, Converter.toShort(Converter.toByte((short)-300, reversed), reversed));
				Assert.Equal(-1234567890123L, Converter.toLong(Converter.toByte(-1234567890123L, reversed), reversed));
				Assert.Equal('\u00e9', Converter.toChar(Converter.toByte('\u00e9', reversed), reversed));
				Assert.Equal("Eds3", Converter.toString(Converter.toByte("Eds3", reversed), reversed));
				Assert.Equal(-2.5f, Converter.toFloat(Converter.toByte(-2.5f, reversed), reversed));
				Assert.Equal(1e-300, Converter.toDouble(Converter.toByte(1e-300, reversed), reversed));
			}
			Assert.Equal("3sdE", Converter.toString(Converter.toByte("Eds3", true)));
			Assert.Equal(Converter.toByte(-2.5f).Reverse(), Converter.toByte(-2.5f, true));
			Assert.Equal(Converter.toByte(1e-300).Reverse(), Converter.toByte(1e-300, true));
			Assert.Equal(-2.5f, Converter.toFloat(Converter.toByte(-2.5f).Reverse().ToArray(), true));
			Assert.Equal(1e-300, Converter.toDouble(Converter.toByte(1e-300).Reverse().ToArray(), true));
		}

		private class Log : HandleDebugOut
		{
			public readonly List<string> lines = new List<string>();
			public void wr(String s) { lines.Add(s); }
			public void wrErr(String s) { lines.Add(s); }
		}

		[Fact]
		public void UtilsMeasuresPeelsPadsPicksAndLogsThroughItsHandler()
		{
			GameObjectWrapperDefault g = new GameObjectWrapperDefault();
			g.SetX(1f); g.SetY(2f); g.SetZ(2f);
			Player p = new Player("p") { x = 0, y = 0, z = 0 };
			Assert.Equal(9.0, Utils.SqrDist(g, p));
			Assert.Equal(3.0, Utils.Dist(g, p));
			Assert.Equal(9.0, Utils.SqrDist(1, 2, 2, p));
			Assert.Equal(3.0, Utils.Dist(1, 2, 2, p));
			Assert.Equal(new byte[] { 2, 3 }, Utils.PeelByteArray(new byte[] { 1, 2, 3, 4 }, 1, 2));
			byte[][] parts = new byte[][] { new byte[] { 1, 2 }, new byte[] { 3 } };
			Assert.Equal(new int[] { 0, 2, 3 }, Utils.GetOffsets(parts));
			Assert.Equal(new int[] { 2, 1 }, Utils.GetLengths(parts));
			Assert.Equal("  ab", Utils.PadLeft("ab", 2));
			Assert.Equal("ab  ", Utils.PadRight("ab", 2));
			List<GameObjectWrapper> list = new List<GameObjectWrapper> { g, Filled(1), Filled(2) };
			Assert.InRange(Utils.GetRandomIndex(list), 0, 2);
			Dictionary<int, GameObjectWrapper> table = new Dictionary<int, GameObjectWrapper> { { 7, g }, { 9, g } };
			Assert.Contains(Utils.GetRandomKey(table), table.Keys);

			Log log = new Log();
			Utils.HANDLE_DEBUG_OUT = log;
			try
			{
				Utils.wr("hello");
				Utils.wr(null);
				Utils.LOGGING_ON = false;
				Utils.wr("unlogged");
			}
			finally
			{
				Utils.HANDLE_DEBUG_OUT = null;
				Utils.LOGGING_ON = true;
			}
			Assert.Equal(new string[] { "hello", "" }, log.lines);
		}

		[Fact]
		public void MockDungeonGeneratesAdjustsAndRoundTripsItsObjects()
		{
			bool sleep = MockGenDungeon.SLEEP;
			MockGenDungeon.SLEEP = false;
			try
			{
				MockGenDungeon mgd = new MockGenDungeon(11, 3);
				mgd.GenerateObjects();
				Assert.Equal(30, mgd.GetGameObjectsCount());
				Assert.Equal(30, mgd.GetNetworkGameObjectsCount());
				Assert.Equal(3, mgd.GetPlayerChar().GetPlayerId());
				mgd.GenerateSpawnObjects();
				Assert.Equal(60, mgd.GetNetworkGameObjectsCount());

				MockGenDungeon copy = new MockGenDungeon(11), other = new MockGenDungeon(12);
				copy.DeserializeNetworkGameObjects(mgd.SerializeNetworkGameObjects());
				copy.DeserializeGameObjects(mgd.SerializeGameObjects());
				other.DeserializeNetworkGameObjects(mgd.SerializeNetworkGameObjects());
				Assert.True(copy.NetworkGameObjectsEquals(mgd) && copy.GameObjectsEquals(mgd));
				Assert.False(other.NetworkGameObjectsEquals(mgd));
				GameObjectWrapper moved = copy.GetGameObjectManager().GetGameObjects().Values.First();
				moved.SetX(moved.GetX() + 1f);
				Assert.False(copy.GameObjectsEquals(mgd));

				mgd.RandomlyAdjustObjects();
				Assert.Equal(30, mgd.GetGameObjectsCount());
				Assert.Equal(60, mgd.GetNetworkGameObjectsCount());
			}
			finally
			{
				MockGenDungeon.SLEEP = sleep;
			}
		}

		[Fact]
		public void RoomHandsOutFreedSpawnIdsFirstAndPrintsItsStats()
		{
			GameRoom room = new GameRoom { dunGenSeed = 77 };
			Assert.Equal(new int[] { 1, 2, 3 }, new int[] { room.GetSpawnId(), room.GetSpawnId(), room.GetSpawnId() });
			room.freeSpawns.Add(2);
			Assert.Equal(2, room.GetSpawnId());
			Assert.Equal(4, room.GetSpawnId());
			string stats = room.ToString();
			Assert.Contains("CurrentSpawnId: 4", stats);
			Assert.Contains("DunGenSeed: 77", stats);
			Assert.Contains("PlayerCount: 0", stats);
		}
	}
}
