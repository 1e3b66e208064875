/*
 * Declares how callers get a multicast client for an endpoint, with or without a maximum packet
 * size.
 */
using System.Net;

namespace Evvovik.Discovery
{
    public interface IMulticastClientFactory
    {
        IMulticastClient Create(IPEndPoint multicastEndpoint);

        IMulticastClient Create(IPEndPoint multicastEndpoint, int maxPacketSize);
    }
}
