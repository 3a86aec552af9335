/*
 * Declares hooks around wrapper encoding. There is a Before and an After step on each side of
 * serializing and of deserializing a single wrapper. Iteration steps place one item at a position
 * into a byte array, a list of byte arrays, a wrapper list, or an int-keyed dictionary.
 */
using System.Collections.Generic;
using com.elbedex.Eds3.unity;
using com.elbedex.Eds3;

namespace com.elbedex.Eds3 {
	public interface HandleGameObjectWrapperSerialization {
		GameObjectWrapper BeforeSerializeGow(GameObjectWrapper gow);

		byte[] AfterSerializeGow(byte[] b, GameObjectWrapper gow);

		void SerializeIteration(GameObjectWrapper gow, byte[] b, byte[] ret, int pos);

		void SerializeIteration(GameObjectWrapper gow, byte[] b, List<byte[]> pRet, int pos);

		byte[] BeforeDeserializeGow(byte[] b, GameObjectWrapper gow);

		GameObjectWrapper AfterDeserializeGow(GameObjectWrapper gow);

		void DeserializeIteration(GameObjectWrapper gow, byte[] b, List<GameObjectWrapper> ret, int pos);

		void DeserializeIteration(GameObjectWrapper gow, byte[] b, Dictionary<int, GameObjectWrapper> ret, int pos);
	} // End Interface HandleGameObjectWrapperSerialization

} // End Namespace
