/*
 * Builds the IPv4 group and its paired IPv6 group from the given end point. It binds one receiving
 * socket per family to that port, joins the groups for the current addresses and starts a receive
 * loop for each socket on the thread pool. It also keeps one sending socket per local address.
 * Each send goes to the group of the sending socket's own family, and address updates rejoin
 * groups, close sockets of vanished addresses and add new ones. _lock guards the sending table and
 * _disposed, and Dispose cancels the loops before it closes every socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Evvovik.Net;
using Thinktecture.Net;
using Thinktecture.Net.Sockets;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Receives on one IPv4 and one IPv6 socket that join the group on every card, and sends from one
   /// socket per local address. The IPv4 group a.b.c.d matches the IPv6 group ff02::a.b.c.d (those
   /// four bytes as its last 32 bits) on the same port.
   /// </summary>
   public class MulticastClient : IMulticastClient
   {
      private readonly object _lock = new object();
      private readonly ILogger _logger;
      private readonly ISocketFactory _socketFactory;
      /// <summary>
      /// The size of each receive loop's buffer, so at most this many bytes of a datagram reach
      /// Received.
      /// </summary>
      private readonly int _maxPacketSize;
      /// <summary>
      /// Cancelled by Dispose. Each receive loop checks it and passes it to every receive call.
      /// </summary>
      private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
      /// <summary>
      /// Holds the IPv4 and IPv6 receiving contexts. It is filled only in the constructor and never
      /// cleared.
      /// </summary>
      private readonly List<MulticastReceivingSocketContext> _receivingContexts = new List<MulticastReceivingSocketContext>();
      /// <summary>
      /// Keyed by local address. Lookups and removals depend on IIPAddress.Equals, because updates
      /// bring new key instances.
      /// </summary>
      private readonly Dictionary<IIPAddress, MulticastSendingSocketContext> _sendingContexts = new Dictionary<IIPAddress, MulticastSendingSocketContext>();
      private readonly IDisposable _subscription;
      private bool _disposed;

      public event EventHandler<UdpReceiveResult> Received;

      public int Port { get; }

      public IPEndPoint MulticastEndpointV4 { get; }

      public IPEndPoint MulticastEndpointV6 { get; }

      public IReadOnlyCollection<IPAddress> LocaAddresses
      {
         get
         {
            // Returns a copy taken under the lock, so callers can enumerate it while addresses
            // change.
            lock (_lock)
               return _sendingContexts.Where(p => p.Value.IsActive).Select(p => p.Key.Unwrap()).ToList();
         }
      }

      public MulticastClient(ILogger logger, ISocketFactory socketFactory, INetworkInterfaceAddressInformation nicAddressInfo, IPEndPoint multicastEndpoint, int maxPacketSize)
      {
         if (nicAddressInfo is null) throw new ArgumentNullException(nameof(nicAddressInfo));
         if (multicastEndpoint is null) throw new ArgumentNullException(nameof(multicastEndpoint));
         if (maxPacketSize <= 0) throw new ArgumentOutOfRangeException(nameof(maxPacketSize), "Maximum packet size must be positive.");

         _logger = logger ?? throw new ArgumentNullException(nameof(logger));
         _socketFactory = socketFactory ?? throw new ArgumentNullException(nameof(socketFactory));
         _maxPacketSize = maxPacketSize;
         Port = multicastEndpoint.Port;

         var bytes = multicastEndpoint.Address.GetAddressBytes();
         if (multicastEndpoint.AddressFamily == AddressFamily.InterNetwork)
         {
            var ipv6 = new byte[16];
            ipv6[0] = 0xff;
            ipv6[1] = 0x02;
            bytes.CopyTo(ipv6, 12);
            MulticastEndpointV4 = multicastEndpoint;
            MulticastEndpointV6 = new IPEndPoint(new IPAddress(ipv6), Port);
         }
         else
         {
            MulticastEndpointV4 = new IPEndPoint(new IPAddress(bytes.AsSpan(12)), Port);
            MulticastEndpointV6 = multicastEndpoint;
         }

         // If any step throws, Dispose closes the sockets made so far, and _subscription is still
         // null then.
         try
         {
            var addresses = nicAddressInfo.Addresses;
            // Both sockets use the same port, one for each family.
            StartReceiving(new IPEndPoint(IPAddress.Any, Port), addresses);
            StartReceiving(new IPEndPoint(IPAddress.IPv6Any, Port), addresses);
            UpdateSendingContexts(addresses);
            // Later address lists are handled in OnAddressesChanged, under the lock.
            _subscription = nicAddressInfo.AddressesChanged.Subscribe(OnAddressesChanged);
         }
         catch
         {
            Dispose();
            throw;
         }
      }

      public Task<int> SendAsync(byte[] buffer, CancellationToken cancellationToken = default)
      {
         // Every chosen socket sends the same array.
         return SendAsync(context => buffer, cancellationToken);
      }

      public Task<int> SendAsync(Func<ISendMessageContext, byte[]> bufferProvider, CancellationToken cancellationToken = default)
      {
         // The provider is called once for each sending context, so the payload can differ per
         // local address.
         return SendAsync(bufferProvider, context => true, cancellationToken);
      }

      public Task<int> SendAsync(Func<ISendMessageContext, byte[]> bufferProvider, IPAddress localAddress, CancellationToken cancellationToken = default)
      {
         // Matches on the address only, because the context's end point has port 0; if no active
         // context matches, nothing is sent and 0 is returned.
         return SendAsync(bufferProvider, context => context.LocalEndpoint.Unwrap().Address.Equals(localAddress), cancellationToken);
      }

      /// <summary>
      /// Sends from each active context that the filter picks. A failure on one socket is logged and
      /// the others still send. Returns the bytes sent in all.
      /// </summary>
      private async Task<int> SendAsync(Func<ISendMessageContext, byte[]> bufferProvider, Func<MulticastSendingSocketContext, bool> filter, CancellationToken cancellationToken)
      {
         if (bufferProvider is null) throw new ArgumentNullException(nameof(bufferProvider));

         List<MulticastSendingSocketContext> contexts;
         // A snapshot is taken under the lock and the sends happen outside it, so an await never
         // holds the lock. A socket closed by an address update in the meantime fails and is
         // logged.
         lock (_lock)
            contexts = _sendingContexts.Values.Where(c => c.IsActive && filter(c)).ToList();

         var sent = 0;
         foreach (var context in contexts)
         {
            try
            {
               var group = context.Socket.AddressFamily == AddressFamily.InterNetwork ? MulticastEndpointV4 : MulticastEndpointV6;
               // Adds up the bytes of all sockets that sent; for example, three contexts and a
               // 120-byte buffer with one failing socket give 240. Cancellation is not caught and
               // ends the remaining sends.
               sent += await context.Socket.SendToAsync(bufferProvider(context), group, cancellationToken);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
               _logger.LogWarning(default(EventId), ex, "Error during sending a multicast message from {Endpoint}", context.LocalEndpoint);
            }
         }

         return sent;
      }

      private void StartReceiving(IPEndPoint localEndpoint, List<NetworkInterfaceAddress> addresses)
      {
         var socket = _socketFactory.CreateUdpSocket(localEndpoint.AddressFamily);
         var context = new MulticastReceivingSocketContext(_logger, socket, Enumerable.Empty<MulticastGroupData>());
         // Listed before any option or Bind, so that if one of them throws, the constructor's
         // Dispose still closes this socket.
         _receivingContexts.Add(context);

         // ReuseAddress lets several clients in one process, such as two members sharing a
         // configuration, bind the same port.
         socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
         // With IPv6Only set, the IPv6 socket gets no IPv4 traffic, so IPv4 datagrams arrive only
         // on the IPv4 socket.
         if (localEndpoint.AddressFamily == AddressFamily.InterNetworkV6)
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 1);
         socket.Bind(new IPEndPointAdapter(localEndpoint));

         context.TryJoinMulticastGroups(addresses, MulticastEndpointV4, MulticastEndpointV6);
         // Fire-and-forget: the loop logs its own errors and ends only through _cancellation.
         _ = Task.Run(() => ReceiveAsync(socket, localEndpoint));
      }

      private async Task ReceiveAsync(ISocket socket, IPEndPoint anyEndpoint)
      {
         // One buffer is reused for all receives on this socket; each datagram is copied out
         // before Received is raised, so handlers get their own array.
         var buffer = new byte[_maxPacketSize];
         var token = _cancellation.Token;

         while (!token.IsCancellationRequested)
         {
            try
            {
               // anyEndpoint only tells ReceiveFromAsync which address family the sender end point
               // will have.
               var result = await socket.ReceiveFromAsync(buffer, anyEndpoint, token);
               Received?.Invoke(this, new UdpReceiveResult(buffer.AsSpan(0, result.ReceivedBytes).ToArray(), (IPEndPoint)result.RemoteEndPoint));
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
               // Disposed.
            }
            catch (Exception ex)
            {
               // Any other error is logged and the loop receives again.
               _logger.LogError(default(EventId), ex, "Error during receiving a multicast message on port {Port}", Port);
            }
         }
      }

      private void OnAddressesChanged(List<NetworkInterfaceAddress> addresses)
      {
         lock (_lock)
         {
            // An update racing with Dispose must not create new sockets.
            if (_disposed)
               return;

            foreach (var context in _receivingContexts)
               context.TryJoinMulticastGroups(addresses, MulticastEndpointV4, MulticastEndpointV6);

            // Keys are copied with ToList because the dictionary is changed inside the loop.
            foreach (var gone in _sendingContexts.Keys.Where(a => !addresses.Any(n => n.Address.Equals(a))).ToList())
            {
               _sendingContexts[gone].Socket.Dispose();
               _sendingContexts.Remove(gone);
            }

            // Adds contexts for new addresses and retries binding for those still inactive.
            UpdateSendingContexts(addresses);
         }
      }

      /// <summary>
      /// Adds a sending context for each new address and tries to bind those not yet active.
      /// </summary>
      private void UpdateSendingContexts(List<NetworkInterfaceAddress> addresses)
      {
         foreach (var address in addresses)
         {
            // Each address has its own try, so one failing address does not stop the rest; a
            // context added before a failure stays in the table and is retried on the next update.
            try
            {
               if (!_sendingContexts.TryGetValue(address.Address, out var context))
               {
                  var socket = _socketFactory.CreateUdpSocket(address.Address.AddressFamily);
                  // Port 0 lets the system pick the sending port when the context binds.
                  context = new MulticastSendingSocketContext(_logger, socket, address.NetworkInterface.Name, new IPEndPointAdapter(new IPEndPoint(address.Address.Unwrap(), 0)));
                  _sendingContexts.Add(address.Address, context);

                  // IPv6 multicast leaves through the interface index given here, that of the
                  // address's card.
                  if (socket.AddressFamily == AddressFamily.InterNetworkV6)
                     socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastInterface, address.NetworkInterface.GetIPProperties().GetIPv6Properties().Index);
               }

               // Also runs for contexts that already exist, so a socket that failed to bind
               // earlier is tried again on every update.
               context.TryBind(address.NetworkInterface);
            }
            catch (Exception ex)
            {
               _logger.LogWarning(default(EventId), ex, "Error during preparing a sending socket for {Address}", address.Address);
            }
         }
      }

      public void Dispose()
      {
         lock (_lock)
         {
            if (_disposed)
               return;

            _disposed = true;
            _subscription?.Dispose();
            // Cancelled before the sockets close, so the receive loops treat the resulting errors
            // as shutdown rather than logging them.
            _cancellation.Cancel();

            foreach (var context in _receivingContexts)
               context.Socket.Dispose();

            foreach (var context in _sendingContexts.Values)
               context.Socket.Dispose();

            // After disposal LocaAddresses is empty; the receiving list is left as it is.
            _sendingContexts.Clear();
         }
      }
   }
}
