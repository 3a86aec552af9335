/*
 * Declares the contract for a registry of game objects keyed by integer id. It holds three
 * dictionaries (all, network and in-network objects), a name-to-id index, one player character and
 * a serialization handler. Object sets are converted to and from byte arrays.
 */
using System.Collections.Generic;
namespace com.elbedex.Eds3 {
namespace unity {
public interface GameObjectManager {
    Dictionary<int, GameObjectWrapper> GetGameObjects();
    Dictionary<int, GameObjectWrapper> GetNetworkGameObjects();
    Dictionary<int, GameObjectWrapper> GetInNetworkGameObjects();
    Dictionary<string, int> GetNameToGameObjectId();
    GameObjectWrapper GetPlayerChar();
    void SetPlayerChar(GameObjectWrapper pc);
    HandleGameObjectWrapperSerialization GetSerializationHandler();
    void SetSerializationHandler(HandleGameObjectWrapperSerialization SerH);
    void RegisterGameObjectName(string name, int id);
    /// <summary>
    /// The flag marks the added object as a network object or not.
    /// </summary>
    void AddGameObject(GameObjectWrapper obj, bool isNetwork);
    void AddInNetworkGameObject(GameObjectWrapper obj);
    byte[] SerializeNetworkGameObjects();
    byte[] SerializeGameObjects();
    void DeserializeNetworkGameObjects(byte[] bIn);
    void DeserializeGameObjects(byte[] bIn);
    /// <summary>
    /// The argument is typed as this interface, so implementations can compare only through its
    /// members.
    /// </summary>
    bool NetworkGameObjectsEquals(GameObjectManager gom);
    bool GameObjectsEquals(GameObjectManager gom);
}
}
}
