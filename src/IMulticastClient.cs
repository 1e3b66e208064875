using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Specifies the contract for a connection-less multicast client.
   /// </summary>
   public interface IMulticastClient : IDisposable
   {
      /// <summary>
      /// Occurs when data has been received.
      /// </summary>
      event EventHandler<UdpReceiveResult> Received;

      /// <summary>
      /// Gets the port.
      /// </summary>
      /// <value>
      /// The port.
      /// </value>
      int Port { get; }

      /// <summary>
      /// Gets the ipv4 multicast endpoint.
      /// </summary>
      /// <value>
      /// The multicast endpoint.
      /// </value>
      IPEndPoint MulticastEndpointV4 { get; }

      /// <summary>
      /// Gets the ipv6 multicast endpoint.
      /// </summary>
      /// <value>
      /// The multicast endpoint.
      /// </value>
      IPEndPoint MulticastEndpointV6 { get; }

      /// <summary>
      /// Gets the LocaAddresses to use for sending messages.
      /// </summary>
      /// <value>
      /// The available network interfaces.
      /// </value>
      IReadOnlyCollection<IPAddress> LocaAddresses { get; }

      /// <summary>
      /// Sends a asynchronous message.
      /// </summary>
      /// <param name="buffer">The message bytes to send.</param>
      /// <param name="cancellationToken">The cancellation token.</param>
      /// <returns>
      /// Awaitable task.
      /// </returns>
      Task<int> SendAsync(byte[] buffer, CancellationToken cancellationToken = default);

      /// <summary>
      /// Sends a asynchronous message.
      /// </summary>
      /// <param name="bufferProvider">The buffer provider.</param>
      /// <param name="cancellationToken">The cancellation token.</param>
      /// <returns>
      /// Awaitable task.
      /// </returns>
      Task<int> SendAsync(Func<ISendMessageContext, byte[]> bufferProvider, CancellationToken cancellationToken = default);

      /// <summary>
      /// Sends a asynchronous message.
      /// </summary>
      /// <param name="bufferProvider">The buffer provider.</param>
      /// <param name="localAddress">The local address.</param>
      /// <param name="cancellationToken">The cancellation token.</param>
      /// <returns>
      /// Awaitable task.
      /// </returns>
      Task<int> SendAsync(Func<ISendMessageContext, byte[]> bufferProvider, IPAddress localAddress, CancellationToken cancellationToken = default);
   }
}
