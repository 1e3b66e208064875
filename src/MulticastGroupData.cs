using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Thinktecture.Net;
using Thinktecture.Net.NetworkInformation;
using Thinktecture.Net.Sockets;

namespace Evvovik.Discovery
{
   /// <summary>
   /// One multicast group to join on one card through one of its local addresses.
   /// </summary>
   internal class MulticastGroupData
   {
      private readonly ILogger _logger;

      public IPAddress MulticastAddress { get; }

      public INetworkInterface NetworkInterface { get; }

      public IIPAddress LocalAddress { get; }

      public bool IsActive { get; private set; }

      /// <summary>
      /// Only a card that is Up can join, as with MulticastSendingSocketContext.TryBind.
      /// </summary>
      public bool CanBeActivated => NetworkInterface.OperationalStatus == OperationalStatus.Up;

      public MulticastGroupData(ILogger logger, IPAddress multicastAddress, INetworkInterface networkInterface, IIPAddress localAddress)
      {
         _logger = logger ?? throw new ArgumentNullException(nameof(logger));
         MulticastAddress = multicastAddress ?? throw new ArgumentNullException(nameof(multicastAddress));
         NetworkInterface = networkInterface ?? throw new ArgumentNullException(nameof(networkInterface));
         LocalAddress = localAddress ?? throw new ArgumentNullException(nameof(localAddress));
      }

      /// <summary>
      /// Joins the group on the card: IPv4 by the local address, IPv6 by the card's interface index.
      /// </summary>
      public void TryActivate(ISocket socket)
      {
         try
         {
            if (LocalAddress.AddressFamily == AddressFamily.InterNetwork)
               socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastAddress, LocalAddress.Unwrap()));
            else
               socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(MulticastAddress, NetworkInterface.GetIPProperties().GetIPv6Properties().Index));

            IsActive = true;
            _logger.LogInformation("Joined multicast group {MulticastGroup}", this);
         }
         catch (Exception ex)
         {
            _logger.LogWarning(default(EventId), ex, "Could not join multicast group {MulticastGroup}", this);
         }
      }

      public override string ToString() => $"{MulticastAddress} on {NetworkInterface.Name} via {LocalAddress}";
   }
}
