using System;
using com.elbedex.Eds3;

namespace com.elbedex.Eds3 {
	/// <summary>
	/// Output sink: wr takes ordinary messages, wrErr takes error messages.
	/// </summary>
	public interface HandleDebugOut {
		void wr(String s);

		void wrErr(String s);
	} // End Interface HandleDebugOut

} // End Namespace
