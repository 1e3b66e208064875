using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Evvovik.Net;
using Evvovik.Threading;
using Thinktecture.Net.NetworkInformation;

namespace Evvovik.Discovery.Tests
{
   internal static class TestSupport
   {
      /// <summary>
      /// Fails unless the test runs inside the namespace of scripts/netns-run.
      /// </summary>
      public static void Require()
      {
         Assert.True(Environment.GetEnvironmentVariable("DISCOVERY_NETNS") != null,
            "This test opens sockets: run it through scripts/netns-run, as the README says.");
      }

      /// <summary>
      /// The addresses of the namespace's real cards, read once.
      /// </summary>
      public static NetworkInterfaceAddressInformation RealAddresses()
      {
         Require();
         return new NetworkInterfaceAddressInformation(NullLogger.Instance, new PeriodicTaskFactory(NullLogger.Instance), new NetworkInterfaceInformation(), TimeSpan.Zero);
      }

      /// <summary>
      /// The real client factory, over the real cards of the namespace.
      /// </summary>
      public static MulticastClientFactory ClientFactory()
      {
         return new MulticastClientFactory(NullLogger.Instance, new SocketFactory(), RealAddresses());
      }

      public static async Task WaitUntil(Func<bool> condition)
      {
         var deadline = DateTime.UtcNow.AddSeconds(5);
         while (!condition())
         {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
            await Task.Delay(20);
         }
      }
   }
}
