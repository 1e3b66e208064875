/*
 * Builds multicast clients that all receive the same logger, socket factory and network interface
 * address source given at construction. Callers supply only the endpoint and, optionally, the
 * maximum packet size.
 */
using System;
using System.Net;
using Microsoft.Extensions.Logging;
using Evvovik.Net;

namespace Evvovik.Discovery
{
    public class MulticastClientFactory : IMulticastClientFactory
    {
        private readonly ILogger _logger;
        private readonly ISocketFactory _socketFactory;
        private readonly INetworkInterfaceAddressInformation _nicAddressInfo;

        public MulticastClientFactory(ILogger logger, ISocketFactory socketFactory, INetworkInterfaceAddressInformation nicAddressInfo)
        {
            // Each dependency is checked here so that a missing one is reported at construction,
            // before any client is created.
            if (logger is null) throw new ArgumentNullException(nameof(logger));
            if (socketFactory is null) throw new ArgumentNullException(nameof(socketFactory));
            if (nicAddressInfo is null) throw new ArgumentNullException(nameof(nicAddressInfo));

            _logger = logger;
            _socketFactory = socketFactory;
            _nicAddressInfo = nicAddressInfo;
        }

        public IMulticastClient Create(IPEndPoint multicastEndpoint)
        {
            // Passes 8192 in the maximum packet size position when the caller gives no size.
            return new MulticastClient(_logger, _socketFactory, _nicAddressInfo, multicastEndpoint, 8192);
        }

        public IMulticastClient Create(IPEndPoint multicastEndpoint, int maxPacketSize)
        {
            return new MulticastClient(_logger, _socketFactory, _nicAddressInfo, multicastEndpoint, maxPacketSize);
        }
    }
}
