/*
 * Declares the client-side callbacks: a mode result with an error flag and the current, previous
 * and suggested modes, and decoding a wrapper from a buffer at an offset. Others report safe-stop
 * completion, network exceptions, unknown-mode data with its socket, and initialization.
 */
using System;
using System.Net.Sockets;
using com.elbedex.Eds3.unity;
using com.elbedex.Eds3;

namespace com.elbedex.Eds3 {
	public interface HandleEds3ClientComm {
		void HandleCurrentModeResult(bool error, Eds3Client eds3client, Eds3Client.Eds3ClientMode mode,
		                             Eds3Client.Eds3ClientMode prevMode, Eds3Client.Eds3ClientMode suggMode);

		void HandleDeserializeGameObjectWrapper(int objsLen, int spawnId, byte[] dataIn, int offset, int objsCnt,
		                                        Eds3Client eds3client,GameObjectWrapper gow);

		void HandleSafeStopComplete();

		void HandleNetworkError(Exception e);

		void HandleProcessModeUnknown(byte[] receiveData, Socket clientSocket, Eds3Client eds3client);

		void HandleEds3ClientInit(Eds3Client eds3client);
	} // End Interface HandleEds3ClientComm

} // End Namespace
