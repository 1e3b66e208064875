/*
 * Wraps one multicast client, made by the factory for the configuration's end point.
 * MulticastMessage turns a command and its payload into a JSON message, encodes it as UTF-8 and
 * hands it to that client. Each received datagram is decoded the same way; malformed ones are
 * logged and dropped, as are this member's own echoes and messages for another id, and the rest
 * raise HandleRequest. A configuration change swaps the client under the same lock that Dispose
 * takes, so a change after Dispose creates nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Evvovik.Discovery.Configuration;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Multicasts commands as UTF-8 JSON datagrams on the configured end point and raises HandleRequest
   /// for those of other members that are not addressed to another id. Follows the configuration's
   /// changes of end point.
   /// </summary>
   public class DiscoveryMember : IDiscoveryMember, IDisposable
   {
      /// <summary>
      /// Guards the swap of _client and the _disposed flag between OnConfigurationChanged and
      /// Dispose.
      /// </summary>
      private readonly object _lock = new object();
      private readonly ILogger _logger;
      private readonly IDiscoveryConfiguration _configuration;
      private readonly IMulticastClientFactory _clientFactory;
      private IMulticastClient _client;
      private bool _disposed;

      public event EventHandler<DiscoveryRequestEventArgs> HandleRequest;

      /// <summary>
      /// A new id for each instance. OnReceived compares incoming SenderId and ReceiverId against
      /// it.
      /// </summary>
      public Guid DiscoveryMemberId { get; } = Guid.NewGuid();

      /// <summary>
      /// Reads the client that is current now, which a configuration change can replace.
      /// </summary>
      public IReadOnlyCollection<IPAddress> LocalAddresses => _client.LocaAddresses;

      public DiscoveryMember(ILogger logger, IDiscoveryConfiguration configuration, IMulticastClientFactory clientFactory)
      {
         _logger = logger ?? throw new ArgumentNullException(nameof(logger));
         _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
         _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));

         _client = CreateClient(configuration.Endpoint);
         // Subscribed only after the first client exists, so a change handler always has a client
         // to dispose.
         configuration.Changed += OnConfigurationChanged;
      }

      public Task MulticastMessage(Command command, DiscoveryWebApiSettings settings, string serviceName, CancellationToken cancellationToken = default)
      {
         // Chosen when a string comes third; sender and receiver stay unset, so the message goes
         // to every member under this member's id.
         return MulticastMessage(command, settings, null, null, null, serviceName, cancellationToken);
      }

      public Task MulticastMessage(Command command, DiscoveryWebApiSettings settings, Guid? senderId = null, Guid? receiverId = null, IPEndPoint receiverEndpoint = null, string serviceName = null, CancellationToken cancellationToken = default)
      {
         if (command is null) throw new ArgumentNullException(nameof(command));
         if (settings is null) throw new ArgumentNullException(nameof(settings));

         var message = new Message
         {
            Command = command.Name,
            Payload = new DiscoveryData
            {
               SenderId = senderId ?? DiscoveryMemberId,
               ReceiverId = receiverId,
               ReceiverEndpoint = receiverEndpoint,
               ServiceName = serviceName,
               Settings = settings
            }
         };

         // Sent through whichever client is current at the time of the call; the byte total from
         // the client is not passed on.
         return _client.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)), cancellationToken);
      }

      private IMulticastClient CreateClient(IPEndPoint endpoint)
      {
         var client = _clientFactory.Create(endpoint);
         client.Received += OnReceived;
         return client;
      }

      /// <summary>
      /// Takes the new end point from the event's configuration, not from _configuration.
      /// </summary>
      private void OnConfigurationChanged(object sender, DiscoveryConfigurationEventArgs e)
      {
         lock (_lock)
         {
            // Without this check, a change after Dispose would create a client that nothing
            // disposes.
            if (_disposed)
               return;

            // Unsubscribed before disposal, so datagrams still in the old client's receive loops
            // no longer reach HandleRequest.
            _client.Received -= OnReceived;
            _client.Dispose();
            _client = CreateClient(e.Config.Endpoint);
         }
      }

      /// <summary>
      /// Runs on the client's receive loops. A handler runs synchronously, so until it returns,
      /// that socket receives nothing further.
      /// </summary>
      private void OnReceived(object sender, UdpReceiveResult result)
      {
         Message message = null;
         try
         {
            message = JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(result.Buffer));
         }
         catch (JsonException)
         {
         }

         // Covers text that is not JSON, the literal null and objects that lack either part; for
         // example, the datagram {} has no Command and is dropped with this warning.
         if (message?.Command == null || message.Payload == null)
         {
            _logger.LogWarning("Dropped a datagram from {RemoteEndPoint} that is no discovery message.", result.RemoteEndPoint);
            return;
         }

         var payload = message.Payload;
         // Drops this member's own messages coming back and those addressed to another member.
         if (payload.SenderId == DiscoveryMemberId || (payload.ReceiverId.HasValue && payload.ReceiverId != DiscoveryMemberId))
            return;

         HandleRequest?.Invoke(this, new DiscoveryRequestEventArgs(new Command(message.Command), result.RemoteEndPoint, payload));
      }

      public void Dispose()
      {
         // A second call returns at once. After the first call, configuration changes are no
         // longer followed.
         lock (_lock)
         {
            if (_disposed)
               return;

            _disposed = true;
            _configuration.Changed -= OnConfigurationChanged;
            _client.Received -= OnReceived;
            _client.Dispose();
         }
      }

      /// <summary>
      /// The datagram: the command's name and the payload.
      /// </summary>
      private sealed class Message
      {
         /// <summary>
         /// Property names become the JSON keys, so a datagram reads
         /// {"Command":"Search","Payload":{...}}.
         /// </summary>
         public string Command { get; set; }

         public DiscoveryData Payload { get; set; }
      }
   }
}
