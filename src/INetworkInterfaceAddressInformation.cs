using System;
using System.Collections.Generic;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Addresses is the current snapshot. AddressesChanged pushes the complete new list on each
   /// change.
   /// </summary>
   public interface INetworkInterfaceAddressInformation : IDisposable
   {
      /// <summary>
      /// Gets all matching addresses of all NICs.
      /// </summary>
      /// <value>
      /// The addresses.
      /// </value>
      List<NetworkInterfaceAddress> Addresses { get; }

      /// <summary>
      /// Gets the observable with all matching addresses of all NICs.
      /// </summary>
      /// <value>
      /// The observable with the addresses.
      /// </value>
      IObservable<List<NetworkInterfaceAddress>> AddressesChanged { get; }
   }
}
