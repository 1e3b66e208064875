/*
 * Carries a configuration object to handlers of a change event; the constructor rejects a null
 * configuration.
 */
using System;

namespace Evvovik.Discovery.Configuration
{
   public class DiscoveryConfigurationEventArgs : EventArgs
   {
      public IDiscoveryConfiguration Config { get; }

      public DiscoveryConfigurationEventArgs(IDiscoveryConfiguration config)
      {
         Config = config ?? throw new ArgumentNullException(nameof(config));
      }
   }
}
