namespace Evvovik.Discovery
{
   /// <summary>
   /// Where the web API that a member offers can be reached: the values a RegistrationServerEndpoint
   /// is made from.
   /// </summary>
   public class DiscoveryWebApiSettings
   {
      public string Scheme { get; set; }

      public int Port { get; set; }

      public string Fingerprint { get; set; }
   }
}
