/*
 * Stores game objects in three dictionaries keyed by object id (local, network and incoming
 * network), plus a player character and a name-to-id map, and converts the local and network
 * dictionaries to and from byte arrays. Serialized output starts with the player character
 * whenever one is set, followed by the dictionary's objects. Deserialization reads fixed
 * TOTAL_LENGTH records and, when playerChar is set, treats the first record as the new player
 * character, so both sides must agree on whether a player character is present. An optional
 * serialization handler can transform each object and its bytes before and after conversion and
 * observe each iteration.
 */
using System;
using System.Collections.Generic;

namespace com.elbedex.Eds3.unity
{
	public class GameObjectManagerDefault : GameObjectManager
	{
		private Dictionary<int, GameObjectWrapper> gameObjects;
		private Dictionary<int, GameObjectWrapper> networkGameObjects;
        private Dictionary<int, GameObjectWrapper> inNetworkGameObjects;

        private HandleGameObjectWrapperSerialization serH = null;
        private GameObjectWrapper playerChar = null;
        private Dictionary<string, int> nameToGameObjectId = null;

        /// <summary>
        /// Starts with a default player character, so serialized output includes a leading player
        /// record unless SetPlayerChar(null) is called.
        /// </summary>
        public GameObjectManagerDefault()
		{
            playerChar = new GameObjectWrapperDefault();
            gameObjects = new Dictionary<int, GameObjectWrapper>();
			networkGameObjects = new Dictionary<int, GameObjectWrapper>();
            nameToGameObjectId = new Dictionary<string, int>();
            inNetworkGameObjects = new Dictionary<int, GameObjectWrapper>();
        }

		/// <summary>
		/// Returns the live dictionary, not a copy; callers such as MockGenDungeon remove entries
		/// through it. A later Deserialize call replaces the reference, so previously held
		/// references go stale.
		/// </summary>
		public Dictionary<int, GameObjectWrapper> GetGameObjects()
		{
			return gameObjects;
		}

		public Dictionary<int, GameObjectWrapper> GetNetworkGameObjects()
		{
			return networkGameObjects;
		}

		public Dictionary<int, GameObjectWrapper> GetInNetworkGameObjects()
		{
			return inNetworkGameObjects;
		}

		public Dictionary<string, int> GetNameToGameObjectId()
		{
			return nameToGameObjectId;
		}

		public GameObjectWrapper GetPlayerChar()
		{
			return playerChar;
		}

		public virtual void SetPlayerChar(GameObjectWrapper pc)
		{
			playerChar = pc;
		}

		public virtual HandleGameObjectWrapperSerialization GetSerializationHandler()
		{
			return serH;
		}

		public virtual void SetSerializationHandler(HandleGameObjectWrapperSerialization SerH)
		{
			serH = SerH;
		}

		/// <summary>
		/// A later registration of the same name replaces the earlier id.
		/// </summary>
		public virtual void RegisterGameObjectName(String name, int id)
		{
			if (nameToGameObjectId.ContainsKey(name))
			{
				nameToGameObjectId.Remove(name);
			}
			nameToGameObjectId.Add(name, id);
		}

		/// <summary>
		/// An object whose id is already present replaces the existing entry, so the last add wins.
		/// </summary>
		public virtual void AddGameObject(GameObjectWrapper obj, Boolean isNetwork)
		{
			if (isNetwork)
			{
				if (networkGameObjects.ContainsKey(obj.GetId()))
				{
					networkGameObjects.Remove(obj.GetId());
				}
				networkGameObjects.Add(obj.GetId(), obj);
			}
			else
			{
				if (gameObjects.ContainsKey(obj.GetId()))
				{
					gameObjects.Remove(obj.GetId());
				}
				gameObjects.Add(obj.GetId(), obj);
			}
		}

		public void AddInNetworkGameObject(GameObjectWrapper obj)
		{
            if (inNetworkGameObjects.ContainsKey(obj.GetId()))
			{
                inNetworkGameObjects.Remove(obj.GetId());
			}
            inNetworkGameObjects.Add(obj.GetId(), obj);
		}

		public virtual byte[] SerializeNetworkGameObjects()
		{
			return SerializeDirect(networkGameObjects);
		}

		public virtual byte[] SerializeGameObjects()
		{
			return SerializeDirect(gameObjects);
		}

		/// <summary>
		/// Dictionary enumeration order decides the record order.
		/// </summary>
		public virtual byte[] Serialize(Dictionary<int, GameObjectWrapper> bIn)
		{
			List<GameObjectWrapper> arIn1 = new List<GameObjectWrapper>();
			arIn1.AddRange(bIn.Values);
			return Serialize(arIn1);
		}

        /// <summary>
        /// Variable-length layout: each object is serialized separately and the chunks are
        /// concatenated with no separators. A 4-byte player character followed by 6- and 5-byte
        /// objects gives offsets [0, 4, 10, 15] and a 15-byte result. The offsets are not written,
        /// so a reader must know each length.
        /// </summary>
        public virtual byte[] Serialize(List<GameObjectWrapper> bIn2)
        {
            List<GameObjectWrapper> bIn = new List<GameObjectWrapper>(bIn2);
            int bInSz = bIn.Count;
            bool pChar = false;
            if (playerChar != null)
            {
                pChar = true;
                bInSz++;
            }

            int s = 0;
            int[] offsets = new int[bInSz + 1];
            int[] lens = new int[bInSz];
            List<byte[]> bRawIn = new List<byte[]>();
            int totLen = 0;
            for (int i = 0; i < bInSz; ++i)
            {
                GameObjectWrapper tmp;
                // Index 0 is the player character, so list entries are read at i - 1.
                if (pChar && i == 0)
                {
                    tmp = playerChar;
                }
                else
                {
                    tmp = bIn[pChar ? i - 1 : i];
                }

                if (serH != null)
                {
                    tmp = serH.BeforeSerializeGow(tmp);
                }
                byte[] gowRaw = tmp.Serialize();
                if (serH != null)
                {
                    gowRaw = serH.AfterSerializeGow(gowRaw, tmp);
                }
                bRawIn.Add(gowRaw);

                if (serH != null)
                {
                    // The hook sees the chunk list built so far and the running offset of this
                    // object.
                    serH.SerializeIteration(tmp, gowRaw, bRawIn, s);
                }

                offsets[i] = s;
                s += gowRaw.Length;
                lens[i] = gowRaw.Length;
                totLen += gowRaw.Length;
            }
            offsets[offsets.Length - 1] = totLen;
            byte[] bOut = new byte[totLen];
            for (int i = 0; i < bInSz; ++i)
            {
                byte[] gowRaw = bRawIn[i];
                Array.Copy(gowRaw, 0, bOut, offsets[i], lens[i]);
            }

            return bOut;
        }

		/// <summary>
		/// Fixed-length layout: every object occupies exactly TOTAL_LENGTH bytes, so a player
		/// character plus 30 objects produce 31 * TOTAL_LENGTH bytes. The Deserialize methods read
		/// this format.
		/// </summary>
		public virtual byte[] SerializeDirect(Dictionary<int, GameObjectWrapper> bIn2)
		{
			// Enumerating a copy keeps the loop valid even if a hook changes the source
			// dictionary.
			Dictionary<int, GameObjectWrapper> bIn = new Dictionary<int, GameObjectWrapper>(bIn2);
            int bInSz = bIn.Count;
            bool pChar = false;
            if (playerChar != null)
            {
                pChar = true;
                bInSz++;
            }
            int s = 0;
			int totLen = bInSz * GameObjectWrapperDefault.TOTAL_LENGTH;
            byte[] gowRaw;
			byte[] bOut = new byte[totLen];
            GameObjectWrapper itm;
            if (pChar)
            {
                itm = playerChar;
                if (serH != null)
                {
                    itm = serH.BeforeSerializeGow(itm);
                }
                gowRaw = itm.Serialize();
                if (serH != null)
                {
                    gowRaw = serH.AfterSerializeGow(gowRaw, itm);
                }
                // Copies exactly TOTAL_LENGTH bytes; a shorter raw array makes Array.Copy throw.
                Array.Copy
                (
                    gowRaw,
                    0,
                    bOut,
                    s,
                    GameObjectWrapperDefault.TOTAL_LENGTH
                );
                if (serH != null)
                {
                    // Here the hook gets the output buffer and the record's start offset.
                    serH.SerializeIteration(itm, gowRaw, bOut, s);
                }
                s += gowRaw.Length;
            }
            foreach (GameObjectWrapper go in bIn.Values)
            {
                itm = go;
                if (serH != null)
                {
                    itm = serH.BeforeSerializeGow(itm);
                }
                gowRaw = itm.Serialize();
                if (serH != null)
                {
                    gowRaw = serH.AfterSerializeGow(gowRaw, itm);
                }
                Array.Copy
                (
                    gowRaw,
                    0,
                    bOut,
                    s,
                    GameObjectWrapperDefault.TOTAL_LENGTH
                );
                if (serH != null)
                {
                    serH.SerializeIteration(itm, gowRaw, bOut, s);
                }
                s += gowRaw.Length;
            }

            return bOut;
        }

		/// <summary>
		/// Reads records of TOTAL_LENGTH bytes in order. When playerChar is non-null, the first
		/// record replaces it rather than joining the list, so a stream written without a player
		/// character would lose its first object here. Trailing bytes shorter than one record are
		/// ignored: 2.5 records after the player record yield two objects.
		/// </summary>
		public virtual List<GameObjectWrapper> Deserialize2ArrayList(byte[] bIn)
		{
			int totLen = bIn.Length;
			List<GameObjectWrapper> ret = new List<GameObjectWrapper>();
			GameObjectWrapper tmp = null;
			int sz = GameObjectWrapperDefault.TOTAL_LENGTH;
			byte[] itmRaw = null;
			int o = 0;
			if (playerChar != null)
			{
				itmRaw = new byte[sz];
				Array.Copy(bIn, o, itmRaw, 0, sz);
				tmp = new GameObjectWrapperDefault();
                if (serH != null)
                {
                    // The before-hook gets the raw bytes and the empty wrapper about to be filled,
                    // and may return different bytes.
                    itmRaw = serH.BeforeDeserializeGow(itmRaw, tmp);
                }
                tmp.Deserialize(itmRaw);
                if (serH != null)
                {
                    tmp = serH.AfterDeserializeGow(tmp);
                }
				playerChar = tmp;
                if (serH != null)
                {
                    serH.DeserializeIteration(tmp, itmRaw, ret, o);
                }
                // Advancing o and shrinking totLen together keep the remaining-bytes check in step
                // with the read position.
                o += sz;
				totLen -= sz;
			}
			while (totLen >= sz)
			{
				itmRaw = new byte[sz];
				Array.Copy(bIn, o, itmRaw, 0, sz);
                tmp = new GameObjectWrapperDefault();
                if (serH != null)
                {
                    itmRaw = serH.BeforeDeserializeGow(itmRaw, tmp);
                }
                tmp.Deserialize(itmRaw);
                if (serH != null)
                {
                    tmp = serH.AfterDeserializeGow(tmp);
                }
                ret.Add(tmp);
                if (serH != null)
                {
                    serH.DeserializeIteration(tmp, itmRaw, ret, o);
                }
                o += sz;
				totLen -= sz;
			}
            Utils.wr("Found " + ret.Count + " game objects.");
			return ret;
		}

		/// <summary>
		/// Builds the list first, then keys it by id; a duplicate id makes Dictionary.Add throw.
		/// </summary>
		public virtual Dictionary<int, GameObjectWrapper> Deserialize2Hashtable(byte[] bIn)
		{
			List<GameObjectWrapper> tmpAr = Deserialize2ArrayList(bIn);
			GameObjectWrapper tmp = null;
			int sz = tmpAr.Count;
			Dictionary<int, GameObjectWrapper> ret = new Dictionary<int, GameObjectWrapper>();
			for (int i = 0; i < sz; ++i)
			{
				tmp = tmpAr[i];
				ret.Add(tmp.GetId(), tmp);
			}
			Utils.wr("Found " + ret.Count + " game objects.");
			return ret;
		}

		/// <summary>
		/// Walks the records the same way as Deserialize2ArrayList but adds straight into the
		/// id-keyed dictionary, which the DeserializeIteration hook receives; a duplicate id
		/// throws.
		/// </summary>
		public virtual Dictionary<int, GameObjectWrapper> Deserialize2HashtableDirect(byte[] bIn)
		{
			int totLen = bIn.Length;
			Dictionary<int, GameObjectWrapper> ret = new Dictionary<int, GameObjectWrapper>();
			GameObjectWrapper tmp = null;
			int sz = GameObjectWrapperDefault.TOTAL_LENGTH;
			byte[] itmRaw = null;
			int o = 0;
			if (playerChar != null)
			{
				itmRaw = new byte[sz];
				Array.Copy(bIn, o, itmRaw, 0, sz);
				tmp = new GameObjectWrapperDefault();
                if (serH != null)
                {
                    itmRaw = serH.BeforeDeserializeGow(itmRaw, tmp);
                }
                tmp.Deserialize(itmRaw);
                if (serH != null)
                {
                    tmp = serH.AfterDeserializeGow(tmp);
                }
				playerChar = tmp;
                if (serH != null)
                {
                    serH.DeserializeIteration(tmp, itmRaw, ret, o);
                }
                o += sz;
				totLen -= sz;
			}
			while (totLen >= sz)
			{
				itmRaw = new byte[sz];
				Array.Copy(bIn, o, itmRaw, 0, sz);
                tmp = new GameObjectWrapperDefault();
                if (serH != null)
                {
                    itmRaw = serH.BeforeDeserializeGow(itmRaw, tmp);
                }
                tmp.Deserialize(itmRaw);
                if (serH != null)
                {
                    tmp = serH.AfterDeserializeGow(tmp);
                }
                ret.Add(tmp.GetId(), tmp);
                if (serH != null)
                {
                    serH.DeserializeIteration(tmp, itmRaw, ret, o);
                }
                o += sz;
				totLen -= sz;
			}
            Utils.wr("Found " + ret.Count + " game objects.");
            return ret;
		}

		/// <summary>
		/// Replaces the dictionary reference wholesale; the incoming-network dictionary and the
		/// name map are left untouched.
		/// </summary>
		public virtual void DeserializeNetworkGameObjects(byte[] bIn)
		{
			networkGameObjects = Deserialize2HashtableDirect(bIn);
		}

		public virtual void DeserializeGameObjects(byte[] bIn)
		{
			gameObjects = Deserialize2HashtableDirect(bIn);
		}

		/// <summary>
		/// The counts must match, and then every key of gom must map to an object here that equals
		/// gom's. A key missing here yields null for tmp2, and the result then depends on
		/// tmp1.Equals(null). The player character is not compared.
		/// </summary>
		public virtual Boolean NetworkGameObjectsEquals(GameObjectManager gom)
		{
			GameObjectWrapper tmp1 = null;
			GameObjectWrapper tmp2 = null;

            if (gom.GetNetworkGameObjects().Count != networkGameObjects.Count) { return false; }
            foreach (int key in gom.GetNetworkGameObjects().Keys)
			{
				tmp1 = gom.GetNetworkGameObjects()[key];
                networkGameObjects.TryGetValue(key, out tmp2);
                if (!tmp1.Equals(tmp2))
                {
                    return false;
                }
            }
            return true;
		}

		public virtual Boolean GameObjectsEquals(GameObjectManager gom)
		{
			GameObjectWrapper tmp1 = null;
			GameObjectWrapper tmp2 = null;

			// Same check as NetworkGameObjectsEquals for the local dictionaries; iteration order
			// does not matter because lookups are by key.
			if (gom.GetGameObjects().Count != gameObjects.Count) { return false; }
			foreach (int key in gom.GetGameObjects().Keys)
			{
                tmp1 = gom.GetGameObjects()[key];
                gameObjects.TryGetValue(key, out tmp2);
                if (!tmp1.Equals(tmp2))
                {
                    return false;
                }
            }
            return true;
		}
	}
}
