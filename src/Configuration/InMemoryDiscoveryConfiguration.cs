/*
 * Holds a discovery configuration only in memory: the endpoint can be replaced at run time and
 * each replacement raises Changed, while both wait times stay fixed after construction.
 */
using System;
using System.Net;

namespace Evvovik.Discovery.Configuration
{
   public class InMemoryDiscoveryConfiguration : IDiscoveryConfiguration
   {
      public IPEndPoint Endpoint { get; private set; }
      public TimeSpan MinResponseWaitTime { get; }
      public TimeSpan MaxResponseWaitTime { get; }

      public event EventHandler<DiscoveryConfigurationEventArgs> Changed;

      public InMemoryDiscoveryConfiguration(IPEndPoint endpoint, TimeSpan minResponseWaitTime, TimeSpan maxResponseWaitTime)
      {
         // A negative minimum wait time is rejected; zero passes.
         if (minResponseWaitTime.Ticks < 0)
            throw new ArgumentException("Response wait time must be positive.");

         Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
         MinResponseWaitTime = minResponseWaitTime;
         MaxResponseWaitTime = maxResponseWaitTime;
      }

      public void ChangeEndpoint(IPEndPoint endPoint)
      {
         // The endpoint is assigned before Changed fires, so handlers reading the event args see
         // the new value; a null throws here, keeping the old endpoint and raising nothing.
         Endpoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));

         // inform the observers
         Changed?.Invoke(this, new DiscoveryConfigurationEventArgs(this));
      }
   }
}
