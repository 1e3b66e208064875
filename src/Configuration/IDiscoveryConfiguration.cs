/*
 * Contract for an endpoint plus minimum and maximum response wait times, with an event for
 * observing endpoint changes.
 */
using System;
using System.Net;

namespace Evvovik.Discovery.Configuration
{
   public interface IDiscoveryConfiguration
   {
      IPEndPoint Endpoint { get; }

      TimeSpan MinResponseWaitTime { get; }
      TimeSpan MaxResponseWaitTime { get; }

      event EventHandler<DiscoveryConfigurationEventArgs> Changed;

      void ChangeEndpoint(IPEndPoint endPoint);
   }
}
