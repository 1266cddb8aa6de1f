using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Configurable.CustomTypes;
using System.Net;

namespace ExtensionTests.Streaming
{
    /// <summary>
    /// Template class for a provider, which assigns unique multicast addresses.
    /// </summary>
    public class MulticastAddressProvider
    {
        #region fields

        private readonly IPv4Block m_IPv4Block;
        private readonly IPv6AddressRange m_IPv6AddressRange;
        private uint m_nextHostAddress;

        #endregion fields

        #region constructor(-s)

        /// <summary>
        /// Instantiates a new instance of MulticastAddressProvider.
        /// </summary>
        public MulticastAddressProvider(IPv4Block ipv4Block, IPv6AddressRange ipv6Range)
        {
            m_IPv4Block = ipv4Block;
            m_nextHostAddress = 0;
            m_IPv6AddressRange = ipv6Range;
        }

        #endregion constructor(-s)

        #region method(-s)

        #region public

        /// <summary>
        /// Returns next available multicast address.
        /// </summary>
        /// <param name="ipv6">
        ///  Which format of the multicast address should be returned. Optional; default is false.
        /// </param>
        /// <returns>Unique multicast address.</returns>
        public string GetNext(bool ipv6 = false)
        {
            if (ipv6)
            {
                // IPv6 requests leave the IPv4 counter untouched.
                return m_IPv6AddressRange.IncrementAndGetIPv6Address().ToString();
            }

            m_nextHostAddress = (m_nextHostAddress + 1) % ~m_IPv4Block.SubnetMask;
            if (m_nextHostAddress % ~m_IPv4Block.SubnetMask == 0)
            {
                // A zero host is bumped to 1 so the bare network address is never returned. After
                // host 254, (254 + 1) % 255 = 0 becomes 1, restarting the cycle.
                m_nextHostAddress = m_nextHostAddress + 1;
            }

            // The masked host bits are ORed into the network address, so every result stays inside
            // the configured block.
            uint address = (m_IPv4Block.NetworkAddress | m_nextHostAddress);
            return IPAddress.Parse(address.ToString()).ToString();
        }

        #endregion public

        #endregion method(-s)
    }
}
