using System;
using System.Net;

namespace Evvovik.Discovery
{
   /// <summary>
   /// A received discovery message: its command, the sender's end point and the payload, all required.
   /// </summary>
   public class DiscoveryRequestEventArgs : EventArgs
   {
      public Command Command { get; }

      public IPEndPoint RemoteEndPoint { get; }

      public DiscoveryData Payload { get; }

      public DiscoveryRequestEventArgs(Command command, IPEndPoint remoteEndPoint, DiscoveryData payload)
      {
         Command = command ?? throw new ArgumentNullException(nameof(command));
         RemoteEndPoint = remoteEndPoint ?? throw new ArgumentNullException(nameof(remoteEndPoint));
         Payload = payload ?? throw new ArgumentNullException(nameof(payload));
      }
   }
}
