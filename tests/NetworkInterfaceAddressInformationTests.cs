/*
 * Tests NetworkInterfaceAddressInformation with the test class standing in for both the card
 * source and the periodic task factory. Create keeps the check action, Tick runs it on demand, and
 * the cards' address lists are changed between ticks. One test reads the namespace's real cards
 * instead. The others check that only real changes are published, and that a tick run while the
 * information is being disposed does not break Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using Evvovik.Threading;
using Thinktecture.Net;
using Thinktecture.Net.NetworkInformation;

namespace Evvovik.Discovery.Tests
{
   /// <summary>
   /// The test class is the cards' information and the periodic task, which Tick triggers.
   /// </summary>
   public class NetworkInterfaceAddressInformationTests : INetworkInterfaceInformation, IPeriodicTaskFactory, IPeriodicTask
   {
      private readonly Card _cardA = new Card("a");
      private readonly Card _cardB = new Card("b");
      private Action<CancellationToken> _action;
      private Action _onStop;

      /// <summary>
      /// Both cards are returned on every call, and their addresses are read live, so edits made
      /// between ticks show up on the next tick.
      /// </summary>
      INetworkInterface[] INetworkInterfaceInformation.GetAllNetworkInterfaces() => new INetworkInterface[] { _cardA, _cardB };

      IPeriodicTask IPeriodicTaskFactory.Create(TimeSpan interval, Action<CancellationToken> action)
      {
         _action = action;
         return this;
      }

      void IPeriodicTask.Start()
      {
      }

      /// <summary>
      /// Runs when the task handed out by Create is disposed. Setting _onStop lets a test fire a
      /// tick at that moment.
      /// </summary>
      void IDisposable.Dispose() => _onStop?.Invoke();

      private void Tick() => _action(CancellationToken.None);

      [Fact]
      public void ListsTheLoopbackAddressOfTheRealCards()
      {
         using var information = TestSupport.RealAddresses();

         Assert.Contains(information.Addresses, a => a.Address.Unwrap().Equals(IPAddress.Loopback));
      }

      [Fact]
      public void PublishesAddedRemovedAndMovedAddressesOnly()
      {
         // The address is added before construction, so it is part of the starting state rather
         // than a change.
         _cardA.Addresses.Add("192.0.2.1");
         using var information = new NetworkInterfaceAddressInformation(NullLogger.Instance, this, this);
         var published = new List<List<NetworkInterfaceAddress>>();
         information.AddressesChanged.Subscribe(published.Add);

         Tick();
         // No card changed since the starting state, so nothing is published.
         Assert.Empty(published);

         _cardA.Addresses.Add("192.0.2.2");
         Tick();
         Assert.Equal(2, published.Last().Count);

         _cardA.Addresses.Remove("192.0.2.2");
         Tick();
         Assert.Equal("192.0.2.1", Assert.Single(published.Last()).Address.ToString());

         _cardA.Addresses.Clear();
         _cardB.Addresses.Add("192.0.2.1");
         Tick();
         // The address stays the same but now belongs to card b. This counts as a change, making
         // the third list published.
         Assert.Equal(3, published.Count);
         Assert.Equal("b", Assert.Single(information.Addresses).NetworkInterface.Id);
      }

      [Fact]
      public void DisposeLetsATickThatRunsMeanwhileFinish()
      {
         var information = new NetworkInterfaceAddressInformation(NullLogger.Instance, this, this);
         _cardA.Addresses.Add("192.0.2.1");
         // A tick that runs while the periodic check is being stopped.
         _onStop = Tick;

         information.Dispose();
      }

      private sealed class Card : INetworkInterface, IIPInterfaceProperties
      {
         public Card(string id) => Id = id;

         public List<string> Addresses { get; } = new List<string>();

         public string Id { get; }

         public string Name => Id;

         public OperationalStatus OperationalStatus => OperationalStatus.Up;

         /// <summary>
         /// A new list is built from the strings on each call, so the current contents of Addresses
         /// are used every time.
         /// </summary>
         public IEnumerable<IUnicastIPAddressInformation> UnicastAddresses
            => Addresses.Select(a => new Unicast(new IPAddressAdapter(IPAddress.Parse(a)))).ToList();

         public IIPInterfaceProperties GetIPProperties() => this;

         public IIPv6InterfaceProperties GetIPv6Properties() => throw new NotSupportedException();
      }

      private sealed record Unicast(IIPAddress Address) : IUnicastIPAddressInformation;
   }
}
