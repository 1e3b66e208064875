using System;
using System.Collections.Generic;
using System.Net;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Contains endpoint data of a registration server.
   /// </summary>
   public interface IRegistrationServerEndpoint
   {
      /// <summary>
      /// Gets the id to detect duplicate endpoints. The Id is server instance based.
      /// </summary>
      /// <value>
      /// The id.
      /// </value>
      Guid Id { get; }

      /// <summary>
      /// Gets the name of the service.
      /// </summary>
      /// <value>
      /// The name of the service.
      /// </value>
      string ServiceName { get; }

      /// <summary>
      /// Gets the fingerprint.
      /// </summary>
      /// <value>
      /// The fingerprint.
      /// </value>
      string Fingerprint { get; }

      /// <summary>
      /// Gets the scheme.
      /// </summary>
      /// <value>
      /// The scheme.
      /// </value>
      string Scheme { get; }

      /// <summary>
      /// Gets the port.
      /// </summary>
      /// <value>
      /// The port.
      /// </value>
      int Port { get; }

      /// <summary>
      /// Gets the addresses of registration server.
      /// </summary>
      /// <value>
      /// The addresses.
      /// </value>
      IReadOnlyCollection<IPAddress> Addresses { get; }
   }
}
