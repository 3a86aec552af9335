/*
 * Holds one game object's state and turns it to and from a fixed-length byte record. That state is
 * its id, player id, network and player-character flags, type, mode, position, four rotation
 * floats, velocity and last serialization time. Serialize stamps the current time, then copies
 * each field's bytes into the slot named by the shared BINARY_OFFSETS and BINARY_LENGTHS tables.
 * Deserialize reads the same slots back through the setters. The layout tables, TOTAL_LENGTH and
 * OBJ_SER_MODE are static, so every instance shares one layout, and the L1 layout leaves out the
 * three velocity fields. Modes are stored as an enum but cross the record as ints through Mode2Int
 * and Int2Mode.
 */
using System;

namespace com.elbedex.Eds3.unity
{
	public class GameObjectWrapperDefault : GameObjectWrapper
	{
		/// <summary>
		/// Declaration order matches the codes Mode2Int and Int2Mode use, 0 for UPDATE through 21
		/// for DESTROY_INACTIVE_PLAYER_CHAR.
		/// </summary>
		public enum GameObjectWrapperMode{ UPDATE, CREATE, DESTROY, NONE, ERROR,
			SPECIAL_1, SPECIAL_2, SPECIAL_3, SPECIAL_4, SPECIAL_5, SPECIAL_6, 
			SPECIAL_7, SPECIAL_8, SPECIAL_9, SPECIAL_10,
			ACTIVATE, DEACTIVATE, UPDATE_POS, UPDATE_ROT, UPDATE_VEL,
			IGNORE, DESTROY_INACTIVE_PLAYER_CHAR
		};
		/// <summary>
		/// L1 is the 52-byte layout without velocity and L2 the 64-byte layout with it; Serialize,
		/// Deserialize and Equals check the choice on every call.
		/// </summary>
		public enum GameObjectWrapperSerMode{L1, L2};

		/// <summary>
		/// Static fields initialize in textual order, so this value is set before the tables below
		/// read it. They are computed once from it and are not recomputed when SetObjSerMode
		/// changes it later.
		/// </summary>
		public static GameObjectWrapperSerMode OBJ_SER_MODE = GameObjectWrapperSerMode.L2;
		/// <summary>
		/// One byte count per field in write order. L2 has 15 entries: fourteen 4-byte floats and
		/// ints, then the 8-byte timestamp. L1 has 12 because the velocity fields are absent.
		/// </summary>
		public static int[] BINARY_LENGTHS = (OBJ_SER_MODE == GameObjectWrapperSerMode.L1)?(new int[] { 4, 4, 4, 4, 4, 4, 4, 4,4,
					4, 4,8}):
					(new int[] { 4, 4, 4, 4, 4, 4, 4, 4,4, 4, 4, 4, 4, 4,8});
		/// <summary>
		/// Start of each field in the buffer, each the previous offset plus the previous length.
		/// The extra last entry equals the total length; in L2 the timestamp starts at 56 and runs
		/// 8 bytes to 64.
		/// </summary>
		public static int[] BINARY_OFFSETS = (OBJ_SER_MODE == GameObjectWrapperSerMode.L1)?
			(new int[]{ 0, 4, 8, 12, 16, 20, 24,28, 32, 36,40, 44,52}):
			(new int[]{ 0, 4, 8, 12, 16, 20, 24,28, 32, 36,40,44,48, 52,56,64});
		/// <summary>
		/// Size of the buffer Serialize allocates: the last field's offset plus its length, 44 + 8
		/// = 52 for L1 and 56 + 8 = 64 for L2.
		/// </summary>
		public static int TOTAL_LENGTH = (OBJ_SER_MODE == GameObjectWrapperSerMode.L1)?52:64;

		private int id;

		private int playerId;

		private bool isNetworkObject;

		private bool isPlayerCharacter;
		
		/// <summary>
		/// Unix time in milliseconds set by the last Serialize call on this object, or the value
		/// read by Deserialize or copied by the copy constructor.
		/// </summary>
		private long lastSerTimeStamp;

		private int typeId;

		/// <summary>
		/// Position, rotation and velocity start at zero and change only through PopulateAttrs in
		/// mock mode, the setters, or Deserialize.
		/// </summary>
		private float x = 0.0F;

		private float y = 0.0F;

		private float z = 0.0F;

		private float rotX = 0.0F;

		private float rotY = 0.0F;

		private float rotZ = 0.0F;

		private float rotW = 0.0F;

		private float velX = 0.0F;

		private float velY = 0.0F;

		private float velZ = 0.0F;

		/// <summary>
		/// Held as the enum, but GetMode and SetMode expose only its integer code.
		/// </summary>
		private GameObjectWrapperMode mode = GameObjectWrapperMode.NONE;
		
		/// <summary>
		/// Read only by PopulateAttrs, and only in mock mode: true fills random values, false
		/// resets every attribute to zero.
		/// </summary>
		public static bool GEN_RANDOM_ATTRS = true;

		/// <summary>
		/// One generator shared by all instances, seeded from the current tick count cast to int,
		/// which keeps only the low 32 bits.
		/// </summary>
		private static System.Random rand = new System.Random((int)DateTime.Now.Ticks);
		
		/// <summary>
		/// The id comes from this instance's hash code rather than from the caller, so use SetId
		/// when a specific id is needed. PopulateAttrs runs last here and in the other
		/// field-setting constructors, so mock mode can overwrite the defaults set before it.
		/// </summary>
		public GameObjectWrapperDefault()
		{
			id = this.GetHashCode();
			playerId = -1;
			isNetworkObject = false;
			isPlayerCharacter = false;
			mode = GameObjectWrapperMode.NONE;
			PopulateAttrs();
		}

		/// <summary>
		/// Same as the default constructor, except that the caller supplies the network flag.
		/// </summary>
		public GameObjectWrapperDefault(bool isNetObj)
		{
			isNetworkObject = isNetObj;
			isPlayerCharacter = false;
			id = this.GetHashCode();
			playerId = -1;
			mode = GameObjectWrapperMode.NONE;
			PopulateAttrs();
		}

		/// <summary>
		/// Also takes the player id instead of defaulting it to -1.
		/// </summary>
		public GameObjectWrapperDefault(bool isNetObj, int pId)
		{
			isNetworkObject = isNetObj;
			isPlayerCharacter = false;
			id = this.GetHashCode();
			playerId = pId;
			mode = GameObjectWrapperMode.NONE;
			PopulateAttrs();
		}

		/// <summary>
		/// Also sets the player-character flag.
		/// </summary>
		public GameObjectWrapperDefault(bool isNetObj, int pId, bool isPcObj)
		{
			isNetworkObject = isNetObj;
			isPlayerCharacter = isPcObj;
			id = this.GetHashCode();
			playerId = pId;
			mode = GameObjectWrapperMode.NONE;
			PopulateAttrs();
		}

		/// <summary>
		/// Copies every attribute of gow through its getters, including id, mode and timestamp, and
		/// never calls PopulateAttrs, so mock mode leaves the copy unchanged. Mode passes as an
		/// int, so a code gow reports outside 0 to 21 arrives as ERROR.
		/// </summary>
		public GameObjectWrapperDefault(GameObjectWrapper gow)
		{
			this.SetX(gow.GetX());
			this.SetY(gow.GetY());
			this.SetZ(gow.GetZ());
			this.SetId(gow.GetId());
			this.SetMode(gow.GetMode());
			this.SetRotW(gow.GetRotW());
			this.SetRotX(gow.GetRotX());
			this.SetRotY(gow.GetRotY());
			this.SetRotZ(gow.GetRotZ());
			this.SetTypeId(gow.GetTypeId());
			this.SetVelX(gow.GetVelX());
			this.SetVelY(gow.GetVelY());
			this.SetVelZ(gow.GetVelZ());
			this.SetPlayerId(gow.GetPlayerId());
			this.SetIsNetworkObject(gow.GetIsNetworkObject());
			this.SetIsPlayerCharacter(gow.GetIsPlayerCharacter());
			this.SetLastSerTimeStamp(gow.GetLastSerTimeStamp());
		}

		/// <summary>
		/// These layout accessors read and write the shared statics, so a set call through any one
		/// instance changes the layout for every instance.
		/// </summary>
		public virtual GameObjectWrapperSerMode GetObjSerMode() {
		    return GameObjectWrapperDefault.OBJ_SER_MODE;
		}
		/// <summary>
		/// Changes only the mode flag; lengths, offsets and total length keep their values. A
		/// layout switch therefore needs matching SetBinaryLengths, SetBinaryOffsets and
		/// SetTotalLength calls.
		/// </summary>
		public virtual void SetObjSerMode(GameObjectWrapperSerMode osm) {
		    GameObjectWrapperDefault.OBJ_SER_MODE = osm;
		}
		public virtual int[] GetBinaryLengths() {
		    return GameObjectWrapperDefault.BINARY_LENGTHS;
		}
		/// <summary>
		/// The array is stored by reference, not copied. Index i in lengths and offsets must
		/// describe the same field, and the L2 branches read indices 0 to 14.
		/// </summary>
		public virtual void SetBinaryLengths(int[] bl) {
		    GameObjectWrapperDefault.BINARY_LENGTHS = bl;
		}
		public virtual int[] GetBinaryOffsets() {
		    return GameObjectWrapperDefault.BINARY_OFFSETS;
		}
		public virtual void SetBinaryOffsets(int[] bo) {
		    GameObjectWrapperDefault.BINARY_OFFSETS = bo;
		}
		public virtual int GetTotalLength() {
		    return GameObjectWrapperDefault.TOTAL_LENGTH;
		}
		public virtual void SetTotalLength(int len) {
		    GameObjectWrapperDefault.TOTAL_LENGTH = len;
		}
		public virtual long GetLastSerTimeStamp() {
		    return this.lastSerTimeStamp;
		}
		public virtual void SetLastSerTimeStamp(long l) {
		    this.lastSerTimeStamp = l;
		}
		public virtual bool GetIsNetworkObject() {
		    return this.isNetworkObject;
		}
		public virtual void SetIsNetworkObject(bool isNo) {
		    this.isNetworkObject = isNo;
		}
		/// <summary>
		/// Returns the integer code, for example 3 for NONE.
		/// </summary>
		public virtual int GetMode() {
		    return Mode2Int(this.mode);
		}
		/// <summary>
		/// An unrecognized code is stored as ERROR, so SetMode(99) followed by GetMode() returns 4.
		/// </summary>
		public virtual void SetMode(int m) {
		    this.mode = Int2Mode(m);
		}
		public virtual int GetPlayerId() {
		    return this.playerId;
		}
		public virtual void SetPlayerId(int p) {
		    this.playerId = p;
		}
		public virtual float GetX() {
		    return this.x;
		}
		public virtual void SetX(float inX) {
		    this.x = inX;
		}
		public virtual float GetY() {
		    return y;
		}
		public virtual void SetY(float inY) {
		    this.y = inY;
		}
		public virtual float GetZ() {
		    return z;
		}
		public virtual void SetZ(float inZ) {
		    this.z = inZ;
		}
		public virtual float GetRotX() {
		    return this.rotX;
		}
		public virtual void SetRotX(float inX) {
		    this.rotX = inX;
		}
		public virtual float GetRotY() {
		    return this.rotY;
		}
		public virtual void SetRotY(float inY) {
		    this.rotY = inY;
		}
		public virtual float GetRotZ() {
		    return this.rotZ;
		}
		public virtual void SetRotZ(float inZ) {
		    this.rotZ = inZ;
		}
		public virtual float GetRotW() {
		    return this.rotW;
		}
		public virtual void SetRotW(float inW) {
		    this.rotW = inW;
		}
		public virtual float GetVelX() {
		    return this.velX;
		}
		public virtual void SetVelX(float velX) {
		    this.velX = velX;
		}
		public virtual float GetVelY() {
		    return this.velY;
		}
		public virtual void SetVelY(float velY) {
		    this.velY = velY;
		}
		public virtual float GetVelZ() {
		    return this.velZ;
		}
		public virtual void SetVelZ(float velZ) {
		    this.velZ = velZ;
		}
		public virtual bool GetIsPlayerCharacter() {
		    return this.isPlayerCharacter;
		}
		public virtual void SetIsPlayerCharacter(bool ipc) {
		    this.isPlayerCharacter = ipc;
		}
		public virtual int GetId() {
		    return this.id;
		}
		public virtual void SetId(int inId) {
		    this.id = inId;
		}
		public virtual int GetTypeId() {
		    return this.typeId;
		}
		public virtual void SetTypeId(int inTypeId) {
		    this.typeId = inTypeId;
		}

		/// <summary>
		/// Does nothing unless Eds3Client.MOCK_MODE_ON is true; then GEN_RANDOM_ATTRS chooses
		/// between random values and zeros.
		/// </summary>
		public virtual void PopulateAttrs() {
			if(com.elbedex.Eds3.Eds3Client.MOCK_MODE_ON == true) {
                if(GameObjectWrapperDefault.GEN_RANDOM_ATTRS == true) {
                    // Random.Next(n) returns 0 to n - 1. Positions therefore fall in 0 to 32766
                    // and rotations and velocities in 0 to 359, all stored as whole-number floats.
                    this.SetX( GameObjectWrapperDefault.rand.Next(32767));
                    this.SetY( GameObjectWrapperDefault.rand.Next(32767));
                    this.SetZ( GameObjectWrapperDefault.rand.Next(32767));
                    this.SetRotX( GameObjectWrapperDefault.rand.Next(360));
                    this.SetRotY( GameObjectWrapperDefault.rand.Next(360));
                    this.SetRotZ( GameObjectWrapperDefault.rand.Next(360));
                    this.SetRotW( GameObjectWrapperDefault.rand.Next(360));
                    this.SetVelX( GameObjectWrapperDefault.rand.Next(360));
                    this.SetVelY( GameObjectWrapperDefault.rand.Next(360));
                    this.SetVelZ( GameObjectWrapperDefault.rand.Next(360));
                    // Codes 0, 1 and 2 decode to UPDATE, CREATE and DESTROY, so random objects
                    // never start in NONE or any of the other modes.
                    this.SetMode( GameObjectWrapperDefault.rand.Next(3));
                    this.SetTypeId( GameObjectWrapperDefault.rand.Next(10));
                } else {
                    this.SetX(0.0F);
                    this.SetY(0.0F);
                    this.SetZ(0.0F);
                    this.SetRotX(0.0F);
                    this.SetRotY(0.0F);
                    this.SetRotZ(0.0F);
                    this.SetRotW(0.0F);
                    this.SetVelX(0.0F);
                    this.SetVelY(0.0F);
                    this.SetVelZ(0.0F);
                    // Goes through Mode2Int because SetMode takes the integer code, here 3.
                    this.SetMode(Mode2Int(GameObjectWrapperMode.NONE));
                    this.SetTypeId(0);
                }
			}
		}

		public virtual byte[] Serialize() {
			byte[] b = new byte[TOTAL_LENGTH];
			// Each Serialize call overwrites this object's timestamp with the current UTC Unix
			// time in milliseconds, and that value fills the last slot.
			this.lastSerTimeStamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// L1 has no velocity slots, so the later fields shift down three indices. For example,
			// id is index 7 at offset 28 here but index 10 at offset 40 in the L2 branch.
			if(OBJ_SER_MODE == GameObjectWrapperSerMode.L1) {
				byte[] x = Converter.toByte(this.GetX());
				byte[] y = Converter.toByte(this.GetY());
				byte[] z = Converter.toByte(this.GetZ());
				byte[] rx = Converter.toByte(this.GetRotX());
				byte[] ry = Converter.toByte(this.GetRotY());
				byte[] rz = Converter.toByte(this.GetRotZ());
				byte[] rw = Converter.toByte(this.GetRotW());
				byte[] oid = Converter.toByte(this.GetId());
				byte[] pid = Converter.toByte(this.GetPlayerId());
				byte[] md = Converter.toByte(this.GetMode());
				byte[] tid = Converter.toByte(this.GetTypeId());
				byte[] lsts = Converter.toByte(this.GetLastSerTimeStamp());
				// Each converted value goes to its table slot. If a converted array is shorter
				// than its table length, Array.Copy throws.
				Array.Copy(x, 0, b, BINARY_OFFSETS[0], BINARY_LENGTHS[0]);
				Array.Copy(y, 0, b, BINARY_OFFSETS[1], BINARY_LENGTHS[1]);
				Array.Copy(z, 0, b, BINARY_OFFSETS[2], BINARY_LENGTHS[2]);
				Array.Copy(rx, 0, b, BINARY_OFFSETS[3], BINARY_LENGTHS[3]);
				Array.Copy(ry, 0, b, BINARY_OFFSETS[4], BINARY_LENGTHS[4]);
				Array.Copy(rz, 0, b, BINARY_OFFSETS[5], BINARY_LENGTHS[5]);
				Array.Copy(rw, 0, b, BINARY_OFFSETS[6], BINARY_LENGTHS[6]);
				Array.Copy(oid, 0, b, BINARY_OFFSETS[7], BINARY_LENGTHS[7]);
				Array.Copy(pid, 0, b, BINARY_OFFSETS[8], BINARY_LENGTHS[8]);
				Array.Copy(md, 0, b, BINARY_OFFSETS[9], BINARY_LENGTHS[9]);
				Array.Copy(tid, 0, b, BINARY_OFFSETS[10], BINARY_LENGTHS[10]);
				Array.Copy(lsts, 0, b, BINARY_OFFSETS[11], BINARY_LENGTHS[11]);
			} else {
				byte[] x = Converter.toByte(this.GetX());
				byte[] y = Converter.toByte(this.GetY());
				byte[] z = Converter.toByte(this.GetZ());
				byte[] rx = Converter.toByte(this.GetRotX());
				byte[] ry = Converter.toByte(this.GetRotY());
				byte[] rz = Converter.toByte(this.GetRotZ());
				byte[] rw = Converter.toByte(this.GetRotW());
				byte[] vx = Converter.toByte(this.GetVelX());
				byte[] vy = Converter.toByte(this.GetVelY());
				byte[] vz = Converter.toByte(this.GetVelZ());
				byte[] oid = Converter.toByte(this.GetId());
				byte[] pid = Converter.toByte(this.GetPlayerId());
				byte[] md = Converter.toByte(this.GetMode());
				byte[] tid = Converter.toByte(this.GetTypeId());
				byte[] lsts = Converter.toByte(this.GetLastSerTimeStamp());
				// This order fixes the L2 record: position, rotation, velocity, id, player id,
				// mode, type id, then timestamp, at offsets 0 through 56.
				Array.Copy(x, 0, b, BINARY_OFFSETS[0], BINARY_LENGTHS[0]);
				Array.Copy(y, 0, b, BINARY_OFFSETS[1], BINARY_LENGTHS[1]);
				Array.Copy(z, 0, b, BINARY_OFFSETS[2], BINARY_LENGTHS[2]);
				Array.Copy(rx, 0, b, BINARY_OFFSETS[3], BINARY_LENGTHS[3]);
				Array.Copy(ry, 0, b, BINARY_OFFSETS[4], BINARY_LENGTHS[4]);
				Array.Copy(rz, 0, b, BINARY_OFFSETS[5], BINARY_LENGTHS[5]);
				Array.Copy(rw, 0, b, BINARY_OFFSETS[6], BINARY_LENGTHS[6]);
				Array.Copy(vx, 0, b, BINARY_OFFSETS[7], BINARY_LENGTHS[7]);
				Array.Copy(vy, 0, b, BINARY_OFFSETS[8], BINARY_LENGTHS[8]);
				Array.Copy(vz, 0, b, BINARY_OFFSETS[9], BINARY_LENGTHS[9]);
				Array.Copy(oid, 0, b, BINARY_OFFSETS[10], BINARY_LENGTHS[10]);
				Array.Copy(pid, 0, b, BINARY_OFFSETS[11], BINARY_LENGTHS[11]);
				Array.Copy(md, 0, b, BINARY_OFFSETS[12], BINARY_LENGTHS[12]);
				Array.Copy(tid, 0, b, BINARY_OFFSETS[13], BINARY_LENGTHS[13]);
				Array.Copy(lsts, 0, b, BINARY_OFFSETS[14], BINARY_LENGTHS[14]);
			}
			return b;
		} // End Serialize

		/// <summary>
		/// Reads the slots Serialize writes, so writer and reader must use the same OBJ_SER_MODE
		/// and tables. The id and timestamp are replaced along with every other field the layout
		/// carries.
		/// </summary>
		public virtual void Deserialize(byte[] dIn) {
			// The L1 record holds no velocity, so in this branch the velocity fields keep their
			// current values.
			if(OBJ_SER_MODE == GameObjectWrapperSerMode.L1) {
				byte[] x = Utils.PeelByteArray(dIn, BINARY_OFFSETS[0], BINARY_LENGTHS[0]);
				byte[] y = Utils.PeelByteArray(dIn, BINARY_OFFSETS[1], BINARY_LENGTHS[1]);
				byte[] z = Utils.PeelByteArray(dIn, BINARY_OFFSETS[2], BINARY_LENGTHS[2]);
				byte[] rx = Utils.PeelByteArray(dIn, BINARY_OFFSETS[3], BINARY_LENGTHS[3]);
				byte[] ry = Utils.PeelByteArray(dIn, BINARY_OFFSETS[4], BINARY_LENGTHS[4]);
				byte[] rz = Utils.PeelByteArray(dIn, BINARY_OFFSETS[5], BINARY_LENGTHS[5]);
				byte[] rw = Utils.PeelByteArray(dIn, BINARY_OFFSETS[6], BINARY_LENGTHS[6]);
				byte[] oid = Utils.PeelByteArray(dIn, BINARY_OFFSETS[7], BINARY_LENGTHS[7]);
				byte[] pid = Utils.PeelByteArray(dIn, BINARY_OFFSETS[8], BINARY_LENGTHS[8]);
				byte[] md = Utils.PeelByteArray(dIn, BINARY_OFFSETS[9], BINARY_LENGTHS[9]);
				byte[] tid = Utils.PeelByteArray(dIn, BINARY_OFFSETS[10], BINARY_LENGTHS[10]);
				byte[] lsts = Utils.PeelByteArray(dIn, BINARY_OFFSETS[11], BINARY_LENGTHS[11]);
				this.SetX(Converter.toFloat(x));
				this.SetY(Converter.toFloat(y));
				this.SetZ(Converter.toFloat(z));
				this.SetRotX(Converter.toFloat(rx));
				this.SetRotY(Converter.toFloat(ry));
				this.SetRotZ(Converter.toFloat(rz));
				this.SetRotW(Converter.toFloat(rw));
				this.SetId(Converter.toInt(oid));
				this.SetPlayerId(Converter.toInt(pid));
				// SetMode runs the code through Int2Mode, so a code outside 0 to 21 is stored as
				// ERROR.
				this.SetMode(Converter.toInt(md));
				this.SetTypeId(Converter.toInt(tid));
				this.SetLastSerTimeStamp(Converter.toLong(lsts));
			} else {
				byte[] x = Utils.PeelByteArray(dIn, BINARY_OFFSETS[0], BINARY_LENGTHS[0]);
				byte[] y = Utils.PeelByteArray(dIn, BINARY_OFFSETS[1], BINARY_LENGTHS[1]);
				byte[] z = Utils.PeelByteArray(dIn, BINARY_OFFSETS[2], BINARY_LENGTHS[2]);
				byte[] rx = Utils.PeelByteArray(dIn, BINARY_OFFSETS[3], BINARY_LENGTHS[3]);
				byte[] ry = Utils.PeelByteArray(dIn, BINARY_OFFSETS[4], BINARY_LENGTHS[4]);
				byte[] rz = Utils.PeelByteArray(dIn, BINARY_OFFSETS[5], BINARY_LENGTHS[5]);
				byte[] rw = Utils.PeelByteArray(dIn, BINARY_OFFSETS[6], BINARY_LENGTHS[6]);
				byte[] vx = Utils.PeelByteArray(dIn, BINARY_OFFSETS[7], BINARY_LENGTHS[7]);
				byte[] vy = Utils.PeelByteArray(dIn, BINARY_OFFSETS[8], BINARY_LENGTHS[8]);
				byte[] vz = Utils.PeelByteArray(dIn, BINARY_OFFSETS[9], BINARY_LENGTHS[9]);
				byte[] oid = Utils.PeelByteArray(dIn, BINARY_OFFSETS[10], BINARY_LENGTHS[10]);
				byte[] pid = Utils.PeelByteArray(dIn, BINARY_OFFSETS[11], BINARY_LENGTHS[11]);
				byte[] md = Utils.PeelByteArray(dIn, BINARY_OFFSETS[12], BINARY_LENGTHS[12]);
				byte[] tid = Utils.PeelByteArray(dIn, BINARY_OFFSETS[13], BINARY_LENGTHS[13]);
				byte[] lsts = Utils.PeelByteArray(dIn, BINARY_OFFSETS[14], BINARY_LENGTHS[14]);
				this.SetX(Converter.toFloat(x));
				this.SetY(Converter.toFloat(y));
				this.SetZ(Converter.toFloat(z));
				this.SetRotX(Converter.toFloat(rx));
				this.SetRotY(Converter.toFloat(ry));
				this.SetRotZ(Converter.toFloat(rz));
				this.SetRotW(Converter.toFloat(rw));
				this.SetVelX(Converter.toFloat(vx));
				this.SetVelY(Converter.toFloat(vy));
				this.SetVelZ(Converter.toFloat(vz));
				this.SetId(Converter.toInt(oid));
				this.SetPlayerId(Converter.toInt(pid));
				this.SetMode(Converter.toInt(md));
				this.SetTypeId(Converter.toInt(tid));
				this.SetLastSerTimeStamp(Converter.toLong(lsts));
			}
		} // End Deserialize

		/// <summary>
		/// Ids, player id, mode and type id must match exactly; floats may differ by less than
		/// Utils.ZERO. The timestamp and the two flags are not compared. This overload takes a
		/// GameObjectWrapper, so calls through object.Equals(object) do not reach it.
		/// </summary>
		public virtual bool Equals(GameObjectWrapper gow) {
			if(gow != null) {
				if(Utils.VERBOSE == true) {
					Utils.wr("Comparing key " + gow.GetId() + " to " + this.GetId());
				}
				// Velocity is left out under L1, matching the fields that layout carries.
				if(OBJ_SER_MODE == GameObjectWrapperSerMode.L1) {
					if(gow.GetId() == this.GetId() 
					   && (Math.Abs(gow.GetX() - this.GetX()) < Utils.ZERO)
					   && (Math.Abs(gow.GetY() - this.GetY()) < Utils.ZERO)
					   && (Math.Abs(gow.GetZ() - this.GetZ()) < Utils.ZERO)
					   && (Math.Abs(gow.GetRotX() - this.GetRotX()) < Utils.ZERO)
					   && (Math.Abs(gow.GetRotY() - this.GetRotY()) < Utils.ZERO)
					   && (Math.Abs(gow.GetRotZ() - this.GetRotZ()) < Utils.ZERO)
					   && (Math.Abs(gow.GetRotW() - this.GetRotW()) < Utils.ZERO)
					   && (gow.GetPlayerId() == this.GetPlayerId())
					   && (gow.GetMode() == this.GetMode())
					   && (gow.GetTypeId() == this.GetTypeId())
					  ) { return true; }
					return false;
				} else {
					if(gow.GetId() == this.GetId() 
					   && (Math.Abs(gow.GetX() - this.GetX()) < Utils.ZERO)
					   && (Math.Abs(gow.GetY() - this.GetY()) < Utils.ZERO)
					   && (Math.Abs(gow.GetZ() - this.GetZ()) < Utils.ZERO)
					   && (Math.Abs(gow.GetRotX() - this.GetRotX()) < Utils.ZERO)
					   && (Math.Abs(gow.GetRotY() - this.GetRotY()) < Utils.ZERO)
					   && (Math.Abs(gow.GetRotZ() - this.GetRotZ()) < Utils.ZERO)
					   && (Math.Abs(gow.GetRotW() - this.GetRotW()) < Utils.ZERO)
					   && (Math.Abs(gow.GetVelX() - this.GetVelX()) < Utils.ZERO)
					   && (Math.Abs(gow.GetVelY() - this.GetVelY()) < Utils.ZERO)
					   && (Math.Abs(gow.GetVelZ() - this.GetVelZ()) < Utils.ZERO)
					   && (gow.GetPlayerId() == this.GetPlayerId())
					   && (gow.GetMode() == this.GetMode())
					   && (gow.GetTypeId() == this.GetTypeId())
					  ) { return true; }
					return false;
				}
			}
			// A null argument is never equal.
			return false;
		}

		/// <summary>
		/// Codes follow the enum's declaration order, 0 to 21. The final else is reached only for
		/// values outside the declared members, such as a cast int, and returns ERROR's code 4.
		/// </summary>
		public static int Mode2Int(GameObjectWrapperMode m) {
            if(m == GameObjectWrapperMode.UPDATE) { return 0;
            } else if(m == GameObjectWrapperMode.CREATE) { return 1;
            } else if(m == GameObjectWrapperMode.DESTROY) { return 2;
            } else if(m == GameObjectWrapperMode.NONE) { return 3;
            } else if(m == GameObjectWrapperMode.ERROR) { return 4;
            } else if(m == GameObjectWrapperMode.SPECIAL_1) { return 5;
            } else if(m == GameObjectWrapperMode.SPECIAL_2) { return 6;
            } else if(m == GameObjectWrapperMode.SPECIAL_3) { return 7;
            } else if(m == GameObjectWrapperMode.SPECIAL_4) { return 8;
            } else if(m == GameObjectWrapperMode.SPECIAL_5) { return 9;
            } else if(m == GameObjectWrapperMode.SPECIAL_6) { return 10;
            } else if(m == GameObjectWrapperMode.SPECIAL_7) { return 11;
            } else if(m == GameObjectWrapperMode.SPECIAL_8) { return 12;
            } else if(m == GameObjectWrapperMode.SPECIAL_9) { return 13;
            } else if(m == GameObjectWrapperMode.SPECIAL_10) { return 14;
            } else if(m == GameObjectWrapperMode.ACTIVATE) { return 15;
            } else if(m == GameObjectWrapperMode.DEACTIVATE) { return 16;
            } else if(m == GameObjectWrapperMode.UPDATE_POS) { return 17;
            } else if(m == GameObjectWrapperMode.UPDATE_ROT) { return 18;
            } else if(m == GameObjectWrapperMode.UPDATE_VEL) { return 19;
            } else if(m == GameObjectWrapperMode.IGNORE) { return 20;
            } else if(m == GameObjectWrapperMode.DESTROY_INACTIVE_PLAYER_CHAR) { return 21;
            } else return 4;
		}

		/// <summary>
		/// Inverse of Mode2Int for 0 to 21. Any other number, such as -1 or 22, gives ERROR, so
		/// decoding a bad code and encoding it again yields 4.
		/// </summary>
		public static GameObjectWrapperMode Int2Mode(int m) {
            if(m == 0) { return GameObjectWrapperMode.UPDATE;
            } else if(m == 1) { return GameObjectWrapperMode.CREATE;
            } else if(m == 2) { return GameObjectWrapperMode.DESTROY;
            } else if(m == 3) { return GameObjectWrapperMode.NONE;
            } else if(m == 4) { return GameObjectWrapperMode.ERROR;
            } else if(m == 5) { return GameObjectWrapperMode.SPECIAL_1;
            } else if(m == 6) { return GameObjectWrapperMode.SPECIAL_2;
            } else if(m == 7) { return GameObjectWrapperMode.SPECIAL_3;
            } else if(m == 8) { return GameObjectWrapperMode.SPECIAL_4;
            } else if(m == 9) { return GameObjectWrapperMode.SPECIAL_5;
            } else if(m == 10) { return GameObjectWrapperMode.SPECIAL_6;
            } else if(m == 11) { return GameObjectWrapperMode.SPECIAL_7;
            } else if(m == 12) { return GameObjectWrapperMode.SPECIAL_8;
            } else if(m == 13) { return GameObjectWrapperMode.SPECIAL_9;
            } else if(m == 14) { return GameObjectWrapperMode.SPECIAL_10;
            } else if(m == 15) { return GameObjectWrapperMode.ACTIVATE;
            } else if(m == 16) { return GameObjectWrapperMode.DEACTIVATE;
            } else if(m == 17) { return GameObjectWrapperMode.UPDATE_POS;
            } else if(m == 18) { return GameObjectWrapperMode.UPDATE_ROT;
            } else if(m == 19) { return GameObjectWrapperMode.UPDATE_VEL;
            } else if(m == 20) { return GameObjectWrapperMode.IGNORE;
            } else if(m == 21) { return GameObjectWrapperMode.DESTROY_INACTIVE_PLAYER_CHAR;
            } else return GameObjectWrapperMode.ERROR;
		}
	} // End GameObjectWrapperDefault Class
} // End Namespace
