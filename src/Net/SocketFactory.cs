/*
 * Creates a UDP datagram socket of the requested family and wraps it as ISocket for
 * MulticastClient.
 */
using System.Net.Sockets;
using Thinktecture.Net.Sockets;

namespace Evvovik.Net
{
   public class SocketFactory : ISocketFactory
   {
      public ISocket CreateUdpSocket(AddressFamily addressFamily)
      {
         return new SocketAdapter(new Socket(addressFamily, SocketType.Dgram, ProtocolType.Udp));
      }
   }
}
