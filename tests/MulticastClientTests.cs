/*
 * Tests multicast clients from the real factory. One send reaches a receiver over both IPv4 and
 * the derived IPv6 group. A send can be limited to one local address. A maximum packet size of
 * zero is rejected. The client's sending addresses follow the lists pushed by its address source.
 * The last test swaps in AddressList, whose Changes subject lets the test publish new address
 * lists at will.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Evvovik.Net;

namespace Evvovik.Discovery.Tests
{
   public class MulticastClientTests
   {
      private static readonly byte[] Payload = { 1, 2, 3, 4 };
      private readonly MulticastClientFactory _factory = TestSupport.ClientFactory();

      [Fact]
      public async Task BytesSentByOneClientReachTheOtherOverIPv4AndIPv6()
      {
         var group = new IPEndPoint(IPAddress.Parse("239.7.7.7"), 47101);
         using var sender = _factory.Create(group);
         using var receiver = _factory.Create(group);
         var families = new ConcurrentDictionary<AddressFamily, bool>();
         // Only datagrams equal to Payload count. For each one, the address family of its sender
         // is recorded, so both the IPv4 and the IPv6 copy can be told apart.
         receiver.Received += (s, result) =>
         {
            if (result.Buffer.SequenceEqual(Payload))
               families[result.RemoteEndPoint.AddressFamily] = true;
         };

         Assert.Equal(new IPEndPoint(IPAddress.Parse("ff02::ef07:707"), 47101), receiver.MulticastEndpointV6);
         Assert.True(await sender.SendAsync(Payload) > 0);

         await TestSupport.WaitUntil(() => families.ContainsKey(AddressFamily.InterNetwork) && families.ContainsKey(AddressFamily.InterNetworkV6));
      }

      [Fact]
      public async Task SendsFromTheGivenLocalAddressAlone()
      {
         var group = new IPEndPoint(IPAddress.Parse("239.7.7.8"), 47102);
         using var sender = _factory.Create(group);
         using var receiver = _factory.Create(group);
         var senders = new ConcurrentQueue<IPAddress>();
         receiver.Received += (s, result) => senders.Enqueue(result.RemoteEndPoint.Address);
         var contexts = new List<ISendMessageContext>();

         // The callback builds the bytes for each context it is given. Limiting the send to
         // loopback must call it exactly once, and the send must report exactly the payload's
         // length.
         var sent = await sender.SendAsync(context =>
         {
            contexts.Add(context);
            return Payload;
         }, IPAddress.Loopback);

         Assert.Equal(Payload.Length, sent);
         Assert.Equal(IPAddress.Loopback, Assert.Single(contexts).LocalEndpoint.Unwrap().Address);
         await TestSupport.WaitUntil(() => !senders.IsEmpty);
         // After the first datagram arrives, the pause lets any copies from other addresses arrive
         // too, so the check covers them as well.
         await Task.Delay(200);
         Assert.All(senders, address => Assert.Equal(IPAddress.Loopback, address));
      }

      [Fact]
      public void RejectsAMaximumPacketSizeOfZero()
      {
         // The second argument is the maximum packet size; zero must throw before any client is
         // returned.
         Assert.Throws<ArgumentOutOfRangeException>(() => _factory.Create(new IPEndPoint(IPAddress.Parse("239.7.7.9"), 47103), 0));
      }

      [Fact]
      public void SendingSocketsFollowTheAddressList()
      {
         using var real = TestSupport.RealAddresses();
         var all = real.Addresses;
         var loopback = all.Where(a => a.Address.Unwrap().Equals(IPAddress.Loopback)).ToList();
         // Only loopback is in the starting list, so the client should start with loopback alone.
         using var addresses = new AddressList(loopback);
         using var client = new MulticastClientFactory(NullLogger.Instance, new SocketFactory(), addresses).Create(new IPEndPoint(IPAddress.Parse("239.7.7.10"), 47104));
         Assert.Equal(new[] { IPAddress.Loopback }, client.LocaAddresses);

         // Pushing the full list should add sockets for every address.
         addresses.Changes.OnNext(all);
         Assert.Equal(all.Count, client.LocaAddresses.Count);

         // Removing loopback from the pushed list must remove it from the client as well.
         addresses.Changes.OnNext(all.Except(loopback).ToList());
         Assert.Equal(all.Count - 1, client.LocaAddresses.Count);
         Assert.DoesNotContain(IPAddress.Loopback, client.LocaAddresses);
      }

      /// <summary>
      /// Addresses stays the list given at construction. Only values pushed through Changes reach
      /// subscribers of AddressesChanged.
      /// </summary>
      private sealed class AddressList : INetworkInterfaceAddressInformation
      {
         public AddressList(List<NetworkInterfaceAddress> addresses) => Addresses = addresses;

         public List<NetworkInterfaceAddress> Addresses { get; }

         public Subject<List<NetworkInterfaceAddress>> Changes { get; } = new Subject<List<NetworkInterfaceAddress>>();

         public IObservable<List<NetworkInterfaceAddress>> AddressesChanged => Changes;

         public void Dispose() => Changes.Dispose();
      }
   }
}
