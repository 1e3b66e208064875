/*
 * Runs two DiscoveryMember instances on real multicast sockets in the test namespace and checks
 * what each one raises through HandleRequest. A member's messages carry its id, service name and
 * web API settings. A message with a receiver id reaches only that member. Members follow an
 * endpoint change made on their shared configuration. Each test uses its own group and port, so
 * traffic from one test is not seen by another. Received requests are collected in thread-safe
 * queues and polled with TestSupport.WaitUntil, which fails after five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Evvovik.Discovery.Configuration;

namespace Evvovik.Discovery.Tests
{
   public class DiscoveryMemberTests
   {
      private const string ServiceName = "Test.Service";
      private static readonly DiscoveryWebApiSettings Settings = new DiscoveryWebApiSettings { Scheme = "https", Port = 8443, Fingerprint = "f1" };
      /// <summary>
      /// The factory reads the real interface addresses through TestSupport.RealAddresses, which
      /// asserts that the test runs inside the network namespace.
      /// </summary>
      private readonly MulticastClientFactory _factory = TestSupport.ClientFactory();

      /// <summary>
      /// The handler is attached at once, so no request is lost between creating a member and
      /// awaiting it. A concurrent queue is used because handlers may be raised on socket threads.
      /// </summary>
      private static ConcurrentQueue<DiscoveryRequestEventArgs> Requests(DiscoveryMember member)
      {
         var requests = new ConcurrentQueue<DiscoveryRequestEventArgs>();
         member.HandleRequest += (sender, e) => requests.Enqueue(e);
         return requests;
      }

      /// <summary>
      /// This returns the earliest matching request, so a repeated command would yield the first
      /// copy.
      /// </summary>
      private static async Task<DiscoveryRequestEventArgs> Next(ConcurrentQueue<DiscoveryRequestEventArgs> requests, string command)
      {
         await TestSupport.WaitUntil(() => requests.Any(r => r.Command.Name == command));
         return requests.First(r => r.Command.Name == command);
      }

      [Fact]
      public async Task MembersSearchAndAnswerAndFollowAChangeOfEndpoint()
      {
         var configuration = new InMemoryDiscoveryConfiguration(new IPEndPoint(IPAddress.Parse("239.7.8.1"), 47201), TimeSpan.Zero, TimeSpan.FromSeconds(1));
         using var first = new DiscoveryMember(NullLogger.Instance, configuration, _factory);
         using var second = new DiscoveryMember(NullLogger.Instance, configuration, _factory);
         var toFirst = Requests(first);
         var toSecond = Requests(second);

         // A message sent without a receiver id is expected to reach the other member. Its payload
         // carries the sender's id, the service name and every field of Settings.
         await first.MulticastMessage(new Command("Search"), Settings, ServiceName);
         var search = await Next(toSecond, "Search");
         Assert.Equal(first.DiscoveryMemberId, search.Payload.SenderId);
         Assert.Equal(ServiceName, search.Payload.ServiceName);
         Assert.Equal(("https", 8443, "f1"), (search.Payload.Settings.Scheme, search.Payload.Settings.Port, search.Payload.Settings.Fingerprint));

         // The reply goes to the search's sender, using its id and the remote endpoint the search
         // arrived from. The endpoint is expected to come back as the payload's ReceiverEndpoint.
         await second.MulticastMessage(new Command("Found"), Settings, receiverId: first.DiscoveryMemberId, receiverEndpoint: search.RemoteEndPoint, serviceName: ServiceName);
         var found = await Next(toFirst, "Found");
         Assert.Equal(second.DiscoveryMemberId, found.Payload.SenderId);
         Assert.Equal(search.RemoteEndPoint, found.Payload.ReceiverEndpoint);

         var moved = new IPEndPoint(IPAddress.Parse("239.7.8.1"), 47202);
         // This plain client listens on the new port. Its traffic shows the members really send
         // there, not just that they still hear each other.
         using var listener = _factory.Create(moved);
         var heard = false;
         listener.Received += (sender, result) => heard = true;
         // Only the shared configuration changes. Both members must react to its Changed event,
         // because "Again" must still reach the second member.
         configuration.ChangeEndpoint(moved);
         await first.MulticastMessage(new Command("Again"), Settings, ServiceName);
         await Next(toSecond, "Again");
         await TestSupport.WaitUntil(() => heard);

         // The first member must not raise its own Search or Again, only the reply addressed to
         // it.
         Assert.DoesNotContain(toFirst, r => r.Command.Name != "Found");
      }

      [Fact]
      public async Task MessagesForAnotherIdAndOtherDatagramsRaiseNothing()
      {
         var configuration = new InMemoryDiscoveryConfiguration(new IPEndPoint(IPAddress.Parse("239.7.8.2"), 47203), TimeSpan.Zero, TimeSpan.FromSeconds(1));
         using var first = new DiscoveryMember(NullLogger.Instance, configuration, _factory);
         using var second = new DiscoveryMember(NullLogger.Instance, configuration, _factory);
         using var plain = _factory.Create(configuration.Endpoint);
         var toSecond = Requests(second);

         // The receiver id is a fresh random one, so no member matches it.
         await first.MulticastMessage(new Command("ForAnother"), Settings, receiverId: Guid.NewGuid());
         // These raw bytes are not a discovery message, so they must be ignored rather than
         // raised.
         await plain.SendAsync(Encoding.UTF8.GetBytes("no discovery message"));
         await first.MulticastMessage(new Command("Last"), Settings, ServiceName);
         await Next(toSecond, "Last");
         // "Last" arrives after the other two, yet late events could still come in. The pause
         // gives them time before the queue is checked.
         await Task.Delay(200);

         Assert.All(toSecond, r => Assert.Equal("Last", r.Command.Name));
      }
   }
}
