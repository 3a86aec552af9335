/*
 * Implements the server hooks with minimal behavior: unknown-mode data and initialization do
 * nothing, and game processing returns null for every timestamp. Publication hands back the same
 * input array and never reads dataLen. Each empty-wrapper request builds a new
 * GameObjectWrapperDefault.
 */
using com.elbedex.Eds3.unity;
using com.elbedex.Eds3.bhw;


namespace com.elbedex.Eds3.bhw
{
	public class HandleEds3ServerCommBhw : HandleEds3ServerComm
	{
		public void HandleProcessModeUnknown(byte[] dataIn, Eds3Server eds3server) {
		} // End HandleProcessModeUnknown

        public byte[] HandleProcessServerGame(long timeStamp, Eds3Server eds3server){
            return null;
        } // End HandleProcessServerGame

        public GameObjectWrapper GetEmptyGameObjectWrapper(){
            return new GameObjectWrapperDefault();
        } // End GetEmptyGameObjectWrapper

        public void HandleEds3ServerInit(Eds3Server eds3server){}

        public byte[] HandleObjPublication(byte[] dataIn, int dataLen, Eds3Server eds3server) {
            return dataIn;
        } // End HandleObjPublication
	} // End HandleEds3ServerCommBhw class
} // End EDS3:BHW namespace
