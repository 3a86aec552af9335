/*
 * Declares the server-side hooks, each given the Eds3Server except the empty-wrapper factory:
 * unknown-mode input, byte-returning game processing per timestamp, byte-returning object
 * publication, and initialization.
 */
using System.Net.Sockets;
using com.elbedex.Eds3.unity;
using com.elbedex.Eds3;

namespace com.elbedex.Eds3 {
	public interface HandleEds3ServerComm {
		void HandleProcessModeUnknown(byte[] dataIn, Eds3Server eds3server);

		byte[] HandleProcessServerGame(long timeStamp, Eds3Server eds3server);

		byte[] HandleObjPublication(byte[] dataIn, int dataLen, Eds3Server eds3server);

		GameObjectWrapper GetEmptyGameObjectWrapper();

		void HandleEds3ServerInit(Eds3Server eds3server);
	} // End Interface HandleEds3ServerComm

} // End Namespace
