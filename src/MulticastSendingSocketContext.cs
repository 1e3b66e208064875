using System;
using Microsoft.Extensions.Logging;
using Thinktecture.Net;
using Thinktecture.Net.NetworkInformation;
using Thinktecture.Net.Sockets;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Represents a socket which is used for sending multicast messages.
   /// </summary>
   internal class MulticastSendingSocketContext : ISendMessageContext
   {
      private readonly object _lock;
      private readonly ILogger _logger;

      /// <summary>
      /// Gets the name of the interface.
      /// </summary>
      /// <value>
      /// The name of the interface.
      /// </value>
      public string InterfaceName { get; }

      /// <summary>
      /// Gets the local endpoint.
      /// </summary>
      /// <value>
      /// The local endpoint.
      /// </value>
      public IIPEndPoint LocalEndpoint { get; }

      /// <summary>
      /// Gets the socket.
      /// </summary>
      /// <value>
      /// The socket.
      /// </value>
      public ISocket Socket { get; }

      /// <summary>
      /// Gets a value indicating whether this instance is active.
      /// </summary>
      /// <value>
      /// <c>true</c> if this instance is active; otherwise, <c>false</c>.
      /// </value>
      public bool IsActive => Socket.IsBound;

      /// <summary>
      /// Initializes a new instance of the <see cref="MulticastSendingSocketContext" /> class.
      /// </summary>
      /// <param name="logger">The logger.</param>
      /// <param name="socket">The socket.</param>
      /// <param name="interfaceName">Name of the interface.</param>
      /// <param name="localEndpoint">The local endpoint.</param>
      public MulticastSendingSocketContext(
         ILogger logger,
         ISocket socket,
         string interfaceName,
         IIPEndPoint localEndpoint)
      {
         Socket = socket ?? throw new ArgumentNullException(nameof(socket));

         // The socket must start unbound. Binding to LocalEndpoint happens only in TryBind, and
         // IsActive follows Socket.IsBound.
         if (socket.LocalEndPoint != null)
            throw new ArgumentException("Socket must not be bound to a local address.");

         LocalEndpoint = localEndpoint ?? throw new ArgumentNullException(nameof(localEndpoint));
         InterfaceName = interfaceName ?? throw new ArgumentNullException(nameof(interfaceName));
         _lock = new object();
         _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      }

      /// <summary>
      /// Tries to use the socket for sending messages to network.
      /// </summary>
      /// <param name="networkInterface">The network interface.</param>
      public void TryBind(INetworkInterface networkInterface)
      {
         if (networkInterface == null)
            throw new ArgumentNullException(nameof(networkInterface));

         // Keeps concurrent callers from both attempting Bind on the same socket.
         lock (_lock)
         {
            try
            {
               // A bound socket is left as it is, so the call can be repeated.
               if (!Socket.IsBound)
               {
                  // Binds only while the card is Up. Otherwise the socket stays unbound and a
                  // later call can retry.
                  if (networkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                  {
                     Socket.Bind(LocalEndpoint);
                     _logger.LogTrace("Sending sockets has been bound to {@address}", LocalEndpoint);
                  }
                  else
                  {
                     _logger.LogTrace("Sending sockets could not be bound to {@address} because the status of the NIC is {state}", LocalEndpoint, networkInterface.OperationalStatus);
                  }
               }
            }
            catch (Exception ex)
            {
               // Bind errors become a warning. IsActive stays false and the caller is not
               // interrupted.
               _logger.LogWarning(default(EventId), ex, "Error during binding a socket to local address: {Endpoint}", LocalEndpoint);
            }
         }
      }
   }
}
