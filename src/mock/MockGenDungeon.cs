/*
 * Fills a GameObjectManagerDefault with generated game objects so serialization can be exercised:
 * generate objects, serialize them from one instance, deserialize them into another, then compare.
 * Equality requires both the same dunGenSeed and equal object dictionaries. Counts are fixed at 30
 * unless RANDOM is set, and SLEEP adds a five-second pause after generation. The static flags and
 * the Random are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using com.elbedex.Eds3;
using com.elbedex.Eds3.unity;

namespace com.elbedex.Eds3.mock
{
	public class MockGenDungeon
	{
		public static Boolean SLEEP = false;
		public static Boolean RANDOM = false;
        private static Random rand = new Random((int)DateTime.Now.Ticks);
        /// <summary>
        /// When set, GenerateObjects replaces the manager's default player character with a
        /// generated network object tagged with the player id.
        /// </summary>
        public static Boolean MOCK_PLAYER_CHAR = true;

        private GameObjectManager man;
		private int dunGenSeed;
		private int playerId;

		/// <summary>
		/// Objects generated by this instance are tagged with playerId 0.
		/// </summary>
		public MockGenDungeon(int seed)
		{
			this.dunGenSeed = seed;
			playerId = 0;
			man = new GameObjectManagerDefault();
		}

		public MockGenDungeon(int seed, int spawnId)
		{
			this.dunGenSeed = seed;
			playerId = spawnId;
			man = new GameObjectManagerDefault();
		}

		public void GenerateObjects()
		{
			int min = 30;
			int max = 60;
			// Random.Next excludes the upper bound, so RANDOM gives 30 to 59 objects of each kind.
			int goCnt = (RANDOM) ? rand.Next(min, max) : min;
			int ngoCnt = (RANDOM) ? rand.Next(min, max) : min;
			int i = 0;
			Utils.wr("Generating " + goCnt + " game objects.");
			for (i = 0; i < goCnt; ++i)
			{
				man.AddGameObject(new GameObjectWrapperDefault(false, playerId), false);
			}
			Utils.wr("Generating " + ngoCnt + " network game objects.");
			for (i = 0; i < ngoCnt; ++i)
			{
				man.AddGameObject(new GameObjectWrapperDefault(true, playerId), true);
			}

            if (MOCK_PLAYER_CHAR)
            {
                man.SetPlayerChar(new GameObjectWrapperDefault(true, playerId));
            }

            if (SLEEP)
            {
                try
                {
                    Thread.Sleep(5000);
                }
                catch (Exception e)
                {
                    Utils.wr(e.StackTrace);
                }
            }
        }

		/// <summary>
		/// Spawn objects go into the network dictionary without a player id.
		/// </summary>
		public void GenerateSpawnObjects()
		{
			int min = 30;
			int max = 60;
			int spawnCnt = (RANDOM) ? rand.Next(min, max) : min;
			int i = 0;
			Utils.wr("Generating spawn " + spawnCnt + " spawn objects.");
			for (i = 0; i < spawnCnt; ++i)
			{
				man.AddGameObject(new GameObjectWrapperDefault(true), true);
			}
			if (SLEEP)
			{
				try
                {
					Thread.Sleep(5000);
				}
				catch (Exception e)
				{
					Utils.wr(e.StackTrace);
				}
			}
		}

		/// <summary>
		/// Each step removes one random existing entry and adds a new object, 10 to 19 times per
		/// dictionary; picking a key throws once a dictionary is empty.
		/// </summary>
		public void RandomlyAdjustObjects()
		{
			int min = 10;
			int max = 20;
			int goCnt = rand.Next(min, max);
			int ngoCnt = rand.Next(min, max);
			int i = 0;
			Utils.wr("Adjusting " + goCnt + " game objects.");
			for (i = 0; i < goCnt; ++i)
			{
				man.GetGameObjects().Remove(Utils.GetRandomKey(man.GetGameObjects()));
				man.AddGameObject(new GameObjectWrapperDefault(false), false);
			}
			Utils.wr("Adjusting " + ngoCnt + " network game objects.");
			for (i = 0; i < ngoCnt; ++i)
			{
				man.GetNetworkGameObjects().Remove(Utils.GetRandomKey(man.GetNetworkGameObjects()));
				man.AddGameObject(new GameObjectWrapperDefault(true), true);
			}
			Utils.wr("Found " + man.GetGameObjects().Count + " gameObjects.");
			Utils.wr("Found " + man.GetNetworkGameObjects().Count + " networkGameObjects.");
		}

		public byte[] SerializeNetworkGameObjects()
		{
			return man.SerializeNetworkGameObjects();
		}

		public void DeserializeNetworkGameObjects(byte[] bIn)
		{
			man.DeserializeNetworkGameObjects(bIn);
		}

		public byte[] SerializeGameObjects()
		{
			return man.SerializeGameObjects();
		}

		public void DeserializeGameObjects(byte[] bIn)
		{
			man.DeserializeGameObjects(bIn);
		}

		/// <summary>
		/// Equality needs matching seeds as well as equal network objects, so instances built from
		/// different seeds never compare equal.
		/// </summary>
		public Boolean NetworkGameObjectsEquals(MockGenDungeon mgd)
		{
			if (mgd != null)
			{
				if (mgd.dunGenSeed == dunGenSeed && man.NetworkGameObjectsEquals(mgd.man))
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		public Boolean GameObjectsEquals(MockGenDungeon mgd)
		{
			if (mgd != null)
			{
				if (mgd.dunGenSeed == dunGenSeed && man.GameObjectsEquals(mgd.man))
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		public int GetGameObjectsCount()
		{
			return man.GetGameObjects().Count;
		}

		public int GetNetworkGameObjectsCount()
		{
			return man.GetNetworkGameObjects().Count;
		}

		public GameObjectManager GetGameObjectManager()
		{
			return man;
		}

		public GameObjectWrapper GetPlayerChar()
		{
			return man.GetPlayerChar();
		}
	}
}
