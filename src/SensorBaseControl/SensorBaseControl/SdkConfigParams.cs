using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using DF.Trigno;
using System.Windows.Forms;

namespace SensorBaseControl
{
    // configuration parameters maintained for tcp/ip client access for trigno sdk
    public class SdkConfigParams
    {
        public enum Status
        {
            /// <summary>
            /// Explicit values keep the numbers fixed if members are reordered.
            /// </summary>
            DISCONNECTED = 0,
            CONNECTED = 1,
            RUNNING = 2
        }
        
        // default rate for two sensors
        public float rate = 1925.9259F;
		
		// assume little endian...?
		public bool isLittleEndian = true;
        
		// indicate that this is the connection that privately controls the digital output pin of the base
		public bool Master;
		
		// trigger controls
		public bool triggerStartIn;
		public bool waitingForTrigger;
		public bool triggerStopIn;
		
		// tcp client thread that handles data stream transfer upon underlying start command
		public Thread sendDataThread;
				
		// persistent client thread memory
		public TcpClient commClient;
		
		/// <summary>
		/// Starts as DISCONNECTED, the zero value, since unset enum fields default to zero.
		/// </summary>
		public Status RunStatus;
		
		// working constructor
	    public SdkConfigParams()
	    {
	    }
	}
  
}
