using System;
using Thinktecture.Net;
using Thinktecture.Net.NetworkInformation;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Pairs a local IP address with the card it belongs to. Both are required.
   /// </summary>
   public class NetworkInterfaceAddress
   {
      /// <summary>
      /// Gets the network interface.
      /// </summary>
      /// <value>
      /// The network interface.
      /// </value>
      public INetworkInterface NetworkInterface { get; }

      /// <summary>
      /// Gets the address.
      /// </summary>
      /// <value>
      /// The address.
      /// </value>
      public IIPAddress Address { get; }

      public NetworkInterfaceAddress(INetworkInterface networkInterface, IIPAddress address)
      {
         NetworkInterface = networkInterface ?? throw new ArgumentNullException(nameof(networkInterface));
         Address = address ?? throw new ArgumentNullException(nameof(address));
      }
   }
}
