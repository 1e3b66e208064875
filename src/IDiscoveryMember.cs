using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Provides Detection of code service on local network.
   /// </summary>
   public interface IDiscoveryMember
   {
      /// <summary>
      /// Occurs when a request has been received.
      /// </summary>
      event EventHandler<DiscoveryRequestEventArgs> HandleRequest;

      /// <summary>
      /// Gets the discovery member identifier.
      /// </summary>
      /// <value>
      /// The discovery member identifier.
      /// </value>
      Guid DiscoveryMemberId { get; }

      /// <summary>
      /// Gets the local addresses.
      /// </summary>
      /// <value>
      /// The local addresses.
      /// </value>
      IReadOnlyCollection<IPAddress> LocalAddresses { get; }

      /// <summary>
      /// Multicast a new event for the specified service name.
      /// </summary>
      /// <param name="command">The command.</param>
      /// <param name="settings">The settings.</param>
      /// <param name="serviceName">Name of the service.</param>
      /// <param name="cancellationToken">The cancellation token.</param>
      /// <returns>Awaitable task.</returns>
      Task MulticastMessage(Command command, DiscoveryWebApiSettings settings, string serviceName, CancellationToken cancellationToken = default);

      /// <summary>
      /// Multicast a new event for the specified receiver and optional service name.
      /// </summary>
      /// <param name="command">The command.</param>
      /// <param name="settings">The settings.</param>
      /// <param name="senderId">The sender identifier.</param>
      /// <param name="receiverId">The receiver identifier.</param>
      /// <param name="receiverEndpoint">The receiver endpoint.</param>
      /// <param name="serviceName">Name of the service.</param>
      /// <param name="cancellationToken">The cancellation token.</param>
      /// <returns>Awaitable task.</returns>
      Task MulticastMessage(Command command, DiscoveryWebApiSettings settings, Guid? senderId = null, Guid? receiverId = null, IPEndPoint receiverEndpoint = null, string serviceName = null, CancellationToken cancellationToken = default);
   }
}
