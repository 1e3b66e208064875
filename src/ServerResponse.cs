using System;
using System.Net;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Contains the parameters of a response received from a server.
   /// </summary>
   internal class ServerResponse
   {
      /// <summary>
      /// Gets the command.
      /// </summary>
      /// <value>
      /// The command.
      /// </value>
      public Command Command { get; }

      /// <summary>
      /// Gets the remote endpoint.
      /// </summary>
      /// <value>
      /// The remote endpoint.
      /// </value>
      public IPEndPoint RemoteEndPoint { get; }

      /// <summary>
      /// Gets the data.
      /// </summary>
      /// <value>
      /// The data.
      /// </value>
      public DiscoveryData Payload { get; }

      /// <summary>
      /// Initializes a new instance of the <see cref="ServerResponse" /> class.
      /// </summary>
      /// <param name="command">The command.</param>
      /// <param name="remoteEndPoint">The remote end point.</param>
      /// <param name="payload">The payload.</param>
      /// <exception cref="ArgumentNullException">
      /// command
      /// or
      /// remoteEndPoint
      /// or
      /// payload
      /// </exception>
      public ServerResponse(
         Command command,
         IPEndPoint remoteEndPoint,
         DiscoveryData payload)
      {
         // All three parts are required, so a response always has a command, a sender endpoint and
         // a payload.
         Command = command ?? throw new ArgumentNullException(nameof(command));
         RemoteEndPoint = remoteEndPoint ?? throw new ArgumentNullException(nameof(remoteEndPoint));
         Payload = payload ?? throw new ArgumentNullException(nameof(payload));
      }
   }
}
