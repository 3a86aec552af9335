/*
 * Declares access to a GameObjectManager, the player character's wrapper, and a factory for empty
 * wrappers.
 */
using com.elbedex.Eds3.unity;

namespace com.elbedex.Eds3 {
	public interface HandleGameObjectManager {
		GameObjectManager GetGameObjectManager();

		GameObjectWrapper GetPlayerChar();

		GameObjectWrapper GetEmptyGameObjectWrapper();
	} // End Interface HandleGameObjectManager

} // End Namespace
