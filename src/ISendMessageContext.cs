using Thinktecture.Net;

namespace Evvovik.Discovery
{
   /// <summary>
   /// Gets the data used for sending the multicast message.
   /// </summary>
   public interface ISendMessageContext
   {
      /// <summary>
      /// Gets the name of the interface.
      /// </summary>
      /// <value>
      /// The name of the interface.
      /// </value>
      string InterfaceName { get; }

      /// <summary>
      /// Gets the local endpoint to use.
      /// </summary>
      /// <value>
      /// The local endpoint.
      /// </value>
      IIPEndPoint LocalEndpoint { get; }
   }
}
