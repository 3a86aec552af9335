/*
 * Builds a HandleEds3ServerCommBhw, registers it with the base server through SetCommH, and keeps
 * that same instance for GetCommHBhw to return.
 */
using System.Net.Sockets;

namespace com.elbedex.Eds3.bhw
{
	public class Eds3ServerBhw : Eds3Server
	{
		private HandleEds3ServerCommBhw lcommH = null;

		public Eds3ServerBhw() : base()
		{
			lcommH = new HandleEds3ServerCommBhw();
			this.SetCommH(lcommH);
		}

		public HandleEds3ServerCommBhw GetCommHBhw() {
			return lcommH;
		}

	} // End Eds3ServerBhw class

} // End EDS3:BHW namespace
