using System;
using System.Net;
using Newtonsoft.Json;

namespace Evvovik.Discovery
{
   /// <summary>
   /// The payload of a discovery message. It travels as JSON, the end point as text.
   /// </summary>
   public class DiscoveryData
   {
      public Guid SenderId { get; set; }

      public Guid? ReceiverId { get; set; }

      [JsonIgnore]
      public IPEndPoint ReceiverEndpoint { get; set; }

      public string ServiceName { get; set; }

      public DiscoveryWebApiSettings Settings { get; set; }

      [JsonProperty(nameof(ReceiverEndpoint))]
      private string ReceiverEndpointText
      {
         get => ReceiverEndpoint?.ToString();
         set => ReceiverEndpoint = value == null ? null : IPEndPoint.Parse(value);
      }
   }
}
