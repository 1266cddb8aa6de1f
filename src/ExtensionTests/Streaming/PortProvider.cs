using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace ExtensionTests.Streaming
{
    /// <summary>
    /// This class is used to provide an available port number for RTP traffic reception.
    /// </summary>
    public class PortProvider
    {
        #region fields

        private static readonly Object s_currentPortLock = new object();
        /// <summary>
        /// Shared by all instances under s_currentPortLock. An instance with a lower StartPort
        /// continues from the higher value already reached.
        /// </summary>
        private static ushort CurrentPort;
        /// <summary>
        /// Rounded up to even in the constructor: 5001 becomes 5002, and 5000 stays 5000.
        /// </summary>
        private readonly ushort StartPort;

        #endregion fields

        #region constructor(-s)

        /// <summary>
        /// Instantiates a new instance of PortProvider.
        /// </summary>
        /// <param name="startPort"> The port from which to start trying to find a free port. </param>
        public PortProvider(ushort startPort)
        {
            // In case the port is not even, add 1 to it in order to avoid using it and moving to the next
            // even port.
            StartPort = (ushort)(startPort + startPort % 2);
        }

        #endregion constructor(-s)

        #region method(-s)

        #region public

        /// <summary>
        /// Returns the next available port starting from the previously given one.
        /// </summary>
        /// <returns> An available port. </returns>
        public ushort GetPort()
        {
            ushort resultPort;
            // Keeps advancing until both the even port and the odd port after it are free. The
            // availability check runs outside the lock, so a port can be taken between the check
            // and its use.
            do
            {
                lock (s_currentPortLock)
                {
                    if (CurrentPort < StartPort)
                    {
                        CurrentPort = StartPort;
                    }
                    // The first port returned is StartPort + 2, not StartPort: StartPort 5000
                    // gives 5002. The addition wraps in ushort, so 65534 + 2 becomes 0.
                    resultPort = CurrentPort = (ushort)(CurrentPort + 2);
                }
            } while (!IsAvailable(resultPort) || !IsAvailable((ushort)(resultPort + 1)));

            return resultPort;
        }

        /// <summary>
        /// Checks if the given port is being used by the OS.
        /// </summary>
        public static bool IsAvailable(ushort port)
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            var tcpConnections = ipGlobalProperties.GetActiveTcpConnections().ToList().Select(i => i.LocalEndPoint.Port);
            var tcpListeners = ipGlobalProperties.GetActiveTcpListeners().ToList().Select(i => i.Port);
            var udpListeners = ipGlobalProperties.GetActiveUdpListeners().Select(i => i.Port);
            // Compares only port numbers, across TCP connection local ports, TCP listeners and UDP
            // listeners, regardless of address.
            return tcpConnections.All(i => i != port) && tcpListeners.All(i => i != port) && udpListeners.All(i => i != port);
        }

        #endregion public

        #endregion method(-s)
    }
}
