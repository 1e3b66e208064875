using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Describes where a registration server can be reached. ServiceName is the same constant for
   /// every instance.
   /// </summary>
   public class RegistrationServerEndpoint : IRegistrationServerEndpoint
   {
      /// <summary>
      /// The service name of this registration server endpoint.
      /// </summary>
      public static readonly string SrsServiceName = "Evvovik.Registration";

      /// <summary>
      /// Initializes a new instance of the <see cref="RegistrationServerEndpoint" /> class.
      /// </summary>
      private RegistrationServerEndpoint()
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="RegistrationServerEndpoint" /> class.
      /// </summary>
      /// <param name="id">The id of the endpoint.</param>
      /// <param name="fingerprint">The fingerprint. Used for detecting changes.</param>
      /// <param name="scheme">The scheme. Normally "http", but could be another one for instance "htts".</param>
      /// <param name="port">The port of the regisrtation server.</param>
      /// <param name="addresses">The addresses.</param>
      public RegistrationServerEndpoint(
         Guid id,
         string fingerprint,
         string scheme,
         int port,
         IEnumerable<IPAddress> addresses)
      {
         // Id and Port are stored as given. Guid.Empty and any int are accepted here.
         Id = id;
         Fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
         Scheme = scheme ?? throw new ArgumentNullException(nameof(scheme));
         Port = port;
         // The sequence is enumerated once and copied, so later changes by the caller do not show.
         // An empty sequence is accepted; null throws.
         Addresses = addresses?.ToList().AsReadOnly() ?? throw new ArgumentNullException(nameof(addresses));
      }

      /// <summary>
      /// Gets the id of the endpoint. The Id is registration server instance based.
      /// </summary>
      /// <value>
      /// The id.
      /// </value>
      public Guid Id { get; private set; }

      /// <summary>
      /// Gets the name of the service.
      /// </summary>
      /// <value>
      /// The name of the service.
      /// </value>
      public string ServiceName => SrsServiceName;

      /// <summary>
      /// Gets the fingerprint. Used for detecting changes.
      /// </summary>
      /// <value>
      /// The fingerprint.
      /// </value>
      public string Fingerprint { get; private set; }

      /// <summary>
      /// Gets the scheme, for instance "http".
      /// </summary>
      /// <value>
      /// The scheme.
      /// </value>
      public string Scheme { get; private set; }

      /// <summary>
      /// Gets the port.
      /// </summary>
      /// <value>
      /// The port.
      /// </value>
      public int Port { get; private set; }

      /// <summary>
      /// Gets the addresses of registration server.
      /// </summary>
      /// <value>
      /// The addresses.
      /// </value>
      public IReadOnlyCollection<IPAddress> Addresses { get; private set; }
   }
}
