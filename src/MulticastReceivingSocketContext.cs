/*
 * Joins one receiving socket to multicast groups, keeping one group record per local address and
 * activating at most one group per network interface. Groups passed to the constructor are tried
 * at once. Later calls with fresh NIC address lists add records for new addresses of the socket's
 * address family and retry inactive ones. A shared lock serializes join attempts so the set of
 * activated interfaces stays consistent, and failures are logged rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Thinktecture.Net;
using Thinktecture.Net.NetworkInformation;
using Thinktecture.Net.Sockets;

namespace Evvovik.Discovery
{
   internal class MulticastReceivingSocketContext
   {
      private readonly object _lock;
      private readonly ILogger _logger;

      /// <summary>
      /// Keyed by local address. Entries are never removed, so a record created once is reused on
      /// every later join attempt.
      /// </summary>
      private readonly ConcurrentDictionary<IIPAddress, MulticastGroupData> _multicastGroupsByLocalAddress;
      /// <summary>
      /// Interfaces on which a group has already been activated; further addresses on the same
      /// interface are then skipped.
      /// </summary>
      private readonly HashSet<INetworkInterface> _activatedNics;

      /// <summary>
      /// Gets the socket.
      /// </summary>
      /// <value>
      /// The socket.
      /// </value>
      public ISocket Socket { get; }

      /// <summary>
      /// Initializes a new instance of the <see cref="MulticastReceivingSocketContext" /> class.
      /// </summary>
      /// <param name="logger">The logger.</param>
      /// <param name="socket">The socket.</param>
      /// <param name="multicastGroups">The multicast groups data.</param>
      public MulticastReceivingSocketContext(
         ILogger logger,
         ISocket socket,
         IEnumerable<MulticastGroupData> multicastGroups)
      {
         if (multicastGroups == null)
            throw new ArgumentNullException(nameof(multicastGroups));

         _logger = logger ?? throw new ArgumentNullException(nameof(logger));
         Socket = socket ?? throw new ArgumentNullException(nameof(socket));
         // ToDictionary throws if two supplied groups share a local address.
         _multicastGroupsByLocalAddress = new ConcurrentDictionary<IIPAddress, MulticastGroupData>(multicastGroups.ToDictionary(g => g.LocalAddress));
         _lock = new object();
         _activatedNics = new HashSet<INetworkInterface>();

         // The first join attempt runs inside the constructor, so groups may already be active
         // when the caller receives the instance.
         TryJoinMulticastGroups();
      }

      /// <summary>
      /// Tries the join multicast groups.
      /// </summary>
      /// <param name="addresses">The addresses.</param>
      /// <param name="multicastEndpointIpv4">The multicast endpoint IPv4.</param>
      /// <param name="multicastEndpointIpv6">The multicast endpoint IPv6.</param>
      public void TryJoinMulticastGroups(List<NetworkInterfaceAddress> addresses, System.Net.IPEndPoint multicastEndpointIpv4, System.Net.IPEndPoint multicastEndpointIpv6)
      {
         if (addresses == null)
            throw new ArgumentNullException(nameof(addresses));

         if (multicastEndpointIpv4 == null)
            throw new ArgumentNullException(nameof(multicastEndpointIpv4));

         if (multicastEndpointIpv6 == null)
            throw new ArgumentNullException(nameof(multicastEndpointIpv6));

         lock (_lock)
         {
            // Addresses of the other family are skipped; for example, an IPv6 address is ignored
            // when the socket is IPv4.
            foreach (var ownAddress in addresses.Where(t => Socket.AddressFamily == t.Address.AddressFamily))
            {
               var data = _multicastGroupsByLocalAddress.GetOrAdd(ownAddress.Address, address =>
               {
                  // Picks the group address by local address family: InterNetwork uses the IPv4
                  // endpoint, anything else the IPv6 one.
                  var multicastEndpoint = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? multicastEndpointIpv4 : multicastEndpointIpv6;
                  return new MulticastGroupData(_logger, multicastEndpoint.Address, ownAddress.NetworkInterface, address);
               });

               TryJoin(data);
            }
         }
      }

      private void TryJoinMulticastGroups()
      {
         lock (_lock)
         {
            foreach (var group in _multicastGroupsByLocalAddress.Values)
            {
               TryJoin(group);
            }
         }
      }

      private void TryJoin(MulticastGroupData multicastGroup)
      {
         if (multicastGroup == null)
            throw new ArgumentNullException(nameof(multicastGroup));

         try
         {
            // Skips groups that are already active, groups that cannot be activated, and
            // interfaces that already have an active group.
            if (!multicastGroup.IsActive && multicastGroup.CanBeActivated && !_activatedNics.Contains(multicastGroup.NetworkInterface))
            {
               multicastGroup.TryActivate(Socket);
               // TryActivate can leave the group inactive, so the interface is recorded only after
               // IsActive confirms the join.
               if (multicastGroup.IsActive)
               {
                  _activatedNics.Add(multicastGroup.NetworkInterface);
               }
            }
         }
         catch (Exception ex)
         {
            // The exception is logged and swallowed, so one failing group does not stop the loop
            // over the others.
            _logger.LogError(default(EventId), ex, "Error during joining multicast group: {MulticastGroup}", multicastGroup);
         }
      }
   }
}
