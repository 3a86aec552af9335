/*
 * Declares the per-object contract for game object state: ids, owning player, position, a
 * four-part rotation, velocity, and network and player-character flags. It also carries
 * serialization bookkeeping: a mode, binary lengths and offsets, a total length and the last
 * serialization timestamp.
 */
namespace com.elbedex.Eds3 {
namespace unity {
public interface GameObjectWrapper {
    /// <summary>
    /// The mode type is nested in GameObjectWrapperDefault, so this interface depends on that
    /// class.
    /// </summary>
    GameObjectWrapperDefault.GameObjectWrapperSerMode GetObjSerMode();
    void SetObjSerMode(GameObjectWrapperDefault.GameObjectWrapperSerMode osm);
    int[] GetBinaryLengths();
    void SetBinaryLengths(int[] bl);
    int[] GetBinaryOffsets();
    void SetBinaryOffsets(int[] bo);
    int GetTotalLength();
    void SetTotalLength(int len);
    long GetLastSerTimeStamp();
    void SetLastSerTimeStamp(long l);
    bool GetIsNetworkObject();
    void SetIsNetworkObject(bool isNo);
    int GetMode();
    void SetMode(int m);
    int GetPlayerId();
    void SetPlayerId(int p);
    float GetX();
    void SetX(float inX);
    float GetY();
    void SetY(float inY);
    float GetZ();
    void SetZ(float inZ);
    float GetRotX();
    void SetRotX(float inX);
    float GetRotY();
    void SetRotY(float inY);
    float GetRotZ();
    void SetRotZ(float inZ);
    float GetRotW();
    void SetRotW(float inW);
    float GetVelX();
    void SetVelX(float velX);
    float GetVelY();
    void SetVelY(float velY);
    float GetVelZ();
    void SetVelZ(float velZ);
    bool GetIsPlayerCharacter();
    void SetIsPlayerCharacter(bool ipc);
    int GetId();
    void SetId(int inId);
    int GetTypeId();
    void SetTypeId(int inTypeId);
    byte[] Serialize();
    void Deserialize(byte[] dIn);
    /// <summary>
    /// This overload sits beside the inherited object.Equals, and C# picks between them by the
    /// argument's static type.
    /// </summary>
    bool Equals(GameObjectWrapper gow);
}
}
}
