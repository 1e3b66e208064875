using System.Net.Sockets;
using Thinktecture.Net.Sockets;

namespace Evvovik.Net
{
   /// <summary>
   /// Makes UDP sockets of the given address family.
   /// </summary>
   public interface ISocketFactory
   {
      ISocket CreateUdpSocket(AddressFamily addressFamily);
   }
}
